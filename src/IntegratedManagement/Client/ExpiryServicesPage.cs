/*
 * Shows the expiry-business page: type tabs, three count cards, a filter card, a paged grid and
 * per-row actions for expiring services. Every tab, card, filter, pager or row action ends in
 * LoadDataAsync. It reads shared state (_activeType, _activeStat, _page, _limit and the filter
 * controls), asks ClientApi for one page, then rebuilds the grid columns and refreshes counts and
 * paging. Row links open a follow-up dialog, start an SMS through the shell, or archive the row
 * and reload. The constructor must build tabs, stats, filters and grid before any load, because
 * loading reads those controls.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;

namespace IntegratedManagement.Client;

internal sealed class ExpiryServicesPage : UserControl
{
    private readonly ClientApi _api;
    public ExpiryServicesPage(ClientApi api, ClientUser user, Func<string, Task>? navigateRoute = null)
    {
        // The Tag holds the page key "expiryServices"; the other assignments keep the injected
        // API, the current user and the optional route callback for later loads and navigation.
        _api = api; _user = user; _navigateRoute = navigateRoute; Tag = "expiryServices"; Padding = new Padding(24); BackColor = ReferenceUi.Background;
        var header = new Panel { Dock = DockStyle.Top, Height = 66, Padding = new Padding(16, 10, 16, 0), BackColor = Color.Transparent }; header.Controls.Add(new Label { Text = "到期业务", AutoSize = true, Font = new System.Drawing.Font("Microsoft YaHei UI", 18, FontStyle.Bold), ForeColor = Color.FromArgb(29, 41, 57), Location = new Point(0, 2) }); header.Controls.Add(new Label { Text = "公司和员工终身续费业务按到期状态统一管理", AutoSize = true, Font = new Font("Microsoft YaHei UI", 9), ForeColor = Color.FromArgb(102, 112, 133), Location = new Point(1, 34) });
        // The header Resize handler places the refresh button 12 pixels from the header's right
        // edge, so it follows width changes.
        var refresh = Btn("刷新", true); refresh.Size = new Size(84, 34); refresh.Anchor = AnchorStyles.Top | AnchorStyles.Right; header.Resize += (_, _) => refresh.Location = new Point(header.ClientSize.Width - refresh.Width - 12, 8); refresh.Click += async (_, _) => await LoadDataAsync(); header.Controls.Add(refresh);
        // These builders fill fields that LoadDataAsync reads, so they run before any handler can
        // trigger a load.
        BuildTabs(); var stats = BuildStats(); var filters = BuildFilters(); ConfigureGrid();
        var gridPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 0, 16, 0), BackColor = Color.Transparent }; gridPanel.Controls.Add(_grid);
        // The pager reports the new page and page size together, and both are stored before
        // reloading so the request uses them.
        _pager.Changed += async (p, l) => { _page = p; _limit = l; await LoadDataAsync(); }; ReferenceUi.Grid(_grid, 42); ReferenceUi.Empty(_grid, "没有找到到期业务");
        // Docked controls added later sit further out. The header, added last, ends up at the very
        // top, followed by the tabs, stats and filters. The pager docks at the bottom and the grid
        // fills what remains.
        Controls.Add(gridPanel); Controls.Add(_pager); Controls.Add(filters); Controls.Add(stats); Controls.Add(_typeTabs); Controls.Add(header);
    }
    private readonly ReferencePager _pager = new();
    private readonly FlowLayoutPanel _typeTabs = new();
    private readonly List<Button> _tabs = [];
    private readonly Label[] _statValues = [new Label(), new Label(), new Label()];
    private readonly TextBox _keyword = new();
    private readonly ComboBox _status = new();
    private readonly ComboBox _scope = new();
    private readonly DateTimePicker _startDate = DateControl();
    private readonly DateTimePicker _endDate = DateControl();
    private readonly ComboBox _manager = new() { Width = 140, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _pageSize = new();
    private readonly DataGridView _grid = new();
    private readonly Label _pageSummary = new();
    private readonly Button _previous = new(), _next = new(), _pageNumber = new();
    private readonly ClientUser _user;
    private readonly Func<string, Task>? _navigateRoute;
    private string _activeType = "CompanyExpiryService", _activeStat = "All";
    private int _page = 1, _limit = 20;
    private long _total;
    private IReadOnlyList<ExpiryServiceRow> _rows = [];

    private void ConfigureGrid()
    {
        // Columns are created by Configure for each type, so auto-generation is off and bound
        // properties map only through DataPropertyName.
        _grid.Dock = DockStyle.Fill; _grid.AutoGenerateColumns = false; _grid.ReadOnly = true; _grid.AllowUserToAddRows = false; _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; _grid.BackgroundColor = Color.White; _grid.BorderStyle = BorderStyle.FixedSingle; _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; _grid.RowTemplate.Height = 38;
        _grid.CellContentClick += async (_, e) =>
        {
            // A negative RowIndex is the header row; rows whose bound item is not an
            // ExpiryServiceRow are ignored.
            if (e.RowIndex < 0 || _grid.Rows[e.RowIndex].DataBoundItem is not ExpiryServiceRow row) return;
            var column = _grid.Columns[e.ColumnIndex];
            // Link columns are named by their Chinese header text in LinkCol, so these comparisons
            // match Name, not DataPropertyName.
            if (column.Name == "联系当事人") ContactParty(row);
            else if (column.Name == "续费催办") await ShowFollowsAsync(row);
            else if (column.Name == "归档") await ArchiveAsync(row);
        };
        _grid.CellDoubleClick += async (_, e) =>
        {
            // Navigation needs a positive ArchiveId and a route callback; otherwise the
            // double-click does nothing.
            if (e.RowIndex < 0 || _grid.Rows[e.RowIndex].DataBoundItem is not ExpiryServiceRow row || row.ArchiveId <= 0 || _navigateRoute is null) return;
            await _navigateRoute($"/archives/{row.ArchiveId}");
        };
    }

    public async Task LoadDataAsync()
    {
        try
        {
            HighlightActiveTab();
            // 管理者（RoleId==1）首次加载时拉一次员工选项，缓存到下拉框里。
            if (_user.RoleId == 1 && _manager.Items.Count == 1)
            {
                // The display name falls back to Username when RealName is blank or whitespace.
                foreach (var employee in (await _api.GetEmployeeOptionsAsync()).Data)
                    _manager.Items.Add(new ManagerOption(employee.Id, string.IsNullOrWhiteSpace(employee.RealName) ? employee.Username : employee.RealName));
            }
            // An unchecked date picker sends null, so that bound is not applied; checked values
            // are sent as yyyy-MM-dd.
            string? startDate = _startDate.Checked ? _startDate.Value.ToString("yyyy-MM-dd") : null;
            string? endDate = _endDate.Checked ? _endDate.Value.ToString("yyyy-MM-dd") : null;
            // Scope defaults to "module" when nothing is selected, and status becomes null. The
            // manager placeholder carries a null Id, so choosing it sends no manager filter.
            var result = await _api.GetExpiryServicesAsync(_activeType, (_scope.SelectedItem as FilterOption)?.Value ?? "module", _activeStat,
                _keyword.Text.Trim(), (_status.SelectedItem as FilterOption)?.Value, startDate, endDate, _page, _limit, managerId: (_manager.SelectedItem as ManagerOption)?.Id);
            // The stat card values come from the same response, so they reflect the current type
            // and filters.
            _rows = result.Items; _total = result.Total; _pager.Update(_total, _page, _limit);
            _statValues[0].Text = result.Year.ToString("N0"); _statValues[1].Text = result.Month.ToString("N0"); _statValues[2].Text = result.Overdue.ToString("N0");
            Configure();
            // The grid is unbound first and then rebound, because Configure has just recreated the
            // columns and the rows must bind to the new set.
            _grid.DataSource = null; _grid.DataSource = _rows; _grid.ClearSelection();
            // The page count is at least 1. For example, total 45 with limit 20 gives ceil(2.25) =
            // 3, and a stored page of 5 is clamped to 3. Total 0 gives a count of 1, so the page
            // becomes 1.
            var count = Math.Max(1, (int)Math.Ceiling(_total / (double)_limit)); _page = Math.Min(_page, count);
            _pageNumber.Text = _page.ToString(); _previous.Enabled = _page > 1; _next.Enabled = _page < count; _pageSummary.Text = $"共 {_total:N0} 条";
        }
        catch (Exception exception) { MainForm.Error("到期业务", exception.Message); }
    }

    /// <summary>
    /// The column layout depends on _activeType. The two expiry-service types share one set, the
    /// SaaS tenant type has its own, and any other type (the "module" tab) falls to the last set.
    /// </summary>
    private void Configure()
    {
        _grid.Columns.Clear();
        if (_activeType is "CompanyExpiryService" or "EmployeeExpiryService")
        {
            Col("到期时间", "ExpiryDate", 140); Col("最近实际时间", "ActualExpiryTime", 130);
            Col("公司主体", "CompanyName", 140); Col("申请时间", "ApplicationDate", 90); Col("申请人", "Applicant", 90); Col("到期倒计时", "ExpiryCountdown", 125);
            // Only the company type adds the contact column, whose text Grid_Format builds from
            // ContactName and Contact.
            if (_activeType == "CompanyExpiryService") Col("申请人联系方式", "ApplicantContact", 160);
            LinkCol("续费催办", "续费催办"); LinkCol("联系当事人", "联系当事人"); LinkCol("归档", "归档");
        }
        else if (_activeType == "SaasTenantExpiryService")
        {
            Col("公司主体", "CompanyName", 180); Col("到期日期", "ExpiryDate", 100); Col("当前版本", "CreatedAt", 100); Col("剩余占比", "RemainingText", 210);
            Col("业务人员", "ManagerName", 100);
        }
        else
        {
            Col("模块", "Name", 120); Col("公司主体", "CompanyName", 180); Col("业务人员", "ManagerName", 115); Col("当前版本", "CurrentVersion", 95); Col("申请人", "Applicant", 100);
            Col("到期倒计时", "ExpiryCountdown", 140); LinkCol("联系当事人", "联系当事人"); LinkCol("归档", "归档");
        }
        // The handler is removed before it is added, so repeated Configure calls on each load
        // leave exactly one formatting handler attached.
        _grid.CellFormatting -= Grid_Format; _grid.CellFormatting += Grid_Format;
    }

    private void Grid_Format(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // This skips header cells and unbound rows, like the click handlers do.
        if (e.RowIndex < 0 || _grid.Rows[e.RowIndex].DataBoundItem is not ExpiryServiceRow row) return;
        var column = _grid.Columns[e.ColumnIndex].Name;
        // FormatDate turns parseable values into yyyy-MM-dd and blank ones into "-". Any other
        // text is returned unchanged, so a plain name in these columns still displays as-is.
        if (column is "ApplicationDate" or "Applicant" or "ExpiryDate" or "CreatedAt" or "Name") e.Value = FormatDate(Convert.ToString(e.Value));
        if (column == "ExpiryCountdown") e.Value = Countdown(row);
        if (column == "ApplicantContact") e.Value = string.IsNullOrWhiteSpace(row.ContactName) ? row.Contact : row.ContactName + "（" + row.Contact + "）";
        // Overdue red is checked first, so an overdue row that is also being followed stays red
        // rather than green.
        if (column == "ExpiryCountdown" && row.DaysUntilExpiry < 0) e.CellStyle.ForeColor = Color.FromArgb(217, 45, 32);
        else if (column == "ExpiryCountdown" && row.IsFollowing) e.CellStyle.ForeColor = Color.FromArgb(22, 163, 74);
    }
    /// <summary>
    /// Name equals the bound field, which lets Grid_Format match columns by field. Fields ending in
    /// "Name" get a minimum width of 120; others get max(100, width). For example, width 90 gives
    /// 100 and width 140 gives 140. The width doubles as the fill weight.
    /// </summary>
    private void Col(string header, string field, float width = 120) => _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = header, DataPropertyName = field, Name = field, MinimumWidth = field.EndsWith("Name", StringComparison.Ordinal) ? 120 : Math.Max(100, (int)width), FillWeight = width, DefaultCellStyle = new DataGridViewCellStyle { Alignment = DataGridViewContentAlignment.MiddleLeft } });
    private void LinkCol(string header, string text)
    {
        // The link look is set once the column is in the grid: Mono's setters reach into the grid.
        var column = new DataGridViewLinkColumn { Name = header, HeaderText = header == "续费催办" ? "记录数" : "All", FillWeight = 52, MinimumWidth = header == "续费催办" ? 84 : 64 };
        _grid.Columns.Add(column);
        column.Text = text; column.UseColumnTextForLinkValue = true;
        column.LinkColor = header == "归档" ? Color.FromArgb(224, 98, 99) : ReferenceUi.Blue; column.ActiveLinkColor = ReferenceUi.Blue; column.VisitedLinkColor = ReferenceUi.Blue; column.LinkBehavior = LinkBehavior.NeverUnderline;
    }
    /// <summary>
    /// Opens a modal dialog for one row that lists its follow-up records and lets the user save a
    /// new one.
    /// </summary>
    private async Task ShowFollowsAsync(ExpiryServiceRow row)
    {
        using var dialog = new Form { Text = "续费催办记录", Width = 560, Height = 510, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false, BackColor = Color.White };
        var target = new Label { Text = "目标主体：" + (string.IsNullOrWhiteSpace(row.CompanyName) ? row.Applicant : row.CompanyName), Dock = DockStyle.Top, Height = 34, Padding = new Padding(16, 12, 0, 0), ForeColor = Color.FromArgb(52, 64, 84) };
        var records = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        records.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "时间", DataPropertyName = nameof(ExpiryServiceFollow.Date), FillWeight = 85 });
        records.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "记录人", DataPropertyName = nameof(ExpiryServiceFollow.OperatorName), FillWeight = 170 });
        records.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "内容", DataPropertyName = "Content", FillWeight = 70 });
        // Records load before the dialog is shown. If loading fails, the error is reported and the
        // dialog still opens with an empty list.
        try { records.DataSource = (await _api.GetExpiryServiceFollowsAsync(row.ArchiveId)).ToList(); }
        catch (Exception exception) { MainForm.Error("续费催办记录", exception.Message); }
        var content = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Height = 80, Dock = DockStyle.Bottom, PlaceholderText = "请输入催办跟踪内容" };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 6, 12, 0) };
        var save = Btn("保存记录", true); save.Width = 98; var close = Btn("关闭", false); close.Width = 74; close.Click += (_, _) => dialog.Close();
        save.Click += async (_, _) =>
        {
            // Blank or whitespace-only content is rejected before any request is made.
            if (string.IsNullOrWhiteSpace(content.Text)) { MessageBox.Show(dialog, "请输入记录内容", "校验", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // Save is disabled while the request runs, so a second click cannot post twice. After
            // success the dialog closes and the page reloads. On failure the button is re-enabled.
            try { save.Enabled = false; await _api.FollowExpiryServiceAsync(row.ArchiveId, content.Text.Trim()); dialog.DialogResult = DialogResult.OK; dialog.Close(); await LoadDataAsync(); }
            catch (Exception exception) { save.Enabled = true; MainForm.Error("保存记录失败", exception.Message); }
        };
        // The records grid fills the dialog and is added first, so the bottom-docked input and
        // buttons and the top-docked target label take their space around it.
        actions.Controls.AddRange([save, close]); dialog.Controls.Add(records); dialog.Controls.Add(content); dialog.Controls.Add(actions); dialog.Controls.Add(target);
        dialog.ShowDialog(FindForm());
    }

    private void ContactParty(ExpiryServiceRow row)
    {
        // With no contact, the user is told and no SMS is attempted.
        if (string.IsNullOrWhiteSpace(row.Contact)) { MessageBox.Show(FindForm(), "当事人未留联系方式", "校验", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        // The greeting uses the applicant, or the company when the applicant is blank. The service
        // name defaults to "服务". The sentence ends with the same countdown text the grid shows.
        string message = $"您好，{(string.IsNullOrWhiteSpace(row.Applicant) ? row.CompanyName : row.Applicant)}，您的{(string.IsNullOrWhiteSpace(row.Name) ? "服务" : row.Name)}{Countdown(row)}，请及时续费。";
        // The sms: URI carries the contact as it stands and a percent-escaped body, and is opened
        // by the shell. If no handler is available, the exception is shown as an error.
        try { Process.Start(new ProcessStartInfo("sms:" + row.Contact + "?body=" + Uri.EscapeDataString(message)) { UseShellExecute = true }); }
        catch (Exception exception) { MainForm.Error("联系当事人失败", exception.Message); }
    }

    private async Task ArchiveAsync(ExpiryServiceRow row)
    {
        // Archiving runs only after the user answers Yes. The prompt names the row by Name, or by
        // CompanyName when Name is blank.
        if (MessageBox.Show(FindForm()!, $"确认归档\u201c{(string.IsNullOrWhiteSpace(row.Name) ? row.CompanyName : row.Name)}\u201d吗？", "归档确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // The row is archived through the abandon call with the reason "归档", and the list is then
        // reloaded so the row's new state shows.
        try { await _api.AbandonExpiryServiceAsync(row.ArchiveId, "归档"); await LoadDataAsync(); } catch (Exception exception) { MainForm.Error("归档失败", exception.Message); }
    }
    private void HighlightActiveTab()
    {
        // A tab is highlighted when its Tag equals _activeType; all other tabs get the neutral
        // colors.
        for (var i = 0; i < _tabs.Count; i++) { _tabs[i].BackColor = (string?)_tabs[i].Tag == _activeType ? Color.FromArgb(37, 99, 235) : Color.White; _tabs[i].ForeColor = (string?)_tabs[i].Tag == _activeType ? Color.White : Color.FromArgb(71, 84, 103); }
    }
    private void BuildTabs()
    {
        _typeTabs.Dock = DockStyle.Top; _typeTabs.Height = 48; _typeTabs.Padding = new Padding(16, 0, 0, 4); _typeTabs.WrapContents = false; _typeTabs.BackColor = Color.Transparent;
        // Each tab's value is the type key sent to the API and checked in Configure. "module"
        // matches none of the named branches there, so it uses the fallback column set.
        foreach (var (value, label) in new[] { ("CompanyExpiryService", "公司业务到期"), ("SaasTenantExpiryService", "SaaS产品到期"), ("module", "到期模块"), ("EmployeeExpiryService", "员工业务到期") })
        {
            var button = Btn(label, false); button.Width = 108; button.Height = 36; button.Margin = new Padding(0, 0, 10, 0); button.Tag = value;
            // Switching type resets the stat filter to "All" and returns to page 1, so a card or
            // page chosen on another type is not carried over.
            button.Click += async (_, _) => { _activeType = value; _activeStat = "All"; _page = 1; HighlightActiveTab(); await LoadDataAsync(); };
            _tabs.Add(button); _typeTabs.Controls.Add(button);
        }
        HighlightActiveTab();
    }
    private Control BuildStats()
    {
        var panel = new TableLayoutPanel { Dock = DockStyle.Top, Height = 142, ColumnCount = 3, Padding = new Padding(0, 0, 0, 18), BackColor = Color.Transparent };
        for (var i = 0; i < 3; i++) { panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f)); panel.Controls.Add(Stat(i), i, 0); }
        return panel;
    }
    private Control Stat(int index)
    {
        // Labels and colors are indexed by the card index 0..2, matching the three entries of
        // _statValues.
        string[] labels = ["近一年到期数", "近一个月到期数", "逾期"]; Color[] colors = [Color.FromArgb(123, 111, 242), Color.FromArgb(65, 199, 133), Color.FromArgb(255, 107, 107)];
        var card = new CustomerRoundedPanel { CornerRadius = 18, Dock = DockStyle.Fill, Margin = new Padding(0, 0, 16, 0), BackColor = Color.White, Padding = new Padding(20), Cursor = Cursors.Hand };
        card.Controls.Add(new Label { Text = labels[index], AutoSize = true, ForeColor = Color.FromArgb(102, 117, 143), Location = new Point(20, 22) });
        _statValues[index].Text = "--"; _statValues[index].AutoSize = true; _statValues[index].Font = new System.Drawing.Font("Microsoft YaHei UI", 19, FontStyle.Bold); _statValues[index].ForeColor = Color.FromArgb(22, 40, 70); _statValues[index].Location = new Point(20, 47); card.Controls.Add(_statValues[index]);
        card.Controls.Add(new Label { Text = "点击查看此类业务列表", AutoSize = true, ForeColor = Color.FromArgb(115, 131, 157), Font = new Font("Microsoft YaHei UI", 8), Location = new Point(20, 87) });
        var icon = ReferenceUi.Icon(index == 0 ? ReferenceUi.Yuan : index == 1 ? ReferenceUi.Clock : ReferenceUi.Warning, colors[index], 42);
        icon.Anchor = AnchorStyles.Top | AnchorStyles.Right; card.Controls.Add(icon);
        card.Resize += (_, _) => icon.Location = new Point(card.Width - 64, 44);
        // Card 0 filters to "Year", card 1 to "Month" and card 2 to "Overdue"; the page also
        // resets to 1.
        async void clickStat(object? sender, EventArgs e) { _activeStat = index == 0 ? "Year" : index == 1 ? "Month" : "Overdue"; _page = 1; await LoadDataAsync(); }
        // The handler is attached to every child as well, so clicks on the labels, value or icon
        // also select the card. Only children added before this line are covered.
        card.Click += clickStat; foreach (Control child in card.Controls) child.Click += clickStat;
        return card;
    }
    private Control BuildFilters()
    {
        var box = ReferenceUi.Card(122, 12); box.Padding = new Padding(16, 14, 12, 12);
        var row = ReferenceUi.Flow(48);
        _keyword.Width = 290; _keyword.Font = ReferenceUi.Font(9f, false); _keyword.PlaceholderText = "请输入公司名称 / 申请人联系方式 / 当事人 / 登录账号";
        // SelectedIndex is set before the change handler is attached, so building the filters does
        // not trigger a load.
        _status.DropDownStyle = ComboBoxStyle.DropDownList; _status.Width = 120; _status.Items.AddRange(new object[] { new FilterOption("All", "全部"), new FilterOption("Processing", "处理中"), new FilterOption("Following", "已跟进"), new FilterOption("Abandoned", "已废弃") }); _status.SelectedIndex = 0;
        _status.SelectedIndexChanged += async (_, _) => { _page = 1; await LoadDataAsync(); };
        // The scope combo is not placed in the filter row. It is driven by the scope buttons below
        // and read by LoadDataAsync.
        _scope.Items.AddRange(new object[] { new FilterOption("module", "搜索模块"), new FilterOption("company", "搜索公司名称") }); _scope.SelectedIndex = 0; _endDate.Width = _startDate.Width = 140;
        ReferenceUi.Date(_startDate, "开始日期"); ReferenceUi.Date(_endDate, "结束日期");
        // This placeholder is the only manager item at startup; LoadDataAsync checks that count
        // before adding employees.
        _manager.Items.Add(new ManagerOption(null, "业务人员")); _manager.SelectedIndex = 0;
        // The manager filter is shown only to users with RoleId 1.
        var managerFilter = new FilterFieldFrame(_manager) { Visible = _user.RoleId == 1 };
        var searchButton = ReferenceUi.Button("搜索", false, 60); searchButton.Click += async (_, _) => { _page = 1; await LoadDataAsync(); };
        // Reset clears keyword, status, scope, manager, both dates and the stat filter, then
        // reloads page 1. The active type tab is kept.
        var resetButton = ReferenceUi.Button("重置筛选", true, 80); resetButton.Click += async (_, _) => { _keyword.Clear(); _status.SelectedIndex = _scope.SelectedIndex = _manager.SelectedIndex = 0; _startDate.Checked = _endDate.Checked = false; _activeStat = "All"; _page = 1; await LoadDataAsync(); };
        Control[] filterControls = [new FilterFieldFrame(_keyword), new FilterFieldFrame(_status), new FilterFieldFrame(_startDate), ReferenceUi.DateRangeSeparator(), new FilterFieldFrame(_endDate), managerFilter, searchButton, resetButton];
        foreach (var control in filterControls) control.Margin = new Padding(0, 0, 6, 6);
        resetButton.Height = searchButton.Height = InputFieldHeight.Pixels(row);
        row.Controls.AddRange(filterControls);
        var scopeRow = ReferenceUi.Flow(38);
        scopeRow.Dock = DockStyle.Bottom;
        foreach (var (value, label) in new[] { ("module", "搜索模块"), ("company", "搜索公司名称") })
        {
            // Clicking a scope button selects the matching combo index, colors that button as
            // active and the others as neutral, and reloads page 1.
            var b = ReferenceUi.Button(label, value == "module", 92); b.Click += async (_, _) => { _scope.SelectedIndex = value == "module" ? 0 : 1; foreach (var button in scopeRow.Controls.OfType<Button>()) { button.BackColor = button == b ? ReferenceUi.Blue : Color.White; button.ForeColor = button == b ? Color.White : ReferenceUi.Muted; } _page = 1; await LoadDataAsync(); }; scopeRow.Controls.Add(b);
        }
        box.Controls.Add(row); box.Controls.Add(scopeRow);
        // The card height follows the wrapped filter row. For example, a row height of 48 with a
        // 38-pixel scope row gives 48 + 38 + 34 = 120.
        void UpdateFilterMetrics() { var rowHeight = ReferenceUi.WrappedFlowHeight(row, 38); row.Height = rowHeight; box.Height = rowHeight + scopeRow.Height + 34; }
        row.Resize += (_, _) => UpdateFilterMetrics();
        ReferenceUi.ObserveWrappedFlow(row, UpdateFilterMetrics);
        box.Resize += (_, _) => UpdateFilterMetrics();
        // This runs once immediately so the card has the right height before any resize or wrap
        // event occurs.
        UpdateFilterMetrics();
        return box;
    }
    /// <summary>
    /// Builds a bottom pager with a total label, page-size combo and previous/number/next buttons,
    /// all placed from the right edge on resize.
    /// </summary>
    private Control BuildPager()
    {
        var panel = new Panel { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(16, 8, 16, 4), BackColor = Color.Transparent };
        _pageSummary.AutoSize = true; _pageSummary.Location = new Point(18, 13); _pageSummary.ForeColor = Color.FromArgb(102, 117, 143);
        _pageSize.DropDownStyle = ComboBoxStyle.DropDownList; _pageSize.Width = 78; _pageSize.Items.AddRange(new object[] { 10, 20, 50, 100 }); _pageSize.SelectedItem = 20; _pageSize.Anchor = AnchorStyles.Top | AnchorStyles.Right; _pageSize.Location = new Point(0, 8); _pageSize.SelectedIndexChanged += async (_, _) => { _limit = Convert.ToInt32(_pageSize.SelectedItem); _page = 1; await LoadDataAsync(); };
        _previous.Text = "上一页"; _previous.Width = 70; _previous.Height = 28; _previous.Anchor = AnchorStyles.Top | AnchorStyles.Right; _previous.Click += async (_, _) => { if (_page > 1) { _page--; await LoadDataAsync(); } };
        _pageNumber.Text = "1"; _pageNumber.Width = 45; _pageNumber.Height = 28; _pageNumber.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Next moves on only while earlier pages hold fewer than the total. For example, page 2
        // with limit 20 and total 45 gives 40 < 45, so it moves to page 3.
        _next.Text = "下一页"; _next.Width = 70; _next.Height = 28; _next.Anchor = AnchorStyles.Top | AnchorStyles.Right; _next.Click += async (_, _) => { if (_page * _limit < _total) { _page++; await LoadDataAsync(); } };
        panel.Controls.AddRange([_pageSummary, _pageSize, _previous, _pageNumber, _next]);
        // The buttons are positioned right to left: next 16 pixels from the edge, then the page
        // number, previous and page size, each placed left of the one before.
        void PositionPager(object? sender, EventArgs e) { _next.Location = new Point(panel.ClientSize.Width - 16 - _next.Width, 8); _pageNumber.Location = new Point(_next.Left - 52, 8); _previous.Location = new Point(_pageNumber.Left - _previous.Width - 8, 8); _pageSize.Location = new Point(_previous.Left - _pageSize.Width - 12, 8); }
        panel.Resize += PositionPager; return panel;
    }
    /// <summary>
    /// Pickers start unchecked, so no date bound is sent until the user ticks one.
    /// </summary>
    private static DateTimePicker DateControl() => new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", ShowCheckBox = true, Checked = false };
    /// <summary>
    /// "2024-05-01 10:00" becomes "2024-05-01". Null or whitespace becomes "-". Unparseable text is
    /// returned unchanged.
    /// </summary>
    private static string FormatDate(string? value) => DateTime.TryParse(value, out var date) ? date.ToString("yyyy-MM-dd") : string.IsNullOrWhiteSpace(value) ? "-" : value;
    private static string Countdown(ExpiryServiceRow row)
    {
        // Negative days read as overdue by their absolute value: -3 gives 已逾期3天, and 5 gives
        // 还剩5天到期. Zero counts as remaining.
        string text = row.DaysUntilExpiry < 0 ? $"已逾期{Math.Abs(row.DaysUntilExpiry)}天" : $"还剩{row.DaysUntilExpiry}天到期";
        // A followed row wraps the same text, for example 已跟进（还剩5天到期）.
        return row.IsFollowing ? "已跟进（" + text + "）" : text;
    }
    /// <summary>
    /// Primary buttons are blue with white text; others are white with grey text and a light
    /// border.
    /// </summary>
    private static Button Btn(string text, bool primary) => new() { Text = text, FlatStyle = FlatStyle.Flat, BackColor = primary ? Color.FromArgb(37, 99, 235) : Color.White, ForeColor = primary ? Color.White : Color.FromArgb(71, 84, 103), Font = new System.Drawing.Font("Microsoft YaHei UI", 9), Height = 30, Margin = new Padding(0, 0, 8, 0), Cursor = Cursors.Hand, FlatAppearance = { BorderColor = primary ? Color.FromArgb(37, 99, 235) : Color.FromArgb(214, 221, 233), BorderSize = 1 } };
    /// <summary>
    /// The ComboBox shows Label through ToString, while Value is what LoadDataAsync sends.
    /// </summary>
    private sealed record FilterOption(string Value, string Label) { public override string ToString() => Label; }

    /// <summary>
    /// A null Id marks the placeholder entry and means no manager filter is applied.
    /// </summary>
    private sealed record ManagerOption(long? Id, string Name) { public override string ToString() => Name; }
}
