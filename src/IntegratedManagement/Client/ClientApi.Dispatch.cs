using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace IntegratedManagement.Client;

/// <summary>
/// Names one gateway request: its path, HTTP method, module and operation. The method decides how
/// the request is sent; module and operation name the request when it fails without a message.
/// </summary>
internal sealed record ClientApiRequestScope(string Path, HttpMethod Method, ClientApiModule Module, ClientApiOperation Operation);

internal sealed record ClientApiModule(string Name);

internal sealed record ClientApiOperation(string Name);

/// <summary>
/// The gateway dispatch of the finance, expense, expiry-service, invoice and payment parts.
/// A server address whose path ends in the gateway prefix (/prod-api) is reached through the shared
/// gateway: lists then fall back to the owned (legacy) controllers under that address. Any other
/// address is used directly. Every answer is the envelope {code, msg, data}; code 200 is success.
/// An HTTP error status becomes a ClientApiException with the server's msg; a timeout or a lost
/// connection is tried once more for reads and leaves an unsuccessful result.
/// </summary>
internal sealed partial class ClientApi
{
    private const string GatewayPrefix = "/prod-api";
    private const int SuccessCode = 200;
    private const int ReadAttempts = 2;
    private const int OwnedListMaxPageSize = 100;
    private const int OwnedExpenseListMaxPageSize = 200;
    private const int SharedReadRequestTimeoutMs = 15000;
    private static readonly TimeSpan SharedReadRequestTimeout = TimeSpan.FromMilliseconds(SharedReadRequestTimeoutMs);
    private static readonly TimeSpan SharedWriteRequestTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan SharedMetadataRequestTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan FinanceWriteTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan FinanceOwnedListRequestTimeout = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan FinanceReconciliationVerificationTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan InvoiceFileUploadTimeout = TimeSpan.FromSeconds(30);
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
    private static readonly JsonSerializerOptions s_jsonWriteOptions = new(JsonSerializerDefaults.Web);

    /// <summary>The gateway parts read the server address as _input.ServerUrl.</summary>
    private ClientApi _input => this;

    /// <summary>The gateway parts send through the client's current HttpClient.</summary>
    private HttpClient httpCl => _http;

    private sealed record DispatchDomain(string ControllerBaseUrl, string SharedDomain, string OwnedDomain);

    private sealed record HttpAttempt(bool IsSuccess, HttpResponseMessage? Response, string? FailureMessage);

    private sealed record ApiResult<T>(bool IsSuccess, T? Data, string? FailureMessage);

    /// <summary>One page of an owned list: its rows, its total and the whole answer.</summary>
    private sealed class LoosePage(JsonElement jsonValue)
    {
        public JsonElement JsonValue { get; } = jsonValue;
        public DynamicLooseValue[]? data { get; } = jsonValue.TryGetProperty("rows", out var rows) && rows.ValueKind == JsonValueKind.Array
            ? rows.EnumerateArray().Select(row => new DynamicLooseValue(row)).ToArray()
            : null;
        public int? total { get; } = DynamicLooseCodec.TryReadInt(jsonValue, "total");
    }

    private static DispatchDomain InitializeReadDispatchDomain(string serverUrl)
    {
        var server = new Uri(serverUrl.TrimEnd('/') + "/");
        string origin = server.GetLeftPart(UriPartial.Authority);
        string basePath = server.AbsolutePath.TrimEnd('/');
        bool gateway = basePath.EndsWith(GatewayPrefix, StringComparison.OrdinalIgnoreCase);
        return new DispatchDomain(server.AbsoluteUri, gateway ? origin + basePath : "", origin);
    }

    private static DispatchDomain InitializeRequestDispatchDomain(string serverUrl) => InitializeReadDispatchDomain(serverUrl);

    /// <summary>Without a shared gateway the server is asked directly.</summary>
    private static bool ShouldUseDirectReadPath(string sharedDomain) => string.IsNullOrEmpty(sharedDomain);

    private static bool ShouldUseDirectWritePath(string sharedDomain) => ShouldUseDirectReadPath(sharedDomain);

