using System.Globalization;
using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// The wire form of the "logistics-info" family (IntegratedManagement.Client.cs: expenses, finance
/// remarks/subjects/accounts/records, receivables, ticket types, tickets). Requests carry a JSON
/// body in camelCase; answers are the common envelope, whose data is the row, a bare list, or a
/// page object { data: rows, total, page, limit }. A failure answers its status with a "message".
/// </summary>
public static partial class Api
{
    public static IResult LogiPage(IEnumerable<JsonObject> rows, int page, int limit, JsonObject? totals = null)
    {
        var all = rows.ToList();
        page = Math.Max(1, page);
        limit = limit > 0 ? limit : Math.Max(1, all.Count);
        var body = totals ?? new JsonObject();
        body["data"] = Array(all.Skip((page - 1) * limit).Take(limit));
        body["total"] = all.Count;
        body["page"] = page;
        body["limit"] = limit;
        return Ok(body);
    }

    public static IResult LogiAdd(Store store, string collection, JsonObject body)
    {
        body.Remove("id");
        body["createdAt"] = LogiRow.Now();
        body["updatedAt"] = LogiRow.Now();
        return Ok(store.Add(collection, body));
    }

    /// <summary>Copies the body's fields onto the row (404 when there is none).</summary>
    public static IResult LogiChange(Store store, string collection, long id, JsonObject body)
    {
        body["updatedAt"] = LogiRow.Now();
        return store.Update(collection, id, body) is { } row ? Ok(row) : NotFound(collection, id);
    }

    public static IResult LogiRemove(Store store, string collection, long id) =>
        store.Remove(collection, id) ? Ok(null) : NotFound(collection, id);

    public static IResult LogiFind(Store store, string collection, long id) =>
        store.Find(collection, id) is { } row ? Ok(row) : NotFound(collection, id);

    public static IResult LogiFailure(int status, string message) =>
        Results.Json(new { code = status, message }, statusCode: status);

    /// <summary>The rows whose text under one of the keys holds the keyword (all rows for a blank keyword).</summary>
    public static IEnumerable<JsonObject> LogiMatching(IEnumerable<JsonObject> rows, string? keyword, params string[] keys) =>
        string.IsNullOrWhiteSpace(keyword)
            ? rows
            : rows.Where(row => keys.Any(key => LogiRow.Text(row, key).Contains(keyword.Trim(), StringComparison.OrdinalIgnoreCase)));

    /// <summary>A ticket type as saved: the body, with the names of its subject and role looked up.</summary>
    public static JsonObject TicketType(Store store, JsonObject body)
    {
        body.Remove("id");
        body["subjectName"] = store.Find("financeSubjects", LogiRow.Num(body, "subjectId"))?["name"]?.DeepClone() ?? "";
        body["roleName"] = store.Find("roles", LogiRow.Num(body, "roleId"))?["name"]?.DeepClone() ?? "";
        return body;
    }

    /// <summary>A ticket and its sub-tickets, each sub-ticket stored on its own with its ticket's id.</summary>
    public static IResult CreateTicket(Store store, JsonObject body)
    {
        var subTickets = body["subTickets"] as JsonArray ?? new JsonArray();
        body.Remove("subTickets");
        body["status"] = "pending";
        body["createdAt"] = LogiRow.Now();
        var ticket = store.Add("tickets", body);
        foreach (var sub in subTickets.OfType<JsonObject>())
            AddSubTicket(store, LogiRow.Num(ticket, "id"), sub.DeepClone().AsObject());
        return Ok(ticket);
    }

    public static IResult AddSubTicket(Store store, long ticketId, JsonObject body)
    {
        if (store.Find("tickets", ticketId) is null)
            return NotFound("tickets", ticketId);
        body["ticketId"] = ticketId;
        body["status"] = "pending";
        return Ok(store.Add("subTickets", body));
    }

    /// <summary>An action on a ticket or sub-ticket: the status it names (else the action itself) and its input.</summary>
    public static IResult TicketAction(Store store, string collection, long id, string action, JsonObject body)
    {
        body["status"] = LogiRow.Text(body, "status") is { Length: > 0 } status ? status : action;
        body["lastAction"] = action;
        return LogiChange(store, collection, id, body);
    }

