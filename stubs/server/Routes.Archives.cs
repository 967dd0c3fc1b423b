using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// The service-archive area (ServiceArchivePage and its dialogs, ArchiveCategoryPage,
/// ReportBusinessPage, ReceivedDocumentPage), on the collections of seed/archives.json. The expiry
/// follow-up (ExpiryServicesPage) is answered by the gateway routes (Routes.Gateway.cs). Paths are as the client requests them: the REST helpers send a path that is
/// not an api route under /api/desktop/inventory (or /api/desktop/order-sales), its hidden parts
/// under their names.
/// </summary>
public static partial class Routes
{
    static void MapArchives(WebApplication app, Store store)
    {
        const string I = "/api/desktop/inventory";
        // archive categories, fields and ticket mappings
        app.MapGet(I + "eM", () => Api.Ok(store.Settings["archivePermissions"]!.DeepClone()));
        app.MapGet(I + "eN", () => Api.ArchiveCategories(store));
        app.MapGet(I + "eW{id:long}eX", (long id) => Api.Ok(Api.CategoryFieldsOf(store, id)));
        app.MapGet(I + "eU", () => Api.TicketMappings(store));
        app.MapGet(I + "eV", () => Api.Ok(Api.Array(store.All("archiveFieldOptions"))));
        app.MapPost(I + "eY", (JsonObject body) => Api.SaveArchiveCategory(store, null, body));
        app.MapPut(I + "eZ{id:long}", (long id, JsonObject body) => Api.SaveArchiveCategory(store, id, body));
        app.MapDelete(I + "eZ{id:long}", (long id) => Api.DeleteArchiveCategory(store, id));
        // archives: list, options, detail and its changes, files
        app.MapGet(I + "fn{rest}", (HttpRequest request) => Api.ArchiveList(store, request));
        app.MapGet(I + "eT", () => Api.Ok(Api.Array(store.All("archiveManagers"))));
        app.MapGet(I + "eS", () => Api.Ok(Api.Array(store.All("archiveManagers").Where(row => row["accountant"]?.GetValue<bool>() == true))));
        app.MapGet(I + "eP{rest}", (HttpRequest request) => Api.ArchiveCustomers(store, Api.Parts(request, "inventoryeP")));
        app.MapGet(I + "eQ{id:long}eR", (long id) => Api.Ok(Api.Array(store.All("archiveOrders").Where(row => Api.Number(row, "customerId") == id))));
        app.MapGet("/api/archives/{id:long}", (long id, HttpRequest request) => Api.ArchiveDetail(store, request, id));
        app.MapPost("/api/archives", (JsonObject body) => Api.SaveArchive(store, null, body));
        app.MapPut("/api/archives/{id:long}", (long id, JsonObject body) => Api.SaveArchive(store, id, body));
        app.MapDelete("/api/archives/{id:long}", (long id) => Api.DeleteArchive(store, id));
        app.MapGet("/api/archives/{id:long}/renewal-orders", (long id) => Api.RenewalOrders(store, id));
        app.MapPost("/api/archives/{id:long}/renewals", (long id, JsonObject body) => Api.Renew(store, id, body));
        app.MapPost("/api/archives/{id:long}/remarks", (long id, JsonObject body) => Api.Remark(store, id, body));
        app.MapPost("/api/archives/{id:long}/official-documents", (long id, HttpRequest request) => Api.OfficialDocument(store, id, request));
        app.MapGet("/archive-files/{id:long}", (long id) => Api.ArchiveFile(store, id));
        // imports, gazettes and trademark syncs
        app.MapGet(I + "fq", () => Api.Ok(new JsonObject { ["fp"] = store.Settings["importAgency"]?.DeepClone() }));
        app.MapPost("/api/desktop/order-salesfr", (HttpRequest request) => Api.ImportArchives(store, request));
        app.MapPost(I + "frft{rest}", (HttpRequest request) => Api.ImportTrademark(store, Api.Parts(request, "inventoryfrft")));
        app.MapPost("/api/archives/import-batches", () => Api.ImportLastSheet(store));
        app.MapGet("/api/archives/import-batches/{id:guid}", (Guid id) => Api.ImportStatus(store, id));
        app.MapPost("/api/archives/gazettes", (JsonObject body) => Api.Gazettes(store, body));
        app.MapPost(I + "fu", () => Api.SyncTrademarks(store));
        app.MapPost(I + "fv", (JsonObject body) => Api.SyncTrademark(store, body));
        app.MapGet(I + "fv{archiveId:long}fx{jobId}", (long archiveId, string jobId) => Api.SyncStatus(store, archiveId, jobId));
        // business reports and their categories
        app.MapGet(I + "eG", () => Api.ReportConfiguration(store));
        app.MapPost(I + "eI", (JsonObject body) => Api.SaveReportCategory(store, null, body));
        app.MapPut(I + "eJ{id:long}", (long id, JsonObject body) => Api.SaveReportCategory(store, id, body));
        app.MapDelete(I + "eK{id:long}", (long id) => Api.DeleteReportCategory(store, id));
        app.MapGet("/api/business-reports", (HttpRequest request) => Api.BusinessReports(store, request.Query));
        app.MapPost("/api/business-reports", (JsonObject body) => Api.SaveReport(store, null, body));
        app.MapPut("/api/business-reports/{id:long}", (long id, JsonObject body) => Api.SaveReport(store, id, body));
        app.MapPost("/api/business-reports/batch", (JsonObject body) => Api.BatchReports(store, body));
        app.MapDelete("/api/business-reports/{id:long}", (long id) => store.Remove("businessReports", id) ? Api.Ok(null) : Api.NotFound("businessReports", id));
        app.MapPut(I + "eL{id:long}", (long id, JsonObject body) => Api.ReportCell(store, id, body));
        // received documents
        app.MapGet("/api/received-documents", (HttpRequest request) => Api.ReceivedDocuments(store, request));
        app.MapPost("/api/received-documents/batch", (JsonObject body) => Api.BatchDocuments(store, body));
        app.MapPut("/api/received-documents/{id}", (string id, JsonObject body) => Api.UpdateDocument(store, id, body));
        app.MapDelete("/api/received-documents/{id}", (string id, string? archiveId) => Api.DeleteDocument(store, id, long.TryParse(archiveId, out var archive) ? archive : null));
    }
}
