using System.Runtime.CompilerServices;

namespace IntegratedManagement.Client;

/// <summary>
/// The captured state that the closure classes of TicketManagementPage.ClosureHandlers.cs read: a
/// sub-card's page, sub-ticket, card and height callback, and the await state of its async handler.
/// </summary>
internal sealed partial class TicketManagementPage : UserControl
{
    private sealed class PageScope
    {
        public TicketManagementPage page = null!;
    }

    private sealed partial class SubCardScope
    {
        public PageScope pageScope = null!;
        public TicketSubItem sub = null!;
        public Control card = null!;
        public Action<int>? heightChanged;

        internal partial struct ReceiveOrWithdrawMachine
        {
            public int state;
            public AsyncTaskMethodBuilder builder;
            public SubCardScope owner;
            private TaskAwaiter pendingAwaiter;
        }
    }
}
