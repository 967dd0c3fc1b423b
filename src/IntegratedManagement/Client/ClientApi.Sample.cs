/*
 * Calls the sample book, author and publisher endpoints for create, list, detail, update and
 * delete, plus get, upsert and delete for an author's affiliation. Each call first runs
 * EnsureSampleApiBaseAddress, which rewrites the BaseAddress of the shared _http, so call order
 * across the whole ClientApi matters. Each method then passes the response to EnsureSuccessAsync,
 * and only after that reads any body with ReadJsonAsync.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace IntegratedManagement.Client;

/// <summary>
/// 共通 API クライアント（サンプル）。
/// </summary>
internal sealed partial class ClientApi : IDisposable
{
    /// <summary>
    /// The shared _http may be pointed at another API, so every sample call below sets
    /// BaseAddress before sending when it differs from the sample API URL.
    /// </summary>
    private void EnsureSampleApiBaseAddress()
    {
        // サンプル UI に戻った場合はサンプルAPIのURLを使うよう再設定
        var sampleUri = new Uri(ClientSettings.SamplesApiUrl);
        // The assignment is skipped when the address already matches, so repeated sample calls
        // leave _http unchanged.
        if (_http.BaseAddress != sampleUri)
        {
            // From here on, every relative path sent through _http, including the finance calls,
            // resolves against the sample API URL.
            _http.BaseAddress = sampleUri;
        }
    }

    /// <summary>
    /// Creates a book by POSTing the request to /api/SampleBooks and returns the int parsed from
    /// the JSON response body.
    /// </summary>
    public async Task<int> CreateSampleBookAsync(CreateSampleBookRequest request, CancellationToken cancellationToken = default)
    {
        EnsureSampleApiBaseAddress();
        // JsonSerializerOptions.Default writes property names exactly as declared, whereas
        // PostAsJsonAsync without options would camel-case them under the web defaults; the other
        // sample request bodies use the same options.
        var response = await _http.PostAsJsonAsync("/api/SampleBooks", request, JsonSerializerOptions.Default, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadJsonAsync<int>(response, cancellationToken);
    }

    /// <summary>
    /// The list query travels as a POST body to /api/SampleBooks/list rather than as URL
    /// parameters, and the reply is read as a SampleListResponse of SampleBookView.
    /// </summary>
    public async Task<SampleListResponse<SampleBookView>> GetSampleBooksAsync(GetSampleBooksRequest request, CancellationToken cancellationToken = default)
    {
        EnsureSampleApiBaseAddress();
        var response = await _http.PostAsJsonAsync("/api/SampleBooks/list", request, JsonSerializerOptions.Default, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadJsonAsync<SampleListResponse<SampleBookView>>(response, cancellationToken);
    }

    /// <summary>
    /// Returns null when the response still has status 404 after EnsureSuccessAsync returns;
    /// otherwise the body is deserialized as a SampleBookView.
    /// </summary>
    public async Task<SampleBookView?> GetSampleBookDetailAsync(int id, CancellationToken cancellationToken = default)
    {
        EnsureSampleApiBaseAddress();
        var response = await _http.GetAsync($"/api/SampleBooks/{id}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }

        return await ReadJsonAsync<SampleBookView?>(response, cancellationToken);
    }

    /// <summary>
    /// Sends the update with a PUT to /api/SampleBooks/{id}; nothing is read from the response.
    /// </summary>
    public async Task UpdateSampleBookAsync(int id, UpdateSampleBookRequest request, CancellationToken cancellationToken = default)
    {
        EnsureSampleApiBaseAddress();
        var response = await _http.PutAsJsonAsync($"/api/SampleBooks/{id}", request, JsonSerializerOptions.Default, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Goes through DeleteByPathAsync with the relative path api/SampleBooks, so id 7 becomes
    /// api/SampleBooks/7, resolved relative to the path of BaseAddress.
    /// </summary>
    public async Task DeleteSampleBookAsync(int id, CancellationToken cancellationToken = default)
    {
        EnsureSampleApiBaseAddress();
        await DeleteByPathAsync("api/SampleBooks", id, cancellationToken);
    }

    /// <summary>
    /// Follows the same steps as CreateSampleBookAsync against /api/SampleAuthors and returns the
    /// int from the response body.
    /// </summary>
    public async Task<int> CreateSampleAuthorAsync(CreateSampleAuthorRequest request, CancellationToken cancellationToken = default)
    {
        EnsureSampleApiBaseAddress();
        var response = await _http.PostAsJsonAsync("/api/SampleAuthors", request, JsonSerializerOptions.Default, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadJsonAsync<int>(response, cancellationToken);
    }

    /// <summary>
    /// Posts the author filter to /api/SampleAuthors/list and reads a SampleListResponse of
    /// SampleAuthorView.
    /// </summary>
    public async Task<SampleListResponse<SampleAuthorView>> GetSampleAuthorsAsync(GetSampleAuthorsRequest request, CancellationToken cancellationToken = default)
    {
        EnsureSampleApiBaseAddress();
        var response = await _http.PostAsJsonAsync("/api/SampleAuthors/list", request, JsonSerializerOptions.Default, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadJsonAsync<SampleListResponse<SampleAuthorView>>(response, cancellationToken);
    }

    /// <summary>
    /// Fetches one author by id; a response still marked 404 after EnsureSuccessAsync yields null
    /// instead of a deserialized view.
    /// </summary>
    public async Task<SampleAuthorView?> GetSampleAuthorDetailAsync(int id, CancellationToken cancellationToken = default)
    {
        EnsureSampleApiBaseAddress();
        var response = await _http.GetAsync($"/api/SampleAuthors/{id}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }

        return await ReadJsonAsync<SampleAuthorView?>(response, cancellationToken);
    }

    /// <summary>
    /// Reads the affiliation sub-resource of an author, so authorId 3 targets
    /// /api/SampleAuthors/3/affiliation; a 404 status gives null.
    /// </summary>
    public async Task<SampleAuthorAffiliationView?> GetSampleAuthorAffiliationAsync(int authorId, CancellationToken cancellationToken = default)
    {
        EnsureSampleApiBaseAddress();
        var response = await _http.GetAsync($"/api/SampleAuthors/{authorId}/affiliation", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }

        return await ReadJsonAsync<SampleAuthorAffiliationView?>(response, cancellationToken);
    }

    /// <summary>
    /// Creates or replaces the affiliation with a single PUT to the same sub-resource and, unlike
    /// the other updates, returns the view parsed from the response body.
    /// </summary>
    public async Task<SampleAuthorAffiliationView> UpsertSampleAuthorAffiliationAsync(int authorId, SampleAuthorAffiliationUpsertRequest request, CancellationToken cancellationToken = default)
    {
        EnsureSampleApiBaseAddress();
        var response = await _http.PutAsJsonAsync($"/api/SampleAuthors/{authorId}/affiliation", request, JsonSerializerOptions.Default, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadJsonAsync<SampleAuthorAffiliationView>(response, cancellationToken);
    }

    /// <summary>
    /// Removes the affiliation with a DELETE on the sub-resource; no body is read.
    /// </summary>
    public async Task DeleteSampleAuthorAffiliationAsync(int authorId, CancellationToken cancellationToken = default)
    {
        EnsureSampleApiBaseAddress();
        var response = await _http.DeleteAsync($"/api/SampleAuthors/{authorId}/affiliation", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Creates a publisher via POST /api/SamplePublishers and returns the int read from the
    /// response.
    /// </summary>
    public async Task<int> CreateSamplePublisherAsync(CreateSamplePublisherRequest request, CancellationToken cancellationToken = default)
    {
        EnsureSampleApiBaseAddress();
        var response = await _http.PostAsJsonAsync("/api/SamplePublishers", request, JsonSerializerOptions.Default, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadJsonAsync<int>(response, cancellationToken);
    }

    /// <summary>
    /// Lists publishers by POSTing the filter to /api/SamplePublishers/list.
    /// </summary>
    public async Task<SampleListResponse<SamplePublisherView>> GetSamplePublishersAsync(GetSamplePublishersRequest request, CancellationToken cancellationToken = default)
    {
        EnsureSampleApiBaseAddress();
        var response = await _http.PostAsJsonAsync("/api/SamplePublishers/list", request, JsonSerializerOptions.Default, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        return await ReadJsonAsync<SampleListResponse<SamplePublisherView>>(response, cancellationToken);
    }

    /// <summary>
    /// Returns null for a response still marked 404 after EnsureSuccessAsync, and otherwise the
    /// deserialized publisher view.
    /// </summary>
    public async Task<SamplePublisherView?> GetSamplePublisherDetailAsync(int id, CancellationToken cancellationToken = default)
    {
        EnsureSampleApiBaseAddress();
        var response = await _http.GetAsync($"/api/SamplePublishers/{id}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
        {
            return null;
        }

        return await ReadJsonAsync<SamplePublisherView?>(response, cancellationToken);
    }

    /// <summary>
    /// PUTs the update request for publisher id; only the status is checked.
    /// </summary>
    public async Task UpdateSamplePublisherAsync(int id, UpdateSamplePublisherRequest request, CancellationToken cancellationToken = default)
    {
        EnsureSampleApiBaseAddress();
        var response = await _http.PutAsJsonAsync($"/api/SamplePublishers/{id}", request, JsonSerializerOptions.Default, cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }

    /// <summary>
    /// Unlike DeleteSampleBookAsync, this uses a rooted path.
    /// </summary>
    public async Task DeleteSamplePublisherAsync(int id, CancellationToken cancellationToken = default)
    {
        EnsureSampleApiBaseAddress();
        // The leading slash makes the URL resolve from the host root of BaseAddress, as in the
        // other sample calls here, so any path segment in the sample API URL is ignored.
        var response = await _http.DeleteAsync($"/api/SamplePublishers/{id}", cancellationToken);
        await EnsureSuccessAsync(response, cancellationToken);
    }
}
