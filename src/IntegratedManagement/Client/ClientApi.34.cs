/*
 * Fetches read-only data from the server with HTTP GET: sales summaries, dashboard schedules,
 * trademark sync status, generic records, software updates and system configs. Each method builds
 * a URL from apiBase or versionApiBase and calls EnsureSuccessAsync before reading the body. It
 * then deserializes JSON with the shared _json options. Most responses come wrapped in
 * DataEnvelope, and the method returns its Data, or an empty object or list when the body or Data
 * is null. Every await uses ConfigureAwait(false), so continuations do not need the caller's
 * context.
 */
using System.Net.Http.Json;
using System.Text.Json;
using IntegratedManagement.Shared;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    public async Task<SalesSummaryReport> GetSalesSummaryAsync(int year, int? month, CancellationToken token)
    {
        // The month parameter is added only when it has a value. For example, year 5 with month 3
        // gives "?year=5&month=3", and with no month it gives "?year=5".
        var query = $"?year={year}" + (month.HasValue ? $"&month={month.Value}" : string.Empty);
        // The using declaration disposes the response when the method ends, after the body has
        // been read.
        using var response = await _http.GetAsync(apiBase + "SalesSummary" + query, token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, token).ConfigureAwait(false);
        var payload = await response.Content.ReadFromJsonAsync<DataEnvelope<SalesSummaryReport>>(_json, token).ConfigureAwait(false);
        return payload?.Data ?? new SalesSummaryReport();
    }

    public async Task<DashboardScheduleCalendar> GetDashboardScheduleCalendarAsync(string month, CancellationToken token)
    {
        // The month is passed in as a string, so it is escaped before it goes into the query
        // string.
        using var response = await _http.GetAsync(apiBase + "System/DashboardSchedules/Calendar?month=" + Uri.EscapeDataString(month), token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, token).ConfigureAwait(false);
        var payload = await response.Content.ReadFromJsonAsync<DataEnvelope<DashboardScheduleCalendar>>(_json, token).ConfigureAwait(false);
        return payload?.Data ?? new DashboardScheduleCalendar();
    }

    public async Task<IReadOnlyList<DashboardSchedule>> GetDashboardSchedulesAsync(CancellationToken token)
    {
        using var response = await _http.GetAsync(apiBase + "System/DashboardSchedules", token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, token).ConfigureAwait(false);
        var payload = await response.Content.ReadFromJsonAsync<DataEnvelope<List<DashboardSchedule>>>(_json, token).ConfigureAwait(false);
        return payload?.Data ?? new List<DashboardSchedule>();
    }

    public async Task<ArchiveTrademarkSyncStatus> GetArchiveTrademarkSyncStatusAsync(long archiveId, Guid jobId, CancellationToken token)
    {
        using var response = await _http.GetAsync(apiBase + "ArchiveTrademarkApplications/" + archiveId + "/sync-status?jobId=" + jobId, token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, token).ConfigureAwait(false);
        var payload = await response.Content.ReadFromJsonAsync<DataEnvelope<ArchiveTrademarkSyncStatus>>(_json, token).ConfigureAwait(false);
        // Here a missing status throws InvalidDataException instead of returning a default, so
        // callers must handle that exception.
        return payload?.Data ?? throw new InvalidDataException("同期ステータスを取得できませんでした。");
    }

    /// <summary>
    /// The path is appended to apiBase unescaped, so callers must pass a ready relative path.
    /// </summary>
    public async Task<T?> GetRecordsAsync<T>(string path, CancellationToken token) where T : class
    {
        using var response = await _http.GetAsync(apiBase + path, token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, token).ConfigureAwait(false);
        var payload = await response.Content.ReadFromJsonAsync<DataEnvelope<T>>(_json, token).ConfigureAwait(false);
        // This returns null when the body or Data is missing, so callers must check for it.
        return payload?.Data;
    }

    public async Task<SoftwareUpdateList> GetSoftwareUpdatesAsync(CancellationToken token)
    {
        var clientVersion = GetCurrentClientVersion();
        // This call uses versionApiBase instead of apiBase and sends a fixed clientId together
        // with the escaped current client version.
        using var response = await _http.GetAsync(versionApiBase + "software-updates/list?clientId=default&clientVersion=" + Uri.EscapeDataString(clientVersion), token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, token).ConfigureAwait(false);
        // This body is read directly as SoftwareUpdateList, not through DataEnvelope.
        var payload = await response.Content.ReadFromJsonAsync<SoftwareUpdateList>(_json, token).ConfigureAwait(false);
        return payload ?? new SoftwareUpdateList(null, null);
    }

    public async Task<IReadOnlyList<SystemConfigItem>> GetSystemConfigsAsync(CancellationToken token)
    {
        using var response = await _http.GetAsync(apiBase + "configs/items", token).ConfigureAwait(false);
        await EnsureSuccessAsync(response, token).ConfigureAwait(false);
        // Configs are unwrapped through SystemConfigEnvelope instead of the generic DataEnvelope.
        var payload = await response.Content.ReadFromJsonAsync<SystemConfigEnvelope>(_json, token).ConfigureAwait(false);
        return payload?.Data ?? new List<SystemConfigItem>();
    }
}
