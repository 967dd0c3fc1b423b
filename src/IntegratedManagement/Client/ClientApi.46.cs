/*
 * Wraps server endpoints as async calls that each send one POST through the shared _http client.
 * UploadFileAsync, CheckTrademarkAsync and CreateMissingServiceTrademarkDocsJobAsync pass the raw
 * response to ReadGuidAsync. The other methods call EnsureSuccessAsync first and, where a result
 * is expected, unwrap a DataEnvelope and treat a missing Data as an error. The calls share the
 * _http client and the _json options and need no set order.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace IntegratedManagement.Client;

/// <summary>
/// Thin HTTP client that talks to the server's JSON API.
/// </summary>
internal sealed partial class ClientApi : IDisposable
{
    public async Task SetTicketCalendarEnabledAsync(long id, bool enabled, CancellationToken token = default)
    {
        using var resp = await _http.PostAsJsonAsync(
            $"api/tickets/{id}/calendar/enabled",
            new EnabledRequest(enabled),
            token);
        await EnsureSuccessAsync(resp, token);
    }

    /// <summary>
    /// Streams a local file as multipart/form-data and returns the server-allocated
    /// per-file id used to refer back to this upload.
    /// </summary>
    public async Task<Guid> UploadFileAsync(string path)
    {
        using var content = new MultipartFormDataContent();
        // The stream must stay open until PostAsync has sent the body, and "await using" only
        // disposes it after the method returns.
        await using var stream = File.OpenRead(path);
        content.Add(new StreamContent(stream), "file", Path.GetFileName(path));
        using var resp = await _http.PostAsync("api/uploads", content);
        return await ReadGuidAsync(resp);
    }

    public async Task<Guid> CheckTrademarkAsync(string keyword, int searchType)
    {
        // Unlike the other JSON posts, this one serializes the body with the _json options.
        using var resp = await _http.PostAsJsonAsync(
            "api/check",
            new CheckRequest(keyword, searchType),
            _json,
            default(CancellationToken));
        return await ReadGuidAsync(resp);
    }

    public async Task<ReceivableStatementDetail> GetReceivableStatementDetailAsync(
        long id,
        CancellationToken token = default)
    {
        // The endpoint takes no body; the id travels only in the route.
        using var resp = await _http.PostAsync($"api/receivable-statement/{id}/detail", content: null, token);
        await EnsureSuccessAsync(resp, token);
        var envelope = await resp.Content.ReadFromJsonAsync<DataEnvelope<ReceivableStatementDetail>>(_json, token);
        // A null envelope and an envelope with null Data both end in InvalidDataException.
        return envelope?.Data ?? throw new InvalidDataException("Server returned no receivable statement detail payload.");
    }

    public async Task AddResponseFileAttachmentsAsync(
        long id,
        IReadOnlyList<string> items,
        CancellationToken token = default)
    {
        using var resp = await _http.PostAsJsonAsync(
            $"api/tickets/{id}/response-file-attachments",
            new ResponseFileAttachmentsRequest(items),
            token);
        await EnsureSuccessAsync(resp, token);
    }

    public async Task<Guid> CreateArchiveTrademarkSyncJobAsync(
        long archiveId,
        bool notices = false,
        CancellationToken token = default)
    {
        // The flag only picks the route: for example, archiveId 7 with notices true posts to
        // api/archive-operations/7/sync-notice-trademarks.
        var path = notices
            ? $"api/archive-operations/{archiveId}/sync-notice-trademarks"
            : $"api/archive-operations/{archiveId}/sync-trademarks";
        using var resp = await _http.PostAsync(path, content: null, token);
        await EnsureSuccessAsync(resp, token);
        var envelope = await resp.Content.ReadFromJsonAsync<DataEnvelope<ArchiveTrademarkSyncJob>>(_json, token);
        var job = envelope?.Data;
        // Guid.Empty counts as no job, so callers never receive an empty id.
        if (job is null || job.Id == Guid.Empty)
            throw new InvalidDataException("Server returned no archive synchronization job response.");
        return job.Id;
    }

    public async Task<Guid> CreateMissingServiceTrademarkDocsJobAsync()
    {
        using var resp = await _http.PostAsync("api/service-posting/missing-service-trademark-docs", content: null);
        return await ReadGuidAsync(resp);
    }
}
