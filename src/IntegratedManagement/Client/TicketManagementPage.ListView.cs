/*
 * Loads and shows the ticket list. Search, reset, the group tabs and the stat cards each set their
 * filters, put the page back to 1 and call LoadTicketsAsync, and a new page size does the same.
 * The view switch flips between the grid and the card panel, while the category tab hides both and
 * shows the category grid, whose rows RenderCategoryRows splits by the category chosen in the mode
 * box. Export turns the current rows into CSV through BuildCsv, and the static paint handlers draw
 * the stat-card bars, the avatars and the rounded button outlines.
 */
using System.Diagnostics;
using System.Drawing.Drawing2D;
using System.Text;

namespace IntegratedManagement.Client;

/// <summary>
/// The list side of the ticket page that the other parts call: loading entry point, pagination,
/// filter and view switches, list cards, export, category table and the sidebar painting.
/// </summary>
internal sealed partial class TicketManagementPage : UserControl
{
    /// <summary>The ticket whose detail is shown; its sub-cards fall back to its order name.</summary>
    private TicketDetail? _shownTicket;

    /// <summary>MainForm's entry point: filters, types and the list, then the ticket the route names.</summary>
    public Task LoadDataAsync(Func<Task>? detailOpened) => LoadUsersAndTypesAsync(detailOpened);

    /// <summary>
    /// Falls back to 20 when nothing is selected, which is the same size the box selects at start.
    /// </summary>
    private int PageSize() => _pageSize.SelectedItem is int size ? size : 20;

