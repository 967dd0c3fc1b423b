using System.Net.Http.Json;
using System.Text.Json;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi
{
    public async Task<IReadOnlyList<FinanceSubjectRow>> GetFinanceSubjectsAsync(CancellationToken token = default)
    {
        var d = InitializeReadDispatchDomain(_input.ServerUrl);
        if (RequiresOwnedListFallback(
            d.ControllerBaseUrl, d.SharedDomain, d.OwnedDomain,
            "/financeManagement/queryFinanceCateList", "/prod-api/financeManagement/queryFinanceCateList", "/prod-api/api/finance/subjects")) return await GetFinanceCategoriesFromRecordAsync(token).ConfigureAwait(false);
        var response = await ExecuteRequestWithRetryAsync((t, ct) => SendHttpAsync(() => httpCl.GetAsync(EffectiveFinanceSubjectsPath(), ct), t, ct), FinanceWriteTimeout, true, token).ConfigureAwait(false);
        if (!response.IsSuccess || response.Response is null) return [];
        using var rsp = response.Response; string raw = await rsp.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!string.IsNullOrWhiteSpace(raw) && TryParse(raw, out int code, out _, out _))
        {
            if (d.ControllerBaseUrl.Contains("/system/dept/") || d.ControllerBaseUrl.Contains("/prod-api/system/dept/"))
            {
                using var doc = JsonDocument.Parse(raw);
                if (doc.RootElement.TryGetProperty("data", out var list) && list.ValueKind == JsonValueKind.Array)
                    return list.EnumerateArray().Select(e => new FinanceSubjectRow(FixGarbledMojibake(GetStr(e,"deptName")??""),GetLng(e,"deptId")??0,GetLng(e,"parentId"),GetInt(e,"orderNum")??0,GetStr(e,"leader"),GetStr(e,"status"))).ToList();
            }
            return V12.FinanceSubject.ParseSubjects(raw);
        }
        return [];
    }

    public async Task<IReadOnlyList<FinanceStandardSubjectRow>> GetFinanceStandardSubjectsAsync(CancellationToken token = default)
    {
        var d = InitializeReadDispatchDomain(_input.ServerUrl);
        if (RequiresOwnedListFallback(d.ControllerBaseUrl, d.SharedDomain, d.OwnedDomain,
            "/financeManagement/standardSubjectCateList", "/prod-api/financeManagement/standardSubjectCateList", "/prod-api/api/finance/standard-subjects"))
        { var loose = await SendOwnedListPageAsync(new("/financeManagement/standardSubjectCateList", new("GET"), new("finance"), new(nameof(GetFinanceStandardSubjectsAsync))), new Dictionary<string, string?>(), 1, 100, null, token).ConfigureAwait(false); if (loose is null) return []; var list = loose.data ?? []; var pm = new Dictionary<long, string?>(); foreach (var e in list) { long id = GetLong(e, "id") ?? 0; if (id > 0) pm[id] = GetString(e, "managerName"); } return list.Select(e => { long sid = GetLong(e, "subjectId") ?? 0; return new FinanceStandardSubjectRow(GetLong(e, "id") ?? 0, GetString(e, "subjectName") ?? "", GetLong(e, "parentId"), sid > 0 && pm.TryGetValue(sid, out var mn) ? mn : GetString(e, "managerName"), sid, GetLong(e, "managerId"), GetString(e, "status")); }).ToList(); }
        var response = await ExecuteRequestWithRetryAsync((t, ct) => SendHttpAsync(() => httpCl.GetAsync(EffectiveFinanceStandardSubjectsPath(), ct), t, ct), FinanceWriteTimeout, true, token).ConfigureAwait(false);
        if (!response.IsSuccess || response.Response is null) return [];
        using var rsp = response.Response; string raw = await rsp.Content.ReadAsStringAsync().ConfigureAwait(false);
        using var doc = JsonDocument.Parse(raw);
        var pm2 = new Dictionary<long, string?>();
        if (doc.RootElement.TryGetProperty("rows", out var prows) && prows.ValueKind == JsonValueKind.Array)
            foreach (var e in prows.EnumerateArray()) { long id = GetLng(e, "id") ?? 0; if (id > 0) pm2[id] = GetStr(e, "managerName"); }
        if (doc.RootElement.TryGetProperty("children", out var rows) && rows.ValueKind == JsonValueKind.Array)
            return rows.EnumerateArray().Select(e => { long sid = GetLng(e, "subjectId") ?? 0; return new FinanceStandardSubjectRow(GetLng(e, "id") ?? 0, FixGarbledMojibake(GetStr(e, "subjectName") ?? ""), GetLng(e, "parentId"), sid > 0 && pm2.TryGetValue(sid, out var mn) ? mn : GetStr(e, "managerName"), sid, GetLng(e, "managerId"), GetStr(e, "status")); }).ToList();
        return [];
    }

    public async Task AddFinanceStandardSubjectChildAsync(FinanceStandardSubjectInput input, CancellationToken token = default)
    {
        var d = InitializeRequestDispatchDomain(_input.ServerUrl);
        string path = ShouldUseDirectWritePath(d.SharedDomain) ? EffectiveFinanceStandardSubjectPath() : $"{d.ControllerBaseUrl}financeManagement/standardSubjectLevel";
        var body = new { parentId = input.ParentId, subjectName = input.Name, subjectId = input.SubjectId, managerId = input.ManagerId, status = "可用" };
        var result = await ExecuteRequestWithRetryAsync((t, ct) => SendHttpAsync(() => httpCl.PostAsJsonAsync(path, body, s_jsonWriteOptions, ct), t, ct), FinanceWriteTimeout, false, token).ConfigureAwait(false);
        if (!result.IsSuccess || result.Response is null) throw new InvalidOperationException(result.FailureMessage is { Length: > 0 } ? result.FailureMessage : "添加科目失败");
    }

    public async Task MapFinanceStandardSubjectsAsync(FinanceStandardSubjectMappingInput input, CancellationToken token = default)
    {
        var d = InitializeRequestDispatchDomain(_input.ServerUrl);
        string path = ShouldUseDirectWritePath(d.SharedDomain) ? EffectiveFinanceStandardSubjectMapPath() : $"{d.ControllerBaseUrl}financeManagement/standardSubjectCateUpdate";
        var body = new { subjectIds = input.SubjectIds, managerId = input.ManagerId, status = "可用" };
        var result = await ExecuteRequestWithRetryAsync((t, ct) => SendHttpAsync(() => httpCl.PostAsJsonAsync(path, body, s_jsonWriteOptions, ct), t, ct), FinanceWriteTimeout, false, token).ConfigureAwait(false);
        if (!result.IsSuccess || result.Response is null) throw new InvalidOperationException(result.FailureMessage is { Length: > 0 } ? result.FailureMessage : "保存映射失败");
    }

    public async Task<IReadOnlyList<FinanceUnitRow>> GetFinanceUnitsAsync(CancellationToken token = default)
    {
        var d = InitializeReadDispatchDomain(_input.ServerUrl);
        string path = RequiresOwnedListFallback(d.ControllerBaseUrl, d.SharedDomain, d.OwnedDomain, "/api/finance/legacy/financeManagement/company", "/prod-api/financeManagement/company", "/prod-api/api/finance/units")
            ? "/financeManagement/company" : $"{d.ControllerBaseUrl}financeManagement/company";
        var response = await ExecuteRequestWithRetryAsync((t, ct) => SendHttpAsync(() => httpCl.GetAsync(path, ct), t, ct), FinanceWriteTimeout, true, token).ConfigureAwait(false);
        if (!response.IsSuccess || response.Response is null) return [];
        using var rsp = response.Response; string raw = await rsp.Content.ReadAsStringAsync().ConfigureAwait(false); using var doc = JsonDocument.Parse(raw);
        if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
            return data.EnumerateArray().Select(e => { string address = GetStr(e, "address") ?? ""; if (IsPlaceholderValue(address)) address = ""; return new FinanceUnitRow(GetLng(e, "id") ?? 0, GetStr(e, "companyName")??"", GetStr(e, "deptId")??"", GetStr(e, "userName"), GetStr(e, "taxNo"), GetStr(e, "companyPhone"), address, GetStr(e, "bank"), GetStr(e, "account"), GetStr(e, "status"), ParseDate(GetStr(e, "createTime"))); }).ToList();
        return [];
    }

    public async Task SaveFinanceUnitAsync(long id, FinanceUnitInput input, CancellationToken token = default)
    {
        var d = InitializeRequestDispatchDomain(_input.ServerUrl);
        string path = ShouldUseDirectWritePath(d.SharedDomain) ? $"/api/finance/units/{id}" : $"{d.ControllerBaseUrl}financeManagement/company";
        var body = new { id, companyName = input.CompanyName, deptId = input.DeptId, userName = input.UserName, taxNo = input.TaxNo, companyPhone = input.Phone, address = input.Address, bank = input.Bank, account = input.Account, status = input.Status };
        var result = await ExecuteRequestWithRetryAsync((t, ct) => SendHttpAsync(() => httpCl.PostAsJsonAsync(path, body, s_jsonWriteOptions, ct), t, ct), FinanceWriteTimeout, false, token).ConfigureAwait(false);
        if (!result.IsSuccess || result.Response is null) throw new InvalidOperationException(result.FailureMessage is { Length: > 0 } ? result.FailureMessage : "保存单位信息失败");
    }

    public async Task DeleteFinanceUnitAsync(long id, CancellationToken token = default)
    {
        var d = InitializeRequestDispatchDomain(_input.ServerUrl);
        string path = ShouldUseDirectWritePath(d.SharedDomain) ? $"/api/finance/units/{id}/remove" : $"{d.ControllerBaseUrl}financeManagement/removeCompany/{id}";
        var result = await ExecuteRequestWithRetryAsync((t, ct) => SendHttpAsync(() => httpCl.DeleteAsync(path, ct), t, ct), FinanceWriteTimeout, false, token).ConfigureAwait(false);
        if (!result.IsSuccess || result.Response is null) throw new InvalidOperationException(result.FailureMessage is { Length: > 0 } ? result.FailureMessage : "删除单位信息失败");
    }

    public async Task<IReadOnlyList<FinanceAccountRow>> GetFinanceAccountsAsync(CancellationToken token = default)
    {
        var d = InitializeReadDispatchDomain(_input.ServerUrl);
        if (RequiresOwnedListFallback(d.ControllerBaseUrl, d.SharedDomain, d.OwnedDomain, "/financeManagement/queryFinanceAccount", "/prod-api/financeManagement/queryFinanceAccount", "/prod-api/api/finance/accounts"))
        { var loose = await SendOwnedListPageAsync(new("/financeManagement/queryFinanceAccount", new("GET"), new("finance"), new(nameof(GetFinanceAccountsAsync))), new Dictionary<string, string?>(), 1, 100, null, token).ConfigureAwait(false); if (loose is null) return []; return (loose.data ?? []).Select(e => new FinanceAccountRow(GetLong(e,"id") ?? 0, GetString(e,"name")!, GetString(e,"account")!, GetDecimal(e,"amount") ?? 0, GetString(e,"status"), GetDate(e,"updateTime"))).ToList(); }
        var response = await ExecuteRequestWithRetryAsync((t, ct) => SendHttpAsync(() => httpCl.GetAsync(EffectiveFinanceAccountsPath(), ct), t, ct), FinanceWriteTimeout, true, token).ConfigureAwait(false);
        if (!response.IsSuccess || response.Response is null) return [];
        using var rsp = response.Response; using var doc = JsonDocument.Parse(await rsp.Content.ReadAsStringAsync().ConfigureAwait(false));
        if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
            return data.EnumerateArray().Select(e => new FinanceAccountRow(GetLng(e, "id")??0, GetStr(e, "name")??"", GetStr(e, "account")??"", GetDec(e, "amount")??0, GetStr(e, "status"), ParseResultDate(e))).ToList();
        return [];
    }

    public async Task<IReadOnlyList<FinanceOperatorOption>> GetFinanceOperatorsAsync(CancellationToken token = default)
    {
        var d = InitializeReadDispatchDomain(_input.ServerUrl);
        if (RequiresOwnedListFallback(d.ControllerBaseUrl, d.SharedDomain, d.OwnedDomain, "/financeManagement/getUser", "/prod-api/financeManagement/getUser", "/prod-api/api/finance/operators"))
        { var loose = await SendOwnedListPageAsync(new("/financeManagement/getUser", new("GET"), new("finance"), new(nameof(GetFinanceOperatorsAsync))), new Dictionary<string, string?>(), 1, 100, null, token).ConfigureAwait(false); if (loose is null) return []; return (loose.data ?? []).Where(e => string.Equals(GetString(e,"status"),"可用",StringComparison.Ordinal)).Select(e => new FinanceOperatorOption(GetLong(e,"userId") ?? 0, GetString(e,"userName"))).ToList(); }
        string path = "/system/user/getUsersByDept/1"; var response = await ExecuteRequestWithRetryAsync((t, ct) => SendHttpAsync(() => httpCl.GetAsync(path, ct), t, ct), FinanceWriteTimeout, true, token).ConfigureAwait(false);
        if (!response.IsSuccess || response.Response is null) return [];
        using var rsp = response.Response; using var doc = JsonDocument.Parse(await rsp.Content.ReadAsStringAsync().ConfigureAwait(false));
        if (doc.RootElement.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Array)
            return data.EnumerateArray().Where(e => string.Equals(GetStr(e, "status"), "可用", StringComparison.Ordinal)).Select(e => new FinanceOperatorOption(GetLng(e, "userId") ?? 0, GetStr(e, "userName"))).ToList();
        return [];
    }
}
