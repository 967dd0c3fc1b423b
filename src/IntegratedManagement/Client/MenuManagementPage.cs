/*
 * Shows the server's managed menu tree and lets a user with the edit right add, edit and delete
 * menus. LoadAsync fetches the tree, fills the stat labels, rebuilds the nodes in sort order and
 * restores the earlier selection by id. ShowSelection then fills the depth and details from the
 * ManagedMenuNode tagged on the selected node. EditAsync and DeleteAsync are reached from the
 * toolbar, the right-click menu and a double-click, and each reloads the tree after a successful
 * call.
 */
namespace IntegratedManagement.Client;

/// <summary>
/// Menu management: the menu tree, with adding a top-level or child menu, editing, deleting and
/// uploading a menu icon. Changes need the manage right of the system module.
/// </summary>
internal sealed class MenuManagementPage : UserControl
{
    private readonly ClientApi _api;
    private readonly TreeView _tree = new() { Dock = DockStyle.Fill, FullRowSelect = true, HideSelection = false, BorderStyle = BorderStyle.None, ItemHeight = 30, Indent = 20 };
    /// <summary>
    /// _total, _enabled and _roots are set by LoadAsync; _depth is set by ShowSelection.
    /// </summary>
    private readonly Label _total = new(), _enabled = new(), _roots = new(), _depth = new();
    private readonly Label _details = ReferenceUi.Text("", 9, false, ReferenceUi.Muted);
    /// <summary>
    /// The last loaded top-level menus, with their nested children; EditAsync builds its parent
    /// list from this, so that list is only as fresh as the last load.
    /// </summary>
    private IReadOnlyList<ManagedMenuNode> _menus = [];
    private bool _loading;

