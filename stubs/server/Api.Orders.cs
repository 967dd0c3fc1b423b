/*
 * Answers the order page from the Store's "orders" rows, with OrderItem shaping each row for both
 * the list and the detail. OrderSearch filters and pages the rows by two-letter query fragments
 * and counts its metrics over every row. The write, review, import, contract, record and
 * attachment handlers change a fetched row and write it back through Keep or Log, and deletion
 * goes through store.Remove. Payments, tickets and expense requests belong to an order when their
 * orderId text equals the order's id.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using ExcelDataReader;

namespace StandIn.Server;

/// <summary>
/// The order page's wire form (the order family of ClientApi.OrdersAndArchives, the common envelope {code, message, data}).
/// Its paths are fragments under the inventory area whose names are the client's hidden-string
/// getters (each its own name): a query is the fragments "Ha1&amp;HB20&amp;Hb..." after the list's name.
/// Orders are the stored "orders" rows; their related lists (contracts, records, logs, attachments)
/// are kept on the row, payments, tickets and expense requests are the stored rows that name the order.
/// </summary>
public static partial class Api
{
    /// <summary>Review keys of the status tabs; a status that names none of them filters nothing.</summary>
    static readonly string[] ReviewKeys = ["UnderReview", "Verifying", "Approved", "Rejected"];

    static JsonNode? OrderField(JsonObject body, string name) =>
        body.FirstOrDefault(pair => string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

    static string Str(JsonNode? node) => node is JsonValue value ? value.ToString() : "";

    static decimal Money(JsonNode? node) => decimal.TryParse(Str(node), NumberStyles.Number, CultureInfo.InvariantCulture, out var amount) ? amount : 0;

    static JsonArray Related(JsonObject row, string list) => row[list] as JsonArray ?? (JsonArray)(row[list] = new JsonArray());

    static long? SubjectOf(Store store, JsonObject row) =>
        row["subjectId"] is JsonValue id ? id.GetValue<long>() : store.All("financeSubjects").FirstOrDefault(subject => Str(subject["name"]) == Str(row["subjectName"]))?["id"]?.GetValue<long>();

    /// <summary>One list row in the client's OrderItem form.</summary>
    public static JsonObject OrderItem(Store store, JsonObject row)
    {
        var review = Str(row["reviewStatus"]) is { Length: > 0 } status ? status : "UnderReview";
        var paid = store.All("paymentApplications").Where(pay => Str(pay["orderId"]) == Str(row["id"])).Sum(pay => Money(pay["amount"]));
        return new JsonObject
        {
            ["id"] = row["id"]!.GetValue<long>(), ["customerId"] = row["customerId"]?.DeepClone() ?? 0, ["subjectId"] = SubjectOf(store, row) ?? 0, ["salesId"] = row["salesId"]?.DeepClone() ?? 1,
            ["name"] = Str(row["name"]), ["customer"] = Str(row["customerName"]), ["sales"] = Str(row["sales"]) is { Length: > 0 } sales ? sales : Str(store.Find("users", 1)?["name"]),
            ["subject"] = Str(row["subjectName"]), ["agent"] = Str(row["agent"]), ["amount"] = Money(row["totalAmount"]), ["paid"] = paid,
            ["status"] = Str(row["status"]) is { Length: > 0 } s ? s : "已创建", ["reviewStatus"] = review, ["orderDate"] = Str(row["orderDate"]), ["createdAt"] = Str(row["createdAt"]) is { Length: > 0 } c ? c : Str(row["orderDate"]),
            ["paymentTerms"] = row["paymentTerms"]?.DeepClone() ?? 1, ["remark"] = Str(row["remark"]), ["trademarkClass"] = int.TryParse(Str(row["trademarkClass"]), out var tm) ? tm : null,
            ["projectPeriod"] = Str(row["projectPeriod"]), ["contactName"] = Str(row["contactName"]), ["contact"] = Str(row["contact"]), ["source"] = Str(row["source"]),
            ["canEdit"] = review != "Approved", ["canApprove"] = review is "UnderReview" or "Verifying", ["canDelete"] = true
        };
    }

    /// <summary>The list: the query's fragments filter and page the stored orders; the metrics count them all.</summary>
    public static IResult OrderSearch(Store store, string query)
    {
        var q = query.Split('&').Where(part => part.Length >= 2).GroupBy(part => part[..2], StringComparer.Ordinal).ToDictionary(g => g.Key, g => Uri.UnescapeDataString(g.First()[2..]), StringComparer.Ordinal);
        string Q(string key) => q.TryGetValue(key, out var value) ? value : "";
        var all = store.All("orders").Select(row => OrderItem(store, row)).ToList();
        var subjects = store.All("financeSubjects");
        var rows = all.Where(o => Q("Hb") is not { Length: > 0 } k || Str(o["name"]).Contains(k) || Str(o["customer"]).Contains(k))
            .Where(o => !ReviewKeys.Contains(Q("HC")) || Str(o["reviewStatus"]) == Q("HC"))
            .Where(o => Q("HC") != "HasActiveContract" || Related(store.Find("orders", o["id"]!.GetValue<long>())!, "contracts").Count > 0)
            .Where(o => Q("Hc") is not { Length: > 0 } sales || Str(o["salesId"]) == sales)
            .Where(o => Q("HE") is not { Length: > 0 } subject || Str(o["subjectId"]) == subject)
            .Where(o => Q("Hd") is not { Length: > 0 } parent || Str(subjects.FirstOrDefault(s => Str(s["id"]) == Str(o["subjectId"]))?["parentId"]) == parent || Str(o["subjectId"]) == parent)
            .Where(o => Q("He") is not { Length: > 0 } from || string.CompareOrdinal(Str(o["orderDate"]), from) >= 0)
            .Where(o => Q("HF") is not { Length: > 0 } to || string.CompareOrdinal(Str(o["orderDate"]), to) <= 0).ToList();
        var page = int.TryParse(Q("Ha"), out var p) && p > 0 ? p : 1;
        var limit = int.TryParse(Q("HB"), out var l) && l > 0 ? l : 20;
        var today = DateTime.Today.ToString("yyyy-MM-dd");
        var month = today[..7];
        long Count(Func<JsonObject, bool> match) => all.LongCount(match);
        var metrics = new JsonObject
        {
            ["total"] = all.Count, ["pending"] = Count(o => Str(o["reviewStatus"]) == "UnderReview"), ["inProgress"] = Count(o => Str(o["reviewStatus"]) == "Verifying"),
            ["completed"] = Count(o => Str(o["reviewStatus"]) == "Approved"), ["cancelled"] = Count(o => Str(o["reviewStatus"]) == "Rejected"),
            ["monthlyAmount"] = all.Where(o => Str(o["orderDate"]).StartsWith(month)).Sum(o => Money(o["amount"])),
            ["todayCount"] = Count(o => Str(o["orderDate"]) == today), ["todayAmount"] = all.Where(o => Str(o["orderDate"]) == today).Sum(o => Money(o["amount"])),
            ["todayCompleted"] = Count(o => Str(o["orderDate"]) == today && Str(o["reviewStatus"]) == "Approved"),
            ["todayCompletedAmount"] = all.Where(o => Str(o["orderDate"]) == today && Str(o["reviewStatus"]) == "Approved").Sum(o => Money(o["amount"]))
        };
        return Ok(new JsonObject { ["rows"] = Array(rows.Skip((page - 1) * limit).Take(limit)), ["total"] = rows.Count, ["page"] = page, ["metrics"] = metrics });
    }

    public static IResult OrderOptions(Store store) => Ok(new JsonObject
    {
        ["subjects"] = Array(store.All("financeSubjects").Select(s => new JsonObject { ["id"] = s["id"]!.DeepClone(), ["name"] = s["name"]?.DeepClone(), ["parentId"] = s["parentId"]?.DeepClone() })),
        ["sales"] = Array(store.All("users").Select(u => new JsonObject { ["id"] = u["id"]!.DeepClone(), ["name"] = u["name"]?.DeepClone() })),
        ["agents"] = new JsonArray(), ["canManage"] = true, ["canApprove"] = true, ["isAdministrator"] = true
    });

    static JsonObject RelatedRow(JsonObject row, string name, string status, string date, JsonNode? amount = null) =>
        new() { ["id"] = row["id"]?.DeepClone() ?? 0, ["name"] = name, ["status"] = status, ["date"] = date, ["amount"] = amount?.DeepClone() };

    public static IResult OrderDetail(Store store, long id)
    {
        if (store.Find("orders", id) is not { } row) return NotFound("orders", id);
        JsonArray Own(string list) => (JsonArray)Related(row, list).DeepClone();
        return Ok(new JsonObject
        {
            ["order"] = OrderItem(store, row), ["contracts"] = Own("contracts"), ["expenses"] = Array(store.All("expenseRequests").Where(e => Str(e["orderId"]) == Str(id)).Select(e => RelatedRow(e, Str(e["purpose"]), Str(e["status"]), Str(e["requestDate"]), e["amount"]))), ["logs"] = Own("logs"), ["records"] = Own("records"),
            ["payments"] = Array(store.All("paymentApplications").Where(p => Str(p["orderId"]) == Str(id)).Select(p => RelatedRow(p, Str(p["remark"]), Str(p["status"]), Str(p["payDate"]), p["amount"]))),
            ["tickets"] = Array(store.All("tickets").Where(t => Str(t["orderId"]) == Str(id)).Select(t => RelatedRow(t, Str(t["remark"]), Str(t["status"]), Str(t["createdAt"])))),
            ["attachments"] = Array(Related(row, "attachments").OfType<JsonObject>().Select(a => new JsonObject { ["key"] = a["key"]?.DeepClone(), ["name"] = a["name"]?.DeepClone(), ["uploader"] = a["uploader"]?.DeepClone(), ["date"] = a["date"]?.DeepClone(), ["legacyUrl"] = "" })),
            ["details"] = Own("records"), ["invoices"] = Array(store.All("paymentApplications").Where(p => Str(p["orderId"]) == Str(id)).Select(p => RelatedRow(p, Str(p["remark"]), Str(p["status"]), Str(p["payDate"]), p["amount"]))),
            ["milestones"] = Array(store.All("tickets").Where(t => Str(t["orderId"]) == Str(id)).Select(t => RelatedRow(t, Str(t["remark"]), Str(t["status"]), Str(t["createdAt"]))))
        });
    }

    /// <summary>Adds a log entry and stores the row (the store hands out copies).</summary>
    static void Log(Store store, JsonObject row, string what)
    {
        Related(row, "logs").Add(new JsonObject { ["id"] = Related(row, "logs").Count + 1, ["name"] = what, ["status"] = Str(row["reviewStatus"]), ["date"] = NowText() });
        Keep(store, row);
    }

    static void Keep(Store store, JsonObject row) => store.Update("orders", row["id"]!.GetValue<long>(), row);

    /// <summary>An order written by the create or edit dialog (OrderWriteInputClient, its property names as sent).</summary>
    public static IResult OrderWrite(Store store, long? id, JsonObject body)
    {
        if (OrderField(body, "customerId") is null || Str(OrderField(body, "name")).Trim().Length == 0 || Money(OrderField(body, "totalAmount")) <= 0)
            return Results.Json(new JsonObject { ["code"] = 400, ["message"] = "customer, name and a positive amount are required" }, statusCode: 400);
        var customerId = long.Parse(Str(OrderField(body, "customerId")));
        var subjectId = long.TryParse(Str(OrderField(body, "subjectId")), out var s) ? s : 0;
        var changes = new JsonObject
        {
            ["customerId"] = customerId, ["customerName"] = Str(store.Find("customers", customerId)?["name"]), ["name"] = Str(OrderField(body, "name")).Trim(), ["totalAmount"] = Money(OrderField(body, "totalAmount")),
            ["paymentTerms"] = int.TryParse(Str(OrderField(body, "paymentTerms")), out var terms) ? terms : 1, ["orderDate"] = Str(OrderField(body, "orderDate")), ["remark"] = Str(OrderField(body, "remark")),
            ["subjectId"] = subjectId, ["subjectName"] = Str(store.Find("financeSubjects", subjectId)?["name"]), ["trademarkClass"] = Str(OrderField(body, "trademarkClass")), ["projectPeriod"] = Str(OrderField(body, "projectPeriod"))
        };
        if (OrderField(body, "salesId") is JsonValue sales) changes["salesId"] = sales.DeepClone();
        if (id is null)
        {
            changes["reviewStatus"] = "UnderReview"; changes["createdAt"] = NowText(); changes["code"] = $"OD-{DateTime.Today:yyyy}-{store.All("orders").Count + 401}";
            var added = store.Add("orders", changes); Log(store, added, "created"); return Ok(new JsonObject { ["id"] = added["id"]!.DeepClone() });
        }
        if (store.Find("orders", id.Value) is not { } row) return NotFound("orders", id.Value);
        if (Str(row["reviewStatus"]) == "Approved") return Results.Json(new JsonObject { ["code"] = 409, ["message"] = $"order {id} is approved and cannot be edited" }, statusCode: 409);
        Log(store, store.Update("orders", id.Value, changes)!, "edited"); return Ok(null);
    }

    /// <summary>A review: approve unless the body says otherwise; only an order under review can be reviewed. Its log entry carries the remark.</summary>
    public static IResult OrderReview(Store store, long id, JsonObject body)
    {
        if (store.Find("orders", id) is not { } row) return NotFound("orders", id);
        if (Str(row["reviewStatus"]) is "Approved" or "Rejected") return Results.Json(new JsonObject { ["code"] = 409, ["message"] = $"order {id} was already reviewed" }, statusCode: 409);
        var approve = Str(OrderField(body, "approve")) != "false";
        row["reviewStatus"] = approve ? "Approved" : "Rejected"; row["reviewComment"] = Str(OrderField(body, "comment"));
        Log(store, row, Str(row["reviewComment"]) is { Length: > 0 } remark ? remark : approve ? "approved" : "rejected"); return Ok(null);
    }

    public static IResult OrdersApprove(Store store, string ids)
    {
        foreach (var id in ids.Split(',').Select(long.Parse))
            if (store.Find("orders", id) is { } row && Str(row["reviewStatus"]) is not ("Approved" or "Rejected")) { row["reviewStatus"] = "Approved"; Log(store, row, "approved"); }
        return Ok(null);
    }

    public static IResult OrdersDelete(Store store, JsonObject body)
    {
        foreach (var id in (OrderField(body, "ids") as JsonArray ?? []).Select(node => node!.GetValue<long>())) store.Remove("orders", id);
        return Ok(null);
    }

    /// <summary>Imports a workbook whose header row holds the template's column names; a row needs a known customer and a name.</summary>
    public static async Task<IResult> OrderImport(Store store, HttpRequest request)
    {
        var form = await request.ReadFormAsync();
        if (form.Files.FirstOrDefault() is not { } file) return Results.Json(new JsonObject { ["code"] = 400, ["message"] = "no file" }, statusCode: 400);
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        using var reader = ExcelReaderFactory.CreateReader(file.OpenReadStream());
        var data = new List<string[]>();
        while (reader.Read()) data.Add(Enumerable.Range(0, reader.FieldCount).Select(c => Convert.ToString(reader.GetValue(c), CultureInfo.InvariantCulture)?.Trim() ?? "").ToArray());
        var header = data.Count == 0 ? [] : data[0];
        string Cell(int row, string name) => System.Array.IndexOf(header, name) is var c and >= 0 && c < data[row].Length ? data[row][c] : "";
        int imported = 0; var errors = new JsonArray();
        for (var r = 1; r < data.Count; r++)
        {
            var customer = store.All("customers").FirstOrDefault(c => Str(c["name"]) == Cell(r, "aYu"));
            var subject = store.All("financeSubjects").FirstOrDefault(s => Str(s["name"]) == Cell(r, "vH"));
            if (customer is null || Cell(r, "sZ").Length == 0) { errors.Add($"row {r + 1}: unknown customer or no name"); continue; }
            var row = store.Add("orders", new JsonObject
            {
                ["customerId"] = customer["id"]!.DeepClone(), ["customerName"] = customer["name"]?.DeepClone(), ["name"] = Cell(r, "sZ"), ["subjectId"] = subject?["id"]?.DeepClone(), ["subjectName"] = subject?["name"]?.DeepClone() ?? Cell(r, "vH"),
                ["totalAmount"] = Money(Cell(r, "FJ")), ["remark"] = Cell(r, "Fr"), ["trademarkClass"] = Cell(r, "aYV"), ["orderDate"] = Cell(r, "acj"), ["reviewStatus"] = "UnderReview", ["createdAt"] = NowText()
            });
            Log(store, row, "imported"); imported++;
        }
        return Ok(new JsonObject { ["imported"] = imported, ["skipped"] = errors.Count, ["errors"] = errors });
    }

    public static IResult OrderTemplates(Store store, long id) =>
        store.Find("orders", id) is null ? NotFound("orders", id) : Ok(Array(store.All("orderContractTemplates")));

    /// <summary>A contract from a template: it joins the order's contracts with its end date.</summary>
    public static IResult OrderContract(Store store, long id, JsonObject body)
    {
        if (store.Find("orders", id) is not { } row) return NotFound("orders", id);
        if (store.Find("orderContractTemplates", long.TryParse(Str(OrderField(body, "templateId")), out var t) ? t : 0) is not { } template) return NotFound("orderContractTemplates", t);
        if (Str(OrderField(body, "content")).Trim().Length == 0) return Results.Json(new JsonObject { ["code"] = 400, ["message"] = "the contract has no content" }, statusCode: 400);
        var contracts = Related(row, "contracts");
        contracts.Add(new JsonObject { ["id"] = contracts.Count + 1, ["name"] = Str(template["name"]), ["status"] = "generated", ["date"] = Str(OrderField(body, "endDate")), ["content"] = Str(OrderField(body, "content")), ["remark"] = Str(OrderField(body, "remark")) });
        Log(store, row, "contract"); return Ok(null);
    }

    public static IResult OrderRecord(Store store, long id, JsonObject body)
    {
        if (store.Find("orders", id) is not { } row) return NotFound("orders", id);
        var records = Related(row, "records");
        records.Add(new JsonObject { ["id"] = records.Count + 1, ["name"] = Str(OrderField(body, "content")), ["status"] = "note", ["date"] = NowText() });
        Keep(store, row); return Ok(null);
    }

    public static async Task<IResult> OrderUpload(Store store, long id, HttpRequest request)
    {
        if (store.Find("orders", id) is not { } row) return NotFound("orders", id);
        var file = (await request.ReadFormAsync()).Files.FirstOrDefault();
        if (file is null) return Results.Json(new JsonObject { ["code"] = 400, ["message"] = "no file" }, statusCode: 400);
        using var bytes = new MemoryStream(); await file.CopyToAsync(bytes);
        Related(row, "attachments").Add(new JsonObject { ["key"] = Guid.NewGuid().ToString("N"), ["name"] = file.FileName, ["uploader"] = Str(store.Find("users", 1)?["name"]), ["date"] = NowText(), ["content"] = Convert.ToBase64String(bytes.ToArray()) });
        Keep(store, row); return Ok(null);
    }

    static JsonObject? Attachment(Store store, long id, string key) =>
        store.Find("orders", id) is { } row ? Related(row, "attachments").OfType<JsonObject>().FirstOrDefault(a => Str(a["key"]) == key) : null;

    public static IResult OrderAttachmentFile(Store store, long id, string key) =>
        Attachment(store, id, key) is { } a ? Results.Bytes(Convert.FromBase64String(Str(a["content"])), "application/octet-stream", Str(a["name"])) : NotFound("attachments", id);

    public static IResult OrderAttachmentDelete(Store store, long id, string key)
    {
        if (store.Find("orders", id) is not { } row || Related(row, "attachments").OfType<JsonObject>().FirstOrDefault(a => Str(a["key"]) == key) is not { } attachment) return NotFound("attachments", id);
        Related(row, "attachments").Remove(attachment); Keep(store, row); return Ok(null);
    }
}
