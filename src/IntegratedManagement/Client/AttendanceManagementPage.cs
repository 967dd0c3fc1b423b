/*
 * Builds an attendance screen that fetches one month of attendance data through ClientApi and
 * shows it in several ways: six summary counters, a per-user statistics grid, a paged record grid
 * or a calendar view, and a second paged grid of rows filtered by status. It can also export the
 * data. LoadDataAsync is the only method here that fetches. It stores the result in _data, fills
 * the department and employee filters on the first load, and then calls Render. Pager changes and
 * view toggles call Render alone and never refetch. The _updating flag stops FilterEmployees while
 * combo boxes are changed in code. Row heights of the outer layout table are recomputed after
 * rendering so that the docked cards fit their content.
 */
using System.Globalization;

namespace IntegratedManagement.Client;

internal sealed class AttendanceManagementPage : UserControl
{
    private readonly ClientApi _api;
    /// <summary>
    /// Combo box item pairing a value sent to the API with a display label. ToString returns Label,
    /// so the ComboBox shows the label while code reads Value from SelectedItem.
    /// </summary>
    private sealed record Choice(string Value, string Label)
    {
        public override string ToString() => Label;
    }

    private readonly Panel _shell = new() { Dock = DockStyle.Top, BackColor = ReferenceUi.Background };
    /// <summary>
    /// Value labels for the six summary cards; index i sits in summary card i and is filled by
    /// Render from the same position of its values array.
    /// </summary>
    private readonly Label[] _values = [.. Enumerable.Range(0, 6).Select(_ => ReferenceUi.Text("—", 19, true))];
    private readonly DataGridView _stats = new(), _records = new(), _leaves = new();
    private readonly Panel _calendar = new() { Dock = DockStyle.Fill, AutoScroll = true };
    private readonly ReferenceMonthPicker _month = new() { Width = 130 };
    /// <summary>
    /// Each filter starts with one plain string item at index 0 (see Select). Code tests
    /// SelectedItem as Choice or AttendanceEmployee, so that string item yields null and means no
    /// filter.
    /// </summary>
    private readonly ComboBox _department = Select(WEB.jC), _employee = Select(WEB.jc), _mode = Select(WEB.jD), _status = Select(WEB.jd);
    private readonly Label _period = ReferenceUi.Text("", 9, color: ReferenceUi.Muted),
        _count = ReferenceUi.Text("", 9, color: ReferenceUi.Muted), _recordCount = ReferenceUi.Text("", 9, color: ReferenceUi.Muted);
    private readonly ReferencePager _pager = new(), _leavePager = new();
    private readonly CustomerRoundedPanel _statsCard = ReferenceUi.Card(height: 100, radius: 18), _recordCard = ReferenceUi.Card(height: 450, radius: 18), _leaveCard = ReferenceUi.Card(height: 340, radius: 18);
    /// <summary>
    /// Last fetched result. It is null until the first successful fetch, and Render,
    /// FilterEmployees and Export return early while it is null.
    /// </summary>
    private AttendanceManagementResult? _data;
    private bool _calendarView, _updating;
    /// <summary>
    /// One-based page numbers and page sizes for the two paged grids. Render pages over the cached
    /// _data.Records, not through the API.
    /// </summary>
    private int _page = 1, _limit = 10, _leavePage = 1, _leaveLimit = 10;

