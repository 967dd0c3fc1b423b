using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// Answers of the system workspace family (knowledge base, agents, AI tools catalog, AI billing),
/// which ClientApi reads as the bare object, with no envelope. Writes answer with the common
/// envelope.
/// </summary>
public static partial class Api
{
    const int KnowledgePageSize = 20, BillPageSize = 10;

    /// <summary>Adds an operation of the desktop SQL channel.</summary>
    public static void Operation(string name, Func<Store, JsonObject, IResult> run) => Operations[name] = run;

    /// <summary>The stored settings of one group (REST envelope); a key counts as configured when its value is not blank.</summary>
    public static IResult WorkspaceSettings(Store store, string group) =>
        Ok(Array(store.All("workspaceSettings").Where(row => WorkspaceText(row, "group") == group)
            .Select(row => new JsonObject { ["key"] = WorkspaceText(row, "key"), ["value"] = WorkspaceText(row, "value"), ["configured"] = WorkspaceText(row, "value").Length > 0 })));

    /// <summary>Stores each changed key of the group, adding the keys it did not hold yet.</summary>
    public static IResult SaveWorkspaceSettings(Store store, string group, Dictionary<string, string> changes)
    {
        var rows = store.All("workspaceSettings").Where(row => WorkspaceText(row, "group") == group).ToList();
        foreach (var (key, value) in changes)
        {
            if (rows.FirstOrDefault(row => WorkspaceText(row, "key") == key) is { } row) store.Update("workspaceSettings", WorkspaceNumber(row, "id")!.Value, new JsonObject { ["value"] = value });
            else store.Add("workspaceSettings", new JsonObject { ["group"] = group, ["key"] = key, ["value"] = value });
        }
        return Ok(null);
    }

    public static IResult KnowledgePage(Store store, int page, string? type, string? keyword, long? departmentId)
    {
        var rows = store.All("knowledge")
            .Where(row => string.IsNullOrEmpty(type) || WorkspaceText(row, "sourceType") == type)
            .Where(row => string.IsNullOrWhiteSpace(keyword) || new[] { "title", "content", "keywords" }.Any(key => WorkspaceText(row, key).Contains(keyword, StringComparison.OrdinalIgnoreCase)))
            .Where(row => departmentId is null || WorkspaceNumber(row, "departmentId") == departmentId)
            .OrderByDescending(row => WorkspaceNumber(row, "id")).ToList();
        var shown = rows.Skip((Math.Max(1, page) - 1) * KnowledgePageSize).Take(KnowledgePageSize).Select(WithDepartment(store)).ToList();
        return Results.Json(new JsonObject
        {
            ["rows"] = Array(shown),
            ["total"] = rows.Count,
            ["shared"] = shown.Count(row => WorkspaceText(row, "sourceType") == "MANUAL"),
            ["entries"] = rows.Count(row => WorkspaceText(row, "sourceType") != "MANUAL"),
            ["chunks"] = rows.Sum(row => WorkspaceNumber(row, "chunks") ?? 0),
            ["departments"] = Array(store.All("departments").Select(row => new JsonObject { ["id"] = WorkspaceNumber(row, "id"), ["name"] = WorkspaceText(row, "name") })),
            // The ranking lists categories by how many entries they hold; the count rides in id.
            ["ranking"] = Array(rows.GroupBy(row => WorkspaceText(row, "category")).OrderByDescending(group => group.Count()).Take(10)
                .Select(group => new JsonObject { ["id"] = group.Count(), ["name"] = group.Key }))
        });
    }

    public static IResult Bare(JsonObject? row, string collection, long id) => row is null ? NotFound(collection, id) : Results.Json(row);

