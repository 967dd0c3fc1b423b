/*
 * Pages finance transactions and reports whether records may be deleted. On the fallback route one
 * server page is fetched as loose rows and then narrowed on the client by each filter that is
 * present: type, subject, account, operator, date range and keyword. The remaining rows are then
 * decoded into models. On the direct route the same filters are posted in the list body, and the
 * server's wrapper supplies both the rows and the total. CanDeleteFinanceRecordsAsync is a
 * separate GET.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi
{
    public async Task<FinanceRecordPage> GetFinanceRecordsAsync(int page, int limit, string? type, long? subjectId, long? accountId, long? operatorId, string? startDate, string? endDate, string? keyword, CancellationToken token = default)
    {
        var d = InitializeReadDispatchDomain(_input.ServerUrl);
        int? firstAttemptTimeoutMs = await GetReadRequestTimeoutMsAsync(GetOwnedListPageSizeHint(limit)).ConfigureAwait(false);
        var body = new Dictionary<string, string?>();
        // The same dictionary is sent to the server and is then read back below, through
        // TryGetOptionalLongFilter and TryGetValue, to drive the local filtering.
        AddFilter(body, "type", type); AddFilter(body, "subjectId", subjectId); AddFilter(body, "accountId", accountId);
        AddFilter(body, "operatorId", operatorId); AddFilter(body, "startDate", startDate); AddFilter(body, "endDate", endDate); AddFilter(body, "keyword", keyword);
        if (RequiresOwnedListFallback(
            d.ControllerBaseUrl, d.SharedDomain, d.OwnedDomain,
            "/financeManagement/getFinanceList", "/prod-api/financeManagement/getFinanceList", "/prod-api/api/finance/transactions"))
        {
            // A limit of 0 or less is raised to 1; both the page-size hint and the returned page
            // use this value.
            var normalizedLimit = Math.Max(1, limit);
            var ownedPageSize = GetOwnedListPageSizeHint(normalizedLimit);
            var ownedRequestScope = new ClientApiRequestScope(
                CreateOwnedApiPath("/financeManagement/getFinanceList"),
                CreateHttpPost(),
                CreateApiModule("finance"),
                CreateApiOperation(nameof(GetFinanceRecordsAsync)));
            var loose = await SendOwnedListPageAsync(
                ownedRequestScope,
                body,
                page,
                ownedPageSize,
                firstAttemptTimeoutMs,
                token).ConfigureAwait(false);
            if (loose is null) return new FinanceRecordPage();
            // The filter chain is deferred: each Where wraps the previous one, and nothing is
            // evaluated until ToArray further down.
            var filteredRows = loose.data?.AsEnumerable() ?? Enumerable.Empty<DynamicLooseValue>();
            // The type filter compares normalised values on both sides and ignores case.
            string? normalizedType = NormalizeOwnedEnumValue(type);
            if (!string.IsNullOrWhiteSpace(normalizedType))
            {
                filteredRows = filteredRows.Where(entry =>
                    string.Equals(
                        NormalizeOwnedEnumValue(GetString(entry, "type")),
                        normalizedType,
                        StringComparison.OrdinalIgnoreCase));
            }

            if (TryGetOptionalLongFilter(body, "subjectId", out long normalizedSubjectId))
            {
                // A row matches the subject filter when its documentType equals the id directly or
                // maps to it through DocumentTypeToSubjectId.
                filteredRows = filteredRows.Where(entry =>
                    GetLong(entry, "documentType").GetValueOrDefault() == normalizedSubjectId
                    || DocumentTypeToSubjectId(GetLong(entry, "documentType")) == normalizedSubjectId);
            }

            if (TryGetOptionalLongFilter(body, "accountId", out long normalizedAccountId))
            {
                // GetLong returns a nullable value, and null never equals the filter, so rows
                // without an accountId are dropped.
                filteredRows = filteredRows.Where(entry => GetLong(entry, "accountId") == normalizedAccountId);
            }

            if (TryGetOptionalLongFilter(body, "operatorId", out long normalizedOperatorId))
            {
                filteredRows = filteredRows.Where(entry => GetLong(entry, "operatorId") == normalizedOperatorId);
            }

            // A start date that cannot be parsed skips this filter. Rows whose entryDate cannot be
            // parsed are kept.
            if (body.TryGetValue("startDate", out string? normalizedStartDate)
                && TryParseFilterDate(normalizedStartDate, out DateOnly startDateOnly))
            {
                filteredRows = filteredRows.Where(entry =>
                    !TryParseRawDateOnly(GetString(entry, "entryDate"), out DateOnly entryDate) || entryDate >= startDateOnly);
            }

            if (body.TryGetValue("endDate", out string? normalizedEndDate)
                && TryParseFilterDate(normalizedEndDate, out DateOnly endDateOnly))
            {
                // The range is inclusive at both ends, so a row dated exactly on the end date
                // stays in the result.
                filteredRows = filteredRows.Where(entry =>
                    !TryParseRawDateOnly(GetString(entry, "entryDate"), out DateOnly entryDate) || entryDate <= endDateOnly);
            }

            string? normalizedKeyword = NormalizeOwnedEnumValue(keyword);
            if (!string.IsNullOrWhiteSpace(normalizedKeyword))
            {
                // The keyword is matched as a case-insensitive substring of any of five normalised
                // fields.
                filteredRows = filteredRows.Where(entry =>
                    (NormalizeOwnedEnumValue(GetString(entry, "entryNo"))?.Contains(
                        normalizedKeyword!,
                        StringComparison.OrdinalIgnoreCase) ?? false)
                    || (NormalizeOwnedEnumValue(GetString(entry, "subjectName"))?.Contains(
                        normalizedKeyword!,
                        StringComparison.OrdinalIgnoreCase) ?? false)
                    || (NormalizeOwnedEnumValue(GetString(entry, "accountName"))?.Contains(
                        normalizedKeyword!,
                        StringComparison.OrdinalIgnoreCase) ?? false)
                    || (NormalizeOwnedEnumValue(GetString(entry, "operatorName"))?.Contains(
                        normalizedKeyword!,
                        StringComparison.OrdinalIgnoreCase) ?? false)
                    || (NormalizeOwnedEnumValue(GetString(entry, "documentType"))?.Contains(
                        normalizedKeyword!,
                        StringComparison.OrdinalIgnoreCase) ?? false));
            }

            // Clone detaches each element from the document it came from before the rows are
            // decoded.
            var filteredArray = filteredRows.Select(e => e.JsonValue.Clone()).ToArray();
            var rows = filteredArray.Select(raw => FinanceTransaction.ToModel(DecodeTransaction(raw))).ToList();
            // The total is the server's totalCount when present, so it counts the rows before
            // local filtering; the filtered row count is used only when totalCount is absent.
            int total = DynamicLooseCodec.TryReadInt(loose.JsonValue, "totalCount") ?? rows.Count;
            return GatewayAnswers.FinanceRaw.Page(rows, total, page, normalizedLimit);
        }

        // The direct route posts the list body with the caller's raw page and limit.
        var result = await ExecuteRequestWithRetryAsync((timeout, currentToken) => SendHttpAsync(() => httpCl.PostAsJsonAsync(EffectiveFinanceTransactionsPath(), BuildOwnedListBody(page, limit, body), s_jsonWriteOptions, currentToken), timeout, currentToken), FinanceWriteTimeout, false, token).ConfigureAwait(false);
        int code = 0; string msg = "";
        if (result.IsSuccess && result.Response is { } rsp)
        {
            using (rsp)
            {
                string raw = await rsp.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    using var doc = JsonDocument.Parse(raw);
                    // The code and msg are read before deserialising, and only SuccessCode leads
                    // to rows.
                    code = doc.RootElement.TryGetProperty("code", out var c) ? c.GetInt32() : 0;
                    msg = doc.RootElement.TryGetProperty("msg", out var m) ? m.GetString() ?? "" : "";
                    // A missing total becomes 0, and a null Data property falls through to the
                    // empty page.
                    if (code == SuccessCode) { var w = JsonSerializer.Deserialize<GatewayAnswers.FinanceWrapper<GatewayAnswers.FinanceRaw>>(raw, JsonOptions); int total2 = w?.Total ?? 0; if (w?.Data is { } data) return GatewayAnswers.FinanceRaw.Page(data.Select(GatewayAnswers.FinanceRaw.ToModel).ToList(), total2, page, limit); }
                }
            }
        }
        return new FinanceRecordPage();
    }

    public async Task<bool> CanDeleteFinanceRecordsAsync(CancellationToken token = default)
    {
        var result = await ExecuteRequestWithRetryAsync((timeout, currentToken) => SendHttpAsync(() => httpCl.GetAsync(EffectiveFinanceCanDeletePath(), currentToken), timeout, currentToken), FinanceWriteTimeout, true, token).ConfigureAwait(false);
        if (!result.IsSuccess || result.Response is null) return false;
        using var response = result.Response; string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false); using var doc = JsonDocument.Parse(raw);
        // True is returned only when code equals SuccessCode and data is the JSON literal true;
        // the string "true" does not count.
        if (doc.RootElement.TryGetProperty("code", out var c) && c.GetInt32() == SuccessCode && doc.RootElement.TryGetProperty("data", out var d) && d.ValueKind == JsonValueKind.True) return true;
        return false;
    }
}
