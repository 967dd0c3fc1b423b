/*
 * Downloads remote content for the client in two ways. One fetches an HTTPS resource into memory,
 * following redirects by hand, with a 24 MiB cap. The other streams a sub-ticket attachment
 * through the shared _http client into a uniquely named temp file. Failed attachment responses go
 * through EnsureSuccessAsync, which throws ClientApiException with the status code.
 */
using System.Text.Json;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    public async Task<byte[]> DownloadBytesAsync(Uri address, CancellationToken token)
    {
        using var h = new HttpClientHandler { UseCookies = false, UseDefaultCredentials = false, AllowAutoRedirect = false };
        using var http = new HttpClient(h) { Timeout = TimeSpan.FromSeconds(45) };
        // This allows the first request plus up to five redirect hops, six tries in all; if every
        // try redirects, the loop ends and the method throws.
        for (var i = 0; i <= 5; i++)
        {
            // This is checked again on each hop, so a redirect target must also be HTTPS and carry
            // no user info.
            if (address.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(address.UserInfo)) throw new InvalidDataException(baa.dvb.aOT());
            using var response = await http.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, token);
            // A relative Location is resolved against the current address before the next try.
            if ((int)response.StatusCode is 301 or 302 or 303 or 307 or 308) { var l = response.Headers.Location ?? throw new InvalidDataException(baa.dvb.aOt()); address = new Uri(address, l); continue; }
            response.EnsureSuccessStatusCode();
            // The declared length is checked early. The byte count in the loop still enforces the
            // 25,165,824-byte limit when the header is missing.
            if (response.Content.Headers.ContentLength > 24L * 1048576L) throw new InvalidDataException(baa.dvb.aOU());
            await using var s = await response.Content.ReadAsStreamAsync(token);
            using var m = new MemoryStream();
            var b = new byte[81920]; int n;
            while ((n = await s.ReadAsync(b, token)) > 0) { if (m.Length + n > 24L * 1048576L) throw new InvalidDataException(baa.dvb.aOU()); await m.WriteAsync(b.AsMemory(0, n), token); }
            return m.ToArray();
        }
        throw new InvalidDataException(baa.dvb.aOu());
    }

    public async Task<string> DownloadAttachmentToTempFileAsync(long subTicketId, TicketAttachment attachment, CancellationToken token)
    {
        using var response = await _http.GetAsync($"{baa.dvb.aOi()}{subTicketId}{baa.dvb.aOf()}{attachment.Id}", token);
        await EnsureSuccessAsync(response, token);
        // GetFileName drops any directory part of the stored name, so only the extension is
        // reused.
        var ext = Path.GetExtension(Path.GetFileName(attachment.FileName));
        var path = Path.Combine(Path.GetTempPath(), $"{baa.dvb.aOV()}{subTicketId}{baa.dvb.sC()}{Guid.NewGuid().ToString(baa.dvb.Gd())}{ext}");
        await using var file = File.Create(path);
        await response.Content.CopyToAsync(file, token);
        return path;
    }

    private async Task EnsureSuccessAsync(HttpResponseMessage response, CancellationToken token)
    {
        if (response.IsSuccessStatusCode) return;
        var body = await response.Content.ReadAsStringAsync(token);
        var requestPath = response.RequestMessage?.RequestUri?.AbsolutePath ?? baa.dvb.aOv();
        // b's result is used when it is non-null; otherwise a message is built from the status
        // code and the request path.
        throw new ClientApiException((int)response.StatusCode, b(body) ?? $"{baa.dvb.aOW()}{(int)response.StatusCode}{baa.dvb.YJ()}{requestPath}{baa.dvb.aOw()}");
    }
}
