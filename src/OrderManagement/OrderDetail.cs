/*
 * Groups an order with its related lists, attachments and optional inventory; record equality
 * compares these lists by reference, not by contents.
 */
using System.Collections.Generic;

namespace OrderManagement;

public sealed record OrderDetail(
    OrderItem Order,
    List<OrderRelated> Contracts,
    List<OrderRelated> Payments,
    List<OrderRelated> Expenses,
    List<OrderRelated> Tickets,
    List<OrderRelated> Records,
    List<OrderRelated> Logs,
    List<OrderAttachment> Attachments)
{
    /// <summary>出库单的物料清单与商品合计。未设置时为 null。</summary>
    public OrderInventoryDetails? Inventory { get; init; }
    /// <summary>
    /// Defaults to an empty list when no object initializer sets it, so it is never null on
    /// creation.
    /// </summary>
    public List<OrderRelated> Details { get; init; } = [];
    public List<OrderRelated> Invoices { get; init; } = [];
    public List<OrderRelated> Milestones { get; init; } = [];
}
