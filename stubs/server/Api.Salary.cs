/*
 * Answers the salary routes from the in-memory Store: each handler reads rows through the
 * SalaryData readers, where a missing or mistyped field gives "", 0 or false. Handlers refuse
 * through NotFound or SalaryData.Refuse, which carries the HTTP status in "code". The rights come
 * from SalaryData.Can, which checks the signed-in user's role in the "salaryRights" setting.
 * Settlement moves follow the SettlementSteps table. The handlers that change several rows check
 * every row before writing any, and payroll gross and net are worked out by WithTotals each time
 * rows are read.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// The salary pages in the common envelope: settlement by month and kind ("salaryOrders",
/// "salarySales", "salaryEmployees"), wage configuration per role ("salaryRoles",
/// "salaryRoleConfigs"), payroll and pay statements ("payrollRows", "payrollStatements",
/// "salaryAccounts"). The signed-in user's rights are those its role has in the "salaryRights"
/// setting (by role id; a role not listed has none). Kinds, actions and
/// statuses are the client's own values (hidden-string getters, each its own name): orders wait in
/// store as "aIn" (or "aIp" once returned), are submitted "aIo" or adjusted "aIP", and end
/// "Approved" or "Closed"; payroll rows are pending "dI", confirmed "Yx", objected "aIO",
/// approved "YY" and paid "Wo"; statements are "Generated", released "aIQ", rejected "aIO" and
/// confirmed "YY".
/// </summary>
public static partial class Api
{
    /// <summary>Settlement actions: the statuses an order may have and the one it gets.</summary>
    static readonly Dictionary<string, (string[] From, string To)> SettlementSteps = new(StringComparer.Ordinal)
    {
        ["aGb"] = (["aIn", "aIp"], "aIo"),
        ["BdP"] = (["aIn", "aIp"], "aIP"),
        ["aeX"] = (["aIo"], "Approved"),
        ["aGC"] = (["aIo"], "aIp"),
        ["BdQ"] = (["aIP"], "aIn"),
        ["BdR"] = (["aIP"], "Closed"),
    };

    /// <summary>The pay fields an auditor edits; gross and net follow from them.</summary>
    static readonly string[] PayFields = ["attendanceDays", "baseSalary", "positionSubsidy", "transportSubsidy", "otherDeduction", "bonus",
        "settlementCommission", "reverseCommission", "currentCommission", "deferredCommission", "socialSecurity", "incomeTax", "note"];

    public static IResult Settlement(Store store, string month, string kind) => Ok(new JsonObject
    {
        ["userId"] = SalaryData.Id(SignedInUser(store)), ["canAudit"] = SalaryData.Can(store, "canAudit"),
        ["canManage"] = SalaryData.Can(store, "canManage"), ["canEditPeriod"] = SalaryData.Can(store, "canEditPeriod"),
        ["orders"] = Array(store.All("salaryOrders").Where(order => SalaryData.Text(order, "month") == month && SalaryData.Text(order, "kind") == kind))
    });

    /// <summary>Each employee's orders of the month: how many, their amount and what has been paid.</summary>
    public static IResult SalesBrief(Store store, string month) => !SalaryData.Can(store, "canAudit") ? SalaryData.Refuse(403, "no audit right") :
        Ok(new JsonArray(store.All("salarySales").Where(sale => SalaryData.Text(sale, "month") == month).GroupBy(sale => SalaryData.Text(sale, "employee"))
            .OrderBy(group => group.Key, StringComparer.Ordinal).Select(group => (JsonNode)new JsonObject
            {
                ["employee"] = group.Key, ["orders"] = group.Count(),
                ["orderAmount"] = group.Sum(sale => SalaryData.Money(sale, "orderAmount")), ["paidAmount"] = group.Sum(sale => SalaryData.Money(sale, "paidAmount"))
            }).ToArray()));

    /// <summary>The employees a bookkeeping order can be handed to.</summary>
    public static IResult SettlementManagers(Store store, long orderId) => store.Find("salaryOrders", orderId) is null ? NotFound("salaryOrders", orderId) :
        Ok(Array(store.All("salaryEmployees").Select(employee => new JsonObject { ["id"] = SalaryData.Id(employee), ["name"] = SalaryData.Text(employee, "name") })));

    /// <summary>Moves the listed orders of one kind on by the action, all or none.</summary>
    public static IResult SettlementAction(Store store, JsonObject body)
    {
        var action = SalaryData.Text(body, "action");
        var reason = SalaryData.Text(body, "reason").Trim();
        if (!SettlementSteps.TryGetValue(action, out var step))
            return SalaryData.Refuse(400, $"unknown action {action}");
        if (action == "aGC" && reason.Length == 0)
            return SalaryData.Refuse(400, "a reason is required");
        var lines = (body["rows"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        var orders = new List<JsonObject>();
        foreach (var line in lines)
        {
            var order = store.Find("salaryOrders", SalaryData.Id(line));
            if (order is null)
                return NotFound("salaryOrders", SalaryData.Id(line));
            if (SalaryData.Text(order, "kind") != SalaryData.Text(body, "kind"))
                return SalaryData.Refuse(400, $"order {SalaryData.Id(order)} is not of kind {SalaryData.Text(body, "kind")}");
            if (!step.From.Contains(SalaryData.Text(order, "status")))
                return SalaryData.Refuse(409, $"order {SalaryData.Id(order)} is {SalaryData.Text(order, "status")}");
            // Without the audit right only one's own orders can be submitted, by a manager.
            if (!SalaryData.Can(store, "canAudit") && (action != "aGb" || !SalaryData.Can(store, "canManage") || SalaryData.Id(order, "userId") != SalaryData.Id(SignedInUser(store))))
                return SalaryData.Refuse(403, "no right to " + action);
            if (line["amount"] is not null && SalaryData.Money(line, "amount") < 0 && SalaryData.Text(order, "kind") != "aXb")
                return SalaryData.Refuse(400, "the amount cannot be negative");
            orders.Add(order);
        }
        foreach (var (order, line) in orders.Zip(lines))
        {
            var changes = new JsonObject { ["status"] = step.To };
            if (line["amount"] is not null)
                foreach (var key in new[] { "amount", "systemCost", "otherCost", "remark" })
                    changes[key] = line[key]?.DeepClone();
            if (action == "aGC")
                changes["auditComment"] = reason;
            if (action == "BdQ")
                changes["month"] = SalaryData.Text(body, "month");
            store.Update("salaryOrders", SalaryData.Id(order), changes);
        }
        return Ok(orders.Count);
    }

    /// <summary>A bookkeeping order's manager, service period, or its end with a reason.</summary>
    public static IResult Bookkeeping(Store store, JsonObject body)
    {
        var order = store.Find("salaryOrders", SalaryData.Id(body));
        if (order is null)
            return NotFound("salaryOrders", SalaryData.Id(body));
        if (SalaryData.Text(order, "kind") != "BAj")
            return SalaryData.Refuse(400, "not a bookkeeping order");
        var own = SalaryData.Can(store, "canManage") && SalaryData.Id(order, "managerId") == SalaryData.Id(SignedInUser(store));
        if (!SalaryData.Can(store, "canAudit") && !own)
            return SalaryData.Refuse(403, "not your order");
        JsonObject changes;
        switch (SalaryData.Text(body, "action"))
        {
            case "BdS":
                if (store.Find("salaryEmployees", SalaryData.Id(body, "managerId")) is not { } manager)
                    return NotFound("salaryEmployees", SalaryData.Id(body, "managerId"));
                changes = new JsonObject { ["managerId"] = SalaryData.Id(manager), ["manager"] = SalaryData.Text(manager, "name") };
                break;
            case "BdT":
                if (!SalaryData.Can(store, "canEditPeriod") || SalaryData.Id(order, "archiveId") <= 0)
                    return SalaryData.Refuse(400, "the service period of this order cannot be changed");
                changes = new JsonObject { ["startDate"] = SalaryData.Text(body, "startDate"), ["date"] = SalaryData.Text(body, "endDate") };
                break;
            case "BdU":
                if (SalaryData.Text(body, "reason").Trim().Length == 0)
                    return SalaryData.Refuse(400, "a reason is required");
                changes = new JsonObject { ["status"] = "Closed", ["remark"] = SalaryData.Text(body, "reason").Trim() };
                break;
            default:
                return SalaryData.Refuse(400, $"unknown action {SalaryData.Text(body, "action")}");
        }
        return Ok(store.Update("salaryOrders", SalaryData.Id(order), changes));
    }

    /// <summary>Every role with its wage configuration; a role without one has id 0.</summary>
    public static IResult RoleConfigs(Store store, string? keyword)
    {
        var configs = store.All("salaryRoleConfigs");
        var rows = store.All("salaryRoles").Where(role => string.IsNullOrWhiteSpace(keyword) || new[] { "name", "code" }.Any(key => SalaryData.Text(role, key).Contains(keyword.Trim(), StringComparison.OrdinalIgnoreCase)))
            .Select(role => configs.FirstOrDefault(config => SalaryData.Id(config, "roleId") == SalaryData.Id(role)) is { } config
                ? SalaryData.With(config, ("roleName", role["name"]?.DeepClone()), ("roleCode", role["code"]?.DeepClone()))
                : new JsonObject { ["id"] = 0, ["roleId"] = SalaryData.Id(role), ["roleName"] = role["name"]?.DeepClone(), ["roleCode"] = role["code"]?.DeepClone(), ["baseSalary"] = 0, ["positionSubsidy"] = 0, ["transportSubsidy"] = 0, ["highTemperatureSubsidy"] = 0, ["socialSecuritySubsidy"] = 0, ["rules"] = new JsonArray(), ["roleStatus"] = 1 });
        return Ok(new JsonObject { ["canManage"] = SalaryData.Can(store, "canManage"), ["rows"] = Array(rows) });
    }

    /// <summary>Adds a role's configuration (one per role) or replaces it; commission tiers must run upwards.</summary>
    public static IResult SaveRoleConfig(Store store, JsonObject body)
    {
        if (!SalaryData.Can(store, "canManage"))
            return SalaryData.Refuse(403, "no right to manage wages");
        if (store.Find("salaryRoles", SalaryData.Id(body, "roleId")) is null)
            return NotFound("salaryRoles", SalaryData.Id(body, "roleId"));
        foreach (var rule in (body["rules"] as JsonArray ?? []).OfType<JsonObject>())
            if (rule["max_profit"] is not null && SalaryData.Money(rule, "max_profit") < SalaryData.Money(rule, "min_profit"))
                return SalaryData.Refuse(400, $"tier {SalaryData.Id(rule, "rule_index")}: the maximum is below the minimum");
        var config = body.DeepClone().AsObject();
        config.Remove("roleName");
        config.Remove("roleCode");
        var id = SalaryData.Id(body);
        if (id > 0)
            return store.Update("salaryRoleConfigs", id, config) is { } saved ? Ok(saved) : NotFound("salaryRoleConfigs", id);
        if (store.All("salaryRoleConfigs").Any(row => SalaryData.Id(row, "roleId") == SalaryData.Id(body, "roleId")))
            return SalaryData.Refuse(409, "this role already has a wage configuration");
        config.Remove("id");
        return Ok(store.Add("salaryRoleConfigs", config));
    }

    /// <summary>Disables a role's configuration; it stays listed.</summary>
    public static IResult DisableRoleConfig(Store store, long id) =>
        !SalaryData.Can(store, "canManage") ? SalaryData.Refuse(403, "no right to manage wages") :
        store.Update("salaryRoleConfigs", id, new JsonObject { ["roleStatus"] = 0 }) is null ? NotFound("salaryRoleConfigs", id) : Ok(null);

    /// <summary>
    /// The month's payroll: rows with gross and net, statements, the months on record and the month's state. A user
    /// who neither audits nor pays is answered only their own rows and their released statements (not "Generated").
    /// </summary>
    public static IResult Payroll(Store store, string month)
    {
        var canAudit = SalaryData.Can(store, "canAudit");
        var canPay = SalaryData.Can(store, "canPay");
        var all = canAudit || canPay;
        var me = SalaryData.Id(SignedInUser(store));
        bool Shown(JsonObject row) => all || SalaryData.Id(row, "userId") == me;
        var rows = store.All("payrollRows").Where(row => SalaryData.Text(row, "month") == month && Shown(row)).Select(SalaryData.WithTotals).ToList();
        return Ok(new JsonObject
        {
            ["month"] = month,
            ["status"] = rows.Count > 0 && rows.All(row => SalaryData.Text(row, "status") == "YY") ? "YY" : "dI",
            ["paymentStatus"] = rows.Count > 0 && rows.All(SalaryData.Paid) ? "Wo" : "",
            ["canAudit"] = canAudit, ["canPay"] = canPay,
            ["rows"] = Array(rows),
            ["statements"] = Array(store.All("payrollStatements").Where(statement => SalaryData.Text(statement, "month") == month && Shown(statement) && (all || SalaryData.Text(statement, "status") != "Generated"))),
            ["history"] = new JsonArray(store.All("payrollRows").Where(Shown).Select(row => SalaryData.Text(row, "month")).Distinct().OrderByDescending(text => text, StringComparer.Ordinal).Select(text => (JsonNode)text).ToArray())
        });
    }

    /// <summary>Saves the pay fields of the rows (a row with id 0 is added), none if any is locked.</summary>
    public static IResult SavePayroll(Store store, JsonObject body)
    {
        if (!SalaryData.Can(store, "canAudit"))
            return SalaryData.Refuse(403, "no audit right");
        var rows = (body["rows"] as JsonArray ?? []).OfType<JsonObject>().ToList();
        foreach (var row in rows.Where(row => SalaryData.Id(row) > 0))
        {
            if (store.Find("payrollRows", SalaryData.Id(row)) is not { } saved)
                return NotFound("payrollRows", SalaryData.Id(row));
            if (SalaryData.Locked(saved))
                return SalaryData.Refuse(409, $"the payroll of {SalaryData.Text(saved, "employee")} is locked");
        }
        foreach (var row in rows)
        {
            var changes = new JsonObject(PayFields.Select(key => KeyValuePair.Create(key, row[key]?.DeepClone())));
            if (SalaryData.Id(row) > 0)
                store.Update("payrollRows", SalaryData.Id(row), changes);
            else
                store.Add("payrollRows", SalaryData.With(changes, ("month", SalaryData.Text(body, "month")), ("userId", SalaryData.Id(row, "userId")), ("employee", SalaryData.Text(row, "employee")),
                    ("visible", true), ("status", "dI"), ("paymentStatus", ""), ("objection", "")));
        }
        return Ok(rows.Count);
    }

    /// <summary>Approves, confirms or objects to one employee's payroll, or pays the listed employees.</summary>
    public static IResult PayrollStep(Store store, JsonObject body)
    {
        var action = SalaryData.Text(body, "action");
        var month = store.All("payrollRows").Where(row => SalaryData.Text(row, "month") == SalaryData.Text(body, "month")).Select(SalaryData.WithTotals).ToList();
        if (action == "aGc")
        {
            if (!SalaryData.Can(store, "canPay"))
                return SalaryData.Refuse(403, "no right to pay");
            if (store.Find("salaryAccounts", SalaryData.Id(body, "accountId")) is null)
                return NotFound("salaryAccounts", SalaryData.Id(body, "accountId"));
            var users = body["userIds"] is JsonArray ids ? ids.Select(id => id!.GetValue<long>()).ToList() : [SalaryData.Id(body, "userId")];
            var paying = month.Where(row => users.Contains(SalaryData.Id(row, "userId"))).ToList();
            if (paying.Count != users.Count || paying.Any(row => SalaryData.Paid(row) || SalaryData.Money(row, "net") <= 0))
                return SalaryData.Refuse(409, "only saved, unpaid payrolls with a positive net amount can be paid");
            foreach (var row in paying)
                store.Update("payrollRows", SalaryData.Id(row), new JsonObject { ["paymentStatus"] = "Wo", ["accountId"] = SalaryData.Id(body, "accountId"), ["paymentDate"] = SalaryData.Text(body, "paymentDate") });
            return Ok(paying.Count);
        }
        if (month.FirstOrDefault(row => SalaryData.Id(row, "userId") == SalaryData.Id(body, "userId")) is not { } target)
            return SalaryData.Refuse(404, $"no payroll of user {SalaryData.Id(body, "userId")} in {SalaryData.Text(body, "month")}");
        var own = SalaryData.Id(target, "userId") == SalaryData.Id(SignedInUser(store));
        if (action is not ("aZi" or "aZj" or "aIO"))
            return SalaryData.Refuse(400, $"unknown action {action}");
        if (!SalaryData.Can(store, "canAudit") && (action == "aZi" || !own))
            return SalaryData.Refuse(403, "no right to " + action);
        if (SalaryData.Locked(target))
            return SalaryData.Refuse(409, $"the payroll of {SalaryData.Text(target, "employee")} is locked");
        if (action == "aIO" && SalaryData.Text(body, "reason").Trim().Length == 0)
            return SalaryData.Refuse(400, "a reason is required");
        return Ok(store.Update("payrollRows", SalaryData.Id(target), action switch
        {
            "aZi" => new JsonObject { ["status"] = "YY" },
            "aZj" => new JsonObject { ["status"] = "Yx" },
            _ => new JsonObject { ["status"] = "aIO", ["objection"] = SalaryData.Text(body, "reason").Trim() }
        }));
    }

    public static IResult StatementLines(Store store, long id) =>
        store.Find("payrollStatements", id) is { } statement ? Ok(statement["lines"]?.DeepClone() ?? new JsonArray()) : NotFound("payrollStatements", id);

    /// <summary>
    /// Replaces a statement's lines; its amount and count follow them. A line keeps the stored
    /// values of the fields the client sends blank (its editor holds none of them).
    /// </summary>
    public static IResult SaveStatement(Store store, JsonObject body)
    {
        if (!SalaryData.Can(store, "canAudit"))
            return SalaryData.Refuse(403, "no audit right");
        if (store.Find("payrollStatements", SalaryData.Id(body)) is not { } statement)
            return NotFound("payrollStatements", SalaryData.Id(body));
        if (SalaryData.Text(statement, "status") == "YY")
            return SalaryData.Refuse(409, "the statement is confirmed");
        var lines = (body["rows"] as JsonArray ?? []).OfType<JsonObject>().Select(line => line.DeepClone().AsObject()).ToList();
        foreach (var line in lines)
            if ((statement["lines"] as JsonArray ?? []).OfType<JsonObject>().FirstOrDefault(saved => SalaryData.Id(saved) == SalaryData.Id(line)) is { } stored)
                foreach (var key in new[] { "paymentDate", "orderDate", "completedDate", "salesName", "bookkeepingCount" }.Where(key => SalaryData.Text(line, key).Length == 0 && SalaryData.Money(line, key) == 0))
                    line[key] = stored[key]?.DeepClone();
        return Ok(store.Update("payrollStatements", SalaryData.Id(statement), new JsonObject
        {
            ["lines"] = Array(lines), ["amount"] = lines.Sum(line => SalaryData.Money(line, "amount")), ["count"] = lines.Count
        }));
    }

    /// <summary>An auditor releases a statement; its employee confirms it or rejects it with a reason.</summary>
    public static IResult StatementStep(Store store, JsonObject body)
    {
        if (store.Find("payrollStatements", SalaryData.Id(body)) is not { } statement)
            return NotFound("payrollStatements", SalaryData.Id(body));
        var status = SalaryData.Text(statement, "status");
        var reason = SalaryData.Text(body, "reason").Trim();
        return SalaryData.Text(body, "action") switch
        {
            "aZi" when !SalaryData.Can(store, "canAudit") => SalaryData.Refuse(403, "no audit right"),
            "aZi" when status == "YY" => SalaryData.Refuse(409, "the statement is confirmed"),
            "aZi" => Ok(store.Update("payrollStatements", SalaryData.Id(statement), new JsonObject { ["status"] = "aIQ", ["releasedAt"] = Now(), ["reason"] = "" })),
            "aZj" or "aIO" when status != "aIQ" => SalaryData.Refuse(409, "the statement is not released"),
            "aZj" => Ok(store.Update("payrollStatements", SalaryData.Id(statement), new JsonObject { ["status"] = "YY", ["confirmedAt"] = Now() })),
            "aIO" when reason.Length == 0 => SalaryData.Refuse(400, "a reason is required"),
            "aIO" => Ok(store.Update("payrollStatements", SalaryData.Id(statement), new JsonObject { ["status"] = "aIO", ["reason"] = reason })),
            var action => SalaryData.Refuse(400, $"unknown action {action}")
        };
    }

    /// <summary>
    /// Makes the month's statements from its approved orders, one per employee and kind (or only
    /// the given ones); an employee and kind that have one keep it.
    /// </summary>
    public static IResult GenerateStatements(Store store, JsonObject body)
    {
        if (!SalaryData.Can(store, "canAudit"))
            return SalaryData.Refuse(403, "no audit right");
        var month = SalaryData.Text(body, "month");
        var existing = store.All("payrollStatements").Where(statement => SalaryData.Text(statement, "month") == month)
            .Select(statement => (SalaryData.Id(statement, "userId"), SalaryData.Text(statement, "kind"))).ToHashSet();
        var groups = store.All("salaryOrders")
            .Where(order => SalaryData.Text(order, "month") == month && SalaryData.Text(order, "status") == "Approved"
                && (body["userId"] is null || SalaryData.Id(order, "userId") == SalaryData.Id(body, "userId"))
                && (SalaryData.Text(body, "kind").Length == 0 || SalaryData.Text(order, "kind") == SalaryData.Text(body, "kind")))
            .GroupBy(order => (SalaryData.Id(order, "userId"), SalaryData.Text(order, "kind")))
            .Where(group => !existing.Contains(group.Key)).ToList();
        foreach (var group in groups)
        {
            var lines = group.Select(order => new JsonObject
            {
                ["id"] = SalaryData.Id(order), ["name"] = order["name"]?.DeepClone(), ["customer"] = order["customer"]?.DeepClone(), ["category"] = order["category"]?.DeepClone(),
                ["systemCost"] = order["systemCost"]?.DeepClone(), ["otherCost"] = order["otherCost"]?.DeepClone(), ["amount"] = order["amount"]?.DeepClone(),
                ["remarks"] = order["remark"]?.DeepClone(), ["isManual"] = false, ["income"] = order["income"]?.DeepClone(), ["paymentDate"] = "",
                ["orderDate"] = order["date"]?.DeepClone(), ["completedDate"] = order["date"]?.DeepClone(), ["salesName"] = order["employee"]?.DeepClone(),
                ["bookkeepingCount"] = group.Key.Item2 == "BAj" ? 1 : 0
            }).ToList();
            store.Add("payrollStatements", new JsonObject
            {
                ["month"] = month, ["kind"] = group.Key.Item2, ["userId"] = group.Key.Item1, ["employee"] = group.First()["employee"]?.DeepClone(),
                ["status"] = "Generated", ["amount"] = lines.Sum(line => SalaryData.Money(line, "amount")), ["count"] = lines.Count,
                ["reason"] = "", ["releasedAt"] = "", ["confirmedAt"] = "", ["lines"] = Array(lines)
            });
        }
        return Ok(groups.Count);
    }

    /// <summary>Field readers and rules of the salary rows.</summary>
    static class SalaryData
    {
        /// <summary>A right of the signed-in user's role in the "salaryRights" setting.</summary>
        public static bool Can(Store store, string key) => store.Settings["salaryRights"]?[$"{Id(SignedInUser(store), "roleId")}"]?[key]?.GetValue<bool>() == true;

        public static string Text(JsonObject row, string key) => row[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";

        public static long Id(JsonObject row, string key = "id") => row[key] is JsonValue value && value.TryGetValue<long>(out var id) ? id : 0;

        public static decimal Money(JsonObject row, string key) => row[key] is JsonValue value && value.TryGetValue<decimal>(out var amount) ? amount : 0;

        public static bool Paid(JsonObject row) => Text(row, "paymentStatus") == "Wo";

        /// <summary>An approved or paid payroll row can no longer change.</summary>
        public static bool Locked(JsonObject row) => Text(row, "status") == "YY" || Paid(row);

        /// <summary>
        /// Gross is the base and subsidies less the other deduction, plus bonus and commissions; net
        /// adds social security (a negative amount is a deduction) and takes off income tax.
        /// </summary>
        public static JsonObject WithTotals(JsonObject row)
        {
            var gross = new[] { "baseSalary", "positionSubsidy", "transportSubsidy", "bonus", "settlementCommission", "reverseCommission", "currentCommission", "deferredCommission" }
                .Sum(key => Money(row, key)) - Money(row, "otherDeduction");
            return With(row, ("gross", gross), ("net", gross + Money(row, "socialSecurity") - Money(row, "incomeTax")));
        }

        public static JsonObject With(JsonObject row, params (string Key, JsonNode? Value)[] fields)
        {
            foreach (var (key, value) in fields)
                row[key] = value;
            return row;
        }

        public static IResult Refuse(int status, string message) =>
            Results.Json(new JsonObject { ["code"] = status, ["message"] = message }, statusCode: status);
    }
}
