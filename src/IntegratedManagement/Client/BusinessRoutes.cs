namespace IntegratedManagement.Client;

/// <summary>
/// Board modes that MainForm opens the ticket pools with (new TicketBoardPage(…, mode, title)). The public
/// pool is the coordinator's ticket board, so its mode is the ticket board view; the other mode shows tasks.
/// </summary>
internal static class BusinessRoutes
{
    internal const string Coordinator = ClientText.TicketBoardView;
    internal const string Processing = nameof(Processing);
}
