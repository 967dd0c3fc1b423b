using System.Globalization;
using System.Text.Json;

namespace IntegratedManagement.Client;

/// <summary>
/// What the gateway parts do with their answers: owned (legacy) rows read field by field, the
/// lists that the client pages itself, and the fallbacks they take.
/// </summary>
internal sealed partial class ClientApi
{
    private const string LegacyManagedExpensesPath = "/expense/list";

    /// <summary>Owned payment application rows: orderNum, payee, account, payReason, applyUser, and amountDecrypt when amount is 0.</summary>
    private static PaymentApplicationRow PaymentApplicationRowOf(DynamicLooseValue o)
    {
        decimal amount = GetDecimal(o, "amount") ?? 0m;
        return new PaymentApplicationRow(GetLong(o, "id") ?? 0, GetLong(o, "orderId") ?? 0, GetString(o, "orderNum") ?? "", GetLong(o, "customerId"), GetString(o, "payee") ?? "",
            GetDecimal(o, "orderAmount") ?? 0, amount == 0 ? GetDecimal(o, "amountDecrypt") ?? 0m : amount, GetInt(o, "paymentTerm") ?? 0, GetLong(o, "accountId") ?? 0,
            GetString(o, "account") ?? "", GetString(o, "status") ?? "", GetString(o, "payDate") ?? "", GetString(o, "payReason") ?? "", GetLong(o, "applyUserId") ?? 0, GetString(o, "applyUser") ?? "",
            GetString(o, "createTime") ?? "", GetString(o, "approveTime") ?? "", GetString(o, "payTime") ?? "", false, false, false, false, false);
    }

    private static PaymentOrderOption PaymentOrderOptionOf(DynamicLooseValue o) =>
        new(GetLong(o, "id") ?? 0, GetString(o, "orderNum") ?? "", GetLong(o, "customerId"), GetString(o, "customerName") ?? "", GetDecimal(o, "totalAmount") ?? 0, GetDecimal(o, "paidAmount") ?? 0,
            GetInt(o, "paymentTerms") ?? 0, GetInt(o, "paidPeriods") ?? 0);

    /// <summary>The balance is the decrypted amount when the row has one.</summary>
    private static PaymentAccountOption PaymentAccountOptionOf(DynamicLooseValue o) =>
        new(GetLong(o, "id") ?? 0, GetString(o, "name") ?? "", GetString(o, "type") ?? "", GetDecimal(o, "amountDecrypt") ?? GetDecimal(o, "amount") ?? 0);

    /// <summary>A detail {application, history, attachments}; an owned row alone gives a detail without history or attachments.</summary>
    private static PaymentApplicationDetail PaymentApplicationDetail(DynamicLooseValue raw) =>
        raw.JsonValue.TryGetProperty("application", out _)
            ? raw.JsonValue.Deserialize<PaymentApplicationDetail>(GatewayAnswers.Json)!
            : new PaymentApplicationDetail(PaymentApplicationRowOf(raw), [], []);

    private static object ToSharedBody(long id, PaymentApplicationInput input) =>
        new { id, input.OrderId, input.PaymentTerm, input.Amount, input.AccountId, input.Remark, input.PayDate };

    /// <summary>The new id: the data itself or its id field.</summary>
    private static long Created(ApiResult<JsonElement?> result)
    {
        if (!result.IsSuccess) throw new InvalidOperationException(result.FailureMessage is { Length: > 0 } ? result.FailureMessage : "创建失败");
        return result.Data is not { } data ? 0
            : data.ValueKind == JsonValueKind.Number && data.TryGetInt64(out long id) ? id
            : DynamicLooseCodec.ReadLong(data, "id") ?? 0;
    }

    /// <summary>
    /// The owned controllers approve one application at a time: each id (positive, once) is approved
    /// on its own; those refused are returned as skipped.
    /// </summary>
    private async Task<PaymentBatchApprovalResult> SendWriteAndNormalizeOwnedBatchAsync(string controllerBaseUrl, IReadOnlyList<long> ids, string remarks, CancellationToken token)
    {
        int approved = 0;
        var skipped = new List<long>();
        foreach (long id in ids.Where(id => id > 0).Distinct())
        {
            try
            {
                await ApprovePaymentApplicationAsync(id, remarks, token).ConfigureAwait(false);
                approved++;
            }
            catch (Exception error) when (error is ClientApiException or InvalidOperationException)
            {
                skipped.Add(id);
            }
        }

        return new PaymentBatchApprovalResult(approved, skipped);
    }

