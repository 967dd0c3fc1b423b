/*
 * Immutable record of one online session, with its start and last-seen times.
 */
namespace IntegratedManagement.Client;

internal sealed record AccessOnlineRow(
    long UserId,
    string Name,
    DateTime StartedAt,
    string Ip,
    string Client,
    DateTime LastSeen);
