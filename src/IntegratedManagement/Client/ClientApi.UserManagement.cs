/*
 * Wraps the class's HTTP client for user, role, menu, salary, commission, customer, workspace,
 * knowledge, ticket, attendance, document-tool, finance and inventory endpoints. Each method
 * builds a relative path or query string and hands it to the shared GetAsync, SendAsync,
 * SendJsonAsync and PostAsync helpers, or calls _http directly. Deletes of users, roles, menus and
 * customers attach an X-File-Credential header produced by DerivePermit. Responses read directly
 * here go through EnsureSuccessAsync, which raises ClientApiException with a readable message
 * pulled out by HumanMessage. The file also exposes connection-verification timing, a randomized
 * handshake interval and a lease check against an estimated server clock.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using IntegratedManagement.Shared;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    /// <summary>
    /// A key that is not in _moduleMenus yields false rather than throwing, so an unknown module
    /// counts as no permission.
    /// </summary>
    internal bool CanManage(string key) => _moduleMenus.TryGetValue(key, out var menu) && menu.CanManage;
    internal bool CanApprove(string key) => _moduleMenus.TryGetValue(key, out var menu) && menu.CanApprove;

    public Task<UserListResponse> GetManagedUsersAsync(string keyword, long? departmentId, int page, int limit, CancellationToken token = default)
    {
        // A null keyword becomes empty before escaping. For example, keyword "a b", page 2 and
        // limit 20 give "?keyword=a%20b&page=2&limit=20".
        var query = "?keyword=" + Uri.EscapeDataString(keyword ?? string.Empty) + "&page=" + page + "&limit=" + limit;
        // The department filter is appended only when a value is given, so null means all
        // departments.
        if (departmentId is not null)
            query += "&departmentId=" + departmentId;
        return GetAsync<UserListResponse>(query, token);
    }

    /// <summary>
    /// Fetches a single fixed page of at most 500 users with no keyword, so users beyond the first
    /// 500 are not included.
    /// </summary>
    public Task<UserListResponse> GetEmployeeOptionsAsync(CancellationToken token = default) =>
        GetAsync<UserListResponse>("?keyword=&page=1&limit=500", token);

    public Task<UserManagementOptions> GetUserManagementOptionsAsync(CancellationToken token = default) =>
        GetAsync<UserManagementOptions>("/options", token);

    public Task<UserManagementStatistics> GetUserManagementStatisticsAsync(CancellationToken token = default) =>
        GetAsync<UserManagementStatistics>("/statistics", token);

    public Task<bool> CanManageUsersAsync(CancellationToken token = default) =>
        CanManageAsync("/users", "Client/users", "users", token);

    public Task<UserSalarySettings> GetUserSalaryAsync(long userId, CancellationToken token = default) =>
        GetAsync<UserSalarySettings>("/salaries/" + userId, token);

    /// <summary>
    /// The path id comes from settings.UserId, so the URL and the body always name the same user.
    /// </summary>
    public Task SaveUserSalaryAsync(UserSalarySettings settings, CancellationToken token = default) =>
        SendAsync(HttpMethod.Put, "/salaries/" + settings.UserId, settings, token);

    public Task<UserCommissionSettings> GetUserCommissionAsync(long userId, CancellationToken token = default) =>
        GetAsync<UserCommissionSettings>("/commissions/" + userId, token);

    public Task SaveUserCommissionAsync(UserCommissionSettings settings, CancellationToken token = default) =>
        SendAsync(HttpMethod.Put, "/commissions/" + settings.UserId, settings, token);

    /// <summary>
    /// An Id of 0 creates the user with POST to the collection. Any other value updates that user
    /// with PUT.
    /// </summary>
    public Task SaveManagedUserAsync(ManagedUserInput input, CancellationToken token = default) =>
        SendAsync(input.Id <= 0 ? HttpMethod.Post : HttpMethod.Put,
            input.Id <= 0 ? "/users" : "/users/" + input.Id, input, token);

    /// <summary>
    /// The request has no body. The header value is computed from a fixed label, the id as text and
    /// true, so the id in the header matches the one in the path. For example, id 42 targets DELETE
    /// "/users/42".
    /// </summary>
    public Task DeleteManagedUserAsync(long id, CancellationToken token = default) =>
        SendAsync(HttpMethod.Delete, "/users/" + id, headers: [("X-File-Credential",
            DerivePermit("users-du", id.ToString(), true))], token: token);

    public Task SetManagedUserStatusAsync(long id, bool enabled, CancellationToken token = default) =>
        SendAsync(HttpMethod.Put, "/users/" + id + "/status",
            new ManagedUserStatusInput(enabled), token);

    public Task<RoleListResponse> GetManagedRolesAsync(string keyword, int page, int limit, CancellationToken token = default) =>
        GetAsync<RoleListResponse>("/roles?keyword=" + Uri.EscapeDataString(keyword ?? string.Empty)
            + "&page=" + page + "&limit=" + limit, token);

    public Task SaveManagedRoleAsync(ManagedRoleInput input, CancellationToken token = default) =>
        SendAsync(input.Id <= 0 ? HttpMethod.Post : HttpMethod.Put,
            input.Id <= 0 ? "/roles" : "/roles/" + input.Id, input, token);

    public Task DeleteManagedRoleAsync(long id, CancellationToken token = default) =>
        SendAsync(HttpMethod.Delete, "/roles/" + id, headers: [("X-File-Credential",
            DerivePermit("roles-rl", id.ToString(), true))], token: token);

    public Task<IReadOnlyList<RoleMenuNode>> GetRoleMenuTreeAsync(CancellationToken token = default) =>
        GetAsync<IReadOnlyList<RoleMenuNode>>("/menus", token);

    public Task<IReadOnlyList<ManagedMenuNode>> GetManagedMenuTreeAsync(CancellationToken token = default) =>
        GetAsync<IReadOnlyList<ManagedMenuNode>>("/menus/manage", token);

    /// <summary>
    /// Unlike users and roles, create versus update is chosen by a null id rather than Id &lt;= 0.
    /// An id of 0 therefore sends PUT "/menus/0".
    /// </summary>
    public Task SaveManagedMenuAsync(long? id, ManagedMenuInput input, CancellationToken token = default) =>
        SendAsync(id is null ? HttpMethod.Post : HttpMethod.Put,
            id is null ? "/menus" : "/menus/" + id, input, token);

    public Task DeleteManagedMenuAsync(long id, CancellationToken token = default) =>
        SendAsync(HttpMethod.Delete, "/menus/" + id, headers: [("X-File-Credential",
            DerivePermit("menus-mu", id.ToString(), true))], token: token);

    /// <summary>
    /// File.OpenRead throws if the path does not exist. The using declarations keep the stream and
    /// content alive until the response has been read.
    /// </summary>
    public async Task<string> UploadMenuIconAsync(string filePath, CancellationToken token = default)
    {
        using var content = new MultipartFormDataContent();
        using var stream = File.OpenRead(filePath);
        using var file = new StreamContent(stream);
        // The extension is lower-cased so ".PNG" matches. Any other extension, including ".jpg" or
        // none at all, is sent as image/jpeg.
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        file.Headers.ContentType = new(extension switch
        {
            ".png" => "image/png",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            _ => "image/jpeg"
        });
        content.Add(file, "file", Path.GetFileName(filePath));
        // Posts through _http directly instead of the helpers, so the success check on the next
        // line is explicit.
        using var response = await _http.PostAsync("/menus/icon", content, token);
        await EnsureSuccessAsync(response, token);
        var result = await response.Content.ReadFromJsonAsync<MenuIconUploadResult>(cancellationToken: token);
        // A null body or a null Url both end in InvalidOperationException, so callers never
        // receive a null address.
        return result?.Url ?? throw new InvalidOperationException("菜单图标上传没有返回地址");
    }

    public Task<RolePermissions> GetRolePermissionsAsync(long id, CancellationToken token = default) =>
        GetAsync<RolePermissions>("/roles/" + id, token);

    public Task SaveRolePermissionsAsync(long id, RolePermissions permissions, CancellationToken token = default) =>
        SendAsync(HttpMethod.Put, "/roles/" + id, permissions, token);

    public Task DeleteCustomerAsync(long id, CancellationToken token = default) =>
        SendAsync(HttpMethod.Delete, "/customers/" + id, headers: [("X-File-Credential",
            DerivePermit("customers-cu", id.ToString(), true))], token: token);

    public void Dispose() => _http.Dispose();

    /// <summary>
    /// The body is read only on failure. The exception message falls back from the parsed body to
    /// ReasonPhrase and then to a fixed text.
    /// </summary>
    private async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken token = default)
    {
        if (response.IsSuccessStatusCode) return;
        var text = await response.Content.ReadAsStringAsync(token);
        throw new ClientApiException((int)response.StatusCode, HumanMessage(text) ?? response.ReasonPhrase ?? "请求失败");
    }

    /// <summary>
    /// Tries the keys in their listed order, and the first non-blank string value wins. A value
    /// that is an object is searched one level down for the lower-case error property. JSON that is
    /// not an object, or that has no match, gives null.
    /// </summary>
    private static string HumanMessage(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            foreach (var key in new[]
                     {
                         Prop.MessageUpper, Prop.MessageLower, Prop.ErrorUpper, Prop.ErrorLower,
                         Prop.Detail
                     })
            {
                if (!root.TryGetProperty(key, out var value)) continue;
                if (value.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(value.GetString()))
                    return value.GetString();
                if (value.ValueKind == JsonValueKind.Object && value.TryGetProperty(Prop.ErrorLower, out var nested)
                    && nested.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(nested.GetString()))
                    return nested.GetString();
            }
        }
        catch (JsonException)
        {
            // A body that is not JSON is returned trimmed. For example, a 300-character HTML error
            // page is cut to its first 240 characters. An empty body parses as invalid JSON,
            // leaves compact empty, and so falls through to null.
            var compact = text.Trim();
            if (compact.Length > 0)
                return compact.Length <= 240
                    ? compact
                    : compact[..240];
        }

        return null;
    }

    /// <summary>
    /// The custom accessors forward to the _securityFailed delegate field, which keeps the event
    /// internal while the field stays private.
    /// </summary>
    internal event Action<string> SecurityFailed
    {
        add => _securityFailed += value;
        remove => _securityFailed -= value;
    }

    /// <summary>
    /// The connection counts as verified only while _secureHandler is set and the last verification
    /// is under 140 seconds old in Stopwatch ticks. With a Frequency of 10,000,000, that window is
    /// 1,400,000,000 ticks.
    /// </summary>
    internal bool ConnectionVerified =>
        _secureHandler != null && Stopwatch.GetTimestamp() - _lastVerifiedTick < 140L * Stopwatch.Frequency;

    /// <summary>
    /// The upper bound of GetInt32 is exclusive, so results range from 30000 through 90000
    /// inclusive.
    /// </summary>
    internal static int NextHandshakeInterval => RandomNumberGenerator.GetInt32(30000, 90001);

    private void EnsureLeaseCurrent(RuntimeLease lease)
    {
        // Estimates the current server time in milliseconds as _cloudAt plus the time elapsed
        // since _cloudTick. For example, _cloudAt 1,000,000 with 2.5 seconds elapsed gives
        // 1,002,500.
        var now = _cloudAt + (long)((Stopwatch.GetTimestamp() - _cloudTick) * 1000.0 / Stopwatch.Frequency);
        // A lease is rejected once it has expired, or when its issue time lies more than 15000 ms
        // ahead of the estimated now.
        if (now >= lease.ExpiresAt || lease.IssuedAt > now + 15000L)
            throw new CryptographicException(Translations.RuntimeLeaseExpired);
    }

    /// <summary>
    /// Takes no cancellation token. The deserialized result can be null if the body is JSON null.
    /// </summary>
    public async Task<T> GetSystemWorkspaceAsync<T>(string path) where T : class
    {
        using var response = await _http.GetAsync(path);
        await EnsureWorkspaceSuccessAsync(response);
        return await response.Content.ReadFromJsonAsync<T>();
    }

    /// <summary>
    /// A 404 is reported with the ServiceEntryMissing message before any body parsing. Every other
    /// status goes through the general check.
    /// </summary>
    private Task EnsureWorkspaceSuccessAsync(HttpResponseMessage response) => response.StatusCode == HttpStatusCode.NotFound
        ? throw new ClientApiException((int)response.StatusCode, Translations.ServiceEntryMissing)
        : EnsureSuccessAsync(response, default);

    public Task SaveSystemWorkspaceAsync<T>(string path, T input) =>
        SendAsync(HttpMethod.Post, path, input);

    public Task DeleteSystemWorkspaceAsync(string path) => SendAsync(HttpMethod.Delete, path);

    /// <summary>
    /// Returns no response data. Failures surface only through SendAsync.
    /// </summary>
    public async Task UploadKnowledgeAsync(string file, string title, long? departmentId, string category)
    {
        using var content = new MultipartFormDataContent();
        // Department, category and title are added as form fields only when present. A
        // whitespace-only title or category is left out entirely.
        if (departmentId is not null) content.Add(new StringContent(departmentId.Value.ToString()), Prop.DepartmentId);

        if (!string.IsNullOrWhiteSpace(category)) content.Add(new StringContent(category), Prop.Category);

        if (!string.IsNullOrWhiteSpace(title)) content.Add(new StringContent(title), Prop.Title);

        content.Add(CreateFileContent(file), Prop.File, Path.GetFileName(file));
        await SendAsync(HttpMethod.Post, "/api/client/files/knowledge", content:content);
    }

    public Task<TicketHandlingSummary> GetTicketHandlingSummaryAsync(CancellationToken token = default) =>
        GetAsync<TicketHandlingSummary>("/api/client/summary/ticket-handling", token);

    public Task<TicketBoardResult> GetTicketBoardAsync(string mode, CancellationToken token = default) =>
        GetAsync<TicketBoardResult>("/api/client/tickets/board?mode=" + Uri.EscapeDataString(mode), token);

    public Task<AttendanceManagementResult> GetAttendanceManagementAsync(string month, long? department, long? user,
        string mode, string status, CancellationToken token = default)
    {
        // Uri.EscapeDataString throws on null, so month, mode and status must be non-null. Only
        // department and user are optional.
        var query = "?month=" + Uri.EscapeDataString(month) + "&mode=" + Uri.EscapeDataString(mode) + "&status=" + Uri.EscapeDataString(status);
        if (department is not null)
            query += "&department=" + department;
        if (user is not null)
            query += "&user=" + user;
        return GetAsync<AttendanceManagementResult>(query, token);
    }

    /// <summary>
    /// The anonymous object is serialized with the property names operation, paths and option.
    /// </summary>
    public Task<DocumentToolResult> RunDocumentToolAsync(string operation, string[] paths, string option, CancellationToken token) =>
        SendJsonAsync<DocumentToolResult>(HttpMethod.Post, "/api/client/document-tools", new { operation, paths, option }, token);

    /// <summary>
    /// Returns the raw bytes only after the success check, so an error body is never mistaken for
    /// file content.
    /// </summary>
    public async Task<byte[]> GetDocumentToolFileAsync(string path, CancellationToken token)
    {
        using var response = await _http.GetAsync("/api/client/document-tools/file?path=" + Uri.EscapeDataString(path), token);
        await EnsureSuccessAsync(response, token);
        return await response.Content.ReadAsByteArrayAsync(token);
    }

    public Task<FinanceReports.LedgerReport> GetFinanceLedgerAsync(int year, CancellationToken token = default) =>
        GetAsync<FinanceReports.LedgerReport>("?year=" + year, token);

    /// <summary>
    /// The fromOrders flag is passed through to GetAsync unchanged, as it is in the other inventory
    /// calls that accept it.
    /// </summary>
    public Task<InventoryManagement.InventoryCatalog> GetInventoryCatalogAsync(bool fromOrders = false) =>
        GetAsync<InventoryManagement.InventoryCatalog>("/metadata", default, fromOrders);

    public Task<List<InventoryManagement.InventorySubject>> GetInventorySubjectsAsync() =>
        GetAsync<List<InventoryManagement.InventorySubject>>("/subjects", default, false);

    public Task<List<InventoryManagement.InventoryChoice>> GetInventoryChoicesAsync(string kind, string keyword = null,
        long? categoryId = null, long? secondaryCategoryId = null, CancellationToken token = default, bool fromOrders = false)
    {
        // A null keyword is sent as an empty keyword. The two category filters are appended only
        // when they have values.
        var query = "/lookups?kind=" + Uri.EscapeDataString(kind) + "&keyword=" + Uri.EscapeDataString(keyword ?? "");
        if (categoryId is not null) query += "&categoryId=" + categoryId;
        if (secondaryCategoryId is not null) query += "&secondaryCategoryId=" + secondaryCategoryId;
        return GetAsync<List<InventoryManagement.InventoryChoice>>(query, token, fromOrders);
    }

    /// <summary>
    /// The bool is interpolated with its default text, so the path becomes "/products?service=True"
    /// or "/products?service=False".
    /// </summary>
    public Task<InventoryManagement.InventoryPage<InventoryManagement.InventoryProduct>> GetInventoryProductsAsync(
        bool service, InventoryManagement.InventoryQuery query) =>
        PostAsync<InventoryManagement.InventoryPage<InventoryManagement.InventoryProduct>>(
            $"/products?service={service}", query, false);

    public Task<InventoryManagement.InventoryPage<InventoryManagement.InventorySaleProduct>> GetOrderSaleProductsAsync(
        InventoryManagement.InventoryQuery query) =>
        PostAsync<InventoryManagement.InventoryPage<InventoryManagement.InventorySaleProduct>>(
            "/sale-products", query, true);

    public Task<InventoryManagement.InventoryPage<InventoryManagement.InventoryBalance>> GetInventoryBalancesAsync(
        InventoryManagement.InventoryQuery query) =>
        PostAsync<InventoryManagement.InventoryPage<InventoryManagement.InventoryBalance>>("/balances", query, false);

    public Task<InventoryManagement.InventoryPage<InventoryManagement.InventoryMovement>> GetInventoryMovementsAsync(
        InventoryManagement.InventoryQuery query) =>
        PostAsync<InventoryManagement.InventoryPage<InventoryManagement.InventoryMovement>>("/movements", query, false);

    public Task<List<InventoryManagement.InventorySource>> GetInventorySourcesAsync(
        string kind, string keyword, DateOnly? from = null, DateOnly? to = null)
    {
        var query = "/sources?kind=" + Uri.EscapeDataString(kind) + "&keyword=" + Uri.EscapeDataString(keyword ?? "");
        // Dates are formatted with the invariant culture as yyyy-MM-dd, so the query does not
        // depend on the machine's locale. Either bound may be omitted.
        if (from is not null) query += "&from=" + from.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        if (to is not null) query += "&to=" + to.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return GetAsync<List<InventoryManagement.InventorySource>>(query, default, false);
    }

    /// <summary>
    /// The source id goes into the path, while the kind is escaped into the query string.
    /// </summary>
    public Task<List<InventoryManagement.InventoryLine>> GetInventorySourceLinesAsync(string kind, long source) =>
        GetAsync<List<InventoryManagement.InventoryLine>>("/sources/" + source + "/lines?kind="
            + Uri.EscapeDataString(kind), default, false);

    public Task<InventoryManagement.InventoryCreated> CreateInventoryOperationAsync(
        InventoryManagement.InventoryOperationInput input, bool fromOrders = false) =>
        PostAsync<InventoryManagement.InventoryCreated>("/operations", input, fromOrders);

    public Task<CustomerLookupOption> QuickCreateInventoryCustomerAsync(string name, bool fromOrders = false) =>
        PostAsync<CustomerLookupOption>("/quick-customer",
            new InventoryManagement.InventoryQuickCustomerInput(name), fromOrders);

    /// <summary>
    /// Returns the long value that the server sends back in the response body.
    /// </summary>
    public Task<long> SaveInventoryProductAsync(InventoryManagement.InventoryProductInput input) =>
        PostAsync<long>("/products", input, false);

    public Task<bool> SaveInventoryLookupAsync(InventoryManagement.InventoryLookup input) =>
        PostAsync<bool>("/lookups", input, false);

    /// <summary>
    /// Uses DeleteAsync with no X-File-Credential header, unlike the user, role, menu and customer
    /// deletes.
    /// </summary>
    public Task DeleteInventoryLookupAsync(long id) =>
        DeleteAsync("/lookups/" + id);

    public Task DeleteInventoryProductAsync(long id) => DeleteAsync("/products/" + id);
}
