namespace StandIn.Server;

/// <summary>
/// The finance books' route of the print service: the bank sheet imported as CSV for the
/// reconciliation (the same check as the gateway's reconciliation route).
/// </summary>
public static partial class Routes
{
    static void MapFinanceBooks(WebApplication app, Store store)
    {
        app.MapPost("/api/print/finance-reconciliation/import-csv", (HttpRequest r) => Api.ReconcileUpload(store, r));
    }
}
