/*
 * Case-writing screen: a sidebar lists case tasks from ClientApi, filtered by keyword and
 * category, and an editor shows the chosen task's fields, network results, uploaded materials and
 * two documents. Every server reply that carries a task passes through ApplyTask, which fills all
 * editor controls and makes that task the active one, while ReadInput turns the controls back into
 * input for SaveAsync. Actions that need server work (network search, generation, finalizing) save
 * first, so the server sees the current edits. Most button actions run through SafeAsync, which
 * shows failures in a message box. LoadDataAsync is the public entry that fills the category lists
 * and then the task list.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace IntegratedManagement.Client;

internal sealed class CaseWritingPage : UserControl
{
    /// <summary>
    /// Used for every read and write, and its Can check decides which action buttons
    /// RolePermissionUi enables.
    /// </summary>
    private readonly ClientApi _api;
    private readonly Panel _sidebar = new() { Dock = DockStyle.Left, Width = 300, BackColor = Color.White, Padding = new Padding(14) };
    private readonly ListBox _tasks = new() { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, Font = ReferenceUi.Font(10), IntegralHeight = false };
    private readonly TextBox _keyword = new() { PlaceholderText = "关键词" };
    private readonly ComboBox _filterCategory = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _category = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly TextBox _title = new(), _company = new(), _address = new(), _trademark = new(), _registration = new();
    private readonly TextBox _direction = new() { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
    private readonly TextBox _mainDocument = new() { Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = true, Dock = DockStyle.Fill };
    private readonly TextBox _reportDocument = new() { Multiline = true, ScrollBars = ScrollBars.Both, WordWrap = true, Dock = DockStyle.Fill };
    private readonly CheckedListBox _network = new() { Dock = DockStyle.Fill, CheckOnClick = true, BorderStyle = BorderStyle.None };
    /// <summary>
    /// Read-only listing of the active task's official document and evidence files, rebuilt on each
    /// ApplyTask.
    /// </summary>
    private readonly FlowLayoutPanel _materials = new() { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
    private readonly Label _status = ReferenceUi.Text(string.Empty, 9, false, ReferenceUi.Muted);
    /// <summary>
    /// Cached copy of all categories, including disabled ones; refreshed by LoadDataAsync and by
    /// the category dialog, and read by both management dialogs.
    /// </summary>
    private List<CaseCategory> _categories = [];
    /// <summary>
    /// The task the editor currently shows; null until a task is created or loaded, and actions
    /// that need a task id stop with a message while it is null.
    /// </summary>
    private CaseTask? _active;
    /// <summary>
    /// Page number sent with each list query; the search button resets it to 1.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// Set while LoadDataAsync refills the category lists, so a second call that arrives during the
    /// await returns at once.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// True while code fills controls itself, so the task list's selection handler does not start a
    /// load for items being added.
    /// </summary>
    private bool _populating;
    /// <summary>
    /// Bumped by every ApplyTask and every LoadTaskAsync; LoadTaskAsync compares it to decide
    /// whether its reply is still the newest.
    /// </summary>
    private int _applied;
    /// <summary>
    /// The fill editor is added before the left-docked sidebar so WinForms lays out the sidebar
    /// first and the editor takes the remaining width. On resize the sidebar is a third of the page
    /// width clamped to 220..300: a 750 px page gives 250, 600 gives 220 and 1200 gives 300.
    /// </summary>
    public CaseWritingPage(ClientApi api) { _api = api; Tag = "核定案例"; BackColor = ReferenceUi.Background; Padding = new Padding(18); InitializeSidebar(); _sidebar.Width = 300; var content = BuildEditor(); Controls.Add(content); Controls.Add(_sidebar); Resize += (_, _) => _sidebar.Width = Math.Min(300, Math.Max(220, Width / 3)); }
    /// <summary>
    /// ToString is overridden so the combo boxes display only the name; a null Id marks the
    /// placeholder entry.
    /// </summary>
    private sealed record Option(long? Id, string Name) { public override string ToString() => Name; }
    private sealed record TaskOption(CaseTask Task) { public override string ToString() => $"{Task.Title}（{Task.CategoryName} · {Task.CompanyName} · {Task.UpdatedAt}"; }
    /// <summary>
    /// Text form of a network result in the checked list; the Result is kept so checked items can
    /// be serialized back whole.
    /// </summary>
    private sealed record NetworkOption(CaseNetworkResult Result) { public override string ToString() => $"{Result.Title} · {Result.PlatformLabel}（{Result.Url}"; }
    private void InitializeSidebar()
    {
        // Each task row is painted by hand at a fixed 72 px: a bold title band from y+8, a
        // category and time line from y+35, and a company line from y+55 that ends at y+71.
        _tasks.DrawMode = DrawMode.OwnerDrawVariable;
        _tasks.MeasureItem += (_, e) => e.ItemHeight = 72;
        _tasks.DrawItem += (_, e) =>
        {
            // Redraws can arrive with index -1 or after the items were cleared, so out-of-range
            // indexes are ignored.
            if (e.Index < 0 || e.Index >= _tasks.Items.Count)
            {
                return;
            }
            e.DrawBackground();
            var option = (TaskOption)_tasks.Items[e.Index];
            using var brush = new SolidBrush((e.State & DrawItemState.Selected) != 0 ? Color.FromArgb(233, 242, 255) : Color.White);
            e.Graphics.FillRectangle(brush, e.Bounds);
            TextRenderer.DrawText(e.Graphics, option.Task.Title, ReferenceUi.Font(10, true), new Rectangle(e.Bounds.X + 10, e.Bounds.Y + 8, e.Bounds.Width - 20, 25), ReferenceUi.Ink, TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(e.Graphics, option.Task.CategoryName + "｜" + option.Task.UpdatedAt, ReferenceUi.Font(8), new Rectangle(e.Bounds.X + 10, e.Bounds.Y + 35, e.Bounds.Width - 20, 20), ReferenceUi.Muted, TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(e.Graphics, option.Task.CompanyName, ReferenceUi.Font(8), new Rectangle(e.Bounds.X + 10, e.Bounds.Y + 55, e.Bounds.Width - 20, 16), ReferenceUi.Muted, TextFormatFlags.EndEllipsis);
            e.DrawFocusRectangle();
        };
        // Skips selection events raised while the list is being refilled; otherwise a user or code
        // selection fetches the full task.
        _tasks.SelectedIndexChanged += async (_, _) => { if (!_populating && _tasks.SelectedItem is TaskOption item) { await LoadTaskAsync(item.Task.Id); } };
        var header = new Panel { Dock = DockStyle.Top, Height = 60 };
        var title = ReferenceUi.Text("案例撰写", 13, true); title.Location = new Point(5, 8);
        // Right-anchored and moved on header resize so it sits 8 px from the right edge (header
        // width minus 86 px button minus 8).
        var add = RolePermissionUi.Apply(ReferenceUi.Button("新建", true, 86), _api.Can(ClientPermissions.Operate));
        add.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        header.Resize += (_, _) => add.Location = new Point(header.Width - 94, 6);
        // Creates a task by saving an empty input with no id and an empty JSON array of network
        // results, shows the reply, then reloads the list with the new task selected.
        add.Click += async (_, _) => await SafeAsync(async () => { var task = await _api.SaveCaseTaskAsync(null, new CaseTaskInput(null, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, "[]")); ApplyTask(task); await LoadTasksAsync(_active?.Id); });
        header.Controls.AddRange([title, add]);
        var filters = new Panel { Dock = DockStyle.Top, Height = 148 };
        _keyword.Location = new Point(4, 7); _keyword.Width = 260;
        _filterCategory.Location = new Point(4, 47); _filterCategory.Width = 260;
        var find = ReferenceUi.Button("查询", true, 76); find.Location = new Point(4, 90);
        find.Click += async (_, _) => { _page = 1; await LoadTasksAsync(); };
        var reset = ReferenceUi.Button("重置", false, 76); reset.Location = new Point(90, 90);
        reset.Click += async (_, _) => await LoadDataAsync();
        filters.Controls.AddRange([_keyword, _filterCategory, find, reset]);
        // Both filter inputs follow the panel width less 10 px, but never shrink below 150 px.
        filters.Resize += (_, _) => _keyword.Width = _filterCategory.Width = Math.Max(150, filters.Width - 10);
        var actionPanel = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, WrapContents = false };
        var delete = RolePermissionUi.Apply(ReferenceUi.Button("删除任务", false, 112), _api.Can(ClientPermissions.Operate));
        // This button opens the category management dialog.
        delete.Click += async (_, _) => await ManageCategoriesAsync();
        var categories = RolePermissionUi.Apply(ReferenceUi.Button("类型管理", false, 112), _api.Can(ClientPermissions.Operate));
        // This button opens the example management dialog.
        categories.Click += async (_, _) => await ManageExamplesAsync();
        actionPanel.Controls.AddRange([delete, categories]);
        // The fill list is added first and the header last, so the header is docked topmost, then
        // filters, then the action row, and the list fills the rest.
        _sidebar.Controls.Add(_tasks); _sidebar.Controls.Add(actionPanel); _sidebar.Controls.Add(filters); _sidebar.Controls.Add(header);
    }
    private Control BuildEditor()
    {
        var container = new Panel { Dock = DockStyle.Fill, BackColor = ReferenceUi.Background, Padding = new Padding(14, 0, 0, 0) };
        var basic = new Panel { Dock = DockStyle.Top, Height = 240, BackColor = Color.White, Padding = new Padding(15) };
        var heading = ReferenceUi.Text("核定方案", 14, true); heading.Dock = DockStyle.Top; heading.Height = 34;
        var actions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 50, WrapContents = false, AutoScroll = true };
        // Local helper that builds a colored action button, appends it to the action row and runs
        // its handler through SafeAsync, which disables the button until the action finishes.
        Button Action(string label, Color color, Func<Task> action, int width)
        {
            var button = ReferenceUi.Button(label, false, width); button.BackColor = color; button.ForeColor = Color.White; button.FlatAppearance.BorderSize = 0;
            button.Click += async (_, _) => await SafeAsync(action, button); actions.Controls.Add(button); return button;
        }
        RolePermissionUi.Apply(Action("新建案例", Color.FromArgb(108, 119, 135), SaveAsync, 112), _api.Can(ClientPermissions.Operate));
        // This button runs UploadOfficialAsync, uploading files into the profile material group.
        RolePermissionUi.Apply(Action("保存", Color.FromArgb(229, 146, 38), UploadOfficialAsync, 130), _api.Can(ClientPermissions.Operate));
        RolePermissionUi.Apply(Action("生成内容", Color.FromArgb(27, 157, 107), GenerateAsync, 93), _api.Can(ClientPermissions.Operate));
        RolePermissionUi.Apply(Action("联网查询", ReferenceUi.Blue, SearchBackgroundAsync, 168), _api.Can(ClientPermissions.Operate));
        RolePermissionUi.Apply(Action("完成案件", Color.FromArgb(210, 75, 72), FinalizeAsync, 105), _api.Can(ClientPermissions.Operate));
        var form = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 4, BackColor = Color.White };
        for (var i = 0; i < 3; i++)
        {
            form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333F));
        }
        // Label rows are 25 px and input rows 37 px; each field takes a label row directly above
        // its input row.
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 25)); form.RowStyles.Add(new RowStyle(SizeType.Absolute, 37)); form.RowStyles.Add(new RowStyle(SizeType.Absolute, 25)); form.RowStyles.Add(new RowStyle(SizeType.Absolute, 37));
        var fields = new[] { ("企业名称", (Control)_title), ("领域", _category), ("商标注册号", _registration), ("企业名称（主表）", _company), ("第九类服务", _trademark), ("企业地址", _address) };
        // Six fields fill a 3-column grid: x is i % 3 and the label row is i / 3 * 2, so field 4
        // lands in column 1 with its label in row 2 and its control in row 3.
        for (var i = 0; i < fields.Length; i++) { var x = i % 3; var y = i / 3 * 2; form.Controls.Add(new Label { Text = fields[i].Item1, Dock = DockStyle.Fill, ForeColor = ReferenceUi.Muted, Font = ReferenceUi.Font(9), TextAlign = ContentAlignment.BottomLeft, Padding = new Padding(5, 0, 0, 0) }, x, y); fields[i].Item2.Dock = DockStyle.Fill; fields[i].Item2.Margin = new Padding(5, 2, 8, 4); form.Controls.Add(fields[i].Item2, x, y + 1); }
        basic.Controls.Add(form); basic.Controls.Add(actions); basic.Controls.Add(heading);
        var tabs = new TabControl { Dock = DockStyle.Fill, Font = ReferenceUi.Font(9) };
        var materialTab = new TabPage("基本信息") { BackColor = Color.White, Padding = new Padding(14) }; AddMaterialTools(materialTab);
        var networkTab = new TabPage("网络释义") { BackColor = Color.White, Padding = new Padding(14) };
        // Double-clicking a network result tries to open its link in the browser.
        var networkActions = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 46 }; var networkSearch = ReferenceUi.Button("重新联网查询", false, 118); networkSearch.Click += async (_, _) => await SafeAsync(SearchBackgroundAsync, networkSearch); networkActions.Controls.Add(networkSearch); _network.DoubleClick += (_, _) => OpenSelectedLink(); networkTab.Controls.Add(_network); networkTab.Controls.Add(networkActions);
        var directionTab = new TabPage("核定方案") { BackColor = Color.White, Padding = new Padding(14) }; directionTab.Controls.Add(_direction);
        // Both document tabs share AddDocumentTools; the kind string decides which text box is
        // exported.
        var mainTab = new TabPage("案例主稿") { BackColor = Color.White, Padding = new Padding(14) }; AddDocumentTools(mainTab, _mainDocument, "案例主稿"); var reportTab = new TabPage("核定报告") { BackColor = Color.White, Padding = new Padding(14) }; AddDocumentTools(reportTab, _reportDocument, "核定报告");
        // The status label is docked to the bottom before the basic panel claims the top, so the
        // tabs fill the space between them.
        tabs.TabPages.AddRange([materialTab, networkTab, directionTab, mainTab, reportTab]); _status.Dock = DockStyle.Bottom; _status.Height = 30; container.Controls.Add(tabs); container.Controls.Add(_status); container.Controls.Add(basic); return container;
    }
    private void AddMaterialTools(TabPage page)
    {
        var tools = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 50 }; tools.AutoScroll = true; tools.WrapContents = false;
        // One upload button per material group; each click passes its group key to
        // UploadMaterialsAsync.
        foreach (var (key, label) in new[] { (CaseMaterialGroups.Profile, "企业基础"), (CaseMaterialGroups.PeerCases, "同行案例"), (CaseMaterialGroups.OtherCases, "他行案例"), (CaseMaterialGroups.Trademark, "商标注册"), (CaseMaterialGroups.CurrentStatus, "申请状态") })
        {
            var button = ReferenceUi.Button("上传" + label, false, key == CaseMaterialGroups.Profile ? 112 : 104);
            button.Click += async (_, _) => await UploadMaterialsAsync(key);
            tools.Controls.Add(button);
        }
        page.Controls.Add(_materials); page.Controls.Add(tools);
    }
    private void AddDocumentTools(TabPage page, TextBox box, string kind)
    {
        // Right-to-left flow puts the export button, added first, at the far right.
        var tools = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 45, FlowDirection = FlowDirection.RightToLeft };
        var export = ReferenceUi.Button("导出", true, 105); export.Click += async (_, _) => await SafeAsync(() => ExportDocumentAsync(kind), export);
        // Saves the whole task, not just this document, since SaveAsync reads every editor
        // control.
        var save = RolePermissionUi.Apply(ReferenceUi.Button("保存", false, 95), _api.Can(ClientPermissions.Operate)); save.Click += async (_, _) => await SafeAsync(SaveAsync, save);
        tools.Controls.AddRange([export, save]); page.Controls.Add(box); page.Controls.Add(tools);
    }
    public async Task LoadDataAsync()
    {
        if (_loading || IsDisposed)
        {
            return;
        }
        _loading = true;
        try
        {
            _categories = await _api.GetCaseCategoriesAsync();
            // The category selected before the refresh is remembered by id so it can be restored
            // after the lists are rebuilt; each list starts with a placeholder Option whose Id is
            // null.
            var currentCategory = (_category.SelectedItem as Option)?.Id; _category.Items.Clear(); _category.Items.Add(new Option(null, "领域")); _filterCategory.Items.Clear(); _filterCategory.Items.Add(new Option(null, "全部类型"));
            foreach (var category in _categories.Where(item => item.Status == CaseCategoryStatus.Enabled))
            {
                _category.Items.Add(new Option(category.Id, category.Name));
                _filterCategory.Items.Add(new Option(category.Id, category.Name));
            }
            // Restores the earlier category if it is still enabled; otherwise the placeholder at
            // index 0 is chosen. With nothing selected before, currentCategory is null and the
            // placeholder's null Id matches it.
            _category.SelectedItem = _category.Items.Cast<Option>().FirstOrDefault(item => item.Id == currentCategory) ?? _category.Items[0];
            _filterCategory.SelectedIndex = 0;
        }
        catch (Exception ex) { _status.Text = ex.Message; }
        finally { _loading = false; }
        await LoadTasksAsync();
    }
    private async Task LoadTasksAsync(long? selectedId = null)
    {
        try
        {
            // Queries with the current keyword, the filter category (null for the placeholder
            // entry) and _page.
            var page = await _api.GetCaseTasksAsync(_keyword.Text, (_filterCategory.SelectedItem as Option)?.Id, _page);
            // Clearing and refilling the list with _populating set keeps SelectedIndexChanged from
            // starting a load for each change.
            _populating = true; _tasks.Items.Clear();
            foreach (var task in page.List) { _tasks.Items.Add(new TaskOption(task)); }
            _populating = false;
            // Without an explicit id, the active task is reselected; a null target fails the > 0
            // test, so nothing is selected.
            var target = selectedId ?? _active?.Id;
            if (target > 0)
            {
                var index = page.List.FindIndex(item => item.Id == target);
                if (index >= 0)
                {
                    // Runs with _populating already false, so this selection raises
                    // SelectedIndexChanged and fetches the task again.
                    _tasks.SelectedIndex = index;
                }
            }
            _status.Text = $"共{page.Total}条任务";
        }
        catch (Exception ex) { _populating = false; _status.Text = ex.Message; }
    }
    private async Task LoadTaskAsync(long id)
    {
        // A load's answer is dropped when the page has shown another copy since it began (an
        // action's reply or a later load), so an older copy never goes back over a newer one.
        var load = ++_applied;
        try { var task = await _api.GetCaseTaskAsync(id); if (load == _applied) { ApplyTask(task); } }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "加载失败", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
    private void ApplyTask(CaseTask task)
    {
        // Counts as a newer copy, so any LoadTaskAsync still waiting on an older request discards
        // its reply. _populating stays set until the end of the method.
        _applied++; _active = task; _populating = true; _title.Text = task.Title; _company.Text = task.CompanyName; _address.Text = task.CompanyAddress; _trademark.Text = task.TrademarkName; _registration.Text = task.TrademarkRegistrationNo;
        // Selects the task's category by id, or the placeholder when it is missing or disabled.
        _category.SelectedItem = _category.Items.Cast<Option>().FirstOrDefault(item => item.Id == task.CategoryId) ?? _category.Items[0];
        _direction.Text = task.DirectionAnalysis; _mainDocument.Text = task.GeneratedContent; _reportDocument.Text = task.ReportContent; _network.Items.Clear();
        try
        {
            // Both JSON strings are lists of network results; a result is checked when its Id also
            // appears in the selected list. Malformed JSON leaves the list empty or partly filled,
            // since it was cleared above and the exception is swallowed.
            var results = JsonSerializer.Deserialize<List<CaseNetworkResult>>(task.NetworkResults, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
            var selected = JsonSerializer.Deserialize<List<CaseNetworkResult>>(task.SelectedNetworkResults, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
            foreach (var item in results) { _network.Items.Add(new NetworkOption(item), selected.Any(chosen => chosen.Id == item.Id)); }
        }
        catch (JsonException) { }
        _materials.Controls.Clear(); if (!string.IsNullOrWhiteSpace(task.OfficialDocumentName)) { _materials.Controls.Add(ReferenceUi.Text("官方文书：" + task.OfficialDocumentName, 9)); }
        try
        {
            // The evidence JSON is expected to be an object whose properties are group names
            // holding arrays of file objects; any other shape is skipped, and each file becomes a
            // "group：fileName" line, with a fixed fallback label when fileName is missing.
            using var groups = JsonDocument.Parse(task.EvidenceGroups);
            if (groups.RootElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var group in groups.RootElement.EnumerateObject())
                {
                    if (group.Value.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var file in group.Value.EnumerateArray())
                        {
                            _materials.Controls.Add(ReferenceUi.Text(group.Name + "：" + (file.TryGetProperty("fileName", out var name) ? name.ToString() : "文件"), 9));
                        }
                    }
                }
            }
        }
        catch (JsonException) { }
        // Replaces any previous status message with the task's title, status and update time.
        _status.Text = $"{task.Title}｜{task.Status}｜{task.UpdatedAt}";
        _populating = false;
    }
    private CaseTaskInput ReadInput()
    {
        // Only the checked results are saved, as a JSON array in the same shape ApplyTask reads
        // back, which is how the selection persists.
        var networkResults = _network.CheckedItems.Cast<NetworkOption>().Select(item => item.Result).ToArray();
        return new CaseTaskInput((_category.SelectedItem as Option)?.Id, _title.Text, _company.Text, _address.Text, _trademark.Text, _registration.Text, _direction.Text, _mainDocument.Text, _reportDocument.Text, JsonSerializer.Serialize(networkResults));
    }
    private async Task SaveAsync()
    {
        // A null id makes the server create a task; otherwise the active task is updated. The
        // reply is shown and the list reloaded with the saved task selected.
        var task = await _api.SaveCaseTaskAsync(_active?.Id, ReadInput());
        ApplyTask(task);
        await LoadTasksAsync(task.Id);
    }
    private async Task FinalizeAsync()
    {
        if (_active == null)
        {
            MessageBox.Show(this, "请先保存或新建案例任务。");
            return;
        }
        // Saves first so the server finalizes the current edits; the save stands even if the
        // dialog below is cancelled.
        await SaveAsync();
        using var dialog = new Form { Text = "完成案件", Size = new Size(520, 285), StartPosition = FormStartPosition.CenterParent, BackColor = Color.White };
        var note = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Location = new Point(22, 50), Size = new Size(460, 140), PlaceholderText = "备注说明（拷贝案例库无法确定的信息）" };
        var ok = RolePermissionUi.Apply(ReferenceUi.Button("完成案件", true, 110), _api.Can(ClientPermissions.Operate)); ok.Location = new Point(370, 202);
        // Closing with OK is the only way to reach the finalize call; closing the window any other
        // way returns without it.
        ok.Click += (_, _) => { dialog.DialogResult = DialogResult.OK; dialog.Close(); };
        dialog.Controls.AddRange([new Label { Text = "最终完成栏目输入", Location = new Point(22, 22), AutoSize = true }, note, ok]);
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // _active is not null here, since SaveAsync replaced it with the saved task.
        ApplyTask(await _api.FinalizeCaseAsync(_active.Id, note.Text));
    }
    private async Task ManageCategoriesAsync()
    {
        using var dialog = new Form { Text = "案例类型管理", Size = new Size(760, 500), StartPosition = FormStartPosition.CenterParent, BackColor = Color.White };
        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
        // editing holds the id of the category loaded into the inputs; null means the next save
        // creates a new category.
        var inputs = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 56, Padding = new Padding(12, 9, 0, 0) }; var name = new TextBox { Width = 150, PlaceholderText = "类型名称" }; var description = new TextBox { Width = 220, PlaceholderText = "说明" }; var sort = new NumericUpDown { Width = 65, Minimum = -999, Maximum = 999 }; var save = RolePermissionUi.Apply(ReferenceUi.Button("保存类型", true, 90), _api.Can(ClientPermissions.Operate)); var delete = RolePermissionUi.Apply(ReferenceUi.Button("删除", false, 72), _api.Can(ClientPermissions.Operate)); long? editing = null; async Task reload()
        {
            // Selecting a row copies that category from the page's cached _categories into the
            // inputs, matched by the first grid column, which is Id in the projection. Sort is
            // clamped to the NumericUpDown range because setting Value outside Minimum..Maximum
            // throws. A successful save clears the inputs, resets editing and refreshes both the
            // cache and the grid.
            var list = await _api.GetCaseCategoriesAsync(); grid.DataSource = list.Select(item => new { item.Id, item.Name, item.Description, item.Sort, item.ExampleCount }).ToList();
        } grid.SelectionChanged += (_, _) => { if (grid.CurrentRow?.DataBoundItem != null && long.TryParse(Convert.ToString(grid.CurrentRow.Cells[0].Value), out var id)) { var category = _categories.FirstOrDefault(x => x.Id == id); if (category != null) { editing = id; name.Text = category.Name; description.Text = category.Description; sort.Value = Math.Clamp(category.Sort, -999, 999); save.Text = "修改类型"; } } }; save.Click += async (_, _) => await SafeAsync(async () => { await _api.SaveCaseCategoryAsync(editing, new CaseCategoryInput(name.Text, description.Text, (int)sort.Value, CaseCategoryStatus.Enabled)); editing = null; name.Clear(); description.Clear(); save.Text = "保存类型"; _categories = await _api.GetCaseCategoriesAsync(); await reload(); });
        // Deletes only the category loaded into the inputs, and only after confirmation; the id is
        // copied before the await.
        delete.Click += async (_, _) => { if (editing.HasValue) { var id = editing.Value; if (MessageBox.Show(dialog, "删除类型后，该类型下的案例示例也将被删除。是否继续？", "删除类型", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) { return; } await SafeAsync(async () => { await _api.DeleteCaseCategoryAsync(id); _categories = await _api.GetCaseCategoriesAsync(); await reload(); }); } };
        inputs.Controls.AddRange([name, description, sort, save, delete]); dialog.Controls.Add(grid); dialog.Controls.Add(inputs); await reload(); dialog.ShowDialog(this);
        // Runs after the modal dialog closes, so the page's category lists and task list reflect
        // any changes made in it.
        await LoadDataAsync();
    }
    private async Task ManageExamplesAsync()
    {
        using var dialog = new Form { Text = "方案示例管理", Size = new Size(980, 540), StartPosition = FormStartPosition.CenterParent, BackColor = Color.White };
        var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
        // Only enabled categories from the cached list are offered, and the first is preselected
        // when any exist. Upload needs a selected category id, then a chosen file, before the
        // example is sent and the grid reloaded.
        var inputs = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 55, Padding = new Padding(12, 8, 0, 0) }; var category = new ComboBox { Width = 145, DropDownStyle = ComboBoxStyle.DropDownList }; foreach (var item in _categories.Where(x => x.Status == CaseCategoryStatus.Enabled)) { category.Items.Add(new Option(item.Id, item.Name)); } if (category.Items.Count > 0) { category.SelectedIndex = 0; } var title = new TextBox { Width = 190, PlaceholderText = "示例名称" }; var description = new TextBox { Width = 200, PlaceholderText = "说明" }; var upload = RolePermissionUi.Apply(ReferenceUi.Button("上传文件", true, 90), _api.Can(ClientPermissions.Operate)); var delete = RolePermissionUi.Apply(ReferenceUi.Button("删除", false, 70), _api.Can(ClientPermissions.Operate)); upload.Click += async (_, _) => { if ((category.SelectedItem as Option)?.Id is not long categoryId) { MessageBox.Show(dialog, "请先选择案例类型。"); return; } using var file = new OpenFileDialog { Filter = "案例示例|*.ps1;*.json;*.txt;*.py;*.cs|全部文件|*.*" }; if (file.ShowDialog(dialog) != DialogResult.OK) { return; } await SafeAsync(async () => { await _api.UploadCaseExampleAsync(categoryId, title.Text, description.Text, file.FileName); await ReloadAsync(); }); };
        // Deletes the example in the current row, using the Id from the first column, once the
        // user confirms.
        delete.Click += async (_, _) => { if (grid.CurrentRow != null && long.TryParse(Convert.ToString(grid.CurrentRow.Cells[0].Value), out var id) && MessageBox.Show(dialog, "确定删除这个方案示例吗？更新版本必须上传同名示例。", "删除案例示例", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) { await SafeAsync(async () => { await _api.DeleteCaseExampleAsync(id); await ReloadAsync(); }); } };
        // ReloadAsync is a local function, so it can be called by the click handlers above even
        // though it is declared here.
        inputs.Controls.AddRange([category, title, description, upload, delete]); dialog.Controls.Add(grid); dialog.Controls.Add(inputs); async Task ReloadAsync() { var list = await _api.GetCaseExamplesAsync(); grid.DataSource = list.Select(item => new { item.Id, item.CategoryName, item.Title, item.Description, item.SourceFileName }).ToList(); }
        await ReloadAsync(); dialog.ShowDialog(this);
    }
    private async Task UploadMaterialsAsync(string group)
    {
        if (_active == null)
        {
            MessageBox.Show(this, "请先保存或新建案例任务。");
            return;
        }
        using var dialog = new OpenFileDialog { Multiselect = true, Filter = "案例资料|*.json;*.pdf|全部文件|*.*" };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        await SafeAsync(async () =>
        {
            // Files are uploaded one at a time and each reply is shown, so the materials list
            // grows file by file. A failure stops the remaining files, keeps the earlier uploads
            // and shows the error through SafeAsync.
            foreach (var path in dialog.FileNames)
            {
                var task = await _api.UploadCaseMaterialAsync(_active!.Id, group, path);
                ApplyTask(task);
            }
        });
    }
    private async Task UploadOfficialAsync()
    {
        if (_active == null)
        {
            MessageBox.Show(this, "请先保存或新建案例任务。");
            return;
        }
        using var dialog = new OpenFileDialog { Multiselect = true, Filter = "案例资料|*.json;*.pdf|全部文件|*.*" };
        if (dialog.ShowDialog(this) != DialogResult.OK) {
            return;
        }
        // Every chosen file goes into the profile group. Errors are not caught here, so they reach
        // the caller, which for the action button is SafeAsync.
        foreach (var path in dialog.FileNames) { var task = await _api.UploadCaseMaterialAsync(_active.Id, CaseMaterialGroups.Profile, path); ApplyTask(task); }
        // Overwrites the task status that ApplyTask just wrote.
        _status.Text = $"已上传{dialog.FileNames.Length}个案例资料文件";
    }
    private async Task SearchBackgroundAsync()
    {
        if (_active == null)
        {
            MessageBox.Show(this, "请先保存或新建案例任务。");
            return;
        }
        // Saves first so the search runs on the current field values, then shows the task the
        // server returns with its new results.
        await SaveAsync();
        ApplyTask(await _api.SearchCaseNetworkAsync(_active.Id));
    }
    private async Task GenerateAsync()
    {
        if (_active == null)
        {
            MessageBox.Show(this, "请先保存或新建案例任务。");
            return;
        }
        // Saves first so generation uses the current inputs; the returned task brings the
        // generated text into the editor.
        await SaveAsync();
        ApplyTask(await _api.GenerateCaseAsync(_active.Id));
    }
    private void OpenSelectedLink()
    {
        // Only an absolute https URL is opened, through the shell's default handler; any other
        // text or scheme does nothing.
        if (_network.SelectedItem is NetworkOption option && Uri.TryCreate(option.Result.Url, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps)
        {
            Process.Start(new ProcessStartInfo(uri.ToString()) { UseShellExecute = true });
        }
    }
    /// <summary>
    /// Runs an action with its button disabled, shows any exception in a message box instead of
    /// rethrowing it, and re-enables the button afterwards unless it was disposed meanwhile.
    /// </summary>
    private async Task SafeAsync(Func<Task> action, Button? button = null)
    {
        try { if (button != null) { button.Enabled = false; } await action(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "操作失败", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        finally { if (button != null && !button.IsDisposed) { button.Enabled = true; } }
    }
    private async Task ExportDocumentAsync(string kind)
    {
        // Nothing is exported without an active task, since its title names the file.
        if (_active == null)
        {
            return;
        }
        // Any kind other than the main-draft string exports the report box.
        var document = kind == "案例主稿" ? _mainDocument.Text : _reportDocument.Text;
        if (string.IsNullOrWhiteSpace(document))
        {
            MessageBox.Show(this, "当前文档不能为空。");
            return;
        }
        using var dialog = new SaveFileDialog { Filter = "Markdown 文件|*.md", FileName = _active.Title + "-" + (kind == "案例主稿" ? "案例主稿" : "核定报告") + ".md" };
        if (dialog.ShowDialog(this) == DialogResult.OK)
        {
            // Writes the document as UTF-8, with a leading U+FEFF character added to the text.
            await File.WriteAllTextAsync(dialog.FileName, "\uFEFF" + document, Encoding.UTF8);
        }
    }
}
