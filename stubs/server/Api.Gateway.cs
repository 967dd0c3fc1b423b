using System.Globalization;
using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// The gateway wire form that ClientApi's finance, expense, expiry-service, invoice and payment
/// parts read: every answer is {code: 200, msg, data}; a list of the finance routes also carries
/// total beside data; a list of the owned (legacy) controllers is {code, msg, rows, total,
/// totalCount}. A missing record is an error status with {code, msg}; a request the server refuses
/// is code 500 inside a 200 answer. Requests send filters as text, in the query or a JSON body.
/// </summary>
public static partial class Api
{
    public static IResult Gateway(JsonNode? data) =>
        Results.Json(new JsonObject { ["code"] = 200, ["msg"] = "ok", ["data"] = data });

    public static IResult GatewayRows(IEnumerable<JsonObject> rows) => Gateway(Array(rows));

    public static IResult GatewayError(int status, string message) =>
        Results.Json(new JsonObject { ["code"] = status, ["msg"] = message }, statusCode: status);

    public static IResult GatewayRefusal(string message) => Results.Json(new JsonObject { ["code"] = 500, ["msg"] = message });

    public static IResult GatewayFound(string collection, long id, JsonObject? row) =>
        row is null ? GatewayError(404, $"{collection} {id} not found") : Gateway(row);

    /// <summary>A finance list: {code, msg, data: the page, total}.</summary>
    public static IResult FinanceList(IEnumerable<JsonObject> rows, JsonObject request)
    {
        var page = PageOf(rows, request);
        page["code"] = 200;
        page["msg"] = "ok";
        return Results.Json(page);
    }

    /// <summary>An owned list: {code, msg, rows: the page, total, totalCount} and the given fields.</summary>
    public static IResult OwnedPage(IEnumerable<JsonObject> rows, JsonObject request, params (string Key, JsonNode? Value)[] fields)
    {
        var page = PageOf(rows, request);
        return Results.Json(WithFields(new JsonObject { ["code"] = 200, ["msg"] = "ok", ["rows"] = page["data"]!.DeepClone(), ["total"] = page["total"]!.DeepClone(), ["totalCount"] = page["total"]!.DeepClone() }, fields));
    }

    /// <summary>{data: the rows of page pageNum (from 1) of pageSize rows, total: the count of all}.</summary>
    public static JsonObject PageOf(IEnumerable<JsonObject> rows, JsonObject request)
    {
        var all = rows.ToList();
        int size = Math.Max(1, FieldInt(request, "pageSize") ?? FieldInt(request, "limit") ?? 20), page = Math.Max(1, FieldInt(request, "pageNum") ?? 1);
        return new JsonObject { ["data"] = Array(all.Skip((page - 1) * size).Take(size)), ["total"] = all.Count };
    }

    public static async Task<JsonObject> JsonBody(HttpRequest request) =>
        request.HasJsonContentType() && await request.ReadFromJsonAsync<JsonNode>() is JsonObject body ? body : new JsonObject();

    public static JsonObject QueryFields(HttpRequest request) =>
        new(request.Query.Select(pair => KeyValuePair.Create(pair.Key, (JsonNode?)JsonValue.Create(pair.Value.ToString()))));

    public static string? FieldText(JsonObject row, string key) => row[key] switch
    {
        JsonValue value when value.TryGetValue<string>(out var text) => text,
        JsonValue value => value.ToJsonString(),
        _ => null
    };

