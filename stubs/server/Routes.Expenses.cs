namespace StandIn.Server;

/// <summary>
/// The routes the expense pages call that the logistics-info and gateway routes do not answer:
/// the employee options (ClientApi.GetEmployeeOptionsAsync asks the REST helpers' inventory area
/// root with a query), which is also the user management list (GetManagedUsersAsync, answered by
/// Api.ManagedUsers of the system area) and the ticket pages' employee list. Asked with a year, the same root is the finance ledger (FinanceLedgerPage's GetFinanceLedgerAsync),
/// and with a month the attendance management view (Routes.Attendance.cs).
/// </summary>
public static partial class Routes
{
    static void MapExpenses(WebApplication app, Store store)
    {
        app.MapGet("/api/desktop/inventory", (int? year, string? keyword, int? page, int? limit, string? month, string? mode, string? status, long? department, long? user, long? departmentId) => month is not null ? Api.AttendanceManagement(store, month, mode, status, department, user) : year is { } ledgerYear ? Api.Ok(Api.Ledger(store, ledgerYear)) : Api.ManagedUsers(store, keyword, departmentId, page ?? 1, limit ?? 20));
    }
}
