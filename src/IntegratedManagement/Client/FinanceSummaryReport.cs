/*
 * Records that carry a yearly sales summary: per-person profit and payroll rows, a tree of cost
 * rows, per-key totals for each section, and flags for whether profit and payroll may be edited.
 */
using System;
using System.Collections.Generic;

namespace IntegratedManagement.Client;

/// <summary>
/// Record equality compares the Amounts dictionary by reference, so two rows with equal contents in
/// separate dictionaries are not equal.
/// </summary>
internal sealed record SalesSummaryPersonRow(
    long UserId,
    string EmployeeName,
    Dictionary<int, decimal> Amounts,
    decimal Total)
{
    /// <summary>
    /// Builds a default row with an empty name, an empty Amounts dictionary and a zero total
    /// instead of nulls.
    /// </summary>
    public SalesSummaryPersonRow()
        : this(0, string.Empty, new Dictionary<int, decimal>(), 0m)
    {
    }
}

internal sealed record SalesSummaryCostRow(
    long Id,
    string SubjectName,
    Dictionary<int, decimal> Amounts,
    decimal Total,
    List<SalesSummaryCostRow> Children)
{
    /// <summary>
    /// Children holds rows of this same type, so cost rows can nest to any depth, and a default row
    /// starts with none.
    /// </summary>
    public SalesSummaryCostRow()
        : this(0, string.Empty, new Dictionary<int, decimal>(), 0m, new List<SalesSummaryCostRow>())
    {
    }
}

internal sealed record SalesSummaryReport(
    int Year,
    int? SelectedMonth,
    List<int> Months,
    List<SalesSummaryPersonRow> ProfitRows,
    List<SalesSummaryPersonRow> PayrollRows,
    List<SalesSummaryCostRow> CostRows,
    Dictionary<int, decimal> ProfitTotals,
    Dictionary<int, decimal> PayrollTotals,
    Dictionary<int, decimal> CostTotals,
    bool CanEditProfit,
    bool CanEditPayroll)
{
    /// <summary>
    /// Defaults to the current local year from DateTime.Today, no selected month, empty sections
    /// and both edit flags false.
    /// </summary>
    public SalesSummaryReport()
        : this(
            DateTime.Today.Year,
            null,
            new List<int>(),
            new List<SalesSummaryPersonRow>(),
            new List<SalesSummaryPersonRow>(),
            new List<SalesSummaryCostRow>(),
            new Dictionary<int, decimal>(),
            new Dictionary<int, decimal>(),
            new Dictionary<int, decimal>(),
            false,
            false)
    {
    }
}
