/*
 * Deletes counting unit links on the backend, either one by ID through an HTTP DELETE or many at
 * once by POSTing the ID list to batchDelete.
 */
using System.Net.Http.Json;

namespace IntegratedManagement.Client;

/// <summary>
/// 共通 API クライアント（カウント単位紐付け）。
/// </summary>
internal sealed partial class ClientApi : IDisposable
{
    public async Task DeleteFinanceCountingUnitLinksById(long id, CancellationToken token = default)
    {
        using var response = await _http.DeleteAsync($"api/FinanceCountingUnitLinks/{id}", token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task BatchDeleteFinanceCountingUnitLinks(IReadOnlyList<long> ids, CancellationToken token = default)
    {
        // No serializer options are passed, so the body uses the web JSON defaults of
        // System.Net.Http.Json.
        using var response = await _http.PostAsJsonAsync("api/FinanceCountingUnitLinks/batchDelete", new FinanceSubjectBatchDeleteInput(ids), token);
        await EnsureSuccessAsync(response, token);
    }
}
