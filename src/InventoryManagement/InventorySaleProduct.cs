/*
 * Reduced product record with a sale price, where Stock defaults to zero and Service to false.
 */
namespace InventoryManagement;

public sealed record InventorySaleProduct(
    long Id,
    string Name,
    long UnitId,
    decimal SalePrice,
    decimal Stock = 0,
    bool Service = false);
