namespace IntegratedManagement.Client;

/// <summary>Ticket states whose names the ticket list colours by (TicketManagementPage.TicketStatusPalette).</summary>
internal enum TicketStatus
{
    PendingReceipt,
    Accepted,
    Reassigned,
    Completed,
    Cancelled
}

/// <summary>Decides which failures of a page refresh only get logged, so the page stays as it is.</summary>
internal static class WebNavigationGate
{
    /// <summary>A refresh that was cancelled, or that finished after its page closed, is not an error to show.</summary>
    internal static bool ShouldKeepCurrentPage(Exception exception) => exception is OperationCanceledException or ObjectDisposedException;
}
