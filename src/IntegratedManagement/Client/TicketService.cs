/*
 * Immutable records carrying a ticket action's optional inputs, the trademark rows those inputs
 * can hold, and a sub-ticket's parent ticket id.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace IntegratedManagement.Client;

/// <summary>
/// Every positional parameter defaults to null, so callers pass only what an action needs;
/// CompletionValues sits outside the constructor and can only be set through an object initializer.
/// </summary>
internal sealed record TicketActionInput(
    long? AssigneeId               = null,
    string? Comment                = null,
    string? Reason                 = null,
    string? Status                 = null,
    string? ProgressDescription    = null,
    List<TicketTrademarkItem>? TrademarkItems = null,
    string? Deadline               = null,
    long? SubTicketId              = null)
{
    // 키 값 목록
    public Dictionary<string, string>? CompletionValues { get; init; }
}

/// <summary>
/// All three fields are nullable, so a row may be partly filled.
/// </summary>
internal sealed record TicketTrademarkItem(
    string? TrademarkName,
    string? TrademarkClass,
    string? RegistrationNumber);

internal sealed record SubTicketParent(long TicketId);
