using System.Globalization;
using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// The dashboard's operations on the SQL channel (DashboardPage and MainForm's notice poll): the
/// overview of a period, figured from the stored customers, orders, finance records and
/// receivables; the to-dos ("notifications") and the recent customer follow-ups; the announcements
/// and schedules of the workbench with their commands; and marking a to-do or announcement read.
/// </summary>
public static partial class Api
{
    /// <summary>Adds an operation of the SQL channel (Routes.Dashboard lists them, one line each).</summary>
    public static void MapOperation(string name, Func<Store, JsonObject, IResult> run) => Operations[name] = run;

    /// <summary>
    /// The overview of a month ("2026-12", by day) or a year ("2026", by month): each figure with
    /// its change in percent against the period before, the trend points, the to-dos and follow-ups.
    /// </summary>
    public static IResult DashboardOverview(Store store, JsonObject args)
    {
        var period = LogiRow.Text(args, "period");
        var yearly = period.Length == 4;
        if (!DateTime.TryParseExact(period, yearly ? "yyyy" : "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out var start))
            return SqlError(400, $"period {period} is neither a month (yyyy-MM) nor a year (yyyy)");
        DateTime Next(DateTime from) => yearly ? from.AddYears(1) : from.AddMonths(1);
        var sources = new DashboardSources(store.All("customers"), store.All("orders"), store.All("financeTransactions"), store.All("receivables"));
        var before = yearly ? start.AddYears(-1) : start.AddMonths(-1);
        var now = sources.Figures(start, Next(start));
        var previous = sources.Figures(before, start);
        var trend = new JsonArray();
        for (var from = start; from < Next(start); from = yearly ? from.AddMonths(1) : from.AddDays(1))
        {
            var point = sources.Figures(from, yearly ? from.AddMonths(1) : from.AddDays(1));
            trend.Add(new JsonObject { ["label"] = from.ToString(yearly ? "MM" : "dd", CultureInfo.InvariantCulture), ["revenue"] = point.Revenue, ["customers"] = point.Customers, ["orders"] = point.Orders, ["completionRate"] = point.Completion });
        }
        var todos = DashboardTodos(store);
        return SqlOk(new JsonObject
        {
            ["periodType"] = LogiRow.Text(args, "periodType"),
            ["period"] = period,
            ["periodLabel"] = period,
            ["comparisonLabel"] = before.ToString(yearly ? "yyyy" : "yyyy-MM", CultureInfo.InvariantCulture),
            ["customerCount"] = sources.Customers.Count,
            ["orderCount"] = sources.Orders.Count,
            ["pendingCount"] = todos.Count(todo => todo!["isRead"]?.GetValue<bool>() != true),
            ["revenue"] = Metric(now.Revenue, previous.Revenue),
            ["newCustomers"] = Metric(now.Customers, previous.Customers),
            ["orders"] = Metric(now.Orders, previous.Orders),
            ["orderCompletionRate"] = Metric(now.Completion, previous.Completion),
            ["trend"] = trend,
            ["todos"] = todos,
            ["activities"] = DashboardActivities(store),
        });
    }

    /// <summary>The pending count and the to-dos, as the notice poll reads them.</summary>
    public static IResult DashboardNotifications(Store store)
    {
        var todos = DashboardTodos(store);
        return SqlOk(new JsonObject { ["pendingCount"] = todos.Count(todo => todo!["isRead"]?.GetValue<bool>() != true), ["todos"] = todos });
    }

    /// <summary>Where a to-do leads: its module and its route as the target.</summary>
    public static IResult NoticeNavigation(Store store, JsonObject args) =>
        store.Find("notifications", Long(args, "id")) is { } todo
            ? SqlOk(new JsonObject { ["module"] = LogiRow.Text(todo, "type"), ["action"] = "", ["target"] = LogiRow.Text(todo, "route"), ["params"] = "" })
            : SqlError(404, $"notifications {Long(args, "id")} not found");

    /// <summary>Marks an announcement or a to-do read (by its type) and answers where it leads.</summary>
    public static IResult CompleteNotification(Store store, JsonObject args)
    {
        var type = LogiRow.Text(args, "type");
        var collection = type == "announcement" ? "announcements" : "notifications";
        if (!long.TryParse(LogiRow.Text(args, "target"), out var id) || store.Update(collection, id, new JsonObject { ["isRead"] = true }) is not { } row)
            return SqlError(404, $"{collection} {LogiRow.Text(args, "target")} not found");
        return SqlOk(new JsonObject { ["completed"] = true, ["route"] = row["route"]?.DeepClone(), ["code"] = type, ["name"] = LogiRow.Text(row, "title") });
    }

    /// <summary>The announcements (newest first), the schedules, and the calendar of a month (of all schedules without one).</summary>
    public static IResult WorkbenchData(Store store, JsonObject args)
    {
        var month = LogiRow.Text(args, "month");
        var schedules = store.All("schedules").OrderBy(row => LogiRow.Text(row, "scheduleDate"), StringComparer.Ordinal).ThenBy(row => LogiRow.Text(row, "startTime"), StringComparer.Ordinal).ToList();
        var shown = schedules.Where(row => month == "" || LogiRow.Text(row, "scheduleDate").StartsWith(month, StringComparison.Ordinal)).ToList();
        var counts = new JsonObject();
        foreach (var day in shown.GroupBy(row => LogiRow.Text(row, "scheduleDate")))
            counts[day.Key] = day.Count();
        return SqlOk(new JsonObject
        {
            ["announcements"] = Array(store.All("announcements").OrderByDescending(row => LogiRow.Text(row, "createdAt"), StringComparer.Ordinal).ThenByDescending(row => Long(row, "id"))),
            ["schedules"] = Array(schedules),
            ["calendarData"] = new JsonObject { ["month"] = month, ["counts"] = counts, ["items"] = Array(shown.Select(row => row.DeepClone().AsObject())) },
        });
    }

    /// <summary>A new announcement (a blank title is refused), signed by the account of the stand-in.</summary>
    public static IResult CreateAnnouncement(Store store, JsonObject args) =>
        string.IsNullOrWhiteSpace(LogiRow.Text(args, "title"))
            ? SqlError(400, "title is required")
            : SqlOk(new JsonObject { ["id"] = Long(store.Add("announcements", new JsonObject { ["title"] = LogiRow.Text(args, "title"), ["content"] = LogiRow.Text(args, "content"), ["createdBy"] = SignedInUser(store)["name"]?.DeepClone(), ["createdAt"] = Now(), ["isRead"] = false }), "id") });

    public static IResult UpdateAnnouncement(Store store, JsonObject args) =>
        string.IsNullOrWhiteSpace(LogiRow.Text(args, "title")) ? SqlError(400, "title is required")
        : store.Update("announcements", Long(args, "id"), new JsonObject { ["title"] = LogiRow.Text(args, "title"), ["content"] = LogiRow.Text(args, "content") }) is { } row
            ? SqlOk(new JsonObject { ["id"] = Long(row, "id") })
            : SqlError(404, $"announcements {Long(args, "id")} not found");

    /// <summary>A new schedule on a day (yyyy-MM-dd); a blank title or another date form is refused.</summary>
    public static IResult CreateSchedule(Store store, JsonObject args) =>
        string.IsNullOrWhiteSpace(LogiRow.Text(args, "title")) ? SqlError(400, "title is required")
        : !DateTime.TryParseExact(LogiRow.Text(args, "scheduleDate"), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) ? SqlError(400, $"schedule date {LogiRow.Text(args, "scheduleDate")} is not yyyy-MM-dd")
        : SqlOk(new JsonObject { ["id"] = Long(store.Add("schedules", new JsonObject { ["title"] = LogiRow.Text(args, "title"), ["description"] = LogiRow.Text(args, "content"), ["scheduleDate"] = LogiRow.Text(args, "scheduleDate"), ["startTime"] = LogiRow.Text(args, "startTime"), ["endTime"] = LogiRow.Text(args, "endTime") }), "id") });

    /// <summary>Removes the row of the id the command names.</summary>
    public static IResult RemoveRow(Store store, string collection, JsonObject args) =>
        store.Remove(collection, Long(args, "id")) ? SqlOk(new JsonObject { ["id"] = Long(args, "id") }) : SqlError(404, $"{collection} {Long(args, "id")} not found");

    static JsonObject Metric(decimal value, decimal previous) =>
        new() { ["value"] = value, ["trend"] = previous == 0 ? (value > 0 ? 100m : 0m) : Math.Round((value - previous) * 100 / previous, 1) };

    /// <summary>The to-dos as the client reads them: ids as text.</summary>
    static JsonArray DashboardTodos(Store store) =>
        Array(store.All("notifications").Select(row => { row["id"] = Long(row, "id").ToString(CultureInfo.InvariantCulture); return row; }));

    /// <summary>The ten latest customer follow-ups, each leading to its customer.</summary>
    static JsonArray DashboardActivities(Store store)
    {
        var customers = store.All("customers");
        return Array(store.All("customerFollows").OrderByDescending(row => LogiRow.Text(row, "followTime"), StringComparer.Ordinal).Take(10).Select(row => new JsonObject
        {
            ["id"] = Long(row, "id").ToString(CultureInfo.InvariantCulture),
            ["type"] = "follow",
            ["title"] = customers.FirstOrDefault(customer => Long(customer, "id") == Long(row, "customerId"))?["name"]?.DeepClone(),
            ["description"] = LogiRow.Text(row, "content"),
            ["status"] = "",
            ["owner"] = LogiRow.Text(row, "operatorName"),
            ["time"] = LogiRow.Text(row, "followTime"),
            ["route"] = $"/customers?customerId={Long(row, "customerId")}",
        }));
    }

    /// <summary>The rows the figures are counted from.</summary>
    sealed record DashboardSources(List<JsonObject> Customers, List<JsonObject> Orders, List<JsonObject> Records, List<JsonObject> Receivables)
    {
        /// <summary>
        /// Income recorded, customers created and orders placed in [from, to), and the share (in
        /// percent) of the receivables recorded then that is settled.
        /// </summary>
        public (decimal Revenue, long Customers, long Orders, decimal Completion) Figures(DateTime from, DateTime to)
        {
            bool Within(JsonObject row, string key) =>
                DateTime.TryParse(LogiRow.Text(row, key), CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) && at >= from && at < to;
            var receivables = Receivables.Where(row => Within(row, "recordDate")).ToList();
            var total = receivables.Sum(row => LogiRow.Amount(row, "totalAmount"));
            return (Records.Where(row => LogiRow.Text(row, "type") == "income" && Within(row, "recordDate")).Sum(row => LogiRow.Amount(row, "amount")),
                Customers.Count(row => Within(row, "createdAt")),
                Orders.Count(row => Within(row, "orderDate")),
                total == 0 ? 0 : Math.Round(receivables.Sum(row => LogiRow.Amount(row, "settledAmount")) * 100 / total, 1));
        }
    }
}
