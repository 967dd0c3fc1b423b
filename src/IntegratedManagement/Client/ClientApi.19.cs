/*
 * Fetches access records, dashboard announcements and archive lookup data from the server through
 * the shared HTTP client and JSON options. Each method sends one GET, passes the response to
 * EnsureSuccessAsync before reading the body, then deserializes the result. List endpoints unwrap
 * a DataEnvelope and return an empty list when the body or its Data is null. The archive detail
 * call returns null in that case instead.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    public async Task<AccessRecordsResponse> GetAccessRecordsAsync(string employee, DateTime from, DateTime to, int page, CancellationToken token)
    {
        // Page is clamped to at least 1, so 0 or -3 are sent as page=1. Dates use the round-trip
        // "o" format, and are escaped because it contains ':' and may contain '+'.
        var query = $"employee={Uri.EscapeDataString(employee)}&from={Uri.EscapeDataString(from.ToString("o"))}&to={Uri.EscapeDataString(to.ToString("o"))}&page={Math.Max(1, page)}";
        using var response = await _http.GetAsync($"{Routes.AccessRecords}{query}", token);
        await EnsureSuccessAsync(response, token);
        // Unlike the other calls, this body is read directly rather than through a DataEnvelope,
        // and a null body becomes an empty response object.
        return await response.Content.ReadFromJsonAsync<AccessRecordsResponse>(_json, token) ?? new AccessRecordsResponse();
    }

    public async Task<IReadOnlyList<DashboardAnnouncement>> GetDashboardAnnouncementsAsync(CancellationToken token)
    {
        using var response = await _http.GetAsync(Routes.DashboardAnnouncements, token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<List<DashboardAnnouncement>>>(_json, token);
        // A missing envelope or a null Data both give callers an empty list rather than null.
        return envelope?.Data ?? new List<DashboardAnnouncement>();
    }

    // ---- Archive ----

    public async Task<IReadOnlyList<ArchiveManagerOption>> GetMyManagersAsync(CancellationToken token)
    {
        using var response = await _http.GetAsync(Routes.MyManagers, token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<List<ArchiveManagerOption>>>(_json, token);
        return envelope?.Data ?? new List<ArchiveManagerOption>();
    }

    public async Task<IReadOnlyList<ArchiveOrderOption>> GetMyOrdersAsync(long customerId, CancellationToken token)
    {
        // A long interpolates as plain digits, so no escaping is needed.
        using var response = await _http.GetAsync($"{Routes.ArchiveOrders}?customerId={customerId}", token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<List<ArchiveOrderOption>>>(_json, token);
        return envelope?.Data ?? new List<ArchiveOrderOption>();
    }

    public async Task<IReadOnlyList<ArchiveCategory>> GetArchiveCategoriesAsync(CancellationToken token)
    {
        using var response = await _http.GetAsync(Routes.ArchiveCategories, token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<List<ArchiveCategory>>>(_json, token);
        return envelope?.Data ?? new List<ArchiveCategory>();
    }

    public async Task<IReadOnlyList<ArchiveFieldDefinition>> GetArchiveFieldsAsync(long categoryId, CancellationToken token)
    {
        // The category id is placed in the path rather than in the query string.
        using var response = await _http.GetAsync($"/api/archive/categories/{categoryId}/fields", token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<List<ArchiveFieldDefinition>>>(_json, token);
        return envelope?.Data ?? new List<ArchiveFieldDefinition>();
    }

    public async Task<ArchiveDetail?> GetArchiveDetailAsync(long id, CancellationToken token)
    {
        using var response = await _http.GetAsync($"/api/archive/{id}", token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<ArchiveDetail>>(_json, token);
        // Null is passed through here, so callers must handle a missing detail.
        return envelope?.Data;
    }
}
