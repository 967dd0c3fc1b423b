/*
 * Sends JSON requests through the shared _http client for user pay settings, case settings, ticket
 * types, customer lookups and case fetches. Each method passes the response to Extract before
 * returning or reading a body. Responses are disposed by using once the method finishes. The
 * lookup methods unwrap the Data member of a DataEnvelope.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    private async Task Put<T>(string path, T input)
    {
        // The path is appended to Endpoints.ApiRoot with no separator added. No cancellation token
        // is passed, so this request cannot be cancelled.
        using var response = await _http.PutAsJsonAsync($"{Endpoints.ApiRoot}{path}", input).ConfigureAwait(false);
        await Extract(response, default).ConfigureAwait(false);
    }

    public async Task UpdateUserCommissionSettingsAsync(UserCommissionSettings settings, CancellationToken token)
    {
        using var response = await _http.PostAsJsonAsync(Endpoints.UpdateUserCommissionSettings, settings, token).ConfigureAwait(false);
        await Extract(response, token).ConfigureAwait(false);
    }

    public async Task UpdateUserSalarySettingsAsync(UserSalarySettings settings, CancellationToken token)
    {
        using var response = await _http.PostAsJsonAsync(Endpoints.UpdateUserSalarySettings, settings, token).ConfigureAwait(false);
        await Extract(response, token).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<ArchiveCustomerOption>> GetCaseCustomerOptionsAsync(string keyword, CancellationToken token)
    {
        // Trim runs before escaping, so a null keyword throws here; " ab c " is sent as "ab%20c".
        using var response = await _http.GetAsync($"{Endpoints.GetCaseCustomerOptions}{Uri.EscapeDataString(keyword.Trim())}", token).ConfigureAwait(false);
        await Extract(response, token).ConfigureAwait(false);
        // The body is read only after Extract returns. An empty JSON null body or a missing Data
        // value both yield an empty list rather than null.
        return (await response.Content.ReadFromJsonAsync<DataEnvelope<List<ArchiveCustomerOption>>>(_json, token).ConfigureAwait(false))?.Data ?? new List<ArchiveCustomerOption>();
    }

    public async Task<IReadOnlyList<CustomerLookupOption>> SearchCustomersAsync(string keyword, CancellationToken token)
    {
        using var response = await _http.GetAsync($"{Endpoints.SearchCustomers}{Uri.EscapeDataString(keyword.Trim())}", token).ConfigureAwait(false);
        await Extract(response, token).ConfigureAwait(false);
        return (await response.Content.ReadFromJsonAsync<DataEnvelope<List<CustomerLookupOption>>>(_json, token).ConfigureAwait(false))?.Data ?? new List<CustomerLookupOption>();
    }

    public async Task SaveTicketTypeAsync(TicketTypeAdminInput input, CancellationToken token)
    {
        // A positive Id selects an update by PUT with the id in the path, for example Id 7 goes to
        // UpdateTicketType plus "7". Zero or a negative Id selects a create by POST.
        using var response = input.Id > 0L
            ? await _http.PutAsJsonAsync($"{Endpoints.UpdateTicketType}{input.Id}", input, token).ConfigureAwait(false)
            : await _http.PostAsJsonAsync(Endpoints.CreateTicketType, input, token).ConfigureAwait(false);
        await Extract(response, token).ConfigureAwait(false);
    }

    public async Task UpdateSettingsAsync(string group, Dictionary<string, string> changes)
    {
        // The group name is appended unescaped, unlike the keyword lookups.
        using var response = await _http.PutAsJsonAsync($"{Endpoints.UpdateCaseSettings}{group}", new SystemWorkspace.SettingChanges(changes)).ConfigureAwait(false);
        await Extract(response).ConfigureAwait(false);
    }

    public async Task SetTicketTypeActiveAsync(long id, bool enabled, CancellationToken token)
    {
        using var response = await _http.PutAsJsonAsync($"{Endpoints.SetTicketTypeActive}{id}", new ActiveInput(enabled), token).ConfigureAwait(false);
        await Extract(response, token).ConfigureAwait(false);
    }

    public async Task<CaseTask> GetCaseAsync(long id, CancellationToken token)
        => (await Get<CaseTask>(id, Endpoints.GetCase, null, token).ConfigureAwait(false))!;
}
