/*
 * Calls the business application's HTTP endpoints for parts-intake file upload, permission checks,
 * slip deletion, attendance check-in and overtime approval, password change and batch order
 * approval or removal. Most methods send through the shared _http client and let
 * EnsureSuccessAsync handle non-success responses before reading a "data" envelope. The upload is
 * the exception: it builds a short-lived client on the shared _secureHandler with a longer timeout
 * and does its own error handling and JSON parsing.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace IntegratedManagement.Client;

/// <summary>
/// 「標準的なビジネス統合アプリケーション」の API を叩くための通信クライアント。
/// フォーマットはすべて JSON。
/// </summary>
internal sealed partial class ClientApi : IDisposable
{
    public async Task<JsonElement> UploadPartsToIntake(IReadOnlyList<string> paths, CancellationToken token)
    {
        using var content = new MultipartFormDataContent();
        foreach (var path in paths)
        {
            // Each opened file stream is owned by its StreamContent, which the multipart content
            // disposes when the using scope ends.
            var file = new StreamContent(File.OpenRead(path));
            file.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(
                WrenchPartsIntakeZone.ContentType);
            content.Add(file, WrenchPartsIntakeZone.FileFieldName, Path.GetFileName(path));
        }
        // アップロードだけタイムアウトを延長する。
        using var http = new HttpClient(_secureHandler, disposeHandler: false)
        {
            BaseAddress = _http.BaseAddress,
            Timeout = TimeSpan.FromMinutes(11),
        };

        // The temporary client passes disposeHandler: false so disposing it leaves the shared
        // _secureHandler usable, and it copies _http's base address so the relative path resolves
        // the same way.
        using var response = await http.PostAsync("api/parts/intake", content, token);
        var raw = await response.Content.ReadAsStringAsync(token);
        if (!response.IsSuccessStatusCode)
        {
            // When Message finds nothing in the body, the fallback text carries the status code,
            // e.g. a 413 response ends with "(HTTP 413)".
            throw new ClientApiException((int)response.StatusCode, Message(raw)
                ?? $"スキャン連携データの登録に失敗しました。（HTTP {(int)response.StatusCode}）");
        }
        using var document = JsonDocument.Parse(raw);
        // Clone is required because the JsonDocument is disposed on return; a response without
        // "data" is treated as unreadable.
        return document.RootElement.TryGetProperty("data", out var data)
            ? data.Clone()
            : throw new InvalidDataException("スキャン連携データの登録結果を解釈できませんでした。");
    }

    /// <summary>申請内容書の削除担当かを判定する。</summary>
    public async Task<bool> CanDeleteSlipsAsync(CancellationToken token)
    {
        using var response = await _http.GetAsync("api/slips/permissions", token);
        await EnsureSuccessAsync(response, token);
        var body = await response.Content.ReadFromJsonAsync<DataEnvelope<FinanceRecordPermissions>>(_json, token);
        // Comparing with true turns a missing body, missing data or false into false.
        return body?.Data?.CanDelete == true;
    }

    /// <summary>ユーザー管理・所属・組織・地図への書き込み（登録・更新・削除）の権限を判定する。</summary>
    public async Task<bool> CanManageUsersAsync(CancellationToken token)
    {
        using var response = await _http.GetAsync("api/users/permissions", token);
        await EnsureSuccessAsync(response, token);
        var body = await response.Content.ReadFromJsonAsync<UserManagePermissionEnvelope>(_json, token);
        return body?.Data?.CanManage == true;
    }

    public async Task DeleteSlipAsync(long id, CancellationToken token)
    {
        using var response = await _http.PostAsync($"api/slips/{id}/delete", null, token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task<AttendanceRecord> RecordAttendance(AttendanceCheckInput input, CancellationToken token)
    {
        using var response = await _http.PostAsJsonAsync("api/attendance/check", input, token);
        await EnsureSuccessAsync(response, token);
        var body = await response.Content.ReadFromJsonAsync<DataEnvelope<AttendanceRecord>>(_json, token);
        // A response without data yields an empty record instead of null.
        return body?.Data ?? new AttendanceRecord();
    }

    public async Task ApproveAttendanceOvertimeAsync(long id, CancellationToken token)
    {
        using var response = await _http.PostAsync($"api/attendance/{id}/approve-overtime", null, token);
        await EnsureSuccessAsync(response, token);
    }

    public async Task UpdateMyPasswordAsync(string current, string password)
    {
        using var response = await _http.PostAsJsonAsync("api/account/password",
            new { currentPassword = current, password }, _json);
        // No cancellation token is accepted, so this request cannot be cancelled by the caller.
        await EnsureSuccessAsync(response, default);
    }

    public async Task ApplyOrderBatchAsync(bool approve, List<long> ids)
    {
        // approve true posts to "api/orders/batch-approve", false to "api/orders/batch-remove".
        using var response = await _http.PostAsJsonAsync(
            "api/orders/" + (approve ? "batch-approve" : "batch-remove"),
            new OrderManagement.OrderBatchInput(ids));
        await EnsureSuccessAsync(response, default);
    }
}
