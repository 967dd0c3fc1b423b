/*
 * Builds the archive list screen: a header with a create button, five clickable status cards,
 * root-category tabs with a sort box, a filter bar, the bound grid with a right-hand sidebar of
 * actions, and the pager. Filter, sort, tab and pager events reset or store paging state and then
 * call Reload. Categories rebuilds the tabs from the loaded categories, and Columns rebuilds the
 * grid from the loaded field definitions and rows. Edit rights, fixed once in the constructor,
 * decide which create, export and purchase-only buttons show. One resize routine, _fitArchiveList,
 * is shared by many layout events and keeps the scrollable list area sized.
 */
using System.Data;
using System.Net.Http.Json;
using ExcelDataReader;

namespace IntegratedManagement.Client;

internal sealed partial class ServiceArchivePage : UserControl
{
    private readonly ClientApi _api;
    private readonly ClientUser _user;
    /// <summary>
    /// Optional navigation callback; it stays null when the caller passes none.
    /// </summary>
    private readonly Func<string, Task>? _openRoute;
    private Button? _syncButton;
    private Button? _trademarkImportButton;
    private bool _canEdit;
    /// <summary>
    /// Holds the header create button and the sidebar create and export buttons, all tied to edit
    /// rights.
    /// </summary>
    private readonly List<Button> _createButtons = [];
    private readonly string? _route;
    private readonly TextBox _customer = new() { Width = 145, PlaceholderText = Locales.Current.Archive.Customer };
    private readonly TextBox _name = new() { Width = 205, PlaceholderText = Locales.Current.Archive.Equipment };
    private readonly ComboBox _status = new() { Width = 105, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _manager = new() { Width = 125, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _sort = new() { Width = 115, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly DateTimePicker _start = new() { Width = 122, ShowCheckBox = true };
    private readonly DateTimePicker _end = new() { Width = 122, ShowCheckBox = true };
    private readonly FlowLayoutPanel _tabs = new() { Dock = DockStyle.Top, Height = 46, WrapContents = false, AutoScroll = true, BackColor = Color.White };
    private readonly TableLayoutPanel _stats = new() { Dock = DockStyle.Top, Height = 112, ColumnCount = 5, BackColor = Color.Transparent };
    private readonly DataGridView _grid = new();
    private readonly ReferencePager _pager = new();
    private readonly Panel _list = new() { Dock = DockStyle.Fill, BackColor = ReferenceUi.Background };
    private readonly Panel _detail = new() { Dock = DockStyle.Fill, BackColor = ReferenceUi.Background, Visible = false };
    private readonly Label _error = new() { AutoSize = true, ForeColor = Color.FromArgb(192, 57, 43) };
    private IReadOnlyList<ArchiveCategory> _categories = [];
    private IReadOnlyList<ArchiveManagerOption> _managers = [];
    private IReadOnlyList<ArchiveRow> _rows = [];
    private IReadOnlyList<ArchiveFieldDefinition> _listFieldDefinitions = [];
    private long? _categoryId;
    private string _stat = Locales.Current.Archive.All;
    /// <summary>
    /// Paging starts at page 1 with 10 rows per page, and the pager's Changed event overwrites
    /// both.
    /// </summary>
    private int _page = 1, _limit = 10;
    private long _total;
    private long? _selectedId;
    /// <summary>
    /// Holds plain Button objects that are never added to a form; each one's Tag points at the
    /// matching stat card.
    /// </summary>
    private readonly Button[] _statButtons = new Button[5];
    private bool _loading, _reloadPending;
    /// <summary>
    /// Starts as a no-op so that resize events raised while the layout is still being built do
    /// nothing; BuildListView later swaps in the real routine.
    /// </summary>
    private Action _fitArchiveList = () => { };

    public ServiceArchivePage(ClientApi api, ClientUser user, string? route = null, Func<string, Task>? openRoute = null)
    { _api = api; _user = user; _openRoute = openRoute; _canEdit = user.RoleId == 1L; _route = route; Tag = Locales.Current.Common.Archive; BackColor = ReferenceUi.Background; Padding = new Padding(20);
        BuildListView(); Controls.Add(_detail); Controls.Add(_list);
        // Page and limit are stored before Reload so that the reload uses the values the pager
        // just reported.
        _pager.Changed += async (page, limit) => { _page = page; _limit = limit; await Reload(); };
    }

    private void BuildListView()
    {
        var header = ReferenceUi.Heading(Locales.Current.Archive.Title, Locales.Current.Archive.Subtitle, 72);
        var add = ReferenceUi.Button(Locales.Current.Archive.NewEquipment, true, 116); _createButtons.Add(add); add.Visible = _canEdit;
        add.Click += async (_, _) =>
        {
            // A null type means the selection was cancelled, so nothing is opened.
            var type = DocumentTypeManagementDialog.SelectType(_api, this, ZhTw.ZH_TW_2EA76B72, true);
            if (type is null) return;
            long typeId = type.Id;
            // If adapting the list layout to the chosen type throws a BusinessException, the error
            // is shown and the create form is not opened.
            try { await ApplyArchiveListLayoutToFitDocumentTypeAsync(typeId); }
            catch (BusinessException error) { Notify.Error(error.Message); return; }
            await OpenCreate(typeId);
        };
        ReferenceUi.Right(header, add);
        // Five equal 20% columns, one per status card.
        for (var i = 0; i < 5; i++) _stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20F));
        string[] titles = [Locales.Current.Archive.Total, Locales.Current.Archive.Valid, Locales.Current.Archive.ExpiresSoon, Locales.Current.Archive.Expired, Locales.Current.Archive.Scrapped];
        Color[] colors = [ReferenceUi.Blue, Color.FromArgb(29, 160, 106), Color.FromArgb(224, 151, 33), Color.FromArgb(222, 74, 69), Color.FromArgb(116, 128, 145)];
        for (var i = 0; i < 5; i++)
        {
            // The loop variable is shared by every iteration, so it is copied here; otherwise
            // every card's click handler would see the final value 5.
            var index = i;
            var card = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 10, 12), BackColor = Color.White, Cursor = Cursors.Hand, Padding = new Padding(16, 12, 8, 8) };
            var t = ReferenceUi.Text(titles[i], 9F, false, ReferenceUi.Muted); t.Location = new Point(16, 12);
            // The value label is named "value" so it can be found later by name and given the
            // card's count.
            var v = ReferenceUi.Text("--", 19F, true, colors[i]); v.Name = "value"; v.Location = new Point(16, 38);
            card.Controls.Add(t); card.Controls.Add(v);
            // The card and both of its labels are wired to the same handler, so a click anywhere
            // on the card selects that status.
            card.Click += async (_, _) => await SelectStatAsync(index);
            t.Click += async (_, _) => await SelectStatAsync(index);
            v.Click += async (_, _) => await SelectStatAsync(index);
            _stats.Controls.Add(card, i, 0);
            _statButtons[i] = new Button { Tag = card };
        }
        // Changing the sort goes back to page 1; Reload is started here without being awaited.
        _sort.Items.AddRange([Locales.Current.Archive.ByDate, Locales.Current.Archive.ExpiresSoon]); _sort.SelectedIndex = 0; _sort.SelectedIndexChanged += (_, _) => { _page = 1; Reload(); };
        var tabHost = new Panel { Dock = DockStyle.Top, Height = 48, BackColor = Color.White };
        _sort.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        tabHost.Controls.Add(_sort); tabHost.Controls.Add(_tabs);
        // Gives the sort box half of the width the tabs leave free, kept between 115 and 280. For
        // example, a 900 px host with 500 px of tabs gives 200, and 300 px of tabs gives 300,
        // which is capped at 280.
        tabHost.Resize += (_, _) => _sort.Width = Math.Max(115, Math.Min(280, (tabHost.Width - _tabs.Width) / 2));
        var filters = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Color.White, Padding = new Padding(12, 16, 8, 10) };
        var flow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, AutoScroll = false };
        _status.Items.AddRange([Locales.Current.Common.All, Locales.Current.Archive.Valid, Locales.Current.Archive.ExpiresSoon, Locales.Current.Archive.Expired, Locales.Current.Archive.Scrapped]); _status.SelectedIndex = 0;
        // The first manager entry carries a null value and stands for "all managers".
        _manager.Items.Add(new Option(null, Locales.Current.Common.All)); _manager.SelectedIndex = 0;
        // Both date pickers start unchecked, so neither shows a chosen date until the user ticks
        // it.
        _start.Checked = _end.Checked = false;
        _start.Format = _end.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
        _start.CustomFormat = _end.CustomFormat = "yyyy-MM-dd";
        var query = ReferenceUi.Button(Locales.Current.Archive.Query, true, 78); query.Click += (_, _) => { _page = 1; Reload(); };
        // Reset clears the text, selects the first entry in both combo boxes, unchecks both dates
        // and reloads from page 1.
        var reset = ReferenceUi.Button(Locales.Current.Common.Reset, false, 68); reset.Click += (_, _) => { _customer.Text = _name.Text = ""; _status.SelectedIndex = _manager.SelectedIndex = 0; _start.Checked = _end.Checked = false; _page = 1; Reload(); };
        Control[] controls = [new FilterFieldFrame(_customer), new FilterFieldFrame(_name), _start, ReferenceUi.DateRangeSeparator(), _end, _status, _manager, query, reset];
        foreach (var control in controls) control.Margin = new Padding(0, 0, 6, 6);
        query.Height = reset.Height = InputFieldHeight.Pixels(flow);
        _customer.TextAlign = _name.TextAlign = HorizontalAlignment.Center;
        flow.Controls.AddRange(controls);
        filters.Controls.Add(flow);
        // These handlers read the _fitArchiveList field each time they fire, so they pick up the
        // real routine assigned further down; the call just below still runs the no-op.
        flow.Resize += (_, _) => _fitArchiveList();
        ReferenceUi.ObserveWrappedFlow(flow, () => _fitArchiveList());
        filters.Resize += (_, _) => _fitArchiveList();
        _fitArchiveList();
        // The grid draws no scrollbars of its own; wheel input is passed on to the outer list
        // panel further down, so the whole page scrolls as one.
        ReferenceUi.Grid(_grid, 42); _grid.ScrollBars = ScrollBars.None;
        _grid.GridColor = Color.FromArgb(232, 236, 243); _grid.CellBorderStyle = DataGridViewCellBorderStyle.Single; _grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
        _grid.SizeChanged += (_, _) => _fitArchiveList(); _grid.CellPainting += ListGrid.PaintReferenceColumnLines;
        ReferenceUi.Empty(_grid, Locales.Current.Archive.Empty); _grid.CellClick += GridClick; _grid.CellDoubleClick += (_, _) => OpenSelected();
        var main = new Panel { Dock = DockStyle.Fill, BackColor = _grid.GridColor, Padding = new Padding(1), Margin = new Padding(0, 10, 0, 0) };
        main.Controls.Add(_grid);
        var side = new Panel { Dock = DockStyle.Right, Width = 168, BackColor = Color.White, Padding = new Padding(16) };
        var sidebar = BuildSidebar(); side.Controls.Add(sidebar);
        var content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(0, 12, 0, 0) };
        content.Controls.Add(main); content.Controls.Add(side);
        var body = new Panel { Dock = DockStyle.Top, BackColor = ReferenceUi.Background };
        _list.AutoScroll = true;
        _list.Controls.Add(body);
        _pager.Dock = DockStyle.Bottom;
        _pager.AutoScroll = false;
        _pager.WrapContents = true;
        // Docking is applied from the last-added control inward, so header ends up topmost,
        // followed by the stats, tabs and filters; _error sits below the pager, and content fills
        // whatever space is left.
        body.Controls.Add(content); body.Controls.Add(_pager); body.Controls.Add(filters); body.Controls.Add(tabHost); body.Controls.Add(_stats); body.Controls.Add(header); _error.Dock = DockStyle.Bottom; body.Controls.Add(_error);
        var fitting = false;
        _fitArchiveList = () => {
            // The width is never more than the panel's current width, and the height is never less
            // than the panel's current height. The minimum scroll size can therefore only add
            // vertical scrolling, once the scaled 789 height plus padding exceeds the visible
            // height.
            int width = Math.Min(ReferenceUi.VirtualWidth(789) + _list.Padding.Horizontal, _list.Width);
            int height = Math.Max(ReferenceUi.VirtualHeight(789) + _list.Padding.Vertical, _list.Height);
            // The minimum size is changed only when the target differs from the current size,
            // which avoids setting it again on every event.
            if (width != _list.Width || height != _list.Height)
                _list.AutoScrollMinSize = new Size(width, height);
            // FitStyle can resize controls and raise the same events that call this routine; the
            // flag stops that nested call, and finally clears it even if FitStyle throws.
            if (fitting) return;
            fitting = true;
            try { global::LayoutResourceSizing.FitStyle(_list); } finally { fitting = false; }
        };
        _list.Resize += (_, _) => _fitArchiveList();
        filters.SizeChanged += (_, _) => _fitArchiveList();
        _error.SizeChanged += (_, _) => _fitArchiveList();
        sidebar.Layout += (_, _) => _fitArchiveList();
        _grid.DataBindingComplete += (_, _) => _fitArchiveList();
        _grid.RowHeightChanged += (_, _) => _fitArchiveList();
        _pager.Layout += (_, _) => _fitArchiveList();
        _grid.MouseWheel += (_, e) => Notify.ForwardWheel(_list, e);
        _fitArchiveList();
    }

    private Control BuildSidebar()
    {
        // A top-down panel that grows and shrinks with its content, so its Layout event (hooked in
        // BuildListView) fires when buttons are shown or hidden.
        var panel = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = false };
        panel.Controls.Add(ReferenceUi.Text(Locales.Current.Archive.Category, 11F, true));
        var current = ReferenceUi.Text("--", 19F, true, ReferenceUi.Blue); current.Name = "currentCategory"; current.Margin = new Padding(0, 12, 0, 16); panel.Controls.Add(current);
        panel.Controls.Add(ReferenceUi.Text(Locales.Current.Archive.Operations, 11F, true));
        // Creating from the sidebar needs a selected category; without one a message is shown and
        // nothing opens.
        var create = ReferenceUi.Button(Locales.Current.Archive.NewEquipment, true, 136); create.Visible = _canEdit; create.Click += async (_, _) => { if (_categoryId is not long id) { ShowMessage(Locales.Current.Archive.CategoryRequired); return; } await OpenCreate(id); }; panel.Controls.Add(create); _createButtons.Add(create);
        // Hidden at first; Categories shows it only for an editor whose selected root category has
        // the hard-coded purchase name.
        _trademarkImportButton = ReferenceUi.Button("批量导入商标采购", false, 136);
        _trademarkImportButton.Visible = false;
        _trademarkImportButton.Click += async (_, _) =>
        { if (_categoryId is not long id) { ShowMessage(Locales.Current.Archive.CategoryRequired); return; } await ImportCurrentExcel(id); };
        panel.Controls.Add(_trademarkImportButton);
        var export = ReferenceUi.Button(Locales.Current.Archive.ExportCurrent, false, 136); export.Visible = _canEdit; export.Click += async (_, _) => await Export(); panel.Controls.Add(export); _createButtons.Add(export);
        // The sync button is always created, but its visibility is later set by Categories under
        // the same purchase rule as the import button.
        _syncButton = ReferenceUi.Button(Locales.Current.Archive.SyncModule, false, 136); _syncButton.Click += async (_, _) => await SyncExampleModuleAsync(); panel.Controls.Add(_syncButton);
        var catalog = ReferenceUi.Button(Locales.Current.Archive.EditCatalog, false, 136); catalog.Click += async (_, _) => await OpenRootedPanel(AdminCatalogPage.CategoryRoute, Locales.Current.Archive.EditCatalog); panel.Controls.Add(catalog);
        // Gives every sidebar button the same bottom gap; the create button then gets an extra top
        // gap to separate it from the heading above.
        foreach (var button in panel.Controls.OfType<Button>()) button.Margin = new Padding(0, 0, 0, 15);
        create.Margin = new Padding(0, 12, 0, 15);
        return panel;
    }

    /// <summary>
    /// Reads the first "id" parameter that parses as a number from a route's query string. For
    /// example, "archive?id=42&amp;x=1" gives 42. A route without '?' or with "id=abc" gives null,
    /// and the key must match "id" exactly.
    /// </summary>
    private static long? QueryId(string? route)
    {
        if (string.IsNullOrWhiteSpace(route)) return null;
        foreach (var part in (route.Split('?', 2).ElementAtOrDefault(1) ?? "").Split('&'))
        {
            var item = part.Split('=', 2);
            if (item.Length == 2 && item[0] == "id" && long.TryParse(item[1], out var id)) return id;
        }
        return null;
    }

    private void Categories()
    {
        // Only categories with ParentId 0 become tabs.
        _tabs.Controls.Clear();
        var roots = _categories.Where(c => c.ParentId == 0).ToList();
        // If the current id is not one of the roots, the first root is chosen instead; with no
        // roots at all, All is true and the id becomes null.
        if (roots.All(c => c.Id != _categoryId)) _categoryId = roots.FirstOrDefault()?.Id;
        // The purchase buttons depend both on edit rights and on the selected root's name exactly
        // matching the literal, so renaming the category hides them.
        var purchase = _canEdit && roots.Any(category => category.Id == _categoryId && category.Name == "设备采购");
        if (_syncButton is not null) _syncButton.Visible = purchase;
        if (_trademarkImportButton is not null) _trademarkImportButton.Visible = purchase;
        foreach (var item in roots)
        {
            var id = item.Id;
            // The tab width grows by 18 px per character plus 32, with a floor of 72: a
            // four-character name gives 104, and a two-character name gives 68, which is raised to
            // 72.
            var b = ReferenceUi.Button(item.Name, item.Id == _categoryId, Math.Max(72, item.Name.Length * 18 + 32));
            // Selecting a tab stores its id in a copied local, goes back to page 1, restyles the
            // tabs and reloads.
            b.Click += (_, _) => { _categoryId = id; _page = 1; UpdateTabs(); Reload(); };
            _tabs.Controls.Add(b);
        }
    }

    private void Columns()
    {
        // The data source is cleared before the columns are removed, so the grid does not
        // regenerate columns from the old table.
        _grid.DataSource = null; _grid.Columns.Clear();
        var table = new DataTable();
        foreach (var definition in _listFieldDefinitions.OrderBy(field => field.SortOrder))
        {
            // Each column name is built from the field key, so two definitions with the same key
            // would make DataTable.Columns.Add throw.
            var property = "DocumentField_" + definition.Key;
            table.Columns.Add(property);
            ReferenceUi.Column(_grid, property, definition.Label, 100F, 65);
            // The definition is kept in the column's Tag so that cell handlers can find the field
            // behind a clicked column.
            _grid.Columns[property]!.Tag = definition;
            if (definition.Key == "DeviceName") _grid.Columns[property]!.DefaultCellStyle.ForeColor = ReferenceUi.Blue;
        }
        foreach (var item in _rows)
        {
            var row = table.NewRow();
            // Cells follow these rules in order: the Preview attachment field shows the computed
            // status; a blank DeviceName shows the Unnamed text; any other key missing from the
            // row shows None, while a key that is present keeps its value even if it is empty.
            foreach (var definition in _listFieldDefinitions)
                row["DocumentField_" + definition.Key] = definition.Kind == DocumentFieldKind.Attachment && definition.Key == "Preview"
                    ? Status(item)
                    : definition.Key == "DeviceName" && string.IsNullOrWhiteSpace(item.ListFieldValues.GetValueOrDefault(definition.Key))
                        ? Locales.Current.Common.Unnamed
                        : item.ListFieldValues.GetValueOrDefault(definition.Key, Locales.Current.Common.None);
            table.Rows.Add(row);
        }
        _grid.DataSource = table; _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
    }

    /// <summary>
    /// Works out a row's status. Scrapped wins first. An unparseable or null end time counts as
    /// Valid. An end before today is Expired, and an end falling today is not. If RemindMonths is
    /// positive and today is within that many months of the end, the row is ExpiresSoon; for
    /// example, an end 10 days away with a one-month reminder gives ExpiresSoon.
    /// </summary>
    private static string Status(ArchiveRow row) => row.Status == Locales.Current.Archive.Scrapped
        ? Locales.Current.Archive.Scrapped
        : DateTime.TryParse(row.ServiceEndTime, out var end)
            ? (end.Date - DateTime.Today).TotalDays < 0
                ? Locales.Current.Archive.Expired
                : row.RemindMonths > 0 && DateTime.Today >= end.Date.AddMonths(-row.RemindMonths)
                    ? Locales.Current.Archive.ExpiresSoon
                    : Locales.Current.Archive.Valid
            : Locales.Current.Archive.Valid;

    /// <summary>
    /// Scrapped, and any text that is not one of the three named statuses, falls through to the
    /// default ink color.
    /// </summary>
    private static Color StatusColor(string status) => status == Locales.Current.Archive.ExpiresSoon ? Color.FromArgb(209, 139, 30) : status == Locales.Current.Archive.Expired ? Color.FromArgb(218, 70, 68) : status == Locales.Current.Archive.Valid ? Color.FromArgb(27, 151, 100) : ReferenceUi.Ink;
}
