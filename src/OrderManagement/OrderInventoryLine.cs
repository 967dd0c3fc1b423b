namespace OrderManagement;

/// <summary>出库单的物料清单行。</summary>
public sealed record OrderInventoryLine(string Category, string Name, decimal Quantity, decimal UnitPrice, decimal Subtotal);
