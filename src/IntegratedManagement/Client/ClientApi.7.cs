/*
 * Adds two pieces to the partial ClientApi: the nested handler's send step and several POST
 * helpers. The send step checks the target authority, swaps in the path prefix, and signs each
 * request while a lease is held. It reports security failures through _onSecurityFailure. On a
 * successful renewal reply it checks the reply before replacing the secret and lease. Each helper
 * posts a JSON payload to a built path, then passes the response to EnsureSuccessAsync.
 */
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using IntegratedManagement.Shared;

namespace IntegratedManagement.Client;

/// <summary>
/// Administrator workstation API client. Lease runtime seal traffic、continuity headers and TLS pin share one handler, so every request shares the same security boundary.
/// </summary>
internal sealed partial class ClientApi : IDisposable
{
    private sealed partial class SecureClientHandler : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Every request first takes _send, so signing and any secret swap cannot interleave.
            await _send.WaitAsync(token);
            // Tracks whether this call still owns _send, so the finally block releases it exactly
            // once.
            var held = true;
            try
            {
                // Scheme, host and port must match _baseUri, so the signed headers go only to that
                // authority.
                if (request.RequestUri!.GetLeftPart(UriPartial.Authority) != _baseUri.GetLeftPart(UriPartial.Authority))
                {
                    throw new HttpRequestException(baa.dvb.BEY());
                }

                var path = request.RequestUri.AbsolutePath;
                var pathAndQuery = request.RequestUri.PathAndQuery;
                if (_pathPrefix.Length > 0)
                {
                    // Replaces the first four characters of path and query with _pathPrefix, so it
                    // needs at least four characters; with prefix "/x" the address
                    // "/api/items?id=1" becomes "/x/items?id=1".
                    request.RequestUri = new Uri(_baseUri, _pathPrefix + pathAndQuery.Substring(4, pathAndQuery.Length - 4));
                }

                if (_lease is not null)
                {
                    _validateLease(_lease);
                    var nonce = SecurityProtocol.CreateNonce();
                    request.Headers.Add(baa.dvb.BEy(), _session);
                    request.Headers.Add(baa.dvb.BEZ(), nonce);
                    // The signature covers the path and query captured before the prefix rewrite,
                    // not the rewritten address.
                    request.Headers.Add(baa.dvb.BEz(), SecurityProtocol.Sign(_secret, SecurityProtocol.BuildCanonical(_session, nonce, request.Method.Method, pathAndQuery)));
                }

                // Only the path returned by aRu keeps _send held until the response is processed.
                // Later requests therefore wait until a renewal has swapped _secret and _lease.
                if (path != baa.dvb.aRu())
                {
                    _send.Release();
                    held = false;
                }

                var response = await base.SendAsync(request, token);
                // A 401 on a leased session is reported, but the response is still returned to the
                // caller.
                if (_lease is not null && response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    _onSecurityFailure(baa.dvb.BeA());
                }

                if (response.StatusCode == HttpStatusCode.Forbidden || response.StatusCode == HttpStatusCode.ServiceUnavailable)
                {
                    // The whole body is read to look for two marker strings; a 403 or 503 without
                    // them passes through silently.
                    var body = await response.Content.ReadAsStringAsync(token);
                    if (body.Contains(baa.dvb.Bea(), StringComparison.Ordinal) || body.Contains(baa.dvb.BeB(), StringComparison.Ordinal))
                    {
                        _onSecurityFailure(baa.dvb.Beb());
                    }
                }

                if (path == baa.dvb.aRu() && response.IsSuccessStatusCode)
                {
                    // Reads the request body again to recover the nonce this call sent.
                    var renew = await request.Content!.ReadFromJsonAsync<SessionRenew>(SecurityProtocol.Json, token);
                    await response.Content.LoadIntoBufferAsync();
                    var reply = await response.Content.ReadFromJsonAsync<SessionRenewReply>(SecurityProtocol.Json, token)
                        ?? throw new CryptographicException(baa.dvb.BeC());
                    var lease = SecurityProtocol.ParseLease(reply.Lease);
                    _validateLease(lease);
                    // The reply must echo that nonce and keep the same public key, customer number
                    // and policy version. Its proof must equal a signature under the current
                    // secret over the nonce, the new secret and the lease digest, compared in
                    // fixed time.
                    if (renew?.Nonce != reply.Nonce
                        || lease.PublicKey != _lease!.PublicKey
                        || lease.CustomerNo != _lease.CustomerNo
                        || lease.PolicyVersion != _lease.PolicyVersion
                        || !SecurityProtocol.FixedTimeEquals(reply.Proof, SecurityProtocol.Sign(_secret, $"{baa.dvb.Bec()}{reply.Nonce}{baa.dvb.eH()}{reply.Secret}{baa.dvb.eH()}{SecurityProtocol.LeaseDigest(reply.Lease)}")))
                    {
                        throw new CryptographicException(baa.dvb.BeD());
                    }

                    var secret = Convert.FromBase64String(reply.Secret);
                    // The new secret must decode to exactly 32 bytes.
                    if (secret.Length != 32)
                    {
                        throw new CryptographicException(baa.dvb.Bed());
                    }

                    // The old key is wiped only after every check passes; a failed renewal leaves
                    // the previous secret and lease in use.
                    CryptographicOperations.ZeroMemory(_secret);
                    _secret = secret;
                    _lease = lease;
                }

                return response;
            }
            catch (CryptographicException)
            {
                // Every CryptographicException raised in this method is reported before being
                // rethrown.
                _onSecurityFailure(baa.dvb.BeE());
                throw;
            }
            finally
            {
                if (held)
                {
                    _send.Release();
                }
            }
        }
    }

    public async Task VoidArchiveAsync(long archiveId, string reason, CancellationToken token = default)
    {
        // The id sits between two fixed path pieces, and the reason goes in ReasonPayload.
        using var response = await _http.PostAsJsonAsync($"{baa.dvb.aNw()}{archiveId}{baa.dvb.aNX()}", new ReasonPayload<string>(reason), token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task AppendRemarkAsync(long id, string content, CancellationToken token = default)
    {
        using var response = await _http.PostAsJsonAsync($"{baa.dvb.aNx()}{id}{baa.dvb.aNY()}", new ContentPayload<string>(content), token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task AddCustomerNoteAsync(long id, string content, CancellationToken token = default)
    {
        using var response = await _http.PostAsJsonAsync($"{baa.dvb.gj()}{id}{baa.dvb.aNy()}", new ContentPayload<string>(content), token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task AddCustomerFollowPlanAsync(long id, string title, string note, DateTime followAt, CancellationToken token = default)
    {
        // Formats followAt with the invariant culture, so the sent text does not depend on the
        // machine's locale.
        using var response = await _http.PostAsJsonAsync(
            $"{baa.dvb.gj()}{id}{baa.dvb.aNZ()}",
            new CustomerFollowPlanInput(title, note, followAt.ToString(baa.dvb.alo(), CultureInfo.InvariantCulture)),
            token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task SaveFinanceStandardSubjectAsync(FinanceStandardSubjectInput input, CancellationToken token = default)
    {
        // Posts the input unchanged to a fixed path.
        using var response = await _http.PostAsJsonAsync(baa.dvb.aNz(), input, token);
        await EnsureSuccessAsync(response, token);
    }
}