    /// <summary>
    /// The expiry-service list holds every matching service: the counts cover them all (services
    /// expiring later this year, later this month, and overdue) and the client takes the page.
    /// </summary>
    private static ExpiryServiceResult BuildStats(ExpiryServiceListRawRow[] rows, int page, int limit)
    {
        var items = rows.Select(ExpiryServiceListRawRow.ToModel).ToList();
        var today = DateTime.Today;
        bool Expires(ExpiryServiceRow row, Func<DateTime, bool> when) =>
            DateTime.TryParse(row.ExpiryDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiry) && expiry.Date >= today && when(expiry);
        int size = Math.Max(1, limit), current = Math.Max(1, page);
        return new ExpiryServiceResult(items.Skip((current - 1) * size).Take(size).ToList(), items.Count,
            items.Count(row => Expires(row, expiry => expiry.Year == today.Year)),
            items.Count(row => Expires(row, expiry => expiry.Year == today.Year && expiry.Month == today.Month)),
            items.Count(row => row.DaysUntilExpiry < 0), current, size);
    }

    /// <summary>The task list holds every matching task; the client takes the page.</summary>
    private static InvoiceTaskPage BuildInvoiceTaskPage(InvoiceTaskListRawRow[] rows, int page, int limit)
    {
        int size = Math.Max(1, limit), current = Math.Max(1, page);
        return new InvoiceTaskPage(rows.Skip((current - 1) * size).Take(size).Select(InvoiceTaskRawRow.ToModel).ToList(), rows.Length, current, size);
    }

    /// <summary>Through the gateway the subjects are read from the owned category list.</summary>
    private async Task<IReadOnlyList<FinanceSubjectRow>> GetFinanceCategoriesFromRecordAsync(CancellationToken token)
    {
        var loose = await SendOwnedListPageAsync(new("/financeManagement/queryFinanceCateList", HttpMethod.Get, new("finance"), new(nameof(GetFinanceSubjectsAsync))),
            new Dictionary<string, string?>(), 1, OwnedListMaxPageSize, null, token).ConfigureAwait(false);
        return (loose?.data ?? []).Select(row => row.JsonValue.Deserialize<FinanceSubjectRow>(GatewayAnswers.Json)!)
            .Select(row => row with { Name = FixGarbledMojibake(row.Name ?? "") }).ToList();
    }

    private static bool HasManagedExpenseFilters(string? type, string? startDate, string? endDate) =>
        !string.IsNullOrWhiteSpace(type) || !string.IsNullOrWhiteSpace(startDate) || !string.IsNullOrWhiteSpace(endDate);

    /// <summary>Expenses recorded before the expense module moved: the legacy list, unfiltered.</summary>
    private async Task<ManagedExpensePage> GetManagedExpensesLegacyAsync(int page, int limit, CancellationToken token)
    {
        var loose = await SendOwnedListPageAsync(new(LegacyManagedExpensesPath, HttpMethod.Get, new("finance"), new(nameof(GetManagedExpensesAsync))),
            new Dictionary<string, string?>(), page, GetOwnedListPageSizeHint(limit), null, token).ConfigureAwait(false);
        var rows = (loose?.data ?? []).Select(ManagedExpense.ToModel).ToList();
        return new ManagedExpensePage(rows, loose?.total ?? rows.Count, page, limit);
    }

    private static long ManagedExpID(ManagedExpense expense) => expense.Id;

    private static GatewayAnswers.FinanceRaw DecodeTransaction(JsonElement raw) => raw.Deserialize<GatewayAnswers.FinanceRaw>(GatewayAnswers.Json)!;

    /// <summary>Owned transactions name their subject by document type.</summary>
    private static long DocumentTypeToSubjectId(long? documentType) => documentType is > 0 ? documentType.Value : 0;

    private static string GuessExtByContentType(HttpResponseMessage response) => response.Content.Headers.ContentType?.MediaType?.ToLowerInvariant() switch
    {
        "application/pdf" => ".pdf",
        "image/png" => ".png",
        "image/jpeg" => ".jpg",
        "image/gif" => ".gif",
        "text/plain" => ".txt",
        "text/csv" => ".csv",
        "text/html" => ".html",
        "application/json" => ".json",
        _ => Path.GetExtension(response.Content.Headers.ContentDisposition?.FileName?.Trim('"') ?? "")
    };

    /// <summary>Text when the media type or the extension says so.</summary>
    private static bool IsTextLike(byte[] content, string? contentType, string ext) =>
        contentType is { } type && (type.StartsWith("text/", StringComparison.OrdinalIgnoreCase) || type.EndsWith("json", StringComparison.OrdinalIgnoreCase) || type.EndsWith("xml", StringComparison.OrdinalIgnoreCase))
        || ext is ".txt" or ".csv" or ".html" or ".json" or ".xml";
}
