/*
 * Immutable product record whose Stock, Category, Unit and Supplier default to zero or empty when
 * a caller omits them.
 */
namespace InventoryManagement;

/// <summary>
/// SupplierId is nullable, so a product can carry no supplier id at all, unlike the required
/// category and unit ids.
/// </summary>
public sealed record InventoryProduct(
    long Id,
    bool Service,
    string Name,
    long CategoryId,
    long UnitId,
    string Model,
    string Barcode,
    string Code,
    long? SupplierId,
    string Remark,
    decimal SalePrice,
    decimal CostPrice,
    string Image,
    decimal WarningQuantity,
    decimal Stock = 0,
    string Category = "",
    string Unit = "",
    string Supplier = "");
