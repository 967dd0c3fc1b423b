/*
 * Immutable records for one ticket row and a paged ticket list, with the page's rows, paging
 * values and counts per status.
 */
using System.Collections.Generic;

namespace IntegratedManagement.Client;

/// <summary>
/// 工单列表项
/// </summary>
internal sealed record TicketListItem(
    long Id,
    long CustomerId,
    string CustomerName,    // 客户名
    string OrderName,       // 订单名
    string SubjectName,     // 主体
    string SalesName,       // 销售
    string Status,          // 状态
    decimal TotalCost,     // 总费用
    string CreatedAt,       // 创建时间
    int SubTicketCount,     // 子工单数量
    string HandlerNames,    // 经办人列表
    string Title            // 工单标题
)
{
    // 列表表格与侧栏读取的字段
    public string TicketNo { get; init; } = "";
    /// <summary>
    /// These init-only properties sit outside the positional constructor and default to empty
    /// strings, so a row built without them still gives non-null text.
    /// </summary>
    public string RequiredStartTime { get; init; } = "";
    public string ServiceDate { get; init; } = "";
    public string TypeName { get; init; } = "";
    public string SubmitterName { get; init; } = "";
    public string AssigneeName { get; init; } = "";
    public string CreatorName { get; init; } = "";
}

/// <summary>
/// 工单列表页返回结果
/// </summary>
internal sealed record TicketListResult(
    List<TicketListItem> Items,
    long Total,
    int Page,
    int PageSize,
    long AllCount,
    long PendingCount,
    long InProgressCount,
    long CompletedCount
)
{
    /// <summary>
    /// An empty result: a new empty list, page 1, page size 10, and zero for Total and every count.
    /// </summary>
    public TicketListResult() : this(new List<TicketListItem>(), 0, 1, 10, 0, 0, 0, 0) { }
}
