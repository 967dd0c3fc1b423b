/*
 * Immutable records hold one page of items with its total row count and zero-defaulted sums, plus
 * expense lines with freight, discount and total.
 */
using System.Collections.Generic;

namespace InventoryManagement;

public sealed record InventoryPage<T>(List<T> Items, long Total, decimal Quantity = 0m, decimal Amount = 0m, decimal Outgoing = 0m);

public sealed record InventoryExpenseDetails(List<InventoryLine> Lines, decimal Freight, decimal Discount, decimal Total);