    /// <summary>
    /// A new expense request as saved: pending, with its subject's name, the signed-in user as its applicant, and
    /// the rights to approve, edit and delete it (unless it is sent otherwise).
    /// </summary>
    public static JsonObject NewExpenseRequest(Store store, JsonObject body)
    {
        var user = SignedInUser(store);
        body["status"] = "pending";
        WithSubjectName(store, body);
        body["applicantId"] = user["id"]?.DeepClone();
        body["applicantName"] = user["name"]?.DeepClone();
        body["canApprove"] ??= true;
        body["canEdit"] ??= true;
        body["canDelete"] ??= true;
        return body;
    }

    /// <summary>A request with the name of its subject (<c>subjectId</c>, of the stored finance subjects), as it is stored.</summary>
    public static JsonObject WithSubjectName(Store store, JsonObject body)
    {
        body["subjectName"] = store.Find("financeSubjects", LogiRow.Num(body, "subjectId"))?["name"]?.DeepClone() ?? "";
        return body;
    }

    /// <summary>
    /// An expense request's approval (approved/rejected, with the comment) or payment. A reviewed
    /// request may not be approved again (canApprove); an approved one may be paid (canPay) once, and is no longer
    /// edited or deleted (a rejected one still is).
    /// </summary>
    public static IResult ExpenseStep(Store store, JsonObject body, bool payment)
    {
        var id = LogiRow.Num(body, "requestId");
        var approved = payment || ExpenseStatusIs(body, new JsonObject { ["status"] = "approved" });
        var changes = payment
            ? new JsonObject { ["status"] = "paid", ["paymentAccountId"] = body["accountId"]?.DeepClone(), ["paymentAccountName"] = store.Find("financeAccounts", LogiRow.Num(body, "accountId"))?["name"]?.DeepClone() ?? "", ["paymentDate"] = body["date"]?.DeepClone(), ["paymentVouchers"] = body["vouchersJson"]?.DeepClone(), ["canPay"] = false }
            : new JsonObject { ["status"] = body["status"]?.DeepClone(), ["approvalComment"] = body["comment"]?.DeepClone(), ["canApprove"] = false, ["canPay"] = approved };
        changes["canEdit"] = !approved;
        changes["canDelete"] = !approved;
        return LogiChange(store, "expenseRequests", id, changes);
    }

    /// <summary>Stores the uploaded files of the form (content kept with them) and answers the rows without it.</summary>
    public static async Task<List<JsonObject>> StoreFiles(Store store, string collection, HttpRequest request, JsonObject extra)
    {
        var form = await request.ReadFormAsync();
        var saved = new List<JsonObject>();
        foreach (var file in form.Files)
        {
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            var row = extra.DeepClone().AsObject();
            row["fileName"] = file.FileName;
            row["name"] = file.FileName;
            row["fileSize"] = file.Length;
            row["mimeType"] = file.ContentType ?? "application/octet-stream";
            row["uploadedAt"] = LogiRow.Now();
            row["content"] = Convert.ToBase64String(buffer.ToArray());
            row = store.Add(collection, row);
            row.Remove("content");
            saved.Add(row);
        }
        return saved;
    }

    /// <summary>An uploaded expense file: its name, its URL on this server and its key.</summary>
    public static async Task<IResult> Upload(Store store, HttpRequest request)
    {
        var rows = await StoreFiles(store, "uploads", request, new JsonObject());
        if (rows.Count == 0)
            return LogiFailure(400, "no file");
        var id = LogiRow.Num(rows[0], "id");
        var changes = new JsonObject { ["fileUrl"] = $"/api/logistics-info/files/{id}", ["fileKey"] = $"upload-{id}" };
        store.Update("uploads", id, changes);
        return Ok(new JsonObject { ["name"] = rows[0]["name"]?.DeepClone(), ["fileUrl"] = changes["fileUrl"]!.DeepClone(), ["fileKey"] = changes["fileKey"]!.DeepClone() });
    }

    public static IResult FileContent(Store store, string collection, long id) =>
        store.Find(collection, id) is { } row
            ? Results.File(Convert.FromBase64String(LogiRow.Text(row, "content")), LogiRow.Text(row, "mimeType"), LogiRow.Text(row, "fileName"))
            : NotFound(collection, id);

    public static IResult Attachments(Store store, long subTicketId) =>
        Ok(Array(store.All("ticketAttachments").Where(row => LogiRow.Num(row, "subTicketId") == subTicketId)
            .Select(row => { row.Remove("content"); return row; })));

