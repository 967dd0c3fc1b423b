/*
 * Route constants for the client: the menu paths that NavigateAsync opens, the data routes of the
 * large list pages, the query parameter names a route carries, and the home entry. The write
 * routes are built at compile time from a base path plus DataRoutes.WriteSuffix, so changing that
 * suffix moves all three of them. Paths named Legacy sit beside their current counterparts as
 * separate strings, and IndexPage.Index is an alias of the legacy home path rather than a path of
 * its own.
 */
namespace IntegratedManagement.Client;

/// <summary>
/// The routes of the main window's menus: each path that NavigateAsync opens a page for. The server's
/// menu list names the same paths (the stand-in's in stubs/server/seed/shell.json).
/// </summary>
internal static class ClientMenuCatalog
{
    /// <summary>
    /// Every path is trimmed and rooted with a single '/', the form that ClientApi's Normalize
    /// gives a relative menu route.
    /// </summary>
    internal const string ProfilePath = "/profile";
    internal const string DashboardPath = "/dashboard";
    /// <summary>
    /// IndexPage.Index points here, so changing this value also moves the home entry of the menu
    /// tree.
    /// </summary>
    internal const string LegacyHomePath = "/index";
    internal const string ServiceArchiveHubPath = "/service-archives";
    internal const string LegacyCustomerListPath = "/customer/list";
    internal const string CustomerContractMonitorPath = "/customer/contracts";
    internal const string CustomerContractDetailPath = "/customer/contract";
    internal const string IndustryManagementPath = "/industry_manage";
    internal const string AiBillingPath = "/ai-billing";
    internal const string SystemConfigPath = "/system/config";
    internal const string DepartmentPath = "/department";
    internal const string PositionPath = "/position";
    internal const string UserManagementPath = "/users";
    internal const string RoleManagementPath = "/roles";
    internal const string MenuManagementPath = "/menus";
    internal const string SystemKnowledgePath = "/system/knowledge";
    internal const string SystemAgentPath = "/system/agents";
    internal const string SystemAiToolsPath = "/system/ai-tools";
    internal const string TicketBusinessPath = "/ticket/business";
    internal const string TicketPublicPoolPath = "/ticket/pool";
    internal const string TicketMyServicePath = "/ticket/mine";
    internal const string CaseWritingPath = "/ticket/cases";
    internal const string ExpiryServicesPath = "/expiry-services";
    internal const string LegacyServicesPath = "/service/list";
    internal const string IoArchivePath = "/archive/categories";
    internal const string ReportBusinessPath = "/report/business";
    internal const string ReceivedDocumentPath = "/received-documents";
    internal const string LegacyReceivedDocumentPath = "/incoming/list";
    internal const string InvoiceManagementPath = "/invoices";
    internal const string FinanceRecordsPath = "/finance/records";
    internal const string FinanceSubjectsPath = "/finance/subjects";
    internal const string FinanceAccountsPath = "/finance/accounts";
    internal const string FinanceSummaryPath = "/finance/summary";
    internal const string FinanceLedgerPath = "/finance/ledger";
    internal const string FinanceProfitLossPath = "/finance/profit-loss";
    internal const string SalesSummaryPath = "/finance/sales-summary";
    internal const string FinanceRemarksPath = "/finance/remarks";
    internal const string ReceivablesPath = "/finance/receivables";
    internal const string LegacyReceivablesPath = "/receivable/list";
    internal const string PaymentRecordsPath = "/finance/payments";
    internal const string LegacyFundFlowPath = "/fund/flow";
    internal const string ExpenseRecordsPath = "/expenses";
    internal const string LegacyReimbursementPath = "/reimbursement/list";
    /// <summary>
    /// "/expenses/balance" and "/expenses/prepaid" begin with ExpenseRecordsPath, so any prefix
    /// match on "/expenses" also takes them in.
    /// </summary>
    internal const string BalancePath = "/expenses/balance";
    internal const string LegacyAccountBalancePath = "/account/balance";
    internal const string PrepaidPath = "/expenses/prepaid";
    internal const string LegacyPrepayForAccountPath = "/prepay/list";
    internal const string ExpenseManagementPath = "/expense/manage";
    /// <summary>
    /// OrdersPath and OrdersShortPath differ only by the trailing 's', and "/order/detail" begins
    /// with "/order".
    /// </summary>
    internal const string OrdersPath = "/orders";
    internal const string OrdersShortPath = "/order";
    internal const string LegacyOrderDetailPath = "/order/detail";
    internal const string SalaryPath = "/salary";
    /// <summary>
    /// Concatenation of constants gives "/salary" + "/write" = "/salary/write".
    /// </summary>
    internal const string SalaryWritePath = SalaryPath + DataRoutes.WriteSuffix;
    /// <summary>
    /// Shares the "/salary/" prefix with SalaryWritePath, but it is a separate route.
    /// </summary>
    internal const string SalaryConfigPath = "/salary/config";
    internal const string PayrollPath = "/payroll";
    /// <summary>
    /// Gives "/payroll/write"; the legacy "/wages/list" below is unrelated text.
    /// </summary>
    internal const string PayrollWritePath = PayrollPath + DataRoutes.WriteSuffix;
    internal const string LegacyPayrollPath = "/wages/list";
    internal const string InventoryPath = "/inventory";
    /// <summary>
    /// Gives "/inventory/write".
    /// </summary>
    internal const string InventoryWritePath = InventoryPath + DataRoutes.WriteSuffix;
    internal const string LegacyAssetInventoryPath = "/asset/inventory";
    internal const string LegacyProcurementListPath = "/procurement/list";
    internal const string AttendanceManagementPath = "/attendance/manage";
    /// <summary>
    /// AttendanceManagementPath above begins with this path.
    /// </summary>
    internal const string AttendancePath = "/attendance";
}

/// <summary>The data routes of the large list pages and the query parameters a route carries to the page it opens.</summary>
internal static class DataRoutes
{
    /// <summary>
    /// Plural data routes of the large lists, kept apart from the singular and legacy menu paths
    /// above.
    /// </summary>
    internal const string CustomersLarge = "/customers";
    internal const string TicketsLarge = "/tickets";
    internal const string ServicesLarge = "/services";

    /// <summary>A route ending in it opens its page for writing.</summary>
    internal const string WriteSuffix = "/write";

    /// <summary>The salary page's section for writing (the section key the page compares).</summary>
    internal static string WriteMode => Students.axm;

    /// <summary>
    /// Parameter names are written exactly as they go into a query string, camelCase included.
    /// </summary>
    internal const string RecordIdParameter = "id";
    internal const string CustomerIdParameter = "customerId";
    internal const string KeywordParameter = "keyword";
    internal const string IncomingInvoiceParameter = "invoiceId";
    internal const string IncomingDocumentTypeParameter = "documentType";
    internal const string IncomingPaymentParameter = "paymentId";
    internal const string RecordTypeParameter = "type";
    /// <summary>
    /// Attendance and LeaveRecordType are values, not parameter names, placed beside
    /// RecordTypeParameter ("type").
    /// </summary>
    internal const string Attendance = "attendance";
    internal const string LeaveRecordType = "leave";
}

/// <summary>The home entry of the menu tree.</summary>
internal static class IndexPage
{
    /// <summary>
    /// An alias, so IndexPage.Index and ClientMenuCatalog.LegacyHomePath always hold the same
    /// string.
    /// </summary>
    internal const string Index = ClientMenuCatalog.LegacyHomePath;
}
