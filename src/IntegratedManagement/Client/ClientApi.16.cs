/*
 * Downloads order attachments through the shared _http client and writes them to local files. Two
 * methods stream a response body into a uniquely named file under the system temp folder and
 * return that path. The third writes next to a given destination and then moves the result into
 * place. Each method passes the response to EnsureSuccessAsync before writing anything to disk.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows.Forms;
using OrderManagement;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    public async Task<string> DownloadAttachmentAsync(long customerId, string documentKey, string fileName,
        CancellationToken token)
    {
        // ResponseHeadersRead returns once headers arrive, so the body is streamed into the file
        // instead of being buffered whole.
        using var response = await _http.GetAsync(
            $"{ORDERS_DOWNLOAD_PATH}{customerId}{ORDERS_DOCUMENTS_SEGMENT}{Uri.EscapeDataString(documentKey)}{ORDERS_DOWNLOAD_SUFFIX}",
            HttpCompletionOption.ResponseHeadersRead, token);

        await EnsureSuccessAsync(response, token);

        // GetFileName drops any directory part, so "docs\\a.pdf" becomes "a.pdf" and the file
        // stays in the temp folder.
        var safeFileName = Path.GetFileName(fileName);
        if (string.IsNullOrWhiteSpace(safeFileName))
            safeFileName = ROSTER_DEFAULT_NAME;

        // The Guid keeps repeated downloads of the same name from overwriting one another.
        var tempPath = Path.Combine(Path.GetTempPath(),
            $"{TEMP_ATTACHMENT_PREFIX}{customerId}{TEMP_ATTACHMENT_SEGMENT}{Guid.NewGuid():N}{TEMP_ATTACHMENT_SEGMENT}{safeFileName}");

        await using var responseStream = await response.Content.ReadAsStreamAsync(token);
        await using var fileStream = File.Create(tempPath);
        await responseStream.CopyToAsync(fileStream, token);
        return tempPath;
    }

    public async Task<string> OpenDocumentAsync(long id, long attachmentId, bool isLocal, string? legacyUrl,
        string fileName, CancellationToken token)
    {
        // A non-local absolute URL is returned unchanged for the caller to open, but only for http
        // or https; any other scheme throws.
        if (!isLocal && Uri.TryCreate(legacyUrl, UriKind.Absolute, out var absolute))
        {
            if (absolute.Scheme == Uri.UriSchemeHttps || absolute.Scheme == Uri.UriSchemeHttp)
                return absolute.AbsoluteUri;
            throw new InvalidDataException("Unsupported attachment URL.");
        }

        var rel = $"production/{id}/attachments/{attachmentId}";
        
        var endpoint = isLocal ? rel : legacyUrl;
        if (string.IsNullOrWhiteSpace(endpoint))
            throw new InvalidDataException("Missing attachment URL.");
        // Leading slashes are trimmed so "/x/y" becomes "api/orders/x/y".
        endpoint = $"api/orders/{endpoint.TrimStart('/')}";

        using var response = await _http.GetAsync(endpoint, token);
        await EnsureSuccessAsync(response, token);

        var safeFileName = Path.GetFileName(fileName);
        var tempPath = Path.Combine(Path.GetTempPath(),
            $"production_{id}{TEMP_ATTACHMENT_SEGMENT}{Guid.NewGuid():N}{TEMP_ATTACHMENT_SEGMENT}{safeFileName}");
        
        await using var fs = File.Create(tempPath);
        await response.Content.CopyToAsync(fs, token);
        
        return tempPath;
    }

    public async Task DownloadAttachmentAsync(long id, OrderAttachment file, string destination)
    {
        using var response = await _http.GetAsync($"api/orders/{id}/attachments/{Uri.EscapeDataString(file.Key)}",
            HttpCompletionOption.ResponseHeadersRead);

        await EnsureSuccessAsync(response);

        // The copy goes to a unique sibling file first, so destination is replaced only after the
        // whole body is written.
        var tempFileName = $"{destination}.{Guid.NewGuid().ToString("N")}.tmp";

        try
        {
            await using (var fileStream = new FileStream(tempFileName, FileMode.CreateNew))
            {
                await response.Content.CopyToAsync(fileStream);
            }
        
            File.Move(tempFileName, destination, true);
        }
        finally
        {
            // After a successful move the temp file is gone, so this only removes leftovers from a
            // failed copy or move.
            if (File.Exists(tempFileName))
            {
                File.Delete(tempFileName);
            }
        }
    }
}