    public AttendanceManagementPage(ClientApi api)
    {
        _api = api;
        Tag = WEB.HM;
        BackColor = ReferenceUi.Background;
        Padding = new(24);
        AutoScroll = true;
        var header = ReferenceUi.Card(126, 18);
        header.BackColor = Color.FromArgb(247, 250, 255);
        var hs = ReferenceUi.Text(WEB.jE, 9, true, ReferenceUi.Muted);
        hs.Location = new(26, 22);
        var ht = ReferenceUi.Text(WEB.je, 18, true);
        ht.Location = new(26, 47);
        var hd = ReferenceUi.Text(WEB.jF, 9, color: ReferenceUi.Muted);
        hd.Location = new(26, 85);
        header.Controls.AddRange(new Control[] { hs, ht, hd });
        var export = ReferenceUi.Button(WEB.jf, true, 112);
        ReferenceUi.Right(header, export);
        export.Click += (_, _) => Export(false);

        var summary = new TableLayoutPanel { Height = 154, Dock = DockStyle.Top, ColumnCount = 6, RowCount = 1, Margin = new(0, 0, 0, 20) };
        string[] labels = [WEB.jG, WEB.Jo, WEB.JP, WEB.Jp, WEB.Jq, WEB.JR], subs = [WEB.jg, WEB.jH, WEB.jh, WEB.jI, WEB.ji, WEB.jJ];
        Color[] colors = [ReferenceUi.Blue, Color.FromArgb(53, 190, 147), Color.FromArgb(76, 91, 230), Color.FromArgb(255, 164, 70), Color.FromArgb(245, 110, 130), Color.FromArgb(159, 97, 241)];
        string[] icons = [WEB.ht, WEB.jj, WEB.jK, WEB.jk, WEB.jL, WEB.jl];
        for (int i = 0; i < 6; i++)
        {
            // Six equal percentage columns, one per summary card.
            summary.ColumnStyles.Add(new(SizeType.Percent, 16.666666f));
            var card = ReferenceUi.Card(height: 100, radius: 18);
            card.Dock = DockStyle.Fill; card.Margin = new(0, 0, 12, 0);
            var title = ReferenceUi.Text(labels[i], 9, true, ReferenceUi.Muted);
            title.Location = new(18, 22);
            _values[i].Location = new(18, 48);
            var small = ReferenceUi.Text(subs[i], 8, color: ReferenceUi.Muted);
            small.AutoSize = false; small.Size = new(100, 42); small.Location = new(18, 88);
            var icon = ReferenceUi.Icon(icons[i], colors[i], 42);
            icon.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            card.Controls.AddRange(new Control[] { title, _values[i], small, icon });
            // Keeps the icon 54 pixels from the card's right edge; for example, a card 200 wide
            // places it at x 146.
            card.Resize += (_, _) => icon.Location = new(card.Width - 54, 48);
            summary.Controls.Add(card, i, 0);
        }

        ReferenceUi.Grid(_stats, 44);
        foreach ((string h, string n) in new[] { (WEB.jM, WEB.jm), (WEB.jN, WEB.jn), (WEB.jO, WEB.Jo), (WEB.jo, WEB.JP), (WEB.jP, WEB.Jp), (WEB.jp, WEB.jQ), (WEB.jq, WEB.JQ), (WEB.jR, WEB.Jq), (WEB.jr, WEB.JR), (WEB.jS, WEB.js) })
            ReferenceUi.Column(_stats, h, n, 100, 75);
        // Colours cells by the column's DataPropertyName, so only the two matching columns get
        // their own fore colour.
        _stats.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            string p = _stats.Columns[e.ColumnIndex].DataPropertyName;
            if (p == WEB.jp) e.CellStyle.ForeColor = Color.FromArgb(239, 97, 109);
            if (p == WEB.jR) e.CellStyle.ForeColor = Color.FromArgb(207, 157, 35);
        };
        var statsFooter = Footer(WEB.jT, _period);
        var print = ReferenceUi.Button(WEB.jt, false, 125);
        print.ForeColor = Color.FromArgb(48, 164, 123);
        print.Click += (_, _) => Export(true);
        ReferenceUi.Right(statsFooter, _count, print);
        _statsCard.Controls.Add(_stats);
        _statsCard.Controls.Add(statsFooter);
        ReferenceUi.Empty(_stats, WEB.jU);

