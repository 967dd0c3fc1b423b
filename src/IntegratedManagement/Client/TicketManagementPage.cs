/*
 * Builds the ticket list screen: a heading with create and export buttons, five clickable stat
 * cards, a wrapping filter bar with group tabs, and a list host that stacks a ticket grid, a
 * category grid and a card panel above pagination, with a sidebar in the right pane of a vertical
 * split. The constructor creates these pieces in order and then puts the list view over a hidden
 * detail view. Typing in the keyword box restarts a 350 ms timer, and its tick loads customer
 * suggestions into the box's autocomplete source, so lookups wait for a pause in typing. Size
 * changes of the filter bar, split, list view and grids, and visibility changes, all call
 * SizeListView so the list height follows the layout. Card, tab, search and reset clicks go to
 * asynchronous handlers on this page.
 */
namespace IntegratedManagement.Client;

/// <summary>
/// 异常单管理页面。
/// </summary>
internal sealed partial class TicketManagementPage : UserControl
{
    private readonly ClientApi _api;
    /// <summary>
    /// Optional navigation callback; it stays null when the caller passes none, so any use must
    /// allow for it being absent.
    /// </summary>
    private readonly Func<string, Task>? _navigateRoute;
    private readonly string _requestedRoute;
    private readonly ClientUser _user;

    private long? _selectedId;
    private long _total;

    // 分屏
    private SplitContainer _mainSplit = null!;
    // 滤筛区控件，用于动态调整课题列表高度
    private Panel _listHost = null!;
    /// <summary>
    /// _heading, _stats and _filters are assigned in the constructor before the filter-bar
    /// SizeChanged handler is attached.
    /// </summary>
    private Panel _heading = null!;
    private Control _stats = null!;
    private Control _filters = null!;
    private Control _pagination = null!;
    private FlowLayoutPanel _sidebar = null!;
    private readonly Label _sidebarStats = new();
    private readonly Label _sidebarPending = new();
    private readonly Label _sidebarCreated = new();
    /// <summary>
    /// Holds the group tab buttons in the order AddGroupTab adds them, so a button's position in
    /// the list equals the index it passes to OnGroupTabClick.
    /// </summary>
    private readonly List<Button> _groupTabs = new();
    /// <summary>
    /// Both views fill the page and share one background colour; the detail view starts hidden so
    /// that only the list shows at first.
    /// </summary>
    private readonly Panel _listView = new() { Dock = DockStyle.Fill, Padding = new Padding(12), BackColor = Color.FromArgb(240, 245, 252) };
    private readonly Panel _detailView = new() { Dock = DockStyle.Fill, Visible = false, BackColor = Color.FromArgb(240, 245, 252) };
    private bool _sizingList;
    private TicketSubItem? _referenceSelectedSub;
    private readonly FlowLayoutPanel _cards = new();

