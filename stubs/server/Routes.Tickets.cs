using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// Routes of the ticket pages that the core, F2 and logistics-info parts do not answer: the pools
/// and the handling summary (ClientApi.UserManagement), the sub-ticket split/delete/tracking requests
/// (ClientApi.CustomerManagement), the workflow steps and value updates (ClientApi.Tickets), the attachment download
/// (its route pieces aOi/aOf are the client's getters, which return their own names) and the
/// case-writing uploads; plus the ticket.* and case SQL operations. The employee list is the
/// inventory root's one endpoint (Routes.Expenses.cs), the roles the system area's.
/// </summary>
public static partial class Routes
{
    const string Sub = "/api/logistics-info/sub-tickets/{id:long}";

    static void MapTickets(WebApplication app, Store store)
    {
        Api.AddTicketOperations(store);
        app.MapGet("/api/client/tickets/board", (string? mode) => Api.TicketBoard(store, mode));
        app.MapGet("/api/client/summary/ticket-handling", () => Api.TicketHandling(store));
        app.MapPost("/api/client/sub-tickets/{id:long}/split", (long id, JsonObject body) => Api.SplitSubTicket(store, id, body));
        app.MapPost("/api/client/sub-tickets/{id:long}/delete", (long id) => Api.RemoveSubTicket(store, id));
        app.MapPost("/api/client/sub-tickets/{id:long}/tracking", (long id, JsonObject body) => Api.SubTicketStep(store, id, "tracking", body));
        app.MapPost(Sub + "/receive", (long id, JsonObject body) => Api.SubTicketStep(store, id, "receive", body));
        app.MapPost(Sub + "/withdraw", (long id, JsonObject body) => Api.SubTicketStep(store, id, "withdraw", body));
        app.MapPost(Sub + "/status", (long id, JsonObject body) => Api.SubTicketStep(store, id, "status", body));
        app.MapPost(Sub + "/approve-start", (long id, JsonObject body) => Api.SubTicketStep(store, id, "approve-start", body));
        app.MapPost(Sub + "/reject-start", (long id, JsonObject body) => Api.SubTicketStep(store, id, "reject-start", body));
        app.MapPost(Sub, (long id, JsonObject body) => Api.SubTicketStep(store, id, "values", body));
        app.MapGet("/aOi{subTicketId:long}aOf{id:long}", (long subTicketId, long id) => Api.FileContent(store, "ticketAttachments", id));
        app.MapPost("/gi", (HttpRequest request, JsonObject body) => Api.CaseUploadTicket(store, request, body, false));
        app.MapPost("/gx", (HttpRequest request, JsonObject body) => Api.CaseUploadTicket(store, request, body, true));
        app.MapPost("/stand-in/case-uploads", (HttpRequest request) => Api.CaseUpload(store, request));
    }
}
