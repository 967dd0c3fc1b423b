using System.Text;
using System.Text.Json;

namespace IntegratedManagement.Client;

/// <summary>
/// The "logistics-info" transport (expenses, finance remarks/subjects/accounts/records,
/// receivables, ticket types, tickets): requests go to BaseUrl + "/api/…" with a JSON body,
/// answers are read as JSON whose "data" member, when present, holds the payload.
/// </summary>
internal sealed partial class ClientApi
{
    private string BaseUrl => ServerUrl;

    private HttpClient http => _http;

    private HttpContent Json(object value) =>
        new StringContent(JsonSerializer.Serialize(value, _json), Encoding.UTF8, "application/json");

    /// <summary>Sends the request; an error status becomes a ClientApiException with the server's message.</summary>
    private async Task Send(HttpRequestMessage request, CancellationToken token)
    {
        using (request)
        using (var response = await _http.SendAsync(request, token))
            await EnsureSuccessAsync(response, token);
    }

    /// <summary>GET BaseUrl + "/api" + path, read as JSON.</summary>
    private async Task<JsonElement> GetRaw(string path, CancellationToken token)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/api" + path);
        return await Parse(await _http.SendAsync(request, token), token);
    }

    /// <summary>Checks the status and reads the body as JSON. An empty body reads as JSON null.</summary>
    private async Task<JsonElement> Parse(HttpResponseMessage response, CancellationToken token)
    {
        using (response)
        {
            await EnsureSuccessAsync(response, token);
            var text = await response.Content.ReadAsStringAsync();
            using var document = JsonDocument.Parse(string.IsNullOrWhiteSpace(text) ? "null" : text);
            return document.RootElement.Clone();
        }
    }

    /// <summary>The envelope's "data" member; null when the body is no object or holds no non-null data.</summary>
    private static JsonElement? Data(JsonElement value) =>
        value.ValueKind == JsonValueKind.Object && value.TryGetProperty("data", out var data)
            && data.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined)
            ? data
            : null;

    /// <summary>
    /// The rows of a list answer and their total: the envelope's data (or the whole body), and
    /// inside it the "data" or "list" array when it is a page object. Total falls back to the
    /// number of rows.
    /// </summary>
    private static (JsonElement Items, long Total) UnwrapPage(JsonElement value)
    {
        var data = Data(value) ?? value;
        if (data.ValueKind == JsonValueKind.Object)
            foreach (var key in new[] { "data", "list" })
                if (data.TryGetProperty(key, out var rows) && rows.ValueKind == JsonValueKind.Array)
                    return (rows, Int64Prop(data, "total", rows.GetArrayLength()));
        return (data, data.ValueKind == JsonValueKind.Array ? data.GetArrayLength() : 0);
    }

    /// <summary>Uploads one file (form field "file") and reads back its stored name, URL and key.</summary>
    private async Task<UnifiedFileInfo> UploadFile(string filePath, CancellationToken token)
    {
        using var content = new MultipartFormDataContent();
        content.Add(new ByteArrayContent(await File.ReadAllBytesAsync(filePath, token)), "file", Path.GetFileName(filePath));
        using var request = new HttpRequestMessage(HttpMethod.Post, BaseUrl + "/api/logistics-info/upload") { Content = content };
        var value = await Parse(await _http.SendAsync(request, token), token);
        var data = Data(value) ?? value;
        return new UnifiedFileInfo
        {
            Name = StringProp(data, "name"),
            FileUrl = StringProp(data, "fileUrl"),
            FileKey = StringProp(data, "fileKey")
        };
    }

    private static bool Present(JsonElement item, string key, out JsonElement value)
    {
        value = default;
        return item.ValueKind == JsonValueKind.Object && item.TryGetProperty(key, out value)
            && value.ValueKind is not (JsonValueKind.Null or JsonValueKind.Undefined);
    }

    /// <summary>A whole number, given as a JSON number or as numeric text; otherwise the fallback.</summary>
    private static long Int64Prop(JsonElement item, string key, long fallback = 0)
    {
        if (!Present(item, key, out var value)) return fallback;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number)) return number;
        return value.ValueKind == JsonValueKind.String && long.TryParse(value.GetString(), out number) ? number : fallback;
    }

    /// <summary>An amount, given as a JSON number or as numeric text; otherwise the fallback.</summary>
    private static decimal DecimalProp(JsonElement item, string key, decimal fallback = 0)
    {
        if (!Present(item, key, out var value)) return fallback;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetDecimal(out var number)) return number;
        return value.ValueKind == JsonValueKind.String
            && decimal.TryParse(value.GetString(), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out number)
            ? number
            : fallback;
    }

    /// <summary>A string, or a number's text; otherwise the fallback.</summary>
    private static string StringProp(JsonElement item, string key, string fallback = "")
    {
        if (!Present(item, key, out var value)) return fallback;
        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? fallback,
            JsonValueKind.Number => value.GetRawText(),
            _ => fallback
        };
    }

    /// <summary>The first of the keys whose string is not blank; otherwise the fallback.</summary>
    private static string FirstString(JsonElement item, string fallback, params string[] keys)
    {
        foreach (var key in keys)
        {
            var text = StringProp(item, key);
            if (!string.IsNullOrWhiteSpace(text)) return text;
        }
        return fallback;
    }

    /// <summary>true or false, also given as 1/0 or as text; otherwise false.</summary>
    private static bool BoolProp(JsonElement item, string key)
    {
        if (!Present(item, key, out var value)) return false;
        return value.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.Number => value.TryGetInt64(out var number) && number != 0,
            JsonValueKind.String => bool.TryParse(value.GetString(), out var flag) && flag,
            _ => false
        };
    }

    private static List<string> StringArrayFromJson(JsonElement item, string key) =>
        Present(item, key, out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList()
            : new List<string>();

    /// <summary>
    /// One receivable row. Each field tries the camelCase key first and the snake_case key second,
    /// so either payload style maps. Ids that are absent or 0 stay null.
    /// </summary>
    private static ReceivableRow ReceivableFromExpander(JsonElement item)
    {
        static long? Id(long id) => id > 0 ? id : null;
        string Text(string camel, string snake) => StringProp(item, camel, StringProp(item, snake));
        decimal Amount(string camel, string snake) => DecimalProp(item, camel, DecimalProp(item, snake));
        return new ReceivableRow(
            Int64Prop(item, "id"),
            Id(Int64Prop(item, "customerId", Int64Prop(item, "customer_id"))),
            Text("customerName", "customer_name"),
            Text("companyName", "company_name"),
            Id(Int64Prop(item, "orderId", Int64Prop(item, "order_id"))),
            Text("orderName", "order_name"),
            Text("recordType", "record_type"),
            Text("sourceType", "source_type"),
            Id(Int64Prop(item, "sourceId", Int64Prop(item, "source_id"))),
            Amount("totalAmount", "total_amount"),
            Amount("settledAmount", "settled_amount"),
            Amount("receivedAmount", "received_amount"),
            Amount("balance", "balance"),
            StringProp(item, "status"),
            (int)Int64Prop(item, "creditDays", Int64Prop(item, "credit_days")),
            Text("dueDate", "due_date"),
            Text("recordDate", "record_date"),
            Id(Int64Prop(item, "responsibleUserId", Int64Prop(item, "responsible_user_id"))),
            Text("responsibleName", "responsible_name"),
            StringProp(item, "remarks"),
            Text("businessType", "business_type"),
            Text("statementStatus", "statement_status"),
            Text("contractPeriod", "contract_period"),
            DecimalProp(item, "quantity", 1),
            StringProp(item, "unit"),
            Amount("unitPrice", "unit_price"));
    }

    /// <summary>A customer of the receivables: the display label names it, else its name; the phone is phone, else contact.</summary>
    private static ReceivableCustomer ReceivableCustomerFromExpander(JsonElement item) => new(
        StringProp(item, "display_label", StringProp(item, "name")),
        Int64Prop(item, "id") is var id and > 0 ? id : null,
        StringProp(item, "contactName"),
        StringProp(item, "phone", StringProp(item, "contact")),
        DecimalProp(item, "balance"));

    /// <summary>
    /// A statement with its entries. The statement fields are read from a "statement" object
    /// when there is one, else from the item itself.
    /// </summary>
    private static ReceivableStatementDetail ReceivableStatementFromExpander(JsonElement item)
    {
        var head = Present(item, "statement", out var statement) && statement.ValueKind == JsonValueKind.Object ? statement : item;
        var entries = Present(item, "entries", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object).Select(ReceivableFromExpander).ToList()
            : new List<ReceivableRow>();
        return new ReceivableStatementDetail(
            new ReceivableStatement(
                Int64Prop(head, "id"),
                StringProp(head, "statementNo"),
                StringProp(head, "customerName"),
                StringProp(head, "statementDate"),
                DecimalProp(head, "totalOrderAmount"),
                DecimalProp(head, "totalReceivedAmount"),
                DecimalProp(head, "totalOutstandingAmount"),
                StringProp(head, "status"),
                (int)Int64Prop(head, "entryCount", entries.Count)),
            entries);
    }

    private static TicketCompletionField TicketCompletionField(JsonElement item) =>
        new(StringProp(item, "key"), StringProp(item, "label"), BoolProp(item, "required"))
        {
            Options = StringArrayFromJson(item, "options")
        };

    private static TicketTypeAdminRow TicketTypeAdminRow(JsonElement item) =>
        new(
            Int64Prop(item, "id"),
            StringProp(item, "name"),
            Int64Prop(item, "subjectId"),
            Int64Prop(item, "roleId"),
            (int)Int64Prop(item, "estimatedDays"),
            (int)Int64Prop(item, "defaultDuration"),
            DecimalProp(item, "costPrice"),
            StringProp(item, "subjectName"),
            StringProp(item, "roleName"))
        {
            CompletionFields = Present(item, "completionFields", out var fields) && fields.ValueKind == JsonValueKind.Array
                ? fields.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Object).Select(TicketCompletionField).ToList()
                : new List<TicketCompletionField>()
        };

    /// <summary>An attachment; its file URL is fileUrl, else adminFileUrl, else mediaUrl.</summary>
    private static TicketAttachment TicketAttachment(JsonElement item) =>
        new(
            Int64Prop(item, "id"),
            Int64Prop(item, "subTicketId"),
            StringProp(item, "fileName"),
            FirstString(item, "", "fileUrl", "adminFileUrl", "mediaUrl"),
            Int64Prop(item, "fileSize"),
            StringProp(item, "mimeType"),
            Int64Prop(item, "uploadedBy"),
            StringProp(item, "uploadedAt"));
}
