/*
 * Runs a multi-step handshake with a server, then offers a few calls over the resulting
 * authenticated HttpClient. HandshakeAsync gets a signed invitation through a plain bootstrap
 * client and proves it is fresh with a nonce-bearing renewal. It pins the server's TLS certificate
 * hash from the verified lease, then checks an ECDsa-signed session reply before swapping the new
 * client into _http. The remaining methods all send through _http, so they depend on a completed
 * handshake, and each passes the response to EnsureSuccessAsync.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using IntegratedManagement.Shared;
using OrderManagement;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    internal async Task HandshakeAsync(CancellationToken token)
    {
        var baseUri = new Uri(ServerUrl);
        // connect selects between two modes: fixed endpoints built from aOZ() plus the URL path
        // when the host equals aOX() (case-insensitive), or endpoints derived from ServerUrl
        // itself.
        bool connect = baseUri.Host.Equals(
            WorkflowProtocol.aOX(), StringComparison.OrdinalIgnoreCase);
        var path = connect ? baseUri.AbsolutePath.TrimEnd('/') : WorkflowProtocol.fH();
        // In connect mode the path is concatenated into URLs, so it must match the aOx() pattern
        // first.
        if (connect && !Regex.IsMatch(path, WorkflowProtocol.aOx()))
            throw new InvalidOperationException(WorkflowProtocol.aOY());
        // Port mapping when not in connect mode: a default port becomes 80, 3002 becomes 3001, and
        // any other port is kept; for example host:3002 bootstraps on host:3001.
        var bootstrap = connect
            ? new Uri(WorkflowProtocol.aOZ() + path + WorkflowProtocol.aOz())
            : new UriBuilder(baseUri)
            {
                Scheme = WorkflowProtocol.aDR(),
                Port = baseUri.IsDefaultPort ? 80 : baseUri.Port == 3002 ? 3001 : baseUri.Port,
                Path = WorkflowProtocol.aOy(),
                Query = WorkflowProtocol.fH(),
                Fragment = WorkflowProtocol.fH()
            }.Uri;
        // Redirects are disabled, so the bootstrap and renewal requests reach only the computed
        // URIs.
        using var boot = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15) };
        var bootResponse = await boot.GetAsync(bootstrap, token);
        using (bootResponse)
        {
            await EnsureSuccessAsync(bootResponse, token);
            var invitation = await bootResponse.Content.ReadFromJsonAsync<SecurityBootstrap>(SecurityProtocol.Json, token)
                ?? throw new InvalidDataException(WorkflowProtocol.aoA());
            // The verified invitation lease supplies the customer number, public key and TLS hash
            // that every later lease must repeat.
            var invited = SecurityProtocol.VerifyLease(invitation.Lease);
            // renewAt is read before the renewal request, so the local tick is no later than the
            // moment the server issued the lease.
            var expectedNonce = SecurityProtocol.CreateNonce();
            var renewAt = Stopwatch.GetTimestamp();
            // The renewal path is the bootstrap path with its last aoa().Length characters
            // replaced by aoB().
            var renewPath = new UriBuilder(bootstrap)
            {
                Path = bootstrap.AbsolutePath[..^WorkflowProtocol.aoa().Length] + WorkflowProtocol.aoB()
            }.Uri;
            using var freshResponse = await boot.PostAsJsonAsync(renewPath, new SessionRenew(expectedNonce), token);
            if (!freshResponse.IsSuccessStatusCode)
                throw new ClientApiException((int)freshResponse.StatusCode, WorkflowProtocol.aob());
            var fresh = await freshResponse.Content.ReadFromJsonAsync<LeaseReply>(SecurityProtocol.Json, token)
                ?? throw new CryptographicException(WorkflowProtocol.aoC());
            var trusted = SecurityProtocol.VerifyLease(fresh.Lease);
            // The renewed lease must echo this call's nonce and match the invitation on all three
            // identity fields, which ties the invitation to a fresh server reply.
            if (trusted.Nonce != expectedNonce || trusted.CustomerNo != invited.CustomerNo ||
                trusted.PublicKey != invited.PublicKey || trusted.TlsSha256 != invited.TlsSha256)
                throw new CryptographicException(WorkflowProtocol.aoc());
            // Pairing the server's IssuedAt with a local Stopwatch tick lets later code measure
            // elapsed server time without relying on the local clock.
            _cloudAt = trusted.IssuedAt;
            _cloudTick = renewAt;
            LearnLease(invited);
            // Only HTTPS ports 443 and 3002 are accepted; anything else aborts the handshake.
            if (invitation.HttpsPort is not 443 and not 3002)
                throw new CryptographicException(WorkflowProtocol.aoD());
            var secure = connect ? new Uri(WorkflowProtocol.aod()) : new UriBuilder(baseUri)
            {
                Scheme = WorkflowProtocol.aDr(),
                Port = invitation.HttpsPort,
                Path = WorkflowProtocol.aDu(),
                Query = WorkflowProtocol.fH(),
                Fragment = WorkflowProtocol.fH()
            }.Uri;
            var handler = new HttpClientHandler
            {
                CookieContainer = _cookies,
                UseCookies = true,
                AllowAutoRedirect = false
            };
            // Outside connect mode the certificate is pinned: the lowercase hex SHA-256 of its raw
            // bytes must equal the lease's TlsSha256, and cert.Verify() must also pass. In connect
            // mode the default validation applies.
            if (!connect) handler.ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
            {
                if (cert == null) return false;
                var identity = Convert.ToHexString(SHA256.HashData(cert.RawData)).ToLowerInvariant();
                return identity == trusted.TlsSha256 && cert.Verify();
            };
            // Failure reports reach _securityFailed through a null-conditional call, so having no
            // subscriber is allowed.
            _secureHandler = new SecureClientHandler(handler, LearnLease, id => _securityFailed?.Invoke(id),
                secure, path);
            var http = new HttpClient(_secureHandler) { BaseAddress = secure, Timeout = TimeSpan.FromSeconds(30) };
            // These default headers, including _clientInstance, go on every request made through
            // the new client.
            http.DefaultRequestHeaders.Add(WorkflowProtocol.gH(), WorkflowProtocol.gh());
            http.DefaultRequestHeaders.Add(WorkflowProtocol.gI(), _clientInstance);
            // On any failure the new client is disposed, _secureHandler is cleared and the
            // exception is rethrown, leaving the previous _http in place.
            try
            {
                using var response = await http.PostAsJsonAsync(
                    WorkflowProtocol.aoE(), new SessionHello(_clientInstance, expectedNonce), token);
                await EnsureSuccessAsync(response, token);
                var reply = await response.Content.ReadFromJsonAsync<SessionReply>(SecurityProtocol.Json, token)
                    ?? throw new CryptographicException(WorkflowProtocol.aoe());
                var fenceLease = SecurityProtocol.VerifyLease(reply.Lease);
                LearnLease(fenceLease);
                // The session reply must echo the nonce and carry the same key, customer and TLS
                // hash as the trusted lease.
                if (reply.Nonce != expectedNonce || fenceLease.PublicKey != trusted.PublicKey ||
                    fenceLease.CustomerNo != trusted.CustomerNo || fenceLease.TlsSha256 != trusted.TlsSha256)
                    throw new CryptographicException(WorkflowProtocol.aoF());
                // The reply's base64 signature is checked with SHA-256 against BuildAuthMessage
                // over the session id, nonce, instance, secret and lease, using the trusted PEM
                // key.
                using var key = ECDsa.Create();
                key.ImportFromPem(trusted.PublicKey);
                if (!key.VerifyData(Encoding.UTF8.GetBytes(SecurityProtocol.BuildAuthMessage(
                        reply.SessionId, expectedNonce, _clientInstance, reply.Secret, reply.Lease)),
                    Convert.FromBase64String(reply.Signature), HashAlgorithmName.SHA256))
                    throw new CryptographicException(WorkflowProtocol.aof());
                // The session is installed and the old _http disposed only after every check has
                // passed.
                _secureHandler.UseSession(reply, fenceLease);
                _http.Dispose(); _http = http;
                // ServerUrl is rewritten to the secure address, or in connect mode to aOZ() plus
                // the path, which a later handshake will start from.
                ServerUrl = connect ? WorkflowProtocol.aOZ() + path : secure.ToString().TrimEnd('/');
                _lastVerifiedTick = Stopwatch.GetTimestamp();
            }
            catch { http.Dispose(); _secureHandler = null!; throw; }
        }
    }

    /// <summary>
    /// Delegates to CaseTaskActionAsync with the aoH() action and no body.
    /// </summary>
    internal async Task<CaseTask> ProcessingStartAsync(long id, CancellationToken token) =>
        await CaseTaskActionAsync(id, WorkflowProtocol.aoH(), null, token);

    /// <summary>
    /// Same route as processing start but with the aoG() action, sending notes as the body even
    /// when null.
    /// </summary>
    internal async Task<CaseTask> SafetyStartAsync(long id, string? notes, CancellationToken token) =>
        await CaseTaskActionAsync(id, WorkflowProtocol.aoG(), new { notes }, token);

    internal async Task SetAccessLinkAsync(long archiveId, string content, CancellationToken token)
    {
        using var response = await _http.PostAsJsonAsync(
            WorkflowProtocol.aNw() + archiveId + WorkflowProtocol.aog(), new { content }, token);
        await EnsureSuccessAsync(response, token);
    }

    internal async Task AccessOrderAsync(long id, OrderManagement.OrderContractInput input)
    {
        // No cancellation token is accepted, so this request and the status check run with
        // default.
        using var response = await _http.PostAsJsonAsync(
            WorkflowProtocol.HG() + id + WorkflowProtocol.aoh(), input);
        await EnsureSuccessAsync(response, default);
    }

    /// <summary>Paged access-record listing with an optional employee filter.</summary>
    internal async Task<AccessRecordsResponse> AccessRecordsAsync(string? employee, DateTime from,
        DateTime to, int page, CancellationToken token)
    {
        // The query is built by concatenation: the employee segment is dropped when null or
        // whitespace and escaped otherwise, and both dates use the aol() format.
        using var response = await _http.GetAsync(WorkflowProtocol.aoi()
            + (string.IsNullOrWhiteSpace(employee) ? "" : WorkflowProtocol.aoj() + Uri.EscapeDataString(employee))
            + WorkflowProtocol.aok() + from.ToString(WorkflowProtocol.aol()) + WorkflowProtocol.aom() + to.ToString(WorkflowProtocol.aol()) + WorkflowProtocol.aon() + page, token);
        await EnsureSuccessAsync(response, token);
        // Reads with default JSON options rather than SecurityProtocol.Json, and a null body
        // throws.
        return (await response.Content.ReadFromJsonAsync<AccessRecordsResponse>(cancellationToken: token))
               ?? throw new Exception(WorkflowProtocol.aoo());
    }
}
