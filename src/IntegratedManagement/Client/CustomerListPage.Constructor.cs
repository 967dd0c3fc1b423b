/*
 * Builds the customer list screen and wires every control to the page's query, load, dialog and
 * layout methods. The screen has a header with create, export, import and template actions, a
 * filter card with a basic row and a collapsible advanced row, five clickable summary cards, and a
 * main grid with a paired action grid. A pager sits under the grids and a fixed rail sits on the
 * right. The fields created here are the state the page's other members read: filter controls,
 * through BuildQuery, and the paging counters _page, _pageSize and _totalCount. Filter buttons and
 * the Enter key call QueryCustomersAsync, while paging calls LoadCustomersAsync. The layout
 * delegate stays a no-op until every control is in place.
 */
namespace IntegratedManagement.Client;

internal sealed partial class CustomerListPage : UserControl
{
    public CustomerListPage(
        ClientApi api,
        string? initialKeyword = null,
        long? initialCustomerId = null)
    {
        _keyword = new CustomerRoundedTextBox();
        _level = new ComboBox();
        _bookkeeping = new ComboBox();
        _taxLevel = new ComboBox();
        _manager = new ComboBox();
        _industry = new ComboBox();
        _accountant = new ComboBox();
        _createdStart = new DateTimePicker();
        _createdEnd = new DateTimePicker();
        _grid = new DataGridView();
        _actions = new DataGridView();
        _pageSizeSelector = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 94 };
        // A no-op keeps the delegate non-null until the real FitCustomerLayout is assigned near
        // the end of the constructor.
        _fitCustomerLayout = () => { };
        _total = new Label();
        // Creates one value label for each of the five summary cards built in the loop further
        // down; a card's index is also its quick-filter index.
        _statValues = Enumerable.Range(0, 5)
            .Select(_ => new Label { AutoSize = true, Font = new Font(AppUi.FontName, 17F, FontStyle.Bold), ForeColor = Color.FromArgb(30, 41, 59) })
            .ToArray();
        _pageInfo = new Label();
        _previous = new Button();
        _next = new Button();
        _railStatus = new CustomerStatusSummaryControl();
        _railSources = new FlowLayoutPanel { AutoSize = false, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(2, 2, 2, 0) };
        _advancedFilters = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Visible = false, BackColor = Color.White, Padding = new Padding(8, 2, 4, 2), FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
        _railReminders = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, Padding = new Padding(2) };
        _page = 1;
        // The default of 20 matches the page-size selector's second item, which is selected later.
        _pageSize = 20;

        _api = api;
        _initialCustomerId = initialCustomerId;
        BackColor = Color.FromArgb(244, 247, 252);
        Padding = new Padding(14);

        var heading = new Panel { Dock = DockStyle.Top, Height = 68 };
        var title = new Label { Text = "客户管理", Font = new Font(AppUi.FontName, 18, FontStyle.Bold), AutoSize = true, Location = new Point(0, 2), ForeColor = Color.FromArgb(39, 49, 68) };
        var subtitle = new Label { Text = "全生命周期档案 · 等级与服务阶段管理", AutoSize = true, Location = new Point(2, 38), ForeColor = Color.FromArgb(124, 134, 151) };
        // The Location here uses the control's width at construction; the heading's Resize handler
        // repositions this button once real sizes are known.
        var add = new Button { Text = "+ 新建客户", Size = new Size(118, 36), Anchor = AnchorStyles.Top | AnchorStyles.Right, Location = new Point(Width - 130, 14), BackColor = Color.FromArgb(78, 115, 219), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        // The add, import and more-actions buttons are all passed the same create-customer check
        // for this area to RolePermissionUi.Apply.
        RolePermissionUi.Apply(add, _api.CanCreateCustomer(AreaCode));
        add.FlatAppearance.BorderSize = 0;
        add.Click += async (_, _) =>
        {
            using var dialog = new CustomerEditorDialog(_api);
            // A cancelled dialog or a missing draft ends the handler, so nothing is saved.
            if (dialog.ShowDialog(FindForm()) != DialogResult.OK || dialog.SubmittedDraft is null)
            {
                return;
            }

            await SaveCustomerDraftAsync(dialog.SubmittedDraft);
        };

        var export = new Button { Text = "导出当前", Size = new Size(86, 36), Anchor = AnchorStyles.Top | AnchorStyles.Right, BackColor = Color.White, ForeColor = Color.FromArgb(55, 65, 81), FlatStyle = FlatStyle.Flat };
        export.Click += async (_, _) =>
        {
            using var dialog = new SaveFileDialog { Filter = "Excel 工作簿|*.xlsx", FileName = "客户档案导出.xlsx" };
            if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
            // BuildQuery reads the current filter controls, so the export covers the filtered
            // list, not the whole customer set; the progress reporter is passed through to the
            // API.
            await OperationFeedback.RunAsync(
                hostControl: this,
                form: FindForm(),
                run: progress => _api.ExportCustomersAsync(BuildQuery(), dialog.FileName, progress),
                successMessage: bytes => "客户档案已导出为 Excel 文件。",
                successTitle: "导出客户",
                busyText: "正在导出客户，请稍后。",
                busyDetail: dialog.FileName,
                failureTitle: "导出客户失败");
        };
        var import = new Button { Text = "导入 Excel", Size = new Size(92, 36), Anchor = AnchorStyles.Top | AnchorStyles.Right, BackColor = Color.White, ForeColor = Color.FromArgb(55, 65, 81), FlatStyle = FlatStyle.Flat };
        RolePermissionUi.Apply(import, _api.CanCreateCustomer(AreaCode));
        import.Click += async (_, _) =>
        {
            using var dialog = new OpenFileDialog { Filter = "Excel 工作簿|*.xlsx;*.xls" };
            if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
            await OperationFeedback.RunAsync(
                hostControl: this,
                form: FindForm(),
                run: progress => _api.ImportCustomerFileAsync(dialog.FileName),
                successMessage: result => BuildCustomerImportResultMessage(result),
                successTitle: "导入客户",
                busyText: "正在导入客户，请稍后。",
                busyDetail: "导入结果会在完成后统一展示。",
                failureTitle: "导入客户失败");
            // The list is re-queried after the feedback call returns, so imported customers show
            // up in the grid.
            await QueryCustomersAsync();
        };

        var template = new Button { Text = "下载模板", Size = new Size(96, 36), Anchor = AnchorStyles.Top | AnchorStyles.Right, BackColor = Color.White, ForeColor = Color.FromArgb(55, 65, 81), FlatStyle = FlatStyle.Flat };
        template.Click += async (_, _) => await DownloadATemplateAsync();
        foreach (var importButton in new[] { export, import, template })
        {
            StyleFilterButton(importButton);
        }

        add.FlatAppearance.BorderSize = 0;
        heading.Controls.AddRange([title, subtitle, add, export, import, template]);
        // Sets the add button's left edge to leave room for the export and import button widths
        // plus 32 pixels; export and import follow it 8 pixels apart, and the template goes before it.
        heading.Resize += (_, _) =>
        {
            add.Left = heading.Width - add.Width - export.Width - import.Width - 32;
            export.Location = new Point(add.Right + 8, add.Top);
            import.Location = new Point(export.Right + 8, add.Top);
            template.Location = new Point(add.Left - template.Width - 8, add.Top);
        };
        var filters = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            Height = 58,
            WrapContents = true,
            Padding = new Padding(10, 12, 8, 8),
            BackColor = Color.White,
            Margin = new Padding(0)
        };
        filters.AutoScroll = false;
        // A null initialKeyword becomes an empty box; a non-empty one pre-fills the search.
        _keyword.PlaceholderText = "客户名称 / 联系人 / 手机号"; _keyword.Text = initialKeyword ?? string.Empty; _keyword.Width = 250; _keyword.Height = 32;
        _keyword.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) await QueryCustomersAsync(); };
        // Index 0 on each list is the catch-all entry, which is why the reset handler sets every
        // list back to index 0.
        _level.DropDownStyle = ComboBoxStyle.DropDownList; _level.Width = 120; _level.Items.AddRange(["全部等级", AppUi.Contract.A01, AppUi.Contract.A02, AppUi.Contract.A03, AppUi.Contract.A04]); _level.SelectedIndex = 0;
        _bookkeeping.DropDownStyle = ComboBoxStyle.DropDownList; _bookkeeping.Width = 135; _bookkeeping.Items.AddRange(["全部记账状态", "已开通", "已暂停"]); _bookkeeping.SelectedIndex = 0;
        _taxLevel.DropDownStyle = ComboBoxStyle.DropDownList; _taxLevel.Width = 145; _taxLevel.Items.AddRange(["全部纳税等级", "A级", "B级", "M级"]); _taxLevel.SelectedIndex = 0;
        // The manager, industry and accountant lists start with only a catch-all option whose id
        // is 0; DisplayMember makes each item show its Label property.
        _manager.Width = 132; _manager.DropDownStyle = ComboBoxStyle.DropDownList; _manager.Items.Add(new CustomerManagerOption(0, "全部客户经理")); _manager.DisplayMember = "Label"; _manager.SelectedIndex = 0;
        _industry.Width = 145; _industry.DropDownStyle = ComboBoxStyle.DropDownList; _industry.Items.Add(new IndustryItem(0, "全部行业", 0, 0)); _industry.DisplayMember = "Label"; _industry.SelectedIndex = 0;
        _accountant.Width = 140; _accountant.DropDownStyle = ComboBoxStyle.DropDownList; _accountant.Items.Add(new CustomerManagerOption(0, "全部会计")); _accountant.DisplayMember = "Label"; _accountant.SelectedIndex = 0;
        // Both date pickers start unchecked; the check box lets the user turn each bound of the
        // created-date range on or off.
        _createdStart.Format = DateTimePickerFormat.Short; _createdStart.ShowCheckBox = true; _createdStart.Checked = false; _createdStart.Width = 132;
        _createdEnd.Format = DateTimePickerFormat.Short; _createdEnd.ShowCheckBox = true; _createdEnd.Checked = false; _createdEnd.Width = 132;
        foreach (var filterControl in new Control[] { _level, _bookkeeping, _taxLevel, _manager, _industry, _accountant, _createdStart, _createdEnd })
        {
            StyleFilterControl(filterControl);
        }

        var query = new Button { Text = "查询", Width = 72, Height = 31 };
        query.Click += async (_, _) => await QueryCustomersAsync();
        var reset = new Button { Text = "重置", Width = 72, Height = 31 };
        reset.Click += async (_, _) => { _keyword.Text = ""; _level.SelectedIndex = 0; _bookkeeping.SelectedIndex = 0; _taxLevel.SelectedIndex = 0; _manager.SelectedIndex = 0; _industry.SelectedIndex = 0; _accountant.SelectedIndex = 0; _createdStart.Checked = false; _createdEnd.Checked = false; await QueryCustomersAsync(); };
        // Starts disabled; the grid's SelectionChanged handler enables it once at least one row is
        // selected.
        var transfer = new Button { Text = "批量转交", Width = 92, Height = 31, Enabled = false };
        RolePermissionUi.Apply(transfer, _api.HasEffectivePermission(CustomerBatchTransferButtonPermissions));
        transfer.Click += async (_, _) =>
        {
            // Rows are sorted by internalId, and the id and name lists below come from this one
            // sorted list, so item i in each refers to the same customer; a missing id reads as 0.
            var selectedRows = _grid.SelectedRows.OfType<DataGridViewRow>()
                .OrderBy(row => ReadGridLong(row, "internalId", 0L))
                .ToList();
            if (selectedRows.Count == 0) return;
            var customerIds = selectedRows
                .Select(row => ReadGridLong(row, "internalId", 0L))
                .ToList();
            var selectedCustomerNames = selectedRows
                .Select(row => ReadGridString(row, "customerName", ReadGridString(row, "schoolName", "--")))
                .ToList();
            using var dialog = new CustomerBatchTransferDialog(_api, customerIds, selectedCustomerNames);
            if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
            await QueryCustomersAsync();
        };
        var merge = new Button { Text = "批量归并", Width = 92, Height = 31, Enabled = false };
        RolePermissionUi.Apply(merge, _api.HasEffectivePermission(CustomerBatchTransferButtonPermissions));
        merge.Click += async (_, _) =>
        {
            var selectedRows = _grid.SelectedRows.OfType<DataGridViewRow>()
                .OrderBy(row => ReadGridLong(row, "internalId", 0L))
                .ToList();
            // A merge needs at least two customers, the same threshold that enables the button
            // below.
            if (selectedRows.Count < 2) return;
            var selectedCustomers = selectedRows.Select(row => new CustomerMergeSourceItem(
                ReadGridLong(row, "internalId", 0L),
                ReadGridString(row, "serviceNo", "--"),
                ReadGridString(row, "customerName", ReadGridString(row, "schoolName", "--"))))
                .ToList();
            using var dialog = new CustomerMergeDialog(_api, selectedCustomers);
            if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
            await QueryCustomersAsync();
        };
        // For example, one selected row enables transfer but not merge, and two or more rows
        // enable both.
        _grid.SelectionChanged += (_, _) =>
        {
            transfer.Enabled = _grid.SelectedRows.Count > 0;
            merge.Enabled = _grid.SelectedRows.Count > 1;
        };
        var moreActions = new Button { Text = "更多操作", Width = 92, Height = 31 };
        RolePermissionUi.Apply(moreActions, _api.CanCreateCustomer(AreaCode));
        moreActions.Click += (_, _) => ShowMoreActions(moreActions);
        _advancedFiltersButton = new Button { Text = "更多筛选", Width = 92, Height = 31 };
        foreach (var button in new[] { query, reset, transfer, merge, moreActions, _advancedFiltersButton })
        {
            StyleFilterButton(button);
        }

        _advancedFilters.WrapContents = true;
        _advancedFilters.AutoScroll = false;
        _advancedFilters.Margin = Padding.Empty;
        // Handlers run in the order they were added, so visibility and caption flip here before
        // the later Click handler refits the layout.
        _advancedFiltersButton.Click += (_, _) =>
        {
            _advancedFilters.Visible = !_advancedFilters.Visible;
            _advancedFiltersButton.Text = _advancedFilters.Visible ? "收起筛选" : "更多筛选";
        };
        // The basic row holds the search and common filters; the accountant, tax-level and date
        // filters and the batch buttons sit in the advanced row and show only when it is expanded.
        filters.Controls.AddRange(new Control[] { _keyword, _level, _bookkeeping, _manager, _industry, _advancedFiltersButton, query, reset });
        _advancedFilters.Controls.AddRange(new Control[] { _accountant, _taxLevel, _createdStart, new Label { Text = "至", AutoSize = true, Padding = new Padding(0, 8, 0, 0) }, _createdEnd, transfer, merge, moreActions });

        var table = new CustomerRoundedPanel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(12), Margin = new Padding(0), CornerRadius = 4 };
        var stats = new TableLayoutPanel { Dock = DockStyle.Fill, Height = 132, ColumnCount = 5, RowCount = 1, BackColor = Color.Transparent, Padding = new Padding(0, 4, 4, 8) };
        // Each pass builds one summary card in its own 20 percent column of the five-column stats
        // table.
        for (var i = 0; i < 5; i++)
        {
            stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20F));
            var card = new CustomerRoundedPanel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(0, 0, 12, 0), Padding = new Padding(15, 14, 8, 8), CornerRadius = 4 };
            var titles = new[] { "客户总数", "已开通记账", "已录入纳税等级", $"{AppUi.Contract.A01}及以上", $"{AppUi.Contract.A02}及以下" };
            var label = new Label { Text = titles[i], AutoSize = true, ForeColor = Color.FromArgb(100, 116, 139), Location = new Point(14, 16), Font = new Font(AppUi.FontName, 9F) };
            _statValues[i].Location = new Point(14, 48);
            // Replaces the 17-point font given when the labels were created with a 19-point one.
            _statValues[i].Font = new Font(AppUi.FontName, 19, FontStyle.Bold);
            var iconColors = new[] { Color.FromArgb(239, 236, 255), Color.FromArgb(225, 247, 239), Color.FromArgb(227, 243, 255), Color.FromArgb(255, 241, 225), Color.FromArgb(255, 232, 246) };
            var iconTexts = new[] { "客", "开", "税", "A", "低" };
            var icon = new Panel { Location = new Point(0, 0), Size = new Size(42, 42), BackColor = iconColors[i], Anchor = AnchorStyles.Top | AnchorStyles.Right };
            var iconLabel = new Label { Text = iconTexts[i], Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(AppUi.IconFontName, 16, FontStyle.Regular), ForeColor = Color.FromArgb(90, 105, 225) };
            icon.Controls.Add(iconLabel);
            card.Controls.Add(icon);
            // Pins the icon 14 pixels from the card's right edge; for a 200-pixel card the icon's
            // left edge is 200 − 42 − 14 = 144.
            card.Resize += (_, _) => icon.Location = new Point(card.Width - icon.Width - 14, 16);
            // Places the icon once now, since the card may not raise Resize before it is first
            // shown.
            icon.Location = new Point(card.Width - icon.Width - 14, 16);
            // A for-loop variable is shared by every iteration, so without this copy each click
            // handler would see i after the loop ends, which is 5.
            var statIndex = i;
            card.Cursor = Cursors.Hand;
            label.Cursor = Cursors.Hand;
            _statValues[i].Cursor = Cursors.Hand;
            // The card, its title and its value all apply the same quick filter, so a click
            // anywhere on the card works.
            card.Click += async (_, _) => await ApplyQuickFilterAsync(statIndex);
            label.Click += async (_, _) => await ApplyQuickFilterAsync(statIndex);
            _statValues[i].Click += async (_, _) => await ApplyQuickFilterAsync(statIndex);
            card.Controls.Add(_statValues[i]); card.Controls.Add(label); stats.Controls.Add(card, i, 0);
        }

        ConfigureGrids();

        var pager = new Panel { Dock = DockStyle.Bottom, Height = 48 };
        _total.Text = "共 0 条"; _total.AutoSize = true; _total.Location = new Point(4, 16);
        _pageInfo.AutoSize = true; _pageInfo.Anchor = AnchorStyles.Top | AnchorStyles.Right; _pageInfo.Location = new Point(Width - 260, 16);
        // Going back only happens above page 1, so the page never drops below 1.
        _previous.Text = "上一页"; _previous.Size = new Size(76, 30); StyleFilterButton(_previous); _previous.Anchor = AnchorStyles.Top | AnchorStyles.Right; _previous.Location = new Point(Width - 165, 8); _previous.Click += async (_, _) => { if (_page > 1) { _page--; await LoadCustomersAsync(); } };
        // Moves forward only while rows remain; with 45 customers at 20 per page, page 2 gives 40
        // < 45 and advances to page 3, then page 3 gives 60, which stops.
        _next.Text = "下一页"; _next.Size = new Size(76, 30); StyleFilterButton(_next); _next.Anchor = AnchorStyles.Top | AnchorStyles.Right; _next.Location = new Point(Width - 82, 8); _next.Click += async (_, _) => { if (_page * _pageSize < _totalCount) { _page++; await LoadCustomersAsync(); } };
        // The index is set before the change handler is attached, so construction does not trigger
        // a load.
        _pageSizeSelector.Items.AddRange(["10条", "20条", "50条", "100条"]); _pageSizeSelector.SelectedIndex = 1;
        // Strips the "条" suffix and parses the number, then returns to page 1, because the old
        // page number may be past the end at the new size.
        _pageSizeSelector.SelectedIndexChanged += async (_, _) => { if (int.TryParse(_pageSizeSelector.Text.Replace("条", ""), out var value)) { _pageSize = value; _page = 1; await LoadCustomersAsync(); } };
        pager.Controls.AddRange([_total, _pageSizeSelector, _pageInfo, _previous, _next]);
        // Keeps the paging controls right-aligned and the size selector centred; at a pager width
        // of 900, previous sits at 654, next at 818 and the page info at 570.
        pager.Resize += (_, _) => { _previous.Left = pager.Width - 246; _next.Left = pager.Width - 82; _pageInfo.Left = pager.Width - 330; _total.Left = 4; _total.Top = 16; _pageSizeSelector.Left = (pager.Width - _pageSizeSelector.Width) / 2; _pageSizeSelector.Top = 12; };

        var tableLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Color.White,
            Padding = new Padding(0)
        };
        tableLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        // The fixed 48-pixel row matches the pager's own height, so the grid row takes all
        // remaining space.
        tableLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
        var gridLayout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty, Padding = Padding.Empty };
        gridLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // The action grid gets a fixed 170-pixel column on the right, and the main grid takes the
        // rest of the width.
        gridLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170F));
        gridLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        var actionArea = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new Padding(1, 0, 0, 0), BackColor = Color.FromArgb(226, 233, 244) };
        // Reserves a horizontal scroll bar's height under the action grid, so its row area ends
        // where the main grid's row area ends when that grid shows its scroll bar.
        var scrollSpacer = new Panel { Dock = DockStyle.Bottom, Height = SystemInformation.HorizontalScrollBarHeight, BackColor = Color.White };
        actionArea.Controls.Add(_actions);
        // Docking works from the last added control to the first, so the spacer claims the bottom
        // strip first and the action grid fills what is left.
        actionArea.Controls.Add(scrollSpacer);
        gridLayout.Controls.Add(_grid, 0, 0);
        gridLayout.Controls.Add(actionArea, 1, 0);
        tableLayout.Controls.Add(gridLayout, 0, 0);
        tableLayout.Controls.Add(pager, 0, 1);
        table.Controls.Add(tableLayout);

        var filtersLayout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Color.White,
            Padding = new Padding(0)
        };
        filtersLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
        filtersLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42F));
        filtersLayout.Controls.Add(filters, 0, 0);
        filtersLayout.Controls.Add(_advancedFilters, 0, 1);
        // The advanced row's 42-pixel style is immediately collapsed to 0, matching the advanced
        // filters being hidden at start.
        filtersLayout.RowStyles[1].Height = 0;

        var filtersCard = new CustomerRoundedPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(4),
            CornerRadius = 4,
            Margin = new Padding(0, 0, 0, 4)
        };
        filtersCard.Controls.Add(filtersLayout);

        var leftColumn = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(0, 0, 12, 0),
            BackColor = Color.FromArgb(244, 246, 249),
            ColumnCount = 1,
            RowCount = 3
        };
        leftColumn.RowStyles.Add(new RowStyle(SizeType.Absolute, 126F));
        leftColumn.RowStyles.Add(new RowStyle(SizeType.Absolute, 108F));
        leftColumn.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        // Overrides the 108-pixel filter row with 68 pixels, enough for the basic filter row
        // alone; FitCustomerLayout runs from the resize, toggle and handle-created events wired
        // below.
        leftColumn.RowStyles[1].Height = 68;
        filters.Resize += (_, _) => FitCustomerLayout();
        _advancedFilters.Resize += (_, _) => FitCustomerLayout();
        filtersCard.Resize += (_, _) => FitCustomerLayout();
        leftColumn.Resize += (_, _) => FitCustomerLayout();
        _advancedFiltersButton.Click += (_, _) => FitCustomerLayout();
        leftColumn.HandleCreated += (_, _) => FitCustomerLayout();
        leftColumn.Controls.Add(stats, 0, 0);
        leftColumn.Controls.Add(filtersCard, 0, 1);
        leftColumn.Controls.Add(table, 0, 2);

        // Docked to the top rather than filling, so the body keeps its own height and the
        // auto-scrolling viewport can scroll when it is taller than the view.
        var body = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Padding = new Padding(0, 4, 0, 0),
            BackColor = Color.FromArgb(244, 246, 249),
            ColumnCount = 2,
            RowCount = 1
        };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // The right rail keeps a fixed 286-pixel column, and the left column takes the remaining
        // width.
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 286F));
        body.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        var rightRail = CreateRail();
        body.Controls.Add(leftColumn, 0, 0);
        body.Controls.Add(rightRail, 1, 0);

        var viewport = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = BackColor };
        viewport.Controls.Add(body);
        Controls.Add(viewport);
        // Added last, the top-docked heading is laid out first, and the viewport fills the space
        // beneath it.
        Controls.Add(heading);

        // From here on, the delegate-based handlers call the real layout method instead of the
        // placeholder.
        _fitCustomerLayout = FitCustomerLayout;
        viewport.HandleCreated += (_, _) => _fitCustomerLayout();
        viewport.Resize += (_, _) => _fitCustomerLayout();
        _grid.SizeChanged += (_, _) => _fitCustomerLayout();
        _grid.ColumnWidthChanged += (_, _) => _fitCustomerLayout();
        _grid.DataBindingComplete += (_, _) =>
        {
            // The action grid is bound to the same data source, so its rows correspond one to one,
            // by index, with the main grid's rows.
            _actions.DataSource = _grid.DataSource;
            _fitCustomerLayout();
        };
        _grid.RowHeightChanged += (_, _) => _fitCustomerLayout();
        // Mirrors the main grid's selection onto the action grid by row index; the bounds check
        // skips any index the action grid does not have.
        _grid.SelectionChanged += (_, _) =>
        {
            _actions.ClearSelection();
            foreach (DataGridViewRow row in _grid.SelectedRows)
            {
                if (row.Index < _actions.Rows.Count)
                {
                    _actions.Rows[row.Index].Selected = true;
                }
            }
        };
        _actions.CellMouseDown += (_, e) =>
        {
            // A negative RowIndex is a header click; that and any index past the main grid's rows
            // are ignored.
            if (e.RowIndex < 0 || e.RowIndex >= _grid.Rows.Count)
            {
                return;
            }

            // Clearing first makes the click a single selection; the resulting SelectionChanged
            // events then mirror it back onto the action grid and update the batch buttons.
            _grid.ClearSelection();
            _grid.Rows[e.RowIndex].Selected = true;
        };
    }
}
