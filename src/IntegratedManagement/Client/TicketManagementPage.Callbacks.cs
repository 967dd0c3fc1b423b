/*
 * Handles the ticket page's paging, opens a ticket from the grid or the card view, and supplies
 * small predicates and selectors over sub-items and users. The paging handlers share `_page` and
 * `_total` with `PageSize()`, and each change of `_page` is followed by `LoadTicketsAsync`. The
 * nested layout class keeps the controls it needs to stack completion cards and resize their
 * containers.
 */
namespace IntegratedManagement.Client;

internal sealed partial class TicketManagementPage : UserControl
{
    private async void FirstPage_Click(object? sender, EventArgs e)
    {
        _page = 1;
        await LoadTicketsAsync();
    }

    private async void NextPage_Click(object? sender, EventArgs e)
    {
        // Pages start at 1. With a page size of 20 and 45 tickets, page 2 moves on because 40 <
        // 45, while page 3 stops because 60 ≥ 45.
        if (_page * PageSize() >= _total) return;
        _page++;
        await LoadTicketsAsync();
    }

    private async void PreviousPage_Click(object? sender, EventArgs e)
    {
        if (_page <= 1) return;
        _page--;
        await LoadTicketsAsync();
    }

    private async void Grid_CellContentClick(object? sender, DataGridViewCellEventArgs e)
    {
        // An index of -1 means a header cell, so those clicks are ignored, as are rows not bound
        // to a `TicketListItem`.
        if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && _grid.Rows[e.RowIndex].DataBoundItem is TicketListItem item) await OpenTicketAsync(item.Id, null);
    }

    private async void Grid_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex >= 0 && _grid.Rows[e.RowIndex].DataBoundItem is TicketListItem item) await OpenTicketAsync(item.Id, null);
    }

    private async void Cards_Click(object? sender, EventArgs e)
    {
        // Nothing opens unless the card view's `Tag` holds a `TicketListItem`.
        if (_cards.Tag is TicketListItem item) await OpenTicketAsync(item.Id, null);
    }

    /// <summary>
    /// Returns the list item together with its detail fetched from `_api`, so callers keep both.
    /// </summary>
    private async Task<(TicketListItem Item, TicketDetail Ticket)> LoadDetailAsync(TicketListItem item) =>
        (item, await _api.GetTicketAsync(item.Id));

    /// <summary>
    /// Wraps an async action as an `EventHandler` and ignores the sender and arguments.
    /// </summary>
    private static EventHandler AsyncHandler(Func<Task> action) => async (_, _) => await action();

    private static string CustomerOptionName(TicketCustomerOption item) => item.Name;

    private static bool IsNotBlank(string name) => !string.IsNullOrWhiteSpace(name);

    private static bool IsAssignableUser(ManagedUser u) => u.Status == "" || u.Status == "" || u.Status == "";

    /// <summary>
    /// A sub-item counts as finished when its status matches one of four values, and
    /// `IsSubItemOpen` is the negation.
    /// </summary>
    private static bool IsSubItemFinished(TicketSubItem x) => x.Status == baa.dvb.dJ() || x.Status == baa.dvb.YY() || x.Status == baa.dvb.aFG() || x.Status == baa.dvb.aFH();

    private static bool IsListedUser(ManagedUser u) => u.Status == "" || u.Status == "" || u.Status == "" || u.Status == "";

    private static long? SubItemTypeId(TicketSubItem s) => s.TicketTypeId;

    private static bool HasId(long? id) => id.HasValue;

    private static string SubItemTypeName(TicketSubItem s) => s.TypeName;

    private static bool IsSubItemOpen(TicketSubItem x) => !IsSubItemFinished(x);

    /// <summary>
    /// Falls back to `Deadline` when no planned completion time is set.
    /// </summary>
    private static DateTime? PlannedTime(TicketSubItem x) => x.PlannedCompletionTime ?? x.Deadline;

    private static DateTime? FinishedTime(TicketSubItem x) => x.ActualCompletionTime ?? x.FinishTime;

    private static string SubItemAssignee(TicketSubItem x) => x.AssigneeName;

    private static bool IsNotEmpty(string x) => x.Length > 0;

    private sealed partial class CompletionLayout
    {
        /// <summary>
        /// These fields start unset and must be assigned before any member runs.
        /// </summary>
        public TicketManagementPage page = null!;
        public TicketDetail ticket = null!;
        public List<Control> doneCards = null!;
        public CustomerRoundedPanel complete = null!;
        public TableLayoutPanel left = null!;
        public int completeRow;
        public TableLayoutPanel columns = null!;
        public Panel scroll = null!;
        public Action<int>? relayout;

        internal void Refresh(object? sender, EventArgs e) => page.ShowListView();

        internal Task Reload() => page.OpenTicketAsync(ticket.Id);

        internal void LayoutDoneCards()
        {
            // Cards start 60 px down, with 20 px side margins and 8 px gaps. Two cards of height
            // 50 sit at 60 and 118, giving a panel of 188 and a row of 206.
            int y = 60;
            foreach (Control card in doneCards)
            {
                card.SetBounds(20, y, complete.ClientSize.Width - 40, card.Height);
                y += card.Height + 8;
            }
            int height = doneCards.Count == 0 ? 125 : y + 12;
            left.RowStyles[completeRow].Height = height + 18;
            complete.Height = height;
            // Layout runs from the inner panel outward, so the scroll panel sees the new height.
            left.PerformLayout();
            columns.PerformLayout();
            scroll.PerformLayout();
        }

        internal void OnRelayout(int _) => LayoutDoneCards();

        internal void Complete_Resize(object? sender, EventArgs e)
        {
            // A resize changes only the widths and leaves vertical positions as they are.
            foreach (Control card in doneCards)
                card.Width = complete.ClientSize.Width - 40;
        }
    }
}
