using System.Globalization;
using System.Text.Json;

namespace IntegratedManagement.Client;

// Request bodies and raw rows of the gateway parts of ClientApi. Raw rows come in the shape of the
// model they become (camelCase field names).

internal sealed record ExpiryServiceFollowRequest(long ArchiveId, string Content);

internal sealed record ExpiryServiceAbandonRequest(string Reason);

internal sealed record InvoicePreviewRequest(string RawText, string? CompanyName);

internal sealed record InvoiceTaskCreateRequest(string RawText, string? CompanyName, string? OrderNo);

internal sealed record PaymentApplicationPayRequest(long Id, long AccountId, string Date, string Remarks);

/// <summary>One person's sales figures; Month is 0 when the row covers the chosen period.</summary>
internal sealed record SalesYearRow(long UserId, string UserName, decimal Income, decimal Expend, decimal AdjustProfit, decimal AdjustPayroll)
{
    public int Month { get; init; }
}

/// <summary>One cost subject's amount for a month; ParentId names its parent subject.</summary>
internal sealed record SalesMonthRow(long Id, string SubjectName, long? ParentId, int Month, decimal Amount);

internal sealed class ExpiryServiceListRawRow : LooseRow
{
    /// <summary>The days until expiry are counted from today when the expiry date reads as a date.</summary>
    public static ExpiryServiceRow ToModel(ExpiryServiceListRawRow raw)
    {
        var row = raw.As<ExpiryServiceRow>()!;
        return DateTime.TryParse(row.ExpiryDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiry)
            ? row with { DaysUntilExpiry = (expiry.Date - DateTime.Today).Days }
            : row;
    }
}

internal class InvoiceTaskRawRow : LooseRow
{
    public static InvoiceTask ToModel(InvoiceTaskRawRow raw) => raw.As<InvoiceTask>()!;
}

internal sealed class InvoiceTaskListRawRow : InvoiceTaskRawRow
{
}

internal sealed class InvoicePreviewRawResult : LooseRow
{
    public static InvoicePreview ToModel(InvoicePreviewRawResult raw, string rawText) => raw.As<InvoicePreview>() ?? new InvoicePreview();
}

internal sealed class InvoiceTaskCreateRawResult
{
    public long Id { get; set; }

    public static long ToId(InvoiceTaskCreateRawResult raw) => raw.Id;
}

internal sealed class ExpenseRequestLooseRow : LooseRow
{
    public ExpenseRequestDetailEnvelope ToModel() => ExpenseRequest.ToModel(Value).ToModel();
}

internal static class ExpenseRequest
{
    public static ExpenseRequestRow ToModel(DynamicLooseValue row) => row.JsonValue.Deserialize<ExpenseRequestRow>(GatewayAnswers.Json)!;

    /// <summary>The total amount is that of the whole filtered list, as the server answers it.</summary>
    public static ExpenseRequestPage Page(List<ExpenseRequestRow> rows, long total, decimal? totalAmount, int page, int limit) => new(rows, total, totalAmount ?? 0, page, limit);

    /// <summary>A detail read without its approvals: the row's own flags give the permissions.</summary>
    public static ExpenseRequestDetailEnvelope ToModel(this ExpenseRequestRow row) =>
        new(row, [], new ExpenseRequestPermissions(row.CanApprove, row.CanEdit, row.CanDelete, row.CanPay));
}

internal static class FinanceTransaction
{
    public static FinanceRecordRow ToModel(GatewayAnswers.FinanceRaw raw) => GatewayAnswers.FinanceRaw.ToModel(raw);
}

internal sealed partial record ManagedExpense
{
    public static ManagedExpense ToModel(DynamicLooseValue row) => row.JsonValue.Deserialize<ManagedExpense>(GatewayAnswers.Json) ?? new ManagedExpense();
}

internal sealed partial record ManagedExpenseOrder
{
    public static ManagedExpenseOrder ToModel(DynamicLooseValue row) => row.JsonValue.Deserialize<ManagedExpenseOrder>(GatewayAnswers.Json)!;
}

internal static class PathService
{
    /// <summary>Downloads go to one fixed folder under the user's local application data.</summary>
    public static string GetFixedDownloadDirectory() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IntegratedManagement", "Client", "Downloads");
}
