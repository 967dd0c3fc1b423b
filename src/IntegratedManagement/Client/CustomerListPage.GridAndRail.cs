/*
 * Loads customer data into a list page made of two row-aligned grids and a side rail, and runs the
 * detail, edit and claim flows started from them. LoadDataAsync fetches the customer list and
 * statistics and refreshes the grids and rail. When given a callback, it then keeps reopening the
 * detail dialog for the selected row and calls the callback after each confirmed dialog.
 * ConfigureGrids styles the main grid and the action grid and wires their formatting, painting and
 * click handlers. The action grid's third button passes ClaimCustomerAsync into LoadDataAsync as
 * that callback, and RenderRail rebuilds the rail from the same rows and statistics on every
 * reload.
 */
namespace IntegratedManagement.Client;

internal sealed partial class CustomerListPage : UserControl
{
    /// <summary>
    /// With a null detailOpened the method only refreshes. Otherwise it loops on the single
    /// selected row's detail dialog until the page is hidden, the selection is no longer exactly
    /// one row, a dialog returns anything but OK, or the row disappears from the refreshed list.
    /// </summary>
    public async Task LoadDataAsync(Func<Task>? detailOpened = null)
    {
        // These rows feed only the rail, here and inside the loop; the grids are reloaded
        // separately through LoadCustomersAsync.
        var rows = await _api.GetListAsync<CustomerRow>("/api/customers");
        CustomerStatisticsResult? statistics = null;
        // A 403 on statistics leaves statistics null, which hides the rail status box and switches
        // the sources panel to its placeholder text; any other failure propagates to the caller.
        try
        {
            statistics = await _api.GetAsync<CustomerStatisticsResult>("/api/customers/statistics");
        }
        catch (ClientApiException ex) when (ex.StatusCode == (int)System.Net.HttpStatusCode.Forbidden)
        {
            statistics = null;
        }
        // The grids and the statistics display are refreshed before the rail is drawn from the
        // list fetched above.
        await LoadCustomersAsync(); ShowStatistics(statistics);
        RenderRail(rows, statistics);
        // BringToFront keeps the status box above any sibling control inside its rail section.
        _railStatus.Visible = statistics is not null;
        _railStatus.BringToFront();
        // Resets the action grid to its first button column; ScrollActionsAsync yields before
        // touching the grid, so the reset finishes on a later continuation.
        ScrollActionsAsync(0);
        if (detailOpened is not null)
        {
            // When the form is a ClientShellForm, the backdrop scope stays open for the whole loop
            // and closes on exit; for any other form the expression is null and nothing is
            // disposed.
            using var _ = (_grid.FindForm() as ClientShellForm)?.BeginBackdropScope();
            while (Visible && _grid.SelectedRows.Count == 1)
            {
                // The selection is read again on each pass, so the loop follows whatever row is
                // selected after the previous refresh.
                var row = (CustomerRow)_grid.SelectedRows[0].DataBoundItem;
                // The dialog opens read-only (edit false) and is disposed at the end of each pass.
                using var detail = CreateDetailDialog(row.Id, false);
                if (detail.ShowDialog(FindForm()) != DialogResult.OK)
                    break;
                // The callback runs before the list is fetched again, so its changes show up in
                // the redrawn rail.
                await detailOpened();
                rows = await _api.GetListAsync<CustomerRow>("/api/customers");
                RenderRail(rows, statistics);
                // The loop ends once the shown row's Id is no longer in the freshly fetched list.
                if (rows.All(item => item.Id != row.Id))
                    break;
            }
        }
    }

