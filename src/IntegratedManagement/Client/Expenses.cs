/*
 * Immutable records that carry expense data: an order option with its customer and total, an
 * uploaded file's URL and names, and one approval entry.
 */
namespace IntegratedManagement.Client;

internal sealed record ExpenseOrderOption(long Id, long CustomerId, string CustomerName, string Name, string OrderDate, decimal TotalAmount, string TrademarkClass, string SubjectName);
internal sealed record ExpenseUploadResult(string Url, string Filename, string Originalname);
/// <summary>
/// Status and CreatedAt are plain strings, so no value checking or date parsing happens here.
/// </summary>
internal sealed record ExpenseApprovalRow(long Id, string ApproverName, string Status, string Comment, string CreatedAt);
