/*
 * Immutable positional records that carry receivables data on the client: a paged list with
 * aggregate amounts, counts and filter options, a per-company ranking entry, and a customer with a
 * balance.
 */
using System.Collections.Generic;

namespace IntegratedManagement.Client
{
    internal sealed record ReceivablePage(
        List<ReceivableRow> List,
        long Total,
        decimal TotalAmount,
        decimal ReceivedAmount,
        decimal OutstandingAmount,
        decimal OverdueAmount,
        long PendingCount,
        long CompletedCount,
        long OverdueCount,
        int Page,
        int Limit,
        decimal ReceiptRate,
        bool CanFilterEmployee,
        List<ReceivableEmployeeOption> EmployeeOptions,
        List<ReceivableAgentOption> AgentOptions)
    {
        /// <summary>
        /// Chains to the primary constructor so a default page has empty, non-null lists, zero
        /// totals, page 1, a limit of 20 and employee filtering turned off.
        /// </summary>
        public ReceivablePage()
            : this(
                new List<ReceivableRow>(),
                0L,
                0m,
                0m,
                0m,
                0m,
                0L,
                0L,
                0L,
                1,
                20,
                0m,
                false,
                new List<ReceivableEmployeeOption>(),
                new List<ReceivableAgentOption>())
        {
        }
    }

    /// <summary>
    /// Holds one company's receivable, received, outstanding and overdue amounts.
    /// </summary>
    internal sealed record ReceivableRanking(
        long CompanyId,
        string CustomerName,
        decimal ReceivableAmount,
        decimal ReceivedAmount,
        decimal OutstandingAmount,
        decimal OverdueAmount,
        int ConfirmedCount);

    /// <summary>
    /// Only the name and balance are non-nullable; the id, contact and phone may be null.
    /// </summary>
    internal sealed record ReceivableCustomer(
        string CustomerName,
        long? CustomerId,
        string? ContactName,
        string? Phone,
        decimal Balance);
}