    public MenuManagementPage(ClientApi api)
    {
        _api = api;
        var shell = new Panel { Padding = new Padding(12), BackColor = Color.White };
        _details.Dock = DockStyle.Bottom; _details.AutoSize = false; _details.Height = 48;
        shell.Controls.Add(_tree); shell.Controls.Add(_details);
        _tree.AfterSelect += (_, _) => ShowSelection();
        // EditAsync returns at once without the edit right, so a double-click does nothing for a
        // read-only user.
        _tree.NodeMouseDoubleClick += async (_, e) => { if (e.Node?.Tag is ManagedMenuNode menu) await EditAsync(menu); };
        _tree.NodeMouseClick += (_, e) =>
        {
            // The context menu opens only for a right-click on a menu node, and only with the edit
            // right.
            if (e.Button != MouseButtons.Right || e.Node?.Tag is not ManagedMenuNode menu || !_api.CanEdit) return;
            // The clicked node is selected first, so the details below match the menu being acted
            // on.
            _tree.SelectedNode = e.Node;
            var context = new ContextMenuStrip();
            // Passing the clicked menu's id as parent makes the editor preselect it as the new
            // menu's parent.
            context.Items.Add("新增子菜单", null, async (_, _) => await EditAsync(null, menu.Id));
            context.Items.Add("编辑菜单", null, async (_, _) => await EditAsync(menu));
            context.Items.Add("删除菜单", null, async (_, _) => await DeleteAsync(menu));
            // Each click builds its own menu, which is disposed when it closes.
            context.Closed += (_, _) => context.Dispose();
            context.Show(_tree, e.Location);
        };
        var hero = SystemWorkspaceUi.Hero("菜单管理", "菜单配置", "系统管理 / 菜单管理：维护客户端菜单的名称、路径、图标、排序与状态。",
            SystemWorkspaceUi.Command("刷新", LoadAsync, false, 76),
            RolePermissionUi.Apply(SystemWorkspaceUi.Command("新增菜单", () => EditAsync(null), true, 105), _api.CanEdit));
        var stats = SystemWorkspaceUi.Stats(("菜单总数", "菜单树节点", _total), ("启用菜单", "状态为启用", _enabled), ("顶级菜单", "一级入口", _roots), ("层级", "当前选中", _depth));
        // These commands act on the selected node and finish at once when nothing is selected.
        var section = SystemWorkspaceUi.Section("菜单树", shell,
            RolePermissionUi.Apply(SystemWorkspaceUi.Command("新增子菜单", () => _tree.SelectedNode?.Tag is ManagedMenuNode menu ? EditAsync(null, menu.Id) : Task.CompletedTask, false, 105), _api.CanEdit),
            RolePermissionUi.Apply(SystemWorkspaceUi.Command("编辑", () => _tree.SelectedNode?.Tag is ManagedMenuNode menu ? EditAsync(menu) : Task.CompletedTask, false, 76), _api.CanEdit),
            RolePermissionUi.Apply(SystemWorkspaceUi.Command("删除", () => _tree.SelectedNode?.Tag is ManagedMenuNode menu ? DeleteAsync(menu) : Task.CompletedTask, false, 76), _api.CanEdit));
        SystemWorkspaceUi.Mount(this, section, hero, stats);
        Load += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // A reload while one is running is dropped, so two responses never rebuild the tree at once.
        if (_loading) return;
        _loading = true;
        try
        {
            var menus = await _api.GetManagedMenuTreeAsync();
            // The page may have closed during the request; the finally block still clears
            // _loading.
            if (IsDisposed) return;
            _menus = menus;
            // Flatten counts every node at every depth: two roots with three children each give a
            // total of 8 and 2 roots.
            var all = Flatten(menus).ToList();
            _total.Text = all.Count.ToString("N0");
            _enabled.Text = all.Count(menu => menu.Status == 1).ToString("N0");
            _roots.Text = menus.Count.ToString("N0");
            // The id is taken before the nodes are cleared, because the rebuilt nodes are new
            // objects; a menu that no longer exists leaves nothing selected.
            var current = (_tree.SelectedNode?.Tag as ManagedMenuNode)?.Id;
            // Redraw is suspended while the whole tree is cleared and refilled.
            _tree.BeginUpdate();
            try
            {
                _tree.Nodes.Clear();
                TreeNode? selected = null;
                void Add(TreeNodeCollection nodes, ManagedMenuNode menu)
                {
                    var node = new TreeNode(menu.Status == 1 ? menu.Name : menu.Name + "（停用）") { Tag = menu };
                    nodes.Add(node);
                    if (menu.Id == current) selected = node;
                    // Children are shown in their sort order.
                    foreach (var child in (menu.Children ?? []).OrderBy(child => child.Sort)) Add(node.Nodes, child);
                }
                foreach (var menu in menus.OrderBy(menu => menu.Sort)) Add(_tree.Nodes, menu);
                _tree.ExpandAll();
                _tree.SelectedNode = selected;
            }
            finally { _tree.EndUpdate(); }
            // Called directly so the depth and details match the rebuilt tree, including when no
            // node is selected.
            ShowSelection();
        }
        catch (Exception ex) { if (!IsDisposed) MainForm.Error("菜单加载失败", ex.Message); }
        finally { _loading = false; }
    }

    private void ShowSelection()
    {
        if (_tree.SelectedNode?.Tag is not ManagedMenuNode menu) { _depth.Text = "—"; _details.Text = ""; return; }
        // TreeNode.Level is zero-based, so a top-level menu shows as 1.
        _depth.Text = (_tree.SelectedNode.Level + 1).ToString();
        _details.Text = $"路径：{menu.Path}    图标：{menu.Icon}    排序：{menu.Sort}    状态：{(menu.Status == 1 ? "启用" : "停用")}";
    }

