/*
 * Loads the department list from the client API and builds an owner-drawn tree from each row's
 * parent id. It shows summary counts and a details panel for the selected department. ReloadAsync
 * is the one refresh path: it runs on load, on Expand All, and after a dialog save or a delete,
 * and it restores the previous selection by id. Editing and deleting require CanEdit and open from
 * the toolbar buttons, F2, a right-click menu, or the icons drawn at each row's right edge.
 * HandleMouseAsync hit-tests those icons with offsets that must stay in step with the drawing
 * code.
 */
namespace IntegratedManagement.Client;

sealed class DepartmentPage : UserControl
{
    readonly ClientApi _api;
    /// <summary>
    /// Set while a reload is in flight; a second call during that time returns at once instead of
    /// queueing.
    /// </summary>
    bool _loading;
    /// <summary>
    /// The last loaded flat list, read by UpdateSelectionState for parent names and by EditAsync
    /// for parent choices.
    /// </summary>
    IReadOnlyList<DepartmentItem> _departments = [];
    /// <summary>
    /// OwnerDrawAll makes the tree paint nothing itself, so the DrawNode handler draws every row,
    /// arrow, label and icon.
    /// </summary>
    readonly TreeView _tree = new() { Dock = DockStyle.Fill, FullRowSelect = true, HideSelection = false, BorderStyle = BorderStyle.None, ShowLines = false, ShowPlusMinus = false, ItemHeight = 32, Indent = 18, DrawMode = TreeViewDrawMode.OwnerDrawAll };
    readonly Label _nodes = new(), _enabled = new(), _roots = new(), _level = new(), _description = ReferenceUi.Text("");
    readonly Panel _details = new() { Dock = DockStyle.Bottom, Height = 91, Visible = false, Padding = new(10) };
    public DepartmentPage(ClientApi api)
    {
        _api = api;
        var shell = new Panel { Padding = new(20), BackColor = Color.White };
        shell.Paint += (_, e) => { using var pen = new Pen(ReferenceUi.Border); e.Graphics.DrawRectangle(pen, 0, 0, shell.Width - 1, shell.Height - 1); };
        _description.Dock = DockStyle.Fill; _description.AutoSize = false; _details.Controls.Add(_description);
        _details.BackColor = Color.FromArgb(248, 250, 253);
        shell.Controls.Add(_tree); shell.Controls.Add(_details);
        // The row spans the full client width. The label stops 86 pixels short of the right edge
        // to leave room for the edit and delete icons, centred at Right-44 and Right-17.
        _tree.DrawNode += (_, e) =>
        {
            if (e.Node is not { } node) return;
            var row = new Rectangle(0, e.Bounds.Y, _tree.ClientSize.Width, _tree.ItemHeight);
            var selected = node == _tree.SelectedNode;
            e.Graphics.FillRectangle(selected ? SystemBrushes.Control : Brushes.White, row);
            // Level is 0-based, so with Indent 18 a level-2 node puts its arrow at x = 43 and its
            // label at 59.
            var x = 7 + node.Level * _tree.Indent;
            if (node.Nodes.Count > 0) TextRenderer.DrawText(e.Graphics, node.IsExpanded ? "⌄" : "›", _tree.Font, new Point(x, row.Top + 7), Color.FromArgb(142, 153, 171));
            TextRenderer.DrawText(e.Graphics, node.Text, _tree.Font, new Rectangle(x + 16, row.Top, Math.Max(0, row.Width - x - 86), row.Height), Color.FromArgb(87, 96, 110), TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            if (_api.CanEdit) DrawIcon("edit", row.Right - 44, ref row, e);
            if (_api.CanEdit) DrawIcon("delete", row.Right - 17, ref row, e);
        };
        _tree.MouseClick += async (_, e) => await HandleMouseAsync(e);
        _tree.AfterSelect += (_, _) => UpdateSelectionState();
        _tree.AfterExpand += (_, _) => _tree.Invalidate();
        _tree.AfterCollapse += (_, _) => _tree.Invalidate();
        _tree.Resize += (_, _) => _tree.Invalidate();
        _tree.KeyDown += async (_, e) => { if (e.KeyCode == Keys.F2 && _tree.SelectedNode?.Tag is DepartmentItem r) { e.Handled = true; await EditAsync(r); } };
        var hero = SystemWorkspaceUi.Hero("Department Hierarchy", "Department Tree", "Organization administration / Department hierarchy",
            Action("⌄ Expand All", ReloadAsync), RolePermissionUi.Apply(Action("▰ Edit", () => EditAsync(), true, 108), _api.CanEdit));
        var stats = SystemWorkspaceUi.Stats([("▰", "🏢 DEPARTMENT NODES", _nodes), ("✓", "✅ ENABLED", _enabled), ("🏗", "🌿 DEPARTMENT TREE ROOTS", _roots), ("👥", "👤 MAXIMUM DEPTH", _level)]);
        var section = SystemWorkspaceUi.Section("Department Tree", shell, RolePermissionUi.Apply(Action("▰ Edit", () => EditAsync(), true, 108), _api.CanEdit), Action("⌄ Expand All", ReloadAsync, false, 76));
        SystemWorkspaceUi.Mount(this, section, hero, stats);
        Load += async (_, _) => await ReloadAsync();
    }
    /// <summary>
    /// Wraps a styled button so its click awaits the given task.
    /// </summary>
    static Button Action(string text, Func<Task> action, bool primary = false, int width = 108)
    { var b = SystemWorkspaceUi.Action(text, primary, width); b.Click += async (_, _) => await action(); return b; }
    async Task ReloadAsync()
    {
        if (_loading) return;
        _loading = true;
        try
        {
            var rows = await _api.GetDepartmentsAsync();
            // The control may have been disposed during the await, so nothing is touched
            // afterwards.
            if (IsDisposed) return;
            _departments = rows;
            _nodes.Text = rows.Count.ToString("N0");
            // Shows a dash when no row carries a status, so missing data isn't reported as zero
            // enabled.
            _enabled.Text = rows.Any(x => x.Status.HasValue) ? rows.Count(x => x.Status == 1).ToString("N0") : "—";
            _roots.Text = rows.Count(x => x.ParentId == 0).ToString("N0");
            // The selected id is captured before the nodes are cleared so the same department can
            // be reselected after the rebuild.
            var current = (_tree.SelectedNode?.Tag as DepartmentItem)?.Id; _tree.BeginUpdate();
            try
            {
                _tree.Nodes.Clear();
                // Groups rows by parent id; a lookup on a key with no children yields an empty
                // sequence, which ends the recursion.
                var children = rows.ToLookup(item => item.ParentId);
                var seen = new HashSet<long>();
                TreeNode? selected = null;
                void Add(TreeNodeCollection nodes, DepartmentItem item)
                {
                    // A repeated id returns early, so no department is added twice and a parent
                    // cycle such as A under B and B under A cannot recurse forever.
                    if (!seen.Add(item.Id)) return;
                    var node = new TreeNode(item.Name) { Tag = item };
                    nodes.Add(node);
                    if (item.Id == current) selected = node;
                    foreach (var child in children[item.Id]) Add(node.Nodes, child);
                }
                foreach (var item in children[0]) Add(_tree.Nodes, item);
                // Rows not reachable from a parent id of 0 (missing parent or a cycle) are placed
                // at the top level together with their unseen descendants, so none are hidden.
                foreach (var item in rows.Where(item => !seen.Contains(item.Id))) Add(_tree.Nodes, item);
                _tree.ExpandAll();
                // The deepest branch of the tree, counted from 1 at the top level.
                static int Depth(TreeNodeCollection nodes) => nodes.Count == 0 ? 0 : 1 + nodes.Cast<TreeNode>().Max(node => Depth(node.Nodes));
                _level.Text = Depth(_tree.Nodes).ToString("N0");
                _tree.SelectedNode = selected;
            }
            finally { _tree.EndUpdate(); }
            UpdateSelectionState();
        }
        catch (Exception ex) { if (!IsDisposed) MainForm.Alert("Load failed", ex.Message); }
        finally { _loading = false; }
    }
    void UpdateSelectionState()
    {
        _details.Visible = _tree.SelectedNode?.Tag is DepartmentItem;
        if (_tree.SelectedNode?.Tag is not DepartmentItem item) return;
        // Shows "None" for top-level rows and for a parent id that is not in the loaded list.
        var parent = _departments.FirstOrDefault(x => x.Id == item.ParentId)?.Name ?? "None";
        // The level comes from the node's position in the tree, made 1-based, not from the item's
        // own Level value.
        var level = (_tree.SelectedNode.Level + 1).ToString();
        var status = item.Status switch { 0 => "🔴 Disabled", 1 => "✅ Enabled", _ => "—" };
        _description.Text = $"🏢 Department: {item.Name}\n🆔 Department ID: {item.Id}\n📁 Direct Parent: {parent}\n🌿 Level: {level}\n📋 Sort Order: {item.OrderNum}\n🟢 Status: {status}\n🕒 Created At: {item.CreatedAt}";
    }
    /// <summary>
    /// A null item creates a department; parent only preselects the parent combo in that create
    /// case.
    /// </summary>
    async Task EditAsync(DepartmentItem? item = null, long parent = 0)
    {
        if (!_api.CanEdit) return;
        using var dialog = new OrderActionDialog(item is null ? "Create Department" : "Edit Department", "Save", 500);
        var name = new TextBox { Text = item?.Name ?? "", PlaceholderText = "Enter department name", MaxLength = 100 };
        var parents = ReferenceUi.Combo(104);
        // Collects the edited item and all its descendants so none of them can be chosen as its
        // new parent. Each outer pass adds at least one more generation, and Count passes cover
        // any chain in the list.
        var excluded = new HashSet<long>();
        if (item is not null)
        {
            excluded.Add(item.Id);
            for (var index = 0; index < _departments.Count; index++)
                foreach (var row in _departments.Where(row => excluded.Contains(row.ParentId))) excluded.Add(row.Id);
        }
        parents.Items.Add(new OrderManagement.OrderOption(0, "Top Level Department"));
        // Indents each option by Level-1 ideographic spaces, clamped to 0 through 10.
        foreach (var x in _departments.Where(x => !excluded.Contains(x.Id))) parents.Items.Add(new OrderManagement.OrderOption(x.Id, new string('　', Math.Clamp(x.Level - 1, 0, 10)) + x.Name));
        // Falls back to the top-level option when the wanted parent is excluded or not in the
        // list.
        parents.SelectedItem = parents.Items.OfType<OrderManagement.OrderOption>().FirstOrDefault(x => x.Id == (item?.ParentId ?? parent)) ?? parents.Items[0];
        var number = new NumericUpDown { Minimum = 0, Maximum = int.MaxValue, Value = Math.Max(0, item?.OrderNum ?? 0) };
        // Unchecked only when status is exactly 0, so new items and null statuses default to
        // enabled.
        var enabled = new CheckBox { Text = "✅ Enabled", Checked = item?.Status != 0, AutoSize = true };
        dialog.Field("➡️ Department Name", name);
        dialog.Field("⌄ Parent Department", parents, false);
        dialog.Field("# Sort Order", number, false);
        dialog.Field("✅ Status", enabled, false);
        // A new department is saved with id 0, and the name is trimmed both for the empty check
        // and for the saved value.
        dialog.Submit = async () => { if (name.Text.Trim().Length == 0) throw new ArgumentException("Enter the department name."); var parentId = (parents.SelectedItem as OrderManagement.OrderOption)?.Id ?? 0; await _api.SaveDepartmentAsync(new(item?.Id ?? 0, name.Text.Trim(), parentId, item?.CreatedAt ?? "", enabled.Checked ? 1 : 0, (int)number.Value, 1)); return true; };
        // The tree reloads only when the dialog reports OK.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        await ReloadAsync();
    }
    async Task DeleteAsync(DepartmentItem item)
    {
        // Read-only users and a declined confirmation both end here without calling the API.
        if (!_api.CanEdit || MessageBox.Show(this, $"Delete department \"{item.Name}\"?", "Delete Department", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try { await _api.DeleteDepartmentAsync(item.Id); await ReloadAsync(); }
        catch (Exception ex) { MainForm.Alert("Delete failed", ex.Message); }
    }
    /// <summary>
    /// Draws a small outline icon centred on cx and on the row's vertical middle, in the same blue
    /// for both shapes.
    /// </summary>
    void DrawIcon(string name, int cx, ref Rectangle b, DrawTreeNodeEventArgs e)
    {
        using var pen = new Pen(Color.FromArgb(68, 149, 247));
        var cy = b.Top + b.Height / 2;
        if (name == "edit") { e.Graphics.DrawLines(pen, [new(cx + 4, cy), new(cx + 4, cy + 5), new(cx - 5, cy + 5), new(cx - 5, cy - 4), new(cx - 1, cy - 4)]); e.Graphics.DrawLine(pen, cx - 2, cy + 2, cx + 5, cy - 5); }
        else { e.Graphics.DrawRectangle(pen, cx - 4, cy - 3, 8, 9); e.Graphics.DrawLine(pen, cx - 6, cy - 4, cx + 6, cy - 4); e.Graphics.DrawLine(pen, cx - 2, cy - 6, cx + 2, cy - 6); }
    }
    async Task HandleMouseAsync(MouseEventArgs e)
    {
        // Walks the visible nodes from the top one until it reaches the row whose bounds contain
        // the click's Y.
        var node = _tree.TopNode; while (node is not null && node.Bounds.Bottom <= e.Y) node = node.NextVisibleNode;
        // Clicks below the last row, or on a node without a department tag, are ignored.
        if (node?.Tag is not DepartmentItem item || node.Bounds.Top > e.Y) return;
        // Read-only users get no icons drawn, so any click only selects.
        if (!_api.CanEdit) { _tree.SelectedNode = node; return; }
        if (e.Button == MouseButtons.Right)
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("➡️ Add Same-Level Department", null, async (_, _) => await EditAsync(null, item.ParentId));
            menu.Items.Add("Edit Department", null, async (_, _) => await EditAsync(item));
            menu.Items.Add("Delete Department", null, async (_, _) => await DeleteAsync(item));
            // The menu disposes itself once it closes, because each right-click creates a new one.
            menu.Closed += (_, _) => menu.Dispose(); menu.Show(_tree, e.Location);
        }
        else if (e.Button == MouseButtons.Left)
        {
            // The hit zones follow the drawn icons: with a width of 400, x of 370 or more deletes
            // (icon centred at 383), and 342 to 369 edits (icon centred at 356).
            if (e.X >= _tree.ClientSize.Width - 30) await DeleteAsync(item);
            else if (e.X >= _tree.ClientSize.Width - 58) await EditAsync(item);
            else { if (e.X < 23 + node.Level * _tree.Indent && node.Nodes.Count > 0) node.Toggle(); _tree.SelectedNode = node; }
        }
    }
}
