/*
 * Wraps the shared HttpClient `_http` and JSON options `_json` to call the server's document,
 * hotel billing and login endpoints. Each call sends one request and passes the response to
 * EnsureSuccessAsync before reading any body. Bodies are read as JSON, either directly or from a
 * DataEnvelope whose Data holds the payload. Responses are disposed by using declarations once
 * read.
 */
using System.Text;
using System.Net.Http.Json;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    // ---- documents ----
    public async Task<DocumentToolResult> ConvertAsync(string operation, string option, string[] paths, CancellationToken t = default)
    {
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(option), "option");
        // Each file is opened for reading and sent under its bare file name. The streams belong to
        // the form and close when it is disposed. A path that can't be opened throws before any
        // request is sent.
        foreach (var p in paths) form.Add(new StreamContent(File.OpenRead(p)), "files", Path.GetFileName(p));
        using var res = await _http.PostAsync($"/documents/{operation}", form, t);
        await EnsureSuccessAsync(res, t);
        // A JSON null body raises InvalidDataException instead of returning null.
        return await res.Content.ReadFromJsonAsync<DocumentToolResult>(_json, t) ?? throw new InvalidDataException("empty response");
    }

    // ---- hotel billing ----
    public async Task<string?> RenderNoticeAsync(long noticeId, CancellationToken t = default)
    {
        using var res = await _http.GetAsync($"/hotel-billing/render-notice/{noticeId}", t);
        // 404 is the only status turned into a null result; every other failure goes through
        // EnsureSuccessAsync.
        if (res.StatusCode == System.Net.HttpStatusCode.NotFound) return null;
        await EnsureSuccessAsync(res, t);
        return (await res.Content.ReadFromJsonAsync<DataEnvelope<string>>(_json, t))?.Data;
    }

    public async Task SaveAsync(ArchiveInput input, long? id, CancellationToken t = default)
    {
        // A null id interpolates to "/hotel-billing/", while an id of 42 gives
        // "/hotel-billing/42".
        using var res = await _http.PostAsJsonAsync($"/hotel-billing/{id}", input, t);
        await EnsureSuccessAsync(res, t);
    }

    public async Task DeleteAsync(long id, CancellationToken t = default)
    {
        using var res = await _http.PostAsync($"/hotel-billing/{id}", null, t);
        await EnsureSuccessAsync(res, t);
    }

    public async Task MarkPaidAsync(long id, string? remarks, CancellationToken t = default)
    {
        using var res = await _http.PostAsJsonAsync($"/hotel-billing/{id}/mark-paid", new PaymentActionInput(remarks), t);
        await EnsureSuccessAsync(res, t);
    }

    public async Task CancelAsync(long id, string endDate, string startDate, string? reason, long? orderId, string? note, CancellationToken t = default)
    {
        using var res = await _http.PostAsJsonAsync($"/hotel-billing/{id}/cancel", new { Start_date = endDate, End_date = startDate, Cancel_date = endDate, Order_id = orderId, Reason = reason, Note = note }, t);
        await EnsureSuccessAsync(res, t);
    }

    // ---- auth / sync ----
    public async Task LoginAsync(CancellationToken t = default)
    {
        // The body is the empty JSON object "{}", sent as UTF-8 application/json.
        using var res = await _http.PostAsync("/auth/azure/login", new StringContent("{}", Encoding.UTF8, "application/json"), t);
        await EnsureSuccessAsync(res, t);
    }

    // ---- helpers ----
    private async Task<T> GetAsync<T>(string path)
    {
        // Unlike the other calls, this one prefixes App.BaseUrl and takes no cancellation token.
        using var res = await _http.GetAsync(App.BaseUrl + path);
        await EnsureSuccessAsync(res, default);
        var envelope = await res.Content.ReadFromJsonAsync<DataEnvelope<T>>(_json) ?? throw new InvalidDataException("empty response");
        // The null-forgiving Data lets a missing payload come back as default(T) without raising
        // an error.
        return envelope.Data!;
    }
}