    /// <summary>
    /// Through the shared gateway a list is read from the owned controller (ownedPath, which the
    /// gateway serves as legacyOwnedPath) instead of the shared route (sharedPath).
    /// </summary>
    private static bool RequiresOwnedListFallback(string controllerBaseUrl, string sharedDomain, string ownedDomain, string ownedPath, string legacyOwnedPath, string sharedPath) =>
        !ShouldUseDirectReadPath(sharedDomain) && !string.IsNullOrEmpty(ownedDomain);

    private static string NormalizePath(string path) => path.StartsWith("/", StringComparison.Ordinal) ? path : "/" + path;

    private static string CreateSharedApiPath(string path) => NormalizePath(path);

    private static string CreateOwnedApiPath(string path) => NormalizePath(path);

    private string CreateApiPath(string sharedPath, string ownedPath) =>
        ShouldUseDirectReadPath(InitializeReadDispatchDomain(ServerUrl).SharedDomain) ? CreateOwnedApiPath(ownedPath) : CreateSharedApiPath(sharedPath);

    /// <summary>The path under the server address as given, with the query appended.</summary>
    private static string CreateExactUri(string serverUrl, string path, string? query = null) =>
        serverUrl.TrimEnd('/') + NormalizePath(path) + (string.IsNullOrEmpty(query) ? "" : (path.Contains('?') ? "&" : "?") + query);

    private static string CreateSharedApiUri(string serverUrl, string path, string? query = null) => CreateExactUri(serverUrl, CreateSharedApiPath(path), query);

    private static string CreateApiUri(string serverUrl, string path, string? query = null) => CreateExactUri(serverUrl, path, query);

    private static string CreateApiUri(string serverUrl, string sharedPath, string ownedPath, string? query) =>
        CreateExactUri(serverUrl, ShouldUseDirectReadPath(InitializeReadDispatchDomain(serverUrl).SharedDomain) ? ownedPath : sharedPath, query);

    private static HttpMethod CreateHttpGet() => HttpMethod.Get;

    private static HttpMethod CreateHttpPost() => HttpMethod.Post;

    private static HttpMethod CreateApiRequestMethod(string method) => new(method);

    private static ClientApiModule CreateApiModule(string name) => new(name);

    private static ClientApiOperation CreateApiOperation(string name) => new(name);

    /// <summary>Name=value pairs, escaped; null and blank values are left out.</summary>
    private static string BuildQueryString(params (string Name, object? Value)[] values) =>
        string.Join("&", values.Select(value => (value.Name, Text: Convert.ToString(value.Value, CultureInfo.InvariantCulture)))
            .Where(value => !string.IsNullOrWhiteSpace(value.Text))
            .Select(value => Uri.EscapeDataString(value.Name) + "=" + Uri.EscapeDataString(value.Text!.Trim())));

