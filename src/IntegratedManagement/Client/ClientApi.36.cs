/*
 * Adds read calls to the partial ClientApi for a ticket handling summary, ticket types, ticket
 * lists and today's attendance, plus avatar image loading. Each read call sends a GET through the
 * shared _http client and passes the response to EnsureSuccessAsync before reading the body. It
 * then deserializes a DataEnvelope with the shared _json options and returns its Data. When the
 * body or its Data is null, an empty default is returned instead of null. LoadAvatarAsync takes
 * either a data URI or a URL and returns null on any failure except cancellation.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    public async Task<TicketHandlingSummary> GetTicketHandlingSummaryAsync(
        CancellationToken token)
    {
        using var response = await _http.GetAsync(
            ClientApiPaths.TicketHandlingSummary(),
            token);

        await EnsureSuccessAsync(response, token);

        var envelope = await response.Content
            .ReadFromJsonAsync<DataEnvelope<TicketHandlingSummary>>(_json, token);

        // The fallback uses today's local date, formatted with BusinessDateFormat, and an empty
        // handler list.
        return envelope?.Data ?? new TicketHandlingSummary(
            DateTime.Today.ToString(
                TicketHandlingTextCatalog.BusinessDateFormat),
            new List<TicketHandlerSummary>());
    }
    public async Task<TicketTypeAdminResponse> GetTicketTypesAdminAsync(
        int page,
        int limit,
        string? keyword,
        CancellationToken token)
    {
        // The keyword is trimmed, escaped and sent only when it has non-space text. The limit is
        // sent as pageSize. For example, page 2, limit 20 and keyword " ab c " give
        // "?page=2&pageSize=20&keyword=ab%20c".
        var query =
            "?page=" + page + "&pageSize=" + limit +
            (string.IsNullOrWhiteSpace(keyword)
                ? string.Empty
                : "&keyword=" + Uri.EscapeDataString(keyword.Trim()));

        using var response = await _http.GetAsync(
            ClientApiPaths.TicketTypesAdmin + query,
            token);

        await EnsureSuccessAsync(response, token);

        var envelope = await response.Content
            .ReadFromJsonAsync<DataEnvelope<TicketTypeAdminResponse>>(
                _json,
                token);

        return envelope?.Data ?? new TicketTypeAdminResponse();
    }
    public async Task<IReadOnlyList<TicketTypeItem>> GetTicketTypesCatalogAsync(
        CancellationToken token)
    {
        using var response = await _http.GetAsync(
            ClientApiPaths.TicketTypesCatalog,
            token);

        await EnsureSuccessAsync(response, token);

        var envelope = await response.Content
            .ReadFromJsonAsync<DataEnvelope<List<TicketTypeItem>>>(
                _json,
                token);

        return envelope?.Data ?? new List<TicketTypeItem>();
    }
    public async Task<TicketListResult> GetTicketsAsync(
        string view,
        string sort,
        int page,
        int pageSize,
        string? status,
        string? statusGroup,
        string? customerName,
        string? title,
        long? handlerId,
        long? creatorId,
        long? ticketTypeId,
        string? startDate,
        string? endDate,
        CancellationToken token)
    {
        // view, sort, page and pageSize are sent on every call, so the list is never empty and the
        // "?" below is always followed by parameters.
        var query = new List<string>
        {
            "view=" + Uri.EscapeDataString(view),
            "sort=" + Uri.EscapeDataString(sort),
            "page=" + page,
            "pageSize=" + pageSize
        };

        // status, statusGroup and the dates are escaped as given, while customerName and title
        // below are trimmed first.
        if (!string.IsNullOrWhiteSpace(status))
            query.Add("status=" + Uri.EscapeDataString(status));

        if (!string.IsNullOrWhiteSpace(statusGroup))
            query.Add("statusGroup=" + Uri.EscapeDataString(statusGroup));

        if (!string.IsNullOrWhiteSpace(customerName))
            query.Add("customerName=" + Uri.EscapeDataString(customerName.Trim()));

        if (!string.IsNullOrWhiteSpace(title))
            query.Add("title=" + Uri.EscapeDataString(title.Trim()));

        // Ids go out only when positive, so null, 0 or a negative value all mean no filter; for
        // example, handlerId 15 adds "handlerId=15" and 0 adds nothing.
        if (handlerId.HasValue && handlerId.Value > 0)
            query.Add($"handlerId={handlerId}");

        if (creatorId.HasValue && creatorId.Value > 0)
            query.Add($"creatorId={creatorId}");

        if (ticketTypeId.HasValue && ticketTypeId.Value > 0)
            query.Add($"ticketTypeId={ticketTypeId}");

        if (!string.IsNullOrWhiteSpace(startDate))
            query.Add("startDate=" + Uri.EscapeDataString(startDate));

        if (!string.IsNullOrWhiteSpace(endDate))
            query.Add("endDate=" + Uri.EscapeDataString(endDate));

        using var response = await _http.GetAsync(
            ClientApiPaths.Tickets + "?" + string.Join('&', query),
            token);

        await EnsureSuccessAsync(response, token);

        var envelope = await response.Content
            .ReadFromJsonAsync<DataEnvelope<TicketListResult>>(_json, token);

        return envelope?.Data ?? new TicketListResult();
    }
    public async Task<IReadOnlyList<AttendanceRecord>>
        GetMyTodayAttendanceAsync(
            CancellationToken token)
    {
        using var response = await _http.GetAsync(
            ClientApiPaths.AttendanceMyToday,
            token);

        await EnsureSuccessAsync(
            response,
            token);

        var envelope = await response.Content
            .ReadFromJsonAsync<
                DataEnvelope<List<AttendanceRecord>>>(
                    _json,
                    token);

        return envelope?.Data
            ?? new List<AttendanceRecord>();
    }
    public async Task<Image?> LoadAvatarAsync(
        string? avatar,
        CancellationToken token)
    {
        // A null or blank avatar returns null without any request.
        if (string.IsNullOrWhiteSpace(avatar))
            return null;

        try
        {
            byte[] data;
            if (avatar.StartsWith(
                "data:",
                StringComparison.OrdinalIgnoreCase))
            {
                // In a data URI, everything after the first comma is decoded as base64. Without a
                // comma there is no payload, so null is returned. Invalid base64 throws
                // FormatException, which the catch below turns into null.
                var comma = avatar.IndexOf(',');
                if (comma < 0)
                    return null;

                data = Convert.FromBase64String(
                    avatar[(comma + 1)..]);
            }
            else
            {
                // An absolute URL is used as is. Otherwise the value is resolved against
                // ServerUrl, with its trailing slash removed, plus AvatarBasePath. Leading slashes
                // are stripped from the value so it resolves relative to that base rather than the
                // host root.
                var uri = Uri.TryCreate(
                    avatar,
                    UriKind.Absolute,
                    out var absolute)
                    ? absolute
                    : new Uri(
                        new Uri(
                            ServerUrl.TrimEnd('/')
                            + ClientApiPaths.AvatarBasePath
                        ),
                        avatar.TrimStart('/'));

                using var response = await _http.GetAsync(
                    uri,
                    token);

                // A failed download yields null instead of going through EnsureSuccessAsync.
                if (!response.IsSuccessStatusCode)
                    return null;

                data = await response.Content
                    .ReadAsByteArrayAsync(token);
            }

            // Image.FromStream needs its stream to stay open for the image's lifetime. Copying it
            // into a new Bitmap makes the returned image independent, so the stream and the source
            // image can be disposed here.
            using var stream = new MemoryStream(data);
            using var image = Image.FromStream(stream);
            return new Bitmap(image);
        }
        catch (Exception ex) when (
            ex is not OperationCanceledException)
        {
            // Any failure, whether network, decoding or image format, yields null.
            // OperationCanceledException is excluded from the filter, so cancellation still
            // reaches the caller.
            return null;
        }
    }
}
