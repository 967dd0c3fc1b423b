/*
 * Declares immutable record types that carry data for receivable settlement results, ticket type
 * administration and ticket creation, where one ticket creation request holds a list of sub-ticket
 * inputs.
 */
using System.Collections.Generic;

namespace IntegratedManagement.Client {
    internal sealed record ReceivableSettlementApplicationResult(
        List<ReceivableSettlementApplication> Created,
        List<string> Skipped,
        long CreatedCount,
        long SkippedCount);

    internal sealed record ReceivableSettlementApplication(
        long Id,
        long LedgerId,
        long OrderId,
        string OrderName,
        string CompanyName,
        decimal Amount,
        int PaymentTerm,
        long AccountId,
        string AccountName);

    internal sealed record TicketTypeAdminInput(
        long Id,
        string Name,
        long SubjectId,
        long RoleId,
        int EstimatedDays,
        int DefaultDuration,
        decimal CostPrice) {
        /// <summary>
        /// Nullable and init-only, so it stays outside the positional constructor and may be set in
        /// an object initializer.
        /// </summary>
        public List<TicketCompletionField>? CompletionFields { get; init; }
    }

    internal sealed record TicketCreateInput(
        long CustomerId,
        long? OrderId,
        long? SubjectId,
        List<TicketCreateSubInput> SubTickets);

    /// <summary>
    /// NeedMailing defaults to false, so callers may leave it out.
    /// </summary>
    internal sealed record TicketCreateSubInput(
        long TicketTypeId,
        long? AssigneeId,
        long? ApproverId,
        string Deadline,
        string Name,
        bool NeedMailing = false);
}
