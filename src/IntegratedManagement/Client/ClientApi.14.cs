/*
 * Holds the single HttpClient that every ClientApi method sends through, and takes ownership of
 * it.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace IntegratedManagement.Client;

/// <summary>
/// バックエンドの ASP.NET Web API に対するクライアント。
/// </summary>
internal sealed partial class ClientApi : IDisposable
{
    private readonly HttpClient _http;
    public ClientApi(HttpClient httpClient) => _http = httpClient;

    /// <summary>
    /// Disposes the injected HttpClient, so the caller must not use it after this.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
