/*
 * Immutable records that carry one reconciliation's data: the account, the date range, a summary,
 * matched settlements, records found only in the system or only in the Excel sheet, and how that
 * sheet was parsed.
 */
using System;
using System.Collections.Generic;

namespace IntegratedManagement.Client;

/// <summary>
/// Describes how the spreadsheet was read: its header row, counts of skipped rows, the comparison
/// end date as text, and warnings.
/// </summary>
internal sealed record FinanceReconciliationParseInfo(
    string FileName,
    string SheetName,
    int HeaderRowNumber,
    int SkippedRowCount,
    int SkippedUnknownTypeRowCount,
    int UnknownTypeRowCount,
    string ComparisonEndDate,
    IReadOnlyList<string> Warnings);

internal sealed record FinanceReconciliationAccount(long Id, string Name, string Type, int Status);

internal sealed record FinanceReconciliationResult(
    FinanceReconciliationAccount Account,
    string StartDate,
    string EndDate,
    FinanceReconciliationSummary Summary,
    IReadOnlyList<FinanceReconciliationSettlement> SettlementMatches,
    IReadOnlyList<FinanceReconciliationRecord> SystemOnlyRecords,
    IReadOnlyList<FinanceReconciliationRecord> ExcelOnlyRecords,
    FinanceReconciliationParseInfo ParseInfo);

/// <summary>
/// Saves a form and its result together with the excluded system and Excel record keys and when
/// this was last updated.
/// </summary>
internal sealed record FinanceReconciliationDraft(
    FinanceReconciliationForm Form,
    FinanceReconciliationResult Result,
    IReadOnlyList<string> ExcludedSystemKeys,
    IReadOnlyList<string> ExcludedExcelKeys,
    DateTime UpdatedAt);
