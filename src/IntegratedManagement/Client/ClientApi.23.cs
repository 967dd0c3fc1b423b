/*
 * Wraps read-only HTTP GET calls to the management backend. Each method builds a query URL, sends
 * it through the shared _http client, checks the response with EnsureOkAsync, then deserializes
 * the JSON with the shared _json options. Most replies come in a DataEnvelope whose Data is
 * unwrapped, with an empty page or list returned when the body or payload is null. The customer
 * detail call throws instead, and the archive call returns null. Only the case task and claimable
 * customer searches prepend ClientConfig.ApiPrefix; the other paths are used as they stand.
 */
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    public async Task<CaseTaskPage> ListCaseTasksAsync(
        int page,
        string? keyword,
        long? categoryId,
        CancellationToken token)
    {
        // The page number is sent unchecked, while the page size is fixed at 20 and the order at
        // 1.
        var url = $"{ClientConfig.CaseTaskListPath}?page={page}&limit=20&order=1";
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            // The keyword is trimmed and then escaped, so " a b " becomes "a%20b"; a null or
            // whitespace-only keyword adds no parameter.
            url += "&keyword=" + Uri.EscapeDataString(keyword.Trim());
        }

        // A null, zero or negative categoryId adds no filter; a value of 7 appends
        // "&category_id=7".
        if (categoryId is > 0)
        {
            url += "&category_id=" + categoryId;
        }

        using var resp = await _http.GetAsync(ClientConfig.ApiPrefix + url, token);
        // The status is checked before the body is read, so an error reply goes through
        // EnsureOkAsync instead of being parsed as a page.
        await EnsureOkAsync(resp, token);
        var env = await resp.Content.ReadFromJsonAsync<DataEnvelope<CaseTaskPage>>(_json, token);
        return env?.Data ?? new CaseTaskPage();
    }

    public async Task<IReadOnlyList<ClaimableCustomerRow>> SearchClaimableCustomersAsync(string keyword, CancellationToken token)
    {
        // Unlike the case task search, this keyword is not trimmed and the parameter is always
        // sent, empty when keyword is null.
        var url = ClientConfig.ClaimableCustomerSearchPath + "?keyword=" + Uri.EscapeDataString(keyword ?? string.Empty);
        using var resp = await _http.GetAsync(ClientConfig.ApiPrefix + url, token);
        await EnsureOkAsync(resp, token);
        var env = await resp.Content.ReadFromJsonAsync<DataEnvelope<ClaimableCustomersEnvelope>>(_json, token);
        // A null envelope, null data or null list all yield an empty list.
        return env?.Data?.List ?? new List<ClaimableCustomerRow>();
    }

    public async Task<IReadOnlyList<CustomerManagerOption>> ListCustomerManagersAsync(CancellationToken token)
    {
        using var resp = await _http.GetAsync(ClientConfig.ActiveUserListPath, token);
        await EnsureOkAsync(resp, token);
        var env = await resp.Content.ReadFromJsonAsync<DataEnvelope<List<CustomerManagerOption>>>(_json, token);
        return env?.Data ?? new List<CustomerManagerOption>();
    }

    public async Task<IReadOnlyList<CustomerManagerOption>> ListWorkUsersAsync(CancellationToken token)
    {
        using var resp = await _http.GetAsync(ClientConfig.WorkUserListPath, token);
        await EnsureOkAsync(resp, token);
        // This uses the same element type as the manager list but a different endpoint.
        var env = await resp.Content.ReadFromJsonAsync<DataEnvelope<List<CustomerManagerOption>>>(_json, token);
        return env?.Data ?? new List<CustomerManagerOption>();
    }

    public async Task<IReadOnlyList<CustomerAgentOption>> ListAgentOptionsAsync(CancellationToken token)
    {
        using var resp = await _http.GetAsync(ClientConfig.AgentOptionsPath, token);
        await EnsureOkAsync(resp, token);
        var env = await resp.Content.ReadFromJsonAsync<DataEnvelope<List<CustomerAgentOption>>>(_json, token);
        return env?.Data ?? new List<CustomerAgentOption>();
    }

    public async Task<CustomerDetail> GetCustomerDetailsAsync(long id, CancellationToken token)
    {
        using var resp = await _http.GetAsync($"{ClientConfig.CustomerDetailPath}?id={id}", token);
        await EnsureOkAsync(resp, token);
        var env = await resp.Content.ReadFromJsonAsync<CustomerEnvelope>(_json, token);
        // A missing customer throws with the localized message instead of returning null.
        return env?.Customer ?? throw new Exception(ClientText.Current.CustomerDetailMissing);
    }

    public async Task<CustomerArchiveDetailRecord?> GetCustomerArchiveAsync(long customerId, long archiveId, CancellationToken token)
    {
        using var resp = await _http.GetAsync($"{ClientConfig.CustomerArchiveDetailPath}?customer_id={customerId}&archive_id={archiveId}", token);
        await EnsureOkAsync(resp, token);
        var env = await resp.Content.ReadFromJsonAsync<DataEnvelope<CustomerArchiveDetailRecord>>(_json, token);
        // Returns null when the body or its data is absent, so callers must check the result.
        return env?.Data;
    }
}
