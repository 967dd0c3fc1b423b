/*
 * Wraps the server's HTTP endpoints for archives, business reports, received documents and
 * workspace settings in typed async methods on the shared ClientApi. Most calls pass a relative
 * route and an optional body to the shared GetAsync, PostAsync, PutAsync or DeleteAsync helpers.
 * List queries are built from optional filters, where blank values are dropped and the rest are
 * URI-escaped. Absolute file and cover URLs are fetched through a separate static client. Menu
 * trees are indexed into _moduleMenus, and the nested envelope records describe the server's JSON
 * shapes.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    /// <summary>
    /// Walks the tree depth-first and stores each node under its Path, a parent before its
    /// children. A later node with the same Path replaces the earlier entry. Recursion stops at
    /// nodes whose Children is empty.
    /// </summary>
    private void RegisterMenus(IEnumerable<ClientMenu> menus)
    {
        foreach (var menu in menus)
        {
            _moduleMenus[menu.Path] = menu;
            RegisterMenus(menu.Children);
        }
    }

    /// <summary>
    /// Returns a renamed copy rather than changing the input. Only a node whose Path equals
    /// BusinessModule.BusinessReport takes BusinessModule.Label as its Name. The recursion into
    /// Children applies that rename at any depth, each level getting a new list.
    /// </summary>
    internal static ClientMenu ToClientMenu(ClientMenu menu) => menu with
    {
        Name = menu.Path == BusinessModule.BusinessReport ? BusinessModule.Label : menu.Name,
        Children = menu.Children.Select(ToClientMenu).ToList()
    };

    /// <summary>
    /// The whole body is parsed as JSON first, so a body that is not JSON fails inside
    /// JsonDocument.ParseAsync with a JsonException, not with a ClientApiException.
    /// </summary>
    private async Task<Guid> ReadGuidAsync(HttpResponseMessage response)
    {
        using var stream = await response.Content.ReadAsStreamAsync();
        using var document = await JsonDocument.ParseAsync(stream);
        // The body must hold a string "data" property that parses as a Guid. Anything else throws
        // a ClientApiException carrying the response's status code.
        if (!document.RootElement.TryGetProperty("data", out var data) ||
            data.ValueKind != JsonValueKind.String ||
            !Guid.TryParse(data.GetString(), out var id))
        {
            throw new ClientApiException((int)response.StatusCode, "接口未返回有效的批次 ID。");
        }

        return id;
    }

    /// <summary>
    /// The "D" format writes the Guid as 32 hex digits with hyphens and no braces.
    /// </summary>
    public Task<ArchiveImportStatus> GetArchiveImportStatusAsync(Guid id) => GetAsync<ArchiveImportStatus>($"api/archives/import-batches/{id:D}");

    public async Task<ArchiveDetail> GetArchiveAsync(long id, CancellationToken token = default)
    {
        var result = await GetAsync<ArchiveDetail>($"api/archives/{id}", token);
        // The cover is fetched only when its path is an absolute URI. Relative or blank paths
        // leave ExternalImageBytes unset, and so does a cover the server does not give.
        if (!string.IsNullOrWhiteSpace(result.CoverFilePath) && Uri.TryCreate(result.CoverFilePath, UriKind.Absolute, out var coverUri))
        {
            // Only HttpRequestException is swallowed, so a failed cover still returns the detail.
            // Cancellation and other exceptions propagate.
            try { result.ExternalImageBytes = await DownloadCustomerExternalImageAsync(coverUri, token); }
            catch (HttpRequestException) { }
        }

        return result;
    }

    /// <summary>
    /// A null, zero or negative id creates through POST, for example id = 0 posts to api/archives.
    /// A positive id updates through PUT on api/archives/{id}.
    /// </summary>
    public Task SaveArchiveAsync(long? id, ArchiveInput input, CancellationToken token = default) => id is > 0
        ? PutAsync($"api/archives/{id}", input, token)
        : PostAsync("api/archives", input, token);

    public Task DeleteArchiveAsync(long id, CancellationToken token = default) => DeleteAsync($"api/archives/{id}", token);

    public Task<IReadOnlyList<ArchiveOrderOption>> GetArchiveRenewalOrdersAsync(long id, CancellationToken token = default) => GetAsync<IReadOnlyList<ArchiveOrderOption>>($"api/archives/{id}/renewal-orders", token);

    public Task RenewArchiveAsync(long id, string startDate, string endDate, long? orderId, string reason, string note, CancellationToken token = default) => PostAsync($"api/archives/{id}/renewals", new { startDate, endDate, orderId, reason, note }, token);

    public Task AddArchiveNoteAsync(long id, string content, CancellationToken token = default) => PostAsync($"api/archives/{id}/remarks", new { content }, token);

    /// <summary>
    /// Category is always the first parameter and is escaped even when empty. A null category makes
    /// Uri.EscapeDataString throw. For example, category "A B" with blank filters, page 1 and limit
    /// 20 gives api/business-reports?category=A%20B&amp;page=1&amp;limit=20.
    /// </summary>
    public async Task<BusinessReportPage> GetBusinessReportsAsync(string category, string keyword, string paidStatus, string startDate, string endDate, int page, int limit, CancellationToken token = default, long? managerId = null)
    {
        var inputCategory = Uri.EscapeDataString(category);
        var q = new List<string>();
        Add("keyword", keyword);
        Add("paidStatus", paidStatus);
        Add("startDate", startDate);
        Add("endDate", endDate);
        // The manager filter is sent only for a positive id, under the key held in
        // BusinessModule.ManagerId.
        if (managerId is > 0) q.Add(BusinessModule.ManagerId + "=" + managerId);
        q.Add("page=" + page);
        q.Add("limit=" + limit);
        return await GetAsync<BusinessReportPage>($"api/business-reports?category={inputCategory}&{string.Join('&', q)}", token);

        void Add(string key, string value)
        {
            // Blank or whitespace-only values are skipped. Kept values are escaped but not
            // trimmed, unlike the received-documents query.
            if (!string.IsNullOrWhiteSpace(value)) q.Add(key + "=" + Uri.EscapeDataString(value));
        }
    }

    /// <summary>
    /// The same id rule as SaveArchiveAsync applies: a positive id updates, anything else creates.
    /// </summary>
    public Task SaveBusinessReportAsync(long? id, BusinessReportInput input, CancellationToken token = default) => id is > 0 ? PutAsync("api/business-reports/" + id, input, token) : PostAsync("api/business-reports", input, token);

    /// <summary>
    /// An empty object is sent as the PUT body.
    /// </summary>
    public Task MarkBusinessReportPaidAsync(long id, CancellationToken token = default) => PutAsync("api/business-reports/" + id + "/paid", new { }, token);

    public Task<int> BatchCreateBusinessReportsAsync(BusinessReportBatchInput input, CancellationToken token = default) => PostAsync<int>("api/business-reports/batch", input, token);

    public Task DeleteBusinessReportAsync(long id, CancellationToken token = default) => DeleteAsync("api/business-reports/" + id, token);

    public Task UpdateBusinessReportRemarkAsync(long id, string content, CancellationToken token = default) => PutAsync("api/business-reports/" + id + "/remark", new { content }, token);

    /// <summary>
    /// Apart from category, page and limit, every filter is optional. Text filters are trimmed
    /// before escaping, so applicant " ab " becomes applicant=ab. The two numeric ids are added
    /// only when positive.
    /// </summary>
    public async Task<ReceivedDocumentResult> GetReceivedDocumentsAsync(string category, string applicant, string number, string startDate, string endDate, string sort, int page, int limit, CancellationToken token = default, long? documentId = null, long? archiveId = null, string? officialDocumentId = null)
    {
        var inputCategory = Uri.EscapeDataString(category);
        var query = new List<string>();
        Add("applicant", applicant);
        Add("number", number);
        Add("startDate", startDate);
        Add("endDate", endDate);
        Add("sort", sort);
        query.Add("page=" + page);
        query.Add("limit=" + limit);
        if (documentId is > 0) query.Add("documentId=" + documentId);
        if (archiveId is > 0) query.Add("archiveId=" + archiveId);
        Add("officialDocumentId", officialDocumentId);
        return await GetAsync<ReceivedDocumentResult>($"api/received-documents?category={inputCategory}&{string.Join('&', query)}", token);

        void Add(string field, string? value)
        {
            // Trim happens after the blank check, so a whitespace-only value never reaches the
            // query.
            if (!string.IsNullOrWhiteSpace(value)) query.Add(field + "=" + Uri.EscapeDataString(value.Trim()));
        }
    }

    /// <summary>
    /// The whole file is read into memory before the request. It is sent as the multipart part
    /// "file" under its bare file name, next to a "title" text part.
    /// </summary>
    public async Task UploadOfficialArchiveDocumentAsync(long archiveId, string path, string title, CancellationToken token = default)
    {
        using var form = new MultipartFormDataContent();
        form.Add(new StringContent(title), "title");
        var bytes = await File.ReadAllBytesAsync(path, token);
        using var content = new ByteArrayContent(bytes);
        form.Add(content, "file", Path.GetFileName(path));
        using var response = await SendAsync(HttpMethod.Post, $"api/archives/{archiveId}/official-documents", content: form, token: token);
        await EnsureSuccessAsync(response, token);
    }

    /// <summary>
    /// Only the path strings are posted as JSON, and no file bytes are read here. The reply comes
    /// back as a raw JsonElement.
    /// </summary>
    public Task<JsonElement> BatchUploadReceivedDocumentsAsync(IReadOnlyList<string> paths, CancellationToken token = default) => PostAsync<JsonElement>("api/received-documents/batch", new { paths }, token);

    public Task UpdateReceivedDocumentAsync(string id, string field, string value, CancellationToken token = default) => PutAsync($"api/received-documents/{Uri.EscapeDataString(id)}", new { field, value }, token);

    /// <summary>
    /// A null archiveId still appends the parameter with an empty value, as in ?archiveId=.
    /// </summary>
    public Task DeleteReceivedDocumentAsync(string id, long? archiveId, CancellationToken token = default) => DeleteAsync($"api/received-documents/{Uri.EscapeDataString(id)}?archiveId={archiveId}", token);

    public async Task<byte[]> DownloadArchiveFileAsync(string fileUrl, CancellationToken token = default)
    {
        // A relative or malformed link fails here, before any request is made.
        if (!Uri.TryCreate(fileUrl, UriKind.Absolute, out var uri)) throw new InvalidOperationException("附件链接不合法。");
        return await DownloadCustomerExternalImageAsync(uri, token);
    }

    private static async Task<byte[]> DownloadCustomerExternalImageAsync(Uri address, CancellationToken token)
    {
        // ResponseHeadersRead returns once the headers arrive. The body is then read in full
        // below, and the response is disposed afterwards.
        using var response = await CustomerExternalImageClient.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, token);
        // Any non-success status, including a redirect or a 404, throws instead of returning its
        // body bytes.
        response.EnsureSuccessStatusCode();

        return await response.Content.ReadAsByteArrayAsync(token);
    }

    /// <summary>
    /// The group name is escaped so that it stays a single path segment.
    /// </summary>
    public Task<List<SystemWorkspace.SettingValue>> GetWorkspaceSettingsAsync(string group) => GetAsync<List<SystemWorkspace.SettingValue>>("api/system-configs/workspace/" + Uri.EscapeDataString(group));
    /// <summary>
    /// The dictionary is sent as the PUT body through PutAsync.
    /// </summary>
    public Task SaveWorkspaceSettingsAsync(string group, Dictionary<string, string> changes) => PutAsync("api/system-configs/workspace/" + Uri.EscapeDataString(group), changes);

    /// <summary>
    /// Together with MenuData, this describes a body shaped as data.menus[].
    /// </summary>
    private sealed record MenuEnvelope(MenuData Data);

    private sealed record MenuData(List<ClientMenu> Menus);

    private sealed record CustomerEnvelope(CustomerDetail Data);

    private sealed record CustomerFollowsEnvelope(List<CustomerFollow> Data);

    private sealed record SystemConfigEnvelope(List<SystemConfigItem> Data);

    private sealed partial record DepartmentEnvelope(List<DepartmentItem> Data);
}
