/*
 * Shows a page of finance subjects as a two-level tree in a grid, with summary counts, filters,
 * per-row edit and delete, bulk delete, mapping to standard subjects, and dialogs for standard
 * subjects and units. LoadDataAsync fetches subjects and standard subjects from ClientApi, updates
 * the counts and calls Render. Render rebuilds the grid rows from _items using the filters that
 * ApplyFilters last stored, the set of collapsed parents and the checkbox selection. Every edit,
 * delete or mapping that succeeds reloads through LoadDataAsync, so the grid is rebuilt from fresh
 * server data and not patched in place. Filter text and combos take effect only when the query or
 * reset button calls ApplyFilters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace IntegratedManagement.Client;
internal sealed class FinanceSubjectsPage : System.Windows.Forms.UserControl
{
    public FinanceSubjectsPage(ClientApi api)
    {
        // The client is kept for every fetch and save, and for the CanManage checks that gate
        // buttons, grid columns and dialogs.
        this._api = api;
        this.BackColor = System.Drawing.Color.FromArgb(245, 247, 251);
        this.BuildLayout();
    }

    private readonly ClientApi _api;
    /// <summary>
    /// Category value applied by the last ApplyFilters call; null means all categories.
    /// </summary>
    private string _appliedCategory;
    /// <summary>
    /// Level applied by the last ApplyFilters call: null for all, otherwise 1 or 2, taken directly
    /// from the level combo's index.
    /// </summary>
    private int? _appliedLevel;
    private readonly System.Windows.Forms.DataGridView _grid = new System.Windows.Forms.DataGridView();
    private readonly System.Windows.Forms.TextBox _search = new System.Windows.Forms.TextBox();
    private readonly System.Windows.Forms.ComboBox _category = new System.Windows.Forms.ComboBox();
    private readonly System.Windows.Forms.ComboBox _level = new System.Windows.Forms.ComboBox();
    /// <summary>
    /// Four value labels for the summary cards, in the order LoadDataAsync fills them.
    /// </summary>
    private readonly System.Windows.Forms.Label[] _summary = { new System.Windows.Forms.Label(), new System.Windows.Forms.Label(), new System.Windows.Forms.Label(), new System.Windows.Forms.Label() };
    private IReadOnlyList<FinanceStandardSubjectRow> _standardSubjects = Array.Empty<FinanceStandardSubjectRow>();
    /// <summary>
    /// Ids of checked rows. Render rebuilds grid rows, so this set, not the cells, holds the
    /// selection; it is read by mapping and bulk delete and cleared after either succeeds.
    /// </summary>
    private readonly HashSet<long> _selectedSubjects = new HashSet<long>();
    /// <summary>
    /// Latest full subject list from the server. Render filters it into the grid's data source and
    /// never changes it.
    /// </summary>
    private IReadOnlyList<FinanceSubjectRow> _items = Array.Empty<FinanceSubjectRow>();
    /// <summary>
    /// Level-1 ids the user has collapsed. The state outlives Render and reloads; LoadDataAsync
    /// prunes ids that are no longer level 1.
    /// </summary>
    private readonly HashSet<long> _collapsedParents = new HashSet<long>();
    /// <summary>
    /// Level-1 ids that currently have at least one visible child; rebuilt on every Render and read
    /// by formatting, tooltips, clicks and keys.
    /// </summary>
    private readonly HashSet<long> _expandableParents = new HashSet<long>();
    /// <summary>
    /// Search text applied by the last ApplyFilters call; MatchesFilters compares each subject name
    /// against it.
    /// </summary>
    private string _appliedSearch = baa.dvb.fH();

    #region Code from Constructor.cs

    /// <summary>
    /// Builds the page once from the constructor: a header with action buttons, a row of four stat
    /// cards, and a white card holding the toolbar and the subject grid. Buttons that change data
    /// go through RolePermissionUi.Apply with the same CanManage check.
    /// </summary>
    private void BuildLayout()
    {
        var root = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Fill, Padding = new System.Windows.Forms.Padding(18, 12, 18, 16), BackColor = this.BackColor };
        var header = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Top, Height = 76, BackColor = System.Drawing.Color.Transparent };
        header.Controls.Add(new System.Windows.Forms.Label { Text = baa.dvb.aAZ(), AutoSize = true, Font = new System.Drawing.Font(baa.dvb.kB(), 19, System.Drawing.FontStyle.Bold), ForeColor = System.Drawing.Color.FromArgb(30, 41, 59), Location = new System.Drawing.Point(0, 4) });
        header.Controls.Add(new System.Windows.Forms.Label { Text = baa.dvb.aaR(), AutoSize = true, ForeColor = System.Drawing.Color.FromArgb(100, 116, 139), Location = new System.Drawing.Point(1, 42) });
        // Add opens EditSubjectAsync with null, meaning a new subject; the standard button is not
        // routed through the permission check because its dialog only reads, and its own sync
        // button is gated separately.
        var add = RolePermissionUi.Apply(Button(baa.dvb.aar(), true), _api.CanManage(baa.dvb.aaS())); add.Width = 112; add.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right; add.Click += async (_, _) => await EditSubjectAsync(null); var standard = Button(baa.dvb.aas()); standard.Width = 132; standard.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right; standard.Click += async (_, _) => await ShowStandardSubjectsAsync();
        // The header resize handler right-aligns the three buttons from right to left with 8 px
        // gaps; for a 1000 px header, settings sits at 868, standard at 728 and add at 608.
        var settings = RolePermissionUi.Apply(Button(baa.dvb.aaT()), _api.CanManage(baa.dvb.aaS())); settings.Width = 132; settings.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right; settings.Click += async (_, _) => await ShowUnitSettingsAsync(); header.Resize += (_, _) => { settings.Left = header.ClientSize.Width - settings.Width; standard.Left = settings.Left - standard.Width - 8; add.Left = standard.Left - add.Width - 8; }; header.Controls.AddRange([add, standard, settings]);
        // Four equal 25% columns; card i pairs caption labels[i] with value label _summary[i].
        var summary = new System.Windows.Forms.TableLayoutPanel { Dock = System.Windows.Forms.DockStyle.Top, Height = 100, ColumnCount = 4, Padding = new System.Windows.Forms.Padding(0, 4, 0, 12), BackColor = this.BackColor }; var labels = new[] { baa.dvb.aat(), baa.dvb.Xt(), baa.dvb.Xv(), baa.dvb.vH() }; for (var i = 0; i < 4; i++) { summary.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 25)); summary.Controls.Add(StatCard(labels[i], _summary[i]), i, 0); }
        // The paint handler draws a one-pixel border just inside the card's edges.
        var card = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Fill, BackColor = System.Drawing.Color.White, Padding = new System.Windows.Forms.Padding(16, 12, 16, 12) }; card.Paint += (_, e) => { using var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(226, 232, 240)); e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1); }; var title = new System.Windows.Forms.Label { Text = baa.dvb.aaU(), AutoSize = true, Font = new System.Drawing.Font(baa.dvb.kB(), 11, System.Drawing.FontStyle.Bold), ForeColor = System.Drawing.Color.FromArgb(30, 41, 59), Location = new System.Drawing.Point(16, 12) };
        // Query stores the current inputs through ApplyFilters; reset returns every input to index
        // 0, which ApplyFilters reads as no filter, then applies. The toolbar wraps its buttons,
        // so its height is recomputed on resize, on the observer's callback and once here.
        var toolbar = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Top, Height = 50, WrapContents = true, AutoScroll = false, Padding = new System.Windows.Forms.Padding(0, 7, 0, 4), BackColor = System.Drawing.Color.White }; _search.PlaceholderText = baa.dvb.aau(); _search.Width = 220; _search.Margin = new System.Windows.Forms.Padding(0, 2, 8, 0); ConfigureCombo(_category, [baa.dvb.aaV(), baa.dvb.xh(), baa.dvb.xi()]); ConfigureCombo(_level, [baa.dvb.aav(), baa.dvb.vg(), baa.dvb.vH()]); var query = Button(baa.dvb.rN(), true); query.Width = 72; query.Click += (_, _) => ApplyFilters(); var reset = Button(baa.dvb.jw()); reset.Width = 72; reset.Click += (_, _) => { _search.Clear(); _category.SelectedIndex = 0; _level.SelectedIndex = 0; ApplyFilters(); }; var refresh = RolePermissionUi.Apply(Button(baa.dvb.aaW()), _api.CanManage(baa.dvb.aaS())); refresh.Width = 140; refresh.Click += async (_, _) => await MapStandardSubjectsAsync(); var delete = RolePermissionUi.Apply(Button(baa.dvb.aaw()), _api.CanManage(baa.dvb.aaS())); delete.Width = 96; delete.ForeColor = System.Drawing.Color.FromArgb(220, 38, 38); delete.Click += async (_, _) => await DeleteSelectedSubjectsAsync(); toolbar.Controls.AddRange([_search, _category, _level, query, reset, refresh, delete]); toolbar.Resize += (_, _) => toolbar.Height = ReferenceUi.WrappedFlowHeight(toolbar, 38); ReferenceUi.ObserveWrappedFlow(toolbar, () => toolbar.Height = ReferenceUi.WrappedFlowHeight(toolbar, 38)); toolbar.Height = ReferenceUi.WrappedFlowHeight(toolbar, 38);
        ConfigureFinanceSubjectGrid();
        // WinForms docks from the end of the controls collection, so adding the Fill controls
        // first and the header last stacks header, summary and card from top to bottom, and within
        // the card, title, toolbar and grid.
        card.Controls.Add(_grid); card.Controls.Add(toolbar); card.Controls.Add(title); root.Controls.Add(card); root.Controls.Add(summary); root.Controls.Add(header); Controls.Add(root);
    }

    /// <summary>
    /// Returns a bordered panel with a small caption and a large value label; the value label keeps
    /// its placeholder text until LoadDataAsync writes a count.
    /// </summary>
    private static System.Windows.Forms.Control StatCard(string label, System.Windows.Forms.Label valueLabel)
    {
        var card = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Fill, BackColor = System.Drawing.Color.White, Margin = new System.Windows.Forms.Padding(0, 0, 10, 0) }; card.Paint += (_, e) => { using var pen = new System.Drawing.Pen(System.Drawing.Color.FromArgb(226, 232, 240)); e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1); }; card.Controls.Add(new System.Windows.Forms.Label { Text = label, AutoSize = true, ForeColor = System.Drawing.Color.FromArgb(100, 116, 139), Location = new System.Drawing.Point(14, 10) }); valueLabel.Text = baa.dvb.Hi(); valueLabel.AutoSize = true; valueLabel.Font = new System.Drawing.Font(baa.dvb.kB(), 17, System.Drawing.FontStyle.Bold); valueLabel.ForeColor = System.Drawing.Color.FromArgb(30, 41, 59); valueLabel.Location = new System.Drawing.Point(14, 38); card.Controls.Add(valueLabel); return card;
    }

    /// <summary>
    /// Sets index 0 so every filter combo starts on its first entry, which ApplyFilters maps to no
    /// filter.
    /// </summary>
    private static void ConfigureCombo(System.Windows.Forms.ComboBox combo, string[] items)
    {
        combo.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList; combo.Width = 136; combo.Height = 30; combo.Margin = new System.Windows.Forms.Padding(0, 2, 8, 0); combo.Items.AddRange(items); combo.SelectedIndex = 0;
    }

    /// <summary>
    /// Configures the main grid. It stays editable only so the checkbox column can toggle; every
    /// other column is made read-only further down. Several columns have no bound property and get
    /// their text from the CellFormatting handler.
    /// </summary>
    private void ConfigureFinanceSubjectGrid()
    {
        _grid.Dock = System.Windows.Forms.DockStyle.Fill; _grid.AutoGenerateColumns = false; _grid.ReadOnly = false; _grid.AllowUserToAddRows = false; _grid.RowHeadersVisible = false; _grid.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect; _grid.MultiSelect = false; _grid.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill; _grid.RowTemplate.Height = 42; _grid.BackgroundColor = System.Drawing.Color.White; _grid.BorderStyle = System.Windows.Forms.BorderStyle.None; _grid.CellBorderStyle = System.Windows.Forms.DataGridViewCellBorderStyle.SingleHorizontal; _grid.GridColor = System.Drawing.Color.FromArgb(231, 235, 242); _grid.ColumnHeadersHeight = 40; _grid.EnableHeadersVisualStyles = false; _grid.ColumnHeadersDefaultCellStyle = new System.Windows.Forms.DataGridViewCellStyle { BackColor = System.Drawing.Color.FromArgb(247, 249, 252), ForeColor = System.Drawing.Color.FromArgb(71, 85, 105), Font = new System.Drawing.Font(baa.dvb.kB(), 9, System.Drawing.FontStyle.Bold) }; _grid.DefaultCellStyle = new System.Windows.Forms.DataGridViewCellStyle { Font = new System.Drawing.Font(baa.dvb.kB(), 9), ForeColor = System.Drawing.Color.FromArgb(55, 65, 81), SelectionBackColor = System.Drawing.Color.FromArgb(241, 245, 249), SelectionForeColor = System.Drawing.Color.FromArgb(30, 41, 59), Padding = new System.Windows.Forms.Padding(6, 0, 6, 0) };
        // Narrow expand/collapse column with no bound property; CellFormatting gives it a glyph
        // for expandable parents only.
        _grid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn { Name = baa.dvb.aaX(), HeaderText = baa.dvb.fH(), Width = 34, AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.None, Resizable = System.Windows.Forms.DataGridViewTriState.False, SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable, DefaultCellStyle = new System.Windows.Forms.DataGridViewCellStyle { Alignment = System.Windows.Forms.DataGridViewContentAlignment.MiddleCenter, Padding = System.Windows.Forms.Padding.Empty, ForeColor = System.Drawing.Color.FromArgb(37, 99, 235), SelectionForeColor = System.Drawing.Color.FromArgb(37, 99, 235), Font = new System.Drawing.Font(baa.dvb.kB(), 11, System.Drawing.FontStyle.Bold) } });
        // Selection checkbox column; its changes feed _selectedSubjects through CellValueChanged.
        _grid.Columns.Add(new System.Windows.Forms.DataGridViewCheckBoxColumn { Name = baa.dvb.aax(), HeaderText = baa.dvb.aaY(), Width = 55, FillWeight = 42, ReadOnly = false });
        AddTextColumn(baa.dvb.RX(), baa.dvb.aay(), 190);
        AddTextColumn(baa.dvb.Ho(), baa.dvb.TM(), 84);
        // Standard-subject column has no DataPropertyName, so CellFormatting builds its text from
        // three properties of the row.
        _grid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn { Name = baa.dvb.aaZ(), HeaderText = baa.dvb.aaz(), FillWeight = 165, SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable });
        AddTextColumn(baa.dvb.Sb(), baa.dvb.aBA(), 68);
        AddTextColumn(baa.dvb.aBa(), baa.dvb.aBB(), 90);
        AddTextColumn(baa.dvb.aBb(), baa.dvb.aBC(), 70);
        AddTextColumn(baa.dvb.aBc(), baa.dvb.aBD(), 90);
        AddTextColumn(baa.dvb.aBd(), baa.dvb.aBE(), 90);
        // Edit and delete button columns show only when the user can manage; CellContentClick
        // tells them apart by column name.
        _grid.Columns.Add(new System.Windows.Forms.DataGridViewButtonColumn { Name = baa.dvb.uk(), Visible = _api.CanManage(baa.dvb.aaS()), HeaderText = baa.dvb.SJ(), Text = baa.dvb.SJ(), UseColumnTextForButtonValue = true, FillWeight = 54, FlatStyle = System.Windows.Forms.FlatStyle.Flat });
        _grid.Columns.Add(new System.Windows.Forms.DataGridViewButtonColumn { Name = baa.dvb.uL(), Visible = _api.CanManage(baa.dvb.aaS()), HeaderText = baa.dvb.It(), Text = baa.dvb.It(), UseColumnTextForButtonValue = true, FillWeight = 54, FlatStyle = System.Windows.Forms.FlatStyle.Flat, DefaultCellStyle = new System.Windows.Forms.DataGridViewCellStyle { ForeColor = System.Drawing.Color.FromArgb(220, 38, 38) } });
        _grid.CellFormatting += (_, e) =>
        {
            // Header cells and rows not bound to a FinanceSubjectRow keep their default value.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || _grid.Rows[e.RowIndex].DataBoundItem is not FinanceSubjectRow subject) return;
            var column = _grid.Columns[e.ColumnIndex];
            // Expandable parents show one of two glyphs depending on whether they are collapsed;
            // all other rows show the value of baa.dvb.fH().
            if (column.Name == baa.dvb.aaX()) { e.Value = _expandableParents.Contains(subject.Id) ? _collapsedParents.Contains(subject.Id) ? baa.dvb.Vq() : baa.dvb.VQ() : baa.dvb.fH(); return; }
            // Mapped subjects show standard code, separator and name; unmapped ones show the
            // placeholder returned by baa.dvb.Hi().
            if (column.Name == baa.dvb.aaZ()) { e.Value = subject.StandardSubjectId.HasValue ? subject.StandardSubjectCode + baa.dvb.IK() + subject.StandardSubjectName : baa.dvb.Hi(); return; }
            // The switch matches on the bound property name: level-2 names get a prefix, the
            // category and flag columns turn stored values into display text, and cost is prefixed
            // and formatted. Columns not listed fall to the default arm and keep their bound
            // value.
            e.Value = column.DataPropertyName switch { var x when x == baa.dvb.RX() => (subject.Level == 2 ? baa.dvb.aBe() : baa.dvb.fH()) + subject.Name, var x when x == baa.dvb.Ho() => subject.Category == baa.dvb.aaG() ? baa.dvb.xh() : baa.dvb.xi(), var x when x == baa.dvb.Sb() => subject.Level == 1 ? baa.dvb.aBf() : baa.dvb.aBF(), var x when x == baa.dvb.aBa() => $"{baa.dvb.GR()}{subject.CostPrice.ToString(baa.dvb.Gr())}", var x when x == baa.dvb.aBc() => subject.IncludeInProfit == 1 ? baa.dvb.aBg() : baa.dvb.aBG(), var x when x == baa.dvb.aBd() => subject.IncludeInSalary == 1 ? baa.dvb.aBg() : baa.dvb.aBG(), _ => e.Value,
            };
        };
        // A checkbox cell by default commits only when focus leaves it; committing on the dirty
        // event makes CellValueChanged fire on each click so the selection set stays current.
        _grid.CurrentCellDirtyStateChanged += (_, _) => { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(System.Windows.Forms.DataGridViewDataErrorContexts.Commit); };
        // Mirrors a checkbox change into _selectedSubjects by subject id; a null cell value counts
        // as unchecked.
        _grid.CellValueChanged += (_, e) => { if (e.RowIndex < 0 || _grid.Columns[e.ColumnIndex].Name != baa.dvb.aax() || _grid.Rows[e.RowIndex].DataBoundItem is not FinanceSubjectRow subject) return; var selected = Convert.ToBoolean(_grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value ?? false); if (selected) _selectedSubjects.Add(subject.Id); else _selectedSubjects.Remove(subject.Id); };
        // After all columns exist, leaves only the checkbox column editable.
        foreach (System.Windows.Forms.DataGridViewColumn column in _grid.Columns) column.ReadOnly = column.Name != baa.dvb.aax();
        // Tooltip appears only on the expand column of expandable parents and reflects the current
        // collapsed state.
        _grid.CellToolTipTextNeeded += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex == _grid.Columns[baa.dvb.aaX()].Index && _grid.Rows[e.RowIndex].DataBoundItem is FinanceSubjectRow subject && _expandableParents.Contains(subject.Id)) e.ToolTipText = _collapsedParents.Contains(subject.Id) ? baa.dvb.aBm() : baa.dvb.aBM(); };
        // Left click on the expand column toggles; ToggleExpansion itself ignores rows that are
        // not expandable.
        _grid.CellMouseClick += (_, e) => { if (e.Button != System.Windows.Forms.MouseButtons.Left || e.RowIndex < 0 || e.ColumnIndex < 0 || _grid.Rows[e.RowIndex].DataBoundItem is not FinanceSubjectRow row) return; if (_grid.Columns[e.ColumnIndex].Name == baa.dvb.aaX()) ToggleExpansion(row); };
        // Edit and delete run only from the button columns, which are hidden without permission;
        // both handlers recheck permission too.
        _grid.CellContentClick += async (_, e) => { if (e.RowIndex < 0 || e.ColumnIndex < 0) return; if (_grid.Rows[e.RowIndex].DataBoundItem is not FinanceSubjectRow row) return; if (_grid.Columns[e.ColumnIndex].Name == baa.dvb.uk()) await EditSubjectAsync(row); else if (_grid.Columns[e.ColumnIndex].Name == baa.dvb.uL()) await DeleteSubjectAsync(row); };
        // Double-click edits a row unless it lands on the expand, edit, delete or checkbox column,
        // so those clicks do not also open the editor.
        _grid.CellDoubleClick += async (_, e) => { if (e.RowIndex < 0 || e.ColumnIndex < 0) return; var name = _grid.Columns[e.ColumnIndex].Name; if (name == baa.dvb.aaX() || name == baa.dvb.uk() || name == baa.dvb.uL() || name == baa.dvb.aax()) return; if (_grid.Rows[e.RowIndex].DataBoundItem is FinanceSubjectRow row) await EditSubjectAsync(row); };
        // Enter or Space on an expandable row's expand cell toggles it, and the key press is
        // suppressed so the grid does not handle it as well.
        _grid.KeyDown += (_, e) => { if (e.KeyCode is System.Windows.Forms.Keys.Enter or System.Windows.Forms.Keys.Space && _grid.CurrentCell?.OwningColumn.Name == baa.dvb.aaX() && _grid.CurrentRow?.DataBoundItem is FinanceSubjectRow row && _expandableParents.Contains(row.Id)) { e.SuppressKeyPress = true; ToggleExpansion(row); } };
    }

    /// <summary>
    /// Adds a bound text column; sorting is off because Render's row order carries the parent-child
    /// layout.
    /// </summary>
    private void AddTextColumn(string property, string header, float fillWeight)
    {
        _grid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn { DataPropertyName = property, HeaderText = header, FillWeight = fillWeight, SortMode = System.Windows.Forms.DataGridViewColumnSortMode.NotSortable });
    }

    /// <summary>
    /// Places a label in column 0 and the control in column 1 of the given row, in a fixed 34 px
    /// row, with the control stretched across its cell.
    /// </summary>
    private static void AddRow(System.Windows.Forms.TableLayoutPanel panel, int row, string label, System.Windows.Forms.Control control)
    {
        panel.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34));
        panel.Controls.Add(new System.Windows.Forms.Label { Text = label, AutoSize = true, Anchor = System.Windows.Forms.AnchorStyles.Left }, 0, row);
        control.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        panel.Controls.Add(control, 1, row);
    }

    /// <summary>
    /// Creates a flat button: filled blue with white text when primary, otherwise white with dark
    /// text.
    /// </summary>
    private static System.Windows.Forms.Button Button(string text, bool primary = false)
    {
        var button = new System.Windows.Forms.Button { Text = text, AutoSize = true, Height = 32, FlatStyle = System.Windows.Forms.FlatStyle.Flat, BackColor = primary ? System.Drawing.Color.FromArgb(49, 104, 228) : System.Drawing.Color.White, ForeColor = primary ? System.Drawing.Color.White : System.Drawing.Color.FromArgb(55, 65, 81), Margin = new System.Windows.Forms.Padding(5, 2, 5, 0) };
        button.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(203, 213, 225);
        return button;
    }


    #endregion


    #region Code from Data/Load.cs

    public async global::System.Threading.Tasks.Task LoadDataAsync()
    {
        // `_collapsedParents` is pruned to the current level-1 ids, so deleted or demoted parents
        // do not linger. Other collapse state survives reloads. The summary labels are, in order:
        // total, count of each of the two categories, and the level-2 count. Every exception is
        // reported through MainForm.Message and never rethrown, so callers that await this method carry
        // on either way.
        try { _items = await _api.GetFinanceSubjectsAsync(); _standardSubjects = await _api.GetFinanceStandardSubjectsAsync(); _collapsedParents.IntersectWith(_items.Where(x => x.Level == 1).Select(x => x.Id)); _summary[0].Text = _items.Count.ToString(baa.dvb.Kk()); _summary[1].Text = _items.Count(x => x.Category == baa.dvb.aaG()).ToString(baa.dvb.Kk()); _summary[2].Text = _items.Count(x => x.Category == baa.dvb.aag()).ToString(baa.dvb.Kk()); _summary[3].Text = _items.Count(x => x.Level == 2).ToString(baa.dvb.Kk()); Render(); } catch (Exception ex) { MainForm.Message(baa.dvb.aWQ(), ex.Message); }
    }

    #endregion


    #region Code from Dialog/MapStandard.cs

    /// <summary>
    /// Shows a modal dialog that adds a child under a level-1 standard subject and reports whether
    /// it saved. ShowDialog blocks until the dialog closes, so the returned task is already
    /// complete and carries true only when save succeeded.
    /// </summary>
    private global::System.Threading.Tasks.Task<bool> AddStandardSubjectChildAsync(System.Windows.Forms.IWin32Window owner)
    {
        // The parent list holds only level-1 standard subjects from the cached _standardSubjects,
        // shown by name.
        var parent = new System.Windows.Forms.ComboBox { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, Width = 320 }; parent.DataSource = _standardSubjects.Where(x => x.Level == 1).ToList(); parent.DisplayMember = baa.dvb.RX(); parent.ValueMember = baa.dvb.TC();
        // Each direction Option stores the value sent to the server in Value and shows Label.
        var code = new System.Windows.Forms.TextBox { Width = 320, PlaceholderText = baa.dvb.aBh() }; var name = new System.Windows.Forms.TextBox { Width = 320, PlaceholderText = baa.dvb.aBI() }; var direction = new System.Windows.Forms.ComboBox { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, Width = 320 }; direction.Items.AddRange([new Option(baa.dvb.aBi(), baa.dvb.aBJ()), new Option(baa.dvb.aBj(), baa.dvb.aBK())]); direction.SelectedIndex = 0;
        // Save does nothing if no parent or direction is selected. A failed save shows a message
        // and leaves the dialog open; only success sets OK, which becomes the returned result.
        using var form = new System.Windows.Forms.Form { Text = baa.dvb.aBH(), StartPosition = System.Windows.Forms.FormStartPosition.CenterParent, Size = new System.Drawing.Size(500, 340), FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = new System.Drawing.Font(baa.dvb.kB(), 9F), BackColor = System.Drawing.Color.White }; var panel = new System.Windows.Forms.TableLayoutPanel { Dock = System.Windows.Forms.DockStyle.Fill, Padding = new System.Windows.Forms.Padding(24), ColumnCount = 2, RowCount = 5 }; panel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 100)); panel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100)); AddRow(panel, 0, baa.dvb.aBk(), parent); AddRow(panel, 1, baa.dvb.aBL(), code); AddRow(panel, 2, baa.dvb.aay(), name); AddRow(panel, 3, baa.dvb.aBl(), direction); var cancel = Button(baa.dvb.hr()); cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel; var save = RolePermissionUi.Apply(Button(baa.dvb.WO(), true), _api.CanManage(baa.dvb.aaS())); save.Click += async (_, _) => { if (parent.SelectedItem is not FinanceStandardSubjectRow selected || direction.SelectedItem is not Option option) return; try { await _api.AddFinanceStandardSubjectChildAsync(new FinanceStandardSubjectInput(selected.Id, code.Text.Trim(), name.Text.Trim(), option.Value)); form.DialogResult = System.Windows.Forms.DialogResult.OK; form.Close(); } catch (Exception ex) { MainForm.Message(baa.dvb.BfB(), ex.Message); } }; var buttons = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Fill, FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft }; buttons.Controls.AddRange([save, cancel]); panel.Controls.Add(buttons, 1, 4); form.Controls.Add(panel); return global::System.Threading.Tasks.Task.FromResult(form.ShowDialog(owner) == System.Windows.Forms.DialogResult.OK);
    }

    #endregion


    #region Code from Dialog/MapStandard2.cs

    /// <summary>
    /// Maps every checked subject to one standard subject picked from a filterable list, then
    /// clears the selection and reloads.
    /// </summary>
    private async global::System.Threading.Tasks.Task MapStandardSubjectsAsync()
    {
        if (_selectedSubjects.Count == 0) { System.Windows.Forms.MessageBox.Show(FindForm(), baa.dvb.aWq(), baa.dvb.wq()); return; }
        // All checked subjects must share one category, compared case-insensitively. Ids no longer
        // present in _items give no category, and an empty list also fails this count check.
        var ids = _selectedSubjects.ToList(); var categories = _items.Where(subject => ids.Contains(subject.Id)).Select(subject => subject.Category).Distinct(System.StringComparer.OrdinalIgnoreCase).ToList(); if (categories.Count != 1) { System.Windows.Forms.MessageBox.Show(FindForm(), baa.dvb.aWR(), baa.dvb.wq(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information); return; }
        // Standard subjects are fetched here only if none are loaded yet; a failed fetch shows its
        // message and no dialog.
        var category = categories[0]; var direction = category == baa.dvb.aaG() ? baa.dvb.aBj() : baa.dvb.aBi(); var directionText = direction == baa.dvb.aBj() ? baa.dvb.aWS() : baa.dvb.aWr(); if (_standardSubjects.Count == 0) try { _standardSubjects = await _api.GetFinanceStandardSubjectsAsync(); } catch (Exception ex) { MainForm.Message(baa.dvb.aWW(), ex.Message); return; }
        // Candidates are standard subjects whose balance direction follows from the category,
        // ordered by code with ordinal comparison and then by id.
        var candidates = _standardSubjects.Where(subject => subject.BalanceDirection == direction).OrderBy(subject => subject.Code, System.StringComparer.Ordinal).ThenBy(subject => subject.Id).ToList();
        // Header text states the count of selected subjects, the category label and the balance
        // direction text.
        using var form = new System.Windows.Forms.Form { Text = baa.dvb.aWs(), StartPosition = System.Windows.Forms.FormStartPosition.CenterParent, Size = new System.Drawing.Size(620, 500), MinimumSize = new System.Drawing.Size(560, 420), FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, Font = new System.Drawing.Font(baa.dvb.kB(), 9F), BackColor = System.Drawing.Color.White }; var selectedLabel = new System.Windows.Forms.Label { Text = $"{baa.dvb.aWT()}{ids.Count}{baa.dvb.aWt()}{(category == baa.dvb.aaG() ? baa.dvb.xh() : baa.dvb.xi())}{baa.dvb.aWU()}{directionText}{baa.dvb.aWu()}", AutoSize = true, Location = new System.Drawing.Point(24, 20), ForeColor = System.Drawing.Color.FromArgb(71, 85, 105) }; var keywordLabel = new System.Windows.Forms.Label { Text = baa.dvb.ace(), AutoSize = true, Location = new System.Drawing.Point(24, 62), ForeColor = System.Drawing.Color.FromArgb(75, 85, 99) }; var keyword = new System.Windows.Forms.TextBox { PlaceholderText = baa.dvb.aWV(), Location = new System.Drawing.Point(82, 55), Width = 500, Height = 32, Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right };
        // Each list item is indented with one ideographic space per level below 1, so level 1 has
        // none and level 2 has one, followed by code, name and a system-flag label.
        var list = new System.Windows.Forms.ListBox { Location = new System.Drawing.Point(24, 100), Size = new System.Drawing.Size(558, 300), Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right, IntegralHeight = false, FormattingEnabled = true, Font = new System.Drawing.Font(baa.dvb.kB(), 10F), BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle }; list.Format += (_, e) => { if (e.ListItem is FinanceStandardSubjectRow subject) e.Value = $"{new string('\u3000', subject.Level - 1)}{subject.Code}{baa.dvb.Lp()}{subject.Name}{baa.dvb.UZ()}{(subject.IsSystem == 1 ? baa.dvb.aWf() : baa.dvb.aWF())}"; };
        // Apply filters candidates by code or name, ignoring case, and selects the first match;
        // blank text shows them all. Enter in the keyword box moves focus to the list when it has
        // items.
        void Apply() { var text = keyword.Text.Trim(); var visible = candidates.Where(subject => text.Length == 0 || subject.Code.Contains(text, System.StringComparison.OrdinalIgnoreCase) || subject.Name.Contains(text, System.StringComparison.OrdinalIgnoreCase)).ToList(); list.DataSource = visible; list.DisplayMember = baa.dvb.RX(); if (visible.Count > 0) list.SelectedIndex = 0; } keyword.TextChanged += (_, _) => Apply(); keyword.KeyDown += (_, e) => { if (e.KeyCode == System.Windows.Forms.Keys.Enter && list.Items.Count > 0) { list.Focus(); e.SuppressKeyPress = true; } }; var cancel = Button(baa.dvb.hr()); cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel; cancel.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right; var save = RolePermissionUi.Apply(Button(baa.dvb.aWv(), true), _api.CanManage(baa.dvb.aaS())); save.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right; cancel.SetBounds(392, 416, 82, 34); save.SetBounds(484, 416, 100, 34);
        // On resize, the list, keyword box and buttons follow the client size, keeping the 62, 120
        // and 176 px margins around them.
        form.Resize += (_, _) => { list.Height = form.ClientSize.Height - 176; keyword.Width = form.ClientSize.Width - 120; cancel.Top = save.Top = form.ClientSize.Height - 64; cancel.Left = form.ClientSize.Width - 226; save.Left = form.ClientSize.Width - 134; list.Width = form.ClientSize.Width - 62; };
        // The dialog closes before the selection is cleared and data reloads; a failed mapping
        // keeps the dialog open with the selection intact.
        save.Click += async (_, _) => { if (list.SelectedItem is not FinanceStandardSubjectRow selected) { System.Windows.Forms.MessageBox.Show(form, baa.dvb.Bfb(), baa.dvb.wq()); return; } try { await _api.MapFinanceStandardSubjectsAsync(new FinanceStandardSubjectMappingInput(selected.Id, ids)); form.DialogResult = System.Windows.Forms.DialogResult.OK; form.Close(); _selectedSubjects.Clear(); await LoadDataAsync(); } catch (Exception ex) { MainForm.Message(baa.dvb.BfC(), ex.Message); } };
        // Apply runs once before showing so the list is filled from the start.
        form.Controls.AddRange([selectedLabel, keywordLabel, keyword, list, cancel, save]); Apply(); form.ShowDialog(FindForm());
    }

    #endregion


    #region Code from Dialog/Standard.cs

    /// <summary>
    /// Always refetches standard subjects first; if that fails the message is shown and no dialog
    /// opens.
    /// </summary>
    private async global::System.Threading.Tasks.Task ShowStandardSubjectsAsync()
    {
        try { _standardSubjects = await _api.GetFinanceStandardSubjectsAsync(); } catch (Exception ex) { MainForm.Message(baa.dvb.aWW(), ex.Message); return; }
        using var dialog = new System.Windows.Forms.Form { Text = baa.dvb.aas(), StartPosition = System.Windows.Forms.FormStartPosition.CenterParent, Size = new System.Drawing.Size(900, 590), MinimumSize = new System.Drawing.Size(760, 480), Font = new System.Drawing.Font(baa.dvb.kB(), 9F), BackColor = System.Drawing.Color.White };
        // Direction and system columns have names but no bound property; CellFormatting fills them
        // and prefixes level-2 names. The sync button opens the add-child dialog owned by this
        // dialog and, on success, refetches and rebinds the grid.
        var header = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Top, Height = 52, Padding = new System.Windows.Forms.Padding(14, 10, 14, 6) }; var grid = new System.Windows.Forms.DataGridView { Dock = System.Windows.Forms.DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = System.Drawing.Color.White, BorderStyle = System.Windows.Forms.BorderStyle.None }; var sync = RolePermissionUi.Apply(Button(baa.dvb.aWw(), true), _api.CanManage(baa.dvb.aaS())); sync.Location = new System.Drawing.Point(0, 5); sync.Click += async (_, _) => { if (await AddStandardSubjectChildAsync(dialog)) { try { _standardSubjects = await _api.GetFinanceStandardSubjectsAsync(); grid.DataSource = _standardSubjects; } catch (Exception ex) { MainForm.Message(baa.dvb.aWW(), ex.Message); } } }; header.Controls.Add(sync); header.Controls.Add(new System.Windows.Forms.Label { Text = baa.dvb.aWX(), AutoSize = true, ForeColor = System.Drawing.Color.FromArgb(100, 116, 139), Location = new System.Drawing.Point(170, 14) }); ReferenceUi.Grid(grid, 38); grid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn { HeaderText = baa.dvb.aBL(), DataPropertyName = baa.dvb.aCd(), FillWeight = 75 }); grid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn { HeaderText = baa.dvb.aay(), DataPropertyName = baa.dvb.RX(), FillWeight = 145 }); grid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn { Name = baa.dvb.aWG(), HeaderText = baa.dvb.aBl(), FillWeight = 65 }); grid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn { Name = baa.dvb.yV(), HeaderText = baa.dvb.agP(), FillWeight = 72 }); grid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn { HeaderText = baa.dvb.aWx(), DataPropertyName = baa.dvb.aWY(), FillWeight = 68 }); grid.CellFormatting += (_, e) => { if (e.RowIndex < 0 || e.ColumnIndex < 0 || grid.Rows[e.RowIndex].DataBoundItem is not FinanceStandardSubjectRow subject) return; if (grid.Columns[e.ColumnIndex].Name == baa.dvb.aWG()) e.Value = subject.BalanceDirection == baa.dvb.aBi() ? baa.dvb.aBJ() : baa.dvb.aBK(); else if (grid.Columns[e.ColumnIndex].Name == baa.dvb.yV()) e.Value = subject.IsSystem == 1 ? baa.dvb.aWf() : baa.dvb.aWg(); else if (grid.Columns[e.ColumnIndex].DataPropertyName == baa.dvb.RX()) e.Value = (subject.Level == 2 ? baa.dvb.aBe() : baa.dvb.fH()) + subject.Name; }; var close = Button(baa.dvb.zs()); close.DialogResult = System.Windows.Forms.DialogResult.Cancel; close.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right; var footer = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Bottom, Height = 48, Padding = new System.Windows.Forms.Padding(10) }; footer.Controls.Add(close); footer.Resize += (_, _) => close.Location = new System.Drawing.Point(footer.ClientSize.Width - close.Width - 10, 6); dialog.Controls.Add(grid); dialog.Controls.Add(footer); dialog.Controls.Add(header); grid.DataSource = _standardSubjects; dialog.ShowDialog(FindForm());
    }

    #endregion


    #region Code from Dialog/Unit.cs

    /// <summary>
    /// Shows the unit list with add, edit and delete actions. Each successful change reloads the
    /// list from the server and rebinds the grid. A fetch failure before the dialog appears is
    /// caught by the outer handler.
    /// </summary>
    private async global::System.Threading.Tasks.Task ShowUnitSettingsAsync()
    {
        try
        {
            // Assigned again by ReloadUnitsAsync, which the nested helpers share through this
            // local.
            var units = (await _api.GetFinanceUnitsAsync()).ToList();
            using var dialog = new System.Windows.Forms.Form { Text = baa.dvb.aaT(), StartPosition = System.Windows.Forms.FormStartPosition.CenterParent, Size = new System.Drawing.Size(620, 470), MinimumSize = new System.Drawing.Size(520, 380), Font = new System.Drawing.Font(baa.dvb.kB(), 9F), BackColor = System.Drawing.Color.White }; var grid = new System.Windows.Forms.DataGridView { Dock = System.Windows.Forms.DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = System.Drawing.Color.White, BorderStyle = System.Windows.Forms.BorderStyle.None }; ReferenceUi.Grid(grid, 38); grid.Columns.Add(new System.Windows.Forms.DataGridViewTextBoxColumn { HeaderText = baa.dvb.alb(), DataPropertyName = baa.dvb.RX(), FillWeight = 130 });
            // Binds a new list copy each time so the grid sees a new data source and redraws.
            void Populate() => grid.DataSource = units.ToList();
            // Fetches units, stores them in the shared local and rebinds; called before the dialog
            // opens and after each change.
            async Task ReloadUnitsAsync() { units = (await _api.GetFinanceUnitsAsync()).ToList(); Populate(); }
            // Opens a modal name editor; a null current creates a unit, sent with id 0. The
            // returned task is already complete because ShowDialog blocks.
            Task EditUnitAsync(FinanceUnitRow? current)
            {
                // On save the input dialog closes before the units reload; a failed save shows a
                // message and keeps it open.
                using var input = new System.Windows.Forms.Form { Text = current == null ? baa.dvb.aWh() : baa.dvb.aWH(), StartPosition = System.Windows.Forms.FormStartPosition.CenterParent, Size = new System.Drawing.Size(420, 210), FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog, Font = new System.Drawing.Font(baa.dvb.kB(), 9F) }; var name = new System.Windows.Forms.TextBox { Text = current?.Name ?? baa.dvb.fH(), Width = 260 }; var panel = new System.Windows.Forms.TableLayoutPanel { Dock = System.Windows.Forms.DockStyle.Fill, Padding = new System.Windows.Forms.Padding(20), ColumnCount = 2, RowCount = 2 }; panel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 95)); panel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100)); AddRow(panel, 0, baa.dvb.alb(), name); var save = RolePermissionUi.Apply(Button(baa.dvb.Ix(), true), _api.CanManage(baa.dvb.aaS())); save.Click += async (_, _) => { try { await _api.SaveFinanceUnitAsync(current?.Id ?? 0, new FinanceUnitInput(name.Text.Trim())); input.DialogResult = System.Windows.Forms.DialogResult.OK; input.Close(); await ReloadUnitsAsync(); } catch (Exception ex) { MainForm.Message(baa.dvb.Bfd(), ex.Message); } }; panel.Controls.Add(save, 1, 1); input.Controls.Add(panel); input.ShowDialog(dialog);
                return Task.CompletedTask;
            }
            // Edit and delete act on the grid's current row and do nothing without one; delete
            // asks for Yes first. Units are reloaded before the dialog is shown.
            var tools = new System.Windows.Forms.FlowLayoutPanel { Dock = System.Windows.Forms.DockStyle.Top, Height = 48, Padding = new System.Windows.Forms.Padding(4) }; var add = RolePermissionUi.Apply(Button(baa.dvb.aWy(), true), _api.CanManage(baa.dvb.aaS())); var edit = RolePermissionUi.Apply(Button(baa.dvb.SJ()), _api.CanManage(baa.dvb.aaS())); var delete = RolePermissionUi.Apply(Button(baa.dvb.It()), _api.CanManage(baa.dvb.aaS())); tools.Controls.AddRange([add, edit, delete]); add.Click += async (_, _) => await EditUnitAsync(null); edit.Click += async (_, _) => { if (grid.CurrentRow?.DataBoundItem is FinanceUnitRow current) await EditUnitAsync(current); }; delete.Click += async (_, _) => { if (grid.CurrentRow?.DataBoundItem is not FinanceUnitRow current || System.Windows.Forms.MessageBox.Show(dialog, baa.dvb.Bfc() + current.Name + baa.dvb.atT(), baa.dvb.awE(), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.Yes) return; try { await _api.DeleteFinanceUnitAsync(current.Id); await ReloadUnitsAsync(); } catch (Exception ex) { MainForm.Message(baa.dvb.BfD(), ex.Message); } }; var close = Button(baa.dvb.zs()); close.DialogResult = System.Windows.Forms.DialogResult.Cancel; var foot = new System.Windows.Forms.Panel { Dock = System.Windows.Forms.DockStyle.Bottom, Height = 48 }; foot.Controls.Add(close); foot.Resize += (_, _) => close.Location = new System.Drawing.Point(foot.ClientSize.Width - close.Width - 12, 7); dialog.Controls.Add(grid); dialog.Controls.Add(foot); dialog.Controls.Add(tools); await ReloadUnitsAsync(); dialog.ShowDialog(FindForm());
        }
        catch (Exception ex) { MainForm.Message(baa.dvb.aWZ(), ex.Message); }
    }

    #endregion
    #region Code from Interaction/CreatesChildren.cs

    /// <summary>
    /// Opens the create or edit dialog for a subject, null meaning create, and reloads the page
    /// only when the dialog closes with OK.
    /// </summary>
    private async global::System.Threading.Tasks.Task EditSubjectAsync(FinanceSubjectRow? current)
    {
        if (!_api.CanManage(baa.dvb.aaS())) return;
        // Level maps to combo index Level - 1, so Level 1 gives 0 and Level 2 gives 1; a new
        // subject starts at level 1. The category combo holds the stored category values
        // themselves, not display labels.
        using var form = new System.Windows.Forms.Form { Text = current == null ? baa.dvb.aWn() : baa.dvb.aWN(), Width = 430, Height = 390, StartPosition = System.Windows.Forms.FormStartPosition.CenterParent, FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false }; var name = new System.Windows.Forms.TextBox { Text = current?.Name ?? baa.dvb.fH(), Width = 250 }; var level = new System.Windows.Forms.ComboBox { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, Width = 250 }; level.Items.AddRange([baa.dvb.vg(), baa.dvb.vH()]); level.SelectedIndex = Math.Max(0, (current?.Level ?? 1) - 1); var cat = new System.Windows.Forms.ComboBox { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, Width = 250 }; cat.Items.AddRange([baa.dvb.aaG(), baa.dvb.aag()]); cat.SelectedItem = current?.Category ?? baa.dvb.aaG(); var parent = new System.Windows.Forms.ComboBox { DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList, Width = 250 };
        // Parent choices are every level-1 subject in _items, of any category.
        var parents = _items.Where(x => x.Level == 1).ToList();
        // Each parent Option stores the id as text; the current parent is found by comparing that
        // text. With no match or no parent, nothing is selected.
        parent.Items.AddRange(parents.Select(x => new Option(x.Id.ToString(), x.Name)).ToArray()); long pid = 0; if (current?.ParentId is long id2) { pid = id2; parent.SelectedItem = parent.Items.Cast<Option>().FirstOrDefault(x => x.Value == pid.ToString()); }
        // Cost allows two decimals from 0 up to 100000000; the profit and salary boxes are checked
        // only when the stored flag is 1.
        var cost = new System.Windows.Forms.NumericUpDown { DecimalPlaces = 2, Maximum = 100000000, Width = 250, Value = current?.CostPrice ?? 0m }; var unit = new System.Windows.Forms.TextBox { Text = current?.Unit ?? baa.dvb.fH(), Width = 250 }; var profit = new System.Windows.Forms.CheckBox { Text = baa.dvb.aWO(), Checked = current?.IncludeInProfit == 1 }; var salary = new System.Windows.Forms.CheckBox { Text = baa.dvb.aWo(), Checked = current?.IncludeInSalary == 1 }; var panel = new System.Windows.Forms.TableLayoutPanel { Dock = System.Windows.Forms.DockStyle.Fill, Padding = new System.Windows.Forms.Padding(18), ColumnCount = 2, RowCount = 9 }; panel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 100)); panel.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100)); AddRow(panel, 0, baa.dvb.Th(), name); AddRow(panel, 1, baa.dvb.aBA(), level); AddRow(panel, 2, baa.dvb.TM(), cat); AddRow(panel, 3, baa.dvb.aWP(), parent); AddRow(panel, 4, baa.dvb.aBB(), cost); AddRow(panel, 5, baa.dvb.aBC(), unit); AddRow(panel, 6, baa.dvb.aWp(), profit); AddRow(panel, 7, baa.dvb.adk(), salary);
        var save = RolePermissionUi.Apply(Button(baa.dvb.Ix(), true), _api.CanManage(baa.dvb.aaS())); save.Width = 80;
        // Builds the input with level as index + 1, parent as the parsed Option id or null when
        // none is selected, category defaulting to aaG, and the flags as 1 or 0. Success sets OK
        // for the reload after ShowDialog returns; failure keeps the dialog open.
        save.Click += async (_, _) => { try { var input = new FinanceSubjectInput(name.Text, level.SelectedIndex + 1, long.TryParse((parent.SelectedItem as Option)?.Value, out var p) ? p : null, cat.SelectedItem?.ToString() ?? baa.dvb.aaG(), salary.Checked ? 1 : 0, cost.Value, unit.Text, profit.Checked ? 1 : 0); if (current == null) await _api.CreateFinanceSubjectAsync(input); else await _api.UpdateFinanceSubjectAsync(current.Id, input); form.DialogResult = System.Windows.Forms.DialogResult.OK; form.Close(); } catch (Exception ex) { MainForm.Message(baa.dvb.BfE(), ex.Message); } }; panel.Controls.Add(save, 1, 8); form.Controls.Add(panel); form.ShowDialog(FindForm()); if (form.DialogResult == System.Windows.Forms.DialogResult.OK) await LoadDataAsync();
    }

    #endregion


    #region Code from Interaction/Delete.cs

    /// <summary>
    /// Needs permission and a Yes answer; then deletes the one subject and reloads, showing any
    /// error as a message.
    /// </summary>
    private async global::System.Threading.Tasks.Task DeleteSubjectAsync(FinanceSubjectRow row)
    {
        if (!_api.CanManage(baa.dvb.aaS()) || System.Windows.Forms.MessageBox.Show(FindForm(), baa.dvb.aWI() + row.Name + baa.dvb.atT(), baa.dvb.arL(), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.Yes) return;
        try { await _api.DeleteFinanceSubjectAsync(row.Id); await LoadDataAsync(); } catch (Exception ex) { MainForm.Message(baa.dvb.aWi(), ex.Message); }
    }

    /// <summary>
    /// Deletes every checked subject in one call. The ids are copied first so the confirmation and
    /// result messages report the count that was sent.
    /// </summary>
    private async global::System.Threading.Tasks.Task DeleteSelectedSubjectsAsync()
    {
        var ids = _selectedSubjects.ToArray(); if (ids.Length == 0) { System.Windows.Forms.MessageBox.Show(FindForm(), baa.dvb.aWJ(), baa.dvb.wq(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information); return; }
        if (System.Windows.Forms.MessageBox.Show(FindForm(), $"{baa.dvb.aWj()}{ids.Length}{baa.dvb.aWK()}", baa.dvb.aWk(), System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning) != System.Windows.Forms.DialogResult.Yes) return;
        // Selection is cleared only after the delete succeeds; a failure leaves it for a retry.
        try { await _api.DeleteFinanceSubjectsAsync(ids); _selectedSubjects.Clear(); await LoadDataAsync(); System.Windows.Forms.MessageBox.Show(FindForm(), $"{baa.dvb.aWL()}{ids.Length}{baa.dvb.aWl()}", baa.dvb.aWM(), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information); } catch (Exception ex) { MainForm.Message(baa.dvb.aWm(), ex.Message); }
    }

    #endregion


    #region Code from Scope/Apply.cs

    /// <summary>
    /// Captures the toolbar inputs into the applied filter fields and rebuilds the grid. Category
    /// index 1 or 2 picks one of the two stored categories, and index 0 means all; level index 1 or
    /// 2 becomes that level, and 0 means all.
    /// </summary>
    private void ApplyFilters()
    {
        _appliedSearch = _search.Text.Trim();
        _appliedCategory = _category.SelectedIndex switch { 1 => baa.dvb.aaG(), 2 => baa.dvb.aag(), _ => null };
        _appliedLevel = _level.SelectedIndex <= 0 ? null : _level.SelectedIndex;
        // Expands every parent with matching children when searching or filtering to level 2, so
        // matches are not hidden under a collapsed parent.
        Render(_appliedSearch.Length > 0 || _appliedLevel == 2);
    }

    #endregion


    #region Code from Scope/ToggleExpansion.cs

    /// <summary>
    /// Flips the collapsed state of an expandable parent, rebuilds the grid and keeps the toggled
    /// row current and the scroll position steady.
    /// </summary>
    private void ToggleExpansion(FinanceSubjectRow row)
    {
        if (!_expandableParents.Contains(row.Id)) return;
        // HashSet.Add returns false when the id is already present, so a collapsed parent is
        // removed and thereby expanded.
        if (!_collapsedParents.Add(row.Id)) _collapsedParents.Remove(row.Id);
        // Records the id of the top visible row before rebuilding, or the toggled row's id when
        // nothing is scrolled into view.
        var topId = _grid.FirstDisplayedScrollingRowIndex is >= 0 and var index && _grid.Rows[index].DataBoundItem is FinanceSubjectRow visible ? visible.Id : row.Id;
        Render();
        // Render binds a List<FinanceSubjectRow>, which makes this cast valid; ids are looked up
        // again because row positions shift after a collapse or expand.
        var currentIndex = ((List<FinanceSubjectRow>)_grid.DataSource).FindIndex(item => item.Id == row.Id);
        var topIndex = ((List<FinanceSubjectRow>)_grid.DataSource).FindIndex(item => item.Id == topId);
        if (currentIndex >= 0) _grid.CurrentCell = _grid.Rows[currentIndex].Cells[baa.dvb.aaX()];
        // If the old top row was a child hidden by the collapse, its index is -1 and the scroll
        // position is left as Render set it.
        if (topIndex >= 0) _grid.FirstDisplayedScrollingRowIndex = topIndex;
    }

    #endregion


    #region Code from Scope/Render.cs

    /// <summary>
    /// Builds the grid rows per category, ordered by category then id: each visible parent is
    /// followed by its visible children unless collapsed, then orphan rows. Example with search
    /// "wat": parent Rent (id 1) with children Water (2) and Power (3). Rent does not match, but
    /// Water does, so the matching children are [Water]. Rent becomes expandable, expandAll clears
    /// its collapse, and the rows are Rent then Water.
    /// </summary>
    private void Render(bool expandAll = false)
    {
        var rows = new List<FinanceSubjectRow>();
        // Expandability is recomputed from scratch because it depends on the current filters.
        _expandableParents.Clear();
        foreach (var group in _items.Where(row => _appliedCategory == null || row.Category == _appliedCategory).OrderBy(row => row.Category).ThenBy(row => row.Id).GroupBy(row => row.Category))
        {
            var parents = group.Where(row => row.Level == 1).ToList();
            var parentIds = parents.Select(row => row.Id).ToHashSet();
            // Level-2 rows of this category keyed by ParentId; a lookup returns an empty sequence
            // for a parent with no children.
            var children = group.Where(row => row.Level == 2).ToLookup(row => row.ParentId);
            foreach (var parent in parents)
            {
                var parentMatches = MatchesFilters(parent);
                // With the level-1 filter, children are dropped. Otherwise a matching parent keeps
                // all its children, and a non-matching parent keeps only the children that match.
                var matchingChildren = _appliedLevel == 1 ? new List<FinanceSubjectRow>() : children[parent.Id].Where(child => parentMatches || MatchesFilters(child)).ToList();
                // A parent with visible children is always listed, even under the level-2 filter,
                // so the children keep their place in the tree.
                if (matchingChildren.Count > 0)
                {
                    _expandableParents.Add(parent.Id);
                    if (expandAll) _collapsedParents.Remove(parent.Id);
                }
                else if (!parentMatches || _appliedLevel == 2) continue;
                rows.Add(parent);
                if (!_collapsedParents.Contains(parent.Id)) rows.AddRange(matchingChildren);
            }
            // Orphans are rows that are not level 1 and either not level 2 or lacking a parent in
            // this category's level-1 set. They are listed flat after the tree, subject to the
            // level and search filters.
            rows.AddRange(group.Where(row => row.Level != 1 && (row.Level != 2 || row.ParentId is not long parentId || !parentIds.Contains(parentId)) && (!_appliedLevel.HasValue || row.Level == _appliedLevel.Value) && MatchesFilters(row)));
        }
        _grid.DataSource = rows;
        // Rebinding drops cell values, so the checkboxes are restored from _selectedSubjects; the
        // CellValueChanged events this triggers leave the set unchanged.
        foreach (System.Windows.Forms.DataGridViewRow row in _grid.Rows) if (row.DataBoundItem is FinanceSubjectRow subject) row.Cells[baa.dvb.aax()].Value = _selectedSubjects.Contains(subject.Id);
        // Clears the default first-row selection that binding leaves behind.
        _grid.ClearSelection();
    }


    #endregion


    #region Code from Scope/MatchesFilters.cs

    /// <summary>
    /// Case-insensitive name search; a blank search box is trimmed to an empty string, which
    /// string.Contains matches in every name.
    /// </summary>
    private bool MatchesFilters(FinanceSubjectRow row) => row.Name.Contains(_appliedSearch, System.StringComparison.OrdinalIgnoreCase);

    #endregion

    /// <summary>
    /// Pairs a stored value with a display label; ToString returns the label so combo boxes display
    /// it while code reads Value.
    /// </summary>
    private sealed record Option(string Value, string Label) { public override string ToString() => Label; }

}
