/*
 * Wraps customer, ticket and approval endpoints of an HTTP API as async methods on the shared
 * _http client. Each method sends one request and passes the response to EnsureSuccessAsync before
 * reading any body. The two sync calls then unwrap the Data field of a DataEnvelope using the
 * shared _json options. The `using` declarations dispose each response when its method finishes.
 */
using System.Net.Http.Json;
using System.Text.Json;
using IntegratedManagement.Client.Models;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    public Task<CustomerCompanyStatusSyncResult> SyncCustomerCompanyStatusAsync(long id, CancellationToken token)
    {
        return SyncCustomerCompanyStatusCoreAsync(id, token);

        // The local function shadows the outer parameters with the same names, so it sees exactly
        // the values passed in.
        async Task<CustomerCompanyStatusSyncResult> SyncCustomerCompanyStatusCoreAsync(long id, CancellationToken token)
        {
            using HttpResponseMessage response = await _http.PostAsync($"api/customers/{id}/company-status/sync", null, token);
            await EnsureSuccessAsync(response, token);
            var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<CustomerCompanyStatusSyncResult>>(_json, token);
            // A null envelope or null Data throws an "Empty response" exception rather than
            // returning null.
            return envelope?.Data ?? throw new InvalidOperationException("Empty response");
        }
    }

    public Task<IReadOnlyList<CustomerCompanyStatusSyncItem>> BatchSyncCompanyStatusAsync(IReadOnlyList<long> customerIds, CancellationToken token)
    {
        return BatchSyncCompanyStatusCoreAsync(customerIds, token);

        async Task<IReadOnlyList<CustomerCompanyStatusSyncItem>> BatchSyncCompanyStatusCoreAsync(IReadOnlyList<long> customerIds, CancellationToken token)
        {
            using HttpResponseMessage response = await _http.PostAsJsonAsync("api/customers/company-status/sync-batch", new CustomerCompanyStatusSyncBatchInput(customerIds), _json, token);
            await EnsureSuccessAsync(response, token);
            var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<List<CustomerCompanyStatusSyncItem>>>(_json, token);
            // Unlike the single sync, a null envelope or null Data gives an empty list, so callers
            // can iterate without a null check.
            return envelope?.Data ?? new List<CustomerCompanyStatusSyncItem>();
        }
    }

    /// <summary>
    /// The flag is lowercased, so true is sent as "enabled=true" rather than "True".
    /// </summary>
    public async Task TogglePlatformDisableAsync(long id, bool enabled, CancellationToken token)
    {
        using HttpResponseMessage response = await _http.PostAsync(_baseUrl + $"api/customers/{id}/platform-disable?enabled={enabled.ToString().ToLower()}", null, token);
        await EnsureSuccessAsync(response, token);
    }

    /// <summary>
    /// The request goes out as a PUT to the customer's id path, and no _json options are passed for
    /// the body.
    /// </summary>
    public async Task CreateCustomerAsync(long id, CustomerCreateRequest request, CancellationToken token)
    {
        using HttpResponseMessage response = await _http.PutAsJsonAsync($"api/customers/{id}", request, token);
        await EnsureSuccessAsync(response, token);
    }

    /// <summary>
    /// The content may be null; it is wrapped in a bad&lt;string&gt; before serialization.
    /// </summary>
    public async Task UpdateDashboardPdfArchiveImportRootAsync(long id, string? content, CancellationToken token)
    {
        using HttpResponseMessage response = await _http.PutAsJsonAsync($"api/customers/{id}/dashboard-pdf-archive-import-root",
            new bad<string>(content),
            token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task UpdateDashboardAnnouncementAsync(long id, DashboardAnnouncementInput input, CancellationToken token)
    {
        using HttpResponseMessage response = await _http.PutAsJsonAsync($"api/customers/dashboard-announcement/{id}", input, token);
        await EnsureSuccessAsync(response, token);
    }

    /// <summary>
    /// "respond" sends a PUT to the response path with input, and "transfer" sends a POST with no
    /// body, ignoring input. Any other action is posted with input to its own path, e.g. "close"
    /// for id 5 gives api/tickets/5/close.
    /// </summary>
    private async Task TicketActionAsync(long id, string action, TicketActionInput input, CancellationToken token)
    {
        using HttpResponseMessage response = action == "respond"
            ? await _http.PutAsJsonAsync($"api/tickets/{id}/response", input, token)
            : action == "transfer"
                ? await _http.PostAsync($"api/tickets/{id}/transfer", null, token)
                : await _http.PostAsJsonAsync($"api/tickets/{id}/{action}", input, token);
        await EnsureSuccessAsync(response, token);
    }

    /// <summary>
    /// The action string goes straight into the path, e.g. "approve" with id 7 posts to
    /// api/approvals/7/approve.
    /// </summary>
    private async Task ApprovalActionAsync(long id, string action, TicketActionInput input, CancellationToken token)
    {
        using HttpResponseMessage response = await _http.PostAsJsonAsync($"api/approvals/{id}/{action}", input, token);
        await EnsureSuccessAsync(response, token);
    }
}
