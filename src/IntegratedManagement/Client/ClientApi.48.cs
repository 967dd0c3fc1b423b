/*
 * Sends edit and upload requests for editor records, report cells and handover documents through
 * the shared _http client. Each method builds one request, either a JSON PUT or a multipart POST
 * carrying a file opened from disk. It then hands the response to EnsureSuccessAsync before
 * returning. Only the case upload reads a response body, unwrapping it with the _json options.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Threading.Tasks;
using IntegratedManagement.Shared;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi
{
    /// <summary>Update a single spreadsheet cell by editor.</summary>
    public async Task Editor_UpdateCellAsync(string id, string field, string value, CancellationToken token)
    {
        // Normalize id: if it starts with "editor-", strip the prefix
        var normalizedId = id.StartsWith("editor-", StringComparison.OrdinalIgnoreCase) ? id["editor-".Length..] : id;
        // The prefix check ignores case, so "editor-42", "EDITOR-42" and "42" all parse to 42,
        // while "editor-" alone or "abc" throw here before any request is sent.
        if (!long.TryParse(normalizedId, out var numId))
            throw new ArgumentException("Invalid editor ID format");
        // The parsed numId goes into the route rather than the original string, so the prefix
        // never reaches the server; field is placed into the query string as given.
        using var response = await _http.PutAsJsonAsync($"api/editor/{numId}/field?field={field}", new { Value = value }, token);
        await EnsureSuccessAsync(response, token);
    }

    /// <summary>Update external report cell (unified across all 4 tables).</summary>
    public async Task UpdateReportCellAsync(long id, string key, string? value, long? employeeId, CancellationToken token)
    {
        // One route serves report cells of every table: the cell is addressed by id in the path
        // and by key in the body, with EmployeeId set through an initializer beside them.
        using var response = await _http.PutAsJsonAsync($"api/reports/cells/{id}", new ReportCellInput(key, value) { EmployeeId = employeeId }, token);
        await EnsureSuccessAsync(response, token);
    }

    /// <summary>Update editor tracking number only.</summary>
    public async Task UpdateTrackingNumberAsync(long id, string trackingNumber, string? trackingPhoto, CancellationToken token)
    {
        using var response = await _http.PutAsJsonAsync($"api/editor/{id}/tracking", new { TrackingNumber = trackingNumber, TrackingPhoto = trackingPhoto }, token);
        await EnsureSuccessAsync(response, token);
    }

    /// <summary>Update editor remark.</summary>
    public async Task UpdateRemarkAsync(long id, string remark, CancellationToken token)
    {
        // The remark goes to the base editor route with Remark as the only body property.
        using var response = await _http.PutAsJsonAsync($"api/editor/{id}", new { Remark = remark }, token);
        await EnsureSuccessAsync(response, token);
    }

    /// <summary>Update ticket type only for existing preparation (only when state is preparing).</summary>
    public async Task UpdateTicketTypeAsync(long id, long ticketTypeId, CancellationToken token)
    {
        using var response = await _http.PutAsJsonAsync($"api/editor/{id}/ticket-type", new { TicketTypeId = ticketTypeId }, token);
        await EnsureSuccessAsync(response, token);
    }

    /// <summary>Upload handover document.</summary>
    public async Task UploadHandoverDocumentAsync(long categoryId, string title, string description, string path, CancellationToken token)
    {
        using var content = new MultipartFormDataContent
        {
            { new StringContent(categoryId.ToString()), "categoryId" },
            { new StringContent(title), "title" },
            { new StringContent(description), "description" }
        };

        // The stream stays open until the method ends, after PostAsync has sent it; a missing path
        // makes File.OpenRead throw before any request.
        await using var stream = File.OpenRead(path);
        // The server receives only the file name under form field "file", not its local directory.
        content.Add(new StreamContent(stream), "file", Path.GetFileName(path));

        using var response = await _http.PostAsync("api/handover/upload", content, token);
        await EnsureSuccessAsync(response, token);
    }

    /// <summary>Upload handover document for a case.</summary>
    public async Task<CaseTask> UploadCaseDocumentAsync(string group, long id, string path, CancellationToken token)
    {
        using var content = new MultipartFormDataContent
        {
            { new StringContent(group), "group" }
        };

        await using var stream = File.OpenRead(path);
        content.Add(new StreamContent(stream), "file", Path.GetFileName(path));

        using var response = await _http.PostAsync($"api/cases/{id}/handover/upload", content, token);
        await EnsureSuccessAsync(response, token);

        var resp = await response.Content.ReadFromJsonAsync<DataEnvelope<CaseTask>>(_json, token);
        // Callers receive only the Data of the envelope.
        return resp.Data;
    }
}
