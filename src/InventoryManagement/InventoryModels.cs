/*
 * Immutable records describing an inventory user's permissions and lookups, requested line inputs,
 * and priced inventory lines.
 */
using System.Collections.Generic;

namespace InventoryManagement;

public sealed record InventoryCatalog(bool CanManage, bool CanConfigure, bool CanAssign, long UserId, List<InventoryLookup> Lookups, bool CanApprove = false);

/// <summary>
/// UnitPrice may be null here, while InventoryLine always carries a price.
/// </summary>
public sealed record InventoryLineInput(long ProductId, decimal Quantity, decimal? UnitPrice, long? SourceLineId = null);

/// <summary>
/// Total is passed in separately; the record does not compute it from Quantity and UnitPrice.
/// </summary>
public sealed record InventoryLine(long Id, long ProductId, string Name, decimal Quantity, decimal UnitPrice, decimal Total, long? CategoryId = null, string SearchText = null, bool Fractional = false, decimal Stock = 0m);
