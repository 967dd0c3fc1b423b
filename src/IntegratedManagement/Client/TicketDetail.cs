/*
 * Immutable ticket detail with customer, staff, status, cost, sub-tickets and audit log, plus
 * init-only extras.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace IntegratedManagement.Client;

internal sealed record TicketDetail(
    long Id,
    long CustomerId,
    string CustomerName,
    string OrderName,
    string SubjectName,
    string SalesName,
    string Remark,
    string Status,
    decimal TotalCost,
    string CreatedAt,
    string ContactName,
    string Contact,
    string TaxLevel,
    string ServiceAccountantName,
    List<TicketSubItem> SubTickets,
    List<TicketAuditItem> AuditLogs)
{
    /// <summary>
    /// Defaults to empty rather than null when not set.
    /// </summary>
    public string UpdatedAt { get; init; } = "";
    public long? SubjectId { get; init; }
    /// <summary>
    /// These flags default to false, so leaving one unset denies that action.
    /// </summary>
    public bool CanEditClassification { get; init; }
    public bool CanReview { get; init; }
    public bool CanDelete { get; init; }
    public bool CanEdit { get; init; }
}
