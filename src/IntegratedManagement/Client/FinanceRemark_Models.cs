/*
 * Models finance remarks: rows, a paged list with its total, and the input for saving one.
 */
using System.Collections.Generic;

namespace IntegratedManagement.Client;

internal sealed record FinanceRemarkRow(long Id, string Remark, string Type, string CreatedAt, string UpdatedAt);
internal sealed record FinanceRemarkPage(List<FinanceRemarkRow> List, long Total, int Page, int Limit)
{
    /// <summary>
    /// The parameterless form gives an empty page with total 0, page 1 and limit 10.
    /// </summary>
    public FinanceRemarkPage() : this(new List<FinanceRemarkRow>(), 0L, 1, 10)
    {
    }
}
internal sealed record FinanceRemarkInput(string Remark, string Type);
