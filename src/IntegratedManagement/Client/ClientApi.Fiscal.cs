/*
 * Deletes one opening balance set or one management setting by ID through an HTTP DELETE; each
 * response goes to EnsureSuccessAsync and is disposed when its method ends.
 */
using System.Net.Http.Json;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    public async Task DeleteFinanceOpeningBalanceSetsById(long id, CancellationToken token = default)
    {
        using var response = await _http.DeleteAsync($"api/FinanceOpeningBalanceSets/{id}", token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task DeleteFinanceManagementSettingsById(long id, CancellationToken token = default)
    {
        using var response = await _http.DeleteAsync($"api/FinanceManagementSettings/{id}", token);
        await EnsureSuccessAsync(response, token);
    }

}
