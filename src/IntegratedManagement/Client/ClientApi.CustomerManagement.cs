/*
 * Wraps a remote HTTP service's endpoints for sub-tickets, customers and their files, follow-ups
 * and follow-up plans, contract monitoring, industries, system settings, departments and
 * positions, as async calls on ClientApi. Each method builds a request, which is either a GET
 * path, a JSON POST or a multipart upload. It then sends it through SendAsync or
 * SendWithOptionalReloginAsync, checks the status and turns the body into a typed result. A null
 * or missing body is mostly replaced with an empty list or a default object. Several methods parse
 * the body by hand with JsonDocument, trying one property and then a second one before falling
 * back. Customer asset URLs pass through ResolveCustomerAssetUri before they are fetched.
 * Downloads are written to temp files whose paths are returned.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    /// <summary>
    /// Sends a null items list as an empty JSON array. The response is disposed straight away,
    /// without reading its body or calling EnsureSuccessStatusCode.
    /// </summary>
    public async Task SplitSubTicketAsync(long id, IReadOnlyList<string> items, CancellationToken token = default)
        => (await SendWithOptionalReloginAsync(this.CreateJsonRequest(System.Net.Http.HttpMethod.Post, $"api/client/sub-tickets/{id}/split", new { items = items ?? Array.Empty<string>() }), token)).Dispose();

    /// <summary>
    /// Deletion is a POST with an empty JSON object as its body, not an HTTP DELETE. The response
    /// is disposed without a status check.
    /// </summary>
    public async Task DeleteSubTicketAsync(long id, CancellationToken token = default)
        => (await SendWithOptionalReloginAsync(this.CreateJsonRequest(System.Net.Http.HttpMethod.Post, $"api/client/sub-tickets/{id}/delete", new { }), token)).Dispose();

    /// <summary>
    /// A null tracking number or photo is sent as an empty string, so the body always carries both
    /// fields.
    /// </summary>
    public async Task UpdateSubTicketTrackingAsync(long id, string trackingNumber, string? trackingPhoto = null, CancellationToken token = default)
        => (await SendWithOptionalReloginAsync(this.CreateJsonRequest(System.Net.Http.HttpMethod.Post, $"api/client/sub-tickets/{id}/tracking", new { trackingNumber = trackingNumber ?? string.Empty, trackingPhoto = trackingPhoto ?? string.Empty }), token)).Dispose();

    /// <summary>
    /// Normalises the filters and then builds one GET path through BuildCustomerListPath. A blank
    /// level, tax level, start date or end date becomes "all", and any other value is trimmed. For
    /// example, level "  vip " gives "vip" and level null gives "all". The keyword is only trimmed,
    /// so a blank keyword is sent as an empty string. The nullable id and flag filters are passed
    /// through unchanged.
    /// </summary>
    public async Task<CustomerListResponse> GetCustomersAsync(
        string keyword,
        string level,
        bool? bookkeepingOnly,
        int page,
        int pageSize,
        string? taxLevel = null,
        string? startDate = null,
        string? endDate = null,
        long? managerId = null,
        long? industryId = null,
        long? accountantId = null,
        bool? newThisMonth = null,
        bool? deal = null,
        bool? active = null,
        bool? inactive = null,
        CancellationToken token = default)
    {
        var trimmedKeyword = (keyword ?? string.Empty).Trim();
        var trimmedLevel = string.IsNullOrWhiteSpace(level) ? "all" : level.Trim();
        var trimmedTaxLevel = string.IsNullOrWhiteSpace(taxLevel) ? "all" : taxLevel!.Trim();
        var trimmedStartDate = string.IsNullOrWhiteSpace(startDate) ? "all" : startDate!.Trim();
        var trimmedEndDate = string.IsNullOrWhiteSpace(endDate) ? "all" : endDate!.Trim();
        var response = await SendAsync(this.CreateRequest(System.Net.Http.HttpMethod.Get, BuildCustomerListPath(trimmedKeyword, trimmedLevel, bookkeepingOnly, page, pageSize, trimmedTaxLevel, trimmedStartDate, trimmedEndDate, managerId, industryId, accountantId, newThisMonth, deal, active, inactive)), token);
        var jsonPath = System.IO.Path.Combine(System.IO.Path.GetTempPath(), baa.dvb.gl() + baa.dvb.gm());
        // The raw response is saved before EnsureSuccessStatusCode, so error responses are
        // captured as well. Each call overwrites the one file in the temp folder; a call that
        // finds it being written by another goes on without it.
        try { await System.IO.File.WriteAllTextAsync(jsonPath, await CreateResponsePreviewAsync(response, token), Encoding.UTF8, token); } catch (IOException) { }
        response.EnsureSuccessStatusCode();
        // A body of literal JSON null gives a fresh CustomerListResponse rather than null.
        var payload = await response.Content.ReadFromJsonAsync<CustomerListResponse>(cancellationToken: token) ?? new CustomerListResponse();
        // After this line the list is non-null: an answer without data gives an empty list.
        return payload.Data is null ? payload with { Data = [] } : payload;
    }

    /// <summary>
    /// The trimmed keyword is URI-escaped and appended to a fixed prefix. For example, " A B "
    /// becomes "A%20B". A null or blank keyword still sends a request, with nothing appended.
    /// </summary>
    public async Task<IReadOnlyList<CustomerLookupOption>> SearchCustomerNamesAsync(string? keyword, CancellationToken token = default)
    {
        var trimmedKeyword = (keyword ?? string.Empty).Trim();
        var path = baa.dvb.hj() + Uri.EscapeDataString(trimmedKeyword);
        using var response = await this.SendAsync(this.CreateRequest(System.Net.Http.HttpMethod.Get, path), token);
        response.EnsureSuccessStatusCode();
        // A null body gives an empty list, so callers never get null back.
        return await response.Content.ReadFromJsonAsync<List<CustomerLookupOption>>(cancellationToken: token) ?? [];
    }

    public async Task<IReadOnlyList<IndustryItem>> GetIndustriesAsync(CancellationToken token = default)
    {
        using var request = this.CreateRequest(System.Net.Http.HttpMethod.Get, baa.dvb.hk());
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<IndustryItem>>(cancellationToken: token) ?? [];
    }

    /// <summary>
    /// The id is sent as given, including null. A null name becomes an empty string, and parentId
    /// is always included.
    /// </summary>
    public async Task SaveIndustryAsync(long? id, string name, long parentId, CancellationToken token = default)
    {
        using var request = this.CreateJsonRequest(System.Net.Http.HttpMethod.Post, baa.dvb.hl(), new
        {
            id,
            name = name ?? string.Empty,
            parentId
        });
        // Write operations such as this one go through SendWithOptionalReloginAsync, while most
        // reads here use SendAsync.
        using var response = await SendWithOptionalReloginAsync(request, token);
        response.EnsureSuccessStatusCode();
    }

    public async Task DeleteIndustryAsync(long id, CancellationToken token = default)
    {
        using var request = this.CreateJsonRequest(System.Net.Http.HttpMethod.Post, baa.dvb.hm(), new { id });
        using var response = await SendWithOptionalReloginAsync(request, token);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// A null body gives a default CustomerStatisticsResult instead of null.
    /// </summary>
    public async Task<CustomerStatisticsResult> GetCustomerStatisticsAsync(CancellationToken token = default)
    {
        using var request = this.CreateRequest(System.Net.Http.HttpMethod.Get, baa.dvb.hn());
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<CustomerStatisticsResult>(cancellationToken: token) ?? new CustomerStatisticsResult();
    }

    /// <summary>
    /// This method and the three after it share one shape: a GET on a different fixed path,
    /// deserialized into a list of CustomerManagerOption. A null body gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<CustomerManagerOption>> GetCustomerManagerOptionsAsync(CancellationToken token = default)
    {
        using var request = this.CreateRequest(System.Net.Http.HttpMethod.Get, baa.dvb.ho());
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<CustomerManagerOption>>(cancellationToken: token) ?? [];
    }

    public async Task<IReadOnlyList<CustomerManagerOption>> GetCustomerAccountantOptionsAsync(CancellationToken token = default)
    {
        using var request = this.CreateRequest(System.Net.Http.HttpMethod.Get, baa.dvb.hp());
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<CustomerManagerOption>>(cancellationToken: token) ?? [];
    }

    public async Task<IReadOnlyList<CustomerManagerOption>> GetCustomerAccountantAssignmentOptionsAsync(CancellationToken token = default)
    {
        using var request = this.CreateRequest(System.Net.Http.HttpMethod.Get, baa.dvb.hq());
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<CustomerManagerOption>>(cancellationToken: token) ?? [];
    }

    public async Task<IReadOnlyList<CustomerManagerOption>> GetCustomerTransferManagerOptionsAsync(CancellationToken token = default)
    {
        using var request = this.CreateRequest(System.Net.Http.HttpMethod.Get, baa.dvb.hr());
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<CustomerManagerOption>>(cancellationToken: token) ?? [];
    }

    /// <summary>
    /// A null rows list is posted as an empty array. A null body gives a default
    /// CustomerImportResult.
    /// </summary>
    public async Task<CustomerImportResult> ImportCustomersAsync(List<CustomerCreateRequest> rows, CancellationToken token = default)
    {
        using var request = this.CreateJsonRequest(System.Net.Http.HttpMethod.Post, baa.dvb.hs(), new { rows = rows ?? [] });
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<CustomerImportResult>(cancellationToken: token) ?? new CustomerImportResult();
    }

    /// <summary>
    /// Uploads one local file as multipart form data and returns the server's import summary. A
    /// blank path throws InvalidOperationException before any file is opened. A missing or
    /// unreadable file makes File.OpenRead throw.
    /// </summary>
    public async Task<CustomerImportResult> ImportCustomerFileAsync(string filePath, CancellationToken token = default)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new InvalidOperationException(baa.dvb.ht());
        }

        using var content = new MultipartFormDataContent();
        using var stream = File.OpenRead(filePath);
        var fileName = Path.GetFileName(filePath);
        var streamContent = new StreamContent(stream);
        streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(baa.dvb.hu());
        // The file part is sent under a fixed form-field name, with the file's own name taken from
        // the path.
        content.Add(streamContent, baa.dvb.hv(), fileName);

        using var request = this.CreateRequest(System.Net.Http.HttpMethod.Post, baa.dvb.hw());
        request.Content = content;
        using var response = await this.SendAsync(request, token);
        // As in GetCustomersAsync, the raw response is saved to one fixed temp file before the
        // status check, and an IOException while saving is ignored.
        var jsonPath = Path.Combine(Path.GetTempPath(), baa.dvb.hx() + baa.dvb.hy());
        try { await File.WriteAllTextAsync(jsonPath, await CreateResponsePreviewAsync(response, token), Encoding.UTF8, token); } catch (IOException) { }
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<CustomerImportResult>(cancellationToken: token) ?? new CustomerImportResult();
    }

    /// <summary>
    /// Returns how many customers the server reports as moved. A blank transferType becomes
    /// "manager", and any other value is trimmed. newAgentUserId is sent even when it is null.
    /// </summary>
    public async Task<int> BatchTransferCustomersAsync(
        List<long> customerIds,
        long newManagerId,
        string transferType = "manager",
        long? newAgentUserId = null,
        CancellationToken token = default)
    {
        var payload = new
        {
            customerIds = customerIds ?? [],
            newManagerId,
            transferType = string.IsNullOrWhiteSpace(transferType) ? "manager" : transferType.Trim(),
            newAgentUserId
        };
        using var request = this.CreateJsonRequest(System.Net.Http.HttpMethod.Post, baa.dvb.hz(), payload);
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        // The body is parsed by hand so the count can be read from either of two property names.
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        // The first property is used only when it is present and fits in an Int32. Otherwise the
        // second is tried in the same way.
        if (document.RootElement.TryGetProperty(baa.dvb.ia(), out var updated) &&
            updated.TryGetInt32(out var value))
        {
            return value;
        }

        if (document.RootElement.TryGetProperty(baa.dvb.ib(), out var legacyUpdated) &&
            legacyUpdated.TryGetInt32(out var legacyValue))
        {
            return legacyValue;
        }

        // When neither property gives a count, the count of ids the caller passed is returned,
        // duplicates included. For example, three ids give 3, and a null list gives 0.
        return customerIds?.Count ?? 0;
    }

    public async Task<IReadOnlyList<CustomerAgentOption>> GetCustomerAgentOptionsAsync(CancellationToken token = default)
    {
        using var request = this.CreateRequest(System.Net.Http.HttpMethod.Get, baa.dvb.ic());
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<CustomerAgentOption>>(cancellationToken: token) ?? [];
    }

    /// <summary>
    /// A null id list is posted as an empty array. primaryCustomerId is sent as given.
    /// </summary>
    public async Task<CustomerMergeEnvelope> MergeCustomersAsync(List<long> customerIds, long primaryCustomerId, CancellationToken token = default)
    {
        var payload = new
        {
            customerIds = customerIds ?? [],
            primaryCustomerId
        };
        using var request = this.CreateJsonRequest(System.Net.Http.HttpMethod.Post, baa.dvb.id(), payload);
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<CustomerMergeEnvelope>(cancellationToken: token) ?? new CustomerMergeEnvelope();
    }

    /// <summary>
    /// The keyword is trimmed, escaped and appended to the path in the same way as in
    /// SearchCustomerNamesAsync.
    /// </summary>
    public async Task<IReadOnlyList<ClaimableCustomerRow>> GetClaimableCustomersAsync(string keyword, CancellationToken token = default)
    {
        var trimmedKeyword = (keyword ?? string.Empty).Trim();
        using var request = this.CreateRequest(System.Net.Http.HttpMethod.Get, baa.dvb.ie() + Uri.EscapeDataString(trimmedKeyword));
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<ClaimableCustomerRow>>(cancellationToken: token) ?? [];
    }

    public async Task ClaimCustomerAsync(long id, CancellationToken token = default)
    {
        using var request = this.CreateJsonRequest(System.Net.Http.HttpMethod.Post, baa.dvb.@if(), new { id });
        using var response = await SendWithOptionalReloginAsync(request, token);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Posts the body that BuildCustomerPayload makes from the request and returns the new
    /// customer's id.
    /// </summary>
    public async Task<long> CreateCustomerAsync(CustomerCreateRequest request, CancellationToken token = default)
    {
        using var httpRequest = this.CreateJsonRequest(System.Net.Http.HttpMethod.Post, baa.dvb.ig(), BuildCustomerPayload(request));
        using var response = await SendWithOptionalReloginAsync(httpRequest, token);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        // The id is read from the first property if it holds an Int64, and from the second if it
        // does not.
        if (document.RootElement.TryGetProperty(baa.dvb.ih(), out var idElement) && idElement.TryGetInt64(out var id))
        {
            return id;
        }

        if (document.RootElement.TryGetProperty(baa.dvb.ii(), out var legacyIdElement) && legacyIdElement.TryGetInt64(out var legacyId))
        {
            return legacyId;
        }

        // A return of 0 means neither property gave an id, even though the call itself succeeded.
        return 0;
    }

    /// <summary>
    /// The customer id is appended straight to the path. Success needs a true value in at least one
    /// of two response properties. If both are missing or not true, InvalidOperationException is
    /// thrown, even after a 2xx status.
    /// </summary>
    public async Task UpdateCustomerAsync(long id, CustomerCreateRequest request, CancellationToken token = default)
    {
        using var httpRequest = this.CreateJsonRequest(System.Net.Http.HttpMethod.Post, baa.dvb.ij() + id, BuildCustomerPayload(request));
        using var response = await SendWithOptionalReloginAsync(httpRequest, token);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        var updated = document.RootElement.TryGetProperty(baa.dvb.ik(), out var updatedElement) && updatedElement.TryGetBoolean(out var updatedFlag) && updatedFlag;
        var legacyUpdated = document.RootElement.TryGetProperty(baa.dvb.il(), out var legacyUpdatedElement) && legacyUpdatedElement.TryGetBoolean(out var legacyFlag) && legacyFlag;
        if (!updated && !legacyUpdated)
        {
            throw new InvalidOperationException(baa.dvb.im());
        }
    }

    /// <summary>
    /// Returns null when the body reports failure or carries no data. Otherwise the detail is
    /// deserialized with the shared _json options.
    /// </summary>
    public async Task<CustomerDetail?> GetCustomerAsync(long id, CancellationToken token = default)
    {
        using var request = this.CreateRequest(System.Net.Http.HttpMethod.Get, baa.dvb.@in() + id);
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        var root = document.RootElement;
        // If the first status property exists, the call succeeds unless its string equals one
        // fixed value. If it is absent, the call succeeds only when the second property exists and
        // differs from its own fixed value. So a body with neither property, such as {}, gives
        // null.
        var success = root.TryGetProperty(baa.dvb.io(), out var successElement) ? successElement.GetString() != baa.dvb.ip() : root.TryGetProperty(baa.dvb.iq(), out var legacySuccessElement) && legacySuccessElement.GetString() != baa.dvb.ir();
        if (!success)
        {
            return null;
        }

        // Data is taken from the first property if present, then the second. If neither exists,
        // the default JsonElement has kind Undefined and no detail is made.
        var data = root.TryGetProperty(baa.dvb.@is(), out var dataElement) ? dataElement : root.TryGetProperty(baa.dvb.it(), out var legacyDataElement) ? legacyDataElement : default;
        var detail = data.ValueKind != System.Text.Json.JsonValueKind.Undefined ? data.Deserialize<CustomerDetail>(_json) : null;
        if (detail is not null)
        {
            // The neighbour ids are filled only from numeric values that fit in Int64. A missing,
            // string or oversized value gives 0.
            detail.nextCustomerId = root.TryGetProperty(baa.dvb.iu(), out var nextId) && nextId.ValueKind == System.Text.Json.JsonValueKind.Number && nextId.TryGetInt64(out var nextValue) ? nextValue : 0;
            detail.previousCustomerId = root.TryGetProperty(baa.dvb.iv(), out var previousId) && previousId.ValueKind == System.Text.Json.JsonValueKind.Number && previousId.TryGetInt64(out var previousValue) ? previousValue : 0;
        }

        return detail;
    }

    /// <summary>
    /// Sends the file kind as a plain form field, followed by the file itself, to a path built from
    /// the customer id. A blank filePath throws before the file is opened. A null fileKind makes
    /// the StringContent constructor throw.
    /// </summary>
    public async Task UploadCustomerFileAsync(long customerId, string fileKind, string filePath, CancellationToken token = default)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            throw new InvalidOperationException(baa.dvb.iw());
        }

        using var content = new MultipartFormDataContent();
        using var stream = File.OpenRead(filePath);
        var fileName = Path.GetFileName(filePath);
        var streamContent = new StreamContent(stream);
        streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue(baa.dvb.ix());
        content.Add(new StringContent(fileKind), baa.dvb.iy());
        content.Add(streamContent, baa.dvb.iz(), fileName);

        using var request = this.CreateRequest(System.Net.Http.HttpMethod.Post, baa.dvb.ja() + customerId + baa.dvb.jb());
        request.Content = content;
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Decides whether a customer asset URL may be requested and returns it as a Uri. An absolute
    /// URL must use https, or InvalidDataException is thrown. Any other URL is kept as relative
    /// text. It must either be the per-customer prefix followed by a positive integer, or begin
    /// with a second fixed prefix. Otherwise it is rejected.
    /// </summary>
    private static Uri ResolveCustomerAssetUri(long customerId, string url)
    {
        // The leading-slash test keeps rooted paths out of the absolute branch, because
        // Uri.TryCreate can parse them as absolute file URIs on Unix-like systems.
        if (!url.StartsWith('/') && Uri.TryCreate(url, UriKind.Absolute, out var absoluteUri))
        {
            if (absoluteUri.Scheme != Uri.UriSchemeHttps)
            {
                throw new InvalidDataException(baa.dvb.gJ());
            }

            return absoluteUri;
        }

        // The per-customer prefix embeds the customer id, so an attachment path made for one
        // customer does not match another customer's prefix.
        var fileDownloadPrefix = $"{baa.dvb.gj()}{customerId}{baa.dvb.gK()}";
        // NumberStyles.None accepts digits only, with no sign or spaces. For customer 42, the
        // prefix followed by "17" passes. A tail of "-5", "0" or "17x" fails here, so the URL must
        // then start with the fallback prefix instead.
        if (!url.StartsWith(fileDownloadPrefix, StringComparison.Ordinal) ||
            !long.TryParse(url.AsSpan(fileDownloadPrefix.Length), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var attachmentId) ||
            attachmentId <= 0)
        {
            if (!url.StartsWith(baa.dvb.gk(), StringComparison.Ordinal))
            {
                throw new InvalidDataException(baa.dvb.gL());
            }
        }

        // The text is kept unchanged, and ToString on this relative Uri gives the same string back
        // to the callers.
        return new Uri(url, UriKind.Relative);
    }

    /// <summary>
    /// Checks the URL with ResolveCustomerAssetUri, then reads the whole body into memory as bytes.
    /// </summary>
    public async Task<byte[]> ReadCustomerImageAsync(long customerId, string url, CancellationToken token = default)
    {
        var absoluteUri = ResolveCustomerAssetUri(customerId, url);
        using var request = this.CreateRequest(System.Net.Http.HttpMethod.Get, absoluteUri.ToString());
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync(token);
    }

    /// <summary>
    /// Downloads a checked customer asset into a temp subfolder and returns the new file's path.
    /// </summary>
    public async Task<string> DownloadCustomerFileAsync(long customerId, string url, CancellationToken token = default)
    {
        var absoluteUri = ResolveCustomerAssetUri(customerId, url);
        using var request = this.CreateRequest(System.Net.Http.HttpMethod.Get, absoluteUri.ToString());
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        var bytes = await response.Content.ReadAsByteArrayAsync(token);
        var mediaType = response.Content.Headers.ContentType?.MediaType ?? baa.dvb.ji();
        // The extension comes from the response media type first, then from the URL, then from a
        // fixed fallback.
        var extension = MimeMappings.GetExtensionFromContentType(mediaType) ?? MimeMappings.GetExtensionFromUrl(absoluteUri.ToString()) ?? baa.dvb.jj();
        var tempDirectory = Path.Combine(Path.GetTempPath(), baa.dvb.jk());
        Directory.CreateDirectory(tempDirectory);
        // The file name joins the customer id with DateTime.Now.Ticks, so repeated downloads of
        // the same asset get separate files instead of overwriting one.
        var tempFile = Path.Combine(tempDirectory, $"{baa.dvb.jl()}{customerId}{baa.dvb.jm()}{DateTime.Now.Ticks}{extension}");
        await File.WriteAllBytesAsync(tempFile, bytes, token);
        return tempFile;
    }

    public async Task<CustomerBusinessRecords> GetCustomerBusinessRecordsAsync(long id, CancellationToken token = default)
    {
        using var request = this.CreateRequest(System.Net.Http.HttpMethod.Get, baa.dvb.jn() + id + baa.dvb.jo());
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        // A null body gives a record whose seven lists are all empty, not null.
        return await response.Content.ReadFromJsonAsync<CustomerBusinessRecords>(cancellationToken: token) ?? new CustomerBusinessRecords([], [], [], [], [], [], []);
    }

    public async Task<CustomerArchiveDetailRecord?> GetCustomerArchiveDetailAsync(long customerId, long archiveId, CancellationToken token = default)
    {
        // customerId and archiveId are put straight into the path. No range check is made on
        // either.
        using var request = this.CreateRequest(System.Net.Http.HttpMethod.Get, $"{baa.dvb.jn()}{customerId}/documents/{archiveId}");
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        // A body of null means the archive no longer exists.
        return await response.Content.ReadFromJsonAsync<CustomerArchiveDetailRecord>(cancellationToken: token);
    }

    /// <summary>
    /// Runs two requests. First it posts the document key and file name and reads a JSON answer.
    /// Then it fetches the URL that answer holds and saves the bytes to a temp file whose path is
    /// returned.
    /// </summary>
    public async Task<string> DownloadCustomerReceivedDocumentAsync(long customerId, string documentKey, string fileName, CancellationToken token = default)
    {
        using var request = this.CreateRequest(
            System.Net.Http.HttpMethod.Post,
            baa.dvb.jn() + customerId + baa.dvb.mz(),
            new
            {
                documentKey,
                fileName
            });
        using var response = await this.SendAsync(request, token);
        // The preview is written to disk before any status check, so failed calls leave it
        // too. This method never calls EnsureSuccessStatusCode. Errors come from the parsed body
        // or from the final throw.
        var preview = await CreateResponsePreviewAsync(response, token);
        var jsonPath = Path.Combine(Path.GetTempPath(), baa.dvb.na() + baa.dvb.nb());
        try { await File.WriteAllTextAsync(jsonPath, preview, Encoding.UTF8, token); } catch (IOException) { }

        // The rest of the method acts only when the parsed preview is a JSON object.
        var rootElement = ParseResponsePreview(preview);
        if (rootElement.ValueKind == JsonValueKind.Object)
        {
            // The call is treated as failed when the status property is present and either
            // differs, ignoring case, from the expected value, or a success property is JSON
            // false.
            if (rootElement.TryGetProperty(baa.dvb.nc(), out var statusElement) &&
                (!string.Equals(statusElement.GetString(), baa.dvb.nd(), StringComparison.OrdinalIgnoreCase) ||
                 (rootElement.TryGetProperty(baa.dvb.ne(), out var successElement) && successElement.ValueKind == JsonValueKind.False)))
            {
                var message = rootElement.TryGetProperty(baa.dvb.nf(), out var messageElement) ? messageElement.GetString() : string.Empty;
                var dataJson = rootElement.TryGetProperty(baa.dvb.ng(), out var dataElement) ? dataElement.GetString() : string.Empty;
                // The error text joins the message and data strings and leaves out blank ones. For
                // example, message "bad" with a blank data string gives just "bad". If both are
                // blank, the message is empty.
                throw new InvalidOperationException(string.Join(baa.dvb.nh(), new[] { message, dataJson }.Where(item => !string.IsNullOrWhiteSpace(item))));
            }

            if (rootElement.TryGetProperty(baa.dvb.jo(), out var dataElement2) && dataElement2.ValueKind == JsonValueKind.Object)
            {
                // The URL must be a non-blank string inside the data object, or
                // InvalidOperationException is thrown.
                var downloadUrl = dataElement2.TryGetProperty(baa.dvb.ni(), out var urlElement) ? urlElement.GetString() : null;
                if (string.IsNullOrWhiteSpace(downloadUrl))
                {
                    throw new InvalidOperationException(baa.dvb.nk());
                }

                // The download URL from the answer is passed straight to CreateRequest.
                using var downloadRequest = this.CreateRequest(System.Net.Http.HttpMethod.Get, downloadUrl);
                using var downloadResponse = await this.SendAsync(downloadRequest, token);
                downloadResponse.EnsureSuccessStatusCode();
                var bytes = await downloadResponse.Content.ReadAsByteArrayAsync(token);
                // If the response has no Content-Type header, application/octet-stream is used to
                // look up the extension.
                var mediaType = downloadResponse.Content.Headers.ContentType?.MediaType ?? "application/octet-stream";
                var extension = MimeMappings.GetExtensionFromContentType(mediaType) ?? MimeMappings.GetExtensionFromUrl(downloadUrl) ?? baa.dvb.nl();
                var tempDirectory = Path.Combine(Path.GetTempPath(), baa.dvb.nm());
                Directory.CreateDirectory(tempDirectory);
                // The file name carries the customer id, the document key and the current ticks,
                // so each call writes a new file.
                var tempFile = Path.Combine(tempDirectory, $"{baa.dvb.no()}{customerId}{baa.dvb.np()}{documentKey}{baa.dvb.nq()}{DateTime.Now.Ticks}{extension}");
                await File.WriteAllBytesAsync(tempFile, bytes, token);
                return tempFile;
            }
        }

        // Reached when the answer is not an object, or when it is an object with neither an error
        // status nor a data object.
        throw new InvalidOperationException(baa.dvb.nr());
    }

    /// <summary>
    /// Uses the same two-property success test as GetCustomerAsync. Unlike that method, failure or
    /// a missing data object gives four zero totals instead of null.
    /// </summary>
    public async Task<CustomerDetailStats> GetCustomerStatsAsync(long id, CancellationToken token = default)
    {
        using var request = this.CreateRequest(System.Net.Http.HttpMethod.Get, baa.dvb.ns() + id + baa.dvb.nt());
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        var success = document.RootElement.TryGetProperty(baa.dvb.io(), out var statusElement)
            ? statusElement.GetString() != baa.dvb.ip()
            : document.RootElement.TryGetProperty(baa.dvb.iq(), out var legacyStatusElement) && legacyStatusElement.GetString() != baa.dvb.ir();
        if (!success)
        {
            return new CustomerDetailStats(0, 0, 0, 0);
        }

        var data = document.RootElement.TryGetProperty(baa.dvb.@is(), out var dataElement) ? dataElement : document.RootElement.TryGetProperty(baa.dvb.it(), out var legacyDataElement) ? legacyDataElement : default;
        // The data object holds the four totals that the detail dialog shows.
        return data.ValueKind == JsonValueKind.Object ? data.Deserialize<CustomerDetailStats>(_json) ?? new CustomerDetailStats(0, 0, 0, 0) : new CustomerDetailStats(0, 0, 0, 0);
    }

    /// <summary>
    /// Posts the enabled flag, then requires one of two status properties to equal its expected
    /// value. If neither does, it throws with the message property's text, or with a fixed default
    /// when that property is missing or null.
    /// </summary>
    public async Task UpdateCustomerSalesFixedCommissionAsync(long id, bool enabled, CancellationToken token = default)
    {
        var payload = new { salesFixedCommissionEnabled = enabled };
        using var request = this.CreateJsonRequest(System.Net.Http.HttpMethod.Post, $"api/customers/{id}/sales-fixed-commission", payload);
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();

        // Both the status check and the JSON parse must pass; a 2xx response can still throw here.
        var content = await response.Content.ReadAsStringAsync(token);
        var preview = ExtractResponsePreview(content);
        var success = preview.TryGetProperty(baa.dvb.io(), out var finalStatus) && finalStatus.GetString() == baa.dvb.st();
        var legacySuccess = preview.TryGetProperty(baa.dvb.sv(), out var legacyStatus) && legacyStatus.GetString() == baa.dvb.sw();
        if (!success && !legacySuccess)
        {
            var message = preview.TryGetProperty(baa.dvb.sx(), out var finalMessage) ? finalMessage.GetString() ?? baa.dvb.sy() : baa.dvb.sy();
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// The request is built directly as an HttpRequestMessage with no body, not through
    /// CreateRequest.
    /// </summary>
    public async Task<CustomerCompanyStatusSyncResult> SyncCustomerCompanyStatusAsync(long id, CancellationToken token = default)
    {
        using var request = new HttpRequestMessage(System.Net.Http.HttpMethod.Post, $"api/customers/{id}/company-status/sync");
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();

        var content = await response.Content.ReadAsStringAsync(token);
        var preview = ExtractResponsePreview(content);
        // The result is read before the success check, so a failed call discards it. Web
        // serializer defaults match property names without regard to case.
        var result = preview.ValueKind == JsonValueKind.Object && preview.TryGetProperty(baa.dvb.de1(), out var dataElement) && dataElement.ValueKind == JsonValueKind.Object
            ? JsonSerializer.Deserialize<CustomerCompanyStatusSyncResult>(dataElement.GetRawText(), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new CustomerCompanyStatusSyncResult()
            : new CustomerCompanyStatusSyncResult();
        // Success means either a numeric code of 0 under the first property, or a status string
        // equal, ignoring case, to the expected value.
        var success = preview.ValueKind == JsonValueKind.Object &&
            ((preview.TryGetProperty(baa.dvb.io(), out var finalCodeElement) && finalCodeElement.TryGetInt32(out var finalCode) && finalCode == 0) ||
             (preview.TryGetProperty(baa.dvb.nc(), out var statusElement) && string.Equals(statusElement.GetString(), baa.dvb.nd(), StringComparison.OrdinalIgnoreCase)));
        if (!success)
        {
            var message = preview.ValueKind == JsonValueKind.Object && preview.TryGetProperty(baa.dvb.sx(), out var messageElement) ? messageElement.GetString() : baa.dvb.sy();
            // A blank or missing message falls back to the fixed default text.
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(message) ? baa.dvb.sy() : message);
        }

        return result;
    }

    /// <summary>
    /// Non-positive ids are dropped and duplicates removed before sending. For example, [5, 0, 5,
    /// -2, 7] becomes [5, 7]. If nothing is left, no request is sent and an empty list is returned.
    /// A null list makes Where throw.
    /// </summary>
    public async Task<IReadOnlyList<CustomerCompanyStatusSyncItem>> SyncCustomerCompanyStatusBatchAsync(IReadOnlyList<long> customerIds, CancellationToken token = default)
    {
        var ids = customerIds.Where(x => x > 0).Distinct().ToArray();
        if (ids.Length == 0)
        {
            return [];
        }

        using var request = new HttpRequestMessage(System.Net.Http.HttpMethod.Post, baa.dvb.sz())
        {
            Content = new StringContent(JsonSerializer.Serialize(new { customerIds = ids }), Encoding.UTF8, baa.dvb.ta())
        };
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();

        var content = await response.Content.ReadAsStringAsync(token);
        var preview = ExtractResponsePreview(content);
        // Any answer that is not shaped as an object with a data object holding an items array
        // gives an empty list, without an exception or a status check on the body.
        if (preview.ValueKind != JsonValueKind.Object ||
            !preview.TryGetProperty(baa.dvb.de1(), out var dataElement) ||
            dataElement.ValueKind != JsonValueKind.Object ||
            !dataElement.TryGetProperty(baa.dvb.ml(), out var itemsElement) ||
            itemsElement.ValueKind != JsonValueKind.Array)
        {
            return [];
        }

        return JsonSerializer.Deserialize<List<CustomerCompanyStatusSyncItem>>(itemsElement.GetRawText(), new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? [];
    }

    /// <summary>
    /// contractId comes after the CancellationToken, so callers must name it or pass a token before
    /// it. A blank status becomes "all".
    /// </summary>
    public async Task<IReadOnlyList<CustomerContractMonitorItem>> GetCustomerContractsAsync(
        string keyword,
        string status,
        int page,
        int limit,
        CancellationToken token = default,
        long? contractId = null)
    {
        var trimmedKeyword = (keyword ?? string.Empty).Trim();
        var trimmedStatus = string.IsNullOrWhiteSpace(status) ? "all" : status.Trim();
        var path = BuildCustomerContractPath(trimmedKeyword, trimmedStatus, page, limit, contractId);
        using var response = await this.SendAsync(this.CreateRequest(System.Net.Http.HttpMethod.Get, path), token);
        response.EnsureSuccessStatusCode();

        using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(token));
        var root = document.RootElement;
        // When a positive contractId is given, and the answer holds a single contract object whose
        // id matches it, only that contract is returned. Otherwise the method falls through to the
        // list form.
        if (contractId.HasValue &&
            contractId.Value > 0 &&
            root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty(baa.dvb.tz(), out var contractElement) &&
            contractElement.ValueKind == JsonValueKind.Object &&
            contractElement.TryGetProperty(baa.dvb.ua(), out var singleId) &&
            singleId.TryGetInt64(out var actualSingleId) &&
            actualSingleId == contractId.Value)
        {
            var singleItem = ParseCustomerContractMonitorItem(contractElement);
            // If the single contract cannot be parsed, the result is an empty list, not an
            // exception.
            return singleItem is null ? [] : [singleItem];
        }

        var items = new List<CustomerContractMonitorItem>();
        if (root.TryGetProperty(baa.dvb.ub(), out var itemsElement) && itemsElement.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in itemsElement.EnumerateArray())
            {
                // Entries that ParseCustomerContractMonitorItem returns null for are skipped, so
                // the list may be shorter than the array in the answer.
                if (ParseCustomerContractMonitorItem(item) is { } parsedItem)
                {
                    items.Add(parsedItem);
                }
            }
        }

        return items;
    }

    /// <summary>
    /// Reading and adding follow records use the same path: a GET here and a POST in
    /// AddCustomerFollowAsync.
    /// </summary>
    public async Task<IReadOnlyList<CustomerFollow>> GetCustomerFollowsAsync(long id, CancellationToken token = default)
    {
        using var request = this.CreateRequest(System.Net.Http.HttpMethod.Get, baa.dvb.uc() + id + baa.dvb.ud());
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<CustomerFollow>>(cancellationToken: token) ?? [];
    }

    /// <summary>
    /// Null content is posted as an empty string. This write goes through SendAsync, not the
    /// relogin variant.
    /// </summary>
    public async Task AddCustomerFollowAsync(long id, string content, CancellationToken token = default)
    {
        using var request = this.CreateJsonRequest(System.Net.Http.HttpMethod.Post, baa.dvb.uc() + id + baa.dvb.ud(), new { content = content ?? string.Empty });
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
    }

    public async Task<IReadOnlyList<CustomerFollowPlan>> GetCustomerFollowPlansAsync(long id, CancellationToken token = default)
    {
        using var request = this.CreateRequest(System.Net.Http.HttpMethod.Get, baa.dvb.ue() + id + baa.dvb.ud());
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<CustomerFollowPlan>>(cancellationToken: token) ?? [];
    }

    /// <summary>
    /// followAt is formatted with a fixed pattern and the invariant culture, as given, with no
    /// time-zone conversion. Null title or note become empty strings. The path uses a different
    /// prefix and suffix from the GET in GetCustomerFollowPlansAsync.
    /// </summary>
    public async Task AddCustomerFollowPlanAsync(long id, string title, string note, DateTime followAt, CancellationToken token = default)
    {
        using var request = this.CreateJsonRequest(System.Net.Http.HttpMethod.Post, baa.dvb.uf() + id + baa.dvb.ug(), new
        {
            title = title ?? string.Empty,
            note = note ?? string.Empty,
            followAt = followAt.ToString(baa.dvb.uh(), System.Globalization.CultureInfo.InvariantCulture)
        });
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// The path is built from the customer id and plan id joined by fixed pieces. The body is an
    /// empty JSON object.
    /// </summary>
    public async Task CompleteCustomerFollowPlanAsync(long id, long planId, CancellationToken token = default)
    {
        using var request = this.CreateJsonRequest(System.Net.Http.HttpMethod.Post, baa.dvb.ue() + id + baa.dvb.ui() + planId + baa.dvb.uj(), new { });
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
    }

    public async Task<IReadOnlyList<SystemConfigItem>> GetSystemConfigAsync(CancellationToken token = default)
    {
        using var request = this.CreateRequest(System.Net.Http.HttpMethod.Get, baa.dvb.uk());
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<SystemConfigItem>>(cancellationToken: token) ?? [];
    }

    /// <summary>
    /// Passes the item to CreateRequest as a third argument, rather than to CreateJsonRequest as
    /// the department save does.
    /// </summary>
    public async Task SaveSystemConfigAsync(SystemConfigItem item, CancellationToken token = default)
    {
        using var request = this.CreateRequest(System.Net.Http.HttpMethod.Post, baa.dvb.ul(), item);
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
    }

    public async Task<IReadOnlyList<DepartmentItem>> GetDepartmentsAsync(CancellationToken token = default)
    {
        using var request = this.CreateRequest(System.Net.Http.HttpMethod.Get, baa.dvb.um());
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadFromJsonAsync<List<DepartmentItem>>(cancellationToken: token) ?? [];
    }

    public async Task SaveDepartmentAsync(DepartmentItem item, CancellationToken token = default)
    {
        using var request = this.CreateJsonRequest(System.Net.Http.HttpMethod.Post, baa.dvb.un(), item);
        using var response = await SendWithOptionalReloginAsync(request, token);
        response.EnsureSuccessStatusCode();
    }

    public async Task DeleteDepartmentAsync(long id, CancellationToken token = default)
    {
        using var request = this.CreateJsonRequest(System.Net.Http.HttpMethod.Post, baa.dvb.uo(), new { id });
        using var response = await SendWithOptionalReloginAsync(request, token);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Builds the query string by hand. Page and limit are always sent. The keyword is sent only
    /// when not blank, trimmed and escaped. The department filter is sent whenever it has a value,
    /// including 0. For example, page 2, limit 20, keyword " x " and no department give three
    /// parameters joined by '&amp;'.
    /// </summary>
    public async Task<PositionListResponse> GetPositionsAsync(string? keyword, long? departmentId, int page, int limit, CancellationToken token = default)
    {
        var query = new List<string>
        {
            $"{baa.dvb.up()}{page}",
            $"{baa.dvb.uq()}{limit}"
        };
        if (!string.IsNullOrWhiteSpace(keyword))
        {
            query.Add($"{baa.dvb.ur()}{Uri.EscapeDataString(keyword.Trim())}");
        }
        if (departmentId.HasValue)
        {
            query.Add($"{baa.dvb.us()}{departmentId.Value}");
        }

        using var request = this.CreateRequest(System.Net.Http.HttpMethod.Get, $"{baa.dvb.ut()}{string.Join('&', query)}");
        using var response = await this.SendAsync(request, token);
        response.EnsureSuccessStatusCode();
        // A null body gives a default PositionListResponse.
        return await response.Content.ReadFromJsonAsync<PositionListResponse>(cancellationToken: token) ?? new PositionListResponse();
    }

    /// <summary>
    /// Like SaveSystemConfigAsync, this passes the item to CreateRequest, but sends through
    /// SendWithOptionalReloginAsync.
    /// </summary>
    public async Task SavePositionAsync(PositionItem item, CancellationToken token = default)
    {
        using var request = this.CreateRequest(System.Net.Http.HttpMethod.Post, baa.dvb.uu(), item);
        using var response = await SendWithOptionalReloginAsync(request, token);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Deletion is a POST whose JSON body holds only the id.
    /// </summary>
    public async Task DeletePositionAsync(long id, CancellationToken token = default)
    {
        using var request = this.CreateJsonRequest(System.Net.Http.HttpMethod.Post, baa.dvb.uv(), new { id });
        using var response = await SendWithOptionalReloginAsync(request, token);
        response.EnsureSuccessStatusCode();
    }
}
