/*
 * Immutable, value-compared record carrying a product's warehouse stock, cost and warning figures.
 */
namespace InventoryManagement;

public sealed record InventoryBalance
(
    string Product,
    string Code,
    string Category,
    string Warehouse,
    string Unit,
    decimal Quantity,
    decimal CostPrice,
    decimal Amount,
    decimal WarningQuantity
);
