/*
 * Deletes several subject links in one request by POSTing their IDs, wrapped in
 * FinanceSubjectBatchDeleteInput, to the links batchDelete endpoint.
 */
using System.Net.Http.Json;

namespace IntegratedManagement.Client;

/// <summary>
/// 共通 API クライアント（勘定科目紐付け）。
/// </summary>
internal sealed partial class ClientApi : IDisposable
{
    public async Task BatchDeleteFinanceSubjectLinks(IReadOnlyList<long> ids, CancellationToken token = default)
    {
        using var response = await _http.PostAsJsonAsync("api/FinanceSubjectLinks/batchDelete", new FinanceSubjectBatchDeleteInput(ids), token);
        await EnsureSuccessAsync(response, token);
    }
}