    /// <summary>
    /// Opens the editor for a menu, or for a new menu under the given parent (0 for top level), and
    /// reloads the tree after a save.
    /// </summary>
    private async Task EditAsync(ManagedMenuNode? menu, long parent = 0)
    {
        if (!_api.CanEdit) return;
        using var dialog = new OrderActionDialog(menu is null ? "新增菜单" : "编辑菜单", "保存", 560);
        var name = new TextBox { Text = menu?.Name ?? "", MaxLength = 50 };
        var path = new TextBox { Text = menu?.Path ?? "", MaxLength = 200 };
        var icon = new TextBox { Text = menu?.Icon ?? "", MaxLength = 500 };
        var upload = ReferenceUi.Button("上传图标", false, 96);
        upload.Click += async (_, _) =>
        {
            using var chooser = new OpenFileDialog { Filter = "图片|*.png;*.jpg;*.jpeg;*.gif;*.webp", CheckFileExists = true };
            if (chooser.ShowDialog(dialog) != DialogResult.OK) return;
            try { icon.Text = await _api.UploadMenuIconAsync(chooser.FileName); }
            catch (Exception ex) { MainForm.Error("图标上传失败", ex.Message); }
        };
        var parents = ReferenceUi.Combo(104);
        // A menu cannot move under itself or one of its own descendants.
        var excluded = menu is null ? new HashSet<long>() : new HashSet<long>(Flatten([menu]).Select(item => item.Id));
        parents.Items.Add(new OrderManagement.OrderOption(0, "顶级菜单"));
        // An excluded item's subtree is skipped as a whole, because the recursion only goes into
        // included items. Each level is indented by one full-width space.
        void AddParents(IEnumerable<ManagedMenuNode> menus, int level)
        {
            foreach (var item in menus.Where(item => !excluded.Contains(item.Id)))
            {
                parents.Items.Add(new OrderManagement.OrderOption(item.Id, new string('　', level) + item.Name));
                AddParents(item.Children ?? [], level + 1);
            }
        }
        AddParents(_menus, 0);
        // An edited menu preselects its own ParentId, and a new one the parent argument; an id not
        // in the list falls back to the top-level entry.
        parents.SelectedItem = parents.Items.OfType<OrderManagement.OrderOption>().FirstOrDefault(x => x.Id == (menu?.ParentId ?? parent)) ?? parents.Items[0];
        // The stored sort is clamped because NumericUpDown throws when Value is outside
        // Minimum..Maximum.
        var sort = new NumericUpDown { Minimum = 0, Maximum = 9999, Value = Math.Clamp(menu?.Sort ?? 0, 0, 9999) };
        // A new menu starts enabled.
        var enabled = new CheckBox { Text = "启用", Checked = menu is null || menu.Status == 1, AutoSize = true };
        dialog.Field("菜单名称", name, true);
        dialog.Field("路由路径", path, true);
        dialog.Field("图标", icon, false);
        dialog.Field("", upload, false);
        dialog.Field("上级菜单", parents, false);
        dialog.Field("排序", sort, false);
        dialog.Field("状态", enabled, false);
        // The name and path are checked before any request is made; parentId 0 makes the menu top
        // level.
        dialog.Submit = async () =>
        {
            if (name.Text.Trim().Length == 0) throw new ArgumentException("请输入菜单名称。");
            if (path.Text.Trim().Length == 0) throw new ArgumentException("请输入路由路径。");
            var parentId = (parents.SelectedItem as OrderManagement.OrderOption)?.Id ?? 0;
            // A null id creates the menu; otherwise the menu with that id is updated.
            await _api.SaveManagedMenuAsync(menu?.Id, new ManagedMenuInput(name.Text.Trim(), path.Text.Trim(), icon.Text.Trim(), parentId, (int)sort.Value, enabled.Checked ? 1 : 0));
            return true;
        };
        // A cancelled dialog leaves the tree as it was; only a save triggers a reload.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        await LoadAsync();
    }

    private async Task DeleteAsync(ManagedMenuNode menu)
    {
        if (!_api.CanEdit) return;
        if (MessageBox.Show(this, $"确认删除菜单「{menu.Name}」吗？", "菜单管理", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // The reload runs only after the delete succeeds; on failure the error is shown and the
        // tree stays unchanged.
        try { await _api.DeleteManagedMenuAsync(menu.Id); await LoadAsync(); }
        catch (Exception ex) { MainForm.Error("删除菜单失败", ex.Message); }
    }

    /// <summary>
    /// Pre-order flattening: each menu comes before its descendants, children keep their server
    /// order, and null children count as none.
    /// </summary>
    private static IEnumerable<ManagedMenuNode> Flatten(IEnumerable<ManagedMenuNode> menus) =>
        menus.SelectMany(menu => new[] { menu }.Concat(Flatten(menu.Children ?? [])));
}
