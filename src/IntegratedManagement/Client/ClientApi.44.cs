/*
 * Wraps the server's REST endpoints for positions, personal profiles, report categories, user
 * permissions, derived values and system config. Each method sends JSON or a multipart upload
 * through the shared _http client, then calls EnsureSuccessAsync on the response before returning,
 * so a failed status reaches the caller instead of being ignored. Only the profile import reads a
 * response body, using the shared _json options.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using IntegratedManagement.Shared;
using IntegratedManagement.Shared.Renravo;
using IntegratedManagement.Shared.SustainableMaterial;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    /// <summary>
    /// Passes the default token, so this post can't be cancelled by the caller.
    /// </summary>
    private async Task PostDataAsync<T>(string path, T input)
    {
        using var resp = await _http.PostAsJsonAsync(path, input);
        await EnsureSuccessAsync(resp, default);
    }

    public async Task UpsertPositionAsync(PositionItem item, CancellationToken token)
    {
        // An Id of 0 means a new position and is POSTed to the collection; any other Id is PUT to
        // that position's URL. Both send the same body, which leaves the id out.
        using var resp = item.Id == 0
            ? await _http.PostAsJsonAsync("api/positions", new
            {
                name = item.Name,
                description = item.Description,
                departmentId = item.DepartmentId
            }, token)
            : await _http.PutAsJsonAsync($"api/positions/{item.Id}", new
            {
                name = item.Name,
                description = item.Description,
                departmentId = item.DepartmentId
            }, token);
        await EnsureSuccessAsync(resp, token);
    }

    public async Task<PersonalProfile> UploadPersonalProfileAsync(string path)
    {
        using var form = new MultipartFormDataContent();
        // The stream stays open until the method ends, after the upload has been read by
        // PostAsync.
        await using var stream = File.OpenRead(path);
        using var content = new StreamContent(stream);
        form.Add(content, "file", Path.GetFileName(path));

        using var resp = await _http.PostAsync("api/personal-profiles/import", form);
        await EnsureSuccessAsync(resp, default);

        var payload = await resp.Content.ReadFromJsonAsync<DataEnvelope<PersonalProfile>>(_json);
        // Throws if the envelope or its Data is null, even when the status was a success.
        return payload?.Data ?? throw new InvalidDataException("导入响应缺少明细数据。");
    }

    public async Task UpsertReportCategoryAsync(long? id, ReportCategoryInput input, CancellationToken token)
    {
        // Only a positive id updates: an id of 5 is PUT to api/report-categories/5, while null, 0
        // or a negative id creates with POST.
        using var resp = id is > 0
            ? await _http.PutAsJsonAsync($"api/report-categories/{id}", input, token)
            : await _http.PostAsJsonAsync("api/report-categories", input, token);
        await EnsureSuccessAsync(resp, token);
    }

    public async Task UpdateUserPermissionAsync(
        long id,
        RolePermissions permissions,
        CancellationToken token)
    {
        // The id goes in both the URL and the body.
        using var resp = await _http.PutAsJsonAsync(
            $"api/users/{id}/permission",
            new
            {
                id,
                userScope = permissions.UserScope,
                dataScope = permissions.DataScope,
                menuPermissions = permissions.MenuPermissions,
                menuPermissionLevels = permissions.MenuPermissionLevels
            },
            token);
        await EnsureSuccessAsync(resp, token);
    }

    public async Task UpsertDerivedBaseAsync(long userId, string month, decimal amount, CancellationToken token)
    {
        // Always a POST, whether or not a base already exists for that user and month.
        using var resp = await _http.PostAsJsonAsync("api/derived-values/bases", new
        {
            userId,
            month,
            amount
        }, token);
        await EnsureSuccessAsync(resp, token);
    }

    public async Task UpsertDerivedCoefficientAsync(long userId, string month, decimal amount, CancellationToken token)
    {
        using var resp = await _http.PostAsJsonAsync("api/derived-values/coefficients", new
        {
            userId,
            month,
            amount
        }, token);
        await EnsureSuccessAsync(resp, token);
    }

    public async Task UpsertSystemConfigAsync(SystemConfigItem item, CancellationToken token)
    {
        // PUTs to the collection path with no id in the URL.
        using var resp = await _http.PutAsJsonAsync("api/system-configs", item, token);
        await EnsureSuccessAsync(resp, token);
    }
}
