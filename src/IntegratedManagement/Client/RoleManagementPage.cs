/*
 * A WinForms page that lists roles from ClientApi one page at a time, with keyword search, paging
 * and per-row links to edit a role, configure its permissions or delete it. Each action that
 * changes data or paging ends in LoadRolesAsync, which rebinds the grid and refreshes the stat
 * labels and pager buttons. _page and _totalCount are the state shared between the pager handlers
 * and that loader. Layout height is recomputed through _fitContent, which does nothing until
 * SystemWorkspaceUi.Mount supplies the real delegate.
 */
using System.ComponentModel;
using System.Linq;

namespace IntegratedManagement.Client;

internal sealed class RoleManagementPage : UserControl
{
    private readonly ClientApi _api;
    private readonly TextBox _keyword = new();
    private readonly DataGridView _grid = new();
    private readonly Label _total = new();
    private readonly Label _roleTotal = new();
    private readonly Label _enabledRoles = new();
    private readonly Label _permissionNodes = new();
    private readonly Label _currentPage = new();
    private readonly Button _previous = new();
    private readonly Button _next = new();
    /// <summary>
    /// One-based page number; search, reset and the Enter key set it back to 1 before loading.
    /// </summary>
    private int _page = 1;
    private const int PageSize = 10;
    /// <summary>
    /// Total reported by the server for the current keyword; the pager checks its bounds against
    /// this, not against the rows shown.
    /// </summary>
    private long _totalCount;
    /// <summary>
    /// Starts as a no-op so that resize and wrap callbacks firing during construction, before Mount
    /// assigns the real delegate, have no effect.
    /// </summary>
    private Action _fitContent = () => { };

