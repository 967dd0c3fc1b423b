/*
 * Wraps the server's user, settings, sales and customer endpoints for the client. Each method
 * sends one request through the shared _http client and passes the response to EnsureSuccessAsync
 * before touching the body. It then reads a JSON envelope with the shared _json options and
 * returns that envelope's Data. When the body deserializes to null or carries no Data, a zeroed or
 * empty object is returned instead, so callers receive a non-null result once the status check has
 * passed.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using SystemWorkspace;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    public async Task<UserCommissionSettings> GetUserCommissionAsync(long userId, CancellationToken token = default)
    {
        using var response = await _http.GetAsync($"api/users/{userId}/commission", token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<UserCommissionEnvelope>(_json, cancellationToken: token);
        // With no data, the settings keep the requested userId and set all ten amounts to zero.
        return envelope?.Data ?? new UserCommissionSettings(userId, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m, 0m);
    }

    public async Task<UserManagementOptions> GetUserOptionsAsync(CancellationToken token = default)
    {
        using var response = await _http.GetAsync("api/users/options", token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<UserOptionsEnvelope>(_json, cancellationToken: token);
        // Falls back to empty department, position and role lists rather than null, so callers can
        // enumerate them directly.
        return envelope?.Data ?? new UserManagementOptions(new List<DepartmentItem>(), new List<PositionItem>(), new List<RoleOption>());
    }

    public async Task<UserManagementStatistics> GetUserStatisticsAsync(CancellationToken token = default)
    {
        using var response = await _http.GetAsync("api/users/statistics", token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<UserStatisticsEnvelope>(_json, cancellationToken: token);
        return envelope?.Data ?? new UserManagementStatistics();
    }

    public async Task<UserSalarySettings> GetUserSalaryAsync(long userId, CancellationToken token = default)
    {
        using var response = await _http.GetAsync($"api/users/{userId}/salary", token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<UserSalaryEnvelope>(_json, cancellationToken: token);
        return envelope?.Data ?? new UserSalarySettings(userId, 0m, 0m, 0m, 0m, 0m);
    }

    public async Task<List<SettingValue>> GetSettingsAsync(string group)
    {
        using var response = await _http.GetAsync("api/settings?group=" + group);
        await EnsureSuccessAsync(response);
        var result = await response.Content.ReadFromJsonAsync<DataEnvelope<List<SettingValue>>>(_json);
        return result?.Data ?? new List<SettingValue>();
    }

    public async Task RecalculateSalesAsync(CancellationToken token = default)
    {
        // Sends a POST with no body; only the status check matters here, since no response content
        // is read.
        using var response = await _http.PostAsync("api/sales/recalculate", content: null, token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task<CustomerImportResult> ImportCustomersAsync(string filePath, CancellationToken token = default)
    {
        using var form = new MultipartFormDataContent();
        // File.OpenRead throws before any request is sent if the path cannot be opened; the using
        // declarations keep the stream open until the method returns, after the upload has
        // completed.
        await using var stream = File.OpenRead(filePath);
        using var streamContent = new StreamContent(stream);
        streamContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        // The server receives the bytes under the form field "file", named with the file name but
        // not its directory.
        form.Add(streamContent, "file", Path.GetFileName(filePath));

        using var response = await _http.PostAsync("api/customers/import", form, token);
        await EnsureSuccessAsync(response, token);
        var envelope = await response.Content.ReadFromJsonAsync<DataEnvelope<CustomerImportResult>>(_json, cancellationToken: token);
        return envelope?.Data ?? new CustomerImportResult();
    }
}
