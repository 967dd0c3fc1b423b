/*
 * A WinForms user control for attendance: a summary of today's check-in and check-out, the
 * assigned rule, two check buttons and a paged grid of records. LoadDataAsync is the single
 * refresh path. It fetches the rule, today's records and one page from ClientApi, stores them in
 * fields, and then redraws the summary, grid, pager and rule text. The pager buttons, the
 * page-size box and a successful check dialog change _page or _limit and then call LoadDataAsync
 * again. The constructor only builds the layout, so the page stays empty until a caller runs
 * LoadDataAsync.
 */
using System.Globalization;

namespace IntegratedManagement.Client;

internal sealed class AttendancePage : UserControl
{
    private readonly ClientApi _api;
    private readonly DataGridView _grid = new();
    private readonly Label _checkInValue = new();
    private readonly Label _checkInStatus = new();
    private readonly Label _checkOutValue = new();
    private readonly Label _checkOutStatus = new();
    private readonly Label _ruleText = new();
    private readonly Label _pageText = new();
    private readonly Button _previous = new() { Text = baa.dvb.HL(), Width = 78, Height = 30 };
    private readonly Button _next = new() { Text = baa.dvb.Hl(), Width = 78, Height = 30 };
    private readonly ComboBox _pageSize = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 78, Height = 30 };
    private readonly Button _checkIn = new() { Text = baa.dvb.kA(), Width = 132, Height = 42 };
    private readonly Button _checkOut = new() { Text = baa.dvb.ka(), Width = 132, Height = 42 };
    /// <summary>
    /// _rule and _today are replaced on every load, and the dialog and summary read whatever the
    /// last load stored.
    /// </summary>
    private AttendanceRuleInfo _rule = new();
    private IReadOnlyList<AttendanceRecord> _today = Array.Empty<AttendanceRecord>();
    /// <summary>
    /// _page is 1-based, and _limit is always one of the page-size items; together they select the
    /// window requested from the API.
    /// </summary>
    private int _page = 1, _limit = 10;
    /// <summary>
    /// Total reported by the server for paging. With page 2, limit 10 and total 25, 20 &lt; 25, so
    /// Next stays enabled. On page 3, 30 is not below 25, so it is disabled.
    /// </summary>
    private long _total;

    public AttendancePage(ClientApi api)
    {
        _api = api;
        BackColor = Color.FromArgb(245, 247, 251);
        BuildLayout();
    }

    private void BuildLayout()
    {
        var shell = new Panel { Dock = DockStyle.Fill, Padding = new Padding(20), BackColor = BackColor };
        var card = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(22) };
        // Subtracting 1 keeps the right and bottom border lines inside the client area so they are
        // not clipped.
        card.Paint += (_, e) => { using var pen = new Pen(Color.FromArgb(228, 233, 241)); e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1); };
        var title = new Label { Text = baa.dvb.je(), Dock = DockStyle.Top, Height = 48, Font = new Font(baa.dvb.kB(), 17f, FontStyle.Bold), ForeColor = Color.FromArgb(35, 45, 65), TextAlign = ContentAlignment.MiddleLeft };
        var help = new Label { Text = baa.dvb.kb(), Dock = DockStyle.Top, Height = 38, Font = new Font(baa.dvb.kB(), 11f, FontStyle.Bold), ForeColor = Color.FromArgb(45, 55, 72), TextAlign = ContentAlignment.MiddleLeft };
        var summary = new TableLayoutPanel { Dock = DockStyle.Top, Height = 138, ColumnCount = 2, Padding = new Padding(0, 4, 0, 8), BackColor = Color.White };
        summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        summary.Controls.Add(SummaryCard(baa.dvb.kA(), _checkInValue, _checkInStatus, Color.FromArgb(239, 246, 255)), 0, 0);
        summary.Controls.Add(SummaryCard(baa.dvb.ka(), _checkOutValue, _checkOutStatus, Color.FromArgb(240, 253, 244)), 1, 0);
        var ruleBox = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = Color.White };
        _ruleText.Dock = DockStyle.Fill; _ruleText.TextAlign = ContentAlignment.MiddleLeft; _ruleText.ForeColor = Color.FromArgb(100, 112, 132); ruleBox.Controls.Add(_ruleText);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 58, WrapContents = false, Padding = new Padding(0, 6, 0, 4), BackColor = Color.White };
        StyleAction(_checkIn, Color.FromArgb(49, 104, 228));
        StyleAction(_checkOut, Color.FromArgb(34, 153, 99));
        _checkIn.Click += async (_, _) => await ShowCheckDialogAsync(baa.dvb.kf());
        _checkOut.Click += async (_, _) => await ShowCheckDialogAsync(baa.dvb.Jv());
        actions.Controls.AddRange(new Control[] { _checkIn, _checkOut });
        var recordsTitle = new Label { Text = baa.dvb.kC(), Dock = DockStyle.Top, Height = 42, Font = new Font(baa.dvb.kB(), 11f, FontStyle.Bold), ForeColor = Color.FromArgb(45, 55, 72), TextAlign = ContentAlignment.MiddleLeft };
        ConfigureGrid();
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 42 };
        // The initial item is set before the handler below is attached, so it does not trigger a
        // load.
        _pageSize.Items.AddRange(new object[] { 10, 20, 50, 100 }); _pageSize.SelectedItem = 10;
        // Changing the size returns to page 1, because the old page number may lie beyond the new
        // page count.
        _pageSize.SelectedIndexChanged += async (_, _) => { if (_pageSize.SelectedItem is int n && n != _limit) { _limit = n; _page = 1; await LoadDataAsync(); } };
        foreach (var pager in new[] { _previous, _next }) { pager.FlatStyle = FlatStyle.Flat; pager.FlatAppearance.BorderColor = Color.FromArgb(210, 218, 230); pager.Anchor = AnchorStyles.Top | AnchorStyles.Right; }
        _previous.Click += async (_, _) => { if (_page > 1) { _page--; await LoadDataAsync(); } };
        // The guard matches the Enabled rule set in LoadDataAsync, so a stale button state cannot
        // step past the last page.
        _next.Click += async (_, _) => { if (_page * _limit < _total) { _page++; await LoadDataAsync(); } };
        _pageText.AutoSize = true; _pageText.Anchor = AnchorStyles.Top | AnchorStyles.Right; _pageText.Location = new Point(4, 8); _pageText.ForeColor = Color.FromArgb(100, 112, 132);
        // The footer is laid out by hand from its right edge with 8px gaps. At width 600: _next at
        // 522, _previous at 436, _pageSize at 350 and _pageText at 220.
        footer.Resize += (_, _) => { _next.Left = footer.ClientSize.Width - _next.Width; _previous.Left = _next.Left - _previous.Width - 8; _pageSize.Left = _previous.Left - _pageSize.Width - 8; _pageText.Left = _pageSize.Left - 130; _pageSize.Top = 2; _previous.Top = _next.Top = 2; _pageText.Top = 8; };
        footer.Controls.AddRange(new Control[] { _pageText, _pageSize, _previous, _next });
        // Docking runs in reverse of this add order, so title docks to the top first, then help,
        // summary and so on. footer takes the bottom, and _grid, added first, fills what remains.
        card.Controls.Add(_grid); card.Controls.Add(footer); card.Controls.Add(recordsTitle); card.Controls.Add(actions); card.Controls.Add(ruleBox); card.Controls.Add(summary); card.Controls.Add(help); card.Controls.Add(title);
        shell.Controls.Add(card); Controls.Add(shell);
    }

    /// <summary>
    /// The passed labels are fields, so after being styled and parented here they are updated later
    /// by UpdateTodaySummary.
    /// </summary>
    private static Control SummaryCard(string text, Label value, Label status, Color color)
    {
        var panel = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 12, 0), BackColor = color, Padding = new Padding(16) };
        panel.Paint += (_, e) => { using var pen = new Pen(Color.FromArgb(230, 235, 243)); e.Graphics.DrawRectangle(pen, 0, 0, panel.Width - 1, panel.Height - 1); };
        panel.Controls.Add(new Label { Text = text, Location = new Point(12, 10), AutoSize = true, ForeColor = Color.FromArgb(95, 107, 128) });
        value.Location = new Point(12, 37); value.AutoSize = true; value.Font = new Font(baa.dvb.kB(), 21f, FontStyle.Bold); value.ForeColor = Color.FromArgb(35, 48, 69);
        status.Location = new Point(14, 83); status.AutoSize = true; status.Font = new Font(baa.dvb.kB(), 9f); status.ForeColor = Color.FromArgb(40, 145, 92);
        panel.Controls.Add(value); panel.Controls.Add(status); return panel;
    }
    private static void StyleAction(Button button, Color color) { button.FlatStyle = FlatStyle.Flat; button.FlatAppearance.BorderSize = 0; button.BackColor = color; button.ForeColor = Color.White; button.Font = new Font(baa.dvb.kB(), 10f, FontStyle.Bold); button.Margin = new Padding(0, 0, 12, 0); }
    private void ConfigureGrid()
    {
        // AutoGenerateColumns is off, so only the six columns added by Col appear, each bound
        // through its DataPropertyName.
        _grid.Dock = DockStyle.Fill; _grid.ReadOnly = true; _grid.AllowUserToAddRows = false; _grid.RowHeadersVisible = false; _grid.AutoGenerateColumns = false; _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; _grid.RowTemplate.Height = 40; _grid.BackgroundColor = Color.White; _grid.BorderStyle = BorderStyle.None; _grid.EnableHeadersVisualStyles = false; _grid.ColumnHeadersHeight = 40; _grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(247, 249, 252), ForeColor = Color.FromArgb(70, 82, 101), Font = new Font(baa.dvb.kB(), 9f, FontStyle.Bold) };
        Col(baa.dvb.jY(), baa.dvb.jy(), 1.4f); Col(baa.dvb.jZ(), baa.dvb.jz(), .8f); Col(baa.dvb.Ka(), baa.dvb.KB(), .8f); Col(baa.dvb.KA(), baa.dvb.jV(), .8f); Col(baa.dvb.kc(), baa.dvb.kD(), 1.2f); Col(baa.dvb.Kc(), baa.dvb.Fr(), 1.2f);
        _grid.CellFormatting += (_, e) => {
            if (e.RowIndex < 0 || e.Value == null) return;
            // Columns are identified by their bound property name. The header row and null cells
            // are skipped, and only the displayed text changes, not the bound record.
            var name = _grid.Columns[e.ColumnIndex].DataPropertyName;
            if (name == baa.dvb.jY() && e.Value is DateTime time) e.Value = time.ToString(baa.dvb.jA());
            else if (name == baa.dvb.jZ()) e.Value = e.Value.ToString() == baa.dvb.kf() ? baa.dvb.JW() : baa.dvb.Jw();
            else if (name == baa.dvb.Ka()) e.Value = StatusText(e.Value.ToString() ?? baa.dvb.fH());
            else if (name == baa.dvb.KA()) e.Value = e.Value.ToString() == baa.dvb.JX() ? baa.dvb.JY() : baa.dvb.Jx();
        };
    }
    /// <summary>
    /// Fill weights are relative. The six weights sum to 6.2, so the first column gets about
    /// 1.4/6.2, roughly 23% of the width.
    /// </summary>
    private void Col(string prop, string header, float fill) => _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = prop, HeaderText = header, FillWeight = fill, SortMode = DataGridViewColumnSortMode.NotSortable });

    /// <summary>
    /// The three calls run in sequence. Any exception stops the rest and shows a message, leaving
    /// earlier values on screen. The summary is updated before the page request, so a failed page
    /// fetch still leaves a fresh summary.
    /// </summary>
    public async Task LoadDataAsync()
    {
        try
        {
            _rule = await _api.GetAttendanceRuleAsync();
            _today = await _api.GetTodayAttendanceAsync();
            UpdateTodaySummary();
            var page = await _api.GetAttendancePageAsync(_page, _limit);
            _total = page.Total;
            _grid.DataSource = page.List;
            _pageText.Text = $"{baa.dvb.Km()}{_total}{baa.dvb.aSE()}{_page}{baa.dvb.aSe()}";
            // These Enabled states mirror the guards in the pager click handlers.
            _previous.Enabled = _page > 1;
            _next.Enabled = _page * _limit < _total;
            // Rule details are shown only when a rule is assigned. A blank location falls back to
            // fixed text.
            _ruleText.Text = _rule.Assigned ? $"{baa.dvb.aSF()}{_rule.Name}{baa.dvb.aSf()}{_rule.CheckInTime}{baa.dvb.aSG()}{_rule.CheckOutTime}{baa.dvb.aSg()}{(string.IsNullOrWhiteSpace(_rule.LocationName) ? baa.dvb.ajr() : _rule.LocationName)}{baa.dvb.aSH()}{_rule.RadiusMeters}{baa.dvb.aSh()}" : baa.dvb.aSI();
        }
        catch (Exception ex) { MainForm.Message(baa.dvb.aSi(), ex.Message); }
    }

    private void UpdateTodaySummary()
    {
        // Only today's records with this punch mode count (the list's first page reaches back to
        // earlier days). The dialog submits the same mode, so a manual check lands in the summary
        // after the reload.
        var records = _today.Where(x => x.PunchMode == baa.dvb.jX() && x.CheckTime.Date == DateTime.Today).ToList();
        // If several records share a type, the first one in the returned order is shown.
        var inRecord = records.FirstOrDefault(x => x.CheckType == baa.dvb.kf());
        var outRecord = records.FirstOrDefault(x => x.CheckType == baa.dvb.Jv());
        _checkInValue.Text = inRecord?.CheckTime.ToString(baa.dvb.kd()) ?? baa.dvb.kE();
        _checkInStatus.Text = inRecord == null ? baa.dvb.ke() : StatusText(inRecord.Status);
        _checkOutValue.Text = outRecord?.CheckTime.ToString(baa.dvb.kd()) ?? baa.dvb.kE();
        _checkOutStatus.Text = outRecord == null ? baa.dvb.kF() : StatusText(outRecord.Status);
        // Check-in is allowed only before any check-in record exists. Check-out is allowed only
        // after a check-in and before any check-out.
        _checkIn.Enabled = inRecord == null;
        _checkOut.Enabled = inRecord != null && outRecord == null;
    }

    /// <summary>
    /// type is the check-type string passed by the clicked button; the same string goes into the
    /// submitted input.
    /// </summary>
    private async Task ShowCheckDialogAsync(string type)
    {
        var title = type == baa.dvb.kf() ? baa.dvb.kA() : baa.dvb.ka();
        // This relies on _rule from the last load; before any load it is the default-constructed
        // object.
        if (!_rule.Assigned) { MessageBox.Show(FindForm(), baa.dvb.aSJ(), title, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        // The using declaration disposes the dialog once this method returns, after ShowDialog has
        // closed.
        using var form = new Form { Text = title, Width = 440, Height = 310, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Color.White };
        // The location box is prefilled with the rule's location name when there is one, and can
        // be edited before submitting.
        var location = new TextBox { Text = string.IsNullOrWhiteSpace(_rule.LocationName) ? baa.dvb.aSj() : _rule.LocationName, Location = new Point(138, 30), Width = 240, MaxLength = 255 };
        var latitude = new TextBox { Location = new Point(138, 76), Width = 110, PlaceholderText = baa.dvb.aSK() };
        var longitude = new TextBox { Location = new Point(268, 76), Width = 110, PlaceholderText = baa.dvb.aSk() };
        var remark = new TextBox { Location = new Point(138, 122), Width = 240, MaxLength = 500 };
        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18) };
        content.Controls.AddRange(new Control[] { new Label { Text = baa.dvb.kD(), Location = new Point(18, 34), AutoSize = true }, location, new Label { Text = baa.dvb.aSL(), Location = new Point(18, 80), AutoSize = true }, latitude, longitude, new Label { Text = baa.dvb.Fr(), Location = new Point(18, 126), AutoSize = true }, remark });
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 5, 12, 0) };
        var ok = new Button { Text = baa.dvb.aSl(), Width = 92, Height = 32, BackColor = Color.FromArgb(49, 104, 228), ForeColor = Color.White, FlatStyle = FlatStyle.Flat }; ok.FlatAppearance.BorderSize = 0;
        // DialogResult is set only after the API call succeeds. On failure a message is shown and
        // the dialog stays open for another try. Blank or unparsable coordinates are sent as null.
        ok.Click += async (_, _) => { try { await _api.CheckAttendanceAsync(new AttendanceCheckInput(type, baa.dvb.jX(), DecimalBox(latitude), DecimalBox(longitude), location.Text.Trim(), remark.Text.Trim())); form.DialogResult = DialogResult.OK; form.Close(); } catch (Exception ex) { MainForm.Message(baa.dvb.Bef(), ex.Message); } };
        // Closing without setting DialogResult makes ShowDialog return Cancel, so no reload
        // happens.
        var cancel = new Button { Text = baa.dvb.hr(), Width = 76, Height = 32, FlatStyle = FlatStyle.Flat }; cancel.Click += (_, _) => form.Close();
        buttons.Controls.AddRange(new Control[] { ok, cancel }); form.Controls.Add(content); form.Controls.Add(buttons);
        // After success the pager returns to page 1, and the reload refreshes the summary and the
        // two check buttons.
        if (form.ShowDialog(FindForm()) == DialogResult.OK) { MessageBox.Show(FindForm(), baa.dvb.aSM(), title, MessageBoxButtons.OK, MessageBoxIcon.Information); _page = 1; await LoadDataAsync(); }
    }
    /// <summary>
    /// Three known status values map to display text; any other value passes through unchanged.
    /// </summary>
    private static string StatusText(string status) => status == baa.dvb.jx() ? baa.dvb.Iz() : status == baa.dvb.JL() ? baa.dvb.Jm() : status == baa.dvb.Jl() ? baa.dvb.JN() : status;
    /// <summary>
    /// The invariant culture with Float style accepts only '.' as the decimal point, whatever the
    /// user's locale. "31.23" gives 31.23, "1e2" gives 100, and "31,23" or empty text give null.
    /// </summary>
    internal static decimal? DecimalBox(TextBox box) => decimal.TryParse(box.Text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null;
}
