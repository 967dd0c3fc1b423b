using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IntegratedManagement.Shared;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi
{
    private sealed partial class SecureClientHandler
    {
        private readonly HashSet<string> _replay = new(StringComparer.Ordinal);

        /// <summary>
        /// Opens an envelope sealed with the session secret: the MAC over timestamp, nonce, IV and
        /// data must match, and a nonce is accepted once only; the data is AES-CBC under the
        /// SHA-256 of the secret.
        /// </summary>
        internal T Decrypt<T>(SecureEnvelope envelope)
        {
            var mac = SecurityProtocol.HmacSha256Base64(_secret, $"{envelope.Timestamp}.{envelope.Nonce}.{envelope.Iv}.{envelope.Data}");
            if (_secret.Length == 0 || !SecurityProtocol.FixedTimeEquals(mac, envelope.Mac ?? "") || !_replay.Add(envelope.Nonce ?? ""))
                throw new CryptographicException(LocalizationConstants.InvalidServerDataFormat);
            using var aes = Aes.Create();
            aes.Key = SHA256.HashData(_secret);
            aes.IV = Convert.FromBase64String(envelope.Iv);
            var cipher = Convert.FromBase64String(envelope.Data);
            using var decryptor = aes.CreateDecryptor();
            return JsonSerializer.Deserialize<T>(decryptor.TransformFinalBlock(cipher, 0, cipher.Length), SecurityProtocol.Json)!;
        }

        /// <summary>Nonces the server has already used for this session; envelopes that repeat one are refused.</summary>
        internal void LoadReplay(string[] used)
        {
            foreach (var nonce in used ?? [])
                _replay.Add(nonce);
        }
    }
}

/// <summary>The desktop SQL channel before a session exists: the sign-in's own query, sent with the core token and the organisation's route.</summary>
internal static class SqlTransport
{
    internal static async Task<SqlEnvelope<TResponse>> PostAsync<TRequest, TResponse>(string serverUrl, SqlAdapterConnection adapter, string operation, TRequest request,
        JsonSerializerOptions json, string coreToken, string deviceToken, string deviceInfo, string devicePlatform, CancellationToken token)
    {
        using var http = new HttpClient { BaseAddress = new Uri(serverUrl), Timeout = TimeSpan.FromSeconds(30) };
        using var message = new HttpRequestMessage(HttpMethod.Post, ClientApi.SqlChannelPath)
        {
            Content = JsonContent.Create(new { operation, arguments = request, deviceToken, deviceInfo, devicePlatform }, options: json)
        };
        message.Headers.TryAddWithoutValidation(baa.dvb.gH(), baa.dvb.gh() + baa.dvb.gL() + coreToken);
        message.Headers.TryAddWithoutValidation(baa.dvb.gM(), SqlAdapterConnection.Encode(adapter.OrganizationID, adapter.Route));
        using var response = await http.SendAsync(message, token);
        var envelope = await response.Content.ReadFromJsonAsync<SqlEnvelope<TResponse>>(json, token);
        if (!response.IsSuccessStatusCode || envelope is null || envelope.ResponseCode != 0)
            throw new ClientApiException((int)response.StatusCode, envelope?.Message ?? response.ReasonPhrase);
        return envelope;
    }

    internal static Exception UnavailableRoute(Exception error, string organizationName) =>
        new ClientApiException(503, organizationName + ": " + error.Message);
}

/// <summary>The organisation that the cloud query named, and the route its data is reached by.</summary>
internal sealed class SqlAdapterConnection(CloudQueryResponse cloud)
{
    public long OrganizationID { get; } = cloud?.OrganizationID ?? 0;

    public string OrganizationName { get; } = cloud?.OrganizationName ?? "";

    public string Route { get; } = cloud?.Route ?? "";

    internal static string Encode(long organizationId, string route) => organizationId + "." + route;
}

internal sealed record SqlRouteTarget(long OrganizationID, string Adapter, string Route);

/// <summary>A route token: the target as base64url JSON, signed with the route key when one is given.</summary>
internal static class SqlRouteTokenCodec
{
    internal static string Encode(SqlRouteTarget target, string key)
    {
        var body = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(target, SecurityProtocol.Json)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return string.IsNullOrEmpty(key) ? body : body + "." + SecurityProtocol.HmacSha256Base64(Encoding.UTF8.GetBytes(key), body);
    }
}

internal sealed record ClientConfiguration(string SqlRouteTokenKey);

/// <summary>The client configuration the sign-in query returns, as base64 JSON.</summary>
internal static class ClientConfigurationCodec
{
    internal static ClientConfiguration Decode(string configuration, JsonSerializerOptions json, ClientConfiguration fallback)
    {
        try
        {
            return JsonSerializer.Deserialize<ClientConfiguration>(Convert.FromBase64String(configuration ?? ""), json ?? SecurityProtocol.Json) ?? fallback ?? new(null);
        }
        catch (Exception error) when (error is FormatException or JsonException)
        {
            return fallback ?? new(null);
        }
    }
}

/// <summary>Avatar addresses of the file service end in a base64url token that names the stored file.</summary>
internal static class ResponseEncryption
{
    internal static bool TryAvatarPath(ReadOnlySpan<char> token, out string path)
    {
        path = null;
        try
        {
            var name = Encoding.UTF8.GetString(SecurityProtocol.Base64UrlDecode(token.ToString()));
            if (name.Length == 0 || name.Contains("..") || name.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                return false;
            path = name;
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}

/// <summary>Fits an image into a box, keeping its proportions and never enlarging it.</summary>
internal static class BigInventoryCdn
{
    internal static Size GetDrawableSize(int width, int height, int maxWidth, int maxHeight)
    {
        var scale = Math.Min(1d, Math.Min((double)maxWidth / Math.Max(1, width), (double)maxHeight / Math.Max(1, height)));
        return new Size(Math.Max(1, (int)Math.Round(width * scale)), Math.Max(1, (int)Math.Round(height * scale)));
    }
}

internal static class CommonHelper
{
    /// <summary>"InProgress" gives "in-progress"; blank stays as it is.</summary>
    internal static string ToKebabCase(string value) =>
        string.IsNullOrWhiteSpace(value) ? value : string.Concat(value.Trim().Select((c, i) => char.IsUpper(c) ? (i > 0 ? "-" : "") + char.ToLowerInvariant(c) : c.ToString()));
}
