/*
 * Deletes several finance subjects in one request by POSTing their ID list, wrapped in
 * FinanceSubjectBatchDeleteInput, to batchDelete.
 */
using System.Net.Http.Json;

namespace IntegratedManagement.Client;

/// <summary>
/// 共通 API クライアント（勘定科目）。
/// </summary>
internal sealed partial class ClientApi : IDisposable
{
    public async Task BatchDeleteFinanceSubjects(IReadOnlyList<long> ids, CancellationToken token = default)
    {
        using var response = await _http.PostAsJsonAsync("api/FinanceSubjects/batchDelete", new FinanceSubjectBatchDeleteInput(ids), token);
        await EnsureSuccessAsync(response, token);
    }
}
