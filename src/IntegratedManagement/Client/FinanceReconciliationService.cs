/*
 * Declares two immutable positional records, with value equality, that carry finance
 * reconciliation results: an overall summary and one settlement row.
 */
namespace IntegratedManagement.Client;
/// <summary>
/// Only the Excel final balance and the three balance differences are nullable; every other count,
/// rate and amount always holds a value.
/// </summary>
internal sealed record FinanceReconciliationSummary(
    int ExcelRecordCount,
    int SystemRecordCount,
    int MatchedCount,
    int MatchedSystemCount,
    int SystemOnlyCount,
    int ExcelOnlyCount,
    decimal? ExcelFinalBalance,
    decimal SystemCurrentBalance,
    decimal SystemPeriodEndBalance,
    decimal? CurrentBalanceDifference,
    decimal? PeriodEndBalanceDifference,
    bool QrSettlementEnabled,
    int SettlementDelayDays,
    decimal FeeRate,
    int QrSettlementMatchCount,
    decimal QrMatchedGrossAmount,
    decimal QrMatchedFeeAmount,
    decimal QrMatchedNetAmount,
    decimal AdjustedSystemPeriodEndBalance,
    decimal? AdjustedPeriodEndBalanceDifference);
/// <summary>
/// Dates are plain strings, and the fee and net amounts are stored as given, unchecked against
/// gross amount and rate.
/// </summary>
internal sealed record FinanceReconciliationSettlement(
    string SourceDate,
    string SettlementDate,
    int SystemRecordCount,
    decimal GrossAmount,
    decimal FeeRate,
    decimal FeeAmount,
    decimal ExpectedNetAmount,
    decimal ExcelAmount,
    string ExcelRemark);
