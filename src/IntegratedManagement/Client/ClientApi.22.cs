/*
 * Fetches payment info, software branding, single tasks, task pages, task categories, task
 * examples and business report pages from the server over the shared `_http` client. Every method
 * follows one path: send a GET, pass the response to `EnsureSuccessAsync`, read the body as a
 * `DataEnvelope<T>` using the shared `_json` options, then return the envelope's `Data`. The
 * methods differ in the query string they build and in the fallback they return when the envelope
 * or its data is null.
 */
using IntegratedManagement.Client;
using System.Net.Http.Headers;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using System.Text.Json;
using System.IO.Compression;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
private async Task<Dictionary<string, string>> GetPaymentInfoAsync(string kind, long id)
{
    using var response = await _http.GetAsync($"{Api.PaymentInfo}?kind={kind}&id={id}");
    await EnsureSuccessAsync(response);
    var env = await response.Content.ReadFromJsonAsync<DataEnvelope<Dictionary<string, string>>>(_json);
    // Unlike most methods here, a missing envelope or missing data is an error for payment info,
    // not an empty result.
    return env?.Data ?? throw new InvalidDataException("结款信息响应为空");
}

private async Task<SoftwareBranding> GetSoftwareBrandingAsync(CancellationToken token)
{
    using var response = await _http.GetAsync(Api.SoftwareBranding, token);
    await EnsureSuccessAsync(response, token);
    var env = await response.Content.ReadFromJsonAsync<DataEnvelope<SoftwareBranding>>(_json, token);
    // A null envelope or null data yields a branding with two empty strings and a null third
    // value, so callers never get null.
    return env?.Data ?? new SoftwareBranding("", "", null);
}

private async Task<CaseTask> GetTaskAsync(long id, CancellationToken token)
{
    using var response = await _http.GetAsync($"{Api.Tasks}/{id}", token);
    await EnsureSuccessAsync(response, token);
    var env = await response.Content.ReadFromJsonAsync<DataEnvelope<CaseTask>>(_json, token);
    // There is no fallback here, so a null envelope throws a NullReferenceException.
    return env!.Data;
}



private async Task<CaseTaskPage> GetTasksPageCoreAsync(int page, int limit, string keyword, long? categoryId, CancellationToken token)
{
    // `categoryId` is always sent; when null it interpolates as nothing, giving `categoryId=` with
    // an empty value. `keyword` must not be null, because `Uri.EscapeDataString` throws on null.
    using var response = await _http.GetAsync($"{Api.Tasks}?page={page}&limit={limit}&keyword={Uri.EscapeDataString(keyword)}&categoryId={categoryId}", token);
    await EnsureSuccessAsync(response, token);
    var env = await response.Content.ReadFromJsonAsync<DataEnvelope<CaseTaskPage>>(_json, token);
    return env?.Data ?? new CaseTaskPage();
}

private async Task<List<CaseCategory>> GetTaskCategoriesAsync(CancellationToken token)
{
    using var response = await _http.GetAsync(Api.TaskCategories, token);
    await EnsureSuccessAsync(response, token);
    var env = await response.Content.ReadFromJsonAsync<DataEnvelope<List<CaseCategory>>>(_json, token);
    return env?.Data ?? new List<CaseCategory>();
}

private async Task<List<CaseExample>> GetTaskExamplesAsync(long? categoryId, CancellationToken token)
{
    // The filter is added only for positive ids: 5 gives `?categoryId=5`, while null or 0 gives no
    // query string.
    var query = categoryId is > 0
        ? $"?categoryId={categoryId}"
        : "";
    using var response = await _http.GetAsync(Api.TaskExamples + query, token);
    await EnsureSuccessAsync(response, token);
    var env = await response.Content.ReadFromJsonAsync<DataEnvelope<List<CaseExample>>>(_json, token);
    return env?.Data ?? new List<CaseExample>();
}

private async Task<BusinessReportPage> GetReportsPageCoreAsync(string category, int page, int limit, string keyword, string paidStatus, string startDate, string endDate, long? managerId, CancellationToken token)
{
    // `category`, `page` and `limit` are always sent; `category` must not be null because it is
    // escaped.
    var query = new List<string>
    {
        $"category={Uri.EscapeDataString(category)}",
        $"page={page}",
        $"limit={limit}"
    };
    // Optional filters are added only when non-blank, and only `keyword` is trimmed. For example,
    // keyword " a " with other filters empty gives `category=…&page=1&limit=20&keyword=a`.
    if (!string.IsNullOrWhiteSpace(keyword)) query.Add("keyword=" + Uri.EscapeDataString(keyword.Trim()));
    if (!string.IsNullOrWhiteSpace(paidStatus)) query.Add("paidStatus=" + Uri.EscapeDataString(paidStatus));
    if (!string.IsNullOrWhiteSpace(startDate)) query.Add("startDate=" + Uri.EscapeDataString(startDate));
    if (!string.IsNullOrWhiteSpace(endDate)) query.Add("endDate=" + Uri.EscapeDataString(endDate));
    if (managerId is > 0) query.Add($"managerId={managerId}");

    using var response = await _http.GetAsync($"{Api.Reports}?{string.Join('&', query)}", token);
    await EnsureSuccessAsync(response, token);
    var env = await response.Content.ReadFromJsonAsync<DataEnvelope<BusinessReportPage>>(_json, token);
    return env?.Data ?? new BusinessReportPage();
}
}
