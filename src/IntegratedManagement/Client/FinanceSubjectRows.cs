/*
 * Plain data records for finance subject rows, standard subject rows with their parent code and
 * name, inputs for creating a standard subject or mapping finance subjects to one, and unit rows
 * and inputs. Each positional parameter is copied into an explicitly declared init property, so
 * values are set at construction or in an initializer and fixed afterwards.
 */
#nullable enable

using System.Collections.Generic;

namespace IntegratedManagement.Client;

/// <summary>
/// The last four parameters have defaults of zero or an empty unit, so a row can be built from the
/// first five values alone.
/// </summary>
internal sealed record FinanceSubjectRow(
    long Id,
    string Name,
    int Level,
    long? ParentId,
    string Category,
    int IncludeInSalary = 0,
    decimal CostPrice = 0,
    string Unit = "",
    int IncludeInProfit = 0)
{
    public long Id { get; init; } = Id;
    public string Name { get; init; } = Name;
    public int Level { get; init; } = Level;
    public long? ParentId { get; init; } = ParentId;
    public string Category { get; init; } = Category;
    public int IncludeInSalary { get; init; } = IncludeInSalary;
    public decimal CostPrice { get; init; } = CostPrice;
    public string Unit { get; init; } = Unit;
    public int IncludeInProfit { get; init; } = IncludeInProfit;
    /// <summary>
    /// The three standard-subject properties are not constructor parameters; they start as null or
    /// empty and are only set through an object initializer or a with expression.
    /// </summary>
    public long? StandardSubjectId { get; init; }
    public string StandardSubjectCode { get; init; } = string.Empty;
    public string StandardSubjectName { get; init; } = string.Empty;
}

internal sealed record FinanceStandardSubjectRow(
    long Id,
    string Code,
    string Name,
    int Level,
    long? ParentId,
    string BalanceDirection,
    int IsSystem,
    long MappingCount,
    string? ParentCode,
    string? ParentName)
{
    public long Id { get; init; } = Id;
    public string Code { get; init; } = Code;
    public string Name { get; init; } = Name;
    public int Level { get; init; } = Level;
    public long? ParentId { get; init; } = ParentId;
    public string BalanceDirection { get; init; } = BalanceDirection;
    public int IsSystem { get; init; } = IsSystem;
    public long MappingCount { get; init; } = MappingCount;
    /// <summary>
    /// Parent code and name may be null, unlike Code and Name.
    /// </summary>
    public string? ParentCode { get; init; } = ParentCode;
    public string? ParentName { get; init; } = ParentName;
}

internal sealed record FinanceStandardSubjectInput(
    long ParentId,
    string Code,
    string Name,
    string BalanceDirection)
{
    public long ParentId { get; init; } = ParentId;
    public string Code { get; init; } = Code;
    public string Name { get; init; } = Name;
    public string BalanceDirection { get; init; } = BalanceDirection;
}

internal sealed record FinanceStandardSubjectMappingInput(long StandardSubjectId, List<long> FinanceSubjectIds)
{
    public long StandardSubjectId { get; init; } = StandardSubjectId;
    /// <summary>
    /// Record equality compares this list by reference, and the list itself stays mutable after
    /// construction.
    /// </summary>
    public List<long> FinanceSubjectIds { get; init; } = FinanceSubjectIds;
}

internal sealed record FinanceUnitRow(long Id, string Name)
{
    public long Id { get; init; } = Id;
    public string Name { get; init; } = Name;
}

internal sealed record FinanceUnitInput(string Name)
{
    public string Name { get; init; } = Name;
}
