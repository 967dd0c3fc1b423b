/*
 * Wraps the desktop client's HTTP traffic with its server behind one class. A single cookie-aware
 * HttpClient carries default headers that LoginAsync replaces once sign-in succeeds. Sign-in runs
 * in a fixed order: handshake, password verification, cloud query, SQL login, then a second
 * encrypted login whose envelope `_secureHandler` opens. Most data calls go through GetSqlAsync,
 * SqlDesktopReadAsync or SqlDesktopCommandAsync and turn a non-zero response code into
 * InvalidOperationException. File uploads first fetch a signed form from the server, then post it
 * to the returned host through a static cookie-less client, with an optional fallback endpoint.
 */
using System.Drawing;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Forms;
using IntegratedManagement.Shared;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    private const string InventoryPath = "/api/desktop/inventory";
    private const string OrderSalePath = "/api/desktop/order-sales";
    /// <summary>
    /// Shared with the handler built in the constructor, so cookies set by any response are sent
    /// again on later calls through `_http`.
    /// </summary>
    private readonly CookieContainer _cookies = new();
    /// <summary>
    /// Web defaults map camelCase JSON names, and case-insensitive matching also binds properties
    /// whose casing differs.
    /// </summary>
    private readonly JsonSerializerOptions _json = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Filled by RegisterMenus from GetMenusAsync results; keys match without regard to case.
    /// </summary>
    private readonly Dictionary<string, ClientMenu> _moduleMenus = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Created once per instance. DisconnectAccessAsync sends it in its body, and after login it
    /// replaces the per-construction Guid sent under the same header.
    /// </summary>
    private readonly string _clientInstance = Guid.NewGuid().ToString(baa.dvb.Gd());
    /// <summary>
    /// Not readonly, so the client can be replaced after construction.
    /// </summary>
    private HttpClient _http;
    /// <summary>
    /// Static, so every instance shares it. It sends no cookies, so `_cookies` never reaches upload
    /// hosts, and it does not follow redirects, so a 3xx reply fails the IsSuccessStatusCode checks
    /// in the upload methods.
    /// </summary>
    private static readonly HttpClient CustomerExternalImageClient = new(new HttpClientHandler
    {
        UseCookies = false,
        AllowAutoRedirect = false
    })
    {
        Timeout = TimeSpan.FromSeconds(12)
    };
    /// <summary>
    /// Opens the encrypted login envelope and takes the replay header values in LoginAsync; it is
    /// used only after HandshakeAsync has run.
    /// </summary>
    private SecureClientHandler _secureHandler;
    /// <summary>
    /// Holds the server timestamp from the login envelope. `_cloudTick` and `_lastVerifiedTick`
    /// hold the Stopwatch reading taken at the same moment; that reading is monotonic and
    /// unaffected by changes to the wall clock.
    /// </summary>
    private long _cloudAt;
    private long _cloudTick;
    private long _lastVerifiedTick;
    private Action<string> _log;
    public ClientApi(string serverUrl)
    {
        ServerUrl = serverUrl.TrimEnd('/');
        // With redirects off, a 3xx reply is returned to the caller instead of being followed.
        var handler = new HttpClientHandler { CookieContainer = _cookies, UseCookies = true, AllowAutoRedirect = false };
        _http = new HttpClient(handler) { BaseAddress = new Uri(ServerUrl), Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.Add(baa.dvb.gH(), baa.dvb.gh());
        // Sends a fresh Guid for this instance until login; LoginAsync removes this header and
        // sends `_clientInstance` instead.
        _http.DefaultRequestHeaders.Add(baa.dvb.gI(), Guid.NewGuid().ToString(baa.dvb.Gd()));
    }

    public string ServerUrl { get; private set; }

    public async Task HeartbeatAsync(CancellationToken token = default)
    {
        // Posts with no body; any non-2xx status throws HttpRequestException from
        // EnsureSuccessStatusCode.
        var response = await _http.PostAsync(baa.dvb.gi(), null, token);
        response.EnsureSuccessStatusCode();
    }

    public async Task DisconnectAccessAsync(CancellationToken token = default)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, "/api/desktop/access/disconnect")
        {
            Content = JsonContent.Create(new { clientInstanceId = _clientInstance })
        };
        using var response = await _http.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// The employee value is escaped, for example "a b&amp;c" becomes "a%20b%26c". Dates are
    /// written as yyyy-MM-dd, so any time part is dropped. A null JSON body yields an empty
    /// response object.
    /// </summary>
    public async Task<AccessRecordsResponse> GetAccessRecordsAsync(string employee, DateTime from, DateTime to, int page, CancellationToken token = default)
    {
        var query = $"employee={Uri.EscapeDataString(employee)}&from={from:yyyy-MM-dd}&to={to:yyyy-MM-dd}&page={page}";
        return await _http.GetFromJsonAsync<AccessRecordsResponse>($"/api/desktop/access/records?{query}", _json, token) ?? new AccessRecordsResponse();
    }

    public async Task<SoftwareBranding> GetBrandingAsync(CancellationToken token = default)
    {
        // Any failure, including network errors and cancellation, yields a branding object with
        // all three values null, so callers get no exception from this method.
        try
        {
            return await _http.GetFromJsonAsync<SoftwareBranding>("/api/public/branding", _json, token) ?? new SoftwareBranding(null, null, null);
        }
        catch
        {
            return new SoftwareBranding(null, null, null);
        }
    }

    public async Task<SoftwareUpdateList> GetSoftwareUpdatesAsync(CancellationToken token = default)
        => await _http.GetFromJsonAsync<SoftwareUpdateList>("/api/public/software-updates", _json, token) ?? new(null, null);

    public async Task<(string Path, string Target)> DownloadClientUpdateAsync(string currentVersion, CancellationToken token = default)
    {
        const string helper = "IntegratedManagement-Update.exe";
        // Looks for running copies of the helper by process name. For each one whose main module
        // path can be read, it waits up to 5 s for the process to exit; if it is still running,
        // the process is killed and gets another 5 s. Any stops at the first process it kills, and
        // the result is discarded.
        _ = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(helper))
            .Any(process =>
            {
                using (process)
                {
                    try
                    {
                        // Reading MainModule can throw, for example when access is denied; the
                        // catch below turns that into a skip.
                        if (string.IsNullOrWhiteSpace(process.MainModule?.FileName))
                            return false;
                        if (process.WaitForExit(5000)) return false;
                        process.Kill();
                        _ = process.WaitForExit(5000);
                        return true;
                    }
                    catch
                    {
                        return false;
                    }
                }
            });

        var updates = await GetSoftwareUpdatesAsync(token);
        // Both lookups take the newest Client entry for Windows by ReleaseDate: the x64 entry is
        // the full client package and the x86 entry is the one handled as the launcher.
        var winX64 = updates.List.Where(x => x.SoftwareCode == "Client" && x.Platform == "Windows" && x.Architecture == "x64").OrderByDescending(x => x.ReleaseDate).FirstOrDefault();
        var launcher = updates.List.Where(x => x.SoftwareCode == "Client" && x.Platform == "Windows" && x.Architecture == "x86").OrderByDescending(x => x.ReleaseDate).FirstOrDefault();
        // Example: with current version "2.0.1" and an x64 entry of "2.1.0", kind is "Client". If
        // the x64 entry is also "2.0.1", the x86 entry decides: "1.7.60" compares above "1.7.59",
        // so kind is "Launcher". If neither test passes, the throw below runs.
        var kind = winX64 != null && (string.IsNullOrWhiteSpace(currentVersion) || CompareVersions(winX64.VersionNo, currentVersion) > 0)
            ? "Client"
            : launcher != null && (string.IsNullOrWhiteSpace(launcher.VersionNo) || CompareVersions(launcher.VersionNo, "1.7.59") > 0) ? "Launcher" : null;
        if (kind == null) throw new InvalidOperationException(baa.dvb.gj());
        var release = kind == "Client" ? winX64! : launcher!;
        // Downloaded through `_http`, so a relative DownloadUrl resolves against BaseAddress and
        // carries the session headers and cookies.
        var bytes = await _http.GetByteArrayAsync(release.DownloadUrl, token);
        // The local file name is the last path segment of DownloadUrl, resolved against
        // `baa.z.Url`.
        var expectedFile = Path.GetFileName(new Uri(baa.z.Url, release.DownloadUrl).LocalPath);
        // The timestamp plus a 32-digit Guid in "N" format gives each download its own folder.
        var tempDir = Path.Combine(Path.GetTempPath(), $"IMClientUpdate_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}");
        _ = Directory.CreateDirectory(tempDir);
        var file = Path.Combine(tempDir, expectedFile);
        await File.WriteAllBytesAsync(file, bytes, token);
        if (kind == "Launcher")
        {
            var extractDir = Path.Combine(tempDir, baa.dvb.gk());
            // The launcher package is a zip archive; the helper executable may sit at any depth
            // inside it.
            ZipFile.ExtractToDirectory(file, extractDir);
            var extractedHelper = Directory.GetFiles(extractDir, helper, SearchOption.AllDirectories).FirstOrDefault();
            if (extractedHelper is null) throw new InvalidOperationException(baa.dvb.gl());
            var installDir = Path.GetDirectoryName(Application.ExecutablePath)!;
            var destinationHelper = Path.Combine(installDir, helper);
            // An existing helper is renamed with a timestamp suffix before the new one takes its
            // place. Both moves overwrite, so repeated runs do not fail on an existing name.
            if (File.Exists(destinationHelper)) File.Move(destinationHelper, $"{destinationHelper}.{baa.dvb.gJ()}.{DateTime.Now:yyyyMMddHHmmss}", true);
            File.Move(extractedHelper, destinationHelper, true);
            file = destinationHelper;
        }
        else
        {
            // Reads the running executable without the cancellation token. A copy of it is kept in
            // the temp folder only when its bytes differ from the download.
            var installedBytes = await File.ReadAllBytesAsync(Application.ExecutablePath);
            if (!installedBytes.SequenceEqual(bytes))
                await File.WriteAllBytesAsync(Path.Combine(tempDir, baa.dvb.gK()), installedBytes, token);
        }
        // Each entry's download path is built by joining `baa.z.Url` and DownloadUrl as plain
        // strings, not by resolving a Uri.
        var items = updates.List.Where(x => x.SoftwareCode == kind).Select(x => new { x.Platform, x.Architecture, x.VersionNo, x.VersionCode, x.ReleaseNotes, downloadPath = baa.z.Url + x.DownloadUrl, x.FileName, x.FileSize }).ToArray();
        // Written as indented JSON next to the package. For a client update, its path is the third
        // argument passed to the helper.
        var metadata = System.Text.Json.JsonSerializer.Serialize(new
        {
            software = kind == "Client" ? baa.dvb.gl() : baa.dvb.gm(),
            currentExe = Application.ExecutablePath,
            packagePath = file,
            version = kind == "Client" ? winX64!.VersionNo : launcher!.VersionNo,
            items
        }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        var metadataPath = Path.Combine(tempDir, baa.dvb.gL());
        await File.WriteAllTextAsync(metadataPath, metadata, token);
        string target;
        // For a launcher update nothing is started, and the target is the helper file name. For a
        // client update the helper is started by shell execute with /CLIENT and three quoted
        // paths, and the target is the running executable.
        if (kind == "Launcher")
        {
            target = helper;
        }
        else
        {
            var startInfo = new ProcessStartInfo(helper, $"/CLIENT \"{file}\" \"{Application.ExecutablePath}\" \"{metadataPath}\"")
            {
                WorkingDirectory = Path.GetDirectoryName(helper)!,
                UseShellExecute = true
            };
            _ = Process.Start(startInfo);
            target = Application.ExecutablePath;
        }
        return (file, target);
    }

    public async Task RequestServerUpdateAsync(CancellationToken token = default)
    {
        // On failure, the response body text becomes the exception message; a blank body uses the
        // fallback text.
        using var response = await _http.PostAsync(baa.dvb.gk(), null, token);
        if (response.IsSuccessStatusCode) return;
        var message = await response.Content.ReadAsStringAsync(token);
        throw new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? baa.dvb.gl() : message);
    }

    public static string GetCurrentClientVersion()
        => typeof(ClientApi).Assembly.GetName().Version?.ToString(3) ?? baa.dvb.gi();

    /// <summary>
    /// Parses both values as Version when it can: "2.10.0" against "2.9.0" gives 1. When either
    /// value fails to parse, such as "v2", it falls back to an ordinal, case-insensitive string
    /// compare, where null sorts before any string.
    /// </summary>
    private static int CompareVersions(string left, string right)
        => Version.TryParse(left?.Trim(), out var a) && Version.TryParse(right?.Trim(), out var b)
            ? a.CompareTo(b)
            : string.Compare(left, right, StringComparison.OrdinalIgnoreCase);

    public async Task<ClientSession> LoginAsync(string username, string password, bool remember, CancellationToken token = default)
    {
        // The lease handshake comes first: no credential leaves the client before the licence check passes.
        await HandshakeAsync(token);
        // The first credential post returns the tokens and device data that the cloud query and
        // the SQL login below depend on.
        var request = new LoginRequest { Username = username, Password = password, RememberMe = remember };
        var userResponse = await _http.PostAsJsonAsync("/api/desktop/login", request, _json, token);
        if (!userResponse.IsSuccessStatusCode)
            throw new InvalidOperationException(await GetFailureMessage(userResponse, baa.dvb.gk()));
        var verify = (await userResponse.Content.ReadFromJsonAsync<Result<PasswordVerifyResponse>>(_json, token))?.Data
                     ?? throw new InvalidOperationException(baa.dvb.gm());

        // The cloud query must succeed both at the HTTP level and in its Result.Success flag; its
        // message is used when present.
        var cloudQuery = await _http.PostAsJsonAsync("/api/cloud/query", new { verify.ApiAccount, verify.PasswordKey, verify.VerifyCode, username }, _json, token);
        var cloudResult = await cloudQuery.Content.ReadFromJsonAsync<Result<CloudQueryResponse>>(_json, token);
        if (!cloudQuery.IsSuccessStatusCode || cloudResult?.Success != true) throw new InvalidOperationException(cloudResult?.Message ?? baa.dvb.gn());
        var cloudData = cloudResult!.Data;

        var organizationName = cloudData?.OrganizationName ?? baa.dvb.go();
        var adapter = new SqlAdapterConnection(cloudData);
        // The SQL login is sent with the core and device tokens from the verification step; its
        // payload supplies the user, the organization ID and the configuration.
        var sql = await SqlTransport.PostAsync<object, SqlDesktopLoginResult>(
            serverUrl: _http.BaseAddress!.ToString().TrimEnd('/'),
            adapter: adapter,
            operation: "desktop_auth.login",
            request: new { username, organizationName },
            json: _json,
            coreToken: verify.Token,
            deviceToken: verify.DeviceToken,
            deviceInfo: verify.DeviceInfo,
            devicePlatform: verify.DevicePlatform,
            token: token);
        var sqlPayload = sql.Payload ?? throw new InvalidOperationException(baa.dvb.gm());
        var userInfo = sqlPayload.User ?? throw new InvalidOperationException(baa.dvb.gm());
        // The route token key comes from the decoded configuration first and falls back to the
        // verification agent setting. The adapter and route below likewise prefer the SQL payload
        // over the verification values.
        var clientConfiguration = ClientConfigurationCodec.Decode(sqlPayload.Configuration, null, null);
        var organizationRoute = SqlRouteTokenCodec.Encode(new SqlRouteTarget(sqlPayload.OrganizationID, sqlPayload.Adapter ?? verify.Adapter, sqlPayload.Route ?? verify.SqlRoute), clientConfiguration.SqlRouteTokenKey ?? verify.AgentSetting?.SqlRouteTokenKey);
        // The handshake built the secure handler and client; the session headers replace its own.
        _http.DefaultRequestHeaders.Remove(baa.dvb.gH());
        _http.DefaultRequestHeaders.Remove(baa.dvb.gI());
        // The header value is `baa.dvb.gh()`, then `baa.dvb.gL()`, then the verified token, joined
        // with no separator.
        _http.DefaultRequestHeaders.Add(baa.dvb.gH(), baa.dvb.gh() + baa.dvb.gL() + verify.Token);
        _http.DefaultRequestHeaders.Add(baa.dvb.gI(), _clientInstance);
        _http.DefaultRequestHeaders.Add(baa.dvb.gM(), SqlAdapterConnection.Encode(sqlPayload.OrganizationID, organizationRoute));
        HttpResponseMessage response;
        SecureEnvelope envelope;
        LoginTokenResponse body;
        // Network, JSON and decryption errors are wrapped by SqlTransport.UnavailableRoute with
        // the organization name. InvalidOperationExceptions thrown inside pass through unchanged.
        try
        {
            response = await _http.PostAsJsonAsync(baa.dvb.gl(), new { username, password, rememberMe = remember }, _json, token);
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException(await GetFailureMessage(response, baa.dvb.gn()));
            envelope = await response.Content.ReadFromJsonAsync<SecureEnvelope>(_json, token) ?? throw new InvalidOperationException(baa.dvb.gp());
            body = _secureHandler.Decrypt<LoginTokenResponse>(envelope);
        }
        catch (Exception ex) when (!(ex is InvalidOperationException))
        {
            throw SqlTransport.UnavailableRoute(ex, adapter.OrganizationName);
        }
        // Header values are copied into an array, or null is passed when the header is absent.
        _secureHandler.LoadReplay(response.Headers.TryGetValues(baa.dvb.gO(), out var protectedHeaders) ? protectedHeaders.ToArray() : null);
        _cloudAt = envelope.Timestamp; _cloudTick = Stopwatch.GetTimestamp(); _lastVerifiedTick = _cloudTick;
        // CreateSession throws on a non-zero code, so RememberSignIn runs only once a valid
        // session exists.
        var session = CreateSession(body);
        RememberSignIn(username, password, body.Data.Token);
        return session;
    }

    /// <summary>The session of the login token's answer, once its envelope is open: the user with the role the server gives.</summary>
    internal ClientSession CreateSession(LoginTokenResponse body)
    {
        // Computed before the code check below. The avatar counts as a default one when it starts
        // with the marker, the code, the `baa.dvb.gk()` text and the nonce (ignoring case); a
        // default avatar is stored in the user as null.
        var defaultAvatar = body.Data?.Avatar?.StartsWith(baa.dvb.gq() + body.Code + baa.dvb.gk() + body.Nonce, StringComparison.OrdinalIgnoreCase) == true;
        var avatar = NormalizeAbsoluteUrl(body.Data?.Avatar);
        if (body.Code != 0 || body.Data is null) throw new InvalidOperationException(body.Message);
        // A null Effective or Cores list becomes an empty list.
        return new ClientSession(true, body.Data.Token, new ClientUser(body.Data.UserId, body.Data.Username, body.Data.Realname, null, null, null, defaultAvatar ? null : avatar, body.Data.RoleId), body.Data.Effective ?? [], body.Data.Cores ?? []);
    }

    public async Task<IReadOnlyList<ClientMenu>> GetMenusAsync(CancellationToken token = default)
    {
        var response = await GetSqlAsync<MenuResult>("desktop.menus", new { }, token);
        if (response.ResponseCode != 0) throw new InvalidOperationException(response.Message ?? baa.dvb.gr());
        // Null names get a fallback text and paths are normalized. Items whose normalized path is
        // blank are dropped, so of three menus with one empty path, two are registered and
        // returned.
        var menus = (response.Payload?.List ?? [])
            .Select(x => x with { Name = x.Name ?? baa.dvb.gs(), Path = Normalize(x.Path) })
            .Where(x => !string.IsNullOrWhiteSpace(x.Path))
            .ToArray();
        RegisterMenus(menus);
        return menus;
    }

    public async Task<DashboardOverview> GetDashboardAsync(string periodType, string period, CancellationToken token = default)
    {
        var response = await GetSqlAsync<DashboardOverview>("dashboard.overview", new { periodType, period }, token);
        if (response.ResponseCode != 0 || response.Payload is null) throw new InvalidOperationException(response.Message ?? baa.dvb.gu());
        return response.Payload;
    }

    public async Task<DashboardNotifications> GetDashboardNotificationsAsync(CancellationToken token = default)
    {
        var response = await GetSqlAsync<DashboardNotifications>("notifications.dashboardList", new { }, token);
        if (response.ResponseCode != 0 || response.Payload is null) throw new InvalidOperationException(response.Message ?? baa.dvb.gv());
        var todos = response.Payload.Todos ?? [];
        for (var i = 0; i < todos.Count; i++)
            todos[i] = todos[i] with { Route = long.TryParse(todos[i].Id, out var id) ? await ResolveDashboardNoticeRouteAsync(id, token) ?? todos[i].Route : todos[i].Route };
        return response.Payload;
    }

    public async Task<Image> GetUserAvatarAsync(string avatar, CancellationToken token = default)
    {
        if (string.IsNullOrWhiteSpace(avatar)) throw new InvalidOperationException(baa.dvb.gw());
        var value = avatar.Trim();
        // Only absolute URLs whose host contains the `baa.dvb.gx()` text, or equals `baa.z.Host`,
        // are rewritten; any other value is used as given after trimming.
        if (Uri.TryCreate(value, UriKind.Absolute, out var uri)
            && (uri.Host.Contains(baa.dvb.gx(), StringComparison.OrdinalIgnoreCase)
                || baa.z.Host.Equals(uri.Host, StringComparison.OrdinalIgnoreCase)))
        {
            var marker = baa.dvb.gq();
            // Takes the last path segment up to its first dot.
            var encodedToken = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).LastOrDefault()?.Split('.').FirstOrDefault();
            var parts = uri.AbsolutePath.Split([marker], StringSplitOptions.RemoveEmptyEntries);
            // A local path is tried only when that segment is longer than 8 characters and
            // splitting the path on the marker gives exactly two parts, the first of them numeric.
            // TryAvatarPath then gets the segment without its first 7 characters, so "abcdefg1234"
            // passes "1234".
            var local = encodedToken is { Length: > 8 } && parts.Length == 2
                && int.TryParse(parts[0].TrimStart('/'), out _)
                ? ResponseEncryption.TryAvatarPath(encodedToken.AsSpan(7, encodedToken.Length - 7), out var path)
                    ? path
                    : null
                : null;
            // Without a local path, http and https URLs keep only path and query, while other
            // schemes keep the whole URI text. Leading slashes are trimmed before the value is
            // appended to the uploads path.
            value = (local ?? (string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) || string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                ? uri.PathAndQuery
                : uri.ToString())).TrimStart('/');
        }
        var response = await _http.GetAsync("/uploads/avatars/" + value, token);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(await GetFailureMessage(response, baa.dvb.gy()));
        var bytes = await response.Content.ReadAsByteArrayAsync(token);
        // Image.FromStream needs its stream for the life of the image; the clone is a copy that no
        // longer depends on that stream.
        return (Image)Image.FromStream(new MemoryStream(bytes)).Clone();
    }

    public async Task<AttendanceRuleInfo> GetAttendanceRuleAsync(CancellationToken token = default)
    {
        // The nullable casts make both coordinates serialize as null, not as zero.
        var response = await GetSqlAsync<DesktopAttendanceRuleData>("attendance.current", new { latitude = (double?)null, longitude = (double?)null }, token);
        if (response.ResponseCode != 0 || response.Payload?.Rule is null) throw new InvalidOperationException(response.Message ?? baa.dvb.gz());
        return response.Payload.Rule;
    }

    public async Task<IReadOnlyList<AttendanceRecord>> GetTodayAttendanceAsync(CancellationToken token = default)
    {
        // Returns just the first page of up to 12 records.
        var page = await GetAttendancePageAsync(1, 12, token);
        return page.List;
    }

    public async Task<AttendancePageResult> GetAttendancePageAsync(int page, int limit, CancellationToken token = default)
    {
        // Page is raised to at least 1 and limit is clamped to 1–50, so page 0 with limit 80
        // becomes page 1 with limit 50. The result echoes these clamped values.
        var response = await GetSqlAsync<DesktopAttendanceListData>("attendance.list", new { page = Math.Max(1, page), limit = Math.Clamp(limit, 1, 50) }, token);
        if (response.ResponseCode != 0) throw new InvalidOperationException(response.Message ?? baa.dvb.ga());
        return new AttendancePageResult(response.Payload?.List ?? [], response.Payload?.TotalCount ?? 0, Math.Max(1, page), Math.Clamp(limit, 1, 50));
    }

    public async Task<AttendanceRecord> CheckAttendanceAsync(AttendanceCheckInput input, CancellationToken token = default)
    {
        var response = await SqlDesktopCommandAsync<AttendanceRecord>(
            "attendance.check",
            new { type = input.CheckType, punchMode = input.PunchMode, latitude = input.Latitude, longitude = input.Longitude, address = input.Address, remark = input.Remark },
            token);
        if (response.ResponseCode != 0 || response.Payload is null) throw new InvalidOperationException(response.Message ?? baa.dvb.gi());
        return response.Payload;
    }

    public async Task<string> ResolveDashboardNoticeRouteAsync(long noticeId, CancellationToken token = default)
    {
        try
        {
            var response = await SqlDesktopReadAsync<NavigationResult>("notice.navigation", new { id = noticeId }, token);
            // A failed code or an empty payload means there is no route.
            if (response.ResponseCode != 0 || response.Payload is not { Length: > 0 } route) return null;
            var record = new NavigationRecord(route.Module, route.Action, route.Target ?? "", route.Params ?? "");
            // NoticePresentationService is tried first; DashboardNoticeNavigation is used only
            // when it returns null.
            var destination = NoticePresentationService.ToDestination(record) ?? DashboardNoticeNavigation.ToDestination(record);
            return destination is null ? null : Normalize(destination.Route);
        }
        catch
        {
            return null;
        }
    }

    public async Task MarkDashboardItemReadAsync(string type, string id, string route = null, CancellationToken token = default)
    {
        // Type and target are trimmed and type is lowercased; a null value uses the fallback text.
        var response = await SqlDesktopCommandAsync<DesktopReadResult>("notification.complete", new { type = (type ?? baa.dvb.gl()).Trim().ToLowerInvariant(), target = (id ?? baa.dvb.gl()).Trim(), navigated = false }, token);
        if (response.ResponseCode != 0) throw new InvalidOperationException(response.Message ?? baa.dvb.gm());
        // A destination is queued only when the server reports the item completed and returns a
        // non-blank route.
        if (response.Payload.Completed && !string.IsNullOrWhiteSpace(response.Payload.Route))
            DashboardDestinationRegistry.Queue(new DashboardDestination(response.Payload.Route, response.Payload.Code, response.Payload.Name));
    }

    internal async Task<Dictionary<string,string>> GetUploadPolicyAsync(string kind,long id)
    {
        var response=await GetSqlAsync<DesktopUploadPolicyResult>("upload.policy",new{kind,id});
        if(response.ResponseCode!=0)throw new InvalidOperationException(response.Message??baa.dvb.gr());
        // A payload yields five entries keyed by the `baa.dvb` texts; a null payload yields an
        // empty dictionary.
        return response.Payload is {} p?new(){[baa.dvb.gu()]=p.Path,[baa.dvb.gv()]=p.Key,[baa.dvb.gw()]=p.Policy,[baa.dvb.gx()]=p.Signature,[baa.dvb.gy()]=p.Host}:[];
    }

    /// <summary>
    /// Unwraps the envelope's payload, or throws through GetPayloadOrThrow.
    /// </summary>
    private async Task<T> SendDesktopPayloadAsync<T>(string path,object input) where T:class=>(await SqlDesktopEnvelopeAsync<T>(path,input))!.GetPayloadOrThrow();

    internal Task<AiBillingAccount> GetAiBillingAccountAsync(int page)
        => GetSystemWorkspaceAsync<AiBillingAccount>($"{baa.dvb.gF()}{page}");

    internal Task<AiRechargeState> GetAiRechargeStateAsync(string orderNo)
        => GetSystemWorkspaceAsync<AiRechargeState>(baa.dvb.gf() + orderNo);

    internal Task<AiRechargeOrder> CreateAiRechargeOrderAsync(int amount)
        => SendDesktopPayloadAsync<AiRechargeOrder>(baa.dvb.gG(),new{amount});

    internal Task<Dictionary<string,string>> GetAiRechargeSettingsAsync(bool refresh)=>SendDesktopPayloadAsync<Dictionary<string,string>>(baa.dvb.gg(),new{refresh});

    public async Task<List<CaseCategory>> GetCaseCategoriesAsync(CancellationToken token=default)=>(await GetSqlAsync<CaseCategoryListResult>("international.categories",null,token))!.GetPayloadOrThrow().List??[];
    /// <summary>
    /// A null id sends the whole input as a create command. Otherwise it sends the id plus four
    /// fields as an update command; the operation prefix differs between the two cases.
    /// </summary>
    public Task SaveCaseCategoryAsync(long? id,CaseCategoryInput input,CancellationToken token=default)=>SqlDesktopCommandAsync<object>(id is null?$"{baa.dvb.gh()}.create":$"{baa.dvb.gI()}.update",id is null?input:new{id,input.Name,input.Description,input.Sort,input.Status},token);
    public Task DeleteCaseCategoryAsync(long id,CancellationToken token=default)=>SqlDesktopCommandAsync<object>($"{baa.dvb.gh()}.delete",new{id},token);
    public async Task<List<CaseExample>> GetCaseExamplesAsync(long? categoryId=null,CancellationToken token=default)=>(await GetSqlAsync<CaseExampleListResult>("international.list",new{categoryId},token))!.GetPayloadOrThrow().List??[];
    public async Task UploadCaseExampleAsync(long categoryId,string title,string description,string path,CancellationToken token=default)
    {
        // Step one asks the server for a signed upload form; a non-zero code stops before any file
        // is opened.
        using var response=await _http.PostAsJsonAsync(baa.dvb.gi(),new{categoryId,title,description},_json,token);
        if(!response.IsSuccessStatusCode)throw new InvalidOperationException(await GetFailureMessage(response,baa.dvb.gj()));var result=await response.Content.ReadFromJsonAsync<UploadTokenResponse>(_json,token);
        if(result?.Code!=0)throw new InvalidOperationException(result?.Message??baa.dvb.gk());
        using var form=new MultipartFormDataContent{{new StringContent(result.Data.Key),baa.dvb.gl()},{new StringContent(result.Data.Policy),baa.dvb.gu()},{new StringContent(result.Data.Signature),baa.dvb.gv()},{new StringContent(result.Data.Access),baa.dvb.gw()},{new StreamContent(File.OpenRead(path)),baa.dvb.gm(),Path.GetFileName(path)}};
        using var upload=new HttpRequestMessage(HttpMethod.Post,result.Data.Host){Content=form};
        // This 502 placeholder stands in when the send throws and Fallback is set, so the fallback
        // post below still runs. When Fallback is false, the exception propagates.
        var uploaded=new HttpResponseMessage(System.Net.HttpStatusCode.BadGateway);
        try{uploaded=await CustomerExternalImageClient.SendAsync(upload,token);}
        catch(HttpRequestException)when(result.Data.Fallback){}
        // The fallback posts the same multipart form to FallbackEndpoint, and only after the
        // primary host failed.
        if(!uploaded.IsSuccessStatusCode&&result.Data.Fallback){using var fallback=new HttpRequestMessage(HttpMethod.Post,result.Data.FallbackEndpoint){Content=form};uploaded=await CustomerExternalImageClient.SendAsync(fallback,token);}
        if(!uploaded.IsSuccessStatusCode)throw new InvalidOperationException(await GetFailureMessage(uploaded,baa.dvb.gN()));
    }
    public Task DeleteCaseExampleAsync(long id,CancellationToken token=default)=>SqlDesktopCommandAsync<object>($"{baa.dvb.gF()}.delete",new{id},token);
    public async Task<CaseTaskPage> GetCaseTasksAsync(string keyword,long? categoryId,int page,CancellationToken token=default)=>(await GetSqlAsync<CaseTaskPage>("international.taskList",new{keyword,categoryId,page},token))!.GetPayloadOrThrow();
    public async Task<CaseTask> GetCaseTaskAsync(long id,CancellationToken token=default)=>(await GetSqlAsync<CaseTask>("international.taskDetail",new{id},token))!.GetPayloadOrThrow();
    public async Task<CaseTask> SaveCaseTaskAsync(long? id,CaseTaskInput input,CancellationToken token=default)=>(await SqlDesktopCommandAsync<CaseTask>(id is null?$"{baa.dvb.gh()}.task.create":$"{baa.dvb.gI()}.task.update",id is null?input:new{id,input.CategoryId,input.Title,input.CompanyName,input.CompanyAddress,input.TrademarkName,input.TrademarkRegistrationNo,input.DirectionAnalysis,input.GeneratedContent,input.ReportContent,input.SelectedNetworkResults},token))!.GetPayloadOrThrow();
    public async Task<CaseTask> UploadCaseMaterialAsync(long id,string group,string path,CancellationToken token=default)
    {
        // Same two-step flow as UploadCaseExampleAsync: a signed form from the server, then a
        // direct post with an optional fallback. On success it returns the task from the first
        // response.
        using var response=await _http.PostAsJsonAsync(baa.dvb.gx(),new{id,group,name=Path.GetFileName(path)},_json,token);
        if(!response.IsSuccessStatusCode)throw new InvalidOperationException(await GetFailureMessage(response,baa.dvb.gO()));var result=(await response.Content.ReadFromJsonAsync<Result<CaseTask>>(_json,token))?.GetPageOrThrow()??throw new InvalidOperationException(baa.dvb.gP());
        using var form=new MultipartFormDataContent{{new StringContent(result.Key),"key"},{new StringContent(result.Policy),"policy"},{new StringContent(result.Signature),"signature"},{new StringContent(result.Access),"x-oss-access"},{new StreamContent(File.OpenRead(path)),"file",Path.GetFileName(path)}};
        using var upload=new HttpRequestMessage(HttpMethod.Post,result.Host){Content=form};
        var uploaded=new HttpResponseMessage(System.Net.HttpStatusCode.BadGateway);
        try{uploaded=await CustomerExternalImageClient.SendAsync(upload,token);}
        catch(HttpRequestException)when(result.Fallback){}
        if(!uploaded.IsSuccessStatusCode&&result.Fallback){using var fallback=new HttpRequestMessage(HttpMethod.Post,result.FallbackEndpoint){Content=form};uploaded=await CustomerExternalImageClient.SendAsync(fallback,token);}
        if(!uploaded.IsSuccessStatusCode)throw new InvalidOperationException(await GetFailureMessage(uploaded,baa.dvb.gQ()));return result.Data;
    }
    public Task<CaseTask> SearchCaseNetworkAsync(long id,CancellationToken token=default)=>CaseTaskActionAsync(id,"search",new{},token);
    public Task<CaseTask> GenerateCaseAsync(long id,CancellationToken token=default)=>CaseTaskActionAsync(id,"generate",new{},token);
    public Task<CaseTask> FinalizeCaseAsync(long id,string notes,CancellationToken token=default)=>CaseTaskActionAsync(id,"finalize",new{notes},token);
    /// <summary>
    /// The "search" action sends only the id; the other actions send the id together with the body
    /// object nested inside.
    /// </summary>
    private async Task<CaseTask> CaseTaskActionAsync(long id,string action,object body,CancellationToken token)=>(await SqlDesktopCommandAsync<CaseTask>($"{baa.dvb.gI()}.task.{action}",action=="search"?new{id}:new{id,body},token))!.GetPayloadOrThrow();

    public async Task<IReadOnlyList<DashboardAnnouncement>> GetAnnouncementsAsync(CancellationToken token = default)
    {
        // Announcements, schedules and the calendar each read one part of the same
        // "notice.workbenchData" result, and every call makes its own request.
        var response = await GetSqlAsync<DesktopWorkbenchModuleResult>("notice.workbenchData", new { }, token);
        if (response.ResponseCode != 0 || response.Payload is null) throw new InvalidOperationException(response.Message ?? baa.dvb.hr());
        return response.Payload.Announcements ?? [];
    }

    public async Task CreateAnnouncementAsync(DashboardAnnouncementInput input, CancellationToken token = default)
    {
        var response = await SqlDesktopCommandAsync<DesktopIdPayload>("notice.createAnnouncement", NoticeCommandPayload.FromInput(input), token);
        if (response.ResponseCode != 0) throw new InvalidOperationException(response.Message ?? baa.dvb.hm(""));
    }

    public async Task UpdateAnnouncementAsync(long id, DashboardAnnouncementInput input, CancellationToken token = default)
    {
        // The payload is built from the input and then copied with its Id set.
        var response = await SqlDesktopCommandAsync<DesktopIdPayload>("notice.updateAnnouncement", NoticeCommandPayload.FromInput(input) with { Id = id }, token);
        if (response.ResponseCode != 0) throw new InvalidOperationException(response.Message ?? baa.dvb.hm(""));
    }

    public async Task DeleteAnnouncementAsync(long id, CancellationToken token = default)
    {
        var response = await SqlDesktopCommandAsync<DesktopIdPayload>("notice.deleteAnnouncement", new { id }, token);
        if (response.ResponseCode != 0) throw new InvalidOperationException(response.Message ?? baa.dvb.hm(""));
    }

    public async Task<IReadOnlyList<DashboardSchedule>> GetSchedulesAsync(CancellationToken token = default)
    {
        var response = await GetSqlAsync<DesktopWorkbenchModuleResult>("notice.workbenchData", new { }, token);
        if (response.ResponseCode != 0 || response.Payload is null) throw new InvalidOperationException(response.Message ?? baa.dvb.hr());
        return response.Payload.Schedules ?? [];
    }

    public async Task<DashboardScheduleCalendar> GetScheduleCalendarAsync(string month, CancellationToken token = default)
    {
        var response = await GetSqlAsync<DesktopWorkbenchModuleResult>("notice.workbenchData", new { }, token);
        if (response.ResponseCode != 0 || response.Payload?.CalendarData is null) throw new InvalidOperationException(response.Message ?? baa.dvb.hr());
        return response.Payload.CalendarData;
    }

    public async Task CreateScheduleAsync(DashboardScheduleInput input, CancellationToken token = default)
    {
        var response = await SqlDesktopCommandAsync<DesktopIdPayload>("notice.createSchedule", NoticeCommandPayload.FromInput(input), token);
        if (response.ResponseCode != 0) throw new InvalidOperationException(response.Message ?? baa.dvb.hm(""));
    }

    public async Task DeleteScheduleAsync(long id, CancellationToken token = default)
    {
        var response = await SqlDesktopCommandAsync<DesktopIdPayload>("notice.deleteSchedule", new { id }, token);
        if (response.ResponseCode != 0) throw new InvalidOperationException(response.Message ?? baa.dvb.hm(""));
    }

    public async Task<TicketListResult> GetTicketsAsync(string view, string status, string statusGroup, string customerName, string title, long? handlerId, long? creatorId, long? ticketTypeId, string startDate, string endDate, string sort, int page, int pageSize, CancellationToken token = default)
    {
        // Page is raised to at least 1 and page size clamped to 1–50, so a size of 0 becomes 1.
        // Null view and sort values use the fallback text.
        var response = await SqlDesktopReadAsync<DesktopTicketListResult>(
            "ticket.list",
            new { view = view ?? baa.dvb.gl(), status, statusGroup, customerName, title, startDate, endDate, handlerId, creatorId, ticketTypeId, sort = sort ?? baa.dvb.gl(), page = Math.Max(1, page), pageSize = Math.Clamp(pageSize, 1, 50) });
        // Codes 0 and 200 both count as success here.
        if ((response.ResponseCode != 0 && response.ResponseCode != 200) || response.Payload is null) throw new InvalidOperationException(response.Message ?? baa.dvb.gk());
        // TotalCount fills two fields of the result.
        return new TicketListResult(response.Payload.List ?? [], response.Payload.TotalCount, Math.Max(1, page), Math.Clamp(pageSize, 1, 50), response.Payload.TotalCount, response.Payload.PendingCount, response.Payload.ProcessingCount, response.Payload.CompletedCount);
    }

    public async Task<TicketDetail> GetTicketAsync(long id, CancellationToken token = default)
    {
        var response = await SqlDesktopReadAsync<TicketDetail>("ticket.detail", new { id });
        if ((response.ResponseCode != 0 && response.ResponseCode != 200) || response.Payload is null) throw new InvalidOperationException(response.Message ?? baa.dvb.gk());
        return response.Payload;
    }

    public async Task<long?> GetParentTicketIdAsync(long subTicketId, CancellationToken token = default)
    {
        try
        {
            var response = await SqlDesktopReadAsync<DesktopTicketDetailResult>("ticket.parentPointer", new { id = subTicketId }, token);
            // Only a parent id above zero counts; any error or missing payload gives null.
            return response.Payload?.ParentId is > 0 ? response.Payload.ParentId : null;
        }
        catch { return null; }
    }

    public async Task<IReadOnlyList<TicketTypeItem>> GetTicketTypesAsync(CancellationToken token = default)
    {
        var response = await SqlDesktopReadAsync<DesktopTicketTypeListResult>("ticket.types", new { });
        if ((response.ResponseCode != 0 && response.ResponseCode != 200) || response.Payload is null) throw new InvalidOperationException(response.Message ?? baa.dvb.gk());
        // Keeps only types with Status 1 and maps a null name to an empty string.
        return (response.Payload.List ?? []).Where(x => x.Status == 1).Select(x => new TicketTypeItem(x.Id, x.Name ?? "", x.SubjectId, x.RoleId, x.EstimatedDays, x.CostPrice)).ToArray();
    }

    public async Task<IReadOnlyList<TicketCustomerOption>> GetTicketCustomerOptionsAsync(string keyword, CancellationToken token = default)
    {
        // A null keyword is sent as an empty string.
        var response = await SqlDesktopReadAsync<DesktopCustomerListResult>("ticket.customers", new { keyword = keyword ?? "" }, token);
        if (response.ResponseCode != 0 || response.Payload?.Customers is null) throw new InvalidOperationException(response.Message ?? baa.dvb.gk());
        return response.Payload.Customers;
    }
}
