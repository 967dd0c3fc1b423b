/*
 * Immutable record holding an id and name, with prices defaulting to zero and manager name to
 * empty.
 */
namespace InventoryManagement;

public sealed record InventoryChoice(
    long Id,
    string Name,
    decimal SalePrice = 0,
    decimal CostPrice = 0,
    string ManagerName = "");
