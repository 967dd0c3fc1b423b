using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// Routes of the system pages that the core and the F2 family do not answer: users with their
/// salary and commission settings, roles and their permissions, menus, the knowledge base, agents
/// and levels, the AI tools catalog and AI billing. The user list is the inventory area's root
/// (answered in Routes.Expenses.cs); the menu icon upload is sent to the server's root. Names such as aQo or WcIa are the client's
/// route getters, which return their own names. The /stand-in routes are called by tests alone: they
/// list the recharge orders and mark one paid, as the payment service would.
/// </summary>
public static partial class Routes
{
    /// <summary>
    /// ClientApi sends a write whose route names no api path under the inventory area (its Route), so
    /// the writes of these route getters arrive there; their reads are sent as written.
    /// </summary>
    const string Workspace = "/api/desktop/inventory";

    static void MapSystemAdmin(WebApplication app, Store store)
    {
        app.MapGet("/api/system-configs/workspace/{group}", (string group) => Api.WorkspaceSettings(store, group));
        app.MapPut("/api/system-configs/workspace/{group}", (string group, Dictionary<string, string> changes) => Api.SaveWorkspaceSettings(store, group, changes));
        app.MapGet("/api/system/knowledge", (int? page, string? type, string? keyword, long? departmentId) => Api.KnowledgePage(store, page ?? 1, type, keyword, departmentId));
        app.MapGet("/api/system/knowledge/{id:long}", (long id) => Api.Bare(store.Find("knowledge", id), "knowledge", id));
        app.MapPost("/api/system/knowledge/save", (JsonObject entry) => Api.SaveKnowledge(store, entry));
        app.MapDelete("/api/system/knowledge/{id:long}", (long id) => Api.Removed(store, "knowledge", id));
        app.MapPost("/api/client/files/knowledge", (HttpRequest request) => Api.UploadKnowledge(store, request));
        app.MapGet("/aQo", () => Api.AgentWorkspace(store));
        app.MapPost(Workspace + "Bhr", (JsonObject account) => Api.SaveAgentAccount(store, account));
        app.MapPost(Workspace + "BhT", (JsonObject level) => Api.Save(store, "agentLevels", level, _ => { }));
        app.MapDelete(Workspace + "BCB{id:long}", (HttpRequest request, long id) => Api.RemoveAgentRow(store, request, id));
        app.MapGet("/Wcg", () => Api.Catalog(store, "Tp"));
        app.MapGet("/Wcgg", () => Api.Catalog(store, "Ti"));
        app.MapPost(Workspace + "WcIa{section}", (string section, JsonObject entry) => Api.SaveCatalog(store, section, entry));
        app.MapDelete(Workspace + "WcIa{section}ItemSeparator{id:long}", (string section, long id) => Api.Removed(store, section, id));
        app.MapGet("/gF{key}", (HttpRequest request, string key) => Api.AiBilling(store, request, key));
        Api.Operation("gG", (store, args) => Api.SqlOk(Api.CreateAiRecharge(store, args["amount"]?.GetValue<long>() ?? 0)));
        Api.Operation("gg", (store, args) => Api.SqlOk(Api.AiSettings(store, args["refresh"]?.GetValue<bool>() ?? false)));
        app.MapGet(Workspace + "/options", () => Api.UserManagementOptions(store));
        app.MapGet(Workspace + "/statistics", () => Api.UserStatistics(store));
        app.MapPost(Workspace + "/users", (JsonObject input) => Api.SaveManagedUser(store, 0, input));
        app.MapPut(Workspace + "/users/{id:long}", (long id, JsonObject input) => Api.SaveManagedUser(store, id, input));
        app.MapDelete(Workspace + "/users/{id:long}", (long id) => Api.Removed(store, "users", id));
        app.MapPut(Workspace + "/users/{id:long}/status", (long id, JsonObject input) => Api.SetUserStatus(store, id, input));
        app.MapGet(Workspace + "/salaries/{userId:long}", (long userId) => Api.UserSettings(store, "userSalaries", userId));
        app.MapPut(Workspace + "/salaries/{userId:long}", (long userId, JsonObject settings) => Api.SaveUserSettings(store, "userSalaries", userId, settings));
        app.MapGet(Workspace + "/commissions/{userId:long}", (long userId) => Api.UserSettings(store, "userCommissions", userId));
        app.MapPut(Workspace + "/commissions/{userId:long}", (long userId, JsonObject settings) => Api.SaveUserSettings(store, "userCommissions", userId, settings));
        app.MapGet(Workspace + "/roles", (string? keyword, int? page, int? limit) => Api.ManagedRoles(store, keyword, page ?? 1, limit ?? 20));
        app.MapPost(Workspace + "/roles", (JsonObject input) => Api.SaveRole(store, 0, input));
        app.MapGet(Workspace + "/roles/{id:long}", (long id) => Api.RolePermissions(store, id));
        app.MapPut(Workspace + "/roles/{id:long}", (long id, JsonObject body) => Api.SaveRole(store, id, body));
        app.MapDelete(Workspace + "/roles/{id:long}", (long id) => Api.Removed(store, "roles", id));
        app.MapGet(Workspace + "/menus", () => Api.RoleMenuTree(store));
        app.MapGet(Workspace + "/menus/manage", () => Api.ManagedMenuTree(store));
        app.MapPost(Workspace + "/menus", (JsonObject input) => Api.SaveMenu(store, null, input));
        app.MapPut(Workspace + "/menus/{id:long}", (long id, JsonObject input) => Api.SaveMenu(store, id, input));
        app.MapDelete(Workspace + "/menus/{id:long}", (long id) => Api.DeleteMenu(store, id));
        app.MapPost("/menus/icon", (HttpRequest request) => Api.UploadMenuIcon(request));
        app.MapGet("/stand-in/ai-recharges", () => Results.Json(Api.Array(store.All("aiRecharges"))));
        app.MapPost("/stand-in/ai-recharges/{orderNo}/paid", (string orderNo) => Api.PayAiRecharge(store, orderNo));
    }
}
