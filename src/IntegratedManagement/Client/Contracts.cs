/*
 * Immutable positional records that bundle finance inputs (reconciliation drafts, records,
 * subjects, accounts) into single values.
 */
using System.Collections.Generic;

namespace IntegratedManagement.Client;

/// <summary>
/// Pairs a reconciliation form and its result with two separate key lists, one for the system side
/// and one for the Excel side.
/// </summary>
internal sealed record FinanceReconciliationDraftSaveInput(
    FinanceReconciliationForm Form,
    FinanceReconciliationResult Result,
    IReadOnlyList<string> ExcludedSystemKeys,
    IReadOnlyList<string> ExcludedExcelKeys);

/// <summary>
/// RecordDate is held as a string, and every ID is nullable, so any link can be left unset.
/// </summary>
internal sealed record FinanceRecordInput(
    decimal Amount,
    string Type,
    string Category,
    string Remark,
    string RecordDate,
    long? Level1SubjectId,
    long? Level2SubjectId,
    long? AccountId,
    long? OperatorId,
    long? CustomerId,
    string CustomerName);

/// <summary>
/// IncludeInSalary and IncludeInProfit are ints rather than bools.
/// </summary>
internal sealed record FinanceSubjectInput(
    string Name,
    int Level,
    long? ParentId,
    string Category,
    int IncludeInSalary,
    decimal CostPrice,
    string Unit,
    int IncludeInProfit);

internal sealed record FinanceSubjectBatchDeleteInput(
    IReadOnlyList<long> SubjectIds);

internal sealed record FinanceAccountInput(
    string Name,
    string Type,
    decimal Balance,
    string Description,
    int Status);
