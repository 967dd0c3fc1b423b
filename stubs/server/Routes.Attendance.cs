namespace StandIn.Server;

/// <summary>
/// Attendance: the SQL channel's attendance.* operations (rule, list, check, detail). The
/// management view is asked for with a query of its own at the inventory area's root
/// (GetAttendanceManagementAsync sends "?month=..." as a path of that area), which one route
/// answers for every query that reaches it (Routes.Expenses.cs).
/// </summary>
public static partial class Routes
{
    static void MapAttendance(WebApplication app, Store store)
    {
        Api.AddAttendanceOperations();
    }
}