    // ---- receivables ----

    /// <summary>
    /// The receivables list: the rows that pass the request's filters, a page of them, and the
    /// totals over all that pass (amount, received, outstanding = balance, overdue = balance of
    /// overdue rows, receipt rate in percent) with the filter options the rows offer.
    /// </summary>
    public static IResult ReceivableList(Store store, JsonObject query)
    {
        string Filter(string key) => LogiRow.Text(query, key);
        bool Flag(string key) => query[key] is JsonValue value && value.TryGetValue<bool>(out var flag) && flag;
        var rows = LogiMatching(store.All("receivables"), Filter("keyword"), "companyName", "customerName", "orderName").Where(row =>
            (Filter("customerName") == "" || LogiRow.Text(row, "companyName") == Filter("customerName") || LogiRow.Text(row, "customerName") == Filter("customerName")) &&
            (Filter("businessType") == "" || LogiRow.Text(row, "businessType") == Filter("businessType")) &&
            (Filter("status") == "" || LogiRow.Text(row, "status") == Filter("status")) &&
            (LogiRow.Num(query, "responsibleUserId") <= 0 || LogiRow.Num(row, "responsibleUserId") == LogiRow.Num(query, "responsibleUserId")) &&
            (LogiRow.Num(query, "agentUserId") <= 0 || LogiRow.Num(row, "agentUserId") == LogiRow.Num(query, "agentUserId")) &&
            (!Flag("overdueOnly") || LogiRow.Text(row, "status") == "OVERDUE") &&
            (!Flag("normalOnly") || LogiRow.Text(row, "status") != "OVERDUE") &&
            (Filter("startDate") == "" || string.CompareOrdinal(LogiRow.Text(row, "recordDate"), Filter("startDate")) >= 0) &&
            (Filter("endDate") == "" || string.CompareOrdinal(LogiRow.Text(row, "recordDate"), Filter("endDate")) <= 0)).ToList();
        var total = rows.Sum(row => LogiRow.Amount(row, "totalAmount"));
        var received = rows.Sum(row => LogiRow.Amount(row, "receivedAmount"));
        JsonArray Options(string idKey, string nameKey) => Array(rows.Where(row => LogiRow.Num(row, idKey) > 0)
            .GroupBy(row => LogiRow.Num(row, idKey))
            .Select(group => new JsonObject { ["id"] = group.Key, ["name"] = LogiRow.Text(group.First(), nameKey), ["username"] = "", ["realName"] = LogiRow.Text(group.First(), nameKey), ["agentCompanyName"] = "" }));
        return LogiPage(rows, (int)LogiRow.Num(query, "page"), (int)LogiRow.Num(query, "limit"), new JsonObject
        {
            ["totalAmount"] = total,
            ["receivedAmount"] = received,
            ["outstandingAmount"] = rows.Sum(row => LogiRow.Amount(row, "balance")),
            ["overdueAmount"] = rows.Where(row => LogiRow.Text(row, "status") == "OVERDUE").Sum(row => LogiRow.Amount(row, "balance")),
            ["pendingCount"] = rows.Count(row => LogiRow.Amount(row, "balance") > 0),
            ["completedCount"] = rows.Count(row => LogiRow.Amount(row, "balance") <= 0),
            ["overdueCount"] = rows.Count(row => LogiRow.Text(row, "status") == "OVERDUE"),
            ["receiptRate"] = total > 0 ? Math.Round(received * 100 / total, 2) : 0m,
            ["canFilterEmployee"] = true,
            ["employeeOptions"] = Options("responsibleUserId", "responsibleName"),
            ["agentOptions"] = Options("agentUserId", "agentUserName")
        });
    }

    /// <summary>Per customer: receivable and received totals, the balance, the overdue balance and the confirmed statements; highest balance first.</summary>
    public static IResult ReceivableRanking(Store store)
    {
        var statements = store.All("receivableStatements");
        return Ok(Array(store.All("receivables").GroupBy(row => LogiRow.Num(row, "customerId")).Select(group => new JsonObject
        {
            ["customerId"] = group.Key,
            ["customerName"] = LogiRow.Text(group.First(), "companyName"),
            ["totalReceivableAmount"] = group.Sum(row => LogiRow.Amount(row, "totalAmount")),
            ["totalReceivedAmount"] = group.Sum(row => LogiRow.Amount(row, "receivedAmount")),
            ["totalBalance"] = group.Sum(row => LogiRow.Amount(row, "balance")),
            ["overdueAmount"] = group.Where(row => LogiRow.Text(row, "status") == "OVERDUE").Sum(row => LogiRow.Amount(row, "balance")),
            ["confirmedCount"] = statements.Count(row => LogiRow.Num(row, "customerId") == group.Key && LogiRow.Text(row, "status") == "confirmed")
        }).OrderByDescending(row => LogiRow.Amount(row, "totalBalance"))));
    }

