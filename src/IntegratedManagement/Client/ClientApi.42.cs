/*
 * Sends create-or-update requests for several kinds of records through the shared HTTP client.
 * Methods that take a nullable id use PUT to a path ending in that id when it is positive, and
 * POST to a separate path otherwise. Every response is passed to EnsureOkAsync and disposed when
 * the method ends. UpdateCaseTaskAsync is the only method that also reads the response body.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    public async Task UpdateArchiveAsync(long? id, ArchiveInput input, CancellationToken token = default)
    {
        // A null, zero or negative id counts as a new record. For example, id 7 sends a PUT to the
        // aNx() path with "7" appended, while id 0 or null sends a POST to the aqU() path.
        using var response = id is not null && id.Value > 0
            ? await _http.PutAsJsonAsync($"{baa.dvb.aNx()}{id}", input, token)
            : await _http.PostAsJsonAsync(baa.dvb.aqU(), input, token);
        await EnsureOkAsync(response, token);
    }

    public async Task UpdateArchiveCategoryAsync(long? id, string name, long parentId, IReadOnlyList<long> ticketTypeIds, IReadOnlyList<ArchiveFieldDefinition> fields, int? remindMonths, CancellationToken token = default)
    {
        // The JSON keys of this anonymous object come from the local variable names.
        var payload = new { name, parentId, ticketTypeIds, fields, remindMonths };
        using var response = id is not null && id.Value > 0
            ? await _http.PutAsJsonAsync($"{baa.dvb.anX()}{id}", payload, token)
            : await _http.PostAsJsonAsync(baa.dvb.aoK(), payload, token);
        await EnsureOkAsync(response, token);
    }

    public async Task UpdateBusinessReportAsync(long? id, BusinessReportInput input, CancellationToken token = default)
    {
        using var response = id is not null && id.Value > 0
            ? await _http.PutAsJsonAsync($"{baa.dvb.anx()}{id}", input, token)
            : await _http.PostAsJsonAsync(baa.dvb.aqV(), input, token);
        await EnsureOkAsync(response, token);
    }

    public async Task UpdateCaseCategoryAsync(long? id, CaseCategoryInput input, CancellationToken token = default)
    {
        using var response = id is not null && id.Value > 0
            ? await _http.PutAsJsonAsync($"{baa.dvb.anY()}{id}", input, token)
            : await _http.PostAsJsonAsync(baa.dvb.aPD(), input, token);
        await EnsureOkAsync(response, token);
    }

    public async Task UpdateCaseCategoryTicketTypesAsync(long categoryId, IReadOnlyList<long> ticketTypeIds, CancellationToken token = default)
    {
        // This always sends a PUT, with the id placed between two path segments. The list is
        // wrapped under a ticketTypeIds key instead of being sent as a bare array.
        using var response = await _http.PutAsJsonAsync($"{baa.dvb.anX()}{categoryId}{baa.dvb.aqu()}", new { ticketTypeIds }, token);
        await EnsureOkAsync(response, token);
    }

    public async Task<CaseTask> UpdateCaseTaskAsync(long? id, CaseTaskInput input, CancellationToken token = default)
    {
        using var response = id is not null && id.Value > 0
            ? await _http.PutAsJsonAsync($"{baa.dvb.aPe()}{id}", input, token)
            : await _http.PostAsJsonAsync(baa.dvb.aPG(), input, token);
        await EnsureOkAsync(response, token);
        // The body is read only after EnsureOkAsync has returned, using the shared _json options.
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<CaseTask>>(_json, token);
        return envelope.Data;
    }

    public async Task UpdateDepartmentAsync(DepartmentItem item, CancellationToken token = default)
    {
        // There is no POST branch, so the item's Id must already exist.
        using var response = await _http.PutAsJsonAsync($"{baa.dvb.anH()}{item.Id}{baa.dvb.apV()}", item, token);
        await EnsureOkAsync(response, token);
    }
}
