namespace StandIn.Server;

/// <summary>
/// Attendance: the SQL channel's attendance.* operations (rule, list, check, detail), and the
/// management view, which the client asks for with a query of its own under the inventory area
/// (GetAttendanceManagementAsync sends "?month=..." as a path of that area).
/// </summary>
public static partial class Routes
{
    static void MapAttendance(WebApplication app, Store store)
    {
        Api.AddAttendanceOperations();
        app.MapGet("/api/desktop/inventory", (string? month, string? mode, string? status, long? department, long? user) => Api.AttendanceManagement(store, month, mode, status, department, user));
    }
}
