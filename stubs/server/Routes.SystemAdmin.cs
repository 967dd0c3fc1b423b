using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// Routes of the system pages that the core and the F2 family do not answer: the knowledge base,
/// agents and levels, the AI tools catalog and AI billing. Names such as aQo or WcIa are the client's
/// route getters, which return their own names.
/// </summary>
public static partial class Routes
{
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
        app.MapPost("/Bhr", (JsonObject account) => Api.SaveAgentAccount(store, account));
        app.MapPost("/BhT", (JsonObject level) => Api.Save(store, "agentLevels", level, _ => { }));
        app.MapDelete("/BCB{id:long}", (HttpRequest request, long id) => Api.RemoveAgentRow(store, request, id));
        app.MapGet("/Wcg", () => Api.Catalog(store, "Tp"));
        app.MapGet("/Wcgg", () => Api.Catalog(store, "Ti"));
        app.MapPost("/WcIa{section}", (string section, JsonObject entry) => Api.SaveCatalog(store, section, entry));
        app.MapDelete("/WcIa{section}ItemSeparator{id:long}", (string section, long id) => Api.Removed(store, section, id));
        app.MapGet("/gF{key}", (HttpRequest request, string key) => Api.AiBilling(store, request, key));
        Api.Operation("gG", (store, args) => Api.SqlOk(Api.CreateAiRecharge(store, args["amount"]?.GetValue<long>() ?? 0)));
        Api.Operation("gg", (store, args) => Api.SqlOk(Api.AiSettings(store, args["refresh"]?.GetValue<bool>() ?? false)));
        app.MapPost("/stand-in/ai-recharges/{orderNo}/paid", (string orderNo) => Api.PayAiRecharge(store, orderNo));
    }
}