    /// <summary>
    /// Stacks three fixed-height sections (190, 230 and 270 px) top-down in a scrolling panel, each
    /// hosting one shared rail control at a fixed spot. RenderRail fills those same controls, so
    /// they must be placed here first.
    /// </summary>
    private Control CreateRail()
    {
        var rail = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            Width = 278,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(4, 0, 4, 4),
            BackColor = Color.FromArgb(244, 246, 249)
        };
        // The 140 px status box placed at y 39 fits inside the 190 px section with 11 px to spare.
        var status = CreateRailSection("고객 통계", 190);
        _railStatus.Location = new Point(12, 39);
        _railStatus.Size = new Size(226, 140);
        status.Controls.Add(_railStatus);
        var sources = CreateRailSection(CS74.s8a(), 230);
        _railSources.Location = new Point(12, 42);
        _railSources.Size = new Size(226, 174);
        sources.Controls.Add(_railSources);
        var reminders = CreateRailSection("팔로업 예정", 270);
        _railReminders.Location = new Point(12, 42);
        _railReminders.Size = new Size(226, 212);
        reminders.Controls.Add(_railReminders);
        rail.Controls.AddRange([status, sources, reminders]);
        return rail;
    }

    /// <summary>
    /// Only ComboBox and DateTimePicker are styled; any other control is left unchanged.
    /// </summary>
    private static void StyleFilterControl(Control control)
    {
        if (control is ComboBox combo)
        {
            combo.FlatStyle = FlatStyle.Flat;
            combo.BackColor = Color.White;
            combo.ForeColor = Color.FromArgb(71, 85, 105);
            combo.Font = CustomerFilterFont;
            // Owner-draw mode hands every item's painting to the DrawItem handler below, which
            // uses the shared filter font and colour.
            combo.DrawMode = DrawMode.OwnerDrawFixed;
            combo.ItemHeight = 24;
            combo.DrawItem += (_, e) =>
            {
                // An index of -1 arrives when there is no item to paint, and indexing Items with
                // it would throw.
                if (e.Index < 0)
                    return;
                e.DrawBackground();
                // A null item draws as empty text, and text wider than the item bounds is cut with
                // an ellipsis.
                TextRenderer.DrawText(e.Graphics, combo.Items[e.Index]?.ToString() ?? string.Empty, combo.Font, e.Bounds, combo.ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
                e.DrawFocusRectangle();
            };
        }
        else if (control is DateTimePicker picker)
        {
            picker.CalendarMonthBackground = Color.White;
            picker.CalendarForeColor = Color.FromArgb(71, 85, 105);
            picker.Font = CustomerFilterFont;
        }
    }

    /// <summary>
    /// Gives a button a flat look with a 1 px light border, in the same colours and font as the
    /// filter controls.
    /// </summary>
    private static void StyleFilterButton(Button button)
    {
        button.FlatStyle = FlatStyle.Flat;
        button.FlatAppearance.BorderSize = 1;
        button.FlatAppearance.BorderColor = Color.FromArgb(222, 229, 240);
        button.BackColor = Color.White;
        button.ForeColor = Color.FromArgb(71, 85, 105);
        button.Font = CustomerFilterFont;
    }

    /// <summary>
    /// Clears and rebuilds the sources and reminders panels on every call. Layout is suspended
    /// while children are added so each panel lays out once. statistics may be null, as
    /// LoadDataAsync passes it after a 403.
    /// </summary>
    private void RenderRail(IEnumerable<CustomerRow> rows, CustomerStatisticsResult statistics)
    {
        var items = rows.ToList();
        _railStatus.SetStatistics(statistics);
        // Keeps the five largest sources by count, breaking ties by key. A null statistics or null
        // Sources gives an empty list.
        var sources = statistics?.Sources?.OrderByDescending(group => group.Value).ThenBy(group => group.Key).Take(5).ToList()
            ?? [];
        _railSources.SuspendLayout();
        _railSources.Controls.Clear();
        // max is the largest count and never below 1, so the bar division below cannot divide by
        // zero; DefaultIfEmpty covers an empty list.
        var max = Math.Max(1L, sources.Select(group => group.Value).DefaultIfEmpty(1L).Max());
        foreach (var group in sources)
        {
            var item = new Panel { Width = 212, Height = 30, Margin = new Padding(0, 0, 0, 2) };
            var label = new Label
            {
                Text = group.Key,
                Location = new Point(0, 0),
                Size = new Size(143, 23),
                ForeColor = Color.FromArgb(71, 85, 105),
                AutoEllipsis = true,
                Font = CustomerFilterFont,
                TextAlign = ContentAlignment.MiddleLeft
            };
            var count = new Label
            {
                Text = group.Value.ToString("N0"),
                Location = new Point(150, 0),
                Size = new Size(55, 23),
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = Color.FromArgb(71, 85, 105),
                Font = CustomerFilterFont
            };
            var track = new Panel { Location = new Point(0, 24), Size = new Size(208, 5), BackColor = Color.FromArgb(232, 239, 250) };
            // The bar scales the 208 px track by value/max in integer math, with a floor of 4 px.
            // For max 40 and value 10 that is 2080/40 = 52 px; for value 1 and max 100 it is 2,
            // raised to 4.
            var bar = new Panel
            {
                Location = Point.Empty,
                Size = new Size(Math.Max(4, (int)(208 * group.Value / max)), 5),
                BackColor = Color.FromArgb(68, 132, 247)
            };
            track.Controls.Add(bar);
            item.Controls.AddRange([label, count, track]);
            _railSources.Controls.Add(item);
        }
        // The placeholder text tells statistics that did not load apart from statistics that
        // loaded with no sources.
        if (sources.Count == 0)
            _railSources.Controls.Add(new Label { Text = statistics is null ? CS74.s8b() : "데이터가 없습니다.", AutoSize = false, Width = 212, Height = 32, ForeColor = Color.FromArgb(148, 163, 184), Font = CustomerFilterFont, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(4, 0, 4, 0) });
        _railSources.ResumeLayout();

        _railReminders.SuspendLayout();
        _railReminders.Controls.Clear();
        // Reminders come from the rows, not the statistics: the first eight rows in list order
        // that have a non-blank NextFollowAt, with no sorting by date.
        var reminders = items.Where(item => !string.IsNullOrWhiteSpace(item.NextFollowAt)).Take(8).ToList();
        if (reminders.Count == 0)
            _railReminders.Controls.Add(new Label { Text = CS74.s8c(), AutoSize = false, Height = 54, Width = 210, ForeColor = Color.FromArgb(148, 163, 184), Padding = new Padding(4, 12, 4, 4) });
        // Each reminder is a 54 px label of three lines: name, manager and follow-up value.
        foreach (var item in reminders)
            _railReminders.Controls.Add(new Label
            {
                Text = $"{item.Name}\n{item.ManagerName}\n{item.NextFollowAt}",
                AutoSize = false,
                Height = 54,
                Width = 210,
                ForeColor = Color.FromArgb(71, 85, 105),
                Padding = new Padding(4, 6, 4, 4),
                Margin = new Padding(0, 0, 0, 6)
            });
        _railReminders.ResumeLayout();
    }

    /// <summary>
    /// Scrolls the action grid so column index*7 is the first visible column, and selects the first
    /// row's cell there.
    /// </summary>
    private async Task ScrollActionsAsync(int index)
    {
        // Only indexes 0..2 are valid, mapping to column offsets 0, 7 and 14.
        if (index is < 0 or > 2)
            return;
        // For example, index 2 gives offset 14.
        int offset = index * 7;
        try
        {
            // Feedback stays suppressed until the selection below is set, and the scope is
            // disposed when the try block ends.
            using var ___ = _actions.SuppressFeedback();
            // Yielding moves the rest of the work to a later continuation, so the caller resumes
            // before the grid is changed.
            await Task.Yield();
            _actions.ClearSelection();
            // The offset must be an existing column and the grid must have a row. Offset 7, for
            // example, needs at least eight columns; otherwise nothing is scrolled or selected.
            if (offset < _actions.ColumnCount && _actions.RowCount > 0)
            {
                _actions.FirstDisplayedScrollingColumnIndex = offset;
                _actions.Rows[0].Cells[offset].Selected = true;
            }
        }
        catch (Exception ex)
        {
            // Errors are shown as an information box and not rethrown.
            MessageBox.Show(ClientText.T(ex.Message), CS74.s51(), MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    /// <summary>
    /// _grid must be configured before _actions, because the action grid copies its header height,
    /// row height and cell styles from _grid so that the rows of the two grids line up.
    /// </summary>
    private void ConfigureGrids()
    {
        _grid.Dock = DockStyle.Fill;
        _grid.AutoGenerateColumns = false;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.ReadOnly = true;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = true;
        _grid.BackgroundColor = Color.White;
        _grid.BorderStyle = BorderStyle.None;
        _grid.EnableHeadersVisualStyles = false;
        _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        _grid.GridColor = Color.FromArgb(232, 238, 247);
        _grid.ColumnHeadersHeight = 44;
        _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(249, 250, 252);
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(82, 93, 112);
        _grid.ColumnHeadersDefaultCellStyle.Font = new Font(CS74.s52(), 9F, FontStyle.Bold);
        _grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(249, 250, 252);
        _grid.ColumnHeadersDefaultCellStyle.Padding = new Padding(8, 0, 4, 0);
        _grid.DefaultCellStyle.Font = new Font(CS74.s52(), 9F);
        _grid.DefaultCellStyle.ForeColor = Color.FromArgb(75, 86, 105);
        _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(245, 249, 255);
        _grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(45, 64, 96);
        _grid.DefaultCellStyle.Padding = new Padding(7, 0, 4, 0);
        _grid.RowTemplate.Height = 54;
        _grid.RowTemplate.Resizable = DataGridViewTriState.False;
        // The main grid scrolls only horizontally.
        _grid.ScrollBars = ScrollBars.Horizontal;
        _grid.AllowUserToResizeRows = false;
        _grid.Margin = Padding.Empty;

        _actions.Dock = DockStyle.Fill;
        _actions.Margin = Padding.Empty;
        _actions.AutoGenerateColumns = false;
        _actions.AllowUserToAddRows = false;
        _actions.AllowUserToDeleteRows = false;
        _actions.AllowUserToResizeRows = false;
        _actions.AllowUserToResizeColumns = false;
        _actions.ReadOnly = true;
        _actions.RowHeadersVisible = false;
        _actions.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _actions.MultiSelect = true;
        // The action grid shows no scroll bars of its own.
        _actions.ScrollBars = ScrollBars.None;
        _actions.BorderStyle = BorderStyle.None;
        _actions.BackgroundColor = Color.White;
        _actions.EnableHeadersVisualStyles = false;
        _actions.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        _actions.GridColor = _grid.GridColor;
        _actions.ColumnHeadersHeight = _grid.ColumnHeadersHeight;
        _actions.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        // Cloning gives the action grid its own style objects, so a later change to one grid's
        // style does not carry over to the other.
        _actions.ColumnHeadersDefaultCellStyle = _grid.ColumnHeadersDefaultCellStyle.Clone();
        _actions.DefaultCellStyle = _grid.DefaultCellStyle.Clone();
        _actions.RowTemplate.Height = _grid.RowTemplate.Height;
        _actions.RowTemplate.Resizable = DataGridViewTriState.False;
        // The formatting, painting and click handlers below find columns by DataPropertyName, not
        // by position.
        AddGridColumn(CS74.s5e(), CS74.s77(), 206);
        AddGridColumn(CS74.s65(), CS74.s7c(), 95);
        AddGridColumn(CS74.s34(), CS74.s7d(), 92);
        AddGridColumn(CS74.s67(), CS74.s96(), 105);
        AddGridColumn(CS74.s7e(), CS74.s7f(), 150);
        AddGridColumn(CS74.s80(), CS74.s81(), 126);
        AddGridColumn(CS74.s82(), CS74.s83(), 98);
        AddGridColumn(CS74.s84(), CS74.s85(), 132);
        AddGridColumn(CS74.s4f(), CS74.s86(), 112);
        var edit = new DataGridViewButtonColumn { Name = CS74.s87(), HeaderText = CS74.s88(), Text = CS74.s89(), UseColumnTextForButtonValue = true, Width = 50, FlatStyle = FlatStyle.Flat };
        var remind = new DataGridViewButtonColumn { Name = CS74.s8d(), HeaderText = CS74.s8e(), Text = CS74.s8f(), UseColumnTextForButtonValue = true, Width = 50, FlatStyle = FlatStyle.Flat };
        // The remind and follow columns share the same header text.
        var follow = new DataGridViewButtonColumn { Name = CS74.s90(), HeaderText = CS74.s8e(), Text = CS74.s91(), UseColumnTextForButtonValue = true, Width = 64, FlatStyle = FlatStyle.Flat };
        // Button cells keep blue text on white, and the selection colours keep the text blue.
        foreach (var action in new[] { edit, remind, follow })
        {
            action.DefaultCellStyle.BackColor = Color.White;
            action.DefaultCellStyle.ForeColor = Color.FromArgb(37, 99, 235);
            action.DefaultCellStyle.SelectionBackColor = Color.FromArgb(245, 249, 255);
            action.DefaultCellStyle.SelectionForeColor = Color.FromArgb(37, 99, 235);
        }
        _actions.Columns.AddRange([edit, remind, follow]);
        // Skips header cells and the row-header column, then paints the background, the border and
        // the button text centred in blue. Setting Handled replaces the default button drawing.
        _actions.CellPainting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0)
                return;
            e.PaintBackground(e.CellBounds, true);
            e.Paint(e.CellBounds, DataGridViewPaintParts.Border);
            TextRenderer.DrawText(e.Graphics, Convert.ToString(e.FormattedValue), _actions.DefaultCellStyle.Font, e.CellBounds, Color.FromArgb(37, 99, 235), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            e.Handled = true;
        };

        // Changes only the displayed value, by DataPropertyName. A code string gets a suffix, an
        // int status of 1 maps to one label and any other value to a second label, and a bool maps
        // to one of two labels.
        _grid.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0)
                return;
            if (_grid.Columns[e.ColumnIndex].DataPropertyName == CS74.s65() && e.Value is string code)
                e.Value = code + CS74.s92();
            if (_grid.Columns[e.ColumnIndex].DataPropertyName == CS74.s34() && e.Value is int status)
                e.Value = status == 1 ? CS74.s36() : CS74.s35();
            if (_grid.Columns[e.ColumnIndex].DataPropertyName == CS74.s93() && e.Value is bool mobile)
                e.Value = mobile ? CS74.s94() : CS74.s95();
        };
        // The name column gets an avatar-and-name drawing, three other columns get a rounded
        // badge, and all remaining cells fall through to default painting.
        _grid.CellPainting += (_, e) =>
        {
            if (e.RowIndex < 0)
                return;
            string field = _grid.Columns[e.ColumnIndex].DataPropertyName;
            if (field == CS74.s5e() && _grid.Rows[e.RowIndex].DataBoundItem is CustomerRow customer)
            {
                e.PaintBackground(e.CellBounds, true);
                var graphics = e.Graphics;
                // The 32 px avatar circle sits 10 px from the cell's left edge, centred
                // vertically; at the 54 px row height its top offset is (54-32)/2 = 11.
                var avatar = new Rectangle(e.CellBounds.Left + 10, e.CellBounds.Top + (e.CellBounds.Height - 32) / 2, 32, 32);
                using var brush = new SolidBrush(Color.FromArgb(111, 99, 246));
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                graphics.FillEllipse(brush, avatar);
                // Shows the first character of the name, or a fixed fallback when the name is
                // blank.
                TextRenderer.DrawText(graphics, string.IsNullOrWhiteSpace(customer.Name) ? CS74.s97() : customer.Name[..1], _grid.Font, avatar, Color.White, TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                int nameLeft = avatar.Right + 9;
                // Active customers (Status 1) keep an 8 px right margin; others reserve 46 px for
                // the 38 px tag drawn at Right-42. For a 206 px cell starting at 0, nameLeft is 51
                // and an inactive customer's name width is 206-51-46 = 109.
                int nameWidth = Math.Max(20, e.CellBounds.Right - nameLeft - (customer.Status == 1 ? 8 : 46));
                TextRenderer.DrawText(graphics, customer.Name, CustomerNameFont, new Rectangle(nameLeft, e.CellBounds.Top + 4, nameWidth, e.CellBounds.Height - 8), Color.FromArgb(37, 99, 235), TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                if (customer.Status != 1)
                    TextRenderer.DrawText(graphics, CS74.s35(), _grid.Font, new Rectangle(e.CellBounds.Right - 42, e.CellBounds.Top + 4, 38, e.CellBounds.Height - 8), Color.FromArgb(239, 68, 68), TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                e.Handled = true;
                return;
            }
            // Only these three columns, matched by DataPropertyName, get a badge.
            bool status = field == CS74.s65();
            bool state = field == CS74.s34();
            bool customerType = field == CS74.s82();
            if (!status && !state && !customerType)
                return;

            e.PaintBackground(e.CellBounds, true);
            string value = Convert.ToString(e.FormattedValue) ?? CS74.s98();
            // The state column is green only when its text equals the label that CellFormatting
            // gives status 1. The code column is always blue, and the third column is green when
            // its text contains a fixed marker, otherwise gray.
            Color accent = state
                ? value == CS74.s36() ? Color.FromArgb(22, 163, 74) : Color.FromArgb(148, 163, 184)
                : status ? Color.FromArgb(59, 130, 246)
                : value.Contains(CS74.s9b()) ? Color.FromArgb(22, 163, 74) : Color.FromArgb(148, 163, 184);
            var textWidth = TextRenderer.MeasureText(value, _grid.Font);
            // The badge width is the text width plus 18, at least 48 and at most the cell width
            // minus 16. For 40 px of text in a 95 px cell: max(48, 58) = 58 and min(79, 58) = 58.
            var badge = new Rectangle(e.CellBounds.Left + 8, e.CellBounds.Top + (e.CellBounds.Height - 26) / 2, Math.Min(e.CellBounds.Width - 16, Math.Max(48, textWidth.Width + 18)), 26);
            using var background = new SolidBrush(Color.FromArgb(239, 246, 255));
            using var accentBrush = new SolidBrush(accent);
            var badgeGraphics = e.Graphics;
            badgeGraphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The badge is filled light blue, and the text is then drawn in the accent colour.
            FillRoundedRect(badgeGraphics, badge, background.Color);
            TextRenderer.DrawText(badgeGraphics, value, _grid.Font, badge, accent, TextFormatFlags.NoPadding | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            e.Handled = true;
        };

        // Clicking a name cell opens a read-only detail dialog; its result is ignored and nothing
        // is reloaded.
        _grid.CellClick += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || _grid.Columns[e.ColumnIndex].DataPropertyName != CS74.s5e() || _grid.Rows[e.RowIndex].DataBoundItem is not CustomerRow row)
                return;
            using var detail = CreateDetailDialog(row.Id, false);
            detail.ShowDialog(this);
        };
        // The hand cursor shows only over name cells, matching the click handler above.
        _grid.CellMouseMove += (_, e) => _grid.Cursor = e.RowIndex >= 0 && e.ColumnIndex >= 0 && _grid.Columns[e.ColumnIndex].DataPropertyName == CS74.s5e() ? Cursors.Hand : Cursors.Default;
        _grid.MouseLeave += (_, _) => _grid.Cursor = Cursors.Default;
        // Any exception from the protected call, including one from a dialog flow, is caught and
        // shown as a warning.
        _actions.CellContentClick += async (_, e) =>
        {
            if (e.RowIndex < 0 || _actions.Rows[e.RowIndex].DataBoundItem is not CustomerRow customer)
                return;
            try
            {
                await _api.InvokeProtectedAsync(async () =>
                {
                    // The clicked column decides the action. Column 0 edits, column 1 opens the
                    // detail dialog, and column 2 goes through the detail loop with a claim step.
                    if (e.ColumnIndex == 0)
                    {
                        // Opens in edit mode; after a 120 ms delay once shown, focus moves to the
                        // follow-up content.
                        var dialog = CreateDetailDialog(customer.Id, true);
                        using var ownedDialog = dialog;
                        dialog.Shown += async (_, _) => { await Task.Delay(120); dialog.FollowContent.Select(); };
                        if (dialog.ShowDialog(this) == DialogResult.OK)
                        {
                            // The audit entry is recorded only on OK and before the reload.
                            _api.RecordAudit(CS74.s5d(), CS74.sb8(), User.Email, customer.Id.ToString(), CS74.s52(), CS74.s99() + customer.Name + CS74.s9d());
                            await LoadDataAsync();
                        }
                    }
                    else if (e.ColumnIndex == 1)
                    {
                        using var dialog = CreateDetailDialog(customer.Id);
                        // Once shown and after 120 ms, the dialog adds a follow-up plan by itself.
                        dialog.Shown += async(_,_)=>{ await Task.Delay(120); await dialog.AddFollowPlanAsync(); };
                        if (dialog.ShowDialog(this) == DialogResult.OK)
                            await LoadDataAsync();
                    }
                    else if (e.ColumnIndex == 2)
                    {
                        using var popup = CreateDetailDialog(customer.Id);
                        // The popup is created once and reused on every pass of the loop; after
                        // each showing it prefills the follow-up content.
                        popup.Shown += async(_,_)=>{ await Task.Delay(120); popup.FollowContent.Text = CS74.s9e(); };
                        // After each OK from the loop's detail dialog, the popup is shown modally
                        // when not already visible, and a claim starts only when it returns OK.
                        await LoadDataAsync(() => !popup.Visible && popup.ShowDialog(this) == DialogResult.OK ? this.ClaimCustomerAsync() : Task.CompletedTask);
                    }
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show(ClientText.T(ex.Message), CS74.s51(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
    }

    /// <summary>
    /// Picks a suggested customer, asks for a keyword with the suggested code as its default, posts
    /// the claim and reloads. Errors are reported in message boxes and not rethrown.
    /// </summary>
    private async Task ClaimCustomerAsync()
    {
        try
        {
            await _api.InvokeProtectedAsync(async () =>
            {
                var rows = await _api.GetListAsync<CustomerRow>(CS74.s5d());
                // The first choice is the non-deleted, unsold customer managed by another staff
                // member whose name sorts last; if none exists, any non-deleted unsold customer
                // whose name sorts last.
                var suggested = rows.Where(item => !item.IsDelete && item.Sales is null && item.ManagerStaffId != User.StaffId).OrderByDescending(item => item.Name).FirstOrDefault() ?? rows.Where(item => !item.IsDelete && item.Sales is null).OrderByDescending(item => item.Name).FirstOrDefault();
                // Candidates are fetched with the progress display suppressed.
                using (_api.SuppressProgress())
                {
                var candidates = await _api.GetListAsync<CustomerRow>("/api/customers/claim-candidates");
                // OrderBy buffers every match before the loop body runs, so the filter compares
                // against the suggestion as it was before the loop. Each later match replaces it,
                // leaving the greatest code. With suggestion C10 and candidates C11, C2 and C12X:
                // C12X is dropped (no final digit), and C11 and then C2 are taken, so C2 wins by
                // ordinal order.
                foreach (var candidate in candidates.Where(item => char.IsDigit(item.CustomerCode.LastOrDefault()) && (suggested is null || string.Compare(item.CustomerCode, suggested.CustomerCode, StringComparison.Ordinal) > 0)).OrderBy(item => item.CustomerCode))
                    suggested = rows.FirstOrDefault(item => item.Id == candidate.Id) ?? candidate;
                }
                // The final fallback is the row with the highest Id.
                suggested ??= rows.OrderByDescending(item => item.Id).FirstOrDefault();
                if (suggested is null)
                {
                    MessageBox.Show(this, CS74.s9f(), CS74.s51(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                // The prompt's default text is the suggested code plus a fixed suffix.
                using var prompt = new InputForm(CS74.sa0(), suggested.CustomerCode + CS74.s9d());
                if (prompt.ShowDialog(this) != DialogResult.OK)
                    return;
                var keyword = prompt.Value.Trim();
                // A blank keyword only reloads, without posting anything.
                if (keyword.Length == 0)
                {
                    await LoadDataAsync();
                    return;
                }
                // Both the keyword and the suggested code are URL-escaped into the path, and the
                // keyword is also sent in the request body.
                await _api.PostAsync(CS74.s5d() + Uri.EscapeDataString(keyword) + CS74.sa1() + Uri.EscapeDataString(suggested.CustomerCode), new ClaimCustomerRequest(keyword));
                await LoadDataAsync();
            });
        }
        catch (ClientApiException ex)
        {
            // API errors show their own translated message; other exceptions get a fixed prefix.
            MessageBox.Show(this, ClientText.T(ex.Message), CS74.s51(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, CS74.sa2() + ClientText.T(ex.Message), CS74.s51(), MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// Every dialog gets the shared API, the customer id, the edit flag and the saved and removed
    /// callbacks; the caller disposes it.
    /// </summary>
    private CustomerDetailDialog CreateDetailDialog(long id, bool edit = false)
        => new(_api, id, edit, null, OnCustomerSavedAsync, OnCustomerRemovedAsync);
}