    private Control BuildPagination()
    {
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, WrapContents = false, BackColor = Color.Transparent, Padding = new Padding(6, 6, 6, 0) };
        var first = CreateSecondaryButton(ClientI18n.FirstPage());
        first.Click += FirstPage_Click;
        var previous = CreateSecondaryButton(ClientI18n.PreviousPage());
        previous.Click += PreviousPage_Click;
        var next = CreateSecondaryButton(ClientI18n.NextPage());
        next.Click += NextPage_Click;
        // The server returns at most 50 rows a page.
        _pageSize.DropDownStyle = ComboBoxStyle.DropDownList;
        _pageSize.Width = 70;
        _pageSize.Items.AddRange(new object[] { 10, 20, 50 });
        _pageSize.SelectedIndex = 1;
        // A new page size changes which rows page 1 holds, so the page goes back to 1 before the
        // reload.
        _pageSize.SelectedIndexChanged += async (_, _) => { _page = 1; await LoadTicketsAsync(); };
        _pageSummary.AutoSize = true;
        _pageSummary.Margin = new Padding(10, 8, 0, 0);
        bar.Controls.AddRange(new Control[] { first, previous, next, _pageSize, _pageSummary });
        return bar;
    }

    private void InitializeSidebar()
    {
        _mainSplit.Panel2.BackColor = Color.FromArgb(242, 247, 255);
        _mainSplit.Panel2.AutoScroll = false;
    }

    private async Task LoadCustomerSuggestionsAsync()
    {
        // Stopping the timer first means each tick looks up suggestions once and does not run
        // again on the next interval.
        _customerSearchTimer.Stop();
        var keyword = _keyword.Text.Trim();
        // An empty keyword asks the server nothing and leaves the earlier suggestions in place.
        if (keyword.Length == 0) return;
        try
        {
            var options = await _api.GetTicketCustomerOptionsAsync(keyword);
            // The page can close while the request runs, so its lists are not touched after that.
            if (IsDisposed) return;
            _customerSuggestions.Clear();
            // Blank names are dropped and each duplicate is kept once, so two options with the
            // same name show as one suggestion.
            _customerSuggestions.AddRange(options.Select(CustomerOptionName).Where(IsNotBlank).Distinct().ToArray());
        }
        catch (Exception ex)
        {
            // Suggestions are optional; the keyword still filters the list.
            Debug.WriteLine(ex);
        }
    }

    private Task SearchAsync()
    {
        _page = 1;
        return LoadTicketsAsync();
    }

    private Task ResetFiltersAsync()
    {
        // Every filter goes back to its first entry and both date bounds are unchecked before the
        // reload starts.
        _keyword.Clear();
        _handlerFilter.SelectedIndex = 0;
        _creatorFilter.SelectedIndex = 0;
        _status.SelectedIndex = 0;
        _statusGroup.SelectedIndex = 0;
        _ticketTypeFilter.SelectedIndex = 0;
        _sort.SelectedIndex = 0;
        _startDate.Checked = false;
        _endDate.Checked = false;
        SetGroupSelection(0);
        _page = 1;
        return LoadTicketsAsync();
    }

    /// <summary>Group tab i filters by status group i.</summary>
    private Task OnGroupTabClick(int index)
    {
        // The status-group box and the tab highlight are both set, so the chosen filter and the
        // tab the user sees agree.
        _statusGroup.SelectedIndex = index;
        SetGroupSelection(index);
        _page = 1;
        return LoadTicketsAsync();
    }

    /// <summary>Stat card 4 (this month) shows the pending group, like card 1.</summary>
    private Task OnStatCardClick(int index) => OnGroupTabClick(index == 4 ? 1 : index);

    private static void PaintStatCard(Control card, PaintEventArgs e, Color color)
    {
        using var brush = new SolidBrush(color);
        // The bar is 2 pixels high along the bottom edge and inset 14 on each side. A card 200
        // wide gets a bar from x 14 that is 172 wide, and a card narrower than 28 gets no bar.
        e.Graphics.FillRectangle(brush, 14, card.Height - 2, Math.Max(0, card.Width - 28), 2);
    }

    private void ToggleListView(Button switchView)
    {
        // The category grid is hidden here in both directions, so switching views also leaves the
        // category tab.
        _tableView = !_tableView;
        _grid.Visible = _tableView;
        _cards.Visible = !_tableView;
        _categoryGrid.Visible = false;
        SizeListView();
    }

    private void UpdateSwitchViewText(Button switchView) => switchView.Text = _tableView ? baa.dvb.aLi() : baa.dvb.agN();

    private void UpdateCategoryModeVisibility() => _categoryMode.Visible = _categoryGrid.Visible;

    private async Task SelectCategoryTabAsync()
    {
        _grid.Visible = false;
        _cards.Visible = false;
        _categoryGrid.Visible = true;
        // Both list views are hidden and the category grid is shown before the data loads again,
        // and only then is the view sized.
        await LoadDataAsync();
        SizeListView();
    }

    /// <summary>Shows the category rows of the category chosen in the mode box (the first one at first).</summary>
    private void RenderCategoryRows()
    {
        var categories = _categoryRows.Select(x => x.Category).Distinct().ToArray();
        var chosen = _categoryMode.SelectedItem as string;
        // The handler is detached while the box is refilled, so that clearing, adding and
        // selecting do not each rebind the grid. It is called once by hand afterwards.
        _categoryMode.SelectedIndexChanged -= OnCategoryModeChanged;
        _categoryMode.DropDownStyle = ComboBoxStyle.DropDownList;
        _categoryMode.Items.Clear();
        _categoryMode.Items.AddRange(categories);
        // The earlier choice is kept if it is still a category, and otherwise the first one is
        // taken. With categories A, B and C and B chosen, the index is 1. With D chosen, IndexOf
        // gives -1 and Max turns it into 0. With no categories both values are -1, so nothing is
        // selected.
        _categoryMode.SelectedIndex = Math.Max(Array.IndexOf(categories, chosen), categories.Length == 0 ? -1 : 0);
        _categoryMode.SelectedIndexChanged += OnCategoryModeChanged;
        OnCategoryModeChanged(null, EventArgs.Empty);
    }

    private void OnCategoryModeChanged(object? sender, EventArgs e)
    {
        // Setting null first drops the old binding before the new list is bound. When nothing is
        // selected, the grid gets an empty list.
        _categoryGrid.DataSource = null;
        _categoryGrid.DataSource = _categoryMode.SelectedItem is string category ? CategoryValues(_categoryRows, category, _categoryMode.SelectedIndex).ToList() : new List<CategoryTableValues>();
    }

    private static string DetailStatusText(TicketDetail? detail) => detail is null ? string.Empty : TranslateCode(detail.Status);

    private static string SubStatusText(List<TicketSubItem> subs) => string.Join("、", subs.Select(x => TranslateCode(x.Status)).Distinct());

    private void ShowListView()
    {
        _detailView.Visible = false;
        _listView.Visible = true;
    }

    /// <summary>A list card (card view): 300 × 156 plus margins, so 312 × 168 a cell.</summary>
    private Control BuildTicketCard(TicketListItem item)
    {
        var card = new Panel { Size = new Size(300, 156), Margin = new Padding(6), BackColor = Color.White, Cursor = Cursors.Hand, Tag = item };
        card.Paint += (_, e) => PaintCardBorder(card, e);
        var title = ReferenceUi.Text(string.IsNullOrWhiteSpace(item.OrderName) ? item.Title : item.OrderName, 11, true);
        title.AutoSize = false;
        title.AutoEllipsis = true;
        title.SetBounds(14, 12, 272, 26);
        var status = ReferenceUi.Text(TranslateCode(item.Status), 9, true, TicketStatusPalette(item.Status).Fore);
        status.Location = new Point(14, 44);
        var customer = ReferenceUi.Text(item.CustomerName, 9, false, ReferenceUi.Muted);
        customer.Location = new Point(14, 72);
        var handlers = ReferenceUi.Text(item.HandlerNames, 9, false, ReferenceUi.Muted);
        handlers.Location = new Point(14, 98);
        var created = ReferenceUi.Text(FormatTicketLabel(item) + "  " + item.CreatedAt, 8, false, ReferenceUi.Muted);
        created.Location = new Point(14, 124);
        card.Controls.AddRange(new Control[] { title, status, customer, handlers, created });
        // A click on a child label does not raise the card's Click event, so every child gets the
        // same handler and a click anywhere on the card opens the ticket.
        foreach (Control control in new Control[] { card, title, status, customer, handlers, created })
            control.Click += async (_, _) => await OpenTicketCardAsync(item);
        return card;
    }

    /// <summary>Writes the tickets of the current page to a CSV file the user picks.</summary>
    private void ExportCurrentList()
    {
        using var dialog = new SaveFileDialog { Filter = ClientI18n.ExportFilter(), FileName = ClientI18n.TicketManagement() + ".csv" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The UTF-8 encoding with a byte-order mark lets spreadsheet programs read the text as
        // UTF-8. An existing file at the chosen path is overwritten.
        File.WriteAllText(dialog.FileName, BuildCsv(_items), new UTF8Encoding(true));
    }

    internal static string BuildCsv(IEnumerable<TicketListItem> items)
    {
        static string Cell(object? value)
        {
            var text = Convert.ToString(value) ?? string.Empty;
            // A cell that holds a comma, a quote or a line break is wrapped in quotes with each
            // quote doubled, so He said "hi" becomes "He said ""hi""". Plain text is written as it
            // is.
            return text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";
        }
        var csv = new StringBuilder();
        // The header row uses the property names, in the same order as the values in each row
        // below it.
        csv.AppendLine(string.Join(",", nameof(TicketListItem.Id), nameof(TicketListItem.Title), nameof(TicketListItem.CustomerName), nameof(TicketListItem.SubjectName), nameof(TicketListItem.Status), nameof(TicketListItem.HandlerNames), nameof(TicketListItem.TotalCost), nameof(TicketListItem.CreatedAt)));
        foreach (var item in items)
            csv.AppendLine(string.Join(",", new object?[] { item.Id, item.Title, item.CustomerName, item.SubjectName, TranslateCode(item.Status), item.HandlerNames, item.TotalCost, item.CreatedAt }.Select(Cell)));
        return csv.ToString();
    }

    private static CustomerRoundedPanel WhiteCard() => new() { CornerRadius = 16, Width = 255, BackColor = Color.White, Margin = new Padding(0, 0, 0, 10) };

    /// <summary>Paints the avatar label as a filled circle with its initial centred.</summary>
    private static void DrawAvatarPaint(object? sender, PaintEventArgs e)
    {
        if (sender is not Label avatar) return;
        using var brush = new SolidBrush(avatar.BackColor);
        // Clearing to the parent's colour hides the label's own square background outside the
        // circle.
        e.Graphics.Clear(avatar.Parent?.BackColor ?? Color.White);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Subtracting one from the width and height keeps the circle's right and bottom edges
        // inside the label.
        e.Graphics.FillEllipse(brush, 0, 0, avatar.Width - 1, avatar.Height - 1);
        TextRenderer.DrawText(e.Graphics, avatar.Text, avatar.Font, avatar.ClientRectangle, avatar.ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }

    /// <summary>Draws the rounded outline of a quick-action button.</summary>
    private static void DrawButtonRadiusPaint(object? sender, PaintEventArgs e)
    {
        if (sender is not Button button) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = CustomerRoundedPanel.RoundedPath(new Rectangle(0, 0, button.Width - 1, button.Height - 1), 8);
        using var pen = new Pen(Color.FromArgb(214, 228, 255));
        e.Graphics.DrawPath(pen, path);
    }
}
