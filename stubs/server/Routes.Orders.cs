using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// The order page's routes (the order family of ClientApi.OrdersAndArchives): fragments under the inventory area, named
/// by the client's getters, one line each.
/// </summary>
public static partial class Routes
{
    static void MapOrders(WebApplication app, Store store)
    {
        const string O = "/api/desktop/inventory";
        app.MapGet(O + "HA", () => Api.OrderOptions(store));
        app.MapGet(O + "Hf{query}", (string query) => Api.OrderSearch(store, query));
        app.MapGet(O + "HG{id:long}", (long id) => Api.OrderDetail(store, id));
        app.MapGet(O + "HG{id:long}Hg", (long id) => Api.OrderTemplates(store, id));
        app.MapPost(O + "Id", (JsonObject body) => Api.OrderWrite(store, null, body));
        app.MapPut(O + "Ib{id:long}Ie", (long id, JsonObject body) => Api.OrderWrite(store, id, body));
        app.MapPut(O + "Ib{id:long}Ic", async (long id, HttpRequest r) => Api.OrderReview(store, id, await Api.JsonBody(r)));
        app.MapDelete(O + "Ib{id:long}", (long id) => store.Remove("orders", id) ? Api.Ok(null) : Api.NotFound("orders", id));
        app.MapPost(O + "IS{ids}", (string ids) => Api.OrdersApprove(store, ids));
        app.MapPost(O + "IT", (JsonObject body) => Api.OrdersDelete(store, body));
        app.MapPost(O + "Ij", (HttpRequest r) => Api.OrderImport(store, r));
        app.MapPost(O + "IH{id:long}IR", (long id, JsonObject body) => Api.OrderContract(store, id, body));
        app.MapPost(O + "IU{id:long}IV", (long id, JsonObject body) => Api.OrderRecord(store, id, body));
        app.MapPost(O + "IO{id:long}IP", (long id, HttpRequest r) => Api.OrderUpload(store, id, r));
        app.MapGet(O + "IO{id:long}IP{key}", (long id, string key) => Api.OrderAttachmentFile(store, id, key));
        app.MapDelete(O + "IO{id:long}IP{key}IQ", (long id, string key) => Api.OrderAttachmentDelete(store, id, key));
    }
}