        var filters = ReferenceUi.Card(height: 112, radius: 14);
        var filterFlow = ReferenceUi.Flow(108);
        filterFlow.Dock = DockStyle.Fill;
        AddFilter(filterFlow, WEB.ju, _month);
        AddFilter(filterFlow, WEB.jn, _department);
        AddFilter(filterFlow, WEB.jm, _employee);
        AddFilter(filterFlow, WEB.jV, _mode);
        AddFilter(filterFlow, WEB.jv, _status);
        var query = ReferenceUi.Button(WEB.jW, true, 88);
        var reset = ReferenceUi.Button(WEB.jw, false, 88);
        query.Margin = new(0, 25, 10, 0);
        reset.Margin = new(0, 25, 0, 0);
        filterFlow.Controls.AddRange(new Control[] { query, reset });
        filters.Controls.Add(filterFlow);
        _mode.Items.AddRange([new Choice(WEB.jX, WEB.JP), new Choice(WEB.JX, WEB.Jp), new Choice(WEB.JM, WEB.Jn)]);
        _status.Items.AddRange([new Choice(WEB.jx, WEB.Iz), new Choice(WEB.JL, WEB.Jm), new Choice(WEB.Jl, WEB.JN), new Choice(WEB.JM, WEB.Jn)]);
        // Both pages return to 1 before fetching, so a smaller result set is never shown from a
        // page past its end.
        query.Click += async (_, _) => { _page = _leavePage = 1; await LoadDataAsync(); };
        // _updating is held while the filters are reset so the department handler does not rebuild
        // employees halfway. FilterEmployees then runs once, with the month at today and every
        // combo on its first item.
        reset.Click += async (_, _) => { _updating = true; _month.Value = DateTime.Today; _department.SelectedIndex = _employee.SelectedIndex = _mode.SelectedIndex = _status.SelectedIndex = 0; _updating = false; FilterEmployees(); _page = _leavePage = 1; await LoadDataAsync(); };
        _department.SelectedIndexChanged += (_, _) => FilterEmployees();

        ReferenceUi.Grid(_records, 46);
        foreach ((string h, string n, int w) in new[] { (WEB.jM, WEB.jm, 100), (WEB.jN, WEB.jn, 100), (WEB.jY, WEB.jy, 160), (WEB.jZ, WEB.jz, 86), (WEB.KA, WEB.jV, 86), (WEB.Ka, WEB.KB, 78), (WEB.Kb, WEB.KC, 240), (WEB.Kc, WEB.Fr, 160) }) ReferenceUi.Column(_records, h, n, w, w);
        _records.CellFormatting += Cell;
        ReferenceUi.Empty(_records, WEB.KD);
        _recordSubtitle = ReferenceUi.Text(WEB.Kd, 9, color: ReferenceUi.Muted); var footer = Footer(WEB.KE, _recordSubtitle);
        var table = ReferenceUi.Button(WEB.Ke, true, 88); var calendar = ReferenceUi.Button(WEB.KF, false, 88);
        ReferenceUi.Right(footer, table, calendar, _recordCount);
        // Switching views only flips _calendarView, restyles the two buttons and re-renders from
        // the cached data.
        table.Click += (_, _) => { _calendarView = false; table.BackColor = ReferenceUi.Blue; table.ForeColor = Color.White; calendar.BackColor = Color.White; calendar.ForeColor = ReferenceUi.Muted; Render(); };
        calendar.Click += (_, _) => { _calendarView = true; calendar.BackColor = ReferenceUi.Blue; calendar.ForeColor = Color.White; table.BackColor = Color.White; table.ForeColor = ReferenceUi.Muted; Render(); };
        _recordCard.Controls.AddRange(new Control[] { _records, _calendar, _pager, footer });
        // Pager changes re-slice the cached records and re-render; nothing is fetched.
        _pager.Changed += async (p, l) => { _page = p; _limit = l; Render(); await Task.CompletedTask; };