    /// <summary>The customer's open entries (a balance and no statement yet), their totals and the customer's statements.</summary>
    public static IResult StatementPreview(Store store, long customerId)
    {
        var entries = store.All("receivables").Where(row => LogiRow.Num(row, "customerId") == customerId
            && LogiRow.Amount(row, "balance") > 0 && LogiRow.Num(row, "statementId") <= 0).ToList();
        var body = new JsonObject
        {
            ["customerId"] = customerId,
            ["entries"] = Array(entries),
            ["count"] = entries.Count,
            ["totalAmount"] = entries.Sum(row => LogiRow.Amount(row, "totalAmount")),
            ["receivedAmount"] = entries.Sum(row => LogiRow.Amount(row, "receivedAmount")),
            ["pendingTotal"] = entries.Sum(row => LogiRow.Amount(row, "balance")),
            ["history"] = Array(store.All("receivableStatements").Where(row => LogiRow.Num(row, "customerId") == customerId))
        };
        if (store.Find("customers", customerId) is { } customer)
            body["customer"] = customer;
        return Ok(body);
    }

    /// <summary>The bills of the customer that the given receivable belongs to, one per receivable, and their balance.</summary>
    public static IResult CustomerBills(Store store, long ledgerId)
    {
        if (store.Find("receivables", ledgerId) is not { } ledger)
            return NotFound("receivables", ledgerId);
        var rows = store.All("receivables").Where(row => LogiRow.Num(row, "customerId") == LogiRow.Num(ledger, "customerId")).ToList();
        return Ok(new JsonObject
        {
            ["customer"] = new JsonObject { ["id"] = LogiRow.Num(ledger, "customerId"), ["name"] = LogiRow.Text(ledger, "companyName") },
            ["bills"] = Array(rows.Select(row => new JsonObject
            {
                ["date"] = LogiRow.Text(row, "recordDate"),
                ["orderName"] = LogiRow.Text(row, "orderName"),
                ["orderAmount"] = LogiRow.Amount(row, "totalAmount"),
                ["paymentTerms"] = LogiRow.Num(row, "creditDays"),
                ["receivedAmount"] = LogiRow.Amount(row, "receivedAmount"),
                ["balance"] = LogiRow.Amount(row, "balance")
            })),
            ["totalBalance"] = rows.Sum(row => LogiRow.Amount(row, "balance"))
        });
    }

    /// <summary>A statement over the given entries, which must exist and share one customer; the entries are marked as issued on it.</summary>
    public static IResult CreateStatement(Store store, JsonObject body)
    {
        var ids = (body["entryIds"] as JsonArray ?? new JsonArray()).Select(id => id?.GetValue<long>() ?? 0).ToList();
        var entries = ids.Select(id => store.Find("receivables", id)).ToList();
        if (entries.Count == 0 || entries.Any(row => row is null))
            return LogiFailure(400, "entries not found");
        if (entries.Select(row => LogiRow.Num(row!, "customerId")).Distinct().Count() > 1)
            return LogiFailure(400, "entries of more than one customer");
        var statement = store.Add("receivableStatements", new JsonObject
        {
            ["customerId"] = LogiRow.Num(entries[0]!, "customerId"),
            ["customerName"] = LogiRow.Text(entries[0]!, "companyName"),
            ["statementDate"] = DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            ["status"] = "pending",
            ["entryIds"] = new JsonArray(ids.Select(id => (JsonNode)id).ToArray())
        });
        var id = LogiRow.Num(statement, "id");
        store.Update("receivableStatements", id, new JsonObject { ["statementNo"] = $"ST{id:D6}" });
        foreach (var entry in ids)
            store.Update("receivables", entry, new JsonObject { ["statementId"] = id, ["statementStatus"] = "issued" });
        return Statement(store, id);
    }

