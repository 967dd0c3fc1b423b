/*
 * Wraps GET calls to the IM API's archive and client-update endpoints. Each method sends a
 * request, awaits EnsureSuccessAsync, deserializes a DataEnvelope with the shared _json options
 * and returns its Data. The option-list and permission methods fall back to an empty or default
 * value when the envelope or its Data is null, while the backup and import-status methods throw
 * InvalidDataException instead.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using IntegratedManagement.Client.Models;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    public async Task<IReadOnlyList<ArchiveManagerOption>> GetArchiveManagerOptionsAsync(bool includeActiveOnly = true, long? includeUserId = null, CancellationToken token = default)
    {
        // The query string is concatenated by hand: a null includeUserId becomes 0, so
        // includeActiveOnly=false with no user sends "?includeActiveOnly=false&includeUserId=0".
        using var response = await _http.GetAsync("api/IM/ArchiveManagers/options?includeActiveOnly=" + (includeActiveOnly ? "true" : "false") + "&includeUserId=" + (includeUserId.GetValueOrDefault()), token);
        // The status check is awaited before the body is read, so deserialization only runs once
        // it returns.
        await EnsureSuccessAsync(response, token);
        var result = await response.Content.ReadFromJsonAsync<DataEnvelope<List<ArchiveManagerOption>>>(_json, token);
        // A null envelope or null Data yields a new empty list, so callers never receive null.
        return result?.Data ?? new List<ArchiveManagerOption>();
    }

    public async Task<IReadOnlyList<ArchiveOrderOption>> GetArchiveOrderOptionsAsync(long customerId, CancellationToken token = default)
    {
        // The customer id travels as a query parameter, unlike the ticket id below, which is a
        // path segment.
        using var response = await _http.GetAsync($"api/IM/ArchiveOrders/options?customerId={customerId}", token);
        await EnsureSuccessAsync(response, token);
        var result = await response.Content.ReadFromJsonAsync<DataEnvelope<List<ArchiveOrderOption>>>(_json, token);
        return result?.Data ?? new List<ArchiveOrderOption>();
    }

    public async Task<IReadOnlyList<ArchiveOrderOption>> GetLinkedArchiveOrderOptionsAsync(long id, CancellationToken token = default)
    {
        // The ticket id is placed in the route, so the server chooses which orders count as
        // linked.
        using var response = await _http.GetAsync($"api/IM/ArchiveTickets/{id}/orders/options", token);
        await EnsureSuccessAsync(response, token);
        var result = await response.Content.ReadFromJsonAsync<DataEnvelope<List<ArchiveOrderOption>>>(_json, token);
        return result?.Data ?? new List<ArchiveOrderOption>();
    }

    public async Task<IReadOnlyList<ArchiveTicketFieldOption>> GetArchiveTicketFieldOptionsAsync(CancellationToken token = default)
    {
        using var response = await _http.GetAsync("api/IM/ArchiveTickets/field-values/options", token);
        await EnsureSuccessAsync(response, token);
        var result = await response.Content.ReadFromJsonAsync<DataEnvelope<List<ArchiveTicketFieldOption>>>(_json, token);
        return result?.Data ?? new List<ArchiveTicketFieldOption>();
    }

    public async Task<ArchivePermissions> GetArchivePermissionsAsync(CancellationToken token = default)
    {
        using var response = await _http.GetAsync("api/IM/ArchiveTickets/permissions", token);
        await EnsureSuccessAsync(response, token);
        var result = await response.Content.ReadFromJsonAsync<DataEnvelope<ArchivePermissions>>(_json, token);
        // Missing data yields permissions built with both constructor flags false rather than
        // null.
        return result?.Data ?? new ArchivePermissions(false, false);
    }

    public async Task<string> DownloadProgramBackupAsync(CancellationToken token = default)
    {
        using var response = await _http.GetAsync("api/IM/ClientUpdate/backup");
        await EnsureSuccessAsync(response, default);
        var result = await response.Content.ReadFromJsonAsync<DataEnvelope<string>>(_json);
        // With no data, this throws rather than returning any backup content.
        return result?.Data ?? throw new InvalidDataException("Failed to retrieve the backup data.");
    }

    public async Task<ArchiveImportStatus> GetArchiveImportStatusAsync(Guid id)
    {
        // The import is looked up by its Guid in the route.
        using var response = await _http.GetAsync($"api/IM/ArchiveTickets/imports/{id}");
        await EnsureSuccessAsync(response, default);
        var result = await response.Content.ReadFromJsonAsync<DataEnvelope<ArchiveImportStatus>>(_json);
        // As with the backup, an empty result throws rather than returning a default status.
        return result?.Data ?? throw new InvalidDataException("Failed to get the archive import status.");
    }
}
