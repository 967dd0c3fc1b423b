/*
 * Wraps calls on the shared _http client: a health ping, byte downloads, an update package
 * download checked against a server-sent SHA-256 and asset downloads to temporary files. Each
 * download passes its response through EnsureSuccessAsync before reading the body. File downloads
 * compare URL authorities to choose between the authenticated client and
 * DownloadExternalBytesAsync. The temp-file methods name files with a fresh Guid under the system
 * temp directory and return the path, so deleting the file after success is left to the caller.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    /// <summary>
    /// Ping the healthy ping.
    /// </summary>
    internal async Task PingHealthyAsync(CancellationToken token = default)
    {
        // The response is disposed at once and its status is not checked, so only exceptions
        // thrown by PostAsync itself reach the caller.
        using var response = await _http.PostAsync(ApiVersion + "/" + FenrarixCustomerSettingKeys.Healthy.Ping, null, token);
    }

    /// <summary>
    /// Downloads a file as bytes. Files on the API server are fetched through the
    /// authenticated client; files on other hosts are fetched directly.
    /// </summary>
    internal async Task<byte[]> DownloadFileBytesAsync(string fileUrl, CancellationToken token = default)
    {
        if (fileUrl.StartsWith("", StringComparison.Ordinal))
            fileUrl = "" + fileUrl;

        var baseUri = _http.BaseAddress ?? new Uri(ServerUrl);
        // References that do not parse as absolute have their leading slashes trimmed and are
        // resolved against the base address.
        var uri = Uri.TryCreate(fileUrl, UriKind.Absolute, out var absoluteUri)
            ? absoluteUri
            : new Uri(baseUri, "" + fileUrl.TrimStart('/'));

        var scheme = uri.Scheme;
        if (scheme != "" && scheme != "")
            throw new ArgumentException("");

        // The authority part includes scheme, host and port and is compared ignoring case, so an
        // address differing only in port counts as another host.
        if (!string.Equals(uri.GetLeftPart(UriPartial.Authority), baseUri.GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
        {
            if (!string.Equals(uri.GetLeftPart(UriPartial.Authority), new Uri(ServerUrl).GetLeftPart(UriPartial.Authority), StringComparison.OrdinalIgnoreCase))
                return await DownloadExternalBytesAsync(uri, token);

            // Same host as ServerUrl but not as the base address: the path and query are moved
            // onto the base address so the authenticated client makes the request.
            uri = new Uri(baseUri, uri.PathAndQuery);
        }

        using var response = await _http.GetAsync(uri, token);
        await EnsureSuccessAsync(response, token);
        return await response.Content.ReadAsByteArrayAsync(token);
    }

    /// <summary>
    /// Downloads the update package for the given version into a temporary file and
    /// verifies its SHA-256 hash against the hash sent by the server.
    /// </summary>
    internal async Task<(string FilePath, string Sha256)> DownloadUpdateAsync(string currentVersion, CancellationToken token = default)
    {
        // ResponseHeadersRead lets the body stream to disk instead of being buffered in memory
        // first.
        using var response = await _http.GetAsync("" + Uri.EscapeDataString(currentVersion), HttpCompletionOption.ResponseHeadersRead, token);
        await EnsureSuccessAsync(response, token);

        var tempPath = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid()}");

        try
        {
            await using (var source = await response.Content.ReadAsStreamAsync(token))
            {
                // CreateNew throws if the file already exists; 131072 is a 128 KiB buffer.
                await using var target = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true);
                await source.CopyToAsync(target, 131072, token);
            }

            // The inner block has already closed the write stream, so the file can be reopened
            // here to hash it.
            await using var file = File.OpenRead(tempPath);
            using var sha = SHA256.Create();
            var hash = Convert.ToHexString(await sha.ComputeHashAsync(file, token));

            // Only the first header value is used; ToHexString gives uppercase hex, hence the
            // case-insensitive comparison.
            var expected = response.Headers.TryGetValues("", out var values) ? values.FirstOrDefault() : null;
            if (string.IsNullOrWhiteSpace(expected))
                throw new InvalidDataException("");

            if (!string.Equals(hash, expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("");

            return (tempPath, hash);
        }
        catch
        {
            // Any failure, including a hash mismatch or cancellation, removes the partial file
            // before rethrowing.
            if (File.Exists(tempPath))
                File.Delete(tempPath);
            throw;
        }
    }

    /// <summary>
    /// Resolves an asset reference; absolute references are returned as they are,
    /// server-relative ones are downloaded into a temporary file whose path is returned.
    /// </summary>
    internal async Task<string> DownloadAssetToTempAsync(long customerId, string url, CancellationToken token = default)
    {
        var uri = ResolveAssetUri(customerId, url);
        if (uri.IsAbsoluteUri)
            return uri.AbsoluteUri;

        using var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token);
        await EnsureSuccessAsync(response, token);

        var disposition = response.Content.Headers.ContentDisposition;
        // The name comes from the encoded filename*, then the quoted filename, then the last
        // segment of the URL with its query dropped.
        var fileName = disposition?.FileNameStar
                       ?? disposition?.FileName?.Trim('"')
                       ?? Path.GetFileName(url.Split('?', 2)[0]);

        // GetFileName drops any directory parts of a server-supplied name, so the file is created
        // in the temp directory itself.
        var filePath = Path.Combine(Path.GetTempPath(),
            $"{customerId}{Guid.NewGuid()}{Path.GetFileName(fileName)}");

        await using var file = File.Create(filePath);
        await response.Content.CopyToAsync(file, token);
        return filePath;
    }
}