    public RoleManagementPage(ClientApi api)
    {
        _api = api;

        var filters = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 42,
            WrapContents = true,
            AutoScroll = false,
            Padding = new Padding(0, 6, 0, 4)
        };
        _keyword.PlaceholderText = "角色名称";
        _keyword.Width = 250;
        // Enter starts a new search from page 1, so an earlier page number can't point past the
        // filtered results.
        _keyword.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter)
            {
                _page = 1;
                await LoadRolesAsync();
            }
        };
        var search = new Button { Text = "查询", Width = 72, Height = 30 };
        search.Click += async (_, _) =>
        {
            _page = 1;
            await LoadRolesAsync();
        };
        var reset = new Button { Text = "重置", Width = 72, Height = 30 };
        reset.Click += async (_, _) =>
        {
            _keyword.Clear();
            _page = 1;
            await LoadRolesAsync();
        };
        filters.Controls.AddRange([_keyword, search, reset]);
        filters.Resize += (_, _) =>
        {
            // The filter bar's height is recomputed on resize and when its wrapping changes, then
            // the page is refitted so the taller or shorter bar is accounted for.
            filters.Height = ReferenceUi.WrappedFlowHeight(filters, 38);
            _fitContent();
        };
        ReferenceUi.ObserveWrappedFlow(filters, () =>
        {
            filters.Height = ReferenceUi.WrappedFlowHeight(filters, 38);
            _fitContent();
        });
        filters.Height = ReferenceUi.WrappedFlowHeight(filters, 38);
        var gridHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(12) };
        _grid.Dock = DockStyle.Fill;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.ReadOnly = true;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.BackgroundColor = Color.White;
        _grid.BorderStyle = BorderStyle.None;
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(249, 250, 252);
        _grid.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
        _grid.RowTemplate.Height = 40;
        AddColumn("id", "ID", 76);
        AddColumn("name", "角色名称", 150);
        AddColumn("code", "角色编码", 140);
        AddColumn("description", "描述", 330);
        AddColumn("createTime", "创建时间", 120);
        AddColumn("status", "状态", 72);
        // All three action columns depend on the same role:perm check; without it only the six
        // data columns exist and no op_ column can be clicked.
        if (_api.CanManage("role:perm"))
        {
            AddColumn("op_edit", "编辑", 58, ReferenceUi.Blue);
        }
        if (_api.CanManage("role:perm"))
        {
            AddColumn("op_permissions", "配置权限", 90, ReferenceUi.Blue);
        }
        if (_api.CanManage("role:perm"))
        {
            AddColumn("op_delete", "删除", 58, Color.IndianRed);
        }
        // Only status cells of real rows are rewritten: an int 1 shows 启用, any other int shows 禁用,
        // and non-int values are left as they are.
        _grid.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0 || _grid.Columns[e.ColumnIndex].DataPropertyName != "status")
            {
                return;
            }

            if (e.Value is int status)
            {
                e.Value = status == 1 ? "启用" : "禁用";
            }
        };
        _grid.CellContentClick += async (_, e) =>
        {
            // Header clicks (row index -1) and rows not bound to a ManagedRole are ignored.
            if (e.RowIndex < 0 || _grid.Rows[e.RowIndex].DataBoundItem is not ManagedRole role)
            {
                return;
            }

            // Dispatch is by column Name; data columns get no Name from AddColumn, so clicks on
            // them match no case.
            switch (_grid.Columns[e.ColumnIndex].Name)
            {
                case "op_edit":
                    await LoadRoleFormAsync(role);
                    break;
                case "op_permissions":
                    await LoadRolePermissionsAsync(role);
                    break;
                case "op_delete":
                    await DeleteRoleAsync(role);
                    break;
            }
        };

        _previous.Text = "上一页";
        _previous.Size = new Size(76, 30);
        _previous.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _next.Text = "下一页";
        _next.Size = new Size(76, 30);
        _next.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _previous.Click += async (_, _) =>
        {
            if (_page > 1)
            {
                _page--;
                await LoadRolesAsync();
            }
        };
        _next.Click += async (_, _) =>
        {
            // For example, with 25 roles, page 2 gives 20 < 25 and moves on, while page 3 gives
            // 30, which is not below 25, so nothing happens.
            if (_page * PageSize < _totalCount)
            {
                _page++;
                await LoadRolesAsync();
            }
        };
        var pager = new Panel { Dock = DockStyle.Bottom, Height = 44 };
        _total.AutoSize = true;
        _total.Location = new Point(4, 14);
        // The buttons are right-aligned by hand on each resize: next flush with the right edge and
        // previous 8 pixels to its left.
        pager.Resize += (_, _) =>
        {
            _next.Location = new Point(pager.ClientSize.Width - _next.Width, 6);
            _previous.Location = new Point(_next.Left - _previous.Width - 8, 6);
        };
        pager.Controls.AddRange([_total, _previous, _next]);

        SystemWorkspaceUi.Grid(_grid, 39);
        // Scroll bars are off because _fitContent sizes the page to all visible rows instead.
        _grid.ScrollBars = ScrollBars.None;
        gridHost.Padding = Padding.Empty;
        gridHost.Controls.Add(_grid);
        gridHost.Controls.Add(pager);
        gridHost.Controls.Add(filters);

        var table = SystemWorkspaceUi.Section("新增或编辑角色；角色与权限不直接绑定，权限绑定菜单或接口；用户把角色配置为菜单权限和按钮权限", gridHost, [
            RolePermissionUi.Apply(SystemWorkspaceUi.Command("添加角色", () => LoadRoleFormAsync(), true, 105), _api.CanManage("role:perm")),
            SystemWorkspaceUi.Command("刷新", () => LoadRolesAsync(), width: 76)
        ]);
        var hero = SystemWorkspaceUi.Hero("角色权限配置", "新增或编辑角色；角色与权限不直接绑定，权限绑定菜单或接口；用户把角色配置为菜单权限和按钮权限", "系统管理 / 角色管理", [
            SystemWorkspaceUi.Command("菜单配置菜单", () => LoadRolesAsync(), width: 105),
            RolePermissionUi.Apply(SystemWorkspaceUi.Command("添加角色", () => LoadRoleFormAsync(), true, 105), _api.CanManage("role:perm"))
        ]);
        var stats = SystemWorkspaceUi.Stats([
            ("角色总数", "当前查询", _roleTotal),
            ("启用角色", "当前页", _enabledRoles),
            ("权限节点", "菜单树", _permissionNodes),
            ("当前页", "每页10条", _currentPage)
        ]);

        // The height is 125 plus the filter bar, pager, header and visible rows; for example, a
        // 42-pixel filter bar, 44-pixel pager, 39-pixel header and ten 40-pixel rows give 125 + 42
        // + 44 + 39 + 400 = 650.
        _fitContent = SystemWorkspaceUi.Mount(this, table, hero, stats, 0,
            () => 125 + filters.Height + pager.Height + _grid.ColumnHeadersHeight + _grid.Rows.Cast<DataGridViewRow>().Where(row => row.Visible).Sum(row => row.Height));
        // Refitting after rebinding and after any change in row count makes the page grow or
        // shrink with the data.
        _grid.DataBindingComplete += (_, _) => _fitContent();
        _grid.RowsAdded += (_, _) => _fitContent();
        _grid.RowsRemoved += (_, _) => _fitContent();

        Load += async (_, _) =>
        {
            // Roles load first; a failure fetching the menu tree only puts 待加载 in the node stat
            // and leaves the grid alone.
            await LoadRolesAsync();
            try
            {
                var menus = await _api.GetRoleMenuTreeAsync();
                _permissionNodes.Text = MenuNodeCount(menus).ToString("N0");
            }
            catch (Exception)
            {
                _permissionNodes.Text = "待加载";
            }
        };
    }

    private async Task LoadRolesAsync()
    {
        try
        {
            // Uses the current keyword and _page; a missing Pagination makes the total 0, which
            // disables the next button.
            var result = await _api.GetManagedRolesAsync(_keyword.Text, _page, PageSize);
            _grid.DataSource = result.Data;
            _totalCount = result.Pagination?.Total ?? 0;
            _roleTotal.Text = _totalCount.ToString("N0");
            // Counts enabled roles only among the rows on this page, not across the whole query.
            _enabledRoles.Text = result.Data.Count(role => role.Status == 1).ToString("N0");
            _currentPage.Text = _page.ToString();
            _total.Text = $"共 {_totalCount:N0} 条，第 {_page} 页";
            _previous.Enabled = _page > 1;
            _next.Enabled = _page * PageSize < _totalCount;
        }
        catch (Exception ex)
        {
            // On failure the grid and labels keep their previous contents.
            MainForm.Error("角色管理加载失败", ex.Message);
        }
    }

    private void AddColumn(string name, string header, int width, Color? linkColor = null)
    {
        // Without linkColor the column is a text column bound through DataPropertyName; with it
        // the column is an unbound link column, found by Name, that shows the same header text in
        // every row.
        if (linkColor is null)
        {
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = name,
                HeaderText = header,
                Width = width,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
        }
        else
        {
            var column = new DataGridViewLinkColumn
            {
                Name = name,
                HeaderText = name == "op_edit" ? "权限" : "操作",
                Width = width,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None
            };
            _grid.Columns.Add(column);
            // Mono's link column reaches for its grid when these are set, so they follow the Add.
            column.Text = header;
            column.UseColumnTextForLinkValue = true;
            // All link states share one colour and visited state isn't tracked, so a link looks
            // the same after it is clicked.
            column.LinkColor = column.ActiveLinkColor = column.VisitedLinkColor = linkColor.Value;
            column.TrackVisitedState = false;
            column.LinkBehavior = LinkBehavior.HoverUnderline;
        }
    }

    private async Task LoadRoleFormAsync(ManagedRole? role = null)
    {
        // Checked here as well because the 添加角色 commands call this method directly rather than
        // through a grid column.
        if (!_api.CanManage("role:perm")) return;
        // A null role opens the dialog for a new role; the dialog is disposed when the method
        // exits.
        using var form = new ManagedRoleDialog(role);
        if (form.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        try
        {
            // The list reloads only after a successful save; on failure the error is shown and the
            // grid stays as it was.
            await _api.SaveManagedRoleAsync(form.Value);
            await LoadRolesAsync();
        }
        catch (Exception ex)
        {
            MainForm.Error("保存角色失败", ex.Message);
        }
    }

    private async Task DeleteRoleAsync(ManagedRole role)
    {
        // The check short-circuits, so without permission the confirmation box never appears.
        if (!_api.CanManage("role:perm")
            || MessageBox.Show(this, $"确认删除角色「{role.Name}」吗？", "角色管理", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        try
        {
            await _api.DeleteManagedRoleAsync(role.Id);
            await LoadRolesAsync();
        }
        catch (Exception ex)
        {
            MainForm.Error("删除角色失败", ex.Message);
        }
    }

    private async Task LoadRolePermissionsAsync(ManagedRole role)
    {
        if (!_api.CanManage("role:perm")) return;
        try
        {
            // Both the menu tree and the role's permissions are fetched before the dialog opens;
            // if either call fails, no dialog is shown and the error is reported.
            var menus = await _api.GetRoleMenuTreeAsync();
            var permissions = await _api.GetRolePermissionsAsync(role.Id);
            using var form = new RolePermissionsDialog(menus, permissions);
            if (form.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            await _api.SaveRolePermissionsAsync(role.Id, form.Value);
            await LoadRolesAsync();
        }
        catch (Exception ex)
        {
            MainForm.Error("角色权限加载失败", ex.Message);
        }
    }

    /// <summary>
    /// Counts recursively, with one for each node plus its descendants; two top-level menus, one of
    /// them with three children, give 5, and an empty list gives 0.
    /// </summary>
    internal static int MenuNodeCount(IEnumerable<RoleMenuNode> menus)
        => menus.Sum(menu => 1 + MenuNodeCount(menu.Children));
}