    private static void AddFilter(Dictionary<string, string?> filters, string name, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value)) filters[name] = value!.Trim();
    }

    private static void AddFilter(Dictionary<string, string?> filters, string name, long? value)
    {
        if (value.HasValue) filters[name] = value.Value.ToString(CultureInfo.InvariantCulture);
    }

    private static bool TryGetOptionalLongFilter(Dictionary<string, string?> filters, string name, out long value)
    {
        value = 0;
        return filters.TryGetValue(name, out var text) && long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value > 0;
    }

    /// <summary>The body of an owned list request: the page, its size and the filters.</summary>
    private static Dictionary<string, object?> BuildOwnedListBody(int page, int pageSize, IReadOnlyDictionary<string, string?> filters)
    {
        var body = filters.ToDictionary(filter => filter.Key, filter => (object?)filter.Value);
        body["pageNum"] = Math.Max(1, page);
        body["pageSize"] = pageSize;
        return body;
    }

    /// <summary>The owned controllers page at most OwnedListMaxPageSize rows.</summary>
    private static int GetOwnedListPageSizeHint(int limit) => Math.Min(Math.Max(1, limit), OwnedListMaxPageSize);

    private static int GetOwnedExpenseListPageSizeHint(int limit) => Math.Min(Math.Max(1, limit), OwnedExpenseListMaxPageSize);

    /// <summary>The first attempt of a list read waits 100 ms a row, between 2 s and the shared read timeout.</summary>
    private static Task<int?> GetReadRequestTimeoutMsAsync(int pageSizeHint) =>
        Task.FromResult<int?>(Math.Min(Math.Max(pageSizeHint * 100, 2000), SharedReadRequestTimeoutMs));

    private static int CombineTimeoutBudgetMs(int? firstAttemptTimeoutMs, int timeoutMs) => (firstAttemptTimeoutMs ?? 0) + timeoutMs;

    private static StringContent CreateOptionalTextContent(object? value) => new(value switch
    {
        null => "",
        bool flag => flag ? "true" : "false",
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? ""
    });

    /// <summary>
    /// Sends with a retry for reads: a timeout, a lost connection or a 5xx status is tried once more.
    /// The first attempt waits firstAttemptTimeout when given, a retry the whole timeout. Another
    /// error status throws ClientApiException with the server's message.
    /// </summary>
    private static async Task<HttpAttempt> ExecuteRequestWithRetryAsync(Func<TimeSpan, CancellationToken, Task<HttpResponseMessage>> send, TimeSpan timeout, bool allowRetry, CancellationToken token, TimeSpan? firstAttemptTimeout = null)
    {
        for (int attempt = 1; ; attempt++)
        {
            bool last = !allowRetry || attempt >= ReadAttempts;
            TimeSpan attemptTimeout = attempt == 1 && firstAttemptTimeout > TimeSpan.Zero ? firstAttemptTimeout.Value : timeout;
            HttpResponseMessage response;
            using (var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                timeoutSource.CancelAfter(attemptTimeout);
                try
                {
                    response = await send(attemptTimeout, timeoutSource.Token).ConfigureAwait(false);
                }
                catch (Exception error) when (!token.IsCancellationRequested && error is TimeoutException or HttpRequestException or OperationCanceledException)
                {
                    if (last) return new HttpAttempt(false, null, error.Message);
                    continue;
                }
                catch (TimeoutException) when (token.IsCancellationRequested)
                {
                    throw new OperationCanceledException(token);
                }
            }

            if (response.IsSuccessStatusCode) return new HttpAttempt(true, response, null);
            if (!last && (int)response.StatusCode >= 500)
            {
                response.Dispose();
                continue;
            }

            using (response) GatewayAnswers.HttpPayload.EnsureHttpSuccess(response, await response.Content.ReadAsStringAsync().ConfigureAwait(false));
        }
    }

    /// <summary>Runs one send; a cancellation of its attempt becomes a timeout.</summary>
    private static async Task<HttpResponseMessage> SendHttpAsync(Func<Task<HttpResponseMessage>> send, TimeSpan timeout, CancellationToken token)
    {
        try
        {
            return await send().ConfigureAwait(false);
        }
        catch (OperationCanceledException error)
        {
            throw new TimeoutException(string.Format(CultureInfo.InvariantCulture, "请求超时（{0:0.#} 秒）", timeout.TotalSeconds), error);
        }
    }

    private Task<ApiResult<T>> SendTypedReadAsync<T>(ClientApiRequestScope scope, string uri, TimeSpan timeout = default, CancellationToken token = default, object? body = null) =>
        SendTypedAsync<T>(scope, uri, body, timeout, token, allowRetry: true);

    private Task<ApiResult<TResponse>> SendTypedWriteAsync<TRequest, TResponse>(ClientApiRequestScope scope, string uri, TRequest body, TimeSpan timeout = default, CancellationToken token = default, bool allowRetry = true) =>
        SendTypedAsync<TResponse>(scope, uri, body, timeout, token, allowRetry);

    /// <summary>A GET sends no body; another method sends the body as JSON. The answer's data is read as T.</summary>
    private async Task<ApiResult<T>> SendTypedAsync<T>(ClientApiRequestScope scope, string uri, object? body, TimeSpan timeout, CancellationToken token, bool allowRetry)
    {
        var attempt = await ExecuteRequestWithRetryAsync((t, ct) => SendHttpAsync(() =>
        {
            var request = new HttpRequestMessage(scope.Method, uri);
            if (scope.Method != HttpMethod.Get && body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: s_jsonWriteOptions);
            return httpCl.SendAsync(request, ct);
        }, t, ct), timeout > TimeSpan.Zero ? timeout : SharedReadRequestTimeout, allowRetry, token).ConfigureAwait(false);
        if (!attempt.IsSuccess || attempt.Response is null) return new ApiResult<T>(false, default, attempt.FailureMessage);
        using var response = attempt.Response;
        string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        var envelope = string.IsNullOrWhiteSpace(raw) ? null : JsonSerializer.Deserialize<GatewayAnswers.ApiEnvelope<T>>(raw, JsonOptions);
        return envelope?.IsSuccess == true
            ? new ApiResult<T>(true, envelope.Data, null)
            : new ApiResult<T>(false, default, envelope?.Message is { Length: > 0 } message ? message : $"{scope.Module.Name}/{scope.Operation.Name}");
    }

    /// <summary>Reads one owned record: a GET of the scope's path under the server address.</summary>
    private Task<ApiResult<T>> SendOwnedReadAsync<T>(ClientApiRequestScope scope, string? query = null, TimeSpan timeout = default, CancellationToken token = default) =>
        SendTypedReadAsync<T>(scope, CreateExactUri(ServerUrl, CreateOwnedApiPath(scope.Path), query), timeout, token);

    private Task<ApiResult<T>> SendOwnedReadAsync<T>(ClientApiRequestScope scope, CancellationToken token) => SendOwnedReadAsync<T>(scope, null, default, token);

    /// <summary>
    /// Reads one page of an owned list: a GET sends the filters, pageNum and pageSize in the query,
    /// another method sends them as the JSON body. The answer is {code, msg, rows, total}; null when
    /// it fails.
    /// </summary>
    private Task<LoosePage?> SendOwnedListPageAsync(ClientApiRequestScope scope, Dictionary<string, string?> filters, int page, int pageSize, int? firstAttemptTimeoutMs, CancellationToken token)
    {
        if (scope.Method != HttpMethod.Get)
            return SendPostJsonAsync(CreateOwnedApiPath(scope.Path), scope.Method, scope.Module, scope.Operation, BuildOwnedListBody(page, pageSize, filters), FinanceOwnedListRequestTimeout, firstAttemptTimeoutMs, token);
        var query = BuildQueryString(BuildOwnedListBody(page, pageSize, filters).Select(pair => (pair.Key, pair.Value)).ToArray());
        return SendLooseAsync(scope, CreateExactUri(ServerUrl, CreateOwnedApiPath(scope.Path), query), null, FinanceOwnedListRequestTimeout, firstAttemptTimeoutMs, token);
    }

    private Task<LoosePage?> SendPostJsonAsync(string path, HttpMethod method, ClientApiModule module, ClientApiOperation operation, object body, TimeSpan timeout, int? firstAttemptTimeoutMs, CancellationToken token) =>
        SendLooseAsync(new ClientApiRequestScope(path, method, module, operation), CreateExactUri(ServerUrl, path), body, timeout, firstAttemptTimeoutMs, token);

    private async Task<LoosePage?> SendLooseAsync(ClientApiRequestScope scope, string uri, object? body, TimeSpan timeout, int? firstAttemptTimeoutMs, CancellationToken token)
    {
        var attempt = await ExecuteRequestWithRetryAsync((t, ct) => SendHttpAsync(() =>
        {
            var request = new HttpRequestMessage(scope.Method, uri);
            if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: s_jsonWriteOptions);
            return httpCl.SendAsync(request, ct);
        }, t, ct), timeout, true, token, firstAttemptTimeoutMs is > 0 ? TimeSpan.FromMilliseconds(firstAttemptTimeoutMs.Value) : null).ConfigureAwait(false);
        if (!attempt.IsSuccess || attempt.Response is null) return null;
        using var response = attempt.Response;
        string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!TryParse(raw, out _, out _, out _)) return null;
        using var document = JsonDocument.Parse(raw);
        return new LoosePage(document.RootElement.Clone());
    }

    /// <summary>True when raw is an envelope with the success code; gives its code, msg and data.</summary>
    private static bool TryParse(string raw, out int code, out string? message, out JsonElement data)
    {
        code = 0;
        message = null;
        data = default;
        try
        {
            using var document = JsonDocument.Parse(raw);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            code = DynamicLooseCodec.TryReadInt(root, "code") ?? 0;
            message = root.TryGetProperty("msg", out var msg) && msg.ValueKind == JsonValueKind.String ? msg.GetString() : null;
            if (root.TryGetProperty("data", out var value)) data = value.Clone();
            return code == SuccessCode;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool TryParse<T>(string? json, out T? value)
    {
        value = default;
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            value = JsonSerializer.Deserialize<T>(json!, JsonOptions);
            return value is not null;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>Legacy list routes answer failures in the body; the code and msg go to the log.</summary>
    private void PrintLegacyPostMessage(string path, int code, string message)
    {
        if (code != SuccessCode) _log?.Invoke($"{path}: {code} {message}");
    }

    private static bool IsPlaceholderValue(string? value) => string.IsNullOrWhiteSpace(value) || value!.Trim() is "-" or "--" or "/" or "null";

    private static string? NormalizeOwnedEnumValue(string? value) => IsPlaceholderValue(value) ? null : value!.Trim();

    /// <summary>Repairs UTF-8 text that was read as Latin-1; other text is returned as it is.</summary>
    private static string FixGarbledMojibake(string text)
    {
        if (text.All(c => c < 0x80) || text.Any(c => c > 0xFF)) return text;
        try
        {
            return new UTF8Encoding(false, true).GetString(Encoding.GetEncoding(28591).GetBytes(text));
        }
        catch (DecoderFallbackException)
        {
            return text;
        }
    }

    private static bool TryParseFilterDate(string? text, out DateOnly date) =>
        DateOnly.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out date);

    /// <summary>Raw dates may carry a time ("2024-05-01 08:30:00"); the date part is read.</summary>
    private static bool TryParseRawDateOnly(string? text, out DateOnly date)
    {
        date = default;
        if (string.IsNullOrWhiteSpace(text) || !DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value)) return false;
        date = DateOnly.FromDateTime(value);
        return true;
    }

    private static string? GetStr(JsonElement e, string name) => DynamicLooseCodec.ReadString(e, name);

    private static long? GetLng(JsonElement e, string name) => DynamicLooseCodec.ReadLong(e, name);

    private static int? GetInt(JsonElement e, string name) => DynamicLooseCodec.ReadLong(e, name) is { } value ? (int)value : null;

    private static decimal? GetDec(JsonElement e, string name) => DynamicLooseCodec.ReadDecimal(e, name);

    private static string? GetString(DynamicLooseValue e, string name) => DynamicLooseCodec.ReadString(e.JsonValue, name);

    private static long? GetLong(DynamicLooseValue e, string name) => DynamicLooseCodec.ReadLong(e.JsonValue, name);

    private static decimal? GetDecimal(DynamicLooseValue e, string name) => DynamicLooseCodec.ReadDecimal(e.JsonValue, name);

    private static int? GetInt(DynamicLooseValue e, string name) => GetLong(e, name) is { } value ? (int)value : null;
}

/// <summary>One row of an owned (legacy) answer, read field by field.</summary>
internal sealed class DynamicLooseValue(JsonElement jsonValue)
{
    public JsonElement JsonValue { get; } = jsonValue;
}

/// <summary>
/// Reads the loosely typed fields of owned answers: numbers may come as strings and strings as
/// numbers; a missing field, null or a value of another kind reads as null.
/// </summary>
internal static class DynamicLooseCodec
{
    public static string? ReadString(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var value)
            ? value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
                _ => null
            }
            : null;

    public static long? ReadLong(JsonElement e, string name) =>
        ReadDecimal(e, name) is { } value ? (long)decimal.Truncate(value) : null;

    public static decimal? ReadDecimal(JsonElement e, string name) =>
        ReadString(e, name) is { } text && decimal.TryParse(text, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out var value) ? value : null;

    public static int? TryReadInt(JsonElement e, string name) => ReadLong(e, name) is { } value ? (int)value : null;

    /// <summary>Owned writes take free text percent-encoded, so it passes their form filters whole.</summary>
    public static string Encode(string value) => Uri.EscapeDataString(value);
}
