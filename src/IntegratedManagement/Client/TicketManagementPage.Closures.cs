using System.Runtime.CompilerServices;

namespace IntegratedManagement.Client;

/// <summary>
/// The captured state that the closure classes of TicketManagementPage.ClosureHandlers.cs read: a
/// sub-card's page, sub-ticket, card and height callback, and the await state of its async handler.
/// </summary>
internal sealed partial class TicketManagementPage : UserControl
{
    private sealed class dqb
    {
        public TicketManagementPage ven = null!;
    }

    private sealed partial class dqc
    {
        public dqb vfm = null!;
        public TicketSubItem sub = null!;
        public Control card = null!;
        public Action<int>? heightChanged;

        internal partial struct dqh
        {
            public int vgq;
            public AsyncTaskMethodBuilder vgr;
            public dqc vgs;
            private TaskAwaiter vgt;
        }
    }
}
