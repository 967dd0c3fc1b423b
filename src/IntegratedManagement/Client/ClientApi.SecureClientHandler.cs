/*
 * Sends each outgoing HTTP request through a handler that lets one request at a time pass and,
 * once a session secret is installed, adds session, timestamp, nonce, HMAC-SHA256 signature and
 * tenant-hash headers. UseSession installs the session id, decoded secret and lease; before that,
 * requests carry no signing headers. After each forwarded response, the lease is passed to the
 * freshness callback, and a non-empty failure header value goes to the failed callback. Small
 * records wrap typed Data payloads returned by the server.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using IntegratedManagement.Shared;
using System.Text;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    private sealed partial class SecureClientHandler : DelegatingHandler
    {
        private readonly Action<RuntimeLease> _freshness;

        private readonly Action<string> _failed;

        private readonly Uri _origin;

        private readonly string _tenantPrefix;

        /// <summary>
        /// Lets one request through SendAsync at a time; released in the finally block, so a throw
        /// or cancellation in the inner send does not hold it.
        /// </summary>
        private readonly SemaphoreSlim _send = new(1, 1);

        private string _session = baa.dvb.fH();

        /// <summary>
        /// An empty secret means requests go out unsigned; the length check in SendAsync depends on
        /// this.
        /// </summary>
        private byte[] _secret = Array.Empty<byte>();

        private RuntimeLease? _lease;

        public SecureClientHandler(
            HttpMessageHandler inner,
            Action<RuntimeLease> freshness,
            Action<string> failed,
            Uri origin,
            string tenantPrefix)
            : base(inner)
        {
            _freshness = freshness;
            _failed = failed;
            _origin = origin;
            _tenantPrefix = tenantPrefix;
        }

        internal void UseSession(SessionReply reply, RuntimeLease lease)
        {
            _session = reply.SessionId;
            // A value that is not Base64 throws FormatException here after _session has already
            // changed, leaving _secret and _lease unchanged.
            _secret = Convert.FromBase64String(reply.Secret);
            _lease = lease;
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            await _send.WaitAsync(token);
            try
            {
                string path = request.RequestUri?.AbsolutePath ?? string.Empty;
                // This one exact path goes straight to the inner handler with no headers added and
                // without calling either callback.
                if (path.Equals(baa.dvb.aNk(), StringComparison.Ordinal))
                {
                    return await base.SendAsync(request, token);
                }

                if (path.Contains(baa.dvb.aNQ(), StringComparison.OrdinalIgnoreCase))
                {
                    request.Headers.TryAddWithoutValidation(baa.dvb.aNE(), CanonicalContract.Request);
                }

                if (_secret.Length > 0)
                {
                    // Lowercase hex of SHA-256 over the UTF-8 tenant prefix, always 64 characters;
                    // recomputed on every signed request.
                    string tenantHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(_tenantPrefix))).ToLowerInvariant();
                    // The body hash comes from CanonicalContract.Body over the origin and URI, not
                    // from the request content.
                    string bodyHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(CanonicalContract.Body(_origin, request.RequestUri!)))).ToLowerInvariant();
                    long timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    // The Unix-seconds timestamp and a fresh GUID nonce make each canonical string
                    // differ between otherwise identical requests.
                    Guid nonce = Guid.NewGuid();
                    string canonical = CanonicalContract.Canonical(request.Method, _origin, request.RequestUri!, _session, timestamp, nonce, bodyHash, tenantHash);
                    using HMACSHA256 hmac = new(_secret);
                    request.Headers.TryAddWithoutValidation(baa.dvb.aNF(), _session);
                    request.Headers.TryAddWithoutValidation(baa.dvb.aNG(), timestamp.ToString());
                    request.Headers.TryAddWithoutValidation(baa.dvb.aNH(), nonce.ToString("D"));
                    // A 32-byte HMAC encodes to a 44-character Base64 signature.
                    request.Headers.TryAddWithoutValidation(baa.dvb.aNI(), Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical))));
                    request.Headers.TryAddWithoutValidation(baa.dvb.aNJ(), tenantHash);
                }

                HttpResponseMessage response = await base.SendAsync(request, token);
                // Runs after every forwarded response once a lease is set, whatever the status
                // code.
                if (_lease is { } lease)
                {
                    _freshness(lease);
                }

                // Only the first value of this header is used, and only when it is non-empty.
                if (response.Headers.TryGetValues(baa.dvb.aNK(), out IEnumerable<string>? values) &&
                    values.FirstOrDefault() is { Length: > 0 } failure)
                {
                    _failed(failure);
                }

                return response;
            }
            finally
            {
                _send.Release();
            }
        }
    }

    private sealed partial record DepartmentEnvelope
    {
    }

    private sealed record UserOptionsEnvelope(UserManagementOptions? Data);

    private sealed record UserStatisticsEnvelope(UserManagementStatistics? Data);

    private sealed record UserSalaryEnvelope(UserSalarySettings? Data);

    private sealed record UserCommissionEnvelope(UserCommissionSettings? Data);

    private sealed record RoleMenuEnvelope(List<RoleMenuNode>? Data);

    private sealed record ManagedMenuEnvelope(List<ManagedMenuNode>? Data);

    private sealed record MenuIconEnvelope(MenuIconData? Data);

    private sealed record MenuIconData(string? Path);

    private sealed record DashboardEnvelope(DashboardOverview? Data);

    /// <summary>
    /// Generic form of the single-property Data envelopes above.
    /// </summary>
    private sealed record DataEnvelope<T>(T? Data);

    private sealed record IdResult(long Id);

    private sealed record RolePermissionsEnvelope(RolePermissions? Data);
}
