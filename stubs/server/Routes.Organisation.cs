using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// Industries, departments, positions and the system configuration (ClientApi.CustomerManagement), on the
/// "industries", "departments", "positions" and "systemConfigs" collections.
/// </summary>
public static partial class Routes
{
    static void MapOrganisation(WebApplication app, Store store)
    {
        app.MapGet("/hk", () => Api.Plain(Api.Array(store.All("industries"))));
        app.MapPost("/hl", (JsonObject body) => Api.Save(store, "industries", Industry(body)));
        app.MapPost("/hm", (JsonObject body) => InUse(store, Api.Number(body, "id")) ? Results.Json(new { code = 409, message = $"industries {Api.Number(body, "id")} is used by a customer or has sub-industries" }, statusCode: 409) : Api.Delete(store, "industries", body));
        app.MapGet("/um", () => Api.Plain(Api.Array(store.All("departments"))));
        app.MapPost("/un", (JsonObject body) => Api.Save(store, "departments", Department(body)));
        app.MapPost("/uo", (JsonObject body) => Api.Delete(store, "departments", body));
        app.MapGet("/utup{page:int}&uq{rest}", (int page, string rest) => Api.Positions(store.All("positions"), page, rest));
        app.MapPost("/uu", (JsonObject body) => Api.Save(store, "positions", Position(store, body)));
        app.MapPost("/uv", (JsonObject body) => Api.Delete(store, "positions", body));
        app.MapGet("/uk", () => Api.Plain(Api.Array(store.All("systemConfigs"))));
        app.MapPost("/ul", (JsonObject body) => Api.SaveConfig(store, body));
    }

    /// <summary>An industry under parent 0 is level 1, any other level 2.</summary>
    static JsonObject Industry(JsonObject body)
    {
        body["level"] = Api.Number(body, "parentId") == 0 ? 1 : 2;
        return body;
    }

    /// <summary>An industry that a customer uses or that has sub-industries, which cannot be deleted.</summary>
    static bool InUse(Store store, long id) =>
        store.All("customers").Any(row => Api.Number(row, "industryId") == id) || store.All("industries").Any(row => Api.Number(row, "parentId") == id);

    /// <summary>A new department is stamped with its creation time.</summary>
    static JsonObject Department(JsonObject body)
    {
        if (Api.Number(body, "id") <= 0)
            body["createdAt"] = Api.Now();
        return body;
    }

    /// <summary>A position carries its department's name.</summary>
    static JsonObject Position(Store store, JsonObject body)
    {
        body["departmentName"] = store.Find("departments", Api.Number(body, "departmentId"))?["name"]?.DeepClone();
        return body;
    }
}
