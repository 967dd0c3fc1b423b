/*
 * Wraps read-only GET calls for the attendance and archive endpoints. Each method builds a
 * relative URL with its query string, sends it through the shared `_http` client and hands the
 * response to `EnsureOk` before reading the body. Only then is the body deserialized with the
 * shared `_json` options as a `DataEnvelope` and its `Data` unwrapped. Most methods fall back to
 * an empty object or list; the management-stats call throws instead.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    public async Task<AttendanceRuleInfo> GetAttendanceRuleAsync(CancellationToken token)
    {
        using var response = await _http.GetAsync("/api/attendance/rule", token);
        // The body is read only after `EnsureOk` returns, so an error response is left to it
        // rather than parsed as data.
        await EnsureOk(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<AttendanceRuleInfo>>(_json, token);
        // Both a null envelope and a null `Data` yield a fresh default object, so callers never
        // receive null.
        return envelope?.Data ?? new AttendanceRuleInfo();
    }
    public async Task<AttendancePageResult> GetAttendanceDebugAsync(int page, int limit, CancellationToken token)
    {
        using var response = await _http.GetAsync($"/api/attendance/debug?page={page}&limit={limit}", token);
        await EnsureOk(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<AttendancePageResult>>(_json, token);
        return envelope?.Data ?? new AttendancePageResult();
    }

    public async Task<IReadOnlyList<ArchiveTicketFieldOption>> GetArchiveTicketFieldOptionsAsync(CancellationToken token)
    {
        using var response = await _http.GetAsync("/api/archive/ticket-field-options", token);
        await EnsureOk(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<List<ArchiveTicketFieldOption>>>(_json, token);
        // A missing list comes back as an empty `List`, exposed through the read-only interface.
        return envelope?.Data ?? new List<ArchiveTicketFieldOption>();
    }

    public async Task<IReadOnlyList<ArchiveTicketMapping>> GetArchiveTicketMappingsAsync(CancellationToken token)
    {
        using var response = await _http.GetAsync("/api/archive/ticket-mappings", token);
        await EnsureOk(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<List<ArchiveTicketMapping>>>(_json, token);
        return envelope?.Data ?? new List<ArchiveTicketMapping>();
    }

    public async Task<ArchivePage> GetArchivesPagedAsync(
        int page,
        int limit,
        string sort,
        string statFilter,
        long? categoryId,
        string customerName,
        string name,
        string status,
        long? managerId,
        string startDate,
        string endDate,
        CancellationToken token)
    {
        // `sort` and `statFilter` are always sent; `Uri.EscapeDataString` throws on null, so
        // callers must pass strings.
        var q = new List<string>
        {
            $"page={page}",
            $"limit={limit}",
            "sort=" + Uri.EscapeDataString(sort),
            "statFilter=" + Uri.EscapeDataString(statFilter)
        };
        // The `is > 0` pattern is false for null, zero and negatives, so `categoryId` null or 0
        // adds nothing, while 5 adds `categoryId=5`.
        if (categoryId is > 0)
            q.Add($"categoryId={categoryId}");
        // Null, empty or whitespace-only filters are omitted; only the two name filters are
        // trimmed before escaping.
        if (!string.IsNullOrWhiteSpace(customerName))
            q.Add("customerName=" + Uri.EscapeDataString(customerName.Trim()));
        if (!string.IsNullOrWhiteSpace(name))
            q.Add("name=" + Uri.EscapeDataString(name.Trim()));
        if (!string.IsNullOrWhiteSpace(status))
            q.Add("status=" + Uri.EscapeDataString(status));
        if (managerId is > 0)
            q.Add($"managerId={managerId}");
        if (!string.IsNullOrWhiteSpace(startDate))
            q.Add("startDate=" + Uri.EscapeDataString(startDate));
        if (!string.IsNullOrWhiteSpace(endDate))
            q.Add("endDate=" + Uri.EscapeDataString(endDate));

        // With no optional filters this sends `/api/archives?page=1&limit=20&sort=…&statFilter=…`.
        using var response = await _http.GetAsync("/api/archives?" + string.Join('&', q), token);
        await EnsureOk(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<ArchivePage>>(_json, token);
        return envelope?.Data ?? new ArchivePage();
    }

    public async Task<AttendanceManagementResult> GetManagementStatsAsync(
        string month,
        string? mode,
        string? status,
        long? department,
        long? user,
        CancellationToken token)
    {
        // `mode` and `status` are always present, sent as empty values when null, whereas `month`
        // must be non-null.
        var q = $"month={Uri.EscapeDataString(month)}&mode={Uri.EscapeDataString(mode ?? "")}&status={Uri.EscapeDataString(status ?? "")}";
        if (department is > 0)
            q += $"&department={department}";
        if (user is > 0)
            q += $"&user={user}";
        using var response = await _http.GetAsync($"/api/attendance/management-stats?{q}", token);
        await EnsureOk(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<AttendanceManagementResult>>(_json, token);
        // Unlike the other calls, a missing payload here raises `InvalidDataException` instead of
        // returning an empty default.
        return envelope?.Data ?? throw new InvalidDataException("后端返回了无效的考勤统计数据。");
    }
}
