/*
 * Holds one category table row: eight optional text values and its ticket id.
 */
namespace IntegratedManagement.Client;

internal sealed record CategoryTableValues(
    string? V1,
    string? V2,
    string? V3,
    string? V4,
    string? V5,
    string? V6,
    string? V7,
    string? V8,
    long TicketId);
