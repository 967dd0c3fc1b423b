using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// The customer pages' calls beyond the record routes (Routes.Customers.cs): statistics, options,
/// claim, transfer, merge, import, files, business records, documents, company status and
/// contracts, on the "customers" collection and the customer* collections of seed/customer-pages.json.
/// </summary>
public static partial class Routes
{
    static void MapCustomerPages(WebApplication app, Store store)
    {
        app.MapGet("/api/customers/statistics", () => Api.Ok(Api.CustomerStatistics(store.All("customers").Where(row => row["isDelete"]?.GetValue<bool>() != true).ToList())));
        app.MapGet("/api/customers/contracts", (HttpRequest request) => Api.CustomerContracts(store, request.Query));
        app.MapGet("/s5d", () => Results.Json(Api.CustomerRows(store.All("customers"))));
        app.MapGet("/api/customers/claim-candidates", () => Results.Json(Api.CustomerRows(store.All("customers").Where(row => row["sales"] is null && row["isDelete"]?.GetValue<bool>() != true))));
        app.MapPost("/api/desktop/inventory/s5d{keyword}sa1{code}", (string keyword, string code) => store.All("customers").FirstOrDefault(row => (string?)row["customerCode"] == code) is { } row ? Api.Ok(store.Update("customers", (long)row["id"]!, new JsonObject { ["sales"] = keyword })) : Api.NotFound("customers", 0));
        app.MapDelete("/api/desktop/inventory/customers/{id:long}", (long id) => store.Remove("customers", id) ? Api.Ok(null) : Api.NotFound("customers", id));
        foreach (var path in new[] { "/ho", "/hp", "/hq", "/hr" }) app.MapGet(path, () => Api.Plain(Api.UserOptions(store)));
        app.MapGet("/ic", () => Api.Plain(Api.Array(store.All("customerAgents"))));
        foreach (var path in new[] { "/hj", "/hj{keyword}" }) app.MapGet(path, (string? keyword) => Api.Plain(Api.Array(Api.CustomersNamed(store, keyword))));
        foreach (var path in new[] { "/ie", "/ie{keyword}" }) app.MapGet(path, (string? keyword) => Api.Plain(Api.Array(Api.CustomersNamed(store, keyword).Where(row => Api.Number(row, "managerId") == 0))));
        app.MapPost("/if", (JsonObject body) => Api.Claim(store, Api.Number(body, "id")));
        app.MapPost("/hz", (JsonObject body) => Api.Transfer(store, body));
        app.MapPost("/id", (JsonObject body) => Api.Merge(store, body));
        app.MapPost("/hw", async (HttpRequest request) => Api.Import(store, (await request.ReadFormAsync()).Files["hv"]));
        app.MapPost("/ja{id:long}jb", async (long id, HttpRequest request) => Api.Upload(store, id, await request.ReadFormAsync()));
        app.MapGet("/gj{id:long}gK{fileId:long}", (long id, long fileId) => Api.CustomerFile(store, id, fileId));
        app.MapGet("/ns{id:long}nt", (long id) => Api.CustomerStats(store, id));
        app.MapGet("/jn{id:long}jo", (long id) => Api.Plain(Api.BusinessRecords(store, id)));
        app.MapGet("/jn{id:long}/documents/{archiveId:long}", (long id, long archiveId) => Api.Plain(Api.OfCustomer(store, "customerArchives", id).FirstOrDefault(row => Api.Number(row, "id") == archiveId)));
        app.MapPost("/jn{id:long}mz", (long id, JsonObject body) => Api.ReceivedDocumentLink(store, id, body));
        app.MapGet("/customer-documents/{id:long}", (long id) => store.Find("customerReceivedDocuments", id) is { } document ? Results.Text(document["content"]?.ToString() ?? "", "text/plain") : Api.NotFound("customerReceivedDocuments", id));
        app.MapPost("/api/customers/{id:long}/sales-fixed-commission", (long id, JsonObject body) => store.Update("customers", id, new JsonObject { ["salesFixedCommissionEnabled"] = body["salesFixedCommissionEnabled"]?.DeepClone() }) is null ? Api.NotFound("customers", id) : Api.Plain(new JsonObject { ["io"] = "st" }));
        app.MapPost("/OrderDate", (JsonObject body) => Api.SyncCompanyStatus(store, body));
    }
}
