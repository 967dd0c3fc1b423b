/*
 * Immutable record of one access-log entry: who, when, from where, what, outcome.
 */
namespace IntegratedManagement.Client;

internal sealed record AccessLogRow(
    long Id,
    string Name,
    DateTime AccessedAt,
    string Ip,
    string Client,
    string Module,
    string Action,
    string Result);
