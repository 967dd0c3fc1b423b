/*
 * Shows a paged, filterable list of expense records and lets the user add an expense or view one
 * record's details. The filter controls, the pager and the create dialog all lead to
 * LoadDataAsync, which reads the shared _page, _limit and filter values, queries ClientApi and
 * rebinds the grid. Search, clear, Enter in the filter box and a successful create reset _page to
 * 1 first, and the pager sets both _page and _limit. The grid's painted action column opens
 * ShowDetailAsync, which fetches the record again by Id, while CreateExpenseAsync loads the order
 * list before it builds its modal form.
 */
namespace IntegratedManagement.Client;

internal sealed class ExpenseManagementPage : UserControl
{
    private readonly ClientApi _api;
    private readonly ReferencePager _pager = new(); private readonly TextBox _typeFilter = new() { Width = 190, PlaceholderText = "请输入费用项目" };
    private readonly DateTimePicker _start = new() { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false, Width = 132 };
    private readonly DateTimePicker _end = new() { Format = DateTimePickerFormat.Short, ShowCheckBox = true, Checked = false, Width = 132 };
    private readonly DataGridView _grid = new(); private readonly Label _totalLabel = new() { AutoSize = true, ForeColor = Color.FromArgb(100, 116, 139) }; private readonly Label _pageLabel = new() { AutoSize = true, ForeColor = Color.FromArgb(100, 116, 139) };
    private readonly Button _previous = new() { Text = "上一页", Width = 76, Height = 30 }; private readonly Button _next = new() { Text = "下一页", Width = 76, Height = 30 };
    /// <summary>
    /// _page is 1-based, _limit is the page size sent to the server, and _total is the record count
    /// returned by the last successful load.
    /// </summary>
    private int _page = 1; private int _limit = 10; private long _total;

