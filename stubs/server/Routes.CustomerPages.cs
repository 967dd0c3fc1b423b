using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// The customer pages' own calls (the claim rows and candidates, the statistics and the code
/// claim), on the "customers" collection that the customer record routes also keep.
/// </summary>
public static partial class Routes
{
    static void MapCustomerPages(WebApplication app, Store store)
    {
        app.MapGet("/api/customers/statistics", () => Api.Ok(Api.CustomerStatistics(store.All("customers").Where(row => row["isDelete"]?.GetValue<bool>() != true).ToList())));
        app.MapGet("/s5d", () => Results.Json(Api.CustomerRows(store.All("customers"))));
        app.MapGet("/api/customers/claim-candidates", () => Results.Json(Api.CustomerRows(store.All("customers").Where(row => row["sales"] is null && row["isDelete"]?.GetValue<bool>() != true))));
        app.MapPost("/s5d{keyword}sa1{code}", (string keyword, string code) => store.All("customers").FirstOrDefault(row => (string?)row["customerCode"] == code) is { } row ? Api.Ok(store.Update("customers", (long)row["id"]!, new JsonObject { ["sales"] = keyword })) : Api.NotFound("customers", 0));
    }
}
