using System.Collections.Generic;

namespace OrderManagement;

/// <summary>出库单的物料清单与商品合计。</summary>
public sealed record OrderInventoryDetails(
    List<OrderInventoryLine> Lines,
    decimal Freight,
    decimal Discount,
    decimal Total);
