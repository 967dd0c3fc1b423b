using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// The inventory and order-sale areas of the REST helpers (envelope {code, message, data}); both
/// read the same data. Qf is the client's upload route getter, which returns its own name.
/// </summary>
public static partial class Routes
{
    static void MapInventory(WebApplication app, Store store)
    {
        foreach (var area in new[] { "/api/desktop/inventory", "/api/desktop/order-sales" })
        {
            app.MapGet(area + "/lookups", (string? kind, string? keyword) => Api.Lookups(store, kind, keyword));
            app.MapGet(area + "/metadata", () => Api.InventoryCatalog(store));
            app.MapPost(area + "/products", (HttpRequest request, JsonObject body) => Api.Products(store, request, body));
            app.MapPost(area + "/sale-products", (JsonObject query) => Api.SaleProducts(store, query));
            app.MapPost(area + "/balances", (JsonObject query) => Api.Balances(store, query));
            app.MapPost(area + "/movements", (JsonObject query) => Api.Movements(store, query));
            app.MapGet(area + "/sources", (string? kind, string? keyword, string? from, string? to) => Api.InventorySources(store, kind, keyword, from, to));
            app.MapGet(area + "/sources/{id:long}/lines", (long id, string? kind) => Api.InventorySourceLines(store, id, kind));
            app.MapPost(area + "/operations", (JsonObject input) => Api.CreateInventoryOperation(store, input));
            app.MapPost(area + "/quick-customer", (JsonObject body) => Api.QuickInventoryCustomer(store, body));
            app.MapPost(area + "Qf", (HttpRequest request) => Api.UploadInventoryFile(store, request));
        }
    }
}