    /// <summary>A manual entry: id 0 adds it, any other id updates that entry.</summary>
    public static IResult SaveKnowledge(Store store, JsonObject body)
    {
        var entry = WorkspaceRow(body);
        entry["chunks"] = Chunks(WorkspaceText(entry, "content"));
        entry["updated"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        return Save(store, "knowledge", entry, added => added["sourceType"] = "MANUAL");
    }

    /// <summary>
    /// A document: a Word file is kept by name, any other file as its text, cut into chunks of 500
    /// characters.
    /// </summary>
    public static async Task<IResult> UploadKnowledge(Store store, HttpRequest request)
    {
        var form = await request.ReadFormAsync();
        if (form.Files.Count == 0) return Results.Json(new { code = 400, message = "no file" }, statusCode: 400);
        var file = form.Files[0];
        var word = file.FileName.EndsWith(".docx", StringComparison.OrdinalIgnoreCase);
        using var reader = new StreamReader(file.OpenReadStream());
        var content = word ? file.FileName : await reader.ReadToEndAsync();
        var title = form["title"].ToString();
        return Ok(store.Add("knowledge", new JsonObject
        {
            ["title"] = title.Length > 0 ? title : Path.GetFileNameWithoutExtension(file.FileName),
            ["content"] = content, ["sourceUrl"] = file.FileName, ["sourceType"] = word ? "DOCX" : "TXT",
            ["category"] = form["category"].ToString(),
            ["departmentId"] = long.TryParse(form["departmentId"], out var department) ? department : null,
            ["chunks"] = Chunks(content), ["updated"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm")
        }));
    }

    public static IResult Removed(Store store, string collection, long id) => store.Remove(collection, id) ? Ok(null) : NotFound(collection, id);

    /// <summary>Accounts (with their level and owner names, never a password), levels, owners and products.</summary>
    public static IResult AgentWorkspace(Store store)
    {
        var levels = store.All("agentLevels");
        var owners = store.All("users").Select(row => new JsonObject { ["id"] = WorkspaceNumber(row, "id"), ["name"] = WorkspaceText(row, "name") }).ToList();
        var accounts = store.All("agentAccounts").Select(row =>
        {
            row.Remove("password");
            row["levelName"] = levels.FirstOrDefault(level => WorkspaceNumber(level, "id") == WorkspaceNumber(row, "levelId")) is { } level ? WorkspaceText(level, "name") : "";
            row["ownerName"] = owners.FirstOrDefault(owner => WorkspaceNumber(owner, "id") == WorkspaceNumber(row, "ownerId")) is { } owner ? WorkspaceText(owner, "name") : "";
            return row;
        });
        return Results.Json(new JsonObject
        {
            ["accounts"] = Array(accounts), ["levels"] = Array(levels), ["owners"] = Array(owners),
            ["products"] = Array(store.All("agentProducts")), ["roleName"] = store.Settings["agentRoleName"]?.DeepClone()
        });
    }

    /// <summary>An agent account; on an update a blank password keeps the stored one.</summary>
    public static IResult SaveAgentAccount(Store store, JsonObject body)
    {
        var account = WorkspaceRow(body);
        if (WorkspaceText(account, "password").Length == 0) account.Remove("password");
        account.Remove("levelName"); account.Remove("ownerName");
        return Save(store, "agentAccounts", account, _ => { });
    }

    /// <summary>The two delete routes differ only in case, which routing ignores, so the path tells them apart.</summary>
    public static IResult RemoveAgentRow(Store store, HttpRequest request, long id) =>
        Removed(store, request.Path.Value!.Contains("BCB", StringComparison.Ordinal) ? "agentAccounts" : "agentLevels", id);

    public static IResult Catalog(Store store, string section) => Results.Json(Array(store.All(section).OrderBy(row => WorkspaceNumber(row, "sort"))));

    public static IResult SaveCatalog(Store store, string section, JsonObject entry) =>
        section is "Tp" or "Ti" ? Save(store, section, entry, _ => { }) : Results.Json(new { code = 404, message = $"no section {section}" }, statusCode: 404);

    /// <summary>
    /// The account page and the recharge state share a route that differs only in case, so the
    /// path tells them apart.
    /// </summary>
    public static IResult AiBilling(Store store, HttpRequest request, string key) =>
        request.Path.Value!.StartsWith("/gF", StringComparison.Ordinal) ? AiAccount(store, int.TryParse(key, out var page) ? page : 1)
            : store.All("aiRecharges").FirstOrDefault(row => WorkspaceText(row, "orderNo") == key) is { } order ? Results.Json(new JsonObject { ["status"] = WorkspaceText(order, "status") })
            : NotFound("aiRecharges", 0);

    static IResult AiAccount(Store store, int page)
    {
        var account = store.Find("aiAccounts", 1)!;
        var bills = store.All("aiBills").OrderByDescending(row => WorkspaceNumber(row, "id")).ToList();
        var key = WorkspaceText(account, "apiKey");
        account["status"] = key.Length > 0 ? "configured" : "pending";
        account["rechargeAvailable"] = true;
        account["total"] = bills.Count; account["page"] = page; account["limit"] = BillPageSize;
        account["bills"] = Array(bills.Skip((Math.Max(1, page) - 1) * BillPageSize).Take(BillPageSize));
        return Results.Json(account);
    }

    /// <summary>
    /// A recharge order of the payment stand-in: it stays unpaid until a test marks it paid, and
    /// shows the stored QR image.
    /// </summary>
    public static JsonObject CreateAiRecharge(Store store, long amountCents) => store.Add("aiRecharges", new JsonObject
    {
        ["orderNo"] = "R" + Guid.NewGuid().ToString("N")[..16], ["amountCents"] = amountCents, ["status"] = "unpaid",
        ["expiresAt"] = DateTimeOffset.UtcNow.AddMinutes(15).ToUnixTimeMilliseconds(), ["qrImage"] = store.Settings["rechargeQrImage"]?.DeepClone()
    });

    /// <summary>Test-only: the payment arrives, so the order is paid and the balance grows by its amount.</summary>
    public static IResult PayAiRecharge(Store store, string orderNo)
    {
        if (store.All("aiRecharges").FirstOrDefault(row => WorkspaceText(row, "orderNo") == orderNo) is not { } order) return NotFound("aiRecharges", 0);
        if (WorkspaceText(order, "status") == "paid") return Ok(order);
        var balance = (WorkspaceNumber(store.Find("aiAccounts", 1)!, "balanceCents") ?? 0) + (WorkspaceNumber(order, "amountCents") ?? 0);
        store.Update("aiRecharges", WorkspaceNumber(order, "id")!.Value, new JsonObject { ["status"] = "paid" });
        store.Update("aiAccounts", 1, new JsonObject { ["balanceCents"] = balance });
        store.Add("aiBills", new JsonObject { ["amountCents"] = WorkspaceNumber(order, "amountCents"), ["balanceAfterCents"] = balance, ["entryType"] = "recharge", ["note"] = orderNo, ["createdAt"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm") });
        return Ok(store.Find("aiRecharges", WorkspaceNumber(order, "id")!.Value));
    }

    /// <summary>The AI settings the client writes locally; a refresh issues a new API key first.</summary>
    public static JsonObject AiSettings(Store store, bool refresh)
    {
        if (refresh) store.Update("aiAccounts", 1, new JsonObject { ["apiKey"] = "sk-" + Guid.NewGuid().ToString("N") });
        var account = store.Find("aiAccounts", 1)!;
        return new JsonObject { ["apiKey"] = WorkspaceText(account, "apiKey"), ["baseUrl"] = WorkspaceText(account, "baseUrl") };
    }

    public static IResult Save(Store store, string collection, JsonObject body, Action<JsonObject> onAdd)
    {
        var row = WorkspaceRow(body);
        var id = WorkspaceNumber(row, "id") ?? 0;
        if (id > 0) return store.Update(collection, id, row) is { } updated ? Ok(updated) : NotFound(collection, id);
        row.Remove("id");
        onAdd(row);
        return Ok(store.Add(collection, row));
    }

    static Func<JsonObject, JsonObject> WithDepartment(Store store) => row =>
    {
        row["department"] = WorkspaceNumber(row, "departmentId") is { } id && store.Find("departments", id) is { } department ? WorkspaceText(department, "name") : "";
        return row;
    };

    static int Chunks(string content) => Math.Max(1, (content.Length + 499) / 500);

    static string WorkspaceText(JsonObject row, string key) => row.TryGetPropertyValue(key, out var value) && value is JsonValue text && text.TryGetValue<string>(out var s) ? s : "";

    static long? WorkspaceNumber(JsonObject row, string key) =>
        row.TryGetPropertyValue(key, out var value) && value is JsonValue number && number.GetValueKind() == System.Text.Json.JsonValueKind.Number
            ? (long)decimal.Parse(number.ToJsonString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture) : null;

    /// <summary>Rows keep camel-case keys, whichever case the client wrote.</summary>
    static JsonObject WorkspaceRow(JsonObject row) =>
        new(row.Select(pair => KeyValuePair.Create(char.ToLowerInvariant(pair.Key[0]) + pair.Key[1..], pair.Value?.DeepClone())));
}
