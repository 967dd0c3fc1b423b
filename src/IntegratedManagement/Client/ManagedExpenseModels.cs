/*
 * Records for a paged list of expenses, the orders an expense can reference, and the fields
 * entered for an expense. Parameterless constructors start each list empty rather than null.
 */
using System.Collections.Generic;

namespace IntegratedManagement.Client;

internal sealed record ManagedExpensePage(
    List<ManagedExpense> List,
    long Total = 0,
    int Page = 1,
    int Limit = 10)
{
    /// <summary>
    /// Gives an empty page with Total 0, Page 1 and Limit 10.
    /// </summary>
    public ManagedExpensePage()
        : this(new List<ManagedExpense>())
    {
    }
}

internal sealed partial record ManagedExpenseOrder(
    long Id,
    string Name,
    string CustomerName,
    decimal TotalAmount,
    string OrderDate)
{
    /// <summary>
    /// TotalAmount is shown with two decimals, so 12.5 becomes 12.50.
    /// </summary>
    public string DisplayName => $"{CustomerName} - {Name} ({TotalAmount:F2}";
}

internal sealed record ManagedExpenseOrdersEnvelope(
    List<ManagedExpenseOrder> List)
{
    public ManagedExpenseOrdersEnvelope()
        : this(new List<ManagedExpenseOrder>())
    {
    }
}

/// <summary>
/// OrderId links the expense to a ManagedExpenseOrder Id.
/// </summary>
internal sealed record ManagedExpenseInput(
    long OrderId,
    string Type,
    decimal Amount,
    string ExpenseDate,
    string? Description);
