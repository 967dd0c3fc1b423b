namespace StandIn.Server;

/// <summary>The inventory and order-sale areas of the REST helpers (envelope {code, message, data}).</summary>
public static partial class Routes
{
    static void MapInventory(WebApplication app, Store store)
    {
        foreach (var area in new[] { "/api/desktop/inventory", "/api/desktop/order-sales" })
            app.MapGet(area + "/lookups", (string? kind, string? keyword) => Api.Lookups(store, kind, keyword));
    }
}
