/*
 * Shows a paged, filterable list of positions from ClientApi, with add, edit and delete actions
 * that need the PositionAdd permission. The constructor builds the hero, filter bar, grid, pager
 * and stat cards. The keyword box, search, reset, page-size, previous and next controls all end in
 * LoadAsync, and each sets _page first. On Load the departments are fetched before the first
 * LoadAsync, so the combo box positions line up with _departments. EditAsync and DeleteAsync call
 * the API and then reload the current page.
 */
namespace IntegratedManagement.Client;

internal sealed class PositionPage : UserControl
{
    private readonly ClientApi _api;
    private readonly TextBox _keyword = new();
    private readonly ComboBox _department = new();
    private readonly DataGridView _grid = new();
    private readonly Label _total = new();
    private readonly Label _positionTotal = new();
    private readonly Label _departmentCount = new();
    private readonly Label _describedCount = new();
    private readonly Label _pageNumber = new();
    /// <summary>
    /// Filled once on Load. Entry i here matches combo item i+1, because item 0 is the
    /// all-departments entry.
    /// </summary>
    private IReadOnlyList<DepartmentItem> _departments = Array.Empty<DepartmentItem>();
    /// <summary>
    /// _page is 1-based. _totalCount is the server's total across all pages, which the Next button
    /// and LoadAsync use to decide whether another page exists.
    /// </summary>
    private int _page = 1, _pageSize = 10; private long _totalCount;
    private readonly Button _previous = new();
    private readonly Button _next = new();

