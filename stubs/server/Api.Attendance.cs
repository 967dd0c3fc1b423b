/*
 * Answers the attendance operations of the SQL dispatch table, which AddAttendanceOperations must
 * fill before Sql can route them, from the store's attendanceRules, attendanceRecords and
 * attendanceEmployees collections. Only the first stored rule is read: a check compares the local
 * clock's time of day with its checkInTime or checkOutTime to mark a record late, early or normal,
 * and stores the haversine distance to the rule's point when both points are given. The list and
 * check calls act for SignedInUser, while the management view filters one yyyy-MM month of records
 * and sums per-employee counts into totals.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// Attendance: the rule, check-in and check-out of the signed-in user (see SignedInUser; the
/// channel carries no session) over the SQL channel, a record's detail, and the monthly management
/// view. Codes are the client's getters, each its own name: check types kf (in), Jv (out) and JM
/// (leave), punch modes jX (office) and JX (field), statuses jx (normal), JL (late), Jl (early) and
/// JM (leave).
/// </summary>
public static partial class Api
{
    const string CheckIn = "kf", CheckOut = "Jv", Leave = "JM", Office = "jX", Field = "JX", Normal = "jx", Late = "JL", Early = "Jl";
    const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss";

    public static void AddAttendanceOperations()
    {
        Operations["attendance.current"] = (store, _) => SqlOk(new JsonObject { ["rule"] = store.All("attendanceRules").FirstOrDefault() ?? new JsonObject { ["assigned"] = false } });
        Operations["attendance.list"] = (store, args) => AttendanceList(store, args);
        Operations["attendance.check"] = (store, args) => CheckAttendance(store, args);
        Operations["attendance.detail"] = (store, args) => AttendanceDetail(store, Inv.Id(args, "id") ?? 0);
    }

    /// <summary>The user's own check-ins and check-outs, newest first, one page.</summary>
    static IResult AttendanceList(Store store, JsonObject args)
    {
        var user = CurrentUser(store);
        var rows = store.All("attendanceRecords").Where(row => Inv.Id(row, "userId") == Inv.Id(user, "id") && Inv.Text(row, "checkType") != Leave)
            .OrderByDescending(row => Inv.Text(row, "checkTime")).ToList();
        var page = (int)Math.Max(1, Inv.Id(args, "page") ?? 1);
        var limit = (int)Math.Max(1, Inv.Id(args, "limit") ?? 10);
        return SqlOk(new JsonObject { ["list"] = Array(rows.Skip((page - 1) * limit).Take(limit).Select(row => AttendanceRow(row, user))), ["totalCount"] = rows.Count });
    }

    /// <summary>
    /// One check-in a day, and a check-out only after it; late after the rule's start time, early
    /// before its end time. The distance to the rule's location is kept when both are known.
    /// </summary>
    static IResult CheckAttendance(Store store, JsonObject args)
    {
        var rule = store.All("attendanceRules").FirstOrDefault();
        if (rule is null || !Inv.Bool(rule, "assigned"))
            return SqlError(400, "no attendance rule is assigned");
        var user = CurrentUser(store);
        var type = Inv.Text(args, "type");
        var now = DateTime.Now;
        var today = store.All("attendanceRecords").Where(row => Inv.Id(row, "userId") == Inv.Id(user, "id") && Inv.Text(row, "checkTime").StartsWith(now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), StringComparison.Ordinal)).ToList();
        if (type is not (CheckIn or CheckOut))
            return SqlError(400, "unknown check type " + type);
        if (today.Any(row => Inv.Text(row, "checkType") == type))
            return SqlError(409, "already checked today");
        if (type == CheckOut && today.All(row => Inv.Text(row, "checkType") != CheckIn))
            return SqlError(409, "check in first");
        var limit = TimeSpan.Parse(Inv.Text(rule, type == CheckIn ? "checkInTime" : "checkOutTime"), CultureInfo.InvariantCulture);
        var status = type == CheckIn ? (now.TimeOfDay > limit ? Late : Normal) : (now.TimeOfDay < limit ? Early : Normal);
        var hasPoint = args["latitude"] is JsonValue && args["longitude"] is JsonValue;
        var row = store.Add("attendanceRecords", new JsonObject
        {
            ["userId"] = Inv.Id(user, "id"), ["checkTime"] = now.ToString(TimeFormat, CultureInfo.InvariantCulture), ["checkType"] = type,
            ["punchMode"] = Inv.Text(args, "punchMode"), ["status"] = status,
            ["location"] = hasPoint ? Inv.Num(args, "latitude").ToString(CultureInfo.InvariantCulture) + "," + Inv.Num(args, "longitude").ToString(CultureInfo.InvariantCulture) : "",
            ["address"] = Inv.Text(args, "address"), ["remark"] = Inv.Text(args, "remark"),
            ["distanceMeters"] = hasPoint && rule["latitude"] is JsonValue && rule["longitude"] is JsonValue ? Distance(Inv.Num(args, "latitude"), Inv.Num(args, "longitude"), Inv.Num(rule, "latitude"), Inv.Num(rule, "longitude")) : 0
        });
        return SqlOk(AttendanceRow(row, user));
    }

    /// <summary>The fields of one record, in the order the detail shows them.</summary>
    static IResult AttendanceDetail(Store store, long id)
    {
        if (store.Find("attendanceRecords", id) is not { } row)
            return SqlError(404, $"attendanceRecords {id} not found");
        var employee = Employee(store, Inv.Id(row, "userId"));
        var fields = new JsonObject { ["姓名"] = Inv.Text(employee, "name"), ["部门"] = Inv.Text(employee, "departmentName") };
        var keys = Inv.Text(row, "checkType") == Leave
            ? new[] { ("请假类型", "leaveType"), ("开始日期", "leaveStart"), ("结束日期", "leaveEnd"), ("时段", "leavePeriod"), ("备注", "remark") }
            : new[] { ("打卡时间", "checkTime"), ("打卡类型", "checkType"), ("打卡方式", "punchMode"), ("状态", "status"), ("位置", "location"), ("地址", "address"), ("备注", "remark") };
        foreach (var (label, key) in keys)
            fields[label] = Inv.Text(row, key);
        return SqlOk(fields);
    }

    /// <summary>
    /// One month of records (yyyy-MM) for the chosen department, employee, mode (jX, JX, or JM for
    /// leave) and status, with each employee's counts and the totals.
    /// </summary>
    public static IResult AttendanceManagement(Store store, string? month, string? mode, string? status, long? department, long? user)
    {
        if (!DateTime.TryParseExact(month, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            return InventoryError("month must be yyyy-MM");
        var employees = store.All("attendanceEmployees");
        var chosen = employees.Where(row => (department is not > 0 || Inv.Id(row, "departmentId") == department) && (user is not > 0 || Inv.Id(row, "id") == user)).ToList();
        var ids = chosen.Select(row => Inv.Id(row, "id")).ToHashSet();
        var rows = store.All("attendanceRecords")
            .Where(row => Inv.Text(row, "checkTime").StartsWith(month!, StringComparison.Ordinal) && ids.Contains(Inv.Id(row, "userId")))
            .Where(row => string.IsNullOrEmpty(mode) || (mode == Leave ? Inv.Text(row, "checkType") == Leave : Inv.Text(row, "punchMode") == mode))
            .Where(row => string.IsNullOrEmpty(status) || Inv.Text(row, "status") == status)
            .OrderBy(row => Inv.Text(row, "checkTime")).ToList();
        var stats = chosen.Select(employee =>
        {
            var own = rows.Where(row => Inv.Id(row, "userId") == Inv.Id(employee, "id")).ToList();
            var leaves = own.Where(row => Inv.Text(row, "checkType") == Leave).ToList();
            var checks = own.Except(leaves).ToList();
            return new JsonObject
            {
                ["userId"] = Inv.Id(employee, "id"), ["userName"] = Inv.Text(employee, "name"), ["departmentId"] = Inv.Id(employee, "departmentId"), ["departmentName"] = Inv.Text(employee, "departmentName"),
                ["attendanceDays"] = checks.Select(row => Inv.Text(row, "checkTime")[..10]).Distinct().Count(),
                ["officeCount"] = checks.Count(row => Inv.Text(row, "punchMode") == Office), ["fieldCount"] = checks.Count(row => Inv.Text(row, "punchMode") == Field),
                ["leaveDays"] = leaves.Sum(row => (int)(DateTime.Parse(Inv.Text(row, "leaveEnd"), CultureInfo.InvariantCulture) - DateTime.Parse(Inv.Text(row, "leaveStart"), CultureInfo.InvariantCulture)).TotalDays + 1),
                ["leaveCount"] = leaves.Count, ["lateCount"] = checks.Count(row => Inv.Text(row, "status") == Late), ["earlyCount"] = checks.Count(row => Inv.Text(row, "status") == Early), ["recordCount"] = own.Count
            };
        }).ToList();
        int Sum(string key) => stats.Sum(row => (int)Inv.Num(row, key));
        return Ok(new JsonObject
        {
            ["canReview"] = store.Settings["attendanceCanReview"]?.GetValue<bool>() == true, ["month"] = month,
            ["employees"] = Array(employees.Select(row => new JsonObject { ["id"] = Inv.Id(row, "id"), ["name"] = Inv.Text(row, "name"), ["departmentId"] = Inv.Id(row, "departmentId"), ["departmentName"] = Inv.Text(row, "departmentName"), ["managerId"] = row["managerId"]?.DeepClone() })),
            ["userStats"] = Array(stats), ["records"] = Array(rows.Select(row => ManagementRow(store, row))),
            ["employeeCount"] = stats.Count, ["attendanceDays"] = Sum("attendanceDays"), ["officeCount"] = Sum("officeCount"), ["fieldCount"] = Sum("fieldCount"), ["lateCount"] = Sum("lateCount"), ["earlyCount"] = Sum("earlyCount")
        });
    }

    static JsonObject ManagementRow(Store store, JsonObject row)
    {
        var employee = Employee(store, Inv.Id(row, "userId"));
        var result = row.DeepClone().AsObject();
        result["id"] = Inv.Text(row, "id");
        result["userName"] = Inv.Text(employee, "name");
        result["departmentId"] = Inv.Id(employee, "departmentId") ?? 0;
        result["departmentName"] = Inv.Text(employee, "departmentName");
        return result;
    }

    static JsonObject AttendanceRow(JsonObject row, JsonObject user) => new()
    {
        ["id"] = Inv.Id(row, "id"), ["userId"] = Inv.Id(row, "userId"), ["userName"] = Inv.Text(user, "name"), ["checkTime"] = Inv.Text(row, "checkTime"),
        ["checkType"] = Inv.Text(row, "checkType"), ["status"] = Inv.Text(row, "status"), ["location"] = Inv.Text(row, "location"), ["punchMode"] = Inv.Text(row, "punchMode"),
        ["address"] = Inv.Text(row, "address"), ["remark"] = Inv.Text(row, "remark"), ["distanceMeters"] = Inv.Id(row, "distanceMeters") ?? 0
    };

    static JsonObject CurrentUser(Store store) => SignedInUser(store);

    static JsonObject Employee(Store store, long? id) => store.Find("attendanceEmployees", id ?? 0) ?? new JsonObject();

    /// <summary>Metres between two points (haversine).</summary>
    static int Distance(decimal latitude, decimal longitude, decimal otherLatitude, decimal otherLongitude)
    {
        static double Rad(decimal degrees) => (double)degrees * Math.PI / 180;
        var a = Math.Pow(Math.Sin((Rad(otherLatitude) - Rad(latitude)) / 2), 2) + Math.Cos(Rad(latitude)) * Math.Cos(Rad(otherLatitude)) * Math.Pow(Math.Sin((Rad(otherLongitude) - Rad(longitude)) / 2), 2);
        return (int)Math.Round(2 * 6371000 * Math.Asin(Math.Sqrt(a)));
    }
}
