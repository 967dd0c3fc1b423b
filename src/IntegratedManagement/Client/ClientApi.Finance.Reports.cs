/*
 * Finance report calls: checking an uploaded reconciliation file, loading, saving and deleting the
 * reconciliation draft, yearly and monthly summaries by category and by sales staff, sales profit
 * and payroll adjustments, and a paged list of remarks. Most methods send raw HttpClient requests
 * through ExecuteRequestWithRetryAsync and SendHttpAsync and parse the JSON themselves. They pass
 * true as the retry wrapper's flag for every GET here and false for every POST. Reconciliation and
 * draft calls work only on the direct route. Summaries and remarks ask RequiresOwnedListFallback
 * and, when it holds, read DynamicLooseValue rows through the owned list helpers.
 */
using System.Globalization;
using System.Text.Json;
using System.Net.Http.Json;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi
{
    public async Task<FinanceReconciliationResult> VerifyFinanceReconciliationAsync(FinanceReconciliationForm form, string filePath, CancellationToken token = default)
    {
        var d = InitializeRequestDispatchDomain(_input.ServerUrl);
        // The reconciliation check throws on the non-direct route, so callers must be ready for an
        // InvalidOperationException before any upload starts.
        if (!ShouldUseDirectReadPath(d.SharedDomain)) throw new InvalidOperationException("当前版本暂未迁移财务对账核对接口。");
        // The boundary embeds a fresh Guid in "N" format, 32 hex digits without hyphens, so each
        // request gets its own separator.
        string boundaryText = "----RequestBoundary" + Guid.NewGuid().ToString("N");
        using var body = new MultipartFormDataContent(boundaryText);
        // Each form field becomes a separate text part, and both dates are written in yyyy-MM-dd
        // form.
        body.Add(CreateOptionalTextContent($"{form.StartDate:yyyy-MM-dd}"), "startDate");
        body.Add(CreateOptionalTextContent($"{form.EndDate:yyyy-MM-dd}"), "endDate");
        body.Add(CreateOptionalTextContent(form.AccountId), "accountId");
        body.Add(CreateOptionalTextContent(form.IsQrSettlement), "isQrSettlement");
        body.Add(CreateOptionalTextContent(form.SettlementDelayDays), "settlementDelayDays");
        body.Add(CreateOptionalTextContent(form.FeeRate), "feeRate");
        // The file is opened with FileShare.Read so other readers can keep it open. A missing or
        // locked file throws here, before any request is sent.
        var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        var fileContent = new StreamContent(fileStream);
        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        body.Add(fileContent, "file", Path.GetFileName(filePath));
        // The post uses the dedicated FinanceReconciliationVerificationTimeout.
        var response = await ExecuteRequestWithRetryAsync((t, ct) => SendHttpAsync(() => httpCl.PostAsync(EffectiveFinanceReconciliationVerifyPath(), body, ct), t, ct), FinanceReconciliationVerificationTimeout, false, token).ConfigureAwait(false);
        // A transport-level failure throws with the wrapper's FailureMessage when it has one, and
        // otherwise with a fixed message.
        if (!response.IsSuccess || response.Response is null) throw new InvalidOperationException(response.FailureMessage is { Length: > 0 } ? response.FailureMessage : "核对失败");
        using var rsp = response.Response; string raw = await rsp.Content.ReadAsStringAsync().ConfigureAwait(false);
        // The HTTP status is checked against the raw text before any JSON parsing is attempted.
        GatewayAnswers.HttpPayload.EnsureHttpSuccess(rsp, raw);
        // A blank body is not an error: ToModel receives null and builds the result from that.
        if (string.IsNullOrWhiteSpace(raw)) return GatewayAnswers.FinanceRaw.FinanceReconciliationVerifyRaw.ToModel(null);
        var envelope = JsonSerializer.Deserialize<GatewayAnswers.ApiEnvelope<GatewayAnswers.FinanceRaw.FinanceReconciliationVerifyRaw>>(raw, JsonOptions);
        // The envelope has to exist and report IsSuccess; otherwise its Message, or the fixed
        // text, becomes the exception message.
        if (envelope?.IsSuccess != true) throw new InvalidOperationException(envelope?.Message ?? "核对失败");
        return GatewayAnswers.FinanceRaw.FinanceReconciliationVerifyRaw.ToModel(envelope.Data);
    }

    /// <summary>
    /// The draft read returns null on the non-direct route, on any transport failure, and on an
    /// unsuccessful or empty envelope.
    /// </summary>
    public async Task<FinanceReconciliationDraft?> GetFinanceReconciliationDraftAsync(CancellationToken token = default)
    {
        var d = InitializeReadDispatchDomain(_input.ServerUrl);
        if (!ShouldUseDirectReadPath(d.SharedDomain)) return null;
        var response = await ExecuteRequestWithRetryAsync((t, ct) => SendHttpAsync(() => httpCl.GetAsync(EffectiveFinanceReconciliationDraftLastPath(), ct), t, ct), FinanceWriteTimeout, true, token).ConfigureAwait(false);
        if (!response.IsSuccess || response.Response is null) return null;
        using var rsp = response.Response; string raw = await rsp.Content.ReadAsStringAsync().ConfigureAwait(false);
        GatewayAnswers.HttpPayload.EnsureHttpSuccess(rsp, raw);
        var envelope = JsonSerializer.Deserialize<GatewayAnswers.ApiEnvelope<GatewayAnswers.FinanceRaw.FinanceReconciliationDraftRaw>>(raw, JsonOptions);
        if (envelope?.IsSuccess != true || envelope.Data is null) return null;
        var draft = GatewayAnswers.FinanceRaw.FinanceReconciliationDraftRaw.ToModel(envelope.Data);
        // ResultJson is a JSON string nested inside the envelope, so it is parsed separately. If
        // that parse fails, the draft is returned without a Result.
        if (TryParse(envelope.Data.ResultJson, out GatewayAnswers.FinanceRaw.FinanceReconciliationVerifyRaw? result))
        {
            // The with expression copies the draft and replaces only its Result.
            return draft with { Result = GatewayAnswers.FinanceRaw.FinanceReconciliationVerifyRaw.ToModel(result) };
        }

        return draft;
    }

    public async Task SaveFinanceReconciliationDraftAsync(FinanceReconciliationForm form, FinanceReconciliationResult result, IReadOnlyList<string> excludedSystemKeys, IReadOnlyList<string> excludedExcelKeys, CancellationToken token = default)
    {
        var d = InitializeRequestDispatchDomain(_input.ServerUrl);
        // On the non-direct route the save is skipped silently instead of throwing.
        if (!ShouldUseDirectWritePath(d.SharedDomain)) return;
        // Each part is serialised to a JSON string first, and PostAsJsonAsync then serialises the
        // whole object again, so the server receives string fields that contain JSON. The result
        // is converted back to its raw shape through From before it is written.
        var body = new { criteriaJson = JsonSerializer.Serialize(GatewayAnswers.FinanceReconciliationCriteriaSnapshot.From(form), JsonOptions), resultJson = JsonSerializer.Serialize(GatewayAnswers.FinanceRaw.FinanceReconciliationVerifyRaw.From(result), JsonOptions), excludedSystemKeysJson = JsonSerializer.Serialize(excludedSystemKeys, JsonOptions), excludedExcelKeysJson = JsonSerializer.Serialize(excludedExcelKeys, JsonOptions) };
        var response = await ExecuteRequestWithRetryAsync((t, ct) => SendHttpAsync(() => httpCl.PostAsJsonAsync(EffectiveFinanceReconciliationDraftSavePath(), body, s_jsonWriteOptions, ct), t, ct), FinanceWriteTimeout, false, token).ConfigureAwait(false);
        // Success is judged from the retry wrapper alone; the response body is not parsed.
        if (!response.IsSuccess || response.Response is null) throw new InvalidOperationException(response.FailureMessage is { Length: > 0 } ? response.FailureMessage : "保存草稿失败");
    }

    public async Task DeleteFinanceReconciliationDraftAsync(CancellationToken token = default)
    {
        var d = InitializeRequestDispatchDomain(_input.ServerUrl);
        if (!ShouldUseDirectWritePath(d.SharedDomain)) return;
        // The delete is a POST whose JSON body is null.
        var response = await ExecuteRequestWithRetryAsync((t, ct) => SendHttpAsync(() => httpCl.PostAsJsonAsync<object?>(EffectiveFinanceReconciliationDraftDeletePath(), null, s_jsonWriteOptions, ct), t, ct), FinanceWriteTimeout, false, token).ConfigureAwait(false);
        if (!response.IsSuccess || response.Response is null) throw new InvalidOperationException(response.FailureMessage is { Length: > 0 } ? response.FailureMessage : "删除草稿失败");
    }

    public async Task<IReadOnlyList<FinanceSummaryRow>> GetFinanceSummaryAsync(int year, string mode, CancellationToken token = default)
    {
        var d = InitializeReadDispatchDomain(_input.ServerUrl);
        // When the fallback applies, the summary is fetched as page 1 of up to 100 loose rows. The
        // year is formatted with four digits, so 2024 is sent as "2024".
        if (RequiresOwnedListFallback(d.ControllerBaseUrl, d.SharedDomain, d.OwnedDomain, "/financeManagement/getFinanceCateStatisticsYearMonth", "/prod-api/financeManagement/getFinanceCateStatisticsYearMonth", "/prod-api/api/finance/summary/categories"))
        { var loose = await SendOwnedListPageAsync(new("/financeManagement/getFinanceCateStatisticsYearMonth", new("GET"), new("finance"), new(nameof(GetFinanceSummaryAsync))), new Dictionary<string, string?>{{"year",$"{year:0000}"},{"mode",mode}}, 1, 100, null, token).ConfigureAwait(false); if (loose is null) return []; return loose.data is { Length: > 0 } ? loose.data.Select(e => GatewayAnswers.FinanceRaw.SummaryRow(e.JsonValue)).ToList() : []; }
        // The direct route puts year and mode into the path built by EffectiveFinanceSummaryPath.
        var response = await ExecuteRequestWithRetryAsync((t, ct) => SendHttpAsync(() => httpCl.GetAsync(EffectiveFinanceSummaryPath(year, mode), ct), t, ct), FinanceWriteTimeout, true, token).ConfigureAwait(false);
        if (!response.IsSuccess || response.Response is null) return [];
        // JsonDocument.Parse throws on a body that is not valid JSON; only transport failures are
        // turned into an empty list.
        using var rsp = response.Response; using var doc = JsonDocument.Parse(await rsp.Content.ReadAsStringAsync().ConfigureAwait(false));
        // When the data property is missing or is not an array, the result is an empty list.
        if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array) return [];
        var result = data.EnumerateArray().Select(GatewayAnswers.FinanceRaw.SummaryRow).ToList(); return result;
    }

    public async Task<SalesSummaryReport?> GetSalesSummaryAsync(int year, int? month, CancellationToken token = default)
    {
        var d = InitializeReadDispatchDomain(_input.ServerUrl);
        // In the fallback, missing numbers become 0 and a missing userName becomes an empty
        // string. The report gets no monthly rows and no wrapper data. A null month is sent as a
        // null value under the "month" key.
        if (RequiresOwnedListFallback(d.ControllerBaseUrl, d.SharedDomain, d.OwnedDomain, "/financeManagement/getSalesCateStatistics", "/prod-api/financeManagement/getSalesCateStatistics", "/prod-api/api/finance/summary/sales"))
        { var loose = await SendOwnedListPageAsync(new("/financeManagement/getSalesCateStatistics", new("GET"), new("finance"), new(nameof(GetSalesSummaryAsync))), new Dictionary<string, string?>{{"year",$"{year}"},{"month",month?.ToString()}}, 1, 100, null, token).ConfigureAwait(false); if (loose is null) return null; var rows = (loose.data ?? []).Select(e => new SalesYearRow(GetLong(e,"userId") ?? 0, GetString(e,"userName")??"", GetDecimal(e,"income") ?? 0, GetDecimal(e,"expend") ?? 0, GetDecimal(e,"adjustProfit") ?? 0, GetDecimal(e,"adjustPayroll") ?? 0)).ToList(); return GatewayAnswers.FinanceRaw.SalesReport(year, month, rows, [], null); }
        // A null, zero or negative month means a whole-year report, so for example month 0 sends
        // only the year.
        if (month is null or <= 0)
        {
            var response = await ExecuteRequestWithRetryAsync(
                (t, ct) => SendHttpAsync(() => httpCl.GetAsync($"{d.ControllerBaseUrl}api/finance/summary/sales?year={year}", ct), t, ct),
                FinanceWriteTimeout, true, token).ConfigureAwait(false);
            if (!response.IsSuccess || response.Response is null) return null;
            using var rsp = response.Response; string raw = await rsp.Content.ReadAsStringAsync().ConfigureAwait(false);
            // A null Data property is replaced by a new WrapperData, so the category list is read
            // from a default instance instead of failing on null.
            var data = GatewayAnswers.QtyMsg<GatewayAnswers.FinanceRaw.WrapperData>.Deserialize(raw).Data ?? new();
            // The yearly report has a null month and no monthly manager rows.
            return GatewayAnswers.FinanceRaw.SalesReport(year, null, data.salesCategoryStatISticInfo.Select(GatewayAnswers.FinanceRaw.SalesYearItem.ToRow).ToList(), [], data);
        }

        // A month request adds month to the query and fills both the category rows and the monthly
        // manager rows from the same wrapper.
        var r2 = await ExecuteRequestWithRetryAsync((t, ct) => SendHttpAsync(() => httpCl.GetAsync($"{d.ControllerBaseUrl}api/finance/summary/sales?year={year}&month={month}", ct), t, ct), FinanceWriteTimeout, true, token).ConfigureAwait(false);
        if (!r2.IsSuccess || r2.Response is null) return null;
        using var rsp2 = r2.Response; string raw2 = await rsp2.Content.ReadAsStringAsync().ConfigureAwait(false);
        var data2 = GatewayAnswers.QtyMsg<GatewayAnswers.FinanceRaw.WrapperData>.Deserialize(raw2).Data ?? new();
        return GatewayAnswers.FinanceRaw.SalesReport(year, month, data2.salesCategoryStatISticInfo.Select(GatewayAnswers.FinanceRaw.SalesYearItem.ToRow).ToList(), data2.salesMonthManagerInfo.Select(GatewayAnswers.FinanceRaw.SalesMonthItem.ToRow).ToList(), data2);
    }

    public async Task SaveSalesProfitAdjustmentAsync(long userId, string month, decimal amount, CancellationToken token = default)
    {
        var d = InitializeRequestDispatchDomain(_input.ServerUrl);
        // The direct route sends the amount as profit, and the other route sends it as income. The
        // same route test is repeated on the next line to choose the path, so the body and the
        // path always match.
        object body = ShouldUseDirectWritePath(d.SharedDomain) ? new {userId, date=month,profit=amount} : new {userId,date=month,income=amount};
        var r = await ExecuteRequestWithRetryAsync((t, ct) => SendHttpAsync(() => httpCl.PostAsJsonAsync(ShouldUseDirectWritePath(d.SharedDomain) ? EffectiveFinanceSalesProfitPath() : EffectiveFinanceSalesAdjustmentPath(), body, s_jsonWriteOptions, ct), t, ct), FinanceWriteTimeout, false, token).ConfigureAwait(false);
        // The fixed message is used here; the wrapper's FailureMessage is not passed on.
        if (!r.IsSuccess || r.Response is null) throw new InvalidOperationException("保存毛利调整失败");
    }

    public async Task SaveSalesPayrollAdjustmentAsync(long userId, string month, decimal amount, CancellationToken token = default)
    {
        var d = InitializeRequestDispatchDomain(_input.ServerUrl);
        // Payroll mirrors the profit call: the amount is sent as payroll on the direct route and
        // as expend to the shared adjustment path otherwise.
        object body = ShouldUseDirectWritePath(d.SharedDomain) ? new {userId, date=month,payroll=amount} : new {userId,date=month,expend=amount};
        var r = await ExecuteRequestWithRetryAsync((t, ct) => SendHttpAsync(() => httpCl.PostAsJsonAsync(ShouldUseDirectWritePath(d.SharedDomain) ? EffectiveFinancePayrollPath() : EffectiveFinanceSalesAdjustmentPath(), body, s_jsonWriteOptions, ct), t, ct), FinanceWriteTimeout, false, token).ConfigureAwait(false);
        if (!r.IsSuccess || r.Response is null) throw new InvalidOperationException("保存工资调整失败");
    }

    public async Task<FinanceRemarkPage> GetFinanceRemarksAsync(int page, int limit, string? keyword, CancellationToken token = default)
    {
        var d = InitializeReadDispatchDomain(_input.ServerUrl);
        // The timeout hint is computed from the owned page-size hint, but only the fallback branch
        // uses it.
        int? firstAttemptTimeoutMs = await GetReadRequestTimeoutMsAsync(GetOwnedListPageSizeHint(limit)).ConfigureAwait(false);
        var body = new Dictionary<string, string?>(); AddFilter(body, "keyword", keyword);
        // Only a keyword filter is sent. The fallback posts an owned list body sized by the
        // page-size hint, not by the raw limit, and uses FinanceOwnedListRequestTimeout.
        if (RequiresOwnedListFallback(d.ControllerBaseUrl, d.SharedDomain, d.OwnedDomain, "/sysDeclareCaliber/legacy/queryBigSheet", "/prod-api/sysDeclareCaliber/queryBigSheet", "/prod-api/api/finance/remarks"))
        { var ownedPageSize = GetOwnedListPageSizeHint(limit); var ownedBody = BuildOwnedListBody(page, ownedPageSize, body); var loose = await SendPostJsonAsync(CreateOwnedApiPath("/sysDeclareCaliber/legacy/queryBigSheet"), CreateHttpPost(), CreateApiModule("finance"), CreateApiOperation(nameof(GetFinanceRemarksAsync)), ownedBody, FinanceOwnedListRequestTimeout, firstAttemptTimeoutMs, token).ConfigureAwait(false); if (loose is null) return new FinanceRemarkPage([], 0, page, limit);
            // Placeholder product and caliber values are cleared. startDate is parsed with the
            // invariant culture and re-emitted as yyyy-MM-dd, or left empty when it is blank or
            // cannot be parsed. A missing server total falls back to the number of rows returned.
            var rows = loose.data is { Length: > 0 } ? loose.data.Select(raw => { var text = GetString(raw, "labelContent") ?? ""; string product = GetString(raw, "productName") ?? ""; if (IsPlaceholderValue(product)) product = ""; string caliber = GetString(raw, "caliberContent") ?? ""; if (IsPlaceholderValue(caliber)) caliber = ""; var dateText = GetString(raw, "startDate"); bool hasDate = false; DateOnly date=default; if (!string.IsNullOrWhiteSpace(dateText)) hasDate = DateOnly.TryParse(dateText, CultureInfo.InvariantCulture, DateTimeStyles.None, out date); return new FinanceRemarkRow(GetLong(raw, "id") ?? 0, text, product, hasDate ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : "", ""); }).ToList() : []; return new FinanceRemarkPage(rows, loose.total ?? rows.Count, page, limit); }
        // The direct route posts the list body with the caller's page and limit unchanged.
        var r = await ExecuteRequestWithRetryAsync((t, ct) => SendHttpAsync(() => httpCl.PostAsJsonAsync(EffectiveFinanceRemarksPath(), BuildOwnedListBody(page, limit, body), s_jsonWriteOptions, ct), t, ct), FinanceWriteTimeout, false, token).ConfigureAwait(false);
        // The code and msg properties are read first, and the body is deserialised into the
        // wrapper only when code equals SuccessCode. A code that is not numeric makes GetInt32
        // throw.
        int code = 0; string msg = ""; if (r.IsSuccess && r.Response is { } rsp) { using (rsp) { string raw=await rsp.Content.ReadAsStringAsync().ConfigureAwait(false); if(!string.IsNullOrWhiteSpace(raw)) { using var doc=JsonDocument.Parse(raw); code=doc.RootElement.TryGetProperty("code",out var c)?c.GetInt32():0; msg=doc.RootElement.TryGetProperty("msg",out var m)?m.GetString()??"":""; if(code==SuccessCode){GatewayAnswers.FinanceWrapper<GatewayAnswers.FinanceRaw.RemarkRaw> w=JsonSerializer.Deserialize<GatewayAnswers.FinanceWrapper<GatewayAnswers.FinanceRaw.RemarkRaw>>(raw,JsonOptions)!; var rows=(w.Data??[]).Select(GatewayAnswers.FinanceRaw.RemarkRaw.ToModel).ToList(); return new(rows, w.Total??rows.Count, page, limit); } } } }
        // This point is reached on a transport failure, a blank body or a non-success code; when
        // the body was never read, code and msg are still 0 and an empty string.
        PrintLegacyPostMessage("/sysDeclareCaliber/queryBigSheet", code, msg);
        return new FinanceRemarkPage([], 0, page, limit);
    }
}