        ReferenceUi.Grid(_leaves, 46);
        // The column whose header is WEB.KI gets width 260; all others get 100, with minimum 65.
        foreach ((string h, string n) in new[] { (WEB.jM, WEB.jm), (WEB.jN, WEB.jn), (WEB.jY, WEB.Kf), (WEB.KG, WEB.Kg), (WEB.KH, WEB.Kh), (WEB.KI, WEB.Ki), (WEB.Ka, WEB.KB), (WEB.Kc, WEB.Fr) }) ReferenceUi.Column(_leaves, h, n, h == WEB.KI ? 260 : 100, 65);
        _leaves.CellFormatting += Cell;
        ReferenceUi.Empty(_leaves, WEB.KJ);
        _leaveCard.Controls.AddRange(new Control[] { _leaves, _leavePager, Footer(WEB.Kj, ReferenceUi.Text(WEB.KK, 9, color: ReferenceUi.Muted)) });
        _leavePager.Changed += async (p, l) => { _leavePage = p; _leaveLimit = l; Render(); await Task.CompletedTask; };

        TableLayoutPanel layout = new() { Dock = DockStyle.Top, ColumnCount = 1, RowCount = 6, AutoSize = true, BackColor = Color.Transparent, Margin = Padding.Empty, Padding = Padding.Empty };
        layout.ColumnStyles.Add(new(SizeType.Percent, 100));
        Control[] blocks = [header, summary, _statsCard, filters, _recordCard, _leaveCard];
        for (int i = 0; i < blocks.Length; i++)
        {
            Control b = blocks[i];
            b.Dock = DockStyle.Fill; b.Margin = new(0, 0, 0, 20);
            // Each row is the block's height plus its 20-pixel bottom margin. Rows 2, 3 and 4 are
            // later resized by Render, RenderCalendar and the filter observer below.
            layout.RowStyles.Add(new(SizeType.Absolute, b.Height + 20)); layout.Controls.Add(b, 0, i);
        }
        Controls.Add(layout);
        _layout = layout;
        // When the filters wrap, row 3 becomes max(112, wrapped height + card vertical padding) +
        // card vertical margin. For example, a wrapped height of 140 with padding 16 gives 156,
        // and the 20 margin makes 176.
        ReferenceUi.ObserveWrappedFlow(filterFlow, () => layout.RowStyles[3].Height = Math.Max(112, ReferenceUi.WrappedFlowHeight(filterFlow, 64) + filters.Padding.Vertical) + filters.Margin.Vertical);
    }
    private readonly TableLayoutPanel _layout;
    private readonly Label _recordSubtitle;
    /// <summary>
    /// Returns a white strip 76 high with a bold title at y 5 and the given value label at y 39.
    /// Callers then add right-aligned controls to it.
    /// </summary>
    private static Panel Footer(string text, Label value) { Panel _shell = new() { Dock = DockStyle.Top, Height = 76, BackColor = Color.White }; Label label = ReferenceUi.Text(text, 12, true); label.Location = new(0, 5); value.Location = new(0, 39); _shell.Controls.AddRange(new Control[] { label, value }); return _shell; }
    /// <summary>
    /// Creates a drop-down-list combo whose first item is the given plain string and selects it, so
    /// every filter starts on its no-filter item.
    /// </summary>
    private static ComboBox Select(string all) { ComboBox box = new() { Width = 142, DropDownStyle = ComboBoxStyle.DropDownList, Font = ReferenceUi.Font(9), FlatStyle = FlatStyle.Flat }; box.Items.Add(all); box.SelectedIndex = 0; return box; }
    /// <summary>
    /// Wraps a control in a panel 14 wider than it, with a bold caption above. LoadDataAsync later
    /// hides these wrappers through control.Parent.
    /// </summary>
    private static void AddFilter(FlowLayoutPanel flow, string label, Control control) { var _shell = new Panel { Width = control.Width + 14, Height = 66, Margin = new(0, 0, 0, 4) }; var l = ReferenceUi.Text(label, 9, true, ReferenceUi.Muted); l.Location = new(0, 0); control.Location = new(0, 25); _shell.Controls.AddRange(new Control[] { l, control }); flow.Controls.Add(_shell); }
    private void FilterEmployees()
    {
        // Remembers the current employee's Id, which is null when the no-filter item is selected,
        // so the selection can be restored after rebuilding.
        if (_updating || _data is null) return; _updating = true; var old = (_employee.SelectedItem as AttendanceEmployee)?.Id;
        _employee.Items.Clear(); _employee.Items.Add(WEB.jc);
        string? d = (_department.SelectedItem as Choice)?.Value;
        // Employees with DepartmentId 0 or less are left out. With the no-filter department item,
        // d is null and every other employee is listed. The match compares strings because
        // Choice.Value holds DepartmentId.ToString().
        _employee.Items.AddRange([.. _data.Employees.Where(x => x.DepartmentId > 0 && (d is null || x.DepartmentId.ToString() == d)).Cast<object>()]);
        // If the old employee is no longer listed, FirstOrDefault gives null, SelectedIndex ends
        // at -1, and the next line falls back to the no-filter item.
        _employee.SelectedItem = _employee.Items.OfType<AttendanceEmployee>().FirstOrDefault(x => x.Id == old);
        if (_employee.SelectedIndex < 0) _employee.SelectedIndex = 0;
        _updating = false;
    }
    public async Task LoadDataAsync()
    {
        try
        {
            // A department filter whose item isn't a Choice (the "all" entry) yields a null Value,
            // TryParse fails and no department id is sent; likewise no employee id, while mode and
            // status are sent empty, as the API escapes them without a null fallback.
            _data = await _api.GetAttendanceManagementAsync(_month.Value.ToString(WEB.tZ), long.TryParse((_department.SelectedItem as Choice)?.Value, out var did) ? did : null, (_employee.SelectedItem as AttendanceEmployee)?.Id, (_mode.SelectedItem as Choice)?.Value ?? "", (_status.SelectedItem as Choice)?.Value ?? "");
            // Departments are added only while the list holds just its no-filter item. They are
            // grouped from the returned employees by DepartmentId and labelled with the first
            // member's DepartmentName. _updating keeps the Items change from rebuilding employees
            // early, and FilterEmployees is then called once.
            if (_department.Items.Count == 1) { _updating = true; _department.Items.AddRange([.. _data.Employees.Where(x => x.DepartmentId > 0).GroupBy(x => x.DepartmentId).Select(g => (object)new Choice(g.Key.ToString(), g.First().DepartmentName))]); _updating = false; FilterEmployees(); }
            // Both people filters are shown only when the result's CanReview is true.
            _department.Parent!.Visible = _employee.Parent!.Visible = _data.CanReview;
            Render();
        }
        catch (Exception e) { MainForm.Message(WEB.aSd, e.Message); }
    }
    private void Render()
    {
        if (_data is null) return; var d = _data;
        int[] values = [d.EmployeeCount, d.AttendanceDays, d.OfficeCount, d.FieldCount, d.LateCount, d.EarlyCount];
        for (int i = 0; i < 6; i++) _values[i].Text = values[i].ToString(WEB.Kk);
        // Rows whose UserName equals WEB.aSD are excluded here, in RenderCalendar and in Export
        // alike.
        var stats = d.UserStats.Where(x => x.UserName != WEB.aSD).ToList();
        _stats.DataSource = stats;
        _period.Text = WEB.KL + d.Month + WEB.Kl;
        _count.Text = stats.Count + WEB.KM;
        _count.Size = new(90, 24); _count.AutoSize = false;
        // Stats card height is 120 plus 44 per row, with at least one row for the empty message.
        // For example, 5 users give 340, and the layout row adds 20 for the margin.
        int statsRows = 120 + Math.Max(1, stats.Count) * 44;
        _layout.RowStyles[2].Height = statsRows + 20;
        var rows = d.Records;
        // Page 3 with limit 10 skips 20 records and takes up to 10. The pager gets the full count
        // to compute its page range.
        _records.DataSource = rows.Skip((_page - 1) * _limit).Take(_limit).ToList(); _pager.Update(rows.Count, _page, _limit);
        // The second grid lists only records whose Status equals WEB.JM and is paged on its own.
        var leaveRows = rows.Where(x => x.Status == WEB.JM).ToList();
        _leaves.DataSource = leaveRows.Skip((_leavePage - 1) * _leaveLimit).Take(_leaveLimit).ToList(); _leavePager.Update(leaveRows.Count, _leavePage, _leaveLimit);
        _records.Visible = !_calendarView; _pager.Visible = !_calendarView; _calendar.Visible = _calendarView;
        // The table view counts records; the calendar view counts distinct UserId. RenderCalendar
        // then overwrites this with the count of its filtered groups.
        _recordCount.Text = !_calendarView ? WEB.Km + rows.Count + WEB.KN : WEB.Km + rows.Select(x => x.UserId).Distinct().Count() + WEB.Kn;
        _recordCount.AutoSize = false; _recordCount.Size = new(115, 25);
        _recordSubtitle.Text = _calendarView ? WEB.KO : WEB.Kd;
        // The table view fixes the record row at 470; the calendar view computes its own height.
        if (_calendarView) RenderCalendar(); else _layout.RowStyles[4].Height = 470;
        _layout.PerformLayout();
        _stats.ClearSelection(); _records.ClearSelection(); _leaves.ClearSelection();
    }
    private static void Cell(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // Shared by both record grids. It acts only on cells bound to an AttendanceManagementRow
        // and leaves header cells alone.
        if (sender is not DataGridView grid || e.RowIndex < 0 || e.ColumnIndex < 0 || grid.Rows[e.RowIndex].DataBoundItem is not AttendanceManagementRow row) return;
        string c = grid.Columns[e.ColumnIndex].DataPropertyName;
        // The time format depends on whether the grid's columns contain WEB.KI. Location and
        // Address are joined without blanks or repeats, so equal values appear once. Any other
        // column keeps its bound value.
        e.Value = c switch { WEB.jY => row.CheckTime.ToString(grid.Columns.Contains(WEB.KI) ? WEB.gV : WEB.jA), WEB.jZ => row.CheckType == WEB.Jv ? WEB.Jw : row.CheckType == WEB.JM ? WEB.Jn : WEB.JW, WEB.KA => row.PunchMode == WEB.JX ? WEB.JY : row.PunchMode == WEB.JM ? WEB.Jn : WEB.Jx, WEB.Ka => Status(row.Status), WEB.Kb => string.Join(WEB.IZ, new[] { row.Location, row.Address }.Where(x => !string.IsNullOrWhiteSpace(x)).Distinct()), WEB.KI => row.LeaveStart + WEB.Ko + row.LeaveEnd, WEB.KG => row.LeavePeriod == WEB.KP ? WEB.KQ : WEB.Kp, WEB.KH => row.LeaveType switch { WEB.Kq => WEB.Ks, WEB.KR => WEB.KT, WEB.Kr => WEB.Kt, WEB.KS => WEB.KU, _ => row.LeaveType }, _ => e.Value };
        // The status column gets one colour for WEB.jx and another for every other status.
        if (c == WEB.Ka) e.CellStyle.ForeColor = row.Status == WEB.jx ? Color.FromArgb(49, 171, 121) : Color.FromArgb(231, 151, 51);
    }
    /// <summary>
    /// Maps four status codes to their labels; any other value is shown unchanged.
    /// </summary>
    private static string Status(string v) => v switch { WEB.jx => WEB.Iz, WEB.JL => WEB.Jm, WEB.Jl => WEB.JN, WEB.JM => WEB.Jn, _ => v };
    private void RenderCalendar()
    {
        // Old calendar controls are disposed before rebuilding, so repeated renders don't pile up
        // cards.
        foreach (Control c in _calendar.Controls.Cast<Control>().ToArray()) c.Dispose();
        // One card per UserId, skipping rows with DepartmentId 0 or less and the WEB.aSD user.
        // Cards are ordered by the group's first UserName using a case-sensitive comparer for the
        // WEB.Ku culture.
        var groups = _data!.Records.Where(x => x.DepartmentId > 0 && x.UserName != WEB.aSD).GroupBy(x => x.UserId).OrderBy(g => g.First().UserName, StringComparer.Create(System.Globalization.CultureInfo.GetCultureInfo(WEB.Ku), false)).ToList();
        var flow = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = Padding.Empty, Padding = Padding.Empty }; _calendar.Controls.Add(flow);
        foreach (var g in groups) flow.Controls.Add(new AttendanceCalendarCard(_data.Month, g));
        void size()
        {
            // Cards per line: more than 1200 pixels gives 3, more than 570 gives 2, otherwise 1.
            // The width used is never below 270.
            int width = Math.Max(270, _calendar.ClientSize.Width), per = width > 1200 ? 3 : width > 570 ? 2 : 1;
            // For example, width 900 gives 2 per line, and each card is (900 − 28) / 2 = 436 wide,
            // with 250 as the floor.
            foreach (Control c in flow.Controls) c.Width = Math.Max(250, (width - 14 * per) / per);
            // Row height is 120 plus 694 per line of cards. For example, 5 users at 2 per line
            // make 3 lines, so 120 + 3 × 694 = 2202.
            _layout.RowStyles[4].Height = 120 + (float)Math.Ceiling((double)groups.Count / per) * 694;
        }
        // size reruns on every flow resize so the card widths and the layout row follow the panel
        // width.
        flow.Resize += (_, _) => size(); size(); _recordCount.Text = WEB.Km + groups.Count + WEB.Kn;
    }
    private void Export(bool pdf)
    {
        if (_data is null) return;
        using SaveFileDialog dialog = new() { Filter = WEB.KV, FileName = WEB.Kv + (pdf ? WEB.Kw : WEB.KW) + WEB.fi + _data.Month + WEB.KX };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Header row for the statistics sheet; the data rows below follow the same ten-column
            // order.
            var stats = new List<string[]> { new[] { WEB.jm, WEB.jn, WEB.Jo, WEB.JP, WEB.Jp, WEB.jQ, WEB.JQ, WEB.Jq, WEB.JR, WEB.js } };
            stats.AddRange(_data.UserStats.Where(x => x.UserName != WEB.aSD).Select(x => new[] { x.UserName, x.DepartmentName, x.AttendanceDays.ToString(), x.OfficeCount.ToString(), x.FieldCount.ToString(), x.LeaveDays.ToString(), x.LeaveCount.ToString(), x.LateCount.ToString(), x.EarlyCount.ToString(), x.RecordCount.ToString() }));
            var sheets = new List<(string, string[][])> { (WEB.jT, [.. stats]) };
            // Only when pdf is false is a second sheet added, holding every record, not only those
            // with status WEB.JM.
            if (!pdf) { List<string[]> leaves = [new[] { WEB.jm, WEB.jn, WEB.jy, WEB.jz, WEB.jV, WEB.KB, WEB.KC, WEB.Fr }]; leaves.AddRange(_data.Records.Select(x => new[] { x.UserName, x.DepartmentName, x.CheckTime.ToString(WEB.jA), x.CheckType == WEB.Jv ? WEB.Jw : x.CheckType == WEB.JM ? WEB.Jn : WEB.JW, x.PunchMode == WEB.JX ? WEB.Jp : x.PunchMode == WEB.JM ? WEB.Jn : WEB.JP, Status(x.Status), x.Address, x.Remark })); sheets.Add((WEB.Kx, [.. leaves])); }
            // The file is saved under a unique temp name beside the target and then moved over it
            // with overwrite, so a failed save leaves the existing target untouched. The finally
            // block removes the temp file if it still exists.
            string temp = dialog.FileName + WEB.KY + Guid.NewGuid().ToString(WEB.Gd); try { ReferenceExcel.Save(temp, sheets); File.Move(temp, dialog.FileName, true); } finally { if (File.Exists(temp)) File.Delete(temp); }
            MessageBox.Show(this, WEB.Ky, WEB.KZ);
        }
        catch (Exception e) { MainForm.Message(WEB.Kz, e.Message); }
    }
}
