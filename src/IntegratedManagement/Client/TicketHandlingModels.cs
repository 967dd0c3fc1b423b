/*
 * Per-handler counts of completed and in-progress tickets, grouped under one month label.
 */
namespace IntegratedManagement.Client;

internal sealed record TicketHandlingSummary(string Month, List<TicketHandlerSummary> Items);

internal sealed record TicketHandlerSummary(long HandlerId, string HandlerName, long Completed, long Processing);