    private readonly DataGridView _grid = new();
    private readonly Font _ticketTitleFont = ReferenceUi.Font(9F, bold: true);
    /// <summary>
    /// IntegralHeight is false, so the drop-down keeps its 240 px height instead of shrinking to
    /// fit a whole number of 26 px items; the other filter combos below use the same settings.
    /// </summary>
    private readonly ComboBox _status = new ExpenseFormCombo(ClientI18n.CurrentLanguage()) { Font = ReferenceUi.Font(10F), ItemHeight = 26, IntegralHeight = false, DropDownHeight = 240 };
    private readonly TicketKeywordInput _keyword = new();
    private readonly AutoCompleteStringCollection _customerSuggestions = new();
    /// <summary>
    /// Debounce timer for customer suggestions; the keyword handler restarts it on every change, so
    /// its first tick comes 350 ms after the last keystroke.
    /// </summary>
    private readonly System.Windows.Forms.Timer _customerSearchTimer = new() { Interval = 350 };
    // 余下筛选框
    private readonly ComboBox _handlerFilter = new ExpenseFormCombo(ClientI18n.CurrentLanguage()) { Font = ReferenceUi.Font(10F), ItemHeight = 26, IntegralHeight = false, DropDownHeight = 240 };
    private readonly ComboBox _creatorFilter = new ExpenseFormCombo(ClientI18n.CurrentLanguage()) { Font = ReferenceUi.Font(10F), ItemHeight = 26, IntegralHeight = false, DropDownHeight = 240 };
    private readonly ComboBox _ticketTypeFilter = new ExpenseFormCombo(ClientI18n.CurrentLanguage()) { Font = ReferenceUi.Font(10F), ItemHeight = 26, IntegralHeight = false, DropDownHeight = 240 };
    /// <summary>
    /// A plain ComboBox, not the styled filter combo; CreateFilterBar fills it with four group
    /// options, where the null code means all groups.
    /// </summary>
    private readonly ComboBox _statusGroup = new();
    private readonly ComboBox _sort = new ExpenseFormCombo(ClientI18n.CurrentLanguage()) { Font = ReferenceUi.Font(10F), ItemHeight = 26, IntegralHeight = false, DropDownHeight = 240 };
    // 地段筛选保留和费用管理一致的日期选择下拉框
    private readonly ExpenseDateFilter _startDate = new() { Placeholder = ClientI18n.TicketStartDate(), CenterText = false };
    private readonly ExpenseDateFilter _endDate = new() { Placeholder = ClientI18n.TicketEndDate(), CenterText = false };
    private readonly ComboBox _pageSize = new();
    /// <summary>
    /// One value label per stat card, indexed 0 to 4 in the card order: total, pending, processing,
    /// completed, monthly.
    /// </summary>
    private readonly Label[] _statValues = { new(), new(), new(), new(), new() };
    private readonly Label _pageSummary = new();
    /// <summary>
    /// Starts as an empty array rather than null, so code that reads the items never has to check
    /// for null.
    /// </summary>
    private IReadOnlyList<TicketListItem> _items = Array.Empty<TicketListItem>();
    /// <summary>
    /// Page numbers start at 1.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// The page opens in table view, which matches the initial "switch to card view" text of the
    /// toggle button.
    /// </summary>
    private bool _tableView = true;
    private readonly DataGridView _categoryGrid = new DataGridView();
    private readonly ComboBox _categoryMode = new ComboBox();
    private List<CategoryTableRow> _categoryRows = new();

    // 模态框 DataGridView
    private readonly DataGridView _subGrid = new();
    private readonly DataGridView _completedGrid = new();
    private readonly DataGridView _auditGrid = new();
    private readonly TextBox _detail = new();
    /// <summary>
    /// Fixed 255 px wide; the rows panel below sits at x 12 and is 231 px wide, so 12 + 231 + 12 =
    /// 255 leaves equal 12 px side margins.
    /// </summary>
    private readonly CustomerRoundedPanel _handlingCard = new CustomerRoundedPanel { CornerRadius = 16, Width = 255, BackColor = Color.White, Margin = new Padding(0, 0, 0, 10), Tag = ClientI18n.ProhibitedAdaptiveWidth() };
    private readonly TableLayoutPanel _handlingRows = new TableLayoutPanel { Location = new Point(12, 76), Width = 231, ColumnCount = 3, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Padding = Padding.Empty, Margin = Padding.Empty };
    private readonly Label _handlingMonth = new Label { AutoSize = true, Location = new Point(16, 40), Font = ReferenceUi.Font(8F), ForeColor = ReferenceUi.Muted };

