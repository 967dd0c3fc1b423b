/*
 * Wraps the server's read-only finance endpoints. Each method sends a GET on the shared `_http`
 * client and awaits `EnsureSuccessAsync` before reading the body. It then deserializes a
 * `DataEnvelope` with the shared `_json` options and returns its `Data`. Methods differ only in
 * the query string they build and in how they treat a missing envelope or `Data`. The ledger
 * report throws, the reconciliation draft returns null, and the list and page methods return an
 * empty list or a new page object.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using FinanceReports;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    public async Task<LedgerReport> GetFinanceLedgerReportAsync(int year, CancellationToken token)
    {
        // The year goes into the query as given, with no range check on this side.
        using var response = await _http.GetAsync("/api/finance/ledger-report?year=" + year, token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, token).ConfigureAwait(false);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<LedgerReport>>(_json, token).ConfigureAwait(false);
        // A null envelope or null `Data` becomes an `InvalidOperationException`, so callers of
        // this method never receive a null report.
        return envelope?.Data ?? throw new InvalidOperationException("财务账本报表响应为空。");
    }

    public async Task<IReadOnlyList<FinanceOperatorOption>> ListFinanceOperatorsAsync(CancellationToken token)
    {
        using var response = await _http.GetAsync("/api/finance/operators", token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, token).ConfigureAwait(false);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<List<FinanceOperatorOption>>>(_json, token).ConfigureAwait(false);
        // An absent body yields an empty list, so callers can enumerate without a null check.
        return envelope?.Data ?? new List<FinanceOperatorOption>();
    }

    public async Task<FinanceReconciliationDraft?> GetFinanceReconciliationAsync(CancellationToken token)
    {
        using var response = await _http.GetAsync("/api/finance/reconciliation", token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, token).ConfigureAwait(false);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<FinanceReconciliationDraft>>(_json, token).ConfigureAwait(false);
        // A null result is passed through unchanged, so no draft is an ordinary outcome for the
        // caller to handle.
        return envelope?.Data;
    }

    public async Task<FinanceRecordPage> ListFinanceRecordsAsync(
        int page,
        int limit,
        string? type,
        long? subjectId,
        long? accountId,
        long? operatorId,
        string? startDate,
        string? endDate,
        string? keyword,
        CancellationToken token)
    {
        // `page` and `limit` are always sent, and each filter is added only when it has a value.
        // For example, page 2, limit 20, `subjectId` 5 and keyword "a b" give
        // "page=2&limit=20&subjectId=5&keyword=a%20b".
        var parts = new List<string>
        {
            "page=" + page,
            "limit=" + limit,
        };
        // Null or whitespace-only strings are dropped. Kept strings are escaped but not trimmed,
        // unlike the remarks keyword below.
        if (!string.IsNullOrWhiteSpace(type))
            parts.Add("type=" + Uri.EscapeDataString(type));
        // Numeric ids are appended without escaping.
        if (subjectId.HasValue)
            parts.Add("subjectId=" + subjectId);
        if (accountId.HasValue)
            parts.Add("accountId=" + accountId);
        if (operatorId.HasValue)
            parts.Add("operatorId=" + operatorId);
        if (!string.IsNullOrWhiteSpace(startDate))
            parts.Add("startDate=" + Uri.EscapeDataString(startDate));
        if (!string.IsNullOrWhiteSpace(endDate))
            parts.Add("endDate=" + Uri.EscapeDataString(endDate));
        if (!string.IsNullOrWhiteSpace(keyword))
            parts.Add("keyword=" + Uri.EscapeDataString(keyword));
        using var response = await _http.GetAsync("/api/finance/records?" + string.Join('&', parts), token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, token).ConfigureAwait(false);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<FinanceRecordPage>>(_json, token).ConfigureAwait(false);
        // A missing envelope yields a new `FinanceRecordPage` rather than null.
        return envelope?.Data ?? new FinanceRecordPage();
    }

    public async Task<FinanceRemarkPage> ListFinanceRemarksAsync(int page, int limit, string? keyword, CancellationToken token)
    {
        // The keyword is trimmed before escaping, so " x " is sent as "keyword=x". A
        // whitespace-only keyword adds nothing.
        var query =
            "page=" + page +
            "&limit=" + limit +
            (string.IsNullOrWhiteSpace(keyword) ? string.Empty : "&keyword=" + Uri.EscapeDataString(keyword.Trim()));
        using var response = await _http.GetAsync("/api/finance/remarks?" + query, token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, token).ConfigureAwait(false);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<FinanceRemarkPage>>(_json, token).ConfigureAwait(false);
        return envelope?.Data ?? new FinanceRemarkPage();
    }

    public async Task<IReadOnlyList<FinanceStandardSubjectRow>> ListFinanceStandardSubjectsAsync(CancellationToken token)
    {
        using var response = await _http.GetAsync("/api/finance/standard-subjects", token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, token).ConfigureAwait(false);
        // Standard subjects and subjects below use separate endpoints and row types, but follow
        // the same empty-list fallback.
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<List<FinanceStandardSubjectRow>>>(_json, token).ConfigureAwait(false);
        return envelope?.Data ?? new List<FinanceStandardSubjectRow>();
    }

    public async Task<IReadOnlyList<FinanceSubjectRow>> ListFinanceSubjectsAsync(CancellationToken token)
    {
        using var response = await _http.GetAsync("/api/finance/subjects", token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, token).ConfigureAwait(false);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<List<FinanceSubjectRow>>>(_json, token).ConfigureAwait(false);
        return envelope?.Data ?? new List<FinanceSubjectRow>();
    }
}