    public static long? FieldLong(JsonObject row, string key) =>
        decimal.TryParse(FieldText(row, key), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? (long)value : null;

    public static int? FieldInt(JsonObject row, string key) => FieldLong(row, key) is { } value ? (int)value : null;

    public static decimal FieldMoney(JsonObject row, string key) =>
        decimal.TryParse(FieldText(row, key), NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : 0;

    /// <summary>True when the filter is absent or blank, or the row's field equals it.</summary>
    public static bool FieldIs(JsonObject row, JsonObject filter, string key, string? field = null) =>
        string.IsNullOrWhiteSpace(FieldText(filter, key)) || FieldText(row, field ?? key) == FieldText(filter, key);

    /// <summary>True when the keyword is absent or blank, or one of the fields contains it.</summary>
    public static bool FieldHas(JsonObject row, string? keyword, params string[] fields) =>
        string.IsNullOrWhiteSpace(keyword) || fields.Any(field => FieldText(row, field)?.Contains(keyword.Trim(), StringComparison.OrdinalIgnoreCase) == true);

    /// <summary>True when the row's date field (yyyy-MM-dd...) lies within the filter's startDate and endDate.</summary>
    public static bool InDates(JsonObject row, JsonObject filter, string field)
    {
        string date = (FieldText(row, field) ?? "").Split(' ')[0];
        return (string.IsNullOrWhiteSpace(FieldText(filter, "startDate")) || string.CompareOrdinal(date, FieldText(filter, "startDate")) >= 0)
            && (string.IsNullOrWhiteSpace(FieldText(filter, "endDate")) || string.CompareOrdinal(date, FieldText(filter, "endDate")) <= 0);
    }

    public static JsonObject WithFields(JsonObject row, params (string Key, JsonNode? Value)[] fields)
    {
        foreach (var (key, value) in fields) row[key] = value;
        return row;
    }

    /// <summary>Removes every row of a collection; gives how many there were.</summary>
    public static int ClearRows(Store store, string collection) => store.All(collection).Count(row => store.Remove(collection, FieldLong(row, "id")!.Value));

    public static string NowText() => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

    /// <summary>The expense requests that match the filters of a list request.</summary>
    public static IEnumerable<JsonObject> ExpenseRequests(Store store, JsonObject f) => store.All("expenseRequests").Where(row =>
        ExpenseStatusIs(row, f) && FieldIs(row, f, "subjectId") && FieldIs(row, f, "applyUser", "applicantName") && FieldHas(row, FieldText(f, "customer"), "customerName")
        && FieldHas(row, FieldText(f, "keyword"), "purpose", "subjectName", "orderName") && InDates(row, f, "requestDate"));

    /// <summary>
    /// The expiry services that match what the page sends: its tab (type), stat card (expiring later this year or this
    /// month, as the client counts them, or overdue), status (an abandoned service shows under its own status only;
    /// processing is one not followed), expiry dates, manager and keyword.
    /// </summary>
    public static IEnumerable<JsonObject> ExpiryServices(Store store, JsonObject f)
    {
        var today = DateTime.Today;
        string stat = FieldText(f, "stat") ?? "", status = FieldText(f, "status") ?? "";
        bool InStat(JsonObject row) => !DateTime.TryParse(FieldText(row, "expiryDate"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiry)
            ? stat is not ("Year" or "Month" or "Overdue")
            : stat switch { "Year" => expiry >= today && expiry.Year == today.Year, "Month" => expiry >= today && expiry.Year == today.Year && expiry.Month == today.Month, "Overdue" => expiry < today, _ => true };
        bool InStatus(JsonObject row) => FieldText(row, "abandoned") == "true"
            ? status == "Abandoned"
            : status switch { "Abandoned" => false, "Following" => FieldText(row, "isFollowing") == "true", "Processing" => FieldText(row, "isFollowing") != "true", _ => true };
        return store.All("expiryServices").Where(row => FieldIs(row, f, "type") && FieldIs(row, f, "managerId") && InDates(row, f, "expiryDate") && InStat(row) && InStatus(row)
            && FieldHas(row, FieldText(f, "keyword"), "name", "companyName", "applicant", "applicationNumber"));
    }

    /// <summary>The income/expense summary of a year from the stored transactions: by month ("yyyy-MM"), or by subject for mode "revenues".</summary>
    public static IResult FinanceSummary(Store store, JsonObject query)
    {
        string year = FieldText(query, "year") ?? "";
        var rows = store.All("financeTransactions").Where(row => FieldText(row, "entryDate")?.StartsWith(year + "-", StringComparison.Ordinal) == true);
        var groups = FieldText(query, "mode") == "revenues" ? rows.GroupBy(row => FieldText(row, "subjectName") ?? "") : rows.GroupBy(row => FieldText(row, "entryDate")![..7]);
        return GatewayRows(groups.OrderBy(group => group.Key, StringComparer.Ordinal).Select(group =>
        {
            decimal income = group.Where(row => FieldText(row, "type") == "income").Sum(row => FieldMoney(row, "amount"));
            decimal expense = group.Where(row => FieldText(row, "type") == "expense").Sum(row => FieldMoney(row, "amount"));
            return new JsonObject { ["deptName"] = group.Key, ["income"] = income, ["expense"] = expense, ["amount"] = income - expense };
        }));
    }

    /// <summary>The sales figures of a year (or one month of it): people by month, and cost subjects by month.</summary>
    public static IResult SalesSummary(Store store, JsonObject query)
    {
        string period = FieldText(query, "year") + (FieldInt(query, "month") is { } month ? $"-{month:00}" : "-");
        JsonObject ByMonth(JsonObject row, params string[] fields) => new(fields.Select(field => KeyValuePair.Create(field, row[field]?.DeepClone()))
            .Append(KeyValuePair.Create("month", (JsonNode?)int.Parse(FieldText(row, "period")![5..7], CultureInfo.InvariantCulture))));
        var people = store.All("salesFigures").Where(row => FieldText(row, "period")!.StartsWith(period, StringComparison.Ordinal))
            .Select(row => ByMonth(row, "userId", "userName", "income", "expend", "adjustProfit", "adjustPayroll"));
        var costs = store.All("salesCosts").Where(row => FieldText(row, "period")!.StartsWith(period, StringComparison.Ordinal))
            .Select(row => ByMonth(row, "id", "subjectName", "parentId", "amount"));
        bool editable = store.Settings["salesSummaryEditable"]?.GetValue<bool>() ?? false;
        return Gateway(new JsonObject
        {
            ["salesCategoryStatISticInfo"] = Array(people), ["salesMonthManagerInfo"] = Array(costs),
            ["canEditProfit"] = editable, ["canEditPayroll"] = editable
        });
    }

    /// <summary>Saves one person's adjustment (field) for a month ("yyyy-MM") on that month's figures.</summary>
    public static IResult SalesAdjustment(Store store, JsonObject body, string field, string amountKey)
    {
        long userId = FieldLong(body, "userId") ?? 0;
        var row = store.All("salesFigures").FirstOrDefault(item => FieldLong(item, "userId") == userId && FieldText(item, "period") == FieldText(body, "date"));
        if (row is null)
            return store.All("users").FirstOrDefault(user => FieldLong(user, "id") == userId) is { } user
                ? Gateway(store.Add("salesFigures", new JsonObject { ["userId"] = userId, ["userName"] = user["name"]?.DeepClone(), ["period"] = FieldText(body, "date"), ["income"] = 0, ["expend"] = 0, ["adjustProfit"] = 0, ["adjustPayroll"] = 0, [field] = FieldMoney(body, amountKey) }))
                : GatewayRefusal($"user {userId} not found");
        return Gateway(store.Update("salesFigures", FieldLong(row, "id")!.Value, new JsonObject { [field] = FieldMoney(body, amountKey) }));
    }

    /// <summary>A standard subject added under its parent, one level below it.</summary>
    public static IResult AddStandardSubject(Store store, JsonObject body)
    {
        var parent = store.Find("financeStandardSubjects", FieldLong(body, "parentId") ?? 0);
        return Gateway(store.Add("financeStandardSubjects", new JsonObject
        {
            ["code"] = FieldText(body, "code"), ["name"] = FieldText(body, "subjectName"), ["level"] = (parent is null ? 0 : FieldInt(parent, "level") ?? 0) + 1,
            ["parentId"] = parent is null ? null : FieldLong(parent, "id"), ["balanceDirection"] = FieldText(body, "balanceDirection"), ["isSystem"] = 0, ["mappingCount"] = 0
        }));
    }

    /// <summary>Maps the finance subjects to a standard subject and counts its mappings again.</summary>
    public static IResult MapStandardSubjects(Store store, JsonObject body)
    {
        long standardId = FieldLong(body, "standardSubjectId") ?? 0;
        foreach (var id in body["subjectIds"]?.AsArray() ?? [])
            store.Update("financeSubjects", id!.GetValue<long>(), new JsonObject { ["standardSubjectId"] = standardId });
        long count = store.All("financeSubjects").Count(row => FieldLong(row, "standardSubjectId") == standardId);
        return Gateway(store.Update("financeStandardSubjects", standardId, new JsonObject { ["mappingCount"] = count }));
    }

    /// <summary>Invoice lines from raw text: each line "product quantity unitPrice"; other lines are left out.</summary>
    public static JsonObject InvoicePreview(string? rawText, string? companyName)
    {
        var items = new JsonArray();
        decimal total = 0;
        foreach (var line in (rawText ?? "").Split('\n'))
        {
            var parts = line.Split([' ', '\t', ','], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3 || !decimal.TryParse(parts[^2], NumberStyles.Number, CultureInfo.InvariantCulture, out var quantity)
                || !decimal.TryParse(parts[^1], NumberStyles.Number, CultureInfo.InvariantCulture, out var price))
                continue;
            total += quantity * price;
            items.Add(new JsonObject { ["productName"] = string.Join(" ", parts[..^2]), ["quantity"] = quantity, ["unitPrice"] = price, ["amount"] = quantity * price });
        }
        return new JsonObject { ["companyName"] = companyName ?? "", ["totalAmount"] = total, ["items"] = items };
    }

    /// <summary>A page of payment applications with the amount and counts of the whole filtered list by status.</summary>
    public static IResult PaymentApplications(Store store, JsonObject body)
    {
        var rows = store.All("paymentApplications").Where(row => FieldHas(row, FieldText(body, "keyword"), "orderName", "customerName", "remark")
            && FieldIs(row, body, "status") && FieldIs(row, body, "accountId") && FieldIs(row, body, "payDate") && InDates(row, body, "createdAt")).ToList();
        var page = PageOf(rows, body);
        decimal Amount(string? status) => rows.Where(row => status is null || FieldText(row, "status") == status).Sum(row => FieldMoney(row, "amount"));
        long Count(string status) => rows.Count(row => FieldText(row, "status") == status);
        return Gateway(new JsonObject
        {
            ["data"] = page["data"]!.DeepClone(), ["total"] = rows.Count, ["totalAmount"] = Amount(null), ["pendingAmount"] = Amount("pending"),
            ["pendingCount"] = Count("pending"), ["approvedCount"] = Count("approved"), ["rejectedCount"] = Count("rejected"), ["cancelledCount"] = Count("cancelled")
        });
    }

    /// <summary>
    /// The stored orders as the options of a payment application: what their applications have paid,
    /// what the open ones (pending or approved) hold back, and the terms they use.
    /// </summary>
    public static IEnumerable<JsonObject> PaymentOrders(Store store) => store.All("orders").Select(order =>
    {
        var applications = store.All("paymentApplications").Where(row => FieldLong(row, "orderId") == FieldLong(order, "id") && FieldText(row, "status") is not ("rejected" or "cancelled")).ToList();
        var paid = applications.Where(row => FieldText(row, "status") == "paid").ToList();
        return new JsonObject
        {
            ["id"] = FieldLong(order, "id"), ["name"] = FieldText(order, "name"), ["customerId"] = FieldLong(order, "customerId"), ["customerName"] = FieldText(order, "customerName"),
            ["totalAmount"] = FieldMoney(order, "totalAmount"), ["paidAmount"] = paid.Sum(row => FieldMoney(row, "amount")), ["paymentTerms"] = FieldInt(order, "paymentTerms") ?? 1,
            ["paidPeriods"] = paid.Select(row => FieldInt(row, "paymentTerm")).Distinct().Count(), ["usedTerms"] = new JsonArray(applications.Select(row => (JsonNode?)(FieldInt(row, "paymentTerm") ?? 1)).ToArray()),
            ["reservedAmount"] = applications.Except(paid).Sum(row => FieldMoney(row, "amount"))
        };
    });

    /// <summary>A new payment application, pending, for a stored order and a known account.</summary>
    public static IResult CreatePaymentApplication(Store store, JsonObject body)
    {
        var order = store.Find("orders", FieldLong(body, "orderId") ?? 0);
        var account = store.Find("financeAccounts", FieldLong(body, "accountId") ?? 0);
        if (order is null || account is null) return GatewayRefusal(order is null ? $"order {FieldLong(body, "orderId")} not found" : $"account {FieldLong(body, "accountId")} not found");
        return Gateway(store.Add("paymentApplications", new JsonObject
        {
            ["orderId"] = FieldLong(order, "id"), ["orderName"] = FieldText(order, "name"), ["customerId"] = FieldLong(order, "customerId"), ["customerName"] = FieldText(order, "customerName"),
            ["orderAmount"] = FieldMoney(order, "totalAmount"), ["amount"] = FieldMoney(body, "amount"), ["paymentTerm"] = FieldInt(body, "paymentTerm") ?? 1,
            ["accountId"] = FieldLong(account, "id"), ["accountName"] = FieldText(account, "name"), ["status"] = "pending", ["payDate"] = FieldText(body, "payDate") ?? "",
            ["remark"] = FieldText(body, "remark") ?? "", ["applicantId"] = 0, ["applicantName"] = "", ["createdAt"] = NowText(), ["approvedAt"] = "", ["paidAt"] = "",
            ["canApprove"] = true, ["canEdit"] = true, ["canDelete"] = true, ["canPay"] = false, ["canCancel"] = true
        }));
    }

    /// <summary>Moves a payment application to a status and records the action in its history.</summary>
    public static IResult PaymentAction(Store store, long id, string status, string action, string? remarks, params (string Key, JsonNode? Value)[] fields)
    {
        var row = store.Update("paymentApplications", id, WithFields(new JsonObject { ["status"] = status, ["canApprove"] = false, ["canPay"] = status == "approved" }, fields));
        if (row is null) return GatewayError(404, $"paymentApplications {id} not found");
        store.Add("paymentHistory", new JsonObject { ["applicationId"] = id, ["action"] = action, ["amount"] = FieldMoney(row, "amount"), ["remarks"] = remarks ?? "", ["operatorName"] = "", ["operatorRole"] = "", ["createdAt"] = NowText() });
        return Gateway(row);
    }

    /// <summary>Approves the pending applications among the ids; the others are skipped.</summary>
    public static IResult BatchApprove(Store store, JsonObject body)
    {
        var skipped = new JsonArray();
        int approved = 0;
        foreach (long id in body["ids"]?.AsArray().Select(node => node!.GetValue<long>()) ?? [])
        {
            if (FieldText(store.Find("paymentApplications", id) ?? new JsonObject(), "status") != "pending") { skipped.Add(id); continue; }
            PaymentAction(store, id, "approved", "approve", FieldText(body, "remarks"), ("approvedAt", NowText()));
            approved++;
        }
        return Gateway(new JsonObject { ["approvedCount"] = approved, ["skippedIds"] = skipped });
    }

    public static IResult PaymentDetail(Store store, long id) => store.Find("paymentApplications", id) is { } row
        ? Gateway(new JsonObject
        {
            ["application"] = row,
            ["history"] = Array(store.All("paymentHistory").Where(item => FieldLong(item, "applicationId") == id)),
            ["attachments"] = Array(store.All("paymentAttachments").Where(item => FieldLong(item, "applicationId") == id).Select(item => { item.Remove("content"); return item; }))
        })
        : GatewayError(404, $"paymentApplications {id} not found");

    public static async Task<IResult> UploadPaymentAttachment(Store store, HttpRequest request)
    {
        var form = await request.ReadFormAsync();
        long id = long.TryParse(form["id"], out var value) ? value : 0;
        if (store.Find("paymentApplications", id) is null || form.Files.GetFile("file") is not { } file) return GatewayError(404, $"paymentApplications {id} not found");
        using var content = new MemoryStream();
        await file.CopyToAsync(content);
        return Gateway(store.Add("paymentAttachments", new JsonObject
        {
            ["applicationId"] = id, ["fileName"] = file.FileName, ["fileSize"] = file.Length, ["uploader"] = "", ["uploadedAt"] = NowText(), ["url"] = "", ["isLocal"] = false,
            ["content"] = Convert.ToBase64String(content.ToArray())
        }));
    }

    public static IResult PaymentAttachment(Store store, JsonObject query) =>
        store.Find("paymentAttachments", FieldLong(query, "attachmentId") ?? 0) is { } row && FieldLong(row, "applicationId") == FieldLong(query, "id")
            ? Results.File(Convert.FromBase64String(FieldText(row, "content") ?? ""), "application/octet-stream", FieldText(row, "fileName"))
            : GatewayError(404, $"paymentAttachments {FieldLong(query, "attachmentId")} not found");
}
