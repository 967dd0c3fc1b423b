/*
 * Wraps several server endpoints for the desktop client, each method sending one request through
 * the shared _http client. Most methods pass the response to EnsureSuccessAsync before reading any
 * body. Request objects are serialized as JSON with PostAsJsonAsync, and replies are read with the
 * shared _json options. LoginAsync first awaits EnsureReadyAsync and checks the status itself so
 * it can report the server's error text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    public async Task CloudRestoreAsync(long id, CancellationToken token = default)
    {
        // The PUT carries no body; the backup is identified only by the id in the route.
        using var response = await _http.PutAsync($"/api/cloud/backups/{id}/restore", null, token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task<Bitmap> LoadWorkbenchThumbnailAsync(string path)
    {
        // Only relative paths under the thumbnail route with no ".." segment reach the HTTP
        // client; anything else throws before a request is made.
        if (!path.StartsWith("/api/tax-files/thumbnails/", StringComparison.Ordinal) || path.Contains("..", StringComparison.Ordinal))
            throw new InvalidOperationException("Invalid material thumbnail path.");

        using var response = await _http.GetAsync(path);
        // The method takes no token, so this request and its read cannot be cancelled.
        await EnsureSuccessAsync(response, default);
        await using var input = await response.Content.ReadAsStreamAsync();
        using var image = Image.FromStream(input);
        // Copying into a new Bitmap lets the result outlive the stream and source Image, which are
        // disposed when the method returns.
        return new Bitmap(image);
    }

    public async Task<ClientSession> LoginAsync(string username, string password, bool remember, CancellationToken token = default)
    {
        await EnsureReadyAsync(token);
        var request = new
        {
            Username = username,
            Password = password,
            Remember = remember,
        };
        using var response = await _http.PostAsJsonAsync("/api/auth/login", request, token);
        // The body is read before the status check so a failure can carry the server's message; if
        // ErrorMessage yields null, a 401 becomes "Login failed 401".
        var body = await response.Content.ReadAsStringAsync(token);
        if (!response.IsSuccessStatusCode)
            throw new ClientApiException((int)response.StatusCode, ErrorMessage(body) ?? $"Login failed {(int)response.StatusCode}");
        // A body that deserializes to null, such as the literal null, throws instead of returning
        // null.
        return JsonSerializer.Deserialize<ClientSession>(body, _json) ?? throw new InvalidDataException("The login response was empty.");
    }

    public async Task SaveFinanceStandardSubjectMappingAsync(FinanceStandardSubjectMappingInput input, CancellationToken token = default)
    {
        using var response = await _http.PostAsJsonAsync("/api/finance/standard-subject-mappings", input, token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task RecordNavigationAsync(string type, string id, string route, CancellationToken token = default)
    {
        using var response = await _http.PostAsJsonAsync("/api/navigation/recent", new { type, id, route }, token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task<CustomerMergeEnvelope> MergeCustomersAsync(List<long> customerIds, long primaryCustomerId, CancellationToken token = default)
    {
        using var response = await _http.PostAsJsonAsync("/api/customers/merge", new { customerIds, primaryCustomerId }, token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<CustomerMergeEnvelope>>(_json, token);
        // A missing envelope or Data gives an empty CustomerMergeEnvelope, never null.
        return envelope?.Data ?? new CustomerMergeEnvelope();
    }

    public async Task SubmitVouchersAsync(long id, long accountId, string date, string vouchersJson, CancellationToken token = default)
    {
        // vouchersJson is a string property, so it is sent as a JSON string value, not as a nested
        // object.
        using var response = await _http.PostAsJsonAsync("/api/finance/vouchers/submit", new { id, accountId, date, vouchersJson }, token);
        await EnsureSuccessAsync(response, token);
    }
}