    public ExpenseManagementPage(ClientApi api)
    {
        _api = api; Tag = PageCatalog.ExpenseManagement; Padding = Padding.Empty; BackColor = ReferenceUi.Background;
        var header = new Panel { Dock = DockStyle.Top, Height = 104, BackColor = Color.White }; var title = ReferenceUi.Text("费用管理", 18, true);
        // Whether the user holds the expense:create permission is passed to
        // RolePermissionUi.ApplyButton together with the new button.
        title.Location = new(20, 16); var createButton = RolePermissionUi.ApplyButton(ReferenceUi.Button("新增费用", true, 88), _api.HasPermission("expense:create"));
        createButton.Location = new(20, 55); createButton.Click += async (_, _) => await CreateExpenseAsync(); header.Controls.AddRange([title, createButton]);
        var filter = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 90, WrapContents = true, AutoScroll = false, BackColor = Color.White, Padding = new(20, 20, 16, 12) };
        var typeLabel = ReferenceUi.Text("费用项目", 10, false); typeLabel.Margin = new(0, 7, 10, 0);
        _typeFilter.AutoSize = false; _typeFilter.Height = 34; _typeFilter.Font = ReferenceUi.Font(9); _typeFilter.Margin = new(0, 0, 32, 8);
        var dateLabel = ReferenceUi.Text("开始日期", 10, false); dateLabel.Margin = new(0, 7, 10, 0);
        _start.Font = _end.Font = ReferenceUi.Font(9); _start.Checked = _end.Checked = false;
        Button search = ReferenceUi.Button("搜索", true, 72), clear = ReferenceUi.Button("清空", false, 72);
        // Each new search goes back to page 1, so a narrower result set cannot leave the view on a
        // page past its end.
        search.Click += async (_, _) => { _page = 1; await LoadDataAsync(); };
        // Clearing unchecks both date pickers, so LoadDataAsync sends null for both bounds instead
        // of their still-held values.
        clear.Click += async (_, _) => { _typeFilter.Clear(); _start.Checked = _end.Checked = false; _page = 1; await LoadDataAsync(); };
        filter.Controls.AddRange([typeLabel, _typeFilter, dateLabel, _start, ReferenceUi.Text("至", 10, false), _end, search, clear]);
        _typeFilter.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { _page = 1; await LoadDataAsync(); } };
        // The filter panel wraps its controls, so its height is recomputed whenever it resizes or
        // ReferenceUi reports a change, and once right away so the first layout is correct.
        void Layout() { filter.Height = ReferenceUi.WrappedFlowHeight(filter, 48); }
        filter.Resize += (_, _) => Layout(); ReferenceUi.ObserveWrappedFlow(filter, Layout); Layout();
        var spacer = new Panel { Dock = DockStyle.Top, Height = 18 };
        var panel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new(20, 14, 20, 8) };
        var list = ReferenceUi.Text("费用管理列表", 14, true); list.AutoSize = false; list.Dock = DockStyle.Top; list.Height = 64;
        ReferenceUi.Date(_start, "费用开始日期");
        ReferenceUi.Date(_end, "费用结束日期");
        ConfigureGrid();
        ReferenceUi.Grid(_grid, 48);
        // The creation-time column built by ConfigureGrid has no Name, so the name lookup misses
        // and the else branch removes it by DataPropertyName; either way the column is not shown.
        if (_grid.Columns.Contains("PersonTime")) _grid.Columns.Remove("PersonTime");
        else { var oldAction = _grid.Columns.Cast<DataGridViewColumn>().FirstOrDefault(static c => c.DataPropertyName == "PersonTime"); if (oldAction is not null) _grid.Columns.Remove(oldAction); }
        _grid.CellPainting += (_, e) =>
        {
            // Only data cells of the action column are custom-painted; header cells (RowIndex -1)
            // and all other columns keep default drawing.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || _grid.Columns[e.ColumnIndex].Name != "action") return;
            e.PaintBackground(e.CellBounds, true);
            // The 54×28 box is centred in the cell: for a 100×42 cell it starts 23 px from the
            // left and 7 px from the top.
            var button = new Rectangle(e.CellBounds.X + (e.CellBounds.Width - 54) / 2, e.CellBounds.Y + (e.CellBounds.Height - 28) / 2, 54, 28);
            using var brush = new SolidBrush(Color.FromArgb(64, 158, 255));
            e.Graphics.FillRectangle(brush, button);
            TextRenderer.DrawText(e.Graphics, "详情", ReferenceUi.Font(9), button, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // Marking the event handled stops the grid from drawing its standard button over the
            // custom one.
            e.Handled = true;
        };
        ReferenceUi.Empty(_grid, "暂无费用数据");
        panel.Controls.Add(_grid); panel.Controls.Add(_pager); panel.Controls.Add(list);
        // The pager reports both page and size, so a size change also replaces _limit before
        // reloading.
        _pager.Changed += async (p, l) => { _page = p; _limit = l; await LoadDataAsync(); };
        // The Fill panel is added first and the header last, so WinForms docking stacks header,
        // filter and spacer from the top and gives the panel the remaining space.
        Controls.Add(panel); Controls.Add(spacer); Controls.Add(filter); Controls.Add(header);
    }

    /// <summary>
    /// Failures are shown through MainForm.ShowError rather than thrown, so callers can await this
    /// without their own handling.
    /// </summary>
    public async Task LoadDataAsync()
    {
        try
        {
            // A date bound is sent as yyyy-MM-dd only when its picker is checked, otherwise null;
            // the item filter is trimmed first.
            var result = await _api.GetManagedExpensesAsync(_page, _limit, _typeFilter.Text.Trim(), _start.Checked ? _start.Value.ToString("yyyy-MM-dd") : null, _end.Checked ? _end.Value.ToString("yyyy-MM-dd") : null);
            _grid.DataSource = result.List; _total = result.Total; _pager.Update(_total, _page, _limit); _grid.ClearSelection();
            // Next stays enabled while earlier pages hold fewer rows than the total: page 2 of
            // size 10 with 25 records gives 20 < 25, while page 3 gives 30 and disables it.
            _totalLabel.Text = $"共找到 {_total:N0} 条记录"; _pageLabel.Text = $"第 {_page} / {_limit} 页"; _previous.Enabled = _page > 1; _next.Enabled = _page * _limit < _total;
        }
        catch (Exception exception) { MainForm.ShowError("加载费用列表失败", exception.Message); }
    }

    private void ConfigureGrid()
    {
        _grid.Dock = DockStyle.Fill; _grid.AutoGenerateColumns = false; _grid.AllowUserToAddRows = false; _grid.ReadOnly = true; _grid.RowHeadersVisible = false; _grid.MultiSelect = false; _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; _grid.BackgroundColor = Color.White; _grid.BorderStyle = BorderStyle.None; _grid.RowTemplate.Height = 42; _grid.ColumnHeadersHeight = 40; _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersDefaultCellStyle = new() { BackColor = Color.FromArgb(247, 249, 252), ForeColor = Color.FromArgb(75, 85, 99), Font = new("Microsoft YaHei UI", 9, FontStyle.Bold) };
        _grid.DefaultCellStyle = new() { Font = new("Microsoft YaHei UI", 9), ForeColor = Color.FromArgb(55, 65, 81), SelectionBackColor = Color.FromArgb(239, 246, 255), SelectionForeColor = Color.FromArgb(31, 41, 55), Padding = new(7, 0, 7, 0) };
        Add("Id", "序号", 70); Add("OrderId", "订单编号", 75); Add("CustomerName", "客户名称", 150); Add("Type", "费用项目", 130); Add("Amount", "费用金额", 115); Add("ExpenseDate", "费用日期", 120); Add("Description", "费用说明", 200); Add("PersonTime", "创建时间", 140);
        _grid.Columns.Add(new DataGridViewButtonColumn { Name = "action", HeaderText = "操作", Text = "详情", UseColumnTextForButtonValue = true, Width = 70, FillWeight = 55 });
        // Only decimal Amount values are rewritten, for example 1234.5 becomes ¥1,234.50; any
        // other value keeps its default text.
        _grid.CellFormatting += (_, e) => { if (e.RowIndex >= 0 && _grid.Columns[e.ColumnIndex].DataPropertyName == "Amount" && e.Value is decimal amount) e.Value = $"¥{amount:N2}"; };
        // The click is acted on only when the row is bound to a ManagedExpense, and only its Id is
        // passed on, so details come from a fresh server read.
        _grid.CellContentClick += async (_, e) => { if (e.RowIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == "action" && _grid.Rows[e.RowIndex].DataBoundItem is ManagedExpense item) await ShowDetailAsync(item.Id); };
    }

    /// <summary>
    /// With AutoSizeColumnsMode set to Fill, the width argument acts as a relative FillWeight, so
    /// columns share the grid width in proportion rather than in pixels.
    /// </summary>
    private void Add(string property, string text, float width) => _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = property, HeaderText = text, FillWeight = width, SortMode = DataGridViewColumnSortMode.NotSortable });

    private async Task CreateExpenseAsync()
    {
        try
        {
            // Orders are fetched before the dialog exists, so a failure here skips the dialog and
            // is reported as an order-list load error.
            var orders = (await _api.GetManagedExpenseOrdersAsync(null)).ToList();
            using var dialog = new Form { Text = "新增费用", Width = 620, Height = 430, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Color.White };
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(24, 20, 24, 12), ColumnCount = 2, RowCount = 5 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // The fifth row, for the multiline description, is 76 px tall; the other four are 48
            // px.
            for (int r = 0; r < 5; r++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, r == 4 ? 76 : 48));
            var order = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, DataSource = orders, DisplayMember = nameof(ManagedExpenseOrder.DisplayName) };
            var type = new TextBox { Dock = DockStyle.Fill, MaxLength = 100, PlaceholderText = "请输入费用项目" };
            // Amounts run from 0.01 to 999999999 with two decimals, so zero or negative amounts
            // cannot be entered.
            var amount = new NumericUpDown { Dock = DockStyle.Left, Width = 180, DecimalPlaces = 2, Maximum = 999999999, Minimum = 0.01M, ThousandsSeparator = true };
            var date = new DateTimePicker { Dock = DockStyle.Left, Width = 180, Format = DateTimePickerFormat.Short, Value = DateTime.Today };
            var description = new TextBox { Dock = DockStyle.Fill, Multiline = true, MaxLength = 4000, ScrollBars = ScrollBars.Vertical, PlaceholderText = "请输入费用摘要" };
            Add(layout, 0, "关联订单", order); Add(layout, 1, "费用项目", type); Add(layout, 2, "费用金额", amount); Add(layout, 3, "费用日期", date); Add(layout, 4, "费用说明", description);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 54, FlowDirection = FlowDirection.RightToLeft, Padding = new(8) };
            // Cancel closes the modal dialog through its DialogResult alone, which leaves
            // ShowDialog returning something other than OK and skips the reload.
            var save = Button("保存", true); var cancel = Button("取消", false); cancel.DialogResult = DialogResult.Cancel;
            save.Click += async (_, _) =>
            {
                // An order must be selected and the item text must be non-blank; otherwise a
                // notice appears and the dialog stays open.
                if (order.SelectedItem is not ManagedExpenseOrder selected || string.IsNullOrWhiteSpace(type.Text)) { MessageBox.Show(dialog, "请选择订单并填写费用项目。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // Save is disabled during the request so a second click cannot send a duplicate;
                // the dialog closes with OK only after the create call succeeds.
                try { save.Enabled = false; await _api.CreateManagedExpenseAsync(new(selected.Id, type.Text.Trim(), amount.Value, date.Value.ToString("yyyy-MM-dd"), description.Text.Trim())); dialog.DialogResult = DialogResult.OK; dialog.Close(); }
                catch (Exception exception) { MainForm.ShowError("新增费用失败", exception.Message); }
                finally { save.Enabled = true; }
            };
            buttons.Controls.AddRange([save, cancel]);
            dialog.Controls.Add(layout); dialog.Controls.Add(buttons);
            // After a successful create the list returns to page 1 before reloading.
            if (dialog.ShowDialog(this) == DialogResult.OK) { _page = 1; await LoadDataAsync(); }
        }
        catch (Exception exception) { MainForm.ShowError("加载订单列表失败", exception.Message); }
    }

    /// <summary>
    /// Loads the record by id and shows its fields read-only in a modal dialog, reporting load
    /// errors through MainForm.ShowError.
    /// </summary>
    private async Task ShowDetailAsync(long id)
    {
        try
        {
            var item = await _api.GetManagedExpenseAsync(id);
            using var dialog = new Form { Text = "费用详情", Width = 560, Height = 390, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Color.White };
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new(24), ColumnCount = 2, RowCount = 7 };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // A blank or whitespace-only description is shown as a fixed placeholder instead of an
            // empty label.
            var rows = new[] { ("序号", item.Id.ToString()), ("订单编号", item.OrderId.ToString()), ("客户名称", item.CustomerName), ("费用项目", item.Type), ("费用金额", $"¥{item.Amount:N2}"), ("费用日期", item.ExpenseDate), ("费用说明", string.IsNullOrWhiteSpace(item.Description) ? "未填写" : item.Description) };
            // Each of the seven rows gets an equal percentage of the height (100/7 %), and
            // AutoEllipsis shortens text that does not fit.
            for (int r = 0; r < rows.Length; r++) { layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f / rows.Length)); Add(layout, r, rows[r].Item1, new Label { Text = rows[r].Item2, AutoEllipsis = true, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(55, 65, 81) }); }
            var close = Button("关闭", false); close.Dock = DockStyle.Bottom; close.Height = 42; close.Click += (_, _) => dialog.Close();
            dialog.Controls.Add(layout); dialog.Controls.Add(close); dialog.ShowDialog(this);
        }
        catch (Exception exception) { MainForm.ShowError("加载费用详情失败", exception.Message); }
    }

    /// <summary>
    /// Places a caption label in column 0 and the given control in column 1 of the same row.
    /// </summary>
    private static void Add(TableLayoutPanel table, int row, string text, Control value)
    {
        table.Controls.Add(new Label { Text = text, AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Color.FromArgb(71, 85, 105) }, 0, row);
        table.Controls.Add(value, 1, row);
    }

    private static Button Button(string text, bool primary) => new()
    {
        Text = text, Height = 32, Width = 78, FlatStyle = FlatStyle.Flat,
        BackColor = primary ? Color.FromArgb(37, 99, 235) : Color.White,
        ForeColor = primary ? Color.White : Color.FromArgb(55, 65, 81), Font = new("Microsoft YaHei UI", 9),
        FlatAppearance = { BorderColor = Color.FromArgb(203, 213, 225), BorderSize = 1 }
    };
}
