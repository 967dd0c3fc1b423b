using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// The salary pages: settlement, wage configuration, payroll and pay statements. Hidden paths come
/// as the REST helpers send them, under the inventory area (a getter's name, then its values);
/// "BGI" (payroll actions) and "BGi" (statement actions) differ only in case, which route
/// literals ignore: the one POST route of both tells them apart by the path as sent.
/// </summary>
public static partial class Routes
{
    static void MapSalary(WebApplication app, Store store)
    {
        const string area = "/api/desktop/inventory";
        app.MapGet(area + "Bhj{month}BhK{kind}", (string month, string kind) => Api.Settlement(store, month, kind));
        app.MapGet(area + "Bhk{month}", (string month) => Api.SalesBrief(store, month));
        app.MapGet(area + "Bhi{id:long}", (long id) => Api.SettlementManagers(store, id));
        app.MapPost(area + "Bhg", (JsonObject body) => Api.SettlementAction(store, body));
        app.MapPost(area + "BAj", (JsonObject body) => Api.Bookkeeping(store, body));
        app.MapGet("/api/salary/role", (string? keyword) => Api.RoleConfigs(store, keyword));
        app.MapPut("/api/salary/role", (JsonObject body) => Api.SaveRoleConfig(store, body));
        app.MapDelete("/api/salary/role/{id:long}", (long id) => Api.DisableRoleConfig(store, id));
        app.MapGet(area + "BGs{month}", (string month) => Api.Payroll(store, month));
        app.MapPut(area + "BGw", (JsonObject body) => Api.SavePayroll(store, body));
        app.MapPost(area + "BGI", (HttpRequest request, JsonObject body) => request.Path.Value!.EndsWith("BGI", StringComparison.Ordinal) ? Api.PayrollStep(store, body) : Api.StatementStep(store, body));
        app.MapGet(area + "BGJ", () => Api.Ok(Api.Array(store.All("salaryAccounts"))));
        app.MapGet(area + "BGX{id:long}", (long id) => Api.StatementLines(store, id));
        app.MapPut(area + "BGi", (JsonObject body) => Api.SaveStatement(store, body));
        app.MapPost(area + "BGS", (JsonObject body) => Api.GenerateStatements(store, body));
    }
}