    public TicketManagementPage(ClientApi api, string requestedRoute, ClientUser user, Func<string, Task>? navigateRoute = null)
    {
        _api = api;
        _navigateRoute = navigateRoute;
        _requestedRoute = requestedRoute;
        _user = user;
        _keyword.Input.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
        _keyword.Input.AutoCompleteSource = AutoCompleteSource.CustomSource;
        _keyword.Input.AutoCompleteCustomSource = _customerSuggestions;
        // Calling Stop then Start resets the countdown, so each change pushes the suggestion
        // lookup back by a full interval.
        _keyword.TextChanged += (_, _) =>
        {
            _customerSearchTimer.Stop();
            _customerSearchTimer.Start();
        };
        _customerSearchTimer.Tick += async (_, _) => await LoadCustomerSuggestionsAsync();
        BackColor = Color.FromArgb(240, 245, 252);

        var heading = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Color.Transparent, Padding = new Padding(5, 4, 5, 0) };
        heading.Controls.Add(new Label { Text = ClientI18n.TicketManagement(), AutoSize = true, Font = new Font(ClientI18n.UiFont(), 18F, FontStyle.Bold), ForeColor = Color.FromArgb(27, 43, 75), Location = new Point(0, 2) });
        heading.Controls.Add(new Label { Text = ClientI18n.TicketManagementSubtitle(), AutoSize = true, Font = new Font(ClientI18n.UiFont(), 9F), ForeColor = Color.FromArgb(122, 138, 166), Location = new Point(1, 31) });
        var create = CreateSecondaryButton(ClientI18n.CreateTicket());
        create.Size = new Size(108, 34);
        create.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        create.Click += async (_, _) => await CreateTicketAsync();
        var export = CreatePrimaryButton(ClientI18n.ExportList());
        export.Size = new Size(100, 34);
        export.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        export.Click += (_, _) => ExportCurrentList();
        heading.Controls.Add(create);
        heading.Controls.Add(export);
        // 标题右侧按钮固定间距，避免页面主体区域仍然存在的裁剪矩形覆盖按钮。
        heading.Resize += (_, _) =>
        {
            // Example: at a client width of 800, right is 795, export sits at x 695, and create
            // sits at 695 - 10 - 108 = 577; Math.Max keeps both at x 0 or more when the heading is
            // narrower than the buttons.
            var right = heading.ClientSize.Width - 5;
            export.Location = new Point(Math.Max(0, right - export.Width), 0);
            create.Location = new Point(Math.Max(0, export.Left - 10 - create.Width), 0);
        };

