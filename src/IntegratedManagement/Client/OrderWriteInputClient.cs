/*
 * Carries the values for writing one order as an immutable positional record.
 */
namespace IntegratedManagement.Client;

/// <summary>
/// OrderDate may be null but must be passed; only the last four parameters default to null.
/// </summary>
internal sealed record OrderWriteInputClient(long CustomerId, long SubjectId, string Name, decimal TotalAmount, int PaymentTerms, DateOnly? OrderDate, string? Remark = null, int? TrademarkClass = null, string? ProjectPeriod = null, long? SalesId = null);
