/*
 * Reads and maintains finance reference data: subject categories, standard subjects and their
 * mapping, units, accounts and operators. Each read first asks RequiresOwnedListFallback. When it
 * holds, the read uses a record-based lookup, an owned list page of up to 100 rows, or a relative
 * path; otherwise it GETs through ExecuteRequestWithRetryAsync and reads a JSON array from the
 * body. Writes use an Effective path on the direct route and a controller-relative path otherwise,
 * send with the retry flag false, and throw InvalidOperationException carrying the failure message
 * or a fixed text. Transport failures on reads yield empty lists.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi
{
    public async Task<IReadOnlyList<FinanceSubjectRow>> GetFinanceSubjectsAsync(CancellationToken token = default)
    {
        var d = InitializeReadDispatchDomain(_input.ServerUrl);
        // On the fallback route the whole read is handed to GetFinanceCategoriesFromRecordAsync.
        if (RequiresOwnedListFallback(
            d.ControllerBaseUrl, d.SharedDomain, d.OwnedDomain,
            "/financeManagement/queryFinanceCateList", "/prod-api/financeManagement/queryFinanceCateList", "/prod-api/api/finance/subjects")) return await GetFinanceCategoriesFromRecordAsync(token).ConfigureAwait(false);
        var response = await ExecuteRequestWithRetryAsync((t, ct) => SendHttpAsync(() => httpCl.GetAsync(EffectiveFinanceSubjectsPath(), ct), t, ct), FinanceWriteTimeout, true, token).ConfigureAwait(false);
        if (!response.IsSuccess || response.Response is null) return [];
        using var rsp = response.Response; string raw = await rsp.Content.ReadAsStringAsync().ConfigureAwait(false);
        // The body only has to parse through TryParse; the code it yields is not compared with
        // anything. A blank body or one that does not parse gives an empty list.
        if (!string.IsNullOrWhiteSpace(raw) && TryParse(raw, out int code, out _, out _))
        {
            // When the controller base URL points at a system/dept endpoint, each data element is
            // a department record. It is mapped as deptId, deptName repaired by
            // FixGarbledMojibake, orderNum, parentId and leader.
            if (d.ControllerBaseUrl.Contains("/system/dept/") || d.ControllerBaseUrl.Contains("/prod-api/system/dept/"))
            {
                using var doc = JsonDocument.Parse(raw);
                // If data is missing or is not an array here, control falls through to the generic
                // subject parser.
                if (doc.RootElement.TryGetProperty("data", out var list) && list.ValueKind == JsonValueKind.Array)
                    return list.EnumerateArray().Select(e => new FinanceSubjectRow(GetLng(e,"deptId")??0,FixGarbledMojibake(GetStr(e,"deptName")??""),GetInt(e,"orderNum")??0,GetLng(e,"parentId"),GetStr(e,"leader")??"")).ToList();
            }
            // Bodies from any other base URL are handled by ParseSubjects.
            return GatewayAnswers.FinanceSubject.ParseSubjects(raw);
        }
        return [];
    }

    public async Task<IReadOnlyList<FinanceStandardSubjectRow>> GetFinanceStandardSubjectsAsync(CancellationToken token = default)
    {
        var d = InitializeReadDispatchDomain(_input.ServerUrl);
        if (RequiresOwnedListFallback(d.ControllerBaseUrl, d.SharedDomain, d.OwnedDomain,
            "/financeManagement/standardSubjectCateList", "/prod-api/financeManagement/standardSubjectCateList", "/prod-api/api/finance/standard-subjects"))
        { var loose = await SendOwnedListPageAsync(new("/financeManagement/standardSubjectCateList", new("GET"), new("finance"), new(nameof(GetFinanceStandardSubjectsAsync))), new Dictionary<string, string?>(), 1, 100, null, token).ConfigureAwait(false); if (loose is null) return []; return GatewayAnswers.FinanceSubject.ParseStandardSubjects((loose.data ?? []).Select(e => e.JsonValue), []); }
        var response = await ExecuteRequestWithRetryAsync((t, ct) => SendHttpAsync(() => httpCl.GetAsync(EffectiveFinanceStandardSubjectsPath(), ct), t, ct), FinanceWriteTimeout, true, token).ConfigureAwait(false);
        if (!response.IsSuccess || response.Response is null) return [];
        using var rsp = response.Response; string raw = await rsp.Content.ReadAsStringAsync().ConfigureAwait(false);
        // The body is parsed without a blank check, so an empty body throws.
        using var doc = JsonDocument.Parse(raw);
        // Parent rows come from the rows property and may be empty.
        var parents = doc.RootElement.TryGetProperty("rows", out var prows) && prows.ValueKind == JsonValueKind.Array ? prows.EnumerateArray().ToList() : [];
        // The children array is required: without it the result is empty, even when parent rows
        // exist.
        if (doc.RootElement.TryGetProperty("children", out var rows) && rows.ValueKind == JsonValueKind.Array)
            return GatewayAnswers.FinanceSubject.ParseStandardSubjects(rows.EnumerateArray(), parents);
        return [];
    }

    public async Task AddFinanceStandardSubjectChildAsync(FinanceStandardSubjectInput input, CancellationToken token = default)
    {
        var d = InitializeRequestDispatchDomain(_input.ServerUrl);
        // The direct path comes from EffectiveFinanceStandardSubjectPath, and the other route
        // posts to standardSubjectLevel under the controller base URL.
        string path = ShouldUseDirectWritePath(d.SharedDomain) ? EffectiveFinanceStandardSubjectPath() : $"{d.ControllerBaseUrl}financeManagement/standardSubjectLevel";
        // The body renames Name to subjectName, and every new child is created with the fixed
        // status value "可用".
        var body = new { parentId = input.ParentId, code = input.Code, subjectName = input.Name, balanceDirection = input.BalanceDirection, status = "可用" };
        var result = await ExecuteRequestWithRetryAsync((t, ct) => SendHttpAsync(() => httpCl.PostAsJsonAsync(path, body, s_jsonWriteOptions, ct), t, ct), FinanceWriteTimeout, false, token).ConfigureAwait(false);
        if (!result.IsSuccess || result.Response is null) throw new InvalidOperationException(result.FailureMessage is { Length: > 0 } ? result.FailureMessage : "添加科目失败");
    }

    public async Task MapFinanceStandardSubjectsAsync(FinanceStandardSubjectMappingInput input, CancellationToken token = default)
    {
        var d = InitializeRequestDispatchDomain(_input.ServerUrl);
        string path = ShouldUseDirectWritePath(d.SharedDomain) ? EffectiveFinanceStandardSubjectMapPath() : $"{d.ControllerBaseUrl}financeManagement/standardSubjectCateUpdate";
        // One request maps the whole list of finance subject ids onto a single standard subject.
        var body = new { subjectIds = input.FinanceSubjectIds, standardSubjectId = input.StandardSubjectId, status = "可用" };
        var result = await ExecuteRequestWithRetryAsync((t, ct) => SendHttpAsync(() => httpCl.PostAsJsonAsync(path, body, s_jsonWriteOptions, ct), t, ct), FinanceWriteTimeout, false, token).ConfigureAwait(false);
        if (!result.IsSuccess || result.Response is null) throw new InvalidOperationException(result.FailureMessage is { Length: > 0 } ? result.FailureMessage : "保存映射失败");
    }

    public async Task<IReadOnlyList<FinanceUnitRow>> GetFinanceUnitsAsync(CancellationToken token = default)
    {
        var d = InitializeReadDispatchDomain(_input.ServerUrl);
        // The fallback request goes to the relative path "/financeManagement/company", which
        // resolves against the HttpClient base address. The direct route uses the controller base
        // URL.
        string path = RequiresOwnedListFallback(d.ControllerBaseUrl, d.SharedDomain, d.OwnedDomain, "/api/finance/legacy/financeManagement/company", "/prod-api/financeManagement/company", "/prod-api/api/finance/units")
            ? "/financeManagement/company" : $"{d.ControllerBaseUrl}financeManagement/company";
        var response = await ExecuteRequestWithRetryAsync((t, ct) => SendHttpAsync(() => httpCl.GetAsync(path, ct), t, ct), FinanceWriteTimeout, true, token).ConfigureAwait(false);
        if (!response.IsSuccess || response.Response is null) return [];
        using var rsp = response.Response; string raw = await rsp.Content.ReadAsStringAsync().ConfigureAwait(false); using var doc = JsonDocument.Parse(raw);
        if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
            return data.EnumerateArray().Select(e => new FinanceUnitRow(GetLng(e, "id") ?? 0, GetStr(e, "companyName")??"")).ToList();
        return [];
    }

    public async Task SaveFinanceUnitAsync(long id, FinanceUnitInput input, CancellationToken token = default)
    {
        var d = InitializeRequestDispatchDomain(_input.ServerUrl);
        // The direct route carries the id in the URL, while the controller route posts to the
        // company endpoint with the id only in the body.
        string path = ShouldUseDirectWritePath(d.SharedDomain) ? $"/api/finance/units/{id}" : $"{d.ControllerBaseUrl}financeManagement/company";
        var body = new { id, companyName = input.Name };
        var result = await ExecuteRequestWithRetryAsync((t, ct) => SendHttpAsync(() => httpCl.PostAsJsonAsync(path, body, s_jsonWriteOptions, ct), t, ct), FinanceWriteTimeout, false, token).ConfigureAwait(false);
        if (!result.IsSuccess || result.Response is null) throw new InvalidOperationException(result.FailureMessage is { Length: > 0 } ? result.FailureMessage : "保存单位信息失败");
    }

    public async Task DeleteFinanceUnitAsync(long id, CancellationToken token = default)
    {
        var d = InitializeRequestDispatchDomain(_input.ServerUrl);
        // Both routes delete with an HTTP DELETE; only the URL shape differs.
        string path = ShouldUseDirectWritePath(d.SharedDomain) ? $"/api/finance/units/{id}/remove" : $"{d.ControllerBaseUrl}financeManagement/removeCompany/{id}";
        var result = await ExecuteRequestWithRetryAsync((t, ct) => SendHttpAsync(() => httpCl.DeleteAsync(path, ct), t, ct), FinanceWriteTimeout, false, token).ConfigureAwait(false);
        if (!result.IsSuccess || result.Response is null) throw new InvalidOperationException(result.FailureMessage is { Length: > 0 } ? result.FailureMessage : "删除单位信息失败");
    }

    public async Task<IReadOnlyList<FinanceAccountRow>> GetFinanceAccountsAsync(CancellationToken token = default)
    {
        var d = InitializeReadDispatchDomain(_input.ServerUrl);
        if (RequiresOwnedListFallback(d.ControllerBaseUrl, d.SharedDomain, d.OwnedDomain, "/financeManagement/queryFinanceAccount", "/prod-api/financeManagement/queryFinanceAccount", "/prod-api/api/finance/accounts"))
        { var loose = await SendOwnedListPageAsync(new("/financeManagement/queryFinanceAccount", new("GET"), new("finance"), new(nameof(GetFinanceAccountsAsync))), new Dictionary<string, string?>(), 1, 100, null, token).ConfigureAwait(false); if (loose is null) return []; return (loose.data ?? []).Select(e => GatewayAnswers.FinanceRaw.Account(e.JsonValue)).ToList(); }
        var response = await ExecuteRequestWithRetryAsync((t, ct) => SendHttpAsync(() => httpCl.GetAsync(EffectiveFinanceAccountsPath(), ct), t, ct), FinanceWriteTimeout, true, token).ConfigureAwait(false);
        if (!response.IsSuccess || response.Response is null) return [];
        using var rsp = response.Response; using var doc = JsonDocument.Parse(await rsp.Content.ReadAsStringAsync().ConfigureAwait(false));
        if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
            return data.EnumerateArray().Select(GatewayAnswers.FinanceRaw.Account).ToList();
        return [];
    }

    public async Task<IReadOnlyList<FinanceOperatorOption>> GetFinanceOperatorsAsync(CancellationToken token = default)
    {
        var d = InitializeReadDispatchDomain(_input.ServerUrl);
        if (RequiresOwnedListFallback(d.ControllerBaseUrl, d.SharedDomain, d.OwnedDomain, "/financeManagement/getUser", "/prod-api/financeManagement/getUser", "/prod-api/api/finance/operators"))
        { var loose = await SendOwnedListPageAsync(new("/financeManagement/getUser", new("GET"), new("finance"), new(nameof(GetFinanceOperatorsAsync))), new Dictionary<string, string?>(), 1, 100, null, token).ConfigureAwait(false); if (loose is null) return []; return (loose.data ?? []).Where(e => string.Equals(GetString(e,"status"),"可用",StringComparison.Ordinal)).Select(e => new FinanceOperatorOption(GetLong(e,"userId") ?? 0, GetString(e,"userName"))).ToList(); }
        // The direct branch reads operators from a fixed relative user-by-department path rather
        // than an Effective path.
        string path = "/system/user/getUsersByDept/1"; var response = await ExecuteRequestWithRetryAsync((t, ct) => SendHttpAsync(() => httpCl.GetAsync(path, ct), t, ct), FinanceWriteTimeout, true, token).ConfigureAwait(false);
        if (!response.IsSuccess || response.Response is null) return [];
        using var rsp = response.Response; using var doc = JsonDocument.Parse(await rsp.Content.ReadAsStringAsync().ConfigureAwait(false));
        if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
            return data.EnumerateArray().Where(e => string.Equals(GetStr(e, "status"), "可用", StringComparison.Ordinal)).Select(e => new FinanceOperatorOption(GetLng(e, "userId") ?? 0, GetStr(e, "userName"))).ToList();
        return [];
    }
}
