namespace StandIn.Server;

/// <summary>
/// Attendance: the SQL channel's attendance.* operations (rule, list, check, detail), and the
/// management view, which the client asks for with a query of its own under the inventory area
/// (GetAttendanceManagementAsync sends "?month=..." as a path of that area; that root is one endpoint,
/// mapped in Routes.Expenses.cs).
/// </summary>
public static partial class Routes
{
    static void MapAttendance(WebApplication app, Store store)
    {
        Api.AddAttendanceOperations();
        // The management view's query ("?month=...") is answered by the inventory area's one root
        // endpoint (Routes.Expenses.cs).
    }
}
