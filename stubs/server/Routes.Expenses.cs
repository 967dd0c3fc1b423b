namespace StandIn.Server;

/// <summary>
/// The routes the expense pages call that the logistics-info and gateway routes do not answer:
/// the employee options (ClientApi.GetEmployeeOptionsAsync asks the REST helpers' inventory area
/// root with a query). The ticket pages ask the same endpoint for the employees and the roles, so it
/// is answered by their Api.UsersOrRoles. Asked with a year, the same root is the finance ledger
/// (FinanceLedgerPage's GetFinanceLedgerAsync); asked with a month, the attendance management view
/// (Routes.Attendance.cs).
/// </summary>
public static partial class Routes
{
    static void MapExpenses(WebApplication app, Store store)
    {
        app.MapGet("/api/desktop/inventory", (int? year, string? month, string? mode, string? status, long? department, long? user, string? keyword, int? page, int? limit) =>
            year is { } ledgerYear ? Api.Ok(Api.Ledger(store, ledgerYear))
            : month is not null ? Api.AttendanceManagement(store, month, mode, status, department, user)
            : Api.UsersOrRoles(store, keyword, page, limit));
    }
}
