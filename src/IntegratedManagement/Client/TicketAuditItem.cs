/*
 * Positional record holding one audit log entry's action, comment, operator and timestamp.
 */
using System.Text.Json;

namespace IntegratedManagement.Client;

internal sealed record TicketAuditItem(
    string Action,
    string Comment,
    string OperatorName,
    string CreatedAt);
