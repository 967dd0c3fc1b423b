/*
 * Immutable record of one stock movement, where Customer, OrderId and ExpenseId may be null.
 */
namespace InventoryManagement;

public sealed record InventoryMovement
(
    string Date,
    string Product,
    string Warehouse,
    string? Customer,
    string Salesperson,
    string Kind,
    decimal Incoming,
    decimal Outgoing,
    string Category,
    long? OrderId,
    long? ExpenseId
);
