/*
 * Gathers the single-record DELETE calls for subjects, subject links, counting units and subject
 * groups, the subject-group batch delete, a settings delete addressed by ID and key, and the
 * DeleteByPathAsync helper that the sample calls use. Each method sends one request to _http and
 * passes the response to EnsureSuccessAsync before returning.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;

namespace IntegratedManagement.Client;

/// <summary>
/// 共通 API クライアント（内部利用のヘルパーをまとめた partial）。
/// </summary>
internal sealed partial class ClientApi : IDisposable
{
    /// <summary>
    /// Builds the URL as path, slash, id, so ("api/SampleBooks", 7) gives api/SampleBooks/7,
    /// resolved against whatever BaseAddress _http holds at that moment.
    /// </summary>
    private async Task DeleteByPathAsync(string path, int id, CancellationToken token)
    {
        var response = await _http.DeleteAsync($"{path}/{id}", token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task DeleteFinanceSubjectsById(long id, CancellationToken token = default)
    {
        using var response = await _http.DeleteAsync($"api/FinanceSubjects/{id}", token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task DeleteFinanceSubjectLinksById(long id, CancellationToken token = default)
    {
        using var response = await _http.DeleteAsync($"api/FinanceSubjectLinks/{id}", token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task DeleteFinanceCountingUnitsById(long id, CancellationToken token = default)
    {
        using var response = await _http.DeleteAsync($"api/FinanceCountingUnits/{id}", token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task DeleteFinanceSubjectGroupsById(long id, CancellationToken token = default)
    {
        using var response = await _http.DeleteAsync($"api/FinanceSubjectGroups/{id}", token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task BatchDeleteFinanceSubjectGroups(IReadOnlyList<long> ids, CancellationToken token = default)
    {
        using var response = await _http.PostAsJsonAsync("api/FinanceSubjectGroups/batchDelete", new FinanceSubjectBatchDeleteInput(ids), token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task DeleteByIdAndKey(long id, string key)
    {
        // Uri.EscapeDataString keeps characters such as & or = inside the key value, so key "a&b"
        // is sent as a%26b. This method takes no token, so default is passed to
        // EnsureSuccessAsync.
        using var response = await _http.DeleteAsync($"api/Settings/{id}?key={Uri.EscapeDataString(key)}");
        await EnsureSuccessAsync(response, default);
    }
}
