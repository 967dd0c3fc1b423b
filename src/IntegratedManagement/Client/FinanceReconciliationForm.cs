/*
 * Immutable input bundle: account id, unparsed date strings, settlement flag, delay days and fee
 * rate.
 */
namespace IntegratedManagement.Client {
    internal sealed record FinanceReconciliationForm(
        long AccountId,
        string StartDate,
        string EndDate,
        bool IsQrSettlement,
        int SettlementDelayDays,
        decimal FeeRate);
}
