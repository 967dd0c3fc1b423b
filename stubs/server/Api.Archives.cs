/*
 * Serves the archive, business-report and received-document endpoints from tables of JSON rows in
 * a Store, which the handlers read and change through All, Find, Add, Update and Remove. Refused
 * answers a rejected request with a 400 JSON body of code and message. Uploads are kept
 * base64-encoded in archiveFiles under a /archive-files/{id} path that ArchiveFile serves. Imports
 * and trademark syncs finish inside the request and store a batch or job row whose jobId
 * ImportStatus and SyncStatus look up later. State names, filter maps and permissions come from
 * store.Settings, and Setting falls back to the key itself.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using ExcelDataReader;
using Microsoft.AspNetCore.Http.Features;

namespace StandIn.Server;

/// <summary>
/// The service-archive area: archives with their categories, files, renewals, remarks, official
/// documents, imports and trademark syncs; the business reports and their categories; the received
/// documents. The client's REST helpers read {code, message, data}. Query keys and state texts the
/// client sends under hidden names are read under those names; the states and permissions it
/// compares are stored in the seed's settings.
/// </summary>
public static partial class Api
{
    // ---- common ----

    static string Str(JsonObject row, string key) => row[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : row[key]?.ToString() ?? "";

    static bool Flag(JsonObject row, string key) => row[key] is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;

    static string Setting(Store store, string key) => store.Settings[key]?.GetValue<string>() ?? key;

    static DateTime? Day(string text) => DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date.Date : null;

    static string Today() => DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    static IResult Refused(string message) => Results.Json(new JsonObject { ["code"] = 400, ["message"] = message }, statusCode: 400);

    /// <summary>The request's target as sent, from the given prefix on, split at '&amp;' and unescaped.</summary>
    public static string[] Parts(HttpRequest request, string prefix)
    {
        var raw = request.HttpContext.Features.Get<IHttpRequestFeature>()?.RawTarget ?? request.Path.Value ?? "";
        var at = raw.IndexOf(prefix, StringComparison.Ordinal);
        return at < 0 ? [] : raw[(at + prefix.Length)..].Split('&').Select(Uri.UnescapeDataString).ToArray();
    }

    /// <summary>An address of this server for a stored path, so the client can fetch it as it is.</summary>
    static string Absolute(HttpRequest request, string path) =>
        string.IsNullOrEmpty(path) || Uri.IsWellFormedUriString(path, UriKind.Absolute) ? path : $"{request.Scheme}://{request.Host}/{path.TrimStart('/')}";

    /// <summary>Keeps the content as a file of this server and gives its path.</summary>
    static string KeepFile(Store store, string name, byte[] content) =>
        "/archive-files/" + Long(store.Add("archiveFiles", new JsonObject { ["name"] = name, ["content"] = Convert.ToBase64String(content) }), "id");

    public static IResult ArchiveFile(Store store, long id) =>
        store.Find("archiveFiles", id) is { } file
            ? Results.File(Convert.FromBase64String(Str(file, "content")), Str(file, "name").EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? "application/pdf" : "application/octet-stream", Str(file, "name"))
            : NotFound("archiveFiles", id);

    /// <summary>The rows of the first sheet of a workbook, cells as text.</summary>
    static List<string[]> Sheet(Stream content)
    {
        // The workbook reader needs the legacy code pages, which .NET keeps in a provider.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        using var reader = ExcelReaderFactory.CreateReader(content);
        var rows = new List<string[]>();
        while (reader.Read())
            rows.Add(Enumerable.Range(0, reader.FieldCount).Select(column => Convert.ToString(reader.GetValue(column), CultureInfo.InvariantCulture)?.Trim() ?? "").ToArray());
        return rows;
    }

    // ---- archive categories and their mappings ----

    static JsonObject? Category(Store store, long id) => store.Find("archiveCategories", id);

    /// <summary>The fields of a category are its root's: only roots define fields.</summary>
    public static JsonArray CategoryFieldsOf(Store store, long id) => CategoryFields(store, id).DeepClone().AsArray();

    static JsonArray CategoryFields(Store store, long id) =>
        Category(store, id) is { } category
            ? Long(category, "parentId") is > 0 and var parent && Category(store, parent) is { } root ? FieldsOf(root) : FieldsOf(category)
            : new JsonArray();

    static JsonArray FieldsOf(JsonObject category) => category["fields"] as JsonArray ?? new JsonArray();

    public static IResult ArchiveCategories(Store store) =>
        Ok(Array(store.All("archiveCategories").Select(row => new JsonObject { ["id"] = row["id"]!.DeepClone(), ["name"] = row["name"]?.DeepClone(), ["parentId"] = Long(row, "parentId"), ["remindMonths"] = row["remindMonths"]?.DeepClone() ?? 1 })));

    public static IResult SaveArchiveCategory(Store store, long? id, JsonObject body)
    {
        var name = Str(body, "name").Trim();
        if (name.Length == 0)
            return Refused("name is required");
        var parentId = Long(body, "parentId");
        if (id is { } existing && parentId == existing)
            return Refused("a category cannot be its own parent");
        var row = new JsonObject { ["name"] = name, ["parentId"] = parentId, ["remindMonths"] = body["remindMonths"]?.DeepClone() ?? 1 };
        // Only a root keeps fields and ticket types.
        if (parentId == 0)
            row["fields"] = body["fields"]?.DeepClone() ?? new JsonArray();
        var saved = id is { } key ? store.Update("archiveCategories", key, row) : store.Add("archiveCategories", row);
        if (saved is null)
            return NotFound("archiveCategories", id ?? 0);
        var categoryId = Long(saved, "id");
        var ticketTypes = parentId == 0 ? (body["ticketTypeIds"] as JsonArray ?? []).Select(node => node!.GetValue<long>()).ToHashSet() : [];
        foreach (var type in store.All("archiveTicketTypes"))
        {
            var mapped = Long(type, "archiveCategoryId") == categoryId;
            if (ticketTypes.Contains(Long(type, "id")))
                store.Update("archiveTicketTypes", Long(type, "id"), new JsonObject { ["archiveCategoryId"] = categoryId });
            else if (mapped)
                store.Update("archiveTicketTypes", Long(type, "id"), new JsonObject { ["archiveCategoryId"] = null });
        }
        return Ok(saved);
    }

    public static IResult DeleteArchiveCategory(Store store, long id)
    {
        if (store.All("archiveCategories").Any(row => Long(row, "parentId") == id))
            return Refused("the category has children");
        if (store.All("archives").Any(row => Long(row, "categoryId") == id))
            return Refused("the category holds archives");
        foreach (var type in store.All("archiveTicketTypes").Where(type => Long(type, "archiveCategoryId") == id))
            store.Update("archiveTicketTypes", Long(type, "id"), new JsonObject { ["archiveCategoryId"] = null });
        return store.Remove("archiveCategories", id) ? Ok(null) : NotFound("archiveCategories", id);
    }

    public static IResult TicketMappings(Store store) =>
        Ok(Array(store.All("archiveTicketTypes").Select(type => new JsonObject
        {
            ["ticketTypeId"] = type["id"]!.DeepClone(), ["ticketTypeName"] = type["name"]?.DeepClone(), ["subjectName"] = type["subjectName"]?.DeepClone(),
            ["archiveCategoryId"] = Long(type, "archiveCategoryId") is > 0 and var category ? category : null
        })));

    // ---- archives ----

    /// <summary>
    /// The state of an archive: stopped when its status is a stopped one, expired after its end day,
    /// expiring from RemindMonths months before it, otherwise (or without an end day) normal.
    /// </summary>
    static string State(Store store, JsonObject row)
    {
        if ((store.Settings["archiveStoppedStatuses"] as JsonArray ?? []).Any(status => status?.GetValue<string>() == Str(row, "status")))
            return "stopped";
        if (Day(Str(row, "serviceEndTime")) is not { } end)
            return "normal";
        var remind = (int)Long(row, "remindMonths");
        return end < DateTime.Today ? "expired" : remind > 0 && DateTime.Today >= end.AddMonths(-remind) ? "expiring" : "normal";
    }

    /// <summary>The state a filter value names, or null when it names none (no filter).</summary>
    static string? StateFilter(Store store, string value) => string.IsNullOrEmpty(value) ? null : store.Settings["archiveStates"]?[value]?.GetValue<string>();

    /// <summary>An archive as the list and detail read it: the stored row with its manager's name and list values.</summary>
    static JsonObject ArchiveRow(Store store, JsonObject row)
    {
        var result = row.DeepClone().AsObject();
        foreach (var key in new[] { "extensionData", "images", "trademarkNotices", "coverFilePath" })
            result.Remove(key);
        result["managerName"] = Long(row, "managerId") is > 0 and var manager ? store.Find("archiveManagers", manager)?["name"]?.DeepClone() : "";
        result["remindMonths"] = Category(store, Long(row, "categoryId"))?["remindMonths"]?.DeepClone() ?? 1;
        result["category"] = Category(store, Long(row, "categoryId"))?["name"]?.DeepClone() ?? "";
        var values = new JsonObject();
        var extension = row["extensionData"] as JsonObject ?? new JsonObject();
        foreach (var field in CategoryFields(store, Long(row, "categoryId")).OfType<JsonObject>())
        {
            var key = Str(field, "key");
            // A common field shows the archive's own property (the settings name it where its key does not).
            var property = store.Settings["archiveListProperties"]?[key]?.GetValue<string>() ?? (key.Length > 0 ? char.ToLowerInvariant(key[0]) + key[1..] : key);
            if (key.Length > 0)
                values[key] = extension[key]?.DeepClone() ?? (result[property] is JsonValue common ? common.ToString() : null);
        }
        result["listFieldValues"] = values;
        return result;
    }

    /// <summary>
    /// The archive list. Its filters come in the target itself, under the client's names: page (Ix),
    /// limit (Il), category (fi, a root takes in its children), customer (fj), name (Iy), status
    /// (Im), manager (fk), sort (fl), stat card (fm), start (Iq) and end (IE) of the end day.
    /// </summary>
    public static IResult ArchiveList(Store store, HttpRequest request)
    {
        var parts = Parts(request, "inventoryfn");
        var query = new Dictionary<string, string>();
        var head = System.Text.RegularExpressions.Regex.Match(parts.FirstOrDefault() ?? "", @"^Ix(\d+)Il(\d+)(?:fi(\d+))?(?:fk(\d+))?$");
        int page = head.Success ? int.Parse(head.Groups[1].Value) : 1, limit = head.Success ? int.Parse(head.Groups[2].Value) : 10;
        long? categoryId = head.Success && head.Groups[3].Success ? long.Parse(head.Groups[3].Value) : null;
        long? managerId = head.Success && head.Groups[4].Success ? long.Parse(head.Groups[4].Value) : null;
        foreach (var part in parts.Skip(1))
        {
            // The manager is appended to the filter before it without a separator.
            var value = part;
            var manager = System.Text.RegularExpressions.Regex.Match(value, @"fk(\d+)$");
            if (manager.Success) { managerId = long.Parse(manager.Groups[1].Value); value = value[..manager.Index]; }
            var key = new[] { "fj", "Iy", "Im", "fl", "fm", "Iq", "IE" }.FirstOrDefault(name => value.StartsWith(name, StringComparison.Ordinal));
            if (key is not null) query[key] = value[key.Length..];
        }
        string Q(string key) => query.GetValueOrDefault(key, "");
        var categories = categoryId is { } id ? store.All("archiveCategories").Where(row => Long(row, "id") == id || Long(row, "parentId") == id).Select(row => Long(row, "id")).ToHashSet() : null;
        var status = StateFilter(store, Q("Im"));
        var stat = StateFilter(store, Q("fm"));
        DateTime? from = Day(Q("Iq")), to = Day(Q("IE"));
        var rows = store.All("archives").Where(row =>
            (categories is null || categories.Contains(Long(row, "categoryId"))) &&
            (Q("fj") == "" || Str(row, "customerName").Contains(Q("fj"), StringComparison.OrdinalIgnoreCase)) &&
            (Q("Iy") == "" || Str(row, "name").Contains(Q("Iy"), StringComparison.OrdinalIgnoreCase)) &&
            (managerId is null || Long(row, "managerId") == managerId) &&
            (from is null || Day(Str(row, "serviceEndTime")) >= from) && (to is null || Day(Str(row, "serviceEndTime")) <= to)).ToList();
        var states = rows.ToDictionary(row => Long(row, "id"), row => State(store, row));
        var stats = new JsonObject
        {
            ["all"] = rows.Count, ["normal"] = states.Values.Count(s => s == "normal"), ["expiring"] = states.Values.Count(s => s == "expiring"),
            ["expired"] = states.Values.Count(s => s == "expired"), ["stopped"] = states.Values.Count(s => s == "stopped")
        };
        var shown = rows.Where(row => (status is null || states[Long(row, "id")] == status) && (stat is null || states[Long(row, "id")] == stat));
        shown = Q("fl") == "ArchiveSortDesc" ? shown.OrderBy(row => Day(Str(row, "serviceEndTime")) ?? DateTime.MaxValue) : shown.OrderByDescending(row => Str(row, "createDate")).ThenByDescending(row => Long(row, "id"));
        var list = shown.ToList();
        return Ok(new JsonObject
        {
            ["list"] = Array(list.Skip((Math.Max(page, 1) - 1) * Math.Max(limit, 1)).Take(Math.Max(limit, 1)).Select(row => ArchiveRow(store, row))),
            ["total"] = list.Count, ["stats"] = stats, ["page"] = page, ["limit"] = limit,
            ["fields"] = categoryId is { } category ? CategoryFields(store, category).DeepClone() : new JsonArray()
        });
    }

    public static IResult ArchiveDetail(Store store, HttpRequest request, long id)
    {
        if (store.Find("archives", id) is not { } row)
            return NotFound("archives", id);
        var orders = store.All("archiveOrders").Where(order => Long(order, "id") == Long(row, "orderId") || (row["renewalOrderIds"] as JsonArray ?? []).Any(node => node?.GetValue<long>() == Long(order, "id")));
        return Ok(new JsonObject
        {
            ["archive"] = ArchiveRow(store, row),
            ["extensionData"] = row["extensionData"]?.DeepClone() ?? new JsonObject(),
            ["operationLogs"] = Array(store.All("archiveLogs").Where(log => Long(log, "archiveId") == id).OrderByDescending(log => Long(log, "id"))),
            ["images"] = new JsonArray((row["images"] as JsonArray ?? []).Select(image => (JsonNode)Absolute(request, image!.GetValue<string>())).ToArray()),
            ["relatedOrders"] = Array(orders),
            ["officialDocuments"] = Array(store.All("receivedDocuments").Where(document => Long(document, "archiveId") == id).Select(document => Document(request, document))),
            ["fields"] = CategoryFields(store, Long(row, "categoryId")).DeepClone(),
            ["trademarkNotices"] = row["trademarkNotices"]?.DeepClone() ?? new JsonArray(),
            ["coverFilePath"] = ""
        });
    }

    static void Log(Store store, long archiveId, string action, string details) =>
        store.Add("archiveLogs", new JsonObject { ["archiveId"] = archiveId, ["date"] = Now(), ["operator"] = "admin", ["action"] = action, ["details"] = details });

    /// <summary>
    /// Creates or updates an archive from the editor's input: pictures given as content are kept as
    /// files of this server, the ledger file likewise; pictures given by address stay.
    /// </summary>
    public static IResult SaveArchive(Store store, long? id, JsonObject body)
    {
        if (Str(body, "name").Trim().Length == 0 || Long(body, "categoryId") <= 0)
            return Refused("name and category are required");
        if (Category(store, Long(body, "categoryId")) is null)
            return NotFound("archiveCategories", Long(body, "categoryId"));
        var row = new JsonObject();
        foreach (var key in new[] { "name", "customerName", "categoryId", "number", "type", "status", "createDate", "serviceEndTime", "managerId", "salesman", "remarks", "actualPrice", "costPrice", "orderId", "customerId", "archiveNumber", "contactPerson" })
            row[key] = body[key]?.DeepClone();
        var extension = body["extensionData"]?.DeepClone() as JsonObject ?? new JsonObject();
        if (Str(body, "trademarkImageBase64") is { Length: > 0 } ledger)
            extension["档案文件"] = KeepFile(store, extension["档案文件"]?.ToString() ?? "ledger.pdf", Convert.FromBase64String(ledger));
        row["extensionData"] = extension;
        row["images"] = new JsonArray((body["images"] as JsonArray ?? []).OfType<JsonObject>().Select(image =>
            (JsonNode)(Str(image, "uploadBase64") is { Length: > 0 } content ? KeepFile(store, "picture.png", Convert.FromBase64String(content)) : StoredPath(Str(image, "source")))).ToArray());
        if (id is { } existing)
        {
            if (store.Update("archives", existing, row) is not { } updated)
                return NotFound("archives", existing);
            Log(store, existing, "edit", Str(row, "name"));
            return Ok(updated);
        }
        if (Str(row, "archiveNumber").Length == 0)
            row["archiveNumber"] = "DA" + DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
        var added = store.Add("archives", row);
        Log(store, Long(added, "id"), "create", Str(row, "name"));
        return Ok(added);
    }

    /// <summary>A picture the client got as an address of this server is kept as the stored path.</summary>
    static string StoredPath(string address) =>
        Uri.TryCreate(address, UriKind.Absolute, out var uri) && uri.AbsolutePath.StartsWith("/archive-files/", StringComparison.Ordinal) ? uri.AbsolutePath : address;

    public static IResult DeleteArchive(Store store, long id)
    {
        if (!store.Remove("archives", id))
            return NotFound("archives", id);
        foreach (var log in store.All("archiveLogs").Where(log => Long(log, "archiveId") == id))
            store.Remove("archiveLogs", Long(log, "id"));
        return Ok(null);
    }

    public static IResult RenewalOrders(Store store, long id) =>
        store.Find("archives", id) is { } row
            ? Ok(Array(store.All("archiveOrders").Where(order => Long(order, "customerId") == Long(row, "customerId"))))
            : NotFound("archives", id);

    /// <summary>A renewal moves the end day, links its order (none makes it a draft) and is logged.</summary>
    public static IResult Renew(Store store, long id, JsonObject body)
    {
        if (store.Find("archives", id) is not { } row)
            return NotFound("archives", id);
        if (Day(Str(body, "startDate")) is not { } start || Day(Str(body, "endDate")) is not { } end || end < start)
            return Refused("the renewal period is not valid");
        var changes = new JsonObject { ["serviceEndTime"] = Str(body, "endDate") };
        if (Long(body, "orderId") is > 0 and var order)
            changes["renewalOrderIds"] = new JsonArray((row["renewalOrderIds"] as JsonArray ?? []).Select(node => node!.DeepClone()).Append(order).ToArray());
        store.Update("archives", id, changes);
        store.Add("archiveRenewals", new JsonObject { ["archiveId"] = id, ["startDate"] = Str(body, "startDate"), ["endDate"] = Str(body, "endDate"), ["orderId"] = body["orderId"]?.DeepClone(), ["draft"] = Long(body, "orderId") <= 0, ["reason"] = Str(body, "reason"), ["note"] = Str(body, "note") });
        Log(store, id, "renew", $"{Str(body, "startDate")} - {Str(body, "endDate")}");
        return Ok(null);
    }

    public static IResult Remark(Store store, long id, JsonObject body)
    {
        if (store.Find("archives", id) is null)
            return NotFound("archives", id);
        if (Str(body, "content").Trim().Length == 0)
            return Refused("the remark is empty");
        Log(store, id, "remark", Str(body, "content").Trim());
        return Ok(null);
    }

    /// <summary>An official document of the archive: the file is kept and listed with the received documents.</summary>
    public static async Task<IResult> OfficialDocument(Store store, long id, HttpRequest request)
    {
        if (store.Find("archives", id) is not { } archive)
            return NotFound("archives", id);
        var form = await request.ReadFormAsync();
        if (form.Files.FirstOrDefault() is not { } file)
            return Refused("no file");
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer);
        var document = store.Add("receivedDocuments", new JsonObject
        {
            ["category"] = "Trademark", ["date"] = Today(), ["applicant"] = Str(archive, "customerName"), ["trademarkName"] = Str(archive, "name"),
            ["documentType"] = form["title"].ToString(), ["source"] = "archive", ["fileName"] = file.FileName, ["fileUrl"] = KeepFile(store, file.FileName, buffer.ToArray()),
            ["uploader"] = "admin", ["archiveId"] = id, ["archiveNumber"] = Str(archive, "archiveNumber"), ["applicationNumber"] = Str(archive, "number")
        });
        store.Update("receivedDocuments", Long(document, "id"), new JsonObject { ["key"] = "official:" + Long(document, "id") });
        Log(store, id, "official-document", form["title"].ToString());
        return Ok(null);
    }

    public static IResult ArchiveCustomers(Store store, string[] parts)
    {
        var keyword = parts.FirstOrDefault() is { } first && first.StartsWith("eO", StringComparison.Ordinal) ? first[2..] : "";
        return Ok(Array(store.All("archiveCustomers").Where(row => Str(row, "name").Contains(keyword, StringComparison.OrdinalIgnoreCase))));
    }

    // ---- imports and trademark syncs ----

    /// <summary>A finished import batch (the stand-in runs each job at once) and the job id the client follows.</summary>
    static IResult Batch(Store store, int processed, int imported, int skipped, List<string> errors, string message)
    {
        var job = Guid.NewGuid();
        store.Add("archiveImportBatches", new JsonObject
        {
            ["jobId"] = job.ToString("D"), ["state"] = Setting(store, "archiveImportDone"), ["processed"] = processed, ["imported"] = imported, ["skipped"] = skipped,
            ["failed"] = errors.Count, ["message"] = message, ["errors"] = new JsonArray(errors.Select(error => (JsonNode)error).ToArray())
        });
        return Ok(new JsonObject { ["Ua"] = job.ToString("D") });
    }

    public static IResult ImportStatus(Store store, Guid id) =>
        store.All("archiveImportBatches").FirstOrDefault(row => Str(row, "jobId") == id.ToString("D")) is { } batch
            ? Ok(batch)
            : Results.Json(new JsonObject { ["code"] = 404, ["message"] = $"import batch {id} not found" }, statusCode: 404);

    /// <summary>
    /// Imports a workbook of the import template: customer, service name, applicant, number, trade
    /// date, goods, business type, remarks and three notes. A row whose business type names a root
    /// category goes there, else into the first root; a number already filed is skipped; a row
    /// without customer or service name fails.
    /// </summary>
    public static async Task<IResult> ImportArchives(Store store, HttpRequest request)
    {
        var form = await request.ReadFormAsync();
        if (form.Files.FirstOrDefault() is not { } file)
            return Refused("no file");
        using var buffer = new MemoryStream();
        await file.CopyToAsync(buffer);
        store.Add("archiveImportSheets", new JsonObject { ["name"] = file.FileName, ["path"] = KeepFile(store, file.FileName, buffer.ToArray()) });
        return ImportArchives(store, file.FileName, buffer.ToArray());
    }

    /// <summary>Imports the last workbook imported again (the server keeps each one).</summary>
    public static IResult ImportLastSheet(Store store) =>
        store.All("archiveImportSheets").LastOrDefault() is { } sheet && store.Find("archiveFiles", long.Parse(Str(sheet, "path").Split('/').Last())) is { } file
            ? ImportArchives(store, Str(sheet, "name"), Convert.FromBase64String(Str(file, "content")))
            : Refused("no workbook has been imported");

    static IResult ImportArchives(Store store, string fileName, byte[] workbook)
    {
        List<string[]> rows;
        try { using var content = new MemoryStream(workbook); rows = Sheet(content); }
        catch (Exception error) { return Refused("the workbook cannot be read: " + error.Message); }
        var roots = store.All("archiveCategories").Where(row => Long(row, "parentId") == 0).ToList();
        int imported = 0, skipped = 0;
        var errors = new List<string>();
        foreach (var (cells, index) in rows.Skip(1).Select((cells, index) => (cells, index + 2)))
        {
            string Cell(int column) => column < cells.Length ? cells[column] : "";
            if (cells.All(string.IsNullOrEmpty))
                continue;
            if (Cell(0) == "" || Cell(1) == "") { errors.Add($"row {index}: customer and service name are required"); continue; }
            if (Cell(3) != "" && store.All("archives").Any(row => Str(row, "number") == Cell(3))) { skipped++; continue; }
            var category = roots.FirstOrDefault(root => Str(root, "name") == Cell(6)) ?? roots.FirstOrDefault();
            if (category is null) { errors.Add($"row {index}: no category"); continue; }
            var added = store.Add("archives", new JsonObject
            {
                ["name"] = Cell(1), ["customerName"] = Cell(0), ["categoryId"] = Long(category, "id"), ["number"] = Cell(3), ["type"] = Cell(6), ["status"] = "",
                ["createDate"] = Day(Cell(4))?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? Today(), ["serviceEndTime"] = "", ["remarks"] = Cell(7),
                ["archiveNumber"] = "DA" + DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + index,
                ["extensionData"] = new JsonObject { ["applicant"] = Cell(2), ["goods"] = Cell(5), ["automation"] = Cell(8), ["fees"] = Cell(9), ["timeLimit"] = Cell(10) }, ["images"] = new JsonArray()
            });
            Log(store, Long(added, "id"), "import", fileName);
            imported++;
        }
        return Batch(store, imported + skipped + errors.Count, imported, skipped, errors, $"{fileName}: {imported} imported");
    }

    /// <summary>Files a trademark by its application (or service) number as an archive of the trademark category, once.</summary>
    public static IResult ImportTrademark(Store store, string[] parts)
    {
        var keyword = (parts.FirstOrDefault() ?? "").Trim();
        if (keyword.Length == 0)
            return Refused("the keyword is required");
        if (store.All("archives").Any(row => Str(row, "number") == keyword))
            return Batch(store, 1, 0, 1, [], keyword);
        var category = store.All("archiveCategories").FirstOrDefault(row => Str(row, "name") == Setting(store, "trademarkCategory"));
        if (category is null)
            return Batch(store, 1, 0, 0, [$"{keyword}: no trademark category"], keyword);
        var added = store.Add("archives", new JsonObject
        {
            ["name"] = keyword, ["customerName"] = "", ["categoryId"] = Long(category, "id"), ["number"] = keyword, ["type"] = "", ["status"] = "", ["createDate"] = Today(),
            ["serviceEndTime"] = "", ["archiveNumber"] = "TM" + keyword, ["extensionData"] = new JsonObject { [Setting(store, "trademarkTypeKey")] = "trademark" }, ["images"] = new JsonArray()
        });
        Log(store, Long(added, "id"), "import", keyword);
        return Batch(store, 1, 1, 0, [], keyword);
    }

    /// <summary>The trademark archives: those of the trademark category and those carrying a trademark type.</summary>
    static IEnumerable<JsonObject> Trademarks(Store store)
    {
        var category = store.All("archiveCategories").FirstOrDefault(row => Str(row, "name") == Setting(store, "trademarkCategory"));
        return store.All("archives").Where(row => Long(row, "categoryId") == Long(category ?? new JsonObject(), "id") || (row["extensionData"] as JsonObject)?.ContainsKey(Setting(store, "trademarkTypeKey")) == true);
    }

    /// <summary>
    /// A sync with the trademark office, which the stand-in does not reach: it records the sync time
    /// on the archive, which is what the client shows of it.
    /// </summary>
    static void Sync(Store store, JsonObject archive)
    {
        var extension = archive["extensionData"]?.DeepClone() as JsonObject ?? new JsonObject();
        extension[Setting(store, "archiveLastSyncKey")] = Now();
        store.Update("archives", Long(archive, "id"), new JsonObject { ["extensionData"] = extension });
        Log(store, Long(archive, "id"), "trademark-sync", Now());
    }

    public static IResult SyncTrademarks(Store store)
    {
        var archives = Trademarks(store).ToList();
        foreach (var archive in archives)
            Sync(store, archive);
        return Batch(store, archives.Count, archives.Count, 0, [], $"{archives.Count} synced");
    }

    public static IResult SyncTrademark(Store store, JsonObject body)
    {
        var id = Long(body, "archiveId");
        if (store.Find("archives", id) is not { } archive)
            return NotFound("archives", id);
        Sync(store, archive);
        var job = Guid.NewGuid();
        store.Add("archiveSyncJobs", new JsonObject
        {
            ["jobId"] = job.ToString("D"), ["archiveId"] = id, ["status"] = Setting(store, "trademarkSyncDone"), ["processedCount"] = 1, ["totalCount"] = 1,
            ["successCount"] = 1, ["failedCount"] = 0, ["message"] = Now()
        });
        return Ok(new JsonObject { ["Ua"] = job.ToString("D") });
    }

    public static IResult SyncStatus(Store store, long archiveId, string jobId) =>
        store.All("archiveSyncJobs").FirstOrDefault(row => Long(row, "archiveId") == archiveId && Str(row, "jobId") == jobId) is { } job
            ? Ok(job)
            : Results.Json(new JsonObject { ["code"] = 404, ["message"] = $"sync job {jobId} not found" }, statusCode: 404);

    /// <summary>Files each gazette row as a trademark notice of the archive whose application or registration number it names.</summary>
    public static IResult Gazettes(Store store, JsonObject body)
    {
        int updated = 0, errors = 0;
        var first = "";
        foreach (var row in (body["sheets"] as JsonArray ?? []).OfType<JsonObject>().SelectMany(sheet => (sheet["rows"] as JsonArray ?? []).OfType<JsonArray>()))
        {
            string Cell(int column) => column < row.Count ? row[column]?.ToString() ?? "" : "";
            var archive = store.All("archives").FirstOrDefault(item => Str(item, "number") is { Length: > 0 } number && (number == Cell(1) || number == Cell(2)));
            if (archive is null) { errors++; if (first == "") first = $"{Cell(1)}{Cell(2)}: no archive"; continue; }
            var notices = archive["trademarkNotices"]?.DeepClone() as JsonArray ?? new JsonArray();
            notices.Add(new JsonObject
            {
                ["issueNo"] = Cell(0), ["applicationNumber"] = Cell(1), ["registrationNumber"] = Cell(2), ["trademarkName"] = Cell(3), ["applicantName"] = Cell(4),
                ["noticeName"] = Cell(5), ["noticeDate"] = Cell(6), ["noticeImageUrl"] = ""
            });
            store.Update("archives", Long(archive, "id"), new JsonObject { ["trademarkNotices"] = notices });
            updated++;
        }
        return Ok(new JsonObject { ["updated"] = updated, ["errors"] = errors, ["firstError"] = first });
    }

    // ---- business reports ----

    public static IResult ReportConfiguration(Store store)
    {
        var user = SignedInUser(store);
        return Ok(new JsonObject
        {
            ["categories"] = Array(store.All("reportCategories").OrderBy(row => Long(row, "sortOrder"))),
            ["ticketTypes"] = Array(store.All("reportTicketTypes")),
            ["sources"] = Array(store.All("reportSources")),
            ["canManage"] = Flag(store.Settings["reportPermissions"]!.AsObject(), "canManage"),
            ["canReview"] = Flag(store.Settings["reportPermissions"]!.AsObject(), "canReview"),
            ["managers"] = Array(store.All("users").Select(row => new JsonObject { ["id"] = row["id"]!.DeepClone(), ["name"] = Str(row, "name") })),
            ["currentUser"] = user is null ? null : new JsonObject { ["id"] = user["id"]!.DeepClone(), ["name"] = Str(user, "name") }
        });
    }

    public static IResult SaveReportCategory(Store store, long? id, JsonObject body)
    {
        if (Str(body, "name").Trim().Length == 0)
            return Refused("name is required");
        var row = new JsonObject { ["name"] = Str(body, "name").Trim(), ["fields"] = body["fields"]?.DeepClone() ?? new JsonArray(), ["ticketTypeIds"] = body["ticketTypeIds"]?.DeepClone() ?? new JsonArray(), ["sortOrder"] = body["sortOrder"]?.DeepClone() ?? 0 };
        var saved = id is { } key ? store.Update("reportCategories", key, row) : store.Add("reportCategories", row);
        if (saved is null)
            return NotFound("reportCategories", id ?? 0);
        if (id is null)
            saved = store.Update("reportCategories", Long(saved, "id"), new JsonObject { ["code"] = "category" + Long(saved, "id") });
        // A ticket type belongs to one category: the ones given move to this one.
        foreach (var type in store.All("reportTicketTypes"))
        {
            var given = (body["ticketTypeIds"] as JsonArray ?? []).Any(node => node?.GetValue<long>() == Long(type, "id"));
            if (given || Long(type, "categoryId") == Long(saved!, "id"))
                store.Update("reportTicketTypes", Long(type, "id"), new JsonObject { ["categoryId"] = given ? Long(saved!, "id") : null });
        }
        return Ok(saved);
    }

    public static IResult DeleteReportCategory(Store store, long id)
    {
        if (store.Find("reportCategories", id) is not { } category)
            return NotFound("reportCategories", id);
        if (store.All("businessReports").Any(row => Str(row, "category") == Str(category, "code")))
            return Refused("the category holds reports");
        store.Remove("reportCategories", id);
        return Ok(null);
    }

    /// <summary>
    /// The reports of a category matching the filters (keyword in applicant or name, paid state,
    /// report date range, reporter), a page of them, the counts over the category, the rights and
    /// the category's fields.
    /// </summary>
    public static IResult BusinessReports(Store store, IQueryCollection query)
    {
        string Q(string key) => query[key].ToString();
        var category = store.All("reportCategories").FirstOrDefault(row => Str(row, "code") == Q("category"));
        var all = store.All("businessReports").Where(row => Str(row, "category") == Q("category")).ToList();
        var paid = store.Settings["reportPaidFilters"]?[Q("paidStatus")]?.GetValue<bool>();
        var rows = all.Where(row =>
            (Q("keyword") == "" || Str(row, "applicant").Contains(Q("keyword"), StringComparison.OrdinalIgnoreCase) || Str(row, "name").Contains(Q("keyword"), StringComparison.OrdinalIgnoreCase)) &&
            (paid is null || Flag(row, "isPaid") == paid) &&
            (Day(Q("startDate")) is not { } from || Day(Str(row, "reportDate")) >= from) && (Day(Q("endDate")) is not { } to || Day(Str(row, "reportDate")) <= to) &&
            (Q("ManagerId") == "" || Long(row, "reporterId").ToString(CultureInfo.InvariantCulture) == Q("ManagerId"))).OrderByDescending(row => Long(row, "id")).ToList();
        int page = int.TryParse(Q("page"), out var p) ? Math.Max(p, 1) : 1, limit = int.TryParse(Q("limit"), out var l) ? Math.Max(l, 1) : 10;
        var today = DateTime.Today;
        var lastMonth = today.AddMonths(-1);
        DateTime? Date(JsonObject row) => Day(Str(row, "reportDate"));
        return Ok(new JsonObject
        {
            ["list"] = Array(rows.Skip((page - 1) * limit).Take(limit)), ["total"] = rows.Count, ["page"] = page, ["limit"] = limit,
            ["stats"] = new JsonObject
            {
                ["total"] = all.Count, ["year"] = all.Count(row => Date(row)?.Year == today.Year), ["month"] = all.Count(row => Date(row) is { } d && d.Year == today.Year && d.Month == today.Month),
                ["lastMonth"] = all.Count(row => Date(row) is { } d && d.Year == lastMonth.Year && d.Month == lastMonth.Month)
            },
            ["permissions"] = store.Settings["reportPermissions"]!.DeepClone(),
            ["fields"] = category?["fields"]?.DeepClone() ?? new JsonArray()
        });
    }

    static JsonObject Report(JsonObject body)
    {
        var row = new JsonObject();
        foreach (var key in new[] { "reportDate", "category", "applicant", "name", "number", "class", "contact", "businessType", "salesperson", "reporter", "isPaid", "remark", "values", "salespersonId", "reporterId" })
            row[key] = body[key]?.DeepClone();
        row["values"] = body["values"]?.DeepClone() ?? new JsonObject();
        row["paidAt"] = Flag(body, "isPaid") ? Today() : "";
        return row;
    }

    public static IResult SaveReport(Store store, long? id, JsonObject body)
    {
        if (Str(body, "applicant").Trim().Length == 0 && Str(body, "name").Trim().Length == 0)
            return Refused("applicant or name is required");
        var saved = id is { } key ? store.Update("businessReports", key, Report(body)) : store.Add("businessReports", Report(body));
        return saved is null ? NotFound("businessReports", id ?? 0) : Ok(saved);
    }

    /// <summary>One report per class given, each a copy of the report with that class.</summary>
    public static IResult BatchReports(Store store, JsonObject body)
    {
        var classes = (body["classes"] as JsonArray ?? []).Select(node => node!.GetValue<int>()).Distinct().ToList();
        if (body["report"] is not JsonObject report || classes.Count == 0)
            return Refused("a report and its classes are required");
        foreach (var number in classes)
        {
            var row = Report(report);
            row["class"] = number.ToString(CultureInfo.InvariantCulture);
            store.Add("businessReports", row);
        }
        return Ok(classes.Count);
    }

    /// <summary>One cell: a core field (named by its key under the settings' map) or an extra value.</summary>
    public static IResult ReportCell(Store store, long id, JsonObject body)
    {
        if (store.Find("businessReports", id) is not { } row)
            return NotFound("businessReports", id);
        var key = Str(body, "key");
        var value = Str(body, "value");
        var property = store.Settings["reportFieldProperties"]?[key]?.GetValue<string>();
        var changes = new JsonObject();
        if (property is null)
        {
            var values = row["values"]?.DeepClone() as JsonObject ?? new JsonObject();
            values[key] = value;
            changes["values"] = values;
        }
        else if (property == "isPaid")
        {
            var isPaid = value == Setting(store, "reportPaidValue");
            changes["isPaid"] = isPaid;
            changes["paidAt"] = isPaid ? Today() : "";
        }
        else
        {
            changes[property] = value;
            if (property is "salesperson" or "reporter")
                changes[property + "Id"] = body["employeeId"]?.DeepClone();
        }
        return Ok(store.Update("businessReports", id, changes));
    }

    // ---- received documents ----

    static string DocumentKey(JsonObject row) => Str(row, "key") is { Length: > 0 } key ? key : Long(row, "id").ToString(CultureInfo.InvariantCulture);

    static JsonObject Document(HttpRequest request, JsonObject row)
    {
        var result = row.DeepClone().AsObject();
        result["id"] = DocumentKey(row);
        result.Remove("key");
        result["fileUrl"] = Absolute(request, Str(row, "fileUrl"));
        result["archiveId"] = Long(row, "archiveId") is > 0 and var archive ? archive : null;
        return result;
    }

    /// <summary>
    /// The documents of a category (All: every one) matching the filters (applicant, application or
    /// registration number, date range, archive, document), sorted by date, a page of them, the counts
    /// and the rights.
    /// </summary>
    public static IResult ReceivedDocuments(Store store, HttpRequest request)
    {
        string Q(string key) => request.Query[key].ToString();
        var all = store.All("receivedDocuments");
        var rows = all.Where(row =>
            (Q("category") is "" or "All" || Str(row, "category") == Q("category")) &&
            (Q("applicant") == "" || Str(row, "applicant").Contains(Q("applicant"), StringComparison.OrdinalIgnoreCase)) &&
            (Q("number") == "" || Str(row, "applicationNumber").Contains(Q("number")) || Str(row, "registrationNumber").Contains(Q("number"))) &&
            (Day(Q("startDate")) is not { } from || Day(Str(row, "date")) >= from) && (Day(Q("endDate")) is not { } to || Day(Str(row, "date")) <= to) &&
            (Q("archiveId") == "" || Long(row, "archiveId").ToString(CultureInfo.InvariantCulture) == Q("archiveId")) &&
            (Q("documentId") == "" || Long(row, "id").ToString(CultureInfo.InvariantCulture) == Q("documentId")) &&
            (Q("officialDocumentId") == "" || DocumentKey(row) == Q("officialDocumentId")));
        rows = Q("sort") == "DateAsc" ? rows.OrderBy(row => Str(row, "date")).ThenBy(row => Long(row, "id")) : rows.OrderByDescending(row => Str(row, "date")).ThenByDescending(row => Long(row, "id"));
        var list = rows.ToList();
        int page = int.TryParse(Q("page"), out var p) ? Math.Max(p, 1) : 1, limit = int.TryParse(Q("limit"), out var l) ? Math.Max(l, 1) : 10;
        var today = DateTime.Today;
        var weekStart = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
        DateTime? Date(JsonObject row) => Day(Str(row, "date"));
        return Ok(new JsonObject
        {
            ["list"] = Array(list.Skip((page - 1) * limit).Take(limit).Select(row => Document(request, row))), ["total"] = list.Count, ["page"] = page, ["limit"] = limit,
            ["stats"] = new JsonObject
            {
                ["total"] = all.Count, ["today"] = all.Count(row => Date(row) == today), ["week"] = all.Count(row => Date(row) >= weekStart && Date(row) <= today),
                ["month"] = all.Count(row => Date(row) is { } d && d.Year == today.Year && d.Month == today.Month),
                ["trademark"] = all.Count(row => Str(row, "category") == "Trademark"), ["patent"] = all.Count(row => Str(row, "category") == "Patent"), ["copyright"] = all.Count(row => Str(row, "category") == "Copyright")
            },
            ["permissions"] = store.Settings["receivedDocumentPermissions"]!.DeepClone()
        });
    }

    static JsonObject? FindDocument(Store store, string id) => store.All("receivedDocuments").FirstOrDefault(row => DocumentKey(row) == id);

    /// <summary>One editable field of a document (remark, trademark name or class); alert-inbox documents are kept as collected.</summary>
    public static IResult UpdateDocument(Store store, string id, JsonObject body)
    {
        if (FindDocument(store, id) is not { } row)
            return Results.Json(new JsonObject { ["code"] = 404, ["message"] = $"receivedDocuments {id} not found" }, statusCode: 404);
        if (Str(row, "source") == "AlertInbox")
            return Refused("the document is kept by the alert inbox");
        var field = Str(body, "field");
        if (field is not ("Remark" or "TrademarkName" or "TrademarkClass"))
            return Refused($"{field} cannot be edited");
        return Ok(store.Update("receivedDocuments", Long(row, "id"), new JsonObject { [char.ToLowerInvariant(field[0]) + field[1..]] = Str(body, "value") }));
    }

    public static IResult DeleteDocument(Store store, string id, long? archiveId)
    {
        if (FindDocument(store, id) is not { } row || (archiveId is > 0 && Long(row, "archiveId") != archiveId))
            return Results.Json(new JsonObject { ["code"] = 404, ["message"] = $"receivedDocuments {id} not found" }, statusCode: 404);
        store.Remove("receivedDocuments", Long(row, "id"));
        return Ok(null);
    }

    /// <summary>
    /// Registers the documents of the files the client names (this server shares its machine): a JSON
    /// array of documents, or a workbook whose rows give trademark name, application number,
    /// applicant, class and registration number. The category comes from the file name. A row already
    /// registered (same application number and document type) is a duplicate; one without trademark
    /// name and application number is unmatched.
    /// </summary>
    public static IResult BatchDocuments(Store store, JsonObject body)
    {
        var paths = (body["paths"] as JsonArray ?? []).Select(node => node!.GetValue<string>()).ToList();
        int processed = 0, inserted = 0, errorsCount = 0;
        var duplicates = new JsonArray();
        var unmatched = new JsonArray();
        foreach (var path in paths)
        {
            var name = Path.GetFileName(path);
            var category = name.Contains("patent", StringComparison.OrdinalIgnoreCase) || name.Contains("특허") ? "Patent"
                : name.Contains("copyright", StringComparison.OrdinalIgnoreCase) || name.Contains("저작권") ? "Copyright" : "Trademark";
            List<JsonObject> documents;
            try
            {
                documents = Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase)
                    ? JsonNode.Parse(File.ReadAllText(path))!.AsArray().OfType<JsonObject>().Select(row => row.DeepClone().AsObject()).ToList()
                    : ReadDocuments(path);
            }
            catch (Exception error) when (error is IOException or JsonException or InvalidOperationException or UnauthorizedAccessException or ExcelDataReader.Exceptions.HeaderException)
            {
                errorsCount++;
                unmatched.Add(new JsonObject { ["사유"] = error.Message, ["행"] = "", ["상표"] = "", ["출원번호"] = "", ["파일명"] = name, ["원본 파일"] = path });
                continue;
            }
            foreach (var (document, index) in documents.Select((document, index) => (document, index + 1)))
            {
                processed++;
                var row = new JsonObject
                {
                    ["category"] = Str(document, "category") is { Length: > 0 } given ? given : category, ["date"] = Str(document, "date") is { Length: > 0 } date ? date : Today(),
                    ["applicant"] = Str(document, "applicant"), ["trademarkName"] = Str(document, "trademarkName"), ["registrationNumber"] = Str(document, "registrationNumber"),
                    ["trademarkClass"] = Str(document, "trademarkClass"), ["documentType"] = Str(document, "documentType"), ["source"] = Str(document, "source") is { Length: > 0 } source ? source : "Backup",
                    ["remark"] = Str(document, "remark"), ["fileName"] = name, ["fileUrl"] = "", ["uploader"] = "admin", ["applicationNumber"] = Str(document, "applicationNumber")
                };
                var line = new JsonObject { ["행"] = index.ToString(CultureInfo.InvariantCulture), ["상표"] = Str(row, "trademarkName"), ["출원번호"] = Str(row, "applicationNumber"), ["파일명"] = name, ["원본 파일"] = path };
                if (Str(row, "trademarkName") == "" && Str(row, "applicationNumber") == "")
                {
                    line["사유"] = "unmatched";
                    unmatched.Add(line);
                }
                else if (store.All("receivedDocuments").Any(item => Str(item, "applicationNumber") == Str(row, "applicationNumber") && Str(item, "documentType") == Str(row, "documentType") && Str(row, "applicationNumber") != ""))
                {
                    line["사유"] = "duplicate";
                    duplicates.Add(line);
                }
                else
                {
                    store.Add("receivedDocuments", row);
                    inserted++;
                }
            }
        }
        return Ok(new JsonObject
        {
            ["successCount"] = inserted, ["duplicateCount"] = duplicates.Count, ["failedCount"] = unmatched.Count, ["totalProcessed"] = processed, ["totalInserted"] = inserted,
            ["totalDuplicates"] = duplicates.Count, ["totalFailed"] = unmatched.Count, ["totalErrors"] = errorsCount, ["duplicates"] = duplicates, ["unmatched"] = unmatched
        });
    }

    static List<JsonObject> ReadDocuments(string path)
    {
        using var content = File.OpenRead(path);
        return Sheet(content).Skip(1).Where(cells => cells.Any(cell => cell != "")).Select(cells =>
        {
            string Cell(int column) => column < cells.Length ? cells[column] : "";
            return new JsonObject { ["trademarkName"] = Cell(0), ["applicationNumber"] = Cell(1), ["applicant"] = Cell(2), ["trademarkClass"] = Cell(3), ["registrationNumber"] = Cell(4), ["documentType"] = Cell(5), ["date"] = Cell(6) };
        }).ToList();
    }
}
