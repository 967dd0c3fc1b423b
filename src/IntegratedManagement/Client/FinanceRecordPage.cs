/*
 * One page of finance rows with the overall row count, income and expense sums, and paging
 * position.
 */
using System.Collections.Generic;

namespace IntegratedManagement.Client;

internal sealed record FinanceRecordPage(List<FinanceRecordRow> Items, long Total, decimal Income, decimal Expense, int Page, int PageSize)
{
    /// <summary>
    /// Empty default: no rows, zero sums, page 1, size 20.
    /// </summary>
    public FinanceRecordPage() : this(new List<FinanceRecordRow>(), 0, 0m, 0m, 1, 20)
    {
    }

    public bool CanDelete { get; init; }
}
