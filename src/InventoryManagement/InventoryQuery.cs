/*
 * Immutable inventory filter record with nullable ids and date bounds, where Page defaults to 1
 * and WarningOnly to false.
 */
using System;

namespace InventoryManagement;

public sealed record InventoryQuery
(
    string Keyword,
    long? CategoryId,
    long? WarehouseId,
    long? CustomerId,
    long? ProductId,
    long? SecondaryCategoryId,
    string Direction,
    DateOnly? From,
    DateOnly? To,
    int Page = 1,
    bool WarningOnly = false
);
