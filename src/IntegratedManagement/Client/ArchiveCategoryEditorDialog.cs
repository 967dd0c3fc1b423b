/*
 * Provides a modal Windows Forms dialog for creating or editing an archive category. The dialog
 * covers the category's name, optional parent, reminder interval, the ticket types linked to it,
 * and an ordered list of field definitions mapped to ticket source fields. The constructor builds
 * and wires every control but leaves Save disabled, so LoadAsync must be awaited to fetch source
 * options and field rows before saving can work. Almost every edit ends in Canvas, which rebuilds
 * both mapping canvases, the grid's source column and the summary from _ticketIds and the row
 * Tags. Each grid row's Tag holds its ArchiveFieldDefinition record, and remapping replaces it
 * with a `with` copy; SaveAsync reads labels, order and list visibility back from the cells and
 * sends them through ClientApi.
 */
using System.Drawing;
using System.Windows.Forms;
using IntegratedManagement.Shared;

namespace IntegratedManagement.Client;

internal sealed class ArchiveCategoryEditorDialog : Form
{
    private readonly ClientApi _api;
    /// <summary>
    /// Null when creating a new category; its Id is what separates "linked to this category" from
    /// "linked to another one" in the constructor, the connect handler and Canvas.
    /// </summary>
    private readonly ArchiveCategory? _category;
    private readonly IReadOnlyList<ArchiveCategory> _categories;
    private readonly IReadOnlyList<ArchiveTicketMapping> _mappings;
    private readonly CustomerRoundedTextBox _name = new();
    private readonly ExpenseFormCombo _parent = new(baa.dvb.Hw());
    private readonly ExpenseFormCombo _remind = new(baa.dvb.HX());
    /// <summary>
    /// Ticket type ids linked to this category, seeded from mappings whose ArchiveCategoryId equals
    /// the edited category's Id and empty for a new one; the canvas connect and disconnect handlers
    /// change it, and Canvas and SaveAsync read it.
    /// </summary>
    private readonly HashSet<long> _ticketIds;
    private readonly ReportMappingCanvas _categoryCanvas;
    private readonly ReportMappingCanvas _fieldCanvas;
    private readonly TabControl _tabs;
    private readonly Label _summary;
    private readonly DataGridView _fields;
    private readonly CustomerRoundedTextBox _newField;
    private readonly ExpenseFormCombo _newType;
    private readonly Button _save;
    /// <summary>
    /// Stays empty until LoadAsync succeeds, so the field canvas shows no sources and
    /// OnFieldConnected's Single lookup fails until then.
    /// </summary>
    private IReadOnlyList<ArchiveTicketFieldOption> _sourceOptions = [];
    /// <summary>
    /// _loading makes Canvas a no-op during construction and loading; _loaded stays false if
    /// LoadAsync throws, which keeps Save disabled and makes SaveAsync return early.
    /// </summary>
    private bool _loading = true, _loaded;
    private const string NewFieldTarget = "__new_archive_field";
    /// <summary>
    /// These option records override ToString to return Name, so the combo boxes display the name
    /// while SelectedItem still carries the id, key or month count.
    /// </summary>
    private sealed record ParentOption(long Id, string Name)
    {
        public override string ToString()
        {
            return Name;
        }
    }
    private sealed record TypeOption(string Key, string Name)
    {
        public override string ToString()
        {
            return Name;
        }
    }
    private sealed record ReminderOption(int Months, string Name)
    {
        public override string ToString()
        {
            return Name;
        }
    }
    public ArchiveCategoryEditorDialog(ClientApi api, ArchiveCategory? category, IReadOnlyList<ArchiveCategory> categories, IReadOnlyList<ArchiveTicketMapping> mappings, long parentId)
    {
        // Collection expressions make an empty set for a new category, or the ticket type ids
        // whose mapping points at this category's Id.
        _api = api; _category = category; _categories = categories; _mappings = mappings; _ticketIds = category is null ? [] : [.. mappings.Where(m => m.ArchiveCategoryId == category.Id).Select(m => m.TicketTypeId)];
        _categoryCanvas = new() { LeftTitle = baa.dvb.Hx(), RightTitle = baa.dvb.HY() }; _fieldCanvas = new() { LeftTitle = baa.dvb.Hy(), RightTitle = baa.dvb.HZ() }; _tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(18, 9) }; _summary = new Label { Dock = DockStyle.Bottom, Height = 34, ForeColor = ReferenceUi.Muted, TextAlign = ContentAlignment.MiddleLeft }; _fields = new DataGridView { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle, SelectionMode = DataGridViewSelectionMode.FullRowSelect, MultiSelect = false };
        _newField = new() { PlaceholderText = baa.dvb.Hz() }; _newType = new(baa.dvb.hA()); _save = ReferenceUi.Button(baa.dvb.ha(), true, 100);
        Text = category is null ? baa.dvb.hb() : baa.dvb.hB(); ClientSize = new Size(1120, 760); MinimumSize = new Size(930, 630); StartPosition = FormStartPosition.CenterParent; BackColor = Color.White; Font = ReferenceUi.Font(9f, false); AutoScaleMode = AutoScaleMode.Dpi; Tag = baa.dvb.HM();
        TableLayoutPanel header = new() { Dock = DockStyle.Top, Height = 140, Padding = new Padding(20, 8, 20, 4), ColumnCount = 4, RowCount = 3 };
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90)); header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); header.RowStyles.Add(new RowStyle(SizeType.Absolute, 43)); header.RowStyles.Add(new RowStyle(SizeType.Absolute, 43)); header.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        _name.Text = category?.Name ?? baa.dvb.fH(); _name.Dock = DockStyle.Fill; _name.Margin = new Padding(8, 5, 10, 5); header.Controls.Add(FieldLabel(baa.dvb.hC()), 0, 0); header.Controls.Add(_name, 1, 0); header.Controls.Add(FieldLabel(baa.dvb.hc()), 2, 0); header.Controls.Add(_parent, 3, 0); _parent.Items.Add(new ParentOption(0L, baa.dvb.Hw()));
        // Only top-level categories (ParentId 0) are offered as parents, and the category itself
        // is excluded, so it can never be chosen as its own parent.
        foreach (ArchiveCategory option in categories.Where(x => x.ParentId == 0L && x.Id != category?.Id)) _parent.Items.Add(new ParentOption(option.Id, option.Name));
        // If parentId matches no option, the first item (Id 0) is selected, which makes IsRoot
        // true; changing the parent reruns Canvas because IsRoot decides what can be edited.
        _parent.SelectedItem = _parent.Items.Cast<ParentOption>().FirstOrDefault(x => x.Id == parentId) ?? _parent.Items[0]; _parent.SelectedIndexChanged += (_, _) => Canvas();
        _remind.Items.AddRange([new ReminderOption(12, baa.dvb.hD()), new ReminderOption(6, baa.dvb.hd()), new ReminderOption(3, baa.dvb.hE()), new ReminderOption(1, baa.dvb.he()), new ReminderOption(0, baa.dvb.hF())]);
        // A new category defaults to 1 month; a stored value outside 12, 6, 3, 1 and 0 also falls
        // back to Items[3], the 1-month option, so RemindMonths 2 shows as 1.
        _remind.SelectedItem = _remind.Items.Cast<ReminderOption>().FirstOrDefault(x => x.Months == (category?.RemindMonths ?? 1)) ?? _remind.Items[3];
        header.Controls.Add(FieldLabel(baa.dvb.hf()), 0, 1); header.Controls.Add(_remind, 1, 1); Label reminderHint = new() { Text = baa.dvb.hG(), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = ReferenceUi.Muted }; header.Controls.Add(reminderHint, 2, 1); header.SetColumnSpan(reminderHint, 2);
        foreach (ExpenseFormCombo x in new[] { _parent, _remind }) { x.Dock = DockStyle.Fill; x.Margin = new Padding(8, 5, 10, 5); }
        Label reportHint = new() { Text = baa.dvb.hg(), Dock = DockStyle.Fill, ForeColor = ReferenceUi.Muted, TextAlign = ContentAlignment.MiddleLeft }; header.Controls.Add(reportHint, 0, 2); header.SetColumnSpan(reportHint, 4);
        // Ticket node ids are TicketTypeId strings, so a disconnect parses link.Source back to a
        // long. A field disconnect clears SourceKey only when the row still points at that source
        // and is mappable; otherwise the Canvas redraw restores the link.
        TabPage categoryTab = new(baa.dvb.hH()) { BackColor = Color.White, Padding = new Padding(12) }, fieldTab = new(baa.dvb.hh()) { BackColor = Color.White, Padding = new Padding(12) }, fieldsTab = new(baa.dvb.hI()) { BackColor = Color.White, Padding = new Padding(12) }; categoryTab.Controls.Add(_categoryCanvas); fieldTab.Controls.Add(_fieldCanvas); fieldTab.Controls.Add(_summary); _tabs.TabPages.AddRange([categoryTab, fieldTab, fieldsTab]); _categoryCanvas.Connected += OnTicketConnected; _categoryCanvas.Disconnected += link => { if (IsRoot) { _ticketIds.Remove(long.Parse(link.Source)); Canvas(); } }; _fieldCanvas.Connected += OnFieldConnected; _fieldCanvas.Disconnected += link => { DataGridViewRow? row = Row(link.Target); if (IsRoot && row?.Tag is ArchiveFieldDefinition field && field.SourceKey == link.Source && IsMappable(field)) row.Tag = field with { SourceKey = null }; Canvas(); };
        // EndEdit commits an in-progress label edit so the field canvas shows the edited name
        // after switching tabs.
        _tabs.SelectedIndexChanged += (_, _) => { _fields.EndEdit(); Canvas(); };
        _fields.Columns.Add(new DataGridViewTextBoxColumn { Name = baa.dvb.hi(), HeaderText = baa.dvb.hJ(), FillWeight = 28, SortMode = DataGridViewColumnSortMode.NotSortable }); _fields.Columns.Add(new DataGridViewTextBoxColumn { Name = baa.dvb.hj(), HeaderText = baa.dvb.hK(), ReadOnly = true, FillWeight = 26, SortMode = DataGridViewColumnSortMode.NotSortable }); _fields.Columns.Add(new DataGridViewTextBoxColumn { Name = baa.dvb.hk(), HeaderText = baa.dvb.hL(), ReadOnly = true, FillWeight = 30, SortMode = DataGridViewColumnSortMode.NotSortable }); _fields.Columns.Add(new DataGridViewCheckBoxColumn { Name = baa.dvb.hl(), HeaderText = baa.dvb.hM(), AutoSizeMode = DataGridViewAutoSizeColumnMode.None, Width = 108, Resizable = DataGridViewTriState.False });
        // Adds three narrow button columns whose Name values the click handler below matches: the
        // first moves a row up, the second moves it down, and the third deletes it.
        foreach ((string c, string t) in new[] { (baa.dvb.hm(), baa.dvb.hN()), (baa.dvb.hn(), baa.dvb.hO()), (baa.dvb.ho(), baa.dvb.hP()) }) _fields.Columns.Add(new DataGridViewButtonColumn { Name = c, HeaderText = baa.dvb.fH(), Text = t, UseColumnTextForButtonValue = true, AutoSizeMode = DataGridViewAutoSizeColumnMode.None, Width = 34, Resizable = DataGridViewTriState.False });
        // A checkbox commits as soon as it is dirty, so ShowInList is current without leaving the
        // cell. The click handler ignores header clicks (index -1) and non-root categories, and it
        // deletes a row only when the field is not fixed.
        _fields.ColumnHeadersHeight = 34; _fields.RowTemplate.Height = 34; _fields.EnableHeadersVisualStyles = false; _fields.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(246, 248, 251); _fields.GridColor = Color.FromArgb(227, 231, 237); _fields.CurrentCellDirtyStateChanged += (_, _) => { if (_fields.IsCurrentCellDirty && _fields.CurrentCell is DataGridViewCheckBoxCell) _fields.CommitEdit(DataGridViewDataErrorContexts.Commit); }; _fields.CellEndEdit += (_, _) => Canvas(); _fields.CellContentClick += (_, e) => { if (!IsRoot || e.RowIndex < 0 || e.ColumnIndex < 0) return; string column = _fields.Columns[e.ColumnIndex].Name; if (column == baa.dvb.hm()) MoveRow(e.RowIndex, -1); else if (column == baa.dvb.hn()) MoveRow(e.RowIndex, 1); else if (column == baa.dvb.ho() && _fields.Rows[e.RowIndex].Tag is ArchiveFieldDefinition field && !IsFixed(field)) _fields.Rows.RemoveAt(e.RowIndex); Canvas(); };
        // The TypeOption keys become the ValueType of new fields, and index 0 is preselected.
        _newType.Items.AddRange([new TypeOption(baa.dvb.eX(), baa.dvb.hp()), new TypeOption(baa.dvb.eV(), baa.dvb.eu()), new TypeOption(baa.dvb.FF(), baa.dvb.hQ()), new TypeOption(baa.dvb.FS(), baa.dvb.hq())]); _newType.SelectedIndex = 0; Button add = ReferenceUi.Button(baa.dvb.hR(), false, 110); add.Click += (_, _) => AddField();
        TableLayoutPanel create = new() { Dock = DockStyle.Bottom, Height = 48, ColumnCount = 3, Padding = new Padding(0, 7, 0, 4) }; create.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); create.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112)); create.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 116)); _newField.Dock = DockStyle.Fill; _newField.Margin = new Padding(4, 0, 10, 0); create.Controls.Add(_newField, 0, 0); create.Controls.Add(_newType, 1, 0); create.Controls.Add(add, 2, 0);
        fieldsTab.Controls.Add(_fields); fieldsTab.Controls.Add(create);
        FlowLayoutPanel bottom = new() { Dock = DockStyle.Bottom, Height = 60, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(20, 10, 20, 6), BackColor = Color.White }; Button cancel = ReferenceUi.Button(baa.dvb.hr(), false, 82); cancel.Click += (_, _) => Close(); _save.Click += async (_, _) => await SaveAsync(); bottom.Controls.AddRange([_save, cancel]);
        // Docking is laid out from the last added control backwards, so header and bottom claim
        // their strips first and _tabs fills the space left over.
        Controls.Add(_tabs); Controls.Add(bottom); Controls.Add(header); InputFieldHeight.ApplyTree(header);
        InputFieldHeight.ApplyTree(create);
        _name.TextChanged += (_, _) => Canvas();
        // Save stays off until LoadAsync has loaded the fields.
        _save.Enabled = false;
    }
    private static Label FieldLabel(string c) { return new Label { Text = c, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, ForeColor = ReferenceUi.Muted }; }
    /// <summary>
    /// Must be awaited after construction. Any exception propagates to the caller, and the finally
    /// block still ends loading, enables Save only on success and draws the canvases.
    /// </summary>
    public async Task LoadAsync()
    {
        _loading = true; _save.Enabled = false;
        try
        {
            _sourceOptions = await _api.GetArchiveTicketFieldOptionsAsync();
            IReadOnlyList<ArchiveFieldDefinition> fields = _category is null ? DefaultFields() : await _api.GetArchiveCategoryFieldsAsync(_category.Id);
            // Rows are cleared before re-adding, so a repeated load does not duplicate them;
            // fields of kind hT with either of two particular keys are not shown.
            _fields.Rows.Clear(); foreach (ArchiveFieldDefinition field in fields.Where(f => f.Kind != baa.dvb.hT() || !(f.Key == baa.dvb.arF() || f.Key == baa.dvb.arf()))) AddField(field); _loaded = true;
        }
        finally { _loading = false; _save.Enabled = _loaded; Canvas(); }
    }
    /// <summary>
    /// Nine definitions for a new category, all of kind hT with no source key and sort orders 0 to
    /// 8.
    /// </summary>
    private static IReadOnlyList<ArchiveFieldDefinition> DefaultFields()
    {
        return [new(baa.dvb.hS(), baa.dvb.hs(), baa.dvb.hT(), null, baa.dvb.ht(), 0), new(baa.dvb.hU(), baa.dvb.hu(), baa.dvb.hT(), null, baa.dvb.eV(), 1), new(baa.dvb.hV(), baa.dvb.hv(), baa.dvb.hT(), null, baa.dvb.eV(), 2), new(baa.dvb.hW(), baa.dvb.hw(), baa.dvb.hT(), null, baa.dvb.eX(), 3), new(baa.dvb.FF(), baa.dvb.hX(), baa.dvb.hT(), null, baa.dvb.eX(), 4), new(baa.dvb.hx(), baa.dvb.Fk(), baa.dvb.hT(), null, baa.dvb.eX(), 5), new(baa.dvb.hY(), baa.dvb.FJ(), baa.dvb.hT(), null, baa.dvb.eX(), 6), new(baa.dvb.hy(), baa.dvb.hZ(), baa.dvb.hT(), null, baa.dvb.eX(), 7), new(baa.dvb.hz(), baa.dvb.Fr(), baa.dvb.hT(), null, baa.dvb.FS(), 8)];
    }
    /// <summary>
    /// True only when the parent option's Id is 0. For non-root categories the handlers refuse
    /// edits, Canvas disables the mapping controls, and SaveAsync sends no tickets and null fields.
    /// </summary>
    private bool IsRoot => (_parent.SelectedItem as ParentOption)?.Id == 0;
    /// <summary>
    /// Finds a row by its Tag's key, or null when there is none; AddField uses this to reject
    /// duplicate keys.
    /// </summary>
    private DataGridViewRow? Row(string key) { return _fields.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => (r.Tag as ArchiveFieldDefinition)?.Key == key); }
    /// <summary>
    /// Single throws unless exactly one mapping matches the dragged node. If the ticket type
    /// already belongs to another category, the user must confirm the move; answering No redraws
    /// the canvas, which removes the link the user drew.
    /// </summary>
    private void OnTicketConnected(ReportMappingLink link)
    {
        if (!IsRoot) return;
        ArchiveTicketMapping m = _mappings.Single(x => x.TicketTypeId.ToString() == link.Source);
        if (m.ArchiveCategoryId is > 0 && m.ArchiveCategoryId != _category?.Id)
        {
            string existing = _categories.FirstOrDefault(c => c.Id == m.ArchiveCategoryId)?.Name ?? baa.dvb.IA();
            if (MessageBox.Show(this, baa.dvb.Ia() + existing + baa.dvb.IB(), baa.dvb.Ib(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { Canvas(); return; }
        }
        _ticketIds.Add(m.TicketTypeId); Canvas();
    }
    /// <summary>
    /// Dropping a source on the special "new" target creates a mappable field with a generated key;
    /// dropping it on an existing mappable row rebinds that row's SourceKey. Errors such as an
    /// over-long key are shown as a message, and Canvas always runs so the canvas matches the rows.
    /// </summary>
    private void OnFieldConnected(ReportMappingLink link)
    {
        if (!IsRoot) return;
        try
        {
            ArchiveTicketFieldOption source = _sourceOptions.Single(s => s.SourceKey == link.Source);
            if (link.Target == baa.dvb.IC())
            {
                AddField(new ArchiveFieldDefinition(UniqueKey(source.Label), source.Label, baa.dvb.Ic(), source.SourceKey, source.ValueType, _fields.RowCount));
            }
            else
            {
                DataGridViewRow? row = Row(link.Target);
                if (row?.Tag is ArchiveFieldDefinition field && IsMappable(field))
                {
                    row.Tag = field with { SourceKey = source.SourceKey };
                }
            }
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, baa.dvb.ID(), MessageBoxButtons.OK, MessageBoxIcon.Information); }
        Canvas();
    }
    /// <summary>
    /// Rebuilds all derived UI from _ticketIds, the row Tags and the name box. Nothing is drawn
    /// while loading, because rows and _sourceOptions are not ready yet.
    /// </summary>
    private void Canvas()
    {
        if (_loading) return;
        bool root = IsRoot; string category = string.IsNullOrWhiteSpace(_name.Text) ? baa.dvb.HY() : _name.Text.Trim();
        _newField.Enabled = _newType.Enabled = _fields.Enabled = _fieldCanvas.Enabled = _categoryCanvas.Enabled = root; _tabs.TabPages[2].Enabled = root;
        // A ticket node linked to a different category shows that category's name as its
        // annotation; otherwise it shows the subject name.
        ReportMappingNode[] tickets = [.. _mappings.Select(m => new ReportMappingNode(m.TicketTypeId.ToString(), m.TicketTypeName, baa.dvb.IE(), root, m.ArchiveCategoryId is > 0 && m.ArchiveCategoryId != _category?.Id ? baa.dvb.arG() + (_categories.FirstOrDefault(c => c.Id == m.ArchiveCategoryId)?.Name ?? baa.dvb.arg()) : m.SubjectName))];
        _categoryCanvas.SetNodes(tickets, [new ReportMappingNode(baa.dvb.Id(), category, baa.dvb.IE(), root, baa.dvb.Ie(), false)], _ticketIds.Select(id => new ReportMappingLink(id.ToString(), baa.dvb.Id())), false);
        ArchiveTicketMapping[] selected = [.. _mappings.Where(m => _ticketIds.Contains(m.TicketTypeId))];
        // Sources offered by the selected ticket types; this is empty when the category is not
        // root or no ticket is selected.
        HashSet<string> keys = root && selected.Length > 0 ? BusinessReportDefaults.AvailableSources(selected.Select(m => new ReportTicketOption(m.TicketTypeId, m.TicketTypeName, m.SubjectName, m.ArchiveCategoryId))) : [];
        var rows = _fields.Rows.Cast<DataGridViewRow>().Select(r => (Row: r, Field: (ArchiveFieldDefinition)r.Tag!)).ToArray(); var linked = rows.Where(x => !string.IsNullOrEmpty(x.Field.SourceKey)).Select(x => new ReportMappingLink(x.Field.SourceKey!, x.Field.Key)).ToArray();
        var linkedOrder = linked.Select(l => l.Source).Distinct().ToArray();
        // Sources already linked are listed first, in link order, followed by the other available
        // sources (sort key 1000). For example, links to b then a with available {a, b, c} give b,
        // a, c. Only available sources can be connected, and a linked but unavailable one carries
        // a marker text. An extra "new field" target is enabled only when the category is root and
        // at least one ticket is selected.
        _fieldCanvas.SetNodes([.. _sourceOptions.Where(s => keys.Contains(s.SourceKey) || linkedOrder.Contains(s.SourceKey)).OrderBy(s => { int index = Array.IndexOf(linkedOrder, s.SourceKey); return index < 0 ? 1000 : index; }).Select(s => new ReportMappingNode(s.SourceKey, s.Label, s.ValueType, root && keys.Contains(s.SourceKey), keys.Contains(s.SourceKey) ? null : baa.dvb.arH()))], [.. rows.Select(x => new ReportMappingNode(x.Field.Key, Convert.ToString(x.Row.Cells[baa.dvb.hi()].Value) ?? x.Field.Label, x.Field.ValueType, root, Here(x.Field), !IsMappable(x.Field))), new ReportMappingNode(baa.dvb.IC(), baa.dvb.IF(), baa.dvb.eX(), root && selected.Length > 0, baa.dvb.If(), false)], linked, true);
        foreach ((DataGridViewRow Row, ArchiveFieldDefinition Field) item in rows)
        {
            // One particular key and kind hT rows get fixed texts; other rows show their mapped
            // source's label, or a kind-specific fallback when nothing matches.
            item.Row.Cells[baa.dvb.hk()].Value = item.Field.Key == baa.dvb.IG() ? baa.dvb.Ii() : item.Field.Kind == baa.dvb.hT() ? baa.dvb.II() : _sourceOptions.FirstOrDefault(s => s.SourceKey == item.Field.SourceKey)?.Label ?? (item.Field.Kind == baa.dvb.Ig() ? baa.dvb.Ih() : baa.dvb.IH());
        }
        // Counts mappable rows whose source the selected tickets no longer provide; the summary
        // appends this count only when it is above zero, and SaveAsync rejects the same condition.
        int missing = rows.Count(f => IsMappable(f.Field) && !string.IsNullOrEmpty(f.Field.SourceKey) && !keys.Contains(f.Field.SourceKey));
        _summary.Text = root ? baa.dvb.IJ() + _ticketIds.Count + baa.dvb.Ij() + (missing <= 0 ? baa.dvb.fH() : baa.dvb.IK() + missing + baa.dvb.Ik()) : baa.dvb.IL();
    }
    /// <summary>
    /// Fields of kind Ic, or of kind Ig other than the IG key, can take a source key.
    /// </summary>
    private static bool IsMappable(ArchiveFieldDefinition field) { return field.Kind == baa.dvb.Ic() || (field.Kind == baa.dvb.Ig() && field.Key != baa.dvb.IG()); }
    /// <summary>
    /// Returns the annotation text for a field's target node, and null for kinds it does not list.
    /// </summary>
    private static string Here(ArchiveFieldDefinition f) { return f.Key == baa.dvb.IG() ? baa.dvb.Im() : f.Kind == baa.dvb.hT() ? baa.dvb.IM() : f.Kind == baa.dvb.Ig() ? baa.dvb.Il() : null!; }
    /// <summary>
    /// The IG key and six of the nine default keys cannot be deleted; the defaults hV, FF and hx
    /// can be.
    /// </summary>
    private static bool IsFixed(ArchiveFieldDefinition f) { return f.Key == baa.dvb.IG() || (f.Kind == baa.dvb.hT() && (f.Key == baa.dvb.hS() || f.Key == baa.dvb.hU() || f.Key == baa.dvb.hW() || f.Key == baa.dvb.hY() || f.Key == baa.dvb.hy() || f.Key == baa.dvb.hz())); }
    /// <summary>
    /// A duplicate key is ignored silently. Fixed rows have their delete button cell swapped for an
    /// empty read-only text cell, so no button is shown.
    /// </summary>
    private void AddField(ArchiveFieldDefinition field)
    {
        if (Row(field.Key) is not null) return;
        int r = _fields.Rows.Add(field.Label, field.Key, baa.dvb.fH()); DataGridViewRow row = _fields.Rows[r]; row.Tag = field; row.Cells[baa.dvb.hl()].Value = field.ShowInList;
        if (IsFixed(field)) { row.Cells[baa.dvb.ho()] = new DataGridViewTextBoxCell { Value = baa.dvb.fH() }; row.Cells[baa.dvb.ho()].ReadOnly = true; }
    }
    /// <summary>
    /// Out-of-range targets are ignored (moving row 0 up gives -1), as are cases where a pending
    /// edit cannot be committed. The moved row is then reselected so repeated clicks keep moving
    /// it.
    /// </summary>
    private void MoveRow(int c, int d)
    {
        int t = c + d; if (t < 0 || t >= _fields.RowCount || !_fields.EndEdit()) return; DataGridViewRow row = _fields.Rows[c]; _fields.Rows.RemoveAt(c); _fields.Rows.Insert(t, row); _fields.ClearSelection(); _fields.CurrentCell = row.Cells[baa.dvb.hi()]; row.Selected = true;
    }
    /// <summary>
    /// The base key comes from the category name and the label, and collisions are checked
    /// case-insensitively; if "k" and "k2" both exist, the result is "k3". The length check throws
    /// after suffixing, and callers show the message.
    /// </summary>
    private string UniqueKey(string c)
    {
        string b = ArchiveFieldKey.Generate(_name.Text, c); var exist = _fields.Rows.Cast<DataGridViewRow>().Select(r => ((ArchiveFieldDefinition)r.Tag!).Key).ToHashSet(StringComparer.OrdinalIgnoreCase); string n = b; int i = 2; while (exist.Contains(n)) n = b + i++;
        if (n.Length > 64) throw new ArgumentException(baa.dvb.IN()); return n;
    }
    /// <summary>
    /// Blank text only refocuses the box. The new row's SortOrder is the current row count, and
    /// SaveAsync renumbers all rows from grid order anyway.
    /// </summary>
    private void AddField()
    {
        if (!IsRoot) return;
        try
        {
            string c = _newField.Text.Trim(); if (c.Length == 0) { _newField.Focus(); return; }
            AddField(new ArchiveFieldDefinition(UniqueKey(c), c, baa.dvb.Ic(), null, (_newType.SelectedItem as TypeOption)?.Key ?? baa.dvb.eX(), _fields.RowCount)); _newField.Clear(); Canvas();
        }
        catch (Exception x) { MessageBox.Show(this, x.Message, baa.dvb.In(), MessageBoxButtons.OK, MessageBoxIcon.Information); }
    }
    /// <summary>
    /// Requires a successful load, a committed edit and a non-blank name. Labels are trimmed,
    /// SortOrder follows grid position and ShowInList comes from the checkbox. Linked sources are
    /// validated against the selected tickets only for a root category with at least one ticket.
    /// Success closes with OK; a failure shows the message and re-enables Save.
    /// </summary>
    private async Task SaveAsync()
    {
        if (!_loaded || !_fields.EndEdit()) return;
        if (string.IsNullOrWhiteSpace(_name.Text)) { MessageBox.Show(this, baa.dvb.arh(), baa.dvb.IP()); _name.Focus(); return; }
        _save.Enabled = false;
        try
        {
            bool root = IsRoot; var fields = root ? _fields.Rows.Cast<DataGridViewRow>().Select((r, index) => ((ArchiveFieldDefinition)r.Tag! with { Label = Convert.ToString(r.Cells[baa.dvb.hi()].Value)?.Trim() ?? baa.dvb.fH(), SortOrder = index, ShowInList = Convert.ToBoolean(r.Cells[baa.dvb.hl()].Value) })).ToArray() : null; var available = BusinessReportDefaults.AvailableSources(_mappings.Where(m => _ticketIds.Contains(m.TicketTypeId)).Select(m => new ReportTicketOption(m.TicketTypeId, m.TicketTypeName, m.SubjectName, m.ArchiveCategoryId)));
            if (root && _ticketIds.Count > 0 && fields!.Any(f => IsMappable(f) && !string.IsNullOrEmpty(f.SourceKey) && !available.Contains(f.SourceKey!))) throw new ArgumentException(baa.dvb.arI());
            // A non-root category sends an empty ticket list and null fields; the reminder falls
            // back to 1 month if no option is selected.
            await _api.SaveArchiveCategoryAsync(_category?.Id, _name.Text.Trim(), (_parent.SelectedItem as ParentOption)?.Id ?? 0L, root ? [.. _ticketIds] : [], fields!, remindMonths: (_remind.SelectedItem as ReminderOption)?.Months ?? 1);
            DialogResult = DialogResult.OK; Close();
        }
        catch (Exception x) { MessageBox.Show(this, x.Message, baa.dvb.ari(), MessageBoxButtons.OK, MessageBoxIcon.Error); _save.Enabled = true; }
    }
}
