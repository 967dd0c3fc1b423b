using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using IntegratedManagement.Shared;

namespace IntegratedManagement.Client;

/// <summary>
/// The transports the other parts of ClientApi are written against: the desktop SQL channel (an
/// operation name and its arguments in; a response code, message and payload out), and the REST
/// helpers of the inventory/order family, which read the common envelope {code, message, data}.
/// </summary>
internal sealed partial class ClientApi
{
    /// <summary>The one endpoint of the desktop SQL channel.</summary>
    internal const string SqlChannelPath = "/api/desktop/sql";

    private Action<string> _securityFailed;
    private RuntimeLease _lease;

    // ---- desktop SQL channel ----

    private Task<SqlEnvelope<T>> GetSqlAsync<T>(string operation, object arguments, CancellationToken token = default) =>
        SqlDesktopEnvelopeAsync<T>(operation, arguments, token);

    private Task<SqlEnvelope<T>> SqlDesktopReadAsync<T>(string operation, object arguments, CancellationToken token = default) =>
        SqlDesktopEnvelopeAsync<T>(operation, arguments, token);

    private Task<SqlEnvelope<T>> SqlDesktopCommandAsync<T>(string operation, object arguments, CancellationToken token = default) =>
        SqlDesktopEnvelopeAsync<T>(operation, arguments, token);

    /// <summary>
    /// Posts the operation with its arguments and reads the envelope. An error status becomes a
    /// ClientApiException with the server's message; a response code other than 0 is left to the
    /// caller, which reads it with the message.
    /// </summary>
    private async Task<SqlEnvelope<T>> SqlDesktopEnvelopeAsync<T>(string operation, object arguments, CancellationToken token = default)
    {
        using var response = await _http.PostAsJsonAsync(SqlChannelPath, new SqlRequest(operation, arguments), _json, token);
        await EnsureSuccessAsync(response, token);
        return await response.Content.ReadFromJsonAsync<SqlEnvelope<T>>(_json, token) ?? throw new ClientApiException((int)response.StatusCode, LocalizationConstants.InvalidServerDataFormat);
    }

    // ---- REST helpers (inventory/order family) ----

    /// <summary>
    /// Sends the request and returns the data of the answer's envelope. A fragment (a path that
    /// does not name an api route) is sent under the inventory area, or the order-sale area when
    /// fromOrders is set.
    /// </summary>
    internal async Task<T> SendRestAsync<T>(HttpRequestMessage request, CancellationToken token = default, bool fromOrders = false)
    {
        using (request)
        {
            request.RequestUri = new Uri(Route(request.RequestUri!.OriginalString, fromOrders), UriKind.RelativeOrAbsolute);
            using var response = await _http.SendAsync(request, token);
            return await ReadGeneric<T>(response, token);
        }
    }

    /// <summary>Sends body as JSON with the given method; the answer only has to succeed.</summary>
    internal async Task SendRestAsync<T>(HttpMethod method, string path, T body = default, bool fromOrders = false, CancellationToken token = default, bool ensureLogin = false)
    {
        if (ensureLogin)
            await EnsureLoginAsync(path);
        var request = new HttpRequestMessage(method, path);
        if (body is not null)
            request.Content = JsonContent.Create(body, options: _json);
        await SendRestAsync<JsonElement>(request, token, fromOrders);
    }

    private static string Route(string path, bool fromOrders) =>
        path.StartsWith("/api/", StringComparison.OrdinalIgnoreCase) || path.StartsWith("api/", StringComparison.OrdinalIgnoreCase) || Uri.IsWellFormedUriString(path, UriKind.Absolute)
            ? path
            : (fromOrders ? OrderSalePath : InventoryPath) + path;

    private async Task<T> ReadGeneric<T>(HttpResponseMessage response, CancellationToken token = default)
    {
        await EnsureSuccessAsync(response, token);
        var text = await response.Content.ReadAsStringAsync(token);
        if (string.IsNullOrWhiteSpace(text))
            return default!;
        var envelope = JsonSerializer.Deserialize<RestEnvelope<T>>(text, _json);
        if (envelope is null)
            return default!;
        if (envelope.Code != 0)
            throw new ClientApiException((int)response.StatusCode, envelope.Message ?? LocalizationConstants.InvalidServerDataFormat);
        return envelope.Data!;
    }

    public Task PutAsync(string path, object value, CancellationToken token = default) =>
        SendRestAsync(HttpMethod.Put, path, value, false, token, true);

    public Task PostAsync(string path, object value, CancellationToken token = default) =>
        SendRestAsync(HttpMethod.Post, path, value, false, token, true);

