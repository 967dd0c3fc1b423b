using System.Text.Json.Nodes;

namespace StandIn.Server;

/// <summary>
/// The routes of ClientApi's gateway parts (finance, expense requests and managed expenses, expiry
/// services, invoice tasks, payment applications). A server used directly is asked on the routes'
/// own names (/EffectiveXxxPath, /GongShangXxx, ...); a server address ending in /prod-api is the
/// shared gateway, whose owned (legacy) lists are answered under /prod-api.
/// </summary>
public static partial class Routes
{
    static void MapGateway(WebApplication app, Store store)
    {
        // Finance subjects, standard subjects, units, accounts, operators.
        app.MapGet("/EffectiveFinanceSubjectsPath", () => Api.GatewayRows(store.All("financeSubjects")));
        app.MapGet("/prod-api/financeManagement/queryFinanceCateList", (HttpRequest r) => Api.OwnedPage(store.All("financeSubjects"), Api.QueryFields(r)));
        app.MapGet("/EffectiveFinanceStandardSubjectsPath", () => Results.Json(new JsonObject { ["code"] = 200, ["msg"] = "ok", ["rows"] = Api.Array(store.All("financeStandardSubjects").Where(row => row["parentId"] is null)), ["children"] = Api.Array(store.All("financeStandardSubjects")) }));
        app.MapPost("/EffectiveFinanceStandardSubjectPath", async (HttpRequest r) => Api.AddStandardSubject(store, await Api.JsonBody(r)));
        app.MapPost("/EffectiveFinanceStandardSubjectMapPath", async (HttpRequest r) => Api.MapStandardSubjects(store, await Api.JsonBody(r)));
        app.MapGet("/financeManagement/company", () => Api.GatewayRows(store.All("financeUnits")));
        app.MapPost("/api/finance/units/{id:long}", async (long id, HttpRequest r) => id == 0 ? Api.Gateway(store.Add("financeUnits", new JsonObject { ["companyName"] = Api.FieldText(await Api.JsonBody(r), "companyName") })) : Api.GatewayFound("financeUnits", id, store.Update("financeUnits", id, new JsonObject { ["companyName"] = Api.FieldText(await Api.JsonBody(r), "companyName") })));
        app.MapDelete("/api/finance/units/{id:long}/remove", (long id) => store.Remove("financeUnits", id) ? Api.Gateway(null) : Api.GatewayError(404, $"financeUnits {id} not found"));
        app.MapGet("/EffectiveFinanceAccountsPath", () => Api.GatewayRows(store.All("financeAccounts")));
        app.MapGet("/prod-api/financeManagement/queryFinanceAccount", (HttpRequest r) => Api.OwnedPage(store.All("financeAccounts"), Api.QueryFields(r)));
        app.MapGet("/system/user/getUsersByDept/{departmentId:long}", (long departmentId) => Api.GatewayRows(store.All("users").Select(user => new JsonObject { ["userId"] = user["id"]?.DeepClone(), ["userName"] = user["name"]?.DeepClone(), ["status"] = Api.FieldInt(user, "status") == 1 ? "可用" : "停用" })));

        // Finance transactions, summaries, remarks, reconciliation drafts.
        app.MapPost("/EffectiveFinanceTransactionsPath", async (HttpRequest r) => { var f = await Api.JsonBody(r); return Api.FinanceList(store.All("financeTransactions").Where(row => Api.FieldIs(row, f, "type") && Api.FieldIs(row, f, "subjectId") && Api.FieldIs(row, f, "accountId") && Api.FieldIs(row, f, "operatorId") && Api.InDates(row, f, "entryDate") && Api.FieldHas(row, Api.FieldText(f, "keyword"), "entryNo", "subjectName", "accountName", "operatorName", "remark")), f); });
        app.MapGet("/EffectiveFinanceCanDeletePath", () => Api.Gateway(store.Settings["canDeleteFinanceRecords"]?.GetValue<bool>() ?? false));
        app.MapGet("/EffectiveFinanceSummaryPath", (HttpRequest r) => Api.FinanceSummary(store, Api.QueryFields(r)));
        app.MapGet("/api/finance/summary/sales", (HttpRequest r) => Api.SalesSummary(store, Api.QueryFields(r)));
        app.MapPost("/EffectiveFinanceSalesProfitPath", async (HttpRequest r) => Api.SalesAdjustment(store, await Api.JsonBody(r), "adjustProfit", "profit"));
        app.MapPost("/EffectiveFinancePayrollPath", async (HttpRequest r) => Api.SalesAdjustment(store, await Api.JsonBody(r), "adjustPayroll", "payroll"));
        app.MapPost("/EffectiveFinanceRemarksPath", async (HttpRequest r) => { var f = await Api.JsonBody(r); return Api.FinanceList(store.All("financeRemarks").Where(row => Api.FieldHas(row, Api.FieldText(f, "keyword"), "remark")), f); });
        app.MapGet("/EffectiveFinanceReconciliationDraftLastPath", () => Api.Gateway(store.All("financeReconciliationDrafts").LastOrDefault()));
        app.MapPost("/EffectiveFinanceReconciliationDraftSavePath", async (HttpRequest r) => { var draft = Api.WithFields(await Api.JsonBody(r), ("updatedAt", DateTime.Now)); Api.ClearRows(store, "financeReconciliationDrafts"); return Api.Gateway(store.Add("financeReconciliationDrafts", draft)); });
        app.MapPost("/EffectiveFinanceReconciliationDraftDeletePath", () => Api.Gateway(Api.ClearRows(store, "financeReconciliationDrafts")));
        app.MapPost("/EffectiveFinanceReconciliationVerifyPath", (HttpRequest r) => Api.ReconcileUpload(store, r));

        // Expense requests (a list answers the amount of all its matching requests) and managed expenses (POST to the expenses path lists with pageNum, else creates).
        app.MapPost("/EffectiveFinanceExpenseRequestsPath", async (HttpRequest r) => { var f = await Api.JsonBody(r); return Api.Gateway(Api.WithFields(Api.PageOf(Api.ExpenseRequests(store, f), f), ("totalAmount", Api.ExpenseRequestsAmount(store, f)))); });
        app.MapGet("/prod-api/flowFinance/legacy/expenseRequest/list", (HttpRequest r) => { var f = Api.QueryFields(r); return Api.OwnedPage(Api.ExpenseRequests(store, f), f, ("totalAmount", Api.ExpenseRequestsAmount(store, f))); });
        app.MapGet("/prod-api/flowFinance/legacy/expenseRequest/get", (long id) => Api.GatewayFound("expenseRequests", id, store.Find("expenseRequests", id)));
        app.MapGet("/EffectiveFinanceExpenseRequestGetPath", (long id) => Api.GatewayFound("expenseRequests", id, store.Find("expenseRequests", id)));
        app.MapGet("/EffectiveFinanceGetTotalPath", (HttpRequest r) => { var f = Api.QueryFields(r); return Api.Gateway(store.All("managedExpenses").Count(row => Api.FieldIs(row, f, "type") && Api.InDates(row, f, "expenseDate"))); });
        app.MapPost("/EffectiveFinanceManagedExpensesPath", async (HttpRequest r) => { var f = await Api.JsonBody(r); return f.ContainsKey("pageNum") ? Api.Gateway(Api.PageOf(store.All("managedExpenses").Where(row => Api.FieldIs(row, f, "type") && Api.InDates(row, f, "expenseDate")), f)["data"]!.DeepClone()) : store.Find("managedExpenseOrders", Api.FieldLong(f, "orderId") ?? 0) is { } order ? Api.Gateway(store.Add("managedExpenses", Api.WithFields(f, ("customerName", order["customerName"]?.DeepClone()), ("createdAt", Api.NowText())))) : Api.GatewayRefusal($"order {Api.FieldLong(f, "orderId")} not found"); });
        app.MapPost("/EffectiveFinanceManagedExpenseOrdersPath", async (HttpRequest r) => { var f = await Api.JsonBody(r); return Api.GatewayRows(store.All("managedExpenseOrders").Where(row => Api.FieldHas(row, Api.FieldText(f, "keyword"), "name", "customerName"))); });
        app.MapGet("/EffectiveFinanceManagedExpenseGetPath", (long id) => Api.GatewayFound("managedExpenses", id, store.Find("managedExpenses", id)));
        app.MapGet("/expense/list", (HttpRequest r) => Api.OwnedPage(store.All("managedExpenses"), Api.QueryFields(r)));

        // Expiry services: the list holds every matching service (the client pages it); an abandoned one is kept, under its own status.
        app.MapGet("/expense/ExpenseAccountService/StatisticalExpiryService", (HttpRequest r) => Api.GatewayRows(Api.ExpiryServices(store, Api.QueryFields(r))));
        app.MapGet("/ExpenseExpiryServiceFollow", (long archiveId) => Api.GatewayRows(store.All("expiryServiceFollows").Where(row => Api.FieldLong(row, "archiveId") == archiveId)));
        app.MapPost("/ExpenseExpiryServiceFollow", async (HttpRequest r) => { var f = await Api.JsonBody(r); return store.Update("expiryServices", Api.FieldLong(f, "archiveId") ?? 0, new JsonObject { ["isFollowing"] = true }) is not null ? Api.Gateway(store.Add("expiryServiceFollows", new JsonObject { ["archiveId"] = Api.FieldLong(f, "archiveId"), ["date"] = Api.NowText(), ["content"] = Api.FieldText(f, "content"), ["operatorName"] = Api.SignedInUser(store)["name"]?.DeepClone() })) : Api.GatewayError(404, $"expiryServices {Api.FieldLong(f, "archiveId")} not found"); });
        app.MapPost("/ExpenseExpiryServiceAbandon", (long archiveId) => store.Update("expiryServices", archiveId, new JsonObject { ["abandoned"] = true }) is not null ? Api.Gateway(null) : Api.GatewayError(404, $"expiryServices {archiveId} not found"));

        // Invoice tasks: the list holds every matching task (the client pages it).
        app.MapPost("/GongShangTaskList", async (HttpRequest r) => { var f = await Api.JsonBody(r); return Api.GatewayRows(store.All("invoiceTasks").Where(row => Api.FieldIs(row, f, "status") && Api.FieldHas(row, Api.FieldText(f, "keyword"), "buyerName", "orderNo", "invoiceNumber"))); });
        app.MapGet("/GongShangTask", (long taskId) => Api.GatewayFound("invoiceTasks", taskId, store.Find("invoiceTasks", taskId)));
        app.MapPost("/GongShangPreview", async (HttpRequest r) => { var f = await Api.JsonBody(r); return Api.Gateway(Api.InvoicePreview(Api.FieldText(f, "rawText"), Api.FieldText(f, "companyName"))); });
        app.MapPost("/GongShangTasks", async (HttpRequest r) => { var f = await Api.JsonBody(r); return Api.Gateway(store.Add("invoiceTasks", new JsonObject { ["buyerName"] = Api.FieldText(f, "companyName") ?? "", ["orderNo"] = Api.FieldText(f, "orderNo") ?? "", ["totalAmount"] = Api.InvoicePreview(Api.FieldText(f, "rawText"), null)["totalAmount"]!.DeepClone(), ["status"] = "pending", ["createdAt"] = Api.NowText(), ["invoiceNumber"] = "", ["invoiceDate"] = "", ["rawText"] = Api.FieldText(f, "rawText") })); });
        app.MapPost("/GongShangTaskRetry", (long id) => Api.GatewayFound("invoiceTasks", id, store.Update("invoiceTasks", id, new JsonObject { ["status"] = "pending" })));

        // Payment applications, their orders (the stored orders), accounts, actions and attachments (POST to the list path with pageNum lists, else creates).
        app.MapPost("/EffectivePaymentApplicationsPath", async (HttpRequest r) => { var f = await Api.JsonBody(r); return f.ContainsKey("pageNum") ? Api.PaymentApplications(store, f) : Api.CreatePaymentApplication(store, f); });
        app.MapPost("/EffectivePaymentOrdersPath", () => Api.GatewayRows(Api.PaymentOrders(store)));
        app.MapGet("/EffectivePaymentAccountsPath", () => Api.GatewayRows(store.All("financeAccounts").Select(row => new JsonObject { ["id"] = row["id"]?.DeepClone(), ["name"] = row["name"]?.DeepClone(), ["type"] = row["type"]?.DeepClone(), ["balance"] = row["amount"]?.DeepClone() })));
        app.MapGet("/apU", () => Api.Ok(Api.Array(store.All("financeAccounts").Select(row => new JsonObject { ["id"] = row["id"]?.DeepClone(), ["name"] = row["name"]?.DeepClone(), ["type"] = row["type"]?.DeepClone(), ["balance"] = row["amount"]?.DeepClone() }))));
        app.MapGet("/apW", () => Api.Ok(Api.Array(Api.PaymentOrders(store))));
        app.MapGet("/EffectivePaymentApplicationGetPath", (long id) => Api.PaymentDetail(store, id));
        app.MapPost("/EffectivePaymentApplicationUpdatePath", async (HttpRequest r) => { var f = await Api.JsonBody(r); return Api.GatewayFound("paymentApplications", Api.FieldLong(f, "id") ?? 0, store.Update("paymentApplications", Api.FieldLong(f, "id") ?? 0, new JsonObject { ["orderId"] = Api.FieldLong(f, "orderId"), ["paymentTerm"] = Api.FieldInt(f, "paymentTerm"), ["amount"] = Api.FieldMoney(f, "amount"), ["accountId"] = Api.FieldLong(f, "accountId"), ["remark"] = Api.FieldText(f, "remark"), ["payDate"] = Api.FieldText(f, "payDate") })); });
        app.MapPost("/EffectivePaymentApplicationCancelPath", (long id) => Api.PaymentAction(store, id, "cancelled", "cancel", null));
        app.MapPost("/EffectivePaymentApplicationRemovePath", (long id) => store.Remove("paymentApplications", id) ? Api.Gateway(null) : Api.GatewayError(404, $"paymentApplications {id} not found"));
        app.MapPost("/EffectivePaymentApprovePath", async (HttpRequest r) => { var f = await Api.JsonBody(r); return Api.PaymentAction(store, Api.FieldLong(f, "id") ?? 0, "approved", "approve", Api.FieldText(f, "remarks"), ("approvedAt", Api.NowText())); });
        app.MapPost("/prod-api/api/finance/payment-applications/reject", (long id, string? remarks) => Api.PaymentAction(store, id, "rejected", "reject", remarks));
        app.MapPost("/EffectivePaymentBatchApprovePath", async (HttpRequest r) => Api.BatchApprove(store, await Api.JsonBody(r)));
        app.MapPost("/EffectivePaymentPayPath", async (HttpRequest r) => { var f = await Api.JsonBody(r); return Api.PaymentAction(store, Api.FieldLong(f, "id") ?? 0, "paid", "pay", Api.FieldText(f, "remarks"), ("paidAt", Api.FieldText(f, "date")), ("canCancel", false), ("accountId", Api.FieldLong(f, "accountId")), ("accountName", Api.FieldText(store.Find("financeAccounts", Api.FieldLong(f, "accountId") ?? 0) ?? new JsonObject(), "name"))); });
        app.MapPost("/EffectivePaymentUploadPath", (HttpRequest r) => Api.UploadPaymentAttachment(store, r));
        app.MapGet("/EffectivePaymentAttachmentPath", (HttpRequest r) => Api.PaymentAttachment(store, Api.QueryFields(r)));
    }
}
