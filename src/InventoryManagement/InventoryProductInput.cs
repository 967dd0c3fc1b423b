/*
 * Pairs a product with an optional warehouse id and an initial stock quantity.
 */
namespace InventoryManagement;

public sealed record InventoryProductInput(
    InventoryProduct Product,
    long? WarehouseId,
    decimal InitialStock);