    public async Task<T> PostAsync<T>(string path, object value, CancellationToken token)
    {
        await EnsureLoginAsync(path);
        return await SendRestAsync<T>(new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(value, options: _json) }, token);
    }

    public async Task<TResponse> PostAsync<TRequest, TResponse>(string path, TRequest body) =>
        await SendRestAsync<TResponse>(new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(body, options: _json) });

    public Task DeleteAsync(string path, CancellationToken token) =>
        SendRestAsync<object>(HttpMethod.Delete, path, null, false, token, true);

    internal async Task<T> SendJsonAsync<T>(HttpMethod method, string path, object value, CancellationToken token)
    {
        await EnsureLoginAsync(path);
        return await SendRestAsync<T>(new HttpRequestMessage(method, path) { Content = JsonContent.Create(value, options: _json) }, token);
    }

    /// <summary>
    /// Sends a JSON body, or the given content, with optional extra headers, and returns the answer
    /// once its status is a success.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, object body = null, CancellationToken token = default,
        IEnumerable<(string Name, string Value)> headers = null, HttpContent content = null)
    {
        using var request = new HttpRequestMessage(method, Route(path, false))
        {
            Content = content ?? (body is null ? null : JsonContent.Create(body, options: _json))
        };
        foreach (var (name, value) in headers ?? [])
            request.Headers.TryAddWithoutValidation(name, value);
        var response = await _http.SendAsync(request, token);
        await EnsureSuccessAsync(response, token);
        return response;
    }

    /// <summary>Starts a server job and returns its id.</summary>
    private async Task<Guid> SendJobAsync(string path, object value = null, CancellationToken token = default, string missing = null)
    {
        var result = await SendRestAsync<JsonElement>(new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonContent.Create(value ?? new { }, options: _json) }, token);
        return result.ValueKind == JsonValueKind.Object && result.TryGetProperty(baa.dvb.Ua(), out var id) && id.TryGetGuid(out var jobId)
            ? jobId
            : throw new InvalidOperationException(missing ?? baa.dvb.fs());
    }

    internal async Task DownloadAsync(string path, string file)
    {
        using var response = await _http.GetAsync(Route(path, false));
        await EnsureSuccessAsync(response, default);
        File.WriteAllBytes(file, await response.Content.ReadAsByteArrayAsync());
    }

    private static async Task ExecuteApiAsync(Func<Task> call) => await call();

    /// <summary>Adds key and value to the query when the value is not blank.</summary>
    private static void AddQueryIfNotBlank(string key, string value, ref List<string> query)
    {
        if (!string.IsNullOrWhiteSpace(value))
            query.Add(key + Uri.EscapeDataString(value.Trim()));
    }

    private static void AddQueryIfNotBlank(string key, string value, ref string query)
    {
        if (!string.IsNullOrWhiteSpace(value))
            query += "&" + key + Uri.EscapeDataString(value.Trim());
    }

    private static HttpContent CreateFileContent(string file)
    {
        var content = new ByteArrayContent(File.ReadAllBytes(file));
        content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        return content;
    }

    /// <summary>
    /// The credential a delete carries: an HMAC of the target's label and id, keyed by this
    /// client's instance id, which the server knows from the instance header.
    /// </summary>
    private string DerivePermit(string label, string id, bool destructive) =>
        SecurityProtocol.HmacSha256Base64(Encoding.UTF8.GetBytes(_clientInstance), $"{label}:{id}:{(destructive ? 1 : 0)}");

    private async Task<string> GetFailureMessage(HttpResponseMessage response, string fallback) =>
        HumanMessage(await response.Content.ReadAsStringAsync()) ?? fallback;

    /// <summary>A route as the menus use it: trimmed, rooted with one '/'; absolute addresses stay.</summary>
    private static string Normalize(string route) =>
        string.IsNullOrWhiteSpace(route) ? route : Uri.IsWellFormedUriString(route.Trim(), UriKind.Absolute) ? route.Trim() : "/" + route.Trim().TrimStart('/');

    /// <summary>A server-relative address made absolute against this client's server.</summary>
    private string NormalizeAbsoluteUrl(string url) =>
        string.IsNullOrWhiteSpace(url) || Uri.IsWellFormedUriString(url, UriKind.Absolute) ? url : ServerUrl + "/" + url.TrimStart('/');

    /// <summary>Keeps the lease the server proved and checks it against the server's time.</summary>
    private void LearnLease(RuntimeLease lease)
    {
        EnsureLeaseCurrent(lease);
        _lease = lease;
    }

    /// <summary>Stores the signed-in account for the REST helpers (EnsureLoginAsync) and the renewal calls.</summary>
    private void RememberSignIn(string username, string password, string sessionToken)
    {
        var server = new Uri(ServerUrl);
        CommonData.Protocol = server.Scheme;
        CommonData.Address = server.Host;
        CommonData.Port = server.Port;
        CommonData.Account = username;
        CommonData.Password = password;
        CommonData.Token = sessionToken;
        CommonData.ExpiresAt = null;
        App.API = this;
    }

    private sealed record SqlRequest(string Operation, object Arguments);

    private sealed record RestEnvelope<T>(int Code, string Message, T Data);
}

/// <summary>The answer of the desktop SQL channel.</summary>
internal sealed class SqlEnvelope<T>
{
    [System.Text.Json.Serialization.JsonPropertyName("code")]
    public int ResponseCode { get; set; }

    public string Message { get; set; }

    public T Payload { get; set; }

    public T GetPayloadOrThrow() =>
        ResponseCode == 0 && Payload is not null ? Payload : throw new ClientApiException(ResponseCode, Message ?? LocalizationConstants.InvalidServerDataFormat);
}