    /// <summary>The statement with its entries and their totals.</summary>
    public static IResult Statement(Store store, long id)
    {
        if (store.Find("receivableStatements", id) is not { } statement)
            return NotFound("receivableStatements", id);
        var entries = (statement["entryIds"] as JsonArray ?? new JsonArray()).Select(entry => store.Find("receivables", entry?.GetValue<long>() ?? 0)).OfType<JsonObject>().ToList();
        statement["totalOrderAmount"] = entries.Sum(row => LogiRow.Amount(row, "totalAmount"));
        statement["totalReceivedAmount"] = entries.Sum(row => LogiRow.Amount(row, "receivedAmount"));
        statement["totalOutstandingAmount"] = entries.Sum(row => LogiRow.Amount(row, "balance"));
        statement["entryCount"] = entries.Count;
        return Ok(new JsonObject { ["statement"] = statement, ["entries"] = Array(entries) });
    }

    /// <summary>Confirms a pending statement; settling a confirmed one records each entry's balance as received.</summary>
    public static IResult StatementStep(Store store, long id, bool settle)
    {
        if (store.Find("receivableStatements", id) is not { } statement)
            return NotFound("receivableStatements", id);
        var expected = settle ? "confirmed" : "pending";
        if (LogiRow.Text(statement, "status") != expected)
            return LogiFailure(409, $"statement {id} is {LogiRow.Text(statement, "status")}, not {expected}");
        if (settle)
            foreach (var entry in (statement["entryIds"] as JsonArray ?? new JsonArray()).Select(entry => store.Find("receivables", entry?.GetValue<long>() ?? 0)).OfType<JsonObject>())
                store.Update("receivables", LogiRow.Num(entry, "id"), new JsonObject
                {
                    ["receivedAmount"] = LogiRow.Amount(entry, "totalAmount"),
                    ["settledAmount"] = LogiRow.Amount(entry, "totalAmount"),
                    ["balance"] = 0,
                    ["status"] = "RECEIVED",
                    ["statementStatus"] = "settled"
                });
        store.Update("receivableStatements", id, new JsonObject { ["status"] = settle ? "settled" : "confirmed" });
        return Statement(store, id);
    }

    /// <summary>A settlement application for each entry with a balance that has none yet; the others are skipped by id.</summary>
    public static IResult SettlementApplications(Store store, JsonObject body)
    {
        var created = new JsonArray();
        var skipped = new JsonArray();
        foreach (var id in (body["entryIds"] as JsonArray ?? new JsonArray()).Select(id => id?.GetValue<long>() ?? 0))
        {
            if (store.Find("receivables", id) is not { } entry || LogiRow.Amount(entry, "balance") <= 0 || LogiRow.Text(entry, "statementStatus") == "settling")
            {
                skipped.Add(id.ToString(CultureInfo.InvariantCulture));
                continue;
            }
            created.Add(store.Add("settlementApplications", new JsonObject
            {
                ["ledgerId"] = id,
                ["orderId"] = LogiRow.Num(entry, "orderId"),
                ["orderName"] = LogiRow.Text(entry, "orderName"),
                ["companyName"] = LogiRow.Text(entry, "companyName"),
                ["amount"] = LogiRow.Amount(entry, "balance"),
                ["paymentTerm"] = LogiRow.Num(entry, "creditDays"),
                ["accountId"] = 0,
                ["accountName"] = ""
            }));
            store.Update("receivables", id, new JsonObject { ["statementStatus"] = "settling" });
        }
        return Ok(new JsonObject { ["created"] = created, ["skipped"] = skipped, ["createdCount"] = created.Count, ["skippedCount"] = skipped.Count });
    }

    /// <summary>Reads the values of the family's rows.</summary>
    static class LogiRow
    {
        public static long Num(JsonObject row, string key) =>
            row[key] is JsonValue value && (value.TryGetValue<long>(out var number) || long.TryParse(value.ToString(), out number)) ? number : 0;

        public static decimal Amount(JsonObject row, string key) =>
            row[key] is JsonValue value && (value.TryGetValue<decimal>(out var number)
                || decimal.TryParse(value.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out number)) ? number : 0;

        public static string Text(JsonObject row, string key) =>
            row[key] is JsonValue value ? value.ToString() : "";

        public static string Now() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
    }
}
