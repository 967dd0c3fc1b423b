/*
 * Builds, draws and lays out the order list grid, the summary sidebar and the batch-selection
 * state of the order management page. ConfigureGrid defines the columns and hooks PaintCell, which
 * custom-draws five columns from each row's bound OrderItem through Fill and DrawText.
 * PopulateSummary pushes OrderMetrics into the stat labels, status tabs, today cards and ring, and
 * PresentTabs restyles the tabs. LayoutGrid swaps column minimum widths and moves the sidebar
 * below the list as the scroll area narrows. SetBatch, ToggleSelection and RefreshBatchState share
 * _batch and _selection, and RefreshBatchState ends with a grid repaint so the selection column
 * redraws.
 */
namespace IntegratedManagement.Client;

using System.Drawing.Drawing2D;
using OrderManagement;

internal sealed partial class OrderManagementPage : UserControl
{
    private void ConfigureGrid()
    {
        // Shared grid styling is applied first, so every assignment below overrides whatever it
        // set.
        ReferenceUi.Grid(_grid, 47);
        _grid.Height = 110;
        _grid.Dock = DockStyle.Top;
        _grid.DefaultCellStyle.ForeColor = Color.FromArgb(88, 94, 103);
        _grid.DefaultCellStyle.Font = ReferenceUi.Font(10);
        _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(237, 245, 255);
        _grid.DefaultCellStyle.SelectionForeColor = _grid.DefaultCellStyle.ForeColor;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = Color.White;
        _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(138, 146, 158);
        _grid.GridColor = Line;
        _grid.AllowUserToResizeRows = false;
        _grid.ScrollBars = ScrollBars.None;
        // Selection column, hidden until SetBatch shows it, with a fixed 35-pixel width and no
        // auto-sizing; PaintCell's last branch draws its cells.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = baa.dvb.acI(), HeaderText = baa.dvb.ael(), MinimumWidth = 35, Width = 35, Visible = false, AutoSizeMode = DataGridViewAutoSizeColumnMode.None });
        // The last number of each column matches the minimum width LayoutGrid restores in wide
        // mode, so the two lists must change together.
        ReferenceUi.Column(_grid, baa.dvb.sz(), baa.dvb.aeM(), 91, 102);
        ReferenceUi.Column(_grid, baa.dvb.RX(), baa.dvb.sZ(), 146, 107);
        ReferenceUi.Column(_grid, baa.dvb.acJ(), baa.dvb.fc(), 155, 104);
        ReferenceUi.Column(_grid, baa.dvb.Hp(), baa.dvb.aem(), 100, 86);
        ReferenceUi.Column(_grid, baa.dvb.wG(), baa.dvb.aeN(), 141, 137);
        ReferenceUi.Column(_grid, baa.dvb.Xy(), baa.dvb.aen(), 94, 85);
        ReferenceUi.Column(_grid, baa.dvb.aeO(), baa.dvb.FN(), 73, 66);
        ReferenceUi.Column(_grid, baa.dvb.aeo(), baa.dvb.SE(), 80, 67);
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = baa.dvb.aeP(), HeaderText = baa.dvb.Si(), FillWeight = 106, MinimumWidth = 139, SortMode = DataGridViewColumnSortMode.NotSortable });
        foreach (var name in new[] { baa.dvb.aeP(), baa.dvb.sz(), baa.dvb.wG(), baa.dvb.acI() }) _grid.Columns[name].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _grid.Columns[baa.dvb.Hp()].HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
        // This replaces the column's whole DefaultCellStyle, so it has to run before the gray loop
        // below, or the gray colours set there would be lost.
        _grid.Columns[baa.dvb.Hp()].DefaultCellStyle = new() { Format = baa.dvb.WI(), Alignment = DataGridViewContentAlignment.MiddleRight };
        _grid.Columns[baa.dvb.sz()].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        var gray = Color.FromArgb(88, 93, 101);
        foreach (var name in new[] { baa.dvb.sz(), baa.dvb.acJ(), baa.dvb.Hp(), baa.dvb.aeO() })
        {
            var style = _grid.Columns[name].DefaultCellStyle;
            style.ForeColor = gray;
            style.SelectionForeColor = gray;
        }
        _grid.CellFormatting += (_, e) =>
        {
            // Only string values in this column are rewritten: an empty string shows baa.dvb.sC(),
            // and any other text gets baa.dvb.afF() in front; null values pass through unchanged.
            if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == baa.dvb.aeo() && e.Value is string text) e.Value = text.Length == 0 ? baa.dvb.sC() : baa.dvb.afF() + text;
        };
        _grid.CellPainting += PaintCell;
        // The tooltip reads the cell's raw Value, so it does not include the text added in
        // CellFormatting.
        _grid.CellToolTipTextNeeded += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex >= 0) e.ToolTipText = Convert.ToString(_grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value) ?? baa.dvb.fH(); };
        ReferenceUi.Empty(_grid, baa.dvb.aep());
    }

    /// <summary>
    /// Custom-draws only rows bound to an OrderItem and only five columns; every other cell falls
    /// through to default painting. Background, border and selection background are painted first,
    /// then the content, and e.Handled stops the grid from drawing its own text on top.
    /// </summary>
    private void PaintCell(object? sender, DataGridViewCellPaintingEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0 || _grid.Rows[e.RowIndex].DataBoundItem is not OrderItem item) return;
        var column = _grid.Columns[e.ColumnIndex].Name;
        if (column != baa.dvb.RX() && column != baa.dvb.wG() && column != baa.dvb.Xy() && column != baa.dvb.aeP() && column != baa.dvb.acI()) return;
        e.Paint(e.ClipBounds, DataGridViewPaintParts.Background | DataGridViewPaintParts.Border | DataGridViewPaintParts.SelectionBackground);
        var r = e.CellBounds;
        var g = e.Graphics;
        if (column == baa.dvb.RX())
        {
            // A 28x29 avatar, 7 pixels in and centred vertically; in a 47-pixel-high cell its top
            // is (47 - 29) / 2 = 9 pixels down.
            var avatar = new Rectangle(r.Left + 7, r.Top + (r.Height - 29) / 2, 28, 29);
            Fill(g, avatar, 9, Color.FromArgb(110, 105, 244));
            // A blank name is replaced before its first character is taken for the avatar letter.
            var name = string.IsNullOrWhiteSpace(item.Name) ? baa.dvb.aeQ() + item.Id : item.Name;
            DrawText(g, name[..1], avatar, Color.White, true, true);
            DrawText(g, name, Rectangle.FromLTRB(avatar.Right + 8, r.Top, r.Right - 4, r.Bottom), Ink, true);
        }
        else if (column == baa.dvb.wG())
        {
            // Tuple of (text colour, chip background): two status values map to green, two to
            // amber, one to red, and any other to blue.
            var colors = item.Status is var status && (status == baa.dvb.dJ() || status == baa.dvb.dk()) ? (Color.FromArgb(15, 173, 92), Color.FromArgb(230, 249, 239)) : item.Status is var s && (s == baa.dvb.dI() || s == baa.dvb.dK()) ? (Color.FromArgb(180, 108, 28), Color.FromArgb(255, 242, 224)) : item.Status == baa.dvb.dj() ? (Color.FromArgb(183, 78, 81), Color.FromArgb(252, 236, 237)) : (Blue, Color.FromArgb(232, 241, 255));
            var done = item.Status == baa.dvb.dK() || item.Status == baa.dvb.dk();
            var unpaid = !done && item.Amount > item.Paid;
            // The chip (70) plus a 3-pixel gap and a 58-pixel label make 131, which is centred
            // when the unpaid label shows. In a 137-wide cell the offset is 3, or 33 without the
            // label; Math.Max keeps the chip at the left edge in narrower cells.
            var start = r.Left + Math.Max(0, (r.Width - (unpaid ? 131 : 70)) / 2);
            var chip = new Rectangle(start, r.Top + (r.Height - 24) / 2, 70, 24);
            Fill(g, chip, 12, colors.Item2);
            DrawText(g, item.StatusText, chip, colors.Item1, true, true);
            if (unpaid) DrawText(g, _compactGrid ? baa.dvb.aeR() : baa.dvb.aeq(), new(chip.Right + 3, r.Top, _compactGrid ? 34 : 58, r.Height), Color.FromArgb(220, 38, 38), true, true);
        }
        else if (column == baa.dvb.Xy())
        {
            var text = string.IsNullOrWhiteSpace(item.Subject) ? baa.dvb.aer() : item.Subject;
            // Chip width is the text width plus 13, at least 68 and at most the cell width minus
            // 12; 40-pixel text gives 68, and in an 85-wide cell the cap is 73.
            var width = Math.Min(r.Width - 12, Math.Max(68, TextRenderer.MeasureText(text, _grid.Font).Width + 13));
            var chip = new Rectangle(r.Left + 6, r.Top + (r.Height - 24) / 2, width, 24);
            Fill(g, chip, 12, Color.FromArgb(232, 241, 255));
            DrawText(g, text, chip, Blue, true, true);
        }
        else if (column == baa.dvb.aeP())
        {
            foreach (var (text, bounds) in ActionButtons(item, r)) DrawText(g, text, bounds, Blue, true, true);
        }
        else DrawText(g, CanSelect(item) ? _selection.Contains(item.Id) ? baa.dvb.aeS() : baa.dvb.ael() : baa.dvb.fH(), r, Blue, center: true);
        e.Handled = true;
    }

    private static void Fill(Graphics g, Rectangle r, int radius, Color color)
    {
        // Empty rectangles are skipped before any path is built.
        if (r.Width <= 0 || r.Height <= 0) return;
        var previous = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = CustomerRoundedPanel.RoundedPath(r, radius);
        using var brush = new SolidBrush(color);
        g.FillPath(brush, path);
        // The smoothing mode is restored because the Graphics object belongs to the grid's paint
        // pass.
        g.SmoothingMode = previous;
    }

    /// <summary>
    /// PreserveGraphicsClipping keeps the text inside the cell's clip, and long text is cut to one
    /// line with an ellipsis.
    /// </summary>
    private static void DrawText(Graphics g, string text, Rectangle r, Color color, bool bold = false, bool center = false) => TextRenderer.DrawText(g, text, bold ? StrongCellFont : CellFont, r, color, TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | (center ? TextFormatFlags.HorizontalCenter : 0));

    /// <summary>
    /// Builds two cards: a total card holding the ring, and a today card of four rows whose value
    /// labels go into _today in the order PopulateSummary fills them.
    /// </summary>
    private void BuildSidebar()
    {
        var total = Section();
        AddRow(total, SectionTitle(baa.dvb.aes()));
        _ring.Height = 96; _ring.Dock = DockStyle.Top; AddRow(total, _ring);
        AddRow(_sidebar, Card(total, 14));
        var today = Section();
        AddRow(today, SectionTitle(baa.dvb.aeT()));
        string[] values = [baa.dvb.aet(), baa.dvb.aem(), baa.dvb.aeU(), baa.dvb.aeu()];
        string[] subs = [baa.dvb.aeV(), baa.dvb.aev(), baa.dvb.aeW(), baa.dvb.aew()];
        for (var i = 0; i < values.Length; i++)
        {
            // Every row except the last gets an 8-pixel bottom margin.
            var row = ReferenceUi.Card(92, 13); row.Margin = new(0, 0, 0, i == 3 ? 0 : 8); row.BackColor = Color.FromArgb(246, 249, 253);
            var title = ReferenceUi.Text(values[i], 9, false, Muted); title.Location = new(13, 12);
            _today[i] = ReferenceUi.Text(baa.dvb.Hi(), 12, true, Ink); _today[i].Location = new(13, 33);
            var sub = ReferenceUi.Text(subs[i], 8, false, Muted); sub.Location = new(13, 64);
            row.Controls.AddRange(new Control[] { title, _today[i], sub });
            AddRow(today, row);
        }
        AddRow(_sidebar, Card(today, 14));
    }

    private void PopulateSummary(OrderMetrics metrics)
    {
        // The third value is derived: Total 20, Pending 5 and Completed 8 show 7.
        string[] values = [metrics.Total.ToString(baa.dvb.Kk()), metrics.Pending.ToString(baa.dvb.Kk()), (metrics.Total - metrics.Pending - metrics.Completed).ToString(baa.dvb.Kk()), $"{baa.dvb.GR()}{metrics.MonthlyAmount.ToString(baa.dvb.Gr())}", metrics.Completed.ToString(baa.dvb.Kk())];
        for (var i = 0; i < values.Length; i++) _stats[i].Text = values[i];
        // Most counts come from the loaded _rows, but the third reuses the metric difference
        // above; the order must match StatusTabs and _statusTabs.
        long[] counts = [_rows.Count, _rows.Count(x => x.Status == baa.dvb.dI()), metrics.Total - metrics.Pending - metrics.Completed, _rows.Count(x => x.Status == baa.dvb.di()), _rows.Count(x => x.Status == baa.dvb.dJ()), _rows.Count(x => x.Status == baa.dvb.dj())];
        for (var i = 0; i < counts.Length; i++) _statusTabs[i].Text = $"{StatusTabs[i].Item2}{baa.dvb.Lp()}{counts[i].ToString(baa.dvb.Kk())}";
        PresentTabs();
        values = [metrics.TodayCount.ToString(baa.dvb.Kk()), $"{baa.dvb.GR()}{metrics.TodayAmount.ToString(baa.dvb.Gr())}", metrics.TodayCompleted.ToString(baa.dvb.Kk()), $"{baa.dvb.GR()}{metrics.TodayCompletedAmount.ToString(baa.dvb.Gr())}"];
        for (var i = 0; i < values.Length; i++) _today[i].Text = values[i];
        // The ring reads Metrics when it paints, so it is invalidated after assignment.
        _ring.Metrics = metrics; _ring.Invalidate();
    }

    private void PresentTabs()
    {
        for (var i = 0; i < _statusTabs.Length; i++)
        {
            // Each tab control is cast to OrderFilterPill; it is marked active when its StatusTabs
            // key equals _activeTab and is sized to its text plus 17, at least 69.
            var pill = (OrderFilterPill)_statusTabs[i];
            pill.Active = StatusTabs[i].Item1 == _activeTab;
            pill.Width = Math.Max(69, TextRenderer.MeasureText(pill.Text, pill.Font).Width + 17);
            pill.Invalidate();
        }
        PopulateTodayStats();
    }

    private void LayoutGrid()
    {
        // Compact mode starts below 1050. In wide mode 276 pixels are kept for the sidebar, so a
        // width of 1150 leaves 874 and picks narrow columns, while 1300 leaves 1024. In compact
        // mode the sidebar moves below, so 1000 keeps wide columns and 900 picks narrow ones.
        var width = _scroll.ClientSize.Width;
        var compact = width < 1050;
        var narrow = width - (compact ? 0 : 276) < 940;
        // Minimum widths are rewritten only when the narrow state flips.
        if (_compactGrid != narrow)
        {
            _compactGrid = narrow;
            foreach (var (name, minimum) in narrow ? new[] { (baa.dvb.sz(), 78), (baa.dvb.RX(), 86), (baa.dvb.acJ(), 88), (baa.dvb.Hp(), 75), (baa.dvb.wG(), 112), (baa.dvb.Xy(), 72), (baa.dvb.aeO(), 55), (baa.dvb.aeo(), 62), (baa.dvb.aeP(), 90) } : new[] { (baa.dvb.sz(), 102), (baa.dvb.RX(), 107), (baa.dvb.acJ(), 104), (baa.dvb.Hp(), 86), (baa.dvb.wG(), 137), (baa.dvb.Xy(), 85), (baa.dvb.aeO(), 66), (baa.dvb.aeo(), 67), (baa.dvb.aeP(), 139) })
                _grid.Columns[name].MinimumWidth = minimum;
            _grid.Invalidate();
        }
        // The sidebar moves only when its column disagrees with the mode: compact puts it at
        // column 0, row 1, and wide puts it at column 1, row 0.
        if (_layout.GetColumn(_sidebar) == (compact ? 1 : 0))
        {
            _layout.SetCellPosition(_sidebar, new(compact ? 0 : 1, compact ? 1 : 0));
            _left.Margin = compact ? Padding.Empty : new(0, 0, 16, 0);
        }
        _layout.RowCount = compact ? 2 : 1;
        _layout.ColumnStyles[1].Width = compact ? 0 : 260;
    }

    /// <summary>
    /// Every mode change clears the selection. The selection column and batch tools stay hidden
    /// only when the value equals baa.dvb.fH().
    /// </summary>
    private void SetBatch(string value)
    {
        _batch = value;
        _selection.Clear();
        _grid.Columns[baa.dvb.acI()].Visible = value != baa.dvb.fH();
        _batchTools.Visible = value != baa.dvb.fH();
        _review.Text = value == baa.dvb.aeX() ? baa.dvb.aex() : baa.dvb.aed();
        RefreshBatchState();
    }

    /// <summary>
    /// In approval mode a row can be selected only if it can be approved, and in any other mode
    /// only if it can be deleted.
    /// </summary>
    private bool CanSelect(OrderItem item) => _batch == baa.dvb.aeX() ? item.CanApprove : item.CanDelete;

    private void ToggleSelection(OrderItem item)
    {
        if (!CanSelect(item)) return;
        // Remove returns false when the Id is absent, so one call toggles it; rows that cannot be
        // selected are ignored.
        if (!_selection.Remove(item.Id)) _selection.Add(item.Id);
        RefreshBatchState();
    }

    private void RefreshBatchState()
    {
        var approval = _batch == baa.dvb.aeX();
        _batchHint.Text = $"{baa.dvb.aeY()}{(approval ? baa.dvb.aey() : baa.dvb.It())}{baa.dvb.aeZ()}{_selection.Count}{baa.dvb.aez()}";
        _batchCommit.Text = approval ? baa.dvb.aeE() : baa.dvb.aFA();
        _batchCommit.BackColor = approval ? Color.SeaGreen : Color.FromArgb(219, 77, 83);
        _batchCommit.FlatAppearance.BorderColor = _batchCommit.BackColor;
        // Commit stays disabled until at least one row is selected, and the delete button shows
        // only in approval mode when some loaded row can be deleted.
        _batchCommit.Enabled = _selection.Count > 0;
        _batchDelete.Visible = approval && _rows.Any(row => row.CanDelete);
        PopulateTodayStats();
        _grid.Invalidate();
    }

    /// <summary>
    /// An unchecked date filter yields null.
    /// </summary>
    private static string? ToText(ExpenseDateFilter input) => input.Checked ? input.Value.ToString(baa.dvb.gV()) : null;
    /// <summary>
    /// Options with Id 0 or less, such as the placeholder Populate inserts, yield null.
    /// </summary>
    private static long? ToId(ComboBox input) => input.SelectedItem is OrderOption { Id: > 0 } option ? option.Id : null;
    internal static ComboBox Combo(int width = 104)
    {
        var combo = new ComboBox();
        combo.Width = width;
        combo.DropDownStyle = ComboBoxStyle.DropDownList;
        combo.FlatStyle = FlatStyle.Flat;
        // With IntegralHeight off, the 300-pixel drop-down height is used as set.
        combo.IntegralHeight = false;
        combo.DropDownHeight = 300;
        combo.Font = ReferenceUi.Font(10);
        combo.ForeColor = Muted;
        return combo;
    }
    internal static void Populate(ComboBox combo, string text, IEnumerable<OrderOption> options)
    {
        // A placeholder option with Id 0 is put first and selected; BeginUpdate and EndUpdate wrap
        // the refill.
        combo.BeginUpdate(); combo.Items.Clear(); combo.Items.Add(new OrderOption(0, text, null)); combo.Items.AddRange(options.Cast<object>().ToArray()); combo.SelectedIndex = 0; combo.EndUpdate();
    }
    /// <summary>
    /// A one-column panel that adds a row for each control placed in it and grows to fit.
    /// </summary>
    private static TableLayoutPanel Section() => new() { Dock = DockStyle.Top, ColumnCount = 1, RowCount = 0, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly, GrowStyle = TableLayoutPanelGrowStyle.AddRows, Margin = Padding.Empty };
}
