/*
 * Answers the ticket and case-writing pages: named SQL-channel operations and REST handlers that
 * read and write the Store's ticket, sub-ticket and case rows. A ticket's status group is never
 * stored; TicketView works it out on every read from its sub-tickets, checked against the codes in
 * settings.ticketStatuses, so the list, pool counts and detail agree. Each sub-ticket step or
 * split writes its changes and then appends an entry to the parent ticket's audit log. A case
 * upload takes two calls: the ticket call stores a pending row under a new key, and the later file
 * post must carry that key, which removes the row.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// The ticket pages' reads over the logistics-info rows ("tickets", "subTickets", "ticketTypes",
/// "ticketAttachments"): the SQL channel's ticket.* operations, the pools and the handling summary,
/// the sub-ticket workflow steps, and the case-writing operations and uploads. Statuses are kept as
/// the client writes them; settings.ticketStatuses names the group codes the client filters by and
/// the sub-ticket statuses that count as done.
/// </summary>
public static partial class Api
{
    /// <summary>Adds the SQL operations of the ticket and case-writing pages to the channel.</summary>
    public static void AddTicketOperations(Store store)
    {
        Operations["ticket.list"] = (s, args) => SqlOk(TicketList(s, args));
        // The detail carries its sub-tickets and audit log, which live in rows of their own.
        Operations["ticket.detail"] = (s, args) => s.Find("tickets", Long(args, "id")) is { } ticket ? SqlOk(TicketView(s, ticket, true)) : SqlError(404, $"tickets {Long(args, "id")} not found");
        Operations["ticket.parentPointer"] = (s, args) => SqlOk(new JsonObject { ["parentId"] = s.Find("subTickets", Long(args, "id")) is { } sub ? LogiRow.Num(sub, "ticketId") : null });
        Operations["ticket.types"] = (s, _) => SqlOk(new JsonObject { ["list"] = Array(s.All("ticketTypes").Select(TypeRow)) });
        Operations["ticket.customers"] = (s, args) => SqlOk(new JsonObject { ["customers"] = Array(LogiMatching(s.All("customers"), LogiRow.Text(args, "keyword"), "name").Select(c => new JsonObject { ["id"] = LogiRow.Num(c, "id"), ["name"] = LogiRow.Text(c, "name") })) });
        Operations["international.categories"] = (s, _) => SqlOk(new JsonObject { ["list"] = Array(s.All("caseCategories").Select(c => CaseCategory(s, c))) });
        Operations["international.list"] = (s, args) => SqlOk(new JsonObject { ["list"] = Array(s.All("caseExamples").Where(e => Long(args, "categoryId") <= 0 || LogiRow.Num(e, "categoryId") == Long(args, "categoryId"))) });
        Operations["international.taskList"] = (s, args) => SqlOk(CaseTasks(s, args));
        Operations["international.taskDetail"] = (s, args) => CaseTaskResult(s, Long(args, "id"));
        Operations["gh.create"] = (s, args) => SqlOk(s.Add("caseCategories", CaseCategoryInput(args)));
        Operations["gI.update"] = (s, args) => s.Update("caseCategories", Long(args, "id"), CaseCategoryInput(args)) is { } row ? SqlOk(row) : SqlError(404, "caseCategories not found");
        Operations["gh.delete"] = (s, args) => RemoveCategory(s, Long(args, "id"));
        Operations["gF.delete"] = (s, args) => s.Remove("caseExamples", Long(args, "id")) ? SqlOk(null) : SqlError(404, "caseExamples not found");
        Operations["gh.task.create"] = (s, args) => SaveCaseTask(s, null, args);
        Operations["gI.task.update"] = (s, args) => SaveCaseTask(s, Long(args, "id"), args);
        Operations["gI.task.search"] = (s, args) => CaseTaskStep(s, Long(args, "id"), "search", null);
        Operations["gI.task.generate"] = (s, args) => CaseTaskStep(s, Long(args, "id"), "generate", null);
        Operations["gI.task.finalize"] = (s, args) => CaseTaskStep(s, Long(args, "id"), "finalize", args["body"] as JsonObject);
    }

    // ---- tickets ----

    static JsonObject Statuses(Store store) => store.Settings["ticketStatuses"] as JsonObject ?? new JsonObject();

    static string StatusCode(Store store, string group) => LogiRow.Text(Statuses(store), group);

    static bool IsDone(Store store, JsonObject sub) =>
        (Statuses(store)["done"] as JsonArray ?? new JsonArray()).Any(done => done?.ToString() == LogiRow.Text(sub, "status"));

    static List<JsonObject> SubsOf(Store store, long ticketId) =>
        store.All("subTickets").Where(sub => LogiRow.Num(sub, "ticketId") == ticketId).ToList();

    /// <summary>The staff who handle tickets: the users (seed/users.json).</summary>
    static IEnumerable<JsonObject> Staff(Store store) => store.All("users");

    static string UserName(Store store, long id) => Staff(store).FirstOrDefault(user => LogiRow.Num(user, "id") == id) is { } user ? LogiRow.Text(user, "name") : "";

    static string Iso(string text) => DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) : null!;

    /// <summary>The group a ticket is in: resolved when all its sub-tickets are done, processing once one is taken, else pending.</summary>
    static string TicketStatus(Store store, JsonObject ticket, List<JsonObject> subs) =>
        subs.Count > 0 && subs.All(sub => IsDone(store, sub)) ? StatusCode(store, "resolved")
        : subs.Any(sub => IsDone(store, sub) || LogiRow.Num(sub, "acceptStatus") == 1) ? StatusCode(store, "processing")
        : StatusCode(store, "pending");

    /// <summary>A ticket as the list (TicketListItem) or the detail (TicketDetail) reads it.</summary>
    static JsonObject TicketView(Store store, JsonObject ticket, bool detail)
    {
        var id = LogiRow.Num(ticket, "id");
        var subs = SubsOf(store, id);
        var customer = store.Find("customers", LogiRow.Num(ticket, "customerId"));
        var types = subs.Select(sub => store.Find("ticketTypes", LogiRow.Num(sub, "ticketTypeId"))).ToList();
        var handlers = string.Join("、", subs.Select(sub => UserName(store, LogiRow.Num(sub, "assigneeId"))).Where(name => name.Length > 0).Distinct());
        var view = new JsonObject
        {
            ["id"] = id,
            ["customerId"] = LogiRow.Num(ticket, "customerId"),
            ["customerName"] = customer is null ? "" : LogiRow.Text(customer, "name"),
            ["orderName"] = store.Find("orders", LogiRow.Num(ticket, "orderId")) is { } order ? LogiRow.Text(order, "name") : "",
            ["subjectId"] = LogiRow.Num(ticket, "subjectId"),
            ["subjectName"] = store.Find("financeSubjects", LogiRow.Num(ticket, "subjectId")) is { } subject ? LogiRow.Text(subject, "name") : "",
            ["salesName"] = customer is null ? "" : LogiRow.Text(customer, "managerName"),
            ["remark"] = LogiRow.Text(ticket, "remark"),
            ["status"] = TicketStatus(store, ticket, subs),
            ["totalCost"] = types.Sum(type => type is null ? 0 : LogiRow.Amount(type, "costPrice")),
            ["createdAt"] = LogiRow.Text(ticket, "createdAt"),
            ["updatedAt"] = LogiRow.Text(ticket, "updatedAt"),
            ["subTicketCount"] = subs.Count,
            ["handlerNames"] = handlers,
            ["title"] = subs.Count > 0 ? LogiRow.Text(subs[0], "name") : "",
            ["ticketNo"] = $"T{id:D6}",
            ["typeName"] = (store.Find("ticketTypes", LogiRow.Num(ticket, "ticketTypeId")) ?? types.FirstOrDefault()) is { } type ? LogiRow.Text(type, "name") : "",
            ["assigneeName"] = handlers,
            ["requiredStartTime"] = subs.Count > 0 ? LogiRow.Text(subs[0], "deadline") : "",
            ["creatorName"] = UserName(store, LogiRow.Num(ticket, "creatorId"))
        };
        if (!detail)
            return view;
        view["contactName"] = customer is null ? "" : LogiRow.Text(customer, "contactName");
        view["contact"] = customer is null ? "" : LogiRow.Text(customer, "contact");
        view["taxLevel"] = customer is null ? "" : LogiRow.Text(customer, "taxLevel");
        view["serviceAccountantName"] = customer is null ? "" : LogiRow.Text(customer, "managerName");
        view["subTickets"] = Array(subs.Select(sub => SubView(store, sub, LogiRow.Text(view, "subjectName"))));
        view["auditLogs"] = ticket["auditLogs"]?.DeepClone() ?? new JsonArray();
        foreach (var flag in new[] { "canEditClassification", "canReview", "canDelete", "canEdit" })
            view[flag] = true;
        return view;
    }

    /// <summary>A sub-ticket as TicketSubItem reads it; what may be done next follows from its state.</summary>
    static JsonObject SubView(Store store, JsonObject sub, string subjectName)
    {
        var type = store.Find("ticketTypes", LogiRow.Num(sub, "ticketTypeId"));
        var status = LogiRow.Text(sub, "status");
        var done = IsDone(store, sub);
        var accepted = LogiRow.Num(sub, "acceptStatus") == 1;
        var confirmed = LogiRow.Text(sub, "confirmTime").Length > 0;
        var view = sub.DeepClone().AsObject();
        view["subjectName"] = subjectName;
        view["typeName"] = type is null ? "" : LogiRow.Text(type, "name");
        view["assigneeName"] = UserName(store, LogiRow.Num(sub, "assigneeId"));
        view["costPrice"] = type is null ? 0 : LogiRow.Amount(type, "costPrice");
        view["progressDescription"] = LogiRow.Text(sub, "progressDescription");
        view["rejectReason"] = LogiRow.Text(sub, "reason");
        view["rejectionReason"] = LogiRow.Text(sub, "rejectionReason");
        view["trackingNumber"] = LogiRow.Text(sub, "trackingNumber");
        view["trackingPhoto"] = LogiRow.Text(sub, "trackingPhoto");
        view["acceptStatus"] = accepted ? 1 : 0;
        foreach (var key in new[] { "deadline", "createdAt", "acceptTime", "startTime", "reviewTime", "finishTime", "actualCompletionTime", "confirmTime", "closeTime", "plannedCompletionTime" })
            view[key] = LogiRow.Text(sub, key) is { Length: > 0 } time ? Iso(time) : null;
        view["canAccept"] = !accepted && !done;
        view["canComplete"] = accepted && !done;
        view["canSplit"] = !done;
        view["canDelete"] = true;
        view["canClose"] = status != StatusCode(store, "closed");
        foreach (var flag in new[] { "canHandle", "canUploadAttachment" })
            view[flag] = true;
        // A start awaits review until it is approved or rejected.
        view["canReview"] = LogiRow.Text(sub, "reviewTime").Length == 0;
        view["canConfirmCompletion"] = done && !confirmed && status != StatusCode(store, "closed");
        view["canRejectCompletion"] = done && !confirmed && status != StatusCode(store, "closed");
        return view;
    }

    static JsonObject TicketList(Store store, JsonObject args)
    {
        string Arg(string key) => LogiRow.Text(args, key);
        var rows = store.All("tickets").Select(ticket => (Row: ticket, View: TicketView(store, ticket, false))).Where(x =>
            (Arg("customerName") == "" || LogiRow.Text(x.View, "customerName").Contains(Arg("customerName"), StringComparison.OrdinalIgnoreCase) || LogiRow.Text(x.View, "title").Contains(Arg("customerName"), StringComparison.OrdinalIgnoreCase)) &&
            (Long(args, "handlerId") <= 0 || SubsOf(store, LogiRow.Num(x.Row, "id")).Any(sub => LogiRow.Num(sub, "assigneeId") == Long(args, "handlerId"))) &&
            (Long(args, "creatorId") <= 0 || LogiRow.Num(x.Row, "creatorId") == Long(args, "creatorId")) &&
            (Long(args, "ticketTypeId") <= 0 || SubsOf(store, LogiRow.Num(x.Row, "id")).Any(sub => LogiRow.Num(sub, "ticketTypeId") == Long(args, "ticketTypeId"))) &&
            (!DateTime.TryParse(Arg("startDate"), out var start) || DateTime.TryParse(LogiRow.Text(x.View, "createdAt"), out var created) && created >= start) &&
            (!DateTime.TryParse(Arg("endDate"), out var end) || DateTime.TryParse(LogiRow.Text(x.View, "createdAt"), out var until) && until < end.AddDays(1)))
            .Select(x => x.View).ToList();
        long Count(string group) => rows.Count(row => LogiRow.Text(row, "status") == StatusCode(store, group));
        var counts = (Pending: Count("pending"), Processing: Count("processing"), Resolved: Count("resolved"));
        rows = rows.Where(row => (Arg("status") == "" || LogiRow.Text(row, "status") == Arg("status")) && (Arg("statusGroup") == "" || LogiRow.Text(row, "status") == Arg("statusGroup"))).ToList();
        rows = Arg("sort") == (LogiRow.Text(Statuses(store), "oldestFirst") is { Length: > 0 } oldest ? oldest : "SortOldestKey")
            ? rows.OrderBy(row => LogiRow.Text(row, "createdAt")).ThenBy(row => LogiRow.Num(row, "id")).ToList()
            : rows.OrderByDescending(row => LogiRow.Text(row, "createdAt")).ThenByDescending(row => LogiRow.Num(row, "id")).ToList();
        var page = Math.Max(1, (int)Long(args, "page"));
        var size = Math.Max(1, (int)Long(args, "pageSize"));
        return new JsonObject
        {
            ["list"] = Array(rows.Skip((page - 1) * size).Take(size)),
            ["totalCount"] = rows.Count,
            ["pendingCount"] = counts.Pending,
            ["processingCount"] = counts.Processing,
            ["completedCount"] = counts.Resolved
        };
    }

    /// <summary>A ticket type as the SQL channel lists it; a type is active unless its status says otherwise.</summary>
    static JsonObject TypeRow(JsonObject type)
    {
        var row = type.DeepClone().AsObject();
        row["status"] = type["status"] is null ? 1 : LogiRow.Num(type, "status");
        return row;
    }

    /// <summary>A service pool task's status in the client's values (the setting's "board"): done, taken (processing) or not yet taken (pending).</summary>
    static string BoardStatus(Store store, JsonObject sub) =>
        LogiRow.Text(Statuses(store)["board"] as JsonObject ?? new JsonObject(), IsDone(store, sub) ? "done" : LogiRow.Num(sub, "acceptStatus") == 1 ? "processing" : "pending");

    /// <summary>The public pool lists tickets, the service pool lists sub-tickets as tasks; both with their counts.</summary>
    public static IResult TicketBoard(Store store, string? mode)
    {
        var tickets = store.All("tickets").Select(ticket => TicketView(store, ticket, false)).ToList();
        var tasks = store.All("subTickets").Select(sub => (Sub: sub, Ticket: store.Find("tickets", LogiRow.Num(sub, "ticketId")))).Where(x => x.Ticket is not null).Select(x =>
        {
            var type = store.Find("ticketTypes", LogiRow.Num(x.Sub, "ticketTypeId"));
            var view = TicketView(store, x.Ticket!, false);
            return new JsonObject
            {
                ["id"] = LogiRow.Num(x.Sub, "id"),
                ["ticketId"] = LogiRow.Num(x.Sub, "ticketId"),
                ["customerName"] = LogiRow.Text(view, "customerName"),
                ["subjectName"] = LogiRow.Text(view, "subjectName"),
                ["cost"] = type is null ? 0 : LogiRow.Amount(type, "costPrice"),
                ["status"] = BoardStatus(store, x.Sub),
                ["acceptStatus"] = LogiRow.Num(x.Sub, "acceptStatus"),
                ["plannedCompletionTime"] = LogiRow.Text(x.Sub, "deadline") is { Length: > 0 } deadline ? Iso(deadline) : null,
                ["done"] = IsDone(store, x.Sub)
            };
        }).ToList();
        var ticketBoard = mode == LogiRow.Text(Statuses(store), "ticketBoard");
        long Tickets(string group) => tickets.Count(row => LogiRow.Text(row, "status") == StatusCode(store, group));
        var open = tasks.Where(task => !task["done"]!.GetValue<bool>()).ToList();
        var board = new JsonObject
        {
            ["pending"] = ticketBoard ? Tickets("pending") : open.Count(task => LogiRow.Num(task, "acceptStatus") == 0),
            ["processing"] = ticketBoard ? Tickets("processing") : open.Count(task => LogiRow.Num(task, "acceptStatus") == 1),
            ["completed"] = ticketBoard ? Tickets("resolved") : tasks.Count - open.Count,
            ["overdue"] = open.Count(task => DateTime.TryParse(LogiRow.Text(task, "plannedCompletionTime"), out var due) && due < DateTime.Now),
            ["totalCost"] = tickets.Sum(row => LogiRow.Amount(row, "totalCost"))
        };
        foreach (var task in tasks) task.Remove("done");
        board["tickets"] = ticketBoard ? Array(tickets) : new JsonArray();
        board["tasks"] = ticketBoard ? new JsonArray() : Array(tasks);
        return Ok(board);
    }

    /// <summary>This month's sub-tickets per handler: how many are done and how many are still open.</summary>
    public static IResult TicketHandling(Store store)
    {
        var month = DateTime.Now.ToString("yyyy-MM", CultureInfo.InvariantCulture);
        var items = store.All("subTickets").Where(sub => LogiRow.Num(sub, "assigneeId") > 0).GroupBy(sub => LogiRow.Num(sub, "assigneeId")).Select(group => new JsonObject
        {
            ["handlerId"] = group.Key,
            ["handlerName"] = UserName(store, group.Key),
            ["completed"] = group.Count(sub => IsDone(store, sub)),
            ["processing"] = group.Count(sub => !IsDone(store, sub))
        });
        return Ok(new JsonObject { ["month"] = month, ["items"] = Array(items) });
    }

    /// <summary>
    /// One step of a sub-ticket's workflow: the body's fields are kept as sent (a field sent as null
    /// keeps its stored value), the step sets what it means (taken or given back, reviewed, its
    /// status written), and the parent ticket logs it.
    /// </summary>
    public static IResult SubTicketStep(Store store, long id, string step, JsonObject body)
    {
        if (store.Find("subTickets", id) is not { } sub)
            return NotFound("subTickets", id);
        var now = LogiRow.Now();
        var changes = new JsonObject(body.Where(field => field.Value is not null && field.Key != "id").Select(field => KeyValuePair.Create(field.Key, (JsonNode?)field.Value!.DeepClone())));
        switch (step)
        {
            case "receive" when IsDone(store, sub):
                // Receiving a done sub-ticket is its completed card's confirm.
                changes["confirmTime"] = now;
                break;
            case "receive":
                changes["acceptStatus"] = 1;
                changes["acceptTime"] = now;
                changes["startTime"] = now;
                break;
            case "withdraw":
                changes["acceptStatus"] = 0;
                changes["assigneeId"] = null;
                // Withdrawing a done sub-ticket (its completed card's return) opens it again, at a new sub-ticket's status.
                if (IsDone(store, sub))
                    changes["status"] = "pending";
                break;
            case "status":
                if (IsDone(store, new JsonObject { ["status"] = LogiRow.Text(body, "status") }))
                {
                    changes["actualCompletionTime"] = now;
                    changes["finishTime"] = now;
                }
                if (LogiRow.Text(body, "status") == StatusCode(store, "closed"))
                    changes["closeTime"] = now;
                break;
            case "approve-start":
                changes["reviewTime"] = now;
                changes["approverId"] = LogiRow.Num(sub, "assigneeId");
                break;
            case "reject-start":
                changes["reviewTime"] = now;
                changes["rejectionReason"] = LogiRow.Text(body, "reason");
                break;
        }
        var saved = store.Update("subTickets", id, changes)!;
        LogStep(store, LogiRow.Num(sub, "ticketId"), step, LogiRow.Text(body, "comment") is { Length: > 0 } comment ? comment : LogiRow.Text(body, "reason") is { Length: > 0 } reason ? reason : LogiRow.Text(body, "status"), LogiRow.Num(body, "assigneeId"));
        return Ok(saved);
    }

    static void LogStep(Store store, long ticketId, string action, string comment, long userId)
    {
        if (store.Find("tickets", ticketId) is not { } ticket)
            return;
        var log = ticket["auditLogs"] as JsonArray ?? new JsonArray();
        log.Add(new JsonObject { ["action"] = action, ["comment"] = comment, ["operatorName"] = UserName(store, userId), ["createdAt"] = LogiRow.Now() });
        store.Update("tickets", ticketId, new JsonObject { ["auditLogs"] = log.DeepClone(), ["updatedAt"] = LogiRow.Now() });
    }

    /// <summary>Splits a sub-ticket into the named parts: it keeps the first name, each further name is a copy of it.</summary>
    public static IResult SplitSubTicket(Store store, long id, JsonObject body)
    {
        if (store.Find("subTickets", id) is not { } sub)
            return NotFound("subTickets", id);
        var names = (body["items"] as JsonArray ?? new JsonArray()).Select(item => item?.ToString() ?? "").Where(name => name.Length > 0).ToList();
        if (names.Count < 2)
            return LogiFailure(400, "a split needs at least two parts");
        store.Update("subTickets", id, new JsonObject { ["name"] = names[0] });
        foreach (var name in names.Skip(1))
        {
            var part = sub.DeepClone().AsObject();
            part.Remove("id");
            part["name"] = name;
            store.Add("subTickets", part);
        }
        LogStep(store, LogiRow.Num(sub, "ticketId"), "split", string.Join("、", names), LogiRow.Num(sub, "assigneeId"));
        return Ok(null);
    }

    public static IResult RemoveSubTicket(Store store, long id)
    {
        if (store.Find("subTickets", id) is not { } sub)
            return NotFound("subTickets", id);
        store.Remove("subTickets", id);
        LogStep(store, LogiRow.Num(sub, "ticketId"), "delete", LogiRow.Text(sub, "name"), 0);
        return Ok(null);
    }

    // ---- case writing ----

    static JsonObject CaseCategory(Store store, JsonObject category)
    {
        var row = category.DeepClone().AsObject();
        row["exampleCount"] = store.All("caseExamples").Count(example => LogiRow.Num(example, "categoryId") == LogiRow.Num(category, "id"));
        return row;
    }

    static JsonObject CaseCategoryInput(JsonObject args) => new()
    {
        ["name"] = LogiRow.Text(args, "name"),
        ["description"] = LogiRow.Text(args, "description"),
        ["sort"] = LogiRow.Num(args, "sort"),
        ["status"] = LogiRow.Num(args, "status")
    };

    static IResult RemoveCategory(Store store, long id)
    {
        if (!store.Remove("caseCategories", id))
            return SqlError(404, "caseCategories not found");
        foreach (var example in store.All("caseExamples").Where(example => LogiRow.Num(example, "categoryId") == id))
            store.Remove("caseExamples", LogiRow.Num(example, "id"));
        return SqlOk(null);
    }

    static readonly string[] CaseTaskTexts = { "title", "companyName", "companyAddress", "trademarkName", "trademarkRegistrationNo", "directionAnalysis", "generatedContent", "reportContent", "selectedNetworkResults" };

    /// <summary>A case task with every field CaseTask reads, its category name looked up.</summary>
    static JsonObject CaseTaskView(Store store, JsonObject task)
    {
        var view = task.DeepClone().AsObject();
        foreach (var key in CaseTaskTexts.Concat(new[] { "officialDocumentName", "officialDocumentUrl", "officialDocumentText", "status", "updatedAt" }))
            view[key] = LogiRow.Text(task, key);
        view["evidenceGroups"] = task["evidenceGroups"]?.ToJsonString() ?? "{}";
        view["networkResults"] = task["networkResults"]?.ToJsonString() ?? "[]";
        if (view["selectedNetworkResults"]!.ToString() == "") view["selectedNetworkResults"] = "[]";
        view["categoryName"] = store.Find("caseCategories", LogiRow.Num(task, "categoryId")) is { } category ? LogiRow.Text(category, "name") : "";
        view["learnedCount"] = LogiRow.Num(task, "learnedCount");
        return view;
    }

    static IResult CaseTaskResult(Store store, long id) =>
        store.Find("caseTasks", id) is { } task ? SqlOk(CaseTaskView(store, task)) : SqlError(404, $"caseTasks {id} not found");

    static JsonObject CaseTasks(Store store, JsonObject args)
    {
        var keyword = LogiRow.Text(args, "keyword");
        var rows = LogiMatching(store.All("caseTasks"), keyword, "title", "companyName", "trademarkName")
            .Where(task => Long(args, "categoryId") <= 0 || LogiRow.Num(task, "categoryId") == Long(args, "categoryId"))
            .OrderByDescending(task => LogiRow.Text(task, "updatedAt")).ThenByDescending(task => LogiRow.Num(task, "id")).ToList();
        var page = Math.Max(1, (int)Long(args, "page"));
        return new JsonObject { ["list"] = Array(rows.Skip((page - 1) * 20).Take(20).Select(task => CaseTaskView(store, task))), ["total"] = rows.Count, ["page"] = page, ["limit"] = 20 };
    }

    static IResult SaveCaseTask(Store store, long? id, JsonObject args)
    {
        var changes = new JsonObject { ["categoryId"] = args["categoryId"]?.DeepClone(), ["updatedAt"] = LogiRow.Now() };
        foreach (var key in CaseTaskTexts)
            changes[key] = LogiRow.Text(args, key);
        if (id is null)
        {
            changes["status"] = "draft";
            return SqlOk(CaseTaskView(store, store.Add("caseTasks", changes)));
        }
        return store.Update("caseTasks", id.Value, changes) is { } task ? SqlOk(CaseTaskView(store, task)) : SqlError(404, $"caseTasks {id} not found");
    }

    /// <summary>
    /// The search step lists the stored reference links that match the task's company or trademark;
    /// generating writes the main draft and the report from the task's fields and chosen links;
    /// finalizing records the notes and marks the task done.
    /// </summary>
    static IResult CaseTaskStep(Store store, long id, string step, JsonObject? body)
    {
        if (store.Find("caseTasks", id) is not { } task)
            return SqlError(404, $"caseTasks {id} not found");
        var changes = new JsonObject { ["updatedAt"] = LogiRow.Now(), ["status"] = step };
        if (step == "search")
            changes["networkResults"] = Array(store.All("caseReferences").Where(reference =>
                new[] { LogiRow.Text(task, "companyName"), LogiRow.Text(task, "trademarkName") }.Any(term => term.Length > 0 && LogiRow.Text(reference, "title").Contains(term, StringComparison.OrdinalIgnoreCase)))
                .Select(reference => { reference["id"] = LogiRow.Text(reference, "id"); return reference; }));
        if (step == "generate")
        {
            var facts = string.Join("\n", new[] { "title", "companyName", "companyAddress", "trademarkName", "trademarkRegistrationNo", "directionAnalysis" }.Select(key => $"- {key}: {LogiRow.Text(task, key)}"));
            changes["generatedContent"] = $"# {LogiRow.Text(task, "title")}\n\n{facts}\n\n{LogiRow.Text(task, "selectedNetworkResults")}";
            changes["reportContent"] = $"# {LogiRow.Text(task, "companyName")}\n\n{LogiRow.Text(task, "directionAnalysis")}";
        }
        if (step == "finalize")
            changes["finalNotes"] = LogiRow.Text(body ?? new JsonObject(), "notes");
        return SqlOk(CaseTaskView(store, store.Update("caseTasks", id, changes)!));
    }

    /// <summary>
    /// The first step of a case upload: the client asks for an upload ticket and then posts the file
    /// with it to the host the ticket names (this server). A material ticket records the file in the
    /// task's group right away and answers the task with it.
    /// </summary>
    public static IResult CaseUploadTicket(Store store, HttpRequest request, JsonObject body, bool material)
    {
        var key = Guid.NewGuid().ToString("N");
        var pending = body.DeepClone().AsObject();
        pending["key"] = key;
        pending["material"] = material;
        store.Add("caseUploads", pending);
        var ticket = new JsonObject { ["key"] = key, ["policy"] = "stand-in", ["signature"] = "stand-in", ["access"] = "stand-in", ["host"] = $"{request.Scheme}://{request.Host}/stand-in/case-uploads", ["fallback"] = false, ["fallbackEndpoint"] = "" };
        if (!material)
            return Results.Json(new JsonObject { ["code"] = 0, ["message"] = "ok", ["data"] = ticket });
        if (store.Find("caseTasks", LogiRow.Num(body, "id")) is not { } task)
            return NotFound("caseTasks", LogiRow.Num(body, "id"));
        var groups = task["evidenceGroups"] as JsonObject ?? new JsonObject();
        var group = groups[LogiRow.Text(body, "group")] as JsonArray ?? new JsonArray();
        group.Add(new JsonObject { ["fileName"] = LogiRow.Text(body, "name"), ["key"] = key });
        groups[LogiRow.Text(body, "group")] = group.DeepClone();
        var saved = store.Update("caseTasks", LogiRow.Num(task, "id"), new JsonObject { ["evidenceGroups"] = groups.DeepClone(), ["updatedAt"] = LogiRow.Now() })!;
        // A material ticket is the task itself with the ticket's fields beside it.
        ticket["code"] = 0;
        ticket["success"] = true;
        ticket["data"] = CaseTaskView(store, saved);
        return Results.Json(ticket);
    }

    /// <summary>The second step: the file arrives with its ticket's key; an example upload becomes a case example.</summary>
    public static async Task<IResult> CaseUpload(Store store, HttpRequest request)
    {
        var form = await request.ReadFormAsync();
        // The key comes under the field name the client gives it.
        if (store.All("caseUploads").FirstOrDefault(row => form.Any(field => field.Value.ToString() == LogiRow.Text(row, "key"))) is not { } pending || form.Files.Count == 0)
            return LogiFailure(400, "unknown upload key or no file");
        store.Remove("caseUploads", LogiRow.Num(pending, "id"));
        using var buffer = new MemoryStream();
        await form.Files[0].CopyToAsync(buffer);
        if (pending["material"]!.GetValue<bool>())
            return Results.Ok();
        var category = store.Find("caseCategories", LogiRow.Num(pending, "categoryId"));
        store.Add("caseExamples", new JsonObject
        {
            ["categoryId"] = LogiRow.Num(pending, "categoryId"),
            ["categoryName"] = category is null ? "" : LogiRow.Text(category, "name"),
            ["title"] = LogiRow.Text(pending, "title") is { Length: > 0 } title ? title : form.Files[0].FileName,
            ["description"] = LogiRow.Text(pending, "description"),
            ["sourceFileName"] = form.Files[0].FileName,
            ["sourceFileUrl"] = "",
            ["content"] = Convert.ToBase64String(buffer.ToArray())
        });
        return Results.Ok();
    }
}