        // Five equal 20 percent columns, one for each stat card index passed to CreateStatCard.
        var stats = new TableLayoutPanel { Dock = DockStyle.Top, Height = 132, ColumnCount = 5, RowCount = 1, BackColor = Color.Transparent, Padding = new Padding(0, 2, 0, 8) };
        for (var i = 0; i < 5; i++)
        {
            stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20));
            stats.Controls.Add(CreateStatCard(i), i, 0);
        }

        var filters = CreateFilterBar();

        // 页面主体区域：滤筛栏 + 分屏内容
        var mainSplit = new SplitContainer
        {
            Dock = DockStyle.Top,
            Height = 650,
            Orientation = Orientation.Vertical,
            BackColor = Color.Transparent,
            Panel1MinSize = 0,
            Panel2MinSize = 0
        };
        // The sections are stored before the size handlers below are attached, so those handlers
        // do not meet these null-forgiven fields still unset.
        _mainSplit = mainSplit;
        _heading = heading;
        _stats = stats;
        _filters = filters;
        // Three separate sources of a size change (filter bar wrapping, list view resize, split
        // resize) all re-run the list sizing.
        filters.SizeChanged += (_, _) => SizeListView();
        _listView.AutoScroll = true;
        _listView.Resize += (_, _) => SizeListView();
        mainSplit.SizeChanged += (_, _) => SizeListView();
        BindSplitLayout(mainSplit, 1015, 0.78);
        InitializeSidebar();

        // The list host stacks three fill-docked views (grid, category grid, cards); only the grid
        // starts visible, and view switches show one of them at a time.
        var listHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(6) };
        _listHost = listHost;
        listHost.Controls.Add(_grid);
        BuildGrid();

        _categoryGrid.Dock = DockStyle.Fill;
        _categoryGrid.Visible = false;
        listHost.Controls.Add(_categoryGrid);

        _cards.Dock = DockStyle.Fill;
        // Card scrolling is turned off here; the outer list view has AutoScroll set instead.
        _cards.AutoScroll = false;
        _cards.WrapContents = true;
        _cards.Padding = new Padding(6);
        _cards.Visible = false;
        _cards.BackColor = Color.White;
        listHost.Controls.Add(_cards);

        var listArea = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        listArea.Controls.Add(listHost);
        _pagination = BuildPagination();
        listArea.Controls.Add(_pagination);

        // WinForms docks controls from the highest child index down, so adding the heading last
        // makes it dock first at the top, then the stats, then the filters, while listHost, added
        // first, fills whatever space remains.
        listArea.Controls.Add(filters);
        listArea.Controls.Add(stats);
        listArea.Controls.Add(heading);
        mainSplit.Panel1.Controls.Add(listArea);
        mainSplit.Panel2.Controls.Add(BuildSidebar());

        // A rebind changes the row count, so the list is sized again after either grid finishes
        // binding.
        _grid.DataBindingComplete += (_, _) => SizeListView();
        _categoryGrid.DataBindingComplete += (_, _) => SizeListView();
        VisibleChanged += (_, _) => SizeListView();
        // The timer and the title font are not children in Controls, so the page must dispose of
        // them itself when it is disposed.
        Disposed += (_, _) => { _customerSearchTimer.Dispose(); _ticketTitleFont.Dispose(); };

        // The split is docked to the top with a height of 650 inside the auto-scrolling list view,
        // so the view scrolls when the split is taller than the visible area.
        _listView.Controls.Add(mainSplit);

        _detailView.Tag = ClientI18n.ProhibitedAdaptiveWidth();

        // 模态框子表格数据表格化
        StyleGrid(_subGrid);
        StyleGrid(_completedGrid);
        StyleGrid(_auditGrid);

        ConfigureDetailGrids();

        // The detail view is added first and the list view last; both fill the page, and Visible
        // decides which one is seen.
        Controls.Add(_detailView);
        Controls.Add(_listView);
    }

    /// <summary>为子表格和审核表格设置表头列宽和格式化。</summary>
    private void ConfigureDetailGrids()
    {
        // The item grid and the completed grid get the same eight columns, bound by TicketSubItem
        // property name; with auto-sizing off, the given widths stay fixed and each row is 48 px
        // tall.
        foreach (var grid in new[] { _subGrid, _completedGrid })
        {
            grid.AutoGenerateColumns = false;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.RowTemplate.Height = 48;
            InitializeAuditGridColumn(grid, nameof(TicketSubItem.SubCategory), ClientI18n.SubCategoryCol(), 220);
            InitializeAuditGridColumn(grid, nameof(TicketSubItem.ManufacturerName), ClientI18n.CompanyCol(), 100);
            InitializeAuditGridColumn(grid, nameof(TicketSubItem.ProcessName), ClientI18n.ProcessCol(), 110);
            InitializeAuditGridColumn(grid, nameof(TicketSubItem.MaterialCode), ClientI18n.MaterialCol(), 90);
            InitializeAuditGridColumn(grid, nameof(TicketSubItem.SerialNumber), ClientI18n.SerialCol(), 150);
            InitializeAuditGridColumn(grid, nameof(TicketSubItem.FixedAssetCost), ClientI18n.AssetCostCol(), 180);
            InitializeAuditGridColumn(grid, nameof(TicketSubItem.Unit), ClientI18n.UnitCol(), 140);
            InitializeAuditGridColumn(grid, nameof(TicketSubItem.UnitPriceText), ClientI18n.QuantityCol(), 150);
            // Null cell values show a dash placeholder instead of a blank; the ColumnIndex check
            // skips the row-header column, whose index is -1.
            grid.CellFormatting += (_, e) => { if (e.Value is null && e.ColumnIndex >= 0) e.Value = "——"; };
        }

        // 审计轨迹表
        _auditGrid.AutoGenerateColumns = false;
        // Unlike the fixed-width item grids, Fill mode stretches the audit columns across the
        // grid's full width.
        _auditGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        InitializeAuditGridColumn(_auditGrid, nameof(TicketAuditItem.Action), ClientI18n.ActionCol(), 80);
        InitializeAuditGridColumn(_auditGrid, nameof(TicketAuditItem.OperatorName), ClientI18n.OperatorCol(), 110);
        InitializeAuditGridColumn(_auditGrid, nameof(TicketAuditItem.CreatedAt), ClientI18n.ProcessTimeCol(), 180);
        InitializeAuditGridColumn(_auditGrid, nameof(TicketAuditItem.Comment), ClientI18n.CommentsCol(), 130);

        _auditGrid.CellFormatting += OnAuditGridCellFormatting;
    }

    /// <summary>统计卡片：图标、标题、数值与说明，点击卡片切换对应分组。</summary>
    private Control CreateStatCard(int index)
    {
        // titles, colors, notes and the icon array are parallel arrays indexed by the card index,
        // so index must be 0 to 4 or the lookups throw IndexOutOfRangeException.
        string[] titles = { ClientI18n.TotalTickets(), ClientI18n.PendingGroup(), ClientI18n.ProcessingGroup(), ClientI18n.CompletedGroup(), ClientI18n.MonthlyTickets() };
        var colors = new[]
        {
            Color.FromArgb(47, 115, 246),
            Color.FromArgb(24, 169, 87),
            Color.FromArgb(235, 145, 45),
            Color.FromArgb(128, 101, 215),
            Color.FromArgb(53, 130, 185)
        };
        string[] notes = { ClientI18n.TotalTicketsNote(), ClientI18n.PendingNote(), ClientI18n.ProcessingNote(), ClientI18n.CompletedNote(), ClientI18n.MonthlyNote() };
        var card = new CustomerRoundedPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 10, 12), BackColor = Color.White, Padding = new Padding(14), Cursor = Cursors.Hand, CornerRadius = 16 };
        // Each card paints with its own accent colour, picked from colors by the same index.
        card.Paint += (_, e) => PaintStatCard(card, e, colors[index]);
        card.Controls.Add(new Label
        {
            Text = new[] { ClientI18n.TotalTicketsIcon(), ClientI18n.PendingIcon(), ClientI18n.ProcessingIcon(), ClientI18n.CompletedIcon(), ClientI18n.MonthlyIcon() }[index],
            AutoSize = true,
            Font = new Font(ClientI18n.UiFont(), 17F, FontStyle.Bold),
            ForeColor = colors[index],
            Location = new Point(14, 39)
        });
        card.Controls.Add(new Label { Text = titles[index], AutoSize = true, ForeColor = Color.FromArgb(109, 127, 154), Location = new Point(60, 14) });
        // The value label starts with the empty-stat text and keeps its shared label instance from
        // _statValues, so later updates write straight into the card.
        _statValues[index].Text = ClientI18n.EmptyStatValue();
        _statValues[index].AutoSize = true;
        _statValues[index].Font = new Font(ClientI18n.UiFont(), 19F, FontStyle.Bold);
        _statValues[index].ForeColor = Color.FromArgb(31, 47, 77);
        _statValues[index].Location = new Point(60, 38);
        card.Controls.Add(_statValues[index]);
        card.Controls.Add(new Label
        {
            Text = notes[index],
            AutoSize = true,
            ForeColor = index == 2 ? Color.FromArgb(212, 114, 77) : Color.FromArgb(24, 169, 87),
            Font = new Font(ClientI18n.UiFont(), 8F),
            Location = new Point(60, 82)
        });
        card.Click += (_, _) => OnStatCardClick(index);
        // A Label's Click event does not reach its parent, so every child label also gets the
        // handler; the loop runs after all four labels are added, so a click anywhere on the card
        // selects the same group.
        foreach (Control child in card.Controls)
        {
            child.Click += (_, _) => OnStatCardClick(index);
        }
        return card;
    }

    /// <summary>筛选栏：关键字、处理人、创建人、状态、日期、类型、排序与分组页签。</summary>
    private Control CreateFilterBar()
    {
        // The height of 154 is only a starting value; FitFilters recalculates it from the wrapped
        // fields.
        var filters = new Panel { Dock = DockStyle.Top, Height = 154, Padding = new Padding(12), Tag = ClientI18n.ProhibitedAdaptiveWidth(), BackColor = Color.White, Margin = new Padding(0, 8, 0, 8) };
        var fields = new FlowLayoutPanel { Dock = DockStyle.Top, WrapContents = true, BackColor = Color.Transparent, Margin = Padding.Empty };
        _keyword.PlaceholderText = ClientI18n.TicketKeywordPlaceholder();
        _keyword.Width = 300;
        _keyword.Height = 32;
        _handlerFilter.DropDownStyle = ComboBoxStyle.DropDownList;
        _handlerFilter.Width = 100;
        _creatorFilter.DropDownStyle = ComboBoxStyle.DropDownList;
        _creatorFilter.Width = 100;
        // Each user filter starts with a single "all" option whose id is null, and that option is
        // selected.
        _handlerFilter.Items.Add(new UserOption(null, ClientI18n.AllHandlers()));
        _handlerFilter.SelectedIndex = 0;
        _creatorFilter.Items.Add(new UserOption(null, ClientI18n.AllCreators()));
        _creatorFilter.SelectedIndex = 0;
        _statusGroup.DropDownStyle = ComboBoxStyle.DropDownList;
        _statusGroup.Items.AddRange(new object[]
        {
            new StatusOption(null, ClientI18n.AllGroups()),
            new StatusOption(ClientI18n.PendingStatusCode(), ClientI18n.PendingGroup()),
            new StatusOption(ClientI18n.ProcessingStatusCode(), ClientI18n.ProcessingGroup()),
            new StatusOption(ClientI18n.ResolvedStatusCode(), ClientI18n.CompletedGroup())
        });
        _statusGroup.SelectedIndex = 0;
        _status.DropDownStyle = ComboBoxStyle.DropDownList;
        _status.Width = 100;
        // Seven status options: a null code for all statuses, then six individual status codes.
        _status.Items.AddRange(new object[]
        {
            new StatusOption(null, ClientI18n.AllStatuses()),
            new StatusOption(ClientI18n.SubmittedStatusCode(), ClientI18n.SubmittedStatus()),
            new StatusOption(ClientI18n.PendingStatusCode(), ClientI18n.PendingGroup()),
            new StatusOption(ClientI18n.ProcessingStatusCode(), ClientI18n.ProcessingStatus()),
            new StatusOption(ClientI18n.ResolvedStatusCode(), ClientI18n.ResolvedStatus()),
            new StatusOption(ClientI18n.CompletedStatusCode(), ClientI18n.CompletedGroup()),
            new StatusOption(ClientI18n.RejectedStatusCode(), ClientI18n.RejectedStatus())
        });
        _status.SelectedIndex = 0;
        _ticketTypeFilter.DropDownStyle = ComboBoxStyle.DropDownList;
        _ticketTypeFilter.Width = 130;
        _ticketTypeFilter.Items.Add(new TypeOption(null, ClientI18n.AllTicketTypes()));
        _ticketTypeFilter.SelectedIndex = 0;
        _sort.DropDownStyle = ComboBoxStyle.DropDownList;
        _sort.Width = 105;
        _sort.Items.AddRange(new object[]
        {
            new SortOption(ClientI18n.SortNewestKey(), ClientI18n.SortNewest()),
            new SortOption(ClientI18n.SortOldestKey(), ClientI18n.SortOldest())
        });
        _sort.SelectedIndex = 0;
        var reset = CreateSecondaryButton(ClientI18n.ResetFilters());
        reset.Click += async (_, _) => await ResetFiltersAsync();
        var search = CreatePrimaryButton(ClientI18n.Search());
        search.Click += async (_, _) => await SearchAsync();
        _startDate.Checked = false;
        _endDate.Checked = false;
        _handlerFilter.DropDownWidth = _creatorFilter.DropDownWidth = 160;
        var dates = new FlowLayoutPanel { WrapContents = false, BackColor = Color.Transparent };
        _startDate.Width = _endDate.Width = 120;
        _ticketTypeFilter.Width = 135;
        _startDate.Font = _endDate.Font = ReferenceUi.Font(10F);
        _startDate.Height = _endDate.Height = 32;
        _startDate.Margin = _endDate.Margin = Padding.Empty;
        var separator = ReferenceUi.DateRangeSeparator();
        separator.Margin = new Padding(4, 0, 4, 0);
        dates.Controls.AddRange(new Control[] { _startDate, separator, _endDate });

        // Example: with both pickers 120 px wide and the separator's margin of 4 + 4, the width is
        // 120 + separator width + 8 + 120, and the height is the larger of the picker height and
        // the separator height.
        void FitDates()
        {
            dates.Size = new Size(
                _startDate.Width + separator.Width + separator.Margin.Horizontal + _endDate.Width,
                Math.Max(_startDate.Height, separator.Height));
        }

        // The size is recalculated whenever any of the three date parts changes size, so font or
        // scaling changes keep the range block tight.
        foreach (Control child in dates.Controls)
        {
            child.SizeChanged += (_, _) => FitDates();
        }
        // Mono's Control has no DpiChangedAfterParent, so the event is joined where it exists.
        typeof(Control).GetEvent("DpiChangedAfterParent")?.AddEventHandler(dates, new EventHandler((_, _) => FitDates()));
        FitDates();

        // Every field gets the same 8 px right gap and 4 px vertical gaps, so wrapped rows line
        // up.
        var controls = new Control[] { _keyword, _handlerFilter, _creatorFilter, _status, dates, _ticketTypeFilter, _sort, search, reset };
        foreach (var control in controls)
        {
            control.Margin = new Padding(0, 4, 8, 4);
        }
        fields.Controls.AddRange(controls);

        // The tab strip is docked to the bottom at a fixed 38 px, which FitFilters adds to the
        // filter height.
        var tabs = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 38, WrapContents = false, BackColor = Color.Transparent };
        // Tabs 0 to 3 follow the same order as the _statusGroup options: all, pending, processing,
        // completed.
        AddGroupTab(tabs, ClientI18n.AllGroups(), 0);
        AddGroupTab(tabs, ClientI18n.PendingGroup(), 1);
        AddGroupTab(tabs, ClientI18n.ProcessingGroup(), 2);
        AddGroupTab(tabs, ClientI18n.CompletedGroup(), 3);
        SetGroupSelection(0);
        // Each of these buttons has two Click handlers, and they run in the order they were added:
        // ToggleListView runs before UpdateSwitchViewText, and SelectCategoryTabAsync runs until
        // its first await before UpdateCategoryModeVisibility runs.
        var switchView = CreatePrimaryButton(ClientI18n.SwitchToCardView());
        switchView.Dock = DockStyle.Right;
        switchView.Click += (_, _) => ToggleListView(switchView);
        tabs.Controls.Add(switchView);
        var categoryView = CreatePrimaryButton(ClientI18n.CategoryDetails());
        categoryView.Dock = DockStyle.Right;
        categoryView.Click += async (_, _) => await SelectCategoryTabAsync();
        tabs.Controls.Add(categoryView);
        _categoryMode.Width = 110;
        _categoryMode.Visible = false;
        tabs.Controls.Add(_categoryMode);
        categoryView.Click += (_, _) => UpdateCategoryModeVisibility();
        switchView.Click += (_, _) => UpdateSwitchViewText(switchView);
        filters.Controls.Add(tabs);
        filters.Controls.Add(fields);

        void FitFilters()
        {
            // The preferred height is measured at the current client width, so it counts every
            // wrapped row; for example, one 40 px row gives 24 (padding) + 40 + 38 = 102 for the
            // whole bar.
            fields.Height = fields.GetPreferredSize(new Size(fields.ClientSize.Width, 0)).Height;
            filters.Height = filters.Padding.Vertical + fields.Height + tabs.Height;
        }

        ReferenceUi.ObserveWrappedFlow(fields, FitFilters);
        // Called once directly so the bar has the right height before any layout change.
        FitFilters();
        return filters;
    }

    /// <summary>
    /// Creates one 92 by 32 group tab, adds it to _groupTabs in creation order and wires its click
    /// to OnGroupTabClick with the tab's fixed index.
    /// </summary>
    private void AddGroupTab(FlowLayoutPanel tabs, string text, int index)
    {
        var tab = CreatePrimaryButton(text);
        tab.Width = 92;
        tab.Height = 32;
        tab.Margin = new Padding(2, 2, 6, 2);
        tab.Click += (_, _) => OnGroupTabClick(index);
        _groupTabs.Add(tab);
        tabs.Controls.Add(tab);
    }
}
