using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// The logistics-info routes (IntegratedManagement.Client.cs): expense requests and their files,
/// finance remarks, subjects, accounts and records, receivables and their statements, ticket
/// types, tickets, sub-tickets and their attachments. The customer search it also calls is
/// GET /api/customers of the customer routes.
/// </summary>
public static partial class Routes
{
    static void MapLogisticsInfo(WebApplication app, Store store)
    {
        const string L = "/api/logistics-info";
        app.MapGet("/api/orders", (long customerId, string? keyword, int? limit) => Api.Ok(Api.Array(Api.LogiMatching(store.All("orders").Where(row => row["customerId"]?.GetValue<long>() == customerId), keyword, "name", "code").Take(limit ?? 50))));
        app.MapPost(L + "/upload", (HttpRequest request) => Api.Upload(store, request));
        app.MapGet(L + "/files/{id:long}", (long id) => Api.FileContent(store, "uploads", id));
        app.MapPost("/api/expense/upload", (JsonArray files) => Api.Ok(Api.Array(files.OfType<JsonObject>().Select(file => store.Add("expenseUploads", file.DeepClone().AsObject())))));
        app.MapPost(L + "/expense-requests", (JsonObject body) => Api.LogiAdd(store, "expenseRequests", Api.NewExpenseRequest(store, body)));
        app.MapPost(L + "/expense-requests/{id:long}", (long id, JsonObject body) => Api.LogiChange(store, "expenseRequests", id, body.ContainsKey("subjectId") ? Api.WithSubjectName(store, body) : body));
        app.MapDelete(L + "/expense-requests/{id:long}", (long id) => Api.LogiRemove(store, "expenseRequests", id));
        app.MapPost(L + "/approve", (JsonObject body) => Api.ExpenseStep(store, body, payment: false));
        app.MapPost(L + "/pay", (JsonObject body) => Api.ExpenseStep(store, body, payment: true));
        app.MapPost(L + "/finance-remarks", (JsonObject body) => Api.LogiAdd(store, "financeRemarks", body));
        app.MapPost(L + "/finance-remarks/{id:long}", (long id, JsonObject body) => Api.LogiChange(store, "financeRemarks", id, body));
        app.MapDelete(L + "/finance-remarks/{id:long}", (long id) => Api.LogiRemove(store, "financeRemarks", id));
        app.MapPost(L + "/finance/receivables/list", (JsonObject query) => Api.ReceivableList(store, query));
        app.MapGet(L + "/finance/receivables/{id:long}", (long id) => Api.LogiFind(store, "receivables", id));
        app.MapPut(L + "/finance/receivables/{id:long}/remarks", (long id, JsonObject body) => Api.LogiChange(store, "receivables", id, body));
        app.MapGet(L + "/finance/receivables/customer-ranking", () => Api.ReceivableRanking(store));
        app.MapGet(L + "/finance/receivables/customer-bills", (long ledgerId) => Api.CustomerBills(store, ledgerId));
        app.MapGet(L + "/finance/receivables/statements/{id:long}", (long id) => Api.Statement(store, id));
        app.MapGet("/api/receivables/statement-preview", (long customerId) => Api.StatementPreview(store, customerId));
        app.MapPost("/api/receivables", (JsonObject body) => Api.CreateStatement(store, body));
        app.MapPost("/api/receivables/settlement-applications", (JsonObject body) => Api.SettlementApplications(store, body));
        app.MapPost("/api/receivables/{id:long}/confirm", (long id) => Api.StatementStep(store, id, settle: false));
        app.MapPost("/api/receivables/{id:long}/settle", (long id) => Api.StatementStep(store, id, settle: true));
        app.MapGet(L + "/finance/subjects", () => Api.Ok(Api.Array(store.All("financeSubjects"))));
        app.MapPost(L + "/finance/subjects", (JsonObject body) => Api.LogiAdd(store, "financeSubjects", body));
        app.MapPost(L + "/finance/subjects/{id:long}", (long id, JsonObject body) => Api.LogiChange(store, "financeSubjects", id, body));
        app.MapDelete(L + "/finance/subjects/{id:long}", (long id) => Api.LogiRemove(store, "financeSubjects", id));
        app.MapPost(L + "/finance/subjects/batch-delete", (JsonObject body) => Api.Ok(new JsonObject { ["deleted"] = (body["ids"] as JsonArray ?? new JsonArray()).Count(id => store.Remove("financeSubjects", id?.GetValue<long>() ?? 0)) }));
        app.MapPost(L + "/finance/accounts", (JsonObject body) => Api.LogiAdd(store, "financeAccounts", Api.FinanceAccount(body, created: true)));
        app.MapPost(L + "/finance/accounts/{id:long}", (long id, JsonObject body) => Api.LogiChange(store, "financeAccounts", id, Api.FinanceAccount(body, created: false)));
        app.MapDelete(L + "/finance/accounts/{id:long}", (long id) => Api.LogiRemove(store, "financeAccounts", id));
        app.MapPost(L + "/finance/records", (JsonObject body) => Api.LogiAdd(store, "financeTransactions", Api.FinanceRecord(store, body)));
        app.MapPost(L + "/finance/records/{id:long}", (long id, JsonObject body) => Api.LogiChange(store, "financeTransactions", id, Api.FinanceRecord(store, body)));
        app.MapDelete(L + "/finance/records/{id:long}", (long id) => Api.LogiRemove(store, "financeTransactions", id));
        app.MapGet("/api/ticket-types", (string? keyword, int? page, int? limit) => Api.LogiPage(Api.LogiMatching(store.All("ticketTypes"), keyword, "name"), page ?? 1, limit ?? 200));
        app.MapPost(L + "/ticket-types", (JsonObject body) => Api.Ok(store.Add("ticketTypes", Api.TicketType(store, body))));
        app.MapPost(L + "/ticket-types/{id:long}", (long id, JsonObject body) => Api.LogiChange(store, "ticketTypes", id, Api.TicketType(store, body)));
        app.MapGet(L + "/ticket-types/{id:long}/completion-fields", (long id) => store.Find("ticketTypes", id) is { } type ? Api.Ok(type["completionFields"]?.DeepClone() ?? new JsonArray()) : Api.NotFound("ticketTypes", id));
        app.MapDelete(L + "/ticket-types/{id:long}", (long id) => Api.LogiRemove(store, "ticketTypes", id));
        app.MapPost(L + "/tickets", (JsonObject body) => Api.CreateTicket(store, body));
        app.MapPost(L + "/tickets/{id:long}/sub-tickets", (long id, JsonObject body) => Api.AddSubTicket(store, id, body));
        app.MapMethods(L + "/tickets/{id:long}/classification", ["PATCH"], (long id, JsonObject body) => Api.LogiChange(store, "tickets", id, body));
        app.MapPost(L + "/tickets/{id:long}", (long id, JsonObject body) => Api.LogiChange(store, "tickets", id, body));
        app.MapDelete(L + "/tickets/{id:long}", (long id) => Api.LogiRemove(store, "tickets", id));
        app.MapPost(L + "/tickets/{id:long}/{action}", (long id, string action, JsonObject body) => Api.TicketAction(store, "tickets", id, action, body));
        app.MapPost(L + "/sub-tickets/{id:long}/{action}", (long id, string action, JsonObject body) => Api.TicketAction(store, "subTickets", id, action, body));
        app.MapGet(L + "/sub-tickets/{id:long}/attachments", (long id) => Api.Attachments(store, id));
        app.MapPost(L + "/sub-tickets/{id:long}/attachments", async (long id, bool? completionFile, HttpRequest request) => Api.Ok(Api.Array(await Api.StoreFiles(store, "ticketAttachments", request, new JsonObject { ["subTicketId"] = id, ["completionFile"] = completionFile == true, ["uploadedBy"] = 1 }))));
        app.MapDelete(L + "/sub-tickets/{subTicketId:long}/attachments/{id:long}", (long subTicketId, long id) => Api.LogiRemove(store, "ticketAttachments", id));
        app.MapGet(L + "/sub-tickets/{subTicketId:long}/attachments/{id:long}/download", (long subTicketId, long id) => Api.FileContent(store, "ticketAttachments", id));
    }
}