    public PositionPage(ClientApi api)
    {
        _api = api; BackColor = Color.FromArgb(244, 246, 249);
        var hero = SystemWorkspaceUi.Hero(FrontUi.Strings.PositionTitle, FrontUi.Strings.PositionSubtitle, FrontUi.Strings.PositionTip,
            SystemWorkspaceUi.Command(FrontUi.Strings.PositionReset, () => LoadAsync(), false, 105),
            RolePermissionUi.Apply(SystemWorkspaceUi.Command(FrontUi.Strings.PositionAdd, () => EditAsync(), true, 105), _api.CanManagePermission(PermissionCodes.PositionAdd)));
        var filters = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 42, WrapContents = true, AutoScroll = false, Padding = new Padding(0, 6, 0, 4) };
        _keyword.PlaceholderText = FrontUi.Strings.PositionKeyword; _keyword.Width = 250;
        // Enter searches from page 1, so a narrower filter never asks for a page past its end.
        _keyword.KeyDown += async (_, e) => { if (e.KeyCode is Keys.Enter) { _page = 1; await LoadAsync(); } };
        _department.DropDownStyle = ComboBoxStyle.DropDownList; _department.Width = 180;
        var search = new Button { Text = FrontUi.Strings.CustomerSearch, Width = 72, Height = 30 }; search.Click += async (_, _) => { _page = 1; await LoadAsync(); };
        var reset = new Button { Text = FrontUi.Strings.CustomerReset, Width = 72, Height = 30 };
        // Item 0 is selected only if the combo has items, since a failed department load leaves it
        // empty.
        reset.Click += async (_, _) => { _keyword.Clear(); if (_department.Items.Count > 0) _department.SelectedIndex = 0; _page = 1; await LoadAsync(); };
        filters.Controls.AddRange(new Control[] { _keyword, _department, search, reset });
        // Sets the filter panel's height from its wrapped rows whenever its width or contents
        // change, so wrapped controls are not clipped.
        void LayoutFilters()
        {
            filters.Height = ReferenceUi.WrappedFlowHeight(filters, 38);
        }
        filters.Resize += (_, _) => LayoutFilters();
        ReferenceUi.ObserveWrappedFlow(filters, LayoutFilters);
        LayoutFilters();
        var table = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(12) };
        _grid.Dock = DockStyle.Fill; _grid.AllowUserToAddRows = false; _grid.AllowUserToDeleteRows = false; _grid.ReadOnly = true; _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; _grid.MultiSelect = false; _grid.BackgroundColor = Color.White;
        _grid.BorderStyle = BorderStyle.None; _grid.EnableHeadersVisualStyles = false; _grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(249, 250, 252);
        _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei UI", 9, FontStyle.Bold); _grid.RowTemplate.Height = 40;
        // The DataPropertyName values must match PositionItem property names, because the grid is
        // bound to result.Data.
        Text_("Id", FrontUi.Strings.PositionGridCode, 78); Text_("Name", FrontUi.Strings.PositionGridName, 190); Text_("DepartmentName", FrontUi.Strings.PositionGridDepartment, 180);
        Text_("Description", FrontUi.Strings.PositionGridDescription, 420);
        // The Edit and Delete columns are hidden without PositionAdd. EditAsync and DeleteAsync
        // check the permission again.
        _grid.Columns.Add(new DataGridViewButtonColumn
        {
            Name = "Edit",
            Visible = _api.CanManagePermission(PermissionCodes.PositionAdd),
            HeaderText = FrontUi.Strings.SystemRolePermissions,
            Text = FrontUi.Strings.SystemRolePermissions,
            UseColumnTextForButtonValue = true,
            Width = 62
        });
        _grid.Columns.Add(new DataGridViewButtonColumn
        {
            Name = "Delete",
            Visible = _api.CanManagePermission(PermissionCodes.PositionAdd),
            HeaderText = FrontUi.Strings.CommonDelete,
            Text = FrontUi.Strings.CommonDelete,
            UseColumnTextForButtonValue = true,
            Width = 62
        });
        _grid.CellContentClick += async (_, e) =>
        {
            // RowIndex -1 is the header row and is skipped. Only rows bound to a PositionItem
            // react.
            if (e.RowIndex >= 0 && _grid.Rows[e.RowIndex].DataBoundItem is PositionItem position)
            {
                if (_grid.Columns[e.ColumnIndex].Name == "Edit") await EditAsync(position);
                if (_grid.Columns[e.ColumnIndex].Name == "Delete") await DeleteAsync(position);
            }
        };
        SystemWorkspaceUi.Grid(_grid, 39);
        var pager = new Panel { Dock = DockStyle.Bottom, Height = 44 }; _total.AutoSize = true; _total.Location = new Point(4, 14);
        var pageSize = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 82, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        pageSize.Items.AddRange(new object[] { FrontUi.Strings.CommonTenPagination, "20 条/页", "50 条/页", "100 条/页" }); pageSize.SelectedIndex = 0;
        // Index 0 maps to 10, 1 to 20, 2 to 50, and anything else to 100. The page goes back to 1:
        // for example, page 5 at 10 per page is items 41–50, but with 50 total items at 50 per
        // page only page 1 exists.
        pageSize.SelectedIndexChanged += async (_, _) => { _pageSize = pageSize.SelectedIndex switch { 0 => 10, 1 => 20, 2 => 50, _ => 100 }; _page = 1; await LoadAsync(); };
        _previous.Text = FrontUi.Strings.CustomerPrev; _previous.Size = new Size(76, 30); _previous.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _next.Text = FrontUi.Strings.CustomerNext; _next.Size = new Size(76, 30); _next.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _previous.Click += async (_, _) => { if (_page > 1) { _page--; await LoadAsync(); } };
        // On page 2 with size 10 and a total of 25, 20 < 25 lets the user move to page 3. On page
        // 3, 30 < 25 fails and the click does nothing.
        _next.Click += async (_, _) => { if (_page * _pageSize < _totalCount) { _page++; await LoadAsync(); } };
        pager.Controls.AddRange(new Control[] { _total, pageSize, _previous, _next });
        // Right-aligns Next, puts Previous 8 pixels to its left and the page-size box 14 pixels
        // left of that. It runs on every pager resize.
        void LayoutPager()
        {
            _next.Location = new Point(pager.ClientSize.Width - _next.Width, 6);
            _previous.Location = new Point(_next.Left - _previous.Width - 8, 6);
            pageSize.Location = new Point(_previous.Left - pageSize.Width - 14, 6);
        }
        pager.Resize += (_, _) => LayoutPager();
        table.Padding = Padding.Empty;
        // WinForms docks controls in reverse order of adding. Filters dock to the top and the
        // pager to the bottom first, so the grid's Fill takes only the space left over.
        table.Controls.Add(_grid); table.Controls.Add(pager); table.Controls.Add(filters);
        var section = SystemWorkspaceUi.Section(FrontUi.Strings.PositionSubtitle, table,
            RolePermissionUi.Apply(SystemWorkspaceUi.Command(FrontUi.Strings.PositionAdd, () => EditAsync(), true, 105), _api.CanManagePermission(PermissionCodes.PositionAdd)),
            SystemWorkspaceUi.Command(FrontUi.Strings.CommonRefresh, () => LoadAsync(), false, 76));
        var stats = SystemWorkspaceUi.Stats((FrontUi.Strings.PositionStat_, FrontUi.Strings.PositionStatDescription, _positionTotal),
            (FrontUi.Strings.PositionStatDepartment, FrontUi.Strings.PositionStatDepartmentDescription, _departmentCount), (FrontUi.Strings.PositionStatStatus, FrontUi.Strings.PositionStatStatusDescription, _describedCount), (FrontUi.Strings.PositionStat, FrontUi.Strings.PositionStatPageDescription, _pageNumber));
        SystemWorkspaceUi.Mount(this, section, hero, stats);
        // Departments load before LoadAsync because it indexes _departments by combo position. If
        // the load fails, the combo stays empty with SelectedIndex -1, and LoadAsync still runs
        // without a department filter.
        Load += async (_, _) => { try { _departments = await _api.GetDepartmentsAsync(); _department.Items.Add(FrontUi.Strings.PositionAllDepartments); _department.Items.AddRange(_departments.Select(x => x.Name).Cast<object>().ToArray()); _department.SelectedIndex = 0; } catch (Exception ex) { MainForm.Message(FrontUi.Strings.PositionDepartmentLoadFailed, ex.Message); } await LoadAsync(); };
    }

    private async Task LoadAsync()
    {
        try
        {
            // Index 0 (all departments) and -1 (empty combo) send null. Index n sends
            // _departments[n-1].Id.
            var result = await _api.GetPositionsAsync(_keyword.Text, _department.SelectedIndex <= 0 ? null : _departments[_department.SelectedIndex - 1].Id, _page, _pageSize);
            // A response without pagination counts as a total of 0, which disables Next.
            _grid.DataSource = result.Data; _totalCount = result.Pagination?.Total ?? 0;
            _positionTotal.Text = _totalCount.ToString("N0");
            _departmentCount.Text = _departments.Count.ToString("N0");
            // Counts described positions on the current page only, not across all pages.
            _describedCount.Text = result.Data.Count(x => !string.IsNullOrWhiteSpace(x.Description)).ToString("N0");
            _pageNumber.Text = _page.ToString();
            _total.Text = $"{FrontUi.Strings.CustomerTotal}{_totalCount:N0} {FrontUi.Strings.CustomerUnit}，{FrontUi.Strings.CustomerPage}{_page}{FrontUi.Strings.CustomerPageUnit}";
            // The enabled states use the same tests as the Previous and Next click handlers.
            _previous.Enabled = _page > 1;
            _next.Enabled = _page * _pageSize < _totalCount;
        }
        catch (Exception e) { MainForm.Message(FrontUi.Strings.CommonError, e.Message); }
    }

    /// <summary>
    /// A null position opens the dialog for a new position. Both Add buttons call it with no
    /// argument.
    /// </summary>
    private async Task EditAsync(PositionItem? position = null)
    {
        if (!_api.CanManagePermission(PermissionCodes.PositionAdd)) return;
        using var dialog = new PositionEditDialog(_departments, position);
        // Cancelling returns without an API call. A successful save reloads the same page with its
        // filters.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try { await _api.SavePositionAsync(dialog.Value); await LoadAsync(); } catch (Exception e) { MainForm.Message(FrontUi.Strings.CommonSaveFailed, e.Message); }
    }

    private async Task DeleteAsync(PositionItem position)
    {
        // Without permission no confirmation appears. Any answer other than Yes cancels the
        // delete.
        if (!_api.CanManagePermission(PermissionCodes.PositionAdd) || MessageBox.Show(this, string.Concat(FrontUi.Strings.PositionDeleteConfirm, position.Name, FrontUi.Strings.OrderDeleteConfirmSuffix), FrontUi.Strings.CommonConfirm, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try { await _api.DeletePositionAsync(position.Id); await LoadAsync(); } catch (Exception e) { MainForm.Message(FrontUi.Strings.PositionDeleteFailed, e.Message); }
    }

    /// <summary>
    /// Adds a bound, non-sortable text column. Row order therefore comes only from the server's
    /// response.
    /// </summary>
    private void Text_(string name, string header, int width) =>
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = name, HeaderText = header, Width = width, SortMode = DataGridViewColumnSortMode.NotSortable });
}
