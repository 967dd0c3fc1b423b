/*
 * Shows a paged, filterable grid of managed users with summary counters, and lets users with
 * management rights create, edit, delete, enable or disable accounts and edit their salary and
 * commission settings. Control flows from the Load event to RefreshStateAsync, which fetches
 * permissions and department options. It then calls ReloadAsync for the counters, and ReloadAsync
 * calls LoadAsync for the current grid page. Search, reset, Enter in the keyword box and the pager
 * all change _page or _size and then call LoadAsync directly. Every successful create, edit,
 * delete or status change calls ReloadAsync, so both the counters and the grid refresh.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace IntegratedManagement.Client;

internal sealed class UserManagementPage : UserControl
{
    private static readonly Color Blue = Color.FromArgb(64, 158, 255);
    private readonly ClientApi _api;
    private readonly long _currentUserId;
    /// <summary>
    /// Starts from whether the user's RoleId is 1, then is replaced by the server's answer in
    /// RefreshStateAsync.
    /// </summary>
    private bool _canManage;
    /// <summary>
    /// Holds both "新增用户" buttons (hero and section), so RefreshStateAsync can show or hide them
    /// together.
    /// </summary>
    private readonly List<Button> _manageButtons = [];
    /// <summary>
    /// Holds the link columns that RefreshStateAsync shows or hides, together with the buttons,
    /// from _canManage.
    /// </summary>
    private readonly List<DataGridViewColumn> _manageColumns = [];
    private readonly TextBox _keyword = new();
    private readonly ComboBox _department = new();
    private readonly DataGridView _grid = new();
    private readonly ReferencePager _paging;
    private readonly Label _userTotal = new();
    private readonly Label _active = new();
    private readonly Label _departments = new();
    private readonly Label _roles = new();
    /// <summary>
    /// Starts empty so the dialogs and the department lookup have a non-null value before
    /// RefreshStateAsync fills it.
    /// </summary>
    private UserManagementOptions _options = new([], [], []);
    private long _totalCount;
    /// <summary>
    /// _page is one-based; search, reset and Enter all set it back to 1 so a narrower filter never
    /// asks for a page past its end.
    /// </summary>
    private int _page = 1, _size = 10;

    public UserManagementPage(ClientApi api, ClientUser currentUser)
    {
        _api = api; _currentUserId = currentUser.Id; _canManage = currentUser.RoleId == 1;
        BackColor = Color.FromArgb(244, 247, 250);
        Padding = new Padding(18, 12, 18, 18);

        var refresh = SystemWorkspaceUi.Command("刷新", async () => await ReloadAsync(), false, 105);
        var createManage = SystemWorkspaceUi.Command("新增用户", async () => await CreateOrEdit(), true, 105);
        _manageButtons.Add(createManage);
        var hero = SystemWorkspaceUi.Hero("用户管理", "维护工作台账号、角色、所属机构、岗位与状态。", "员工全生命周期管理", [refresh, createManage]);
        var stats = SystemWorkspaceUi.Stats(
            ("注册用户", "台账总量", _userTotal),
            ("启用账号", "可登录", _active),
            ("所属机构", "机构节点", _departments),
            ("授权", "角色 / 岗位", _roles));

        var create = SystemWorkspaceUi.Command("新增用户", async () => await CreateOrEdit(), true, 105);
        _manageButtons.Add(create);
        var body = new Panel {
            Dock = DockStyle.Fill, BackColor = Color.White
        };
        FlowLayoutPanel filters = new() { Dock = DockStyle.Top, Height = 42, WrapContents = true, AutoScroll = false, Padding = new Padding(0, 5, 0, 4) };
        _keyword.PlaceholderText = "用户名 / 姓名 / 手机号"; _keyword.Width = 240; _keyword.Height = 32;
        _department.DropDownStyle = ComboBoxStyle.DropDownList; _department.Width = 190; _department.Height = 32; _department.ForeColor = Color.FromArgb(144, 147, 153);
        var search = UserButton("搜索", 72, Color.FromArgb(64, 158, 255), Color.White);
        var reset = UserButton("重置", 72, Color.White, Color.FromArgb(96, 98, 102));
        search.Click += async (_, _) => { _page = 1; await LoadAsync(); };
        // Index 0 is the placeholder item, so selecting it clears the department filter; the guard
        // avoids an out-of-range index before options have loaded.
        reset.Click += async (_, _) => { _keyword.Clear(); if (_department.Items.Count > 0) _department.SelectedIndex = 0; _page = 1; await LoadAsync(); };
        _keyword.KeyDown += async (_, e) => { if (e.KeyCode != Keys.Enter) return; _page = 1; await LoadAsync(); };
        filters.Controls.AddRange(new Control[] { new Label { Text = "用户名", AutoSize = true, Margin = new Padding(0, 8, 8, 0) }, _keyword, new Label { Text = "所属机构：", AutoSize = true, Margin = new Padding(18, 8, 8, 0) }, _department, search, reset });
        // Resizes the filter strip to the height its wrapped controls need, using 38 as the
        // per-row figure passed to the helper.
        void FitFilters() => filters.Height = ReferenceUi.WrappedFlowHeight(filters, 38);
        filters.Resize += (_, _) => FitFilters();
        ReferenceUi.ObserveWrappedFlow(filters, FitFilters);
        FitFilters();
        _grid.Dock = DockStyle.Fill; _grid.AllowUserToAddRows = false; _grid.ReadOnly = true; _grid.RowHeadersVisible = false; _grid.MultiSelect = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; _grid.BorderStyle = BorderStyle.None; _grid.BackgroundColor = Color.White; _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(247, 248, 250);
        _grid.ColumnHeadersDefaultCellStyle.Font = new Font(ReferenceUi.FontFamily, 9F, FontStyle.Bold); _grid.RowTemplate.Height = 42;
        // This overload only sets DataPropertyName, so these columns bind to ManagedUser
        // properties by name.
        Column("id", "编号", 70); Column("username", "用户名", 120); Column("RealName", "真实姓名", 120); Column("RoleName", "角色", 120); Column("PositionName", "岗位", 110); Column("DepartmentName", "所属机构", 110); Column("status", "状态", 72);
        _manageColumns.Add(Column("action", "操作", Color.FromArgb(64, 158, 255), 76));
        _manageColumns.Add(Column("delete", "删除", Color.FromArgb(245, 108, 108), 72));
        _manageColumns.Add(Column("status", "禁用", Color.FromArgb(144, 147, 153), 82));
        _manageColumns.Add(Column("salary", "工资", Color.FromArgb(103, 194, 58), 78));
        _manageColumns.Add(Column("commission", "提成", Color.FromArgb(230, 162, 60), 78));
        _grid.CellFormatting += (_, e) => {
            // Skips header cells and any row not bound to a ManagedUser.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || _grid.Rows[e.RowIndex].DataBoundItem is not ManagedUser user) return;
            var column = _grid.Columns[e.ColumnIndex]?.Name;
            // Cells in the column named "status" turn green when the value is "正常" and red
            // otherwise, in bold.
            if (column == "status" && e.CellStyle is { } status) { status.ForeColor = e.Value?.ToString() == "正常" ? Color.FromArgb(103, 194, 58) : Color.FromArgb(245, 108, 108); status.Font = new Font(_grid.Font, FontStyle.Bold); }
            // The pattern binds as column is ("action" or "delete" or "status"), so only those
            // three columns are overridden, and only for super-admin rows.
            if (user.IsSuperAdmin && column is "action" or "delete" or "status")
            {
                // For a super admin, "action" shows "修改" only on the signed-in user's own row and
                // "已保护" on the others; "delete" and "status" always show "已保护".
                e.Value = column == "action" ? user.Id == _currentUserId ? "修改" : "已保护" : column == "delete" ? "已保护" : "已保护";
                // Setting FormattingApplied keeps the grid from applying its own formatting over
                // the replaced value.
                e.CellStyle.ForeColor = column == "action" && user.Id == _currentUserId ? Blue : Color.FromArgb(170, 174, 181);
                e.FormattingApplied = true;
            }
        };
        _grid.CellContentClick += async (_, e) => {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || _grid.Rows[e.RowIndex].DataBoundItem is not ManagedUser user) return;
            var column = _grid.Columns[e.ColumnIndex]?.Name;
            // Dispatch is by column Name; only the link columns carry names, so clicks on the data
            // columns do nothing.
            if (column == "action") await CreateOrEdit(user);
            else if (column == "delete") await DeleteAsync(user);
            else if (column == "status") await ToggleStatusAsync(user);
            else if (column == "salary") await OpenSalaryDialogAsync(user);
            else if (column == "commission") await OpenCommissionDialogAsync(user);
        };
        _paging = new();
        // The pager reports both page number and page size, so a size change also goes through
        // LoadAsync.
        _paging.Changed += async (number, size) => { _page = number; _size = size; await LoadAsync(); };
        SystemWorkspaceUi.Grid(_grid, 42);
        _grid.ScrollBars = ScrollBars.Horizontal;
        _grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
        // The Fill grid is added first; docking handles later-added controls first, so the filters
        // and pager claim their edges and the grid takes the space that is left.
        body.Controls.Add(_grid); body.Controls.Add(_paging); body.Controls.Add(filters);
        var section = SystemWorkspaceUi.Section("维护工作台账号、角色、所属机构、岗位与状态。", body, [create, SystemWorkspaceUi.Command("刷新列表", async () => await ReloadAsync(), false, 76)]);
        // The height estimate always reserves at least one row: with an empty grid, Math.Max(1, 0)
        // * 42 still adds 42 pixels, and with 10 rows it adds 420.
        var fit = SystemWorkspaceUi.Mount(this, section, hero, stats, 0, () => section.Padding.Vertical + 79 + 19 + filters.Height + _paging.Height + _grid.ColumnHeadersHeight + Math.Max(1, _grid.Rows.Count) * _grid.RowTemplate.Height + SystemInformation.HorizontalScrollBarHeight + 3);
        // Recomputes the layout whenever the filters wrap to a new height or new data is bound.
        filters.SizeChanged += (_, _) => fit();
        _grid.DataBindingComplete += (_, _) => fit();
        Load += async (_, _) => await RefreshStateAsync();
    }
    private async Task RefreshStateAsync()
    {
        try
        {
            // Management visibility comes from the server, not from the RoleId check in the
            // constructor.
            _canManage = await _api.CanManageUsersAsync();
            foreach (var button in _manageButtons) button.Visible = _canManage;
            foreach (var column in _manageColumns) column.Visible = _canManage;
            _options = await _api.GetUserManagementOptionsAsync();
            _department.Items.Clear();
            // The placeholder sits at index 0 and department i sits at index i + 1, which
            // LoadAsync relies on when it subtracts one.
            _department.Items.Add("所属机构"); _department.Items.AddRange([.. _options.Departments.Select(x => x.Name)]); _department.SelectedIndex = 0;
        }
        catch (Exception ex) { MainForm.Dark(ReferenceMessages.UserOptionsFailed, ex.Message); }
        // Runs even if the options request failed, so the grid still loads without a department
        // filter.
        await ReloadAsync();
    }
    private async Task ReloadAsync()
    {
        try
        {
            // Counter failures are ignored so the grid still loads; the total-user counter comes
            // from LoadAsync's pagination total, not from these statistics.
            var stats = await _api.GetUserManagementStatisticsAsync();
            _active.Text = stats.Active.ToString("N0");
            _departments.Text = stats.DepartmentNodes.ToString("N0");
            _roles.Text = $"{stats.PositionCount:N0} / {stats.RoleCount:N0}";
        }
        catch { }
        await LoadAsync();
    }
    private async Task LoadAsync()
    {
        try
        {
            // Maps the combo selection back to a department Id: SelectedIndex 3 reads
            // Departments[2], and index 0 or -1 sends null for no filter.
            var response = await _api.GetManagedUsersAsync(_keyword.Text, _department.SelectedIndex <= 0 ? null : _options.Departments[_department.SelectedIndex - 1].Id, _page, _size);
            _grid.DataSource = response.Data;
            // A missing pagination block is treated as zero users.
            _totalCount = response.Pagination?.Total ?? 0;
            _userTotal.Text = _totalCount.ToString("N0");
            _paging.Update(_totalCount, _page, _size);
        }
        catch (Exception ex) { MainForm.Dark(ReferenceMessages.UsersFailed, ex.Message); }
    }
    /// <summary>
    /// A null user opens the dialog in create mode; a super admin can only be edited by that same
    /// account.
    /// </summary>
    private async Task CreateOrEdit(ManagedUser? user = null)
    {
        if (user?.IsSuperAdmin == true && user.Id != _currentUserId) { MainForm.Dark("超级管理员", ReferenceMessages.SuperAdminSaveGuard); return; }
        using ManagedUserDialog dialog = new(_options, user);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Saving uses the dialog's Value, then refreshes counters and grid; a cancelled dialog
        // returns before any request is sent.
        try { await _api.SaveManagedUserAsync(dialog.Value); await ReloadAsync(); }
        catch (Exception ex) { MainForm.Dark(ReferenceMessages.UserSaveFailed, ex.Message); }
    }
    private async Task DeleteAsync(ManagedUser user)
    {
        // Super admins are refused before the confirmation box, with a different hint for the
        // signed-in account.
        if (user.IsSuperAdmin) { MainForm.Dark("超级管理员不能直接删除", user.Id == _currentUserId ? "请通过个人资料维护当前账号。" : "该账号受保护。"); return; }
        if (MessageBox.Show(this, $"确定删除用户 \"{user.Username}\"？", "删除确认", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try { await _api.DeleteManagedUserAsync(user.Id); await ReloadAsync(); } catch (Exception ex) { MainForm.Dark("账号删除失败", ex.Message); }
    }
    private async Task ToggleStatusAsync(ManagedUser user)
    {
        if (user.IsSuperAdmin) { MainForm.Dark("超级管理员状态不能直接开关", user.Id == _currentUserId ? "请通过个人资料维护当前账号。" : "该账号受保护。"); return; }
        // Any status other than "正常" is treated as disabled, so the click enables it; a "正常"
        // account is disabled.
        var enable = user.Status != "正常"; var verb = enable ? "正常" : "禁用";
        if (MessageBox.Show(this, $"确定{verb}账号 \"{user.Username}\"？", "确认" + verb, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        try { await _api.SetManagedUserStatusAsync(user.Id, enable); await ReloadAsync(); } catch (Exception ex) { MainForm.Dark(verb + "账号失败", ex.Message); }
    }
    private async Task OpenSalaryDialogAsync(ManagedUser user)
    {
        try
        {
            // The current settings are fetched before the dialog opens, so a failed fetch shows
            // the error and no dialog appears.
            var settings = await _api.GetUserSalaryAsync(user.Id);
            using SalaryDialog dialog = new(user, settings);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // The grid is not reloaded after saving, because salary is not one of its columns.
            await _api.SaveUserSalaryAsync(dialog.Value);
        }
        catch (Exception ex) { MainForm.Dark("工资设置失败", ex.Message); }
    }
    private async Task OpenCommissionDialogAsync(ManagedUser user)
    {
        try
        {
            var settings = await _api.GetUserCommissionAsync(user.Id);
            using CommissionDialog dialog = new(user, settings);
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // As with salary, a successful save leaves the grid and counters as they are.
            await _api.SaveUserCommissionAsync(dialog.Value);
        }
        catch (Exception ex) { MainForm.Dark("提成设置失败", ex.Message); }
    }
    /// <summary>
    /// Sorting is turned off on each data column.
    /// </summary>
    private void Column(string property, string header, int width) =>
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = property, HeaderText = header, Width = width, SortMode = DataGridViewColumnSortMode.NotSortable });
    private DataGridViewColumn Column(string name, string text, Color color, int width)
    {
        // Only the "action" column gets a header; the other link columns show blank headers, and
        // each is 4 pixels wider than requested.
        DataGridViewLinkColumn column = new() { Name = name, HeaderText = name == "action" ? "操作" : "", AutoSizeMode = DataGridViewAutoSizeColumnMode.None, Width = width + 4 };
        _grid.Columns.Add(column);
        // Mono's link column reaches for its grid when these are set, so they follow the Add.
        column.Text = text; column.UseColumnTextForLinkValue = true; column.LinkColor = column.ActiveLinkColor = column.VisitedLinkColor = color; column.TrackVisitedState = false; column.LinkBehavior = LinkBehavior.HoverUnderline;
        return column;
    }
    private static Button UserButton(string text, int width, Color back, Color fore)
    {
        Button button = new() { Text = text, Width = width, Height = 32, BackColor = back, ForeColor = fore, FlatStyle = FlatStyle.Flat, Margin = new Padding(5, 0, 0, 0) };
        // White buttons get a light grey border so they stay visible on white; coloured buttons
        // use a border matching their fill.
        button.FlatAppearance.BorderColor = back == Color.White ? Color.FromArgb(220, 223, 230) : back;
        button.FlatAppearance.BorderSize = 1;
        return button;
    }
}
