using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace IntegratedManagement.Client;

/// <summary>
/// The request builder that the customer, industry, department, position, system-configuration
/// and sub-ticket calls (ClientApi.CustomerManagement.cs) go through. Paths are relative to the server address;
/// bodies are JSON in web (camelCase) form. Answers come back whatever their status: reads check
/// it themselves, writes sent with relogin turn a failure into a ClientApiException.
/// </summary>
internal sealed partial class ClientApi
{
    /// <summary>
    /// A request for the path, resolved against the server address unless it is an absolute URL.
    /// A rooted path ("/x") stays relative: under Mono it would otherwise read as a file URI.
    /// </summary>
    private HttpRequestMessage CreateRequest(HttpMethod method, string path, object? body = null)
    {
        var uri = !path.StartsWith("/", StringComparison.Ordinal) && Uri.TryCreate(path, UriKind.Absolute, out var absolute)
            ? absolute
            : new Uri(path, UriKind.Relative);
        var request = new HttpRequestMessage(method, uri);
        if (body is not null)
        {
            request.Content = JsonContent.Create(body, body.GetType());
        }

        return request;
    }

    private HttpRequestMessage CreateJsonRequest(HttpMethod method, string path, object body)
    {
        var request = CreateRequest(method, path);
        request.Content = JsonContent.Create(body, body?.GetType() ?? typeof(object));
        return request;
    }

    private Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
        _http.SendAsync(request, token);

    /// <summary>
    /// Sends a write. A secure session whose last verification has lapsed is renewed first; with
    /// no secure session the request goes out as it is. A failed status becomes a
    /// ClientApiException carrying the server's message.
    /// </summary>
    private async Task<HttpResponseMessage> SendWithOptionalReloginAsync(HttpRequestMessage request, CancellationToken token)
    {
        if (_secureHandler != null && !ConnectionVerified)
        {
            await HandshakeAsync(token);
        }

        var response = await SendAsync(request, token);
        try
        {
            await EnsureSuccessAsync(response, token);
        }
        catch
        {
            response.Dispose();
            throw;
        }

        return response;
    }

    /// <summary>The answer's body as text; the content stays buffered for a later read.</summary>
    private static Task<string> CreateResponsePreviewAsync(HttpResponseMessage response, CancellationToken token) =>
        response.Content.ReadAsStringAsync(token);

    /// <summary>The root of a JSON text, or an Undefined element when the text is not JSON.</summary>
    private static JsonElement ParseResponsePreview(string preview)
    {
        try
        {
            using var document = JsonDocument.Parse(preview);
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return default;
        }
    }

    private static JsonElement ExtractResponsePreview(string content) => ParseResponsePreview(content);

    private static object BuildCustomerPayload(CustomerCreateRequest request) => request;

    private static string BuildCustomerListPath(string keyword, string level, bool? bookkeepingOnly, int page, int pageSize, string taxLevel,
        string startDate, string endDate, long? managerId, long? industryId, long? accountantId, bool? newThisMonth, bool? deal, bool? active, bool? inactive)
    {
        var query = new List<string>();
        AddQuery(query, "keyword", keyword);
        AddQuery(query, "level", level);
        AddQuery(query, "bookkeepingOnly", bookkeepingOnly);
        AddQuery(query, "page", page);
        AddQuery(query, "pageSize", pageSize);
        AddQuery(query, "taxLevel", taxLevel);
        AddQuery(query, "startDate", startDate);
        AddQuery(query, "endDate", endDate);
        AddQuery(query, "managerId", managerId);
        AddQuery(query, "industryId", industryId);
        AddQuery(query, "accountantId", accountantId);
        AddQuery(query, "newThisMonth", newThisMonth);
        AddQuery(query, "deal", deal);
        AddQuery(query, "active", active);
        AddQuery(query, "inactive", inactive);
        return "api/customers?" + string.Join("&", query);
    }

    private static string BuildCustomerContractPath(string keyword, string status, int page, int limit, long? contractId)
    {
        var query = new List<string>();
        AddQuery(query, "keyword", keyword);
        AddQuery(query, "status", status);
        AddQuery(query, "page", page);
        AddQuery(query, "limit", limit);
        AddQuery(query, "contractId", contractId);
        return "api/customers/contracts?" + string.Join("&", query);
    }

    /// <summary>Adds name=value, escaped, when the value is set; booleans go lower-case.</summary>
    private static void AddQuery(List<string> query, string name, object? value)
    {
        if (value is null)
        {
            return;
        }

        var text = value is bool flag ? (flag ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        query.Add(name + "=" + Uri.EscapeDataString(text));
    }

    /// <summary>A contract row, or null for an element that is not an object.</summary>
    private CustomerContractMonitorItem? ParseCustomerContractMonitorItem(JsonElement item) =>
        item.ValueKind == JsonValueKind.Object ? item.Deserialize<CustomerContractMonitorItem>(_json) : null;
}

internal static class ClientApiJson
{
    /// <summary>True with the value for a JSON true or false; any other kind gives false.</summary>
    public static bool TryGetBoolean(this JsonElement element, out bool value)
    {
        value = element.ValueKind == JsonValueKind.True;
        return element.ValueKind is JsonValueKind.True or JsonValueKind.False;
    }
}
