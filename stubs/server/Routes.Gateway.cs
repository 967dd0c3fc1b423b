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
        app.MapGet("/prod-api/financeManagement/queryFinanceCateList", (HttpRequest r) => Api.OwnedPage(store.All("financeSubjects"), Api.Query(r)));
        app.MapGet("/EffectiveFinanceStandardSubjectsPath", () => Results.Json(new JsonObject { ["code"] = 200, ["msg"] = "ok", ["rows"] = Api.Array(store.All("financeStandardSubjects").Where(row => row["parentId"] is null)), ["children"] = Api.Array(store.All("financeStandardSubjects")) }));
        app.MapPost("/EffectiveFinanceStandardSubjectPath", async (HttpRequest r) => Api.AddStandardSubject(store, await Api.Body(r)));
        app.MapPost("/EffectiveFinanceStandardSubjectMapPath", async (HttpRequest r) => Api.MapStandardSubjects(store, await Api.Body(r)));
        app.MapGet("/financeManagement/company", () => Api.GatewayRows(store.All("financeUnits")));
        app.MapPost("/api/finance/units/{id:long}", async (long id, HttpRequest r) => id == 0 ? Api.Gateway(store.Add("financeUnits", new JsonObject { ["companyName"] = Api.Text(await Api.Body(r), "companyName") })) : Api.GatewayFound("financeUnits", id, store.Update("financeUnits", id, new JsonObject { ["companyName"] = Api.Text(await Api.Body(r), "companyName") })));
        app.MapDelete("/api/finance/units/{id:long}/remove", (long id) => store.Remove("financeUnits", id) ? Api.Gateway(null) : Api.GatewayError(404, $"financeUnits {id} not found"));
        app.MapGet("/EffectiveFinanceAccountsPath", () => Api.GatewayRows(store.All("financeAccounts")));
        app.MapGet("/prod-api/financeManagement/queryFinanceAccount", (HttpRequest r) => Api.OwnedPage(store.All("financeAccounts"), Api.Query(r)));
        app.MapGet("/system/user/getUsersByDept/{departmentId:long}", (long departmentId) => Api.GatewayRows(store.All("users").Select(user => new JsonObject { ["userId"] = user["id"]?.DeepClone(), ["userName"] = user["name"]?.DeepClone(), ["status"] = Api.Int(user, "status") == 1 ? "可用" : "停用" })));

        // Finance transactions, summaries, remarks, reconciliation drafts.
        app.MapPost("/EffectiveFinanceTransactionsPath", async (HttpRequest r) => { var f = await Api.Body(r); return Api.FinanceList(store.All("financeTransactions").Where(row => Api.Is(row, f, "type") && Api.Is(row, f, "subjectId") && Api.Is(row, f, "accountId") && Api.Is(row, f, "operatorId") && Api.InDates(row, f, "entryDate") && Api.Has(row, Api.Text(f, "keyword"), "entryNo", "subjectName", "accountName", "operatorName", "remark")), f); });
        app.MapGet("/EffectiveFinanceCanDeletePath", () => Api.Gateway(store.Settings["canDeleteFinanceRecords"]?.GetValue<bool>() ?? false));
        app.MapGet("/EffectiveFinanceSummaryPath", (HttpRequest r) => Api.FinanceSummary(store, Api.Query(r)));
        app.MapGet("/api/finance/summary/sales", (HttpRequest r) => Api.SalesSummary(store, Api.Query(r)));
        app.MapPost("/EffectiveFinanceSalesProfitPath", async (HttpRequest r) => Api.SalesAdjustment(store, await Api.Body(r), "adjustProfit", "profit"));
        app.MapPost("/EffectiveFinancePayrollPath", async (HttpRequest r) => Api.SalesAdjustment(store, await Api.Body(r), "adjustPayroll", "payroll"));
        app.MapPost("/EffectiveFinanceRemarksPath", async (HttpRequest r) => { var f = await Api.Body(r); return Api.FinanceList(store.All("financeRemarks").Where(row => Api.Has(row, Api.Text(f, "keyword"), "remark")), f); });
        app.MapGet("/EffectiveFinanceReconciliationDraftLastPath", () => Api.Gateway(store.All("financeReconciliationDrafts").LastOrDefault()));
        app.MapPost("/EffectiveFinanceReconciliationDraftSavePath", async (HttpRequest r) => { var draft = Api.With(await Api.Body(r), ("updatedAt", DateTime.Now)); Api.Clear(store, "financeReconciliationDrafts"); return Api.Gateway(store.Add("financeReconciliationDrafts", draft)); });
        app.MapPost("/EffectiveFinanceReconciliationDraftDeletePath", () => Api.Gateway(Api.Clear(store, "financeReconciliationDrafts")));

        // Expense requests and managed expenses (POST to the expenses path lists with pageNum, else creates).
        app.MapPost("/EffectiveFinanceExpenseRequestsPath", async (HttpRequest r) => { var f = await Api.Body(r); return Api.Gateway(Api.PageOf(Api.ExpenseRequests(store, f), f)); });
        app.MapGet("/prod-api/flowFinance/legacy/expenseRequest/list", (HttpRequest r) => { var f = Api.Query(r); return Api.OwnedPage(Api.ExpenseRequests(store, f), f); });
        app.MapGet("/prod-api/flowFinance/legacy/expenseRequest/get", (long id) => Api.GatewayFound("expenseRequests", id, store.Find("expenseRequests", id)));
        app.MapGet("/EffectiveFinanceExpenseRequestGetPath", (long id) => Api.GatewayFound("expenseRequests", id, store.Find("expenseRequests", id)));
        app.MapGet("/EffectiveFinanceGetTotalPath", (HttpRequest r) => { var f = Api.Query(r); return Api.Gateway(store.All("managedExpenses").Count(row => Api.Is(row, f, "type") && Api.InDates(row, f, "expenseDate"))); });
        app.MapPost("/EffectiveFinanceManagedExpensesPath", async (HttpRequest r) => { var f = await Api.Body(r); return f.ContainsKey("pageNum") ? Api.Gateway(Api.PageOf(store.All("managedExpenses").Where(row => Api.Is(row, f, "type") && Api.InDates(row, f, "expenseDate")), f)["data"]!.DeepClone()) : store.Find("managedExpenseOrders", Api.Long(f, "orderId") ?? 0) is { } order ? Api.Gateway(store.Add("managedExpenses", Api.With(f, ("customerName", order["customerName"]?.DeepClone()), ("createdAt", Api.Today())))) : Api.GatewayRefusal($"order {Api.Long(f, "orderId")} not found"); });
        app.MapPost("/EffectiveFinanceManagedExpenseOrdersPath", async (HttpRequest r) => { var f = await Api.Body(r); return Api.GatewayRows(store.All("managedExpenseOrders").Where(row => Api.Has(row, Api.Text(f, "keyword"), "name", "customerName"))); });
        app.MapGet("/EffectiveFinanceManagedExpenseGetPath", (long id) => Api.GatewayFound("managedExpenses", id, store.Find("managedExpenses", id)));
        app.MapGet("/expense/list", (HttpRequest r) => Api.OwnedPage(store.All("managedExpenses"), Api.Query(r)));

        // Expiry services: the list holds every matching service (the client pages it).
        app.MapGet("/expense/ExpenseAccountService/StatisticalExpiryService", (HttpRequest r) => { var f = Api.Query(r); return Api.GatewayRows(store.All("expiryServices").Where(row => Api.Has(row, Api.Text(f, "keyword"), "name", "companyName", "applicant", "applicationNumber") && Api.Is(row, f, "managerId"))); });
        app.MapGet("/ExpenseExpiryServiceFollow", (long archiveId) => Api.GatewayRows(store.All("expiryServiceFollows").Where(row => Api.Long(row, "archiveId") == archiveId)));
        app.MapPost("/ExpenseExpiryServiceFollow", async (HttpRequest r) => { var f = await Api.Body(r); return store.Update("expiryServices", Api.Long(f, "archiveId") ?? 0, new JsonObject { ["isFollowing"] = true }) is not null ? Api.Gateway(store.Add("expiryServiceFollows", new JsonObject { ["archiveId"] = Api.Long(f, "archiveId"), ["date"] = Api.Today(), ["content"] = Api.Text(f, "content"), ["operatorName"] = store.All("users").FirstOrDefault()?["name"]?.DeepClone() })) : Api.GatewayError(404, $"expiryServices {Api.Long(f, "archiveId")} not found"); });
        app.MapPost("/ExpenseExpiryServiceAbandon", (long archiveId) => store.Remove("expiryServices", archiveId) ? Api.Gateway(null) : Api.GatewayError(404, $"expiryServices {archiveId} not found"));

        // Invoice tasks: the list holds every matching task (the client pages it).
        app.MapPost("/GongShangTaskList", async (HttpRequest r) => { var f = await Api.Body(r); return Api.GatewayRows(store.All("invoiceTasks").Where(row => Api.Is(row, f, "status") && Api.Has(row, Api.Text(f, "keyword"), "buyerName", "orderNo", "invoiceNumber"))); });
        app.MapGet("/GongShangTask", (long taskId) => Api.GatewayFound("invoiceTasks", taskId, store.Find("invoiceTasks", taskId)));
        app.MapPost("/GongShangPreview", async (HttpRequest r) => { var f = await Api.Body(r); return Api.Gateway(Api.InvoicePreview(Api.Text(f, "rawText"), Api.Text(f, "companyName"))); });
        app.MapPost("/GongShangTasks", async (HttpRequest r) => { var f = await Api.Body(r); return Api.Gateway(store.Add("invoiceTasks", new JsonObject { ["buyerName"] = Api.Text(f, "companyName") ?? "", ["orderNo"] = Api.Text(f, "orderNo") ?? "", ["totalAmount"] = Api.InvoicePreview(Api.Text(f, "rawText"), null)["totalAmount"]!.DeepClone(), ["status"] = "pending", ["createdAt"] = Api.Today(), ["invoiceNumber"] = "", ["invoiceDate"] = "", ["rawText"] = Api.Text(f, "rawText") })); });
        app.MapPost("/GongShangTaskRetry", (long id) => Api.GatewayFound("invoiceTasks", id, store.Update("invoiceTasks", id, new JsonObject { ["status"] = "pending" })));

        // Payment applications, their orders, accounts, actions and attachments (POST to the list path with pageNum lists, else creates).
        app.MapPost("/EffectivePaymentApplicationsPath", async (HttpRequest r) => { var f = await Api.Body(r); return f.ContainsKey("pageNum") ? Api.PaymentApplications(store, f) : Api.CreatePaymentApplication(store, f); });
        app.MapPost("/EffectivePaymentOrdersPath", () => Api.GatewayRows(store.All("paymentOrders")));
        app.MapGet("/EffectivePaymentAccountsPath", () => Api.GatewayRows(store.All("financeAccounts").Select(row => new JsonObject { ["id"] = row["id"]?.DeepClone(), ["name"] = row["name"]?.DeepClone(), ["type"] = row["type"]?.DeepClone(), ["balance"] = row["amount"]?.DeepClone() })));
        app.MapGet("/apU", () => Api.Ok(Api.Array(store.All("financeAccounts").Select(row => new JsonObject { ["id"] = row["id"]?.DeepClone(), ["name"] = row["name"]?.DeepClone(), ["type"] = row["type"]?.DeepClone(), ["balance"] = row["amount"]?.DeepClone() }))));
        app.MapGet("/apW", () => Api.Ok(Api.Array(store.All("paymentOrders"))));
        app.MapGet("/EffectivePaymentApplicationGetPath", (long id) => Api.PaymentDetail(store, id));
        app.MapPost("/EffectivePaymentApplicationUpdatePath", async (HttpRequest r) => { var f = await Api.Body(r); return Api.GatewayFound("paymentApplications", Api.Long(f, "id") ?? 0, store.Update("paymentApplications", Api.Long(f, "id") ?? 0, new JsonObject { ["orderId"] = Api.Long(f, "orderId"), ["paymentTerm"] = Api.Int(f, "paymentTerm"), ["amount"] = Api.Money(f, "amount"), ["accountId"] = Api.Long(f, "accountId"), ["remark"] = Api.Text(f, "remark"), ["payDate"] = Api.Text(f, "payDate") })); });
        app.MapPost("/EffectivePaymentApplicationCancelPath", (long id) => Api.PaymentAction(store, id, "cancelled", "cancel", null));
        app.MapPost("/EffectivePaymentApplicationRemovePath", (long id) => store.Remove("paymentApplications", id) ? Api.Gateway(null) : Api.GatewayError(404, $"paymentApplications {id} not found"));
        app.MapPost("/EffectivePaymentApprovePath", async (HttpRequest r) => { var f = await Api.Body(r); return Api.PaymentAction(store, Api.Long(f, "id") ?? 0, "approved", "approve", Api.Text(f, "remarks"), ("approvedAt", Api.Today())); });
        app.MapPost("/prod-api/api/finance/payment-applications/reject", (long id, string? remarks) => Api.PaymentAction(store, id, "rejected", "reject", remarks));
        app.MapPost("/EffectivePaymentBatchApprovePath", async (HttpRequest r) => Api.BatchApprove(store, await Api.Body(r)));
        app.MapPost("/EffectivePaymentPayPath", async (HttpRequest r) => { var f = await Api.Body(r); return Api.PaymentAction(store, Api.Long(f, "id") ?? 0, "paid", "pay", Api.Text(f, "remarks"), ("paidAt", Api.Text(f, "date")), ("canCancel", false)); });
        app.MapPost("/EffectivePaymentUploadPath", (HttpRequest r) => Api.UploadPaymentAttachment(store, r));
        app.MapGet("/EffectivePaymentAttachmentPath", (HttpRequest r) => Api.PaymentAttachment(store, Api.Query(r)));
    }
}
