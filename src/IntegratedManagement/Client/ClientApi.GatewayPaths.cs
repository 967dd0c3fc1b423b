/*
 * Gives each gateway route its text from the name of the member that asks for it. The
 * RuntimeApiPaths properties return their names through nameof. The ClientApi path methods call
 * Route with no argument, so the compiler fills in the caller's name and Route puts a slash in
 * front. Renaming any of these members changes the path the dispatch sends, so a new name must
 * match the server's route. Only the finance summary path adds a query.
 */
using System.Runtime.CompilerServices;

namespace IntegratedManagement.Client;

/// <summary>
/// Routes of the expiry-service and invoice parts. Their texts are not known: each returns its own
/// name, which the dispatch sends as the path /Name.
/// </summary>
internal static class RuntimeApiPaths
{
    /// <summary>
    /// nameof is fixed when the code is compiled: ExpiryServiceFollow yields "ExpiryServiceFollow",
    /// which the dispatch sends as "/ExpiryServiceFollow".
    /// </summary>
    public static string ExpiryServiceFollow => nameof(ExpiryServiceFollow);
    public static string ExpenseExpiryServiceFollow => nameof(ExpenseExpiryServiceFollow);
    public static string ExpenseExpiryServiceAbandon => nameof(ExpenseExpiryServiceAbandon);
    public static string GongShangTaskList => nameof(GongShangTaskList);
    public static string GongShangTask => nameof(GongShangTask);
    public static string GongShangPreview => nameof(GongShangPreview);
    public static string GongShangTasks => nameof(GongShangTasks);
    public static string GongShangTaskRetry => nameof(GongShangTaskRetry);
}

/// <summary>
/// The routes of the gateway parts on a server used directly. Their texts are not known: each
/// returns /Name, its own name as a path.
/// </summary>
internal sealed partial class ClientApi
{
    /// <summary>
    /// When the argument is left out, the compiler passes the calling member's name, so
    /// EffectivePaymentPayPath gets "/EffectivePaymentPayPath". A name passed explicitly replaces
    /// it.
    /// </summary>
    private static string Route([CallerMemberName] string name = "") => "/" + name;

    /// <summary>
    /// For year 2024 and mode "month" this gives
    /// "/EffectiveFinanceSummaryPath?year=2024&amp;mode=month". BuildQueryString drops a blank
    /// mode, which leaves "/EffectiveFinanceSummaryPath?year=2024". CreateExactUri sees the '?' and
    /// joins any further query with '&amp;'.
    /// </summary>
    private static string EffectiveFinanceSummaryPath(int year, string mode) => Route() + "?" + BuildQueryString(("year", year), ("mode", mode));

    /// <summary>
    /// None of these methods takes a parameter, so each route is the method's own name, for example
    /// "/EffectiveFinanceAccountsPath".
    /// </summary>
    private static string EffectiveFinanceAccountsPath() => Route();
    private static string EffectiveFinanceCanDeletePath() => Route();
    private static string EffectiveFinanceExpenseRequestGetPath() => Route();
    private static string EffectiveFinanceExpenseRequestsPath() => Route();
    private static string EffectiveFinanceGetTotalPath() => Route();
    private static string EffectiveFinanceManagedExpenseGetPath() => Route();
    private static string EffectiveFinanceManagedExpenseOrdersPath() => Route();
    private static string EffectiveFinanceManagedExpensesPath() => Route();
    private static string EffectiveFinancePayrollPath() => Route();
    private static string EffectiveFinanceReconciliationDraftDeletePath() => Route();
    private static string EffectiveFinanceReconciliationDraftLastPath() => Route();
    private static string EffectiveFinanceReconciliationDraftSavePath() => Route();
    private static string EffectiveFinanceReconciliationVerifyPath() => Route();
    private static string EffectiveFinanceRemarksPath() => Route();
    private static string EffectiveFinanceSalesAdjustmentPath() => Route();
    private static string EffectiveFinanceSalesProfitPath() => Route();
    private static string EffectiveFinanceStandardSubjectMapPath() => Route();
    private static string EffectiveFinanceStandardSubjectPath() => Route();
    private static string EffectiveFinanceStandardSubjectsPath() => Route();
    private static string EffectiveFinanceSubjectsPath() => Route();
    private static string EffectiveFinanceTransactionsPath() => Route();
    /// <summary>
    /// The payment routes are built the same way. Each of these methods has a different name, so
    /// each yields a different route.
    /// </summary>
    private static string EffectivePaymentAccountsPath() => Route();
    private static string EffectivePaymentApplicationCancelPath() => Route();
    private static string EffectivePaymentApplicationGetPath() => Route();
    private static string EffectivePaymentApplicationRemovePath() => Route();
    private static string EffectivePaymentApplicationUpdatePath() => Route();
    private static string EffectivePaymentApplicationsPath() => Route();
    private static string EffectivePaymentApprovePath() => Route();
    private static string EffectivePaymentAttachmentPath() => Route();
    private static string EffectivePaymentBatchApprovePath() => Route();
    private static string EffectivePaymentOrdersPath() => Route();
    private static string EffectivePaymentPayPath() => Route();
    private static string EffectivePaymentUploadPath() => Route();
}
