namespace StandIn.Server;

/// <summary>The inventory and order-sale areas of the REST helpers (envelope {code, message, data}).</summary>
public static partial class Routes
{
    static void MapInventory(WebApplication app, Store store)
    {
        foreach (var area in new[] { "/api/desktop/inventory", "/api/desktop/order-sales" })
            app.MapGet(area + "/lookups", (string? kind, string? keyword) => Api.Lookups(store, kind, keyword));
        // The area's root with a year is the finance ledger (GetFinanceLedgerAsync sends "?year=" as a fragment).
        app.MapGet("/api/desktop/inventory", (int year) => Api.Ok(Api.Ledger(store, year)));
    }
}
