/*
 * Uploads local files to server endpoints as multipart form posts through the shared _http client.
 * Each method opens the file as a stream, adds it under the form field "file" with its bare file
 * name, posts the form and passes the response to EnsureSuccessAsync. Some methods add a text
 * field (isRelease, Title) or set a fixed content type on the file part. Only the icon upload
 * reads a response body, a JSON envelope parsed with the shared _json options.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    private async Task<string> UploadMenuIconAsync(string filePath, CancellationToken token)
    {
        using var form = new MultipartFormDataContent();
        // The using declarations release the stream and contents only when the method ends, so the
        // file stays open until the post has finished.
        await using var fs = File.OpenRead(filePath);
        using var fileContent = new StreamContent(fs);
        form.Add(fileContent, "file", Path.GetFileName(filePath));

        using var resp = await _http.PostAsync("/integratedmanagement/documents/icons/upload", form, token);
        // The body is parsed only after this check returns.
        await EnsureSuccessAsync(resp, token);

        var env = await resp.Content.ReadFromJsonAsync<MenuIconEnvelope>(_json, token);

        // Throws if the envelope, its data or its path is null.
        return env?.Data?.Path ?? throw new InvalidDataException("無法解析檔案路徑（缺少 data.path）。");
    }
    
    // 上傳檔案到「公文收發」資料夾
    private async Task UploadDocumentsAttachmentsAsync(long id, string filePath, CancellationToken token)
    {
        using var form = new MultipartFormDataContent();
        await using var fs = File.OpenRead(filePath);
        using var fileContent = new StreamContent(fs);
        // This file part is marked octet-stream; the icon and completion uploads set no content
        // type here.
        fileContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
        form.Add(fileContent, "file", Path.GetFileName(filePath));

        using var resp = await _http.PostAsync($"/integratedmanagement/documents/attachments/{id}/upload", form, token);
        await EnsureSuccessAsync(resp, token);
    }

    // 上傳檔案到「公文完成交付」資料夾（單檔）
    private async Task UploadAsync(long id, string filePath, bool completionFile, CancellationToken token)
    {
        using var form = new MultipartFormDataContent();
        await using var fs = File.OpenRead(filePath);
        using var fileContent = new StreamContent(fs);
        form.Add(fileContent, "file", Path.GetFileName(filePath));
        // The flag goes out as the text "true" or "false" in the isRelease field.
        form.Add(new StringContent(completionFile ? "true" : "false"), "isRelease");

        using var resp = await _http.PostAsync($"/integratedmanagement/documents/completion/{id}/file/upload", form, token);
        await EnsureSuccessAsync(resp, token);
    }

    // 上傳「公文完成交付」資料夾
    private async Task UploadCompletionAsync(long id, string file)
    {
        using var form = new MultipartFormDataContent();
        // The stream is closed at the end of this block, after the post and check; no token is
        // passed, so this request cannot be cancelled.
        await using (var fs = File.OpenRead(file))
            {
                form.Add(new StreamContent(fs), "file", Path.GetFileName(file));
                using var resp = await _http.PostAsync($"/integratedmanagement/documents/completion-folder/{id}/file/upload", form);
                await EnsureSuccessAsync(resp, default);
            }
    }

    // 上傳「公文簡章」
    private async Task UploadNoticesAttachmentAsync(long archiveId, string path, string title, CancellationToken token)
    {
        using var form = new MultipartFormDataContent();

        // 檔案部分
        await using var fs = File.OpenRead(path);
        using var fileContent = new StreamContent(fs);
        // The PDF type is applied whatever the file's extension.
        fileContent.Headers.ContentType =  new System.Net.Http.Headers.MediaTypeHeaderValue("application/pdf");
        form.Add(fileContent, "file", Path.GetFileName(path));

        // 公告標題
        form.Add(new StringContent(title), "Title");

        using var resp = await _http.PostAsync($"/HomeBulletin/{archiveId}/file/upload", form, token);
        await EnsureSuccessAsync(resp, token);
    }
}
