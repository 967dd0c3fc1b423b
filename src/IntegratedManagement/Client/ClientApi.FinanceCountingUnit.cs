/*
 * Deletes several counting units in one request by POSTing their IDs, wrapped in
 * FinanceSubjectBatchDeleteInput, to the counting-unit batchDelete endpoint.
 */
using System.Net.Http.Json;

namespace IntegratedManagement.Client;

/// <summary>
/// 共通 API クライアント（カウント単位）。
/// </summary>
internal sealed partial class ClientApi : IDisposable
{
    public async Task BatchDeleteFinanceCountingUnits(IReadOnlyList<long> ids, CancellationToken token = default)
    {
        using var response = await _http.PostAsJsonAsync("api/FinanceCountingUnits/batchDelete", new FinanceSubjectBatchDeleteInput(ids), token);
        await EnsureSuccessAsync(response, token);
    }
}
