/*
 * Immutable positional records holding inventory operation data: a request with its lines and
 * attachments, a customer name, a set of ids, and a source summary.
 */
using System.Text.Json.Serialization;

namespace InventoryManagement;

/// <summary>
/// OrderName defaults to null and PaymentTerms to 1 when omitted.
/// </summary>
public sealed record InventoryOperationInput(
    string Kind,
    string RequestKey,
    long? SourceId,
    long? CustomerId,
    long? WarehouseId,
    long? SalesId,
    long? ChannelId,
    DateOnly Date,
    string? Remark,
    decimal Freight,
    decimal Discount,
    List<InventoryLineInput> Lines,
    List<InventoryAttachment> Attachments,
    string? OrderName = null,
    int PaymentTerms = 1);
public sealed record InventoryQuickCustomerInput(string Name);
public sealed record InventoryAttachment(string Url, string Name);
public sealed record InventoryCreated(long Id, long? OrderId, long? ExpenseId);
/// <summary>
/// Callers may pass just the first six values; Discount and Gross then default to zero and both
/// dates to empty strings.
/// </summary>
public sealed record InventorySource(
    long Id,
    long ReferenceId,
    string Name,
    string Customer,
    string Warehouse,
    decimal Amount,
    decimal Discount = 0,
    decimal Gross = 0,
    string BusinessDate = "",
    string PaymentDate = "");
