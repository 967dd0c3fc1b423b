using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// Routes of the system pages that the core and the F2 family do not answer: the knowledge base,
/// agents and levels, the AI tools catalog and AI billing. Names such as aQo or WcIa are the client's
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
        app.MapGet("/stand-in/ai-recharges", () => Results.Json(Api.Array(store.All("aiRecharges"))));
        app.MapPost("/stand-in/ai-recharges/{orderNo}/paid", (string orderNo) => Api.PayAiRecharge(store, orderNo));
    }
}
