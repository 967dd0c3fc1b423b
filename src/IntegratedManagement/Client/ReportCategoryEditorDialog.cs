/*
 * Runs a modal dialog that creates or edits one report category in three tabs: which ticket types
 * belong to it, which form sources feed which report columns, and the column table itself. Every
 * edit path (canvas link events, name typing, grid edits, add/copy/move/delete, tab switches)
 * updates the grid rows or `_ticketIds`, then calls `Bind`. `Bind` rebuilds both canvases, the
 * source column and the summary from that state. The grid rows are the single store for column
 * definitions, and each row's `Tag` holds the connected source key, with "" meaning unconnected.
 * `Save` reads the rows and the id set back into a `ReportCategoryInput` and sends it through the
 * API.
 */
using IntegratedManagement.Shared;

namespace IntegratedManagement.Client;
internal sealed class ReportCategoryEditorDialog : Form
{
    private readonly ClientApi _api;
    private readonly ReportConfiguration _configuration;
    /// <summary>
    /// Null when the dialog creates a new category; this decides the title, the default columns,
    /// whether a delete button appears and the id passed to the save call.
    /// </summary>
    private readonly ReportCategoryDefinition? _category;
    private readonly CustomerRoundedTextBox _name = new();
    private readonly DataGridView _fields = new() { Dock = DockStyle.Fill, AllowUserToAddRows = false, AllowUserToDeleteRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle, SelectionMode = DataGridViewSelectionMode.CellSelect };
    private readonly Button _save = ReferenceUi.Button(BusinessStrings.Save, true, 100);
    /// <summary>
    /// Stays true until the constructor has added the initial rows, so the `TextChanged` and
    /// `CellEndEdit` handlers and `Bind` do nothing while the form is still half built.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// Ticket type ids connected to this category, copied from the category so unsaved changes
    /// don't touch it; category-canvas nodes use these ids as strings, which is why the link
    /// handlers parse `link.Source` back to long.
    /// </summary>
    private readonly HashSet<long> _ticketIds;
    private readonly ReportMappingCanvas _categoryCanvas = new() { LeftTitle = BusinessStrings.AvailableTicketTypes, RightTitle = BusinessStrings.ConnectedToCategory };
    private readonly ReportMappingCanvas _fieldCanvas = new() { LeftTitle = BusinessStrings.ReportColumns, RightTitle = BusinessStrings.ShowOnReportColumns };
    private readonly Label _mappingSummary = new() { Dock = DockStyle.Bottom, Height = 30, ForeColor = ReferenceUi.Muted, TextAlign = ContentAlignment.MiddleLeft };

    public ReportCategoryEditorDialog(ClientApi api, ReportConfiguration configuration, ReportCategoryDefinition? category)
    {
        _api = api;
        _configuration = configuration;
        _category = category;
        // A new category starts with an empty set.
        _ticketIds = new HashSet<long>(category?.TicketTypeIds ?? []);
        Text = category is null ? BusinessStrings.NewCategory : BusinessStrings.EditCategory;
        ClientSize = new Size(1120, 740);
        MinimumSize = new Size(930, 610);
        StartPosition = FormStartPosition.CenterParent;
        BackColor = Color.White;
        Font = ReferenceUi.Font();
        Tag = BusinessIds.ReportCategoryEditorDialog;

        TableLayoutPanel header = new() { Dock = DockStyle.Top, Height = 94, ColumnCount = 2, RowCount = 2, Padding = new Padding(18, 8, 18, 4) };
        header.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        header.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
        header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        header.Controls.Add(new Label { Text = BusinessStrings.CategoryName, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight }, 0, 0);
        _name.Text = category?.Name ?? "";
        _name.Dock = DockStyle.Fill;
        _name.Margin = new Padding(10, 5, 10, 5);
        header.Controls.Add(_name, 1, 0);
        Label help = new() { Text = BusinessStrings.ReportMappingHelp, AutoSize = true, ForeColor = ReferenceUi.Muted, Margin = new Padding(0, 8, 0, 0) };
        header.Controls.Add(help, 0, 1);
        header.SetColumnSpan(help, 2);

        TabControl designTabs = new() { Dock = DockStyle.Fill, Padding = new Point(18, 9) };
        TabPage mappingPage = new(BusinessStrings.ConnectTicketTypesToCategory) { BackColor = Color.White, Padding = new Padding(12) };
        TabPage fieldsMappingPage = new(BusinessStrings.ConnectFormFieldsToColumns) { BackColor = Color.White, Padding = new Padding(12) };
        TabPage tablePage = new(BusinessStrings.ReportTable) { BackColor = Color.White, Padding = new Padding(12) };
        mappingPage.Controls.Add(_categoryCanvas);
        fieldsMappingPage.Controls.Add(_fieldCanvas);
        fieldsMappingPage.Controls.Add(_mappingSummary);
        designTabs.TabPages.AddRange([mappingPage, fieldsMappingPage, tablePage]);
        // The left-hand nodes of this canvas are built from `t.Id.ToString()` in `Bind`, so
        // `Source` always parses as a ticket type id; the target is always the single category
        // node.
        _categoryCanvas.Connected += link =>
        {
            _ticketIds.Add(long.Parse(link.Source));
            Bind();
        };
        _categoryCanvas.Disconnected += link =>
        {
            _ticketIds.Remove(long.Parse(link.Source));
            Bind();
        };
        // `Target` is a report column key and `Source` a form source key; connecting overwrites
        // whatever source the row held before, so each column has at most one source.
        _fieldCanvas.Connected += link =>
        {
            if (FindRow(link.Target) is { } row)
            {
                row.Tag = link.Source;
            }
            Bind();
        };
        _fieldCanvas.Disconnected += link =>
        {
            // Clears the row only if it still points at the disconnected source, so removing a
            // stale link does not wipe a newer connection made to the same column.
            if (FindRow(link.Target) is { } row && Convert.ToString(row.Tag) == link.Source)
            {
                row.Tag = "";
            }
            Bind();
        };
        _name.TextChanged += (_, _) => { if (!_loading) Bind(); };
        // Commits any pending cell edit before rebuilding, so the canvases on the newly shown tab
        // see the latest labels and types.
        designTabs.SelectedIndexChanged += (_, _) => { _fields.EndEdit(); Bind(); };

        Panel tabPanel = new() { Dock = DockStyle.Fill };
        _fields.Columns.Add(new DataGridViewTextBoxColumn { Name = BusinessIds.ReportFieldLabelColumn, HeaderText = BusinessStrings.ReportColumnName, FillWeight = 24, SortMode = DataGridViewColumnSortMode.NotSortable });
        _fields.Columns.Add(new DataGridViewTextBoxColumn { Name = BusinessIds.ReportFieldKeyColumn, HeaderText = BusinessStrings.ReportFieldKey, ReadOnly = true, Visible = false });
        // Cells in this column store the choice's key, so a row's value type round-trips as the
        // same identifier `AddField` wrote and `Save` reads.
        _fields.Columns.Add(new DataGridViewComboBoxColumn
        {
            Name = BusinessIds.ReportFieldTypeColumn,
            HeaderText = BusinessStrings.Type,
            FillWeight = 14,
            DisplayMember = BusinessIds.Name,
            ValueMember = BusinessIds.ReportFieldKeyColumn,
            DataSource = new[]
            {
                new Choice(BusinessIds.ReportFieldKindText, BusinessStrings.Text),
                new Choice(BusinessIds.ReportFieldKindNumber, BusinessStrings.Number),
                new Choice(BusinessIds.ReportFieldKindDateTime, BusinessStrings.DateTime),
                new Choice(BusinessIds.ReportFieldKindCurrency, BusinessStrings.CurrencyAmount),
                new Choice(BusinessIds.ReportSourceRowNumber, BusinessStrings.RowNumber)
            }
        });
        _fields.Columns.Add(new DataGridViewTextBoxColumn { Name = BusinessIds.ReportSourceColumn, HeaderText = BusinessStrings.FormFieldConnected, FillWeight = 28, ReadOnly = true });
        _fields.Columns.Add(new DataGridViewCheckBoxColumn { Name = BusinessIds.ReportRequiredColumn, HeaderText = BusinessStrings.Required, FillWeight = 9 });
        _fields.Columns.Add(new DataGridViewCheckBoxColumn { Name = BusinessIds.ReportShowInListColumn, HeaderText = BusinessStrings.ShowOnList, FillWeight = 12 });
        foreach (var (name, text) in new[] { (BusinessIds.ReportMoveUpButtonColumn, BusinessStrings.Up), (BusinessIds.ReportMoveDownButtonColumn, BusinessStrings.Down), (BusinessIds.ReportDeleteButtonColumn, BusinessStrings.Delete) })
        {
            _fields.Columns.Add(new DataGridViewButtonColumn { Name = name, HeaderText = "", Text = text, UseColumnTextForButtonValue = true, AutoSizeMode = DataGridViewAutoSizeColumnMode.None, Width = 30 });
        }
        // Swallows the grid's data errors, for example a stored value type that is not one of the
        // five choices, instead of letting the grid raise an exception dialog.
        _fields.DataError += (_, e) => e.ThrowException = false;
        _fields.CellEndEdit += (_, _) => { if (!_loading) Bind(); };
        _fields.CellContentClick += CellClick;
        FlowLayoutPanel fields = new() { Dock = DockStyle.Top, Height = 42, WrapContents = false };
        Button add = ReferenceUi.Button(BusinessStrings.AddColumn, false, 110);
        add.Click += (_, _) =>
        {
            // New columns get a prefixed key made from the first 10 characters of a formatted
            // GUID, with text type, no source and not required.
            AddField(new ReportFieldDefinition(BusinessIds.ReportFieldPrefix + Guid.NewGuid().ToString(BusinessIds.ReportFieldGuidFormat)[..10], BusinessStrings.NewColumn, BusinessIds.ReportFieldKindText, null, false));
            Bind();
        };
        ComboBox copy = new() { Width = 110, DropDownStyle = ComboBoxStyle.DropDownList };
        copy.Items.AddRange([BusinessStrings.HandlingTeam, BusinessStrings.ExecutiveDepartment, BusinessStrings.CsCenter]);
        copy.SelectedIndex = 0;
        Button copyFields = ReferenceUi.Button(BusinessStrings.CopyMissing, false, 90);
        copyFields.Click += (_, _) =>
        {
            // Only asks for confirmation when rows exist; answering anything but Yes keeps the
            // current table untouched.
            if (_fields.RowCount > 0 && MessageBox.Show(this, BusinessStrings.ReplaceExistingFormFields, BusinessStrings.ReportFormFields, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            _fields.Rows.Clear();
            // The index into this array matches the order of the three combo items, so the
            // selected entry picks which built-in category's default fields are copied.
            foreach (ReportFieldDefinition field in BusinessReportDefaults.Fields(new[] { BusinessIds.ProblemReportCategory, BusinessIds.ReceptionReportCategory, BusinessIds.CsReportCategory }[copy.SelectedIndex])) AddField(field);
            Bind();
        };
        fields.Controls.AddRange([add, copy, copyFields]);
        tabPanel.Controls.Add(_fields);
        tabPanel.Controls.Add(fields);
        tablePage.Controls.Add(tabPanel);

        FlowLayoutPanel buttons = new() { Dock = DockStyle.Bottom, Height = 58, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 10, 18, 0) };
        Button cancel = ReferenceUi.Button(BusinessStrings.Cancel, false, 85);
        cancel.Click += (_, _) => Close();
        _save.Click += async (_, _) => await Save();
        buttons.Controls.AddRange([_save, cancel]);
        // Deleting is offered only for saved categories whose code is none of the three built-in
        // ones.
        if (category is not null && category.Code is not BusinessIds.ProblemReportCategory and not BusinessIds.ReceptionReportCategory and not BusinessIds.CsReportCategory)
        {
            Button delete = ReferenceUi.Button(BusinessStrings.DeleteCategory, false, 90);
            delete.Click += async (_, _) =>
            {
                if (MessageBox.Show(this, BusinessStrings.ReportCategoryDeletePrompt, BusinessStrings.DeleteCategory, MessageBoxButtons.YesNo) != DialogResult.Yes) return;
                // On success the dialog closes with OK; a failed call leaves it open and shows the
                // error text.
                try { await _api.DeleteReportCategoryAsync(category.Id); DialogResult = DialogResult.OK; Close(); }
                catch (Exception ex) { MessageBox.Show(this, ex.Message, BusinessStrings.CategoryManagement); }
            };
            buttons.Controls.Add(delete);
        }
        // WinForms docks the most recently added controls first, so the header and buttons take
        // their top and bottom strips and the tab control fills the rest; `_fields` and its
        // toolbar follow the same rule above.
        Controls.Add(designTabs);
        Controls.Add(header);
        Controls.Add(buttons);
        // A new category starts with seven default columns, the first three prefilled with their
        // ticket field sources.
        foreach (ReportFieldDefinition field in category?.Fields ??
                 [
                     new(BusinessIds.ReportReceivedAtField, BusinessStrings.DateTime, BusinessIds.ReportFieldKindDateTime, BusinessStrings.ReceivedAtTicketField),
                     new(BusinessIds.ReportOrganizationField, BusinessStrings.HandlingTeam, BusinessIds.ReportFieldKindText, BusinessStrings.ReportOrganizationTicketField),
                     new(BusinessIds.ReportHandlerField, BusinessStrings.HandlerPerson, BusinessIds.ReportFieldKindText, BusinessStrings.ReportPersonTicketField),
                     new(BusinessIds.ReportTitleField, BusinessStrings.TitleSingular, BusinessIds.ReportFieldKindText, BusinessStrings.ReportTitleTicketField, false),
                     new(BusinessIds.ReportDetailsField, BusinessStrings.Details, BusinessIds.ReportFieldKindText, BusinessStrings.ReportContentTicketField, false),
                     new(BusinessIds.ReportRowField, BusinessStrings.Row, BusinessIds.ReportSourceRowNumber, null, false),
                     new(BusinessIds.ReportAmountField, BusinessStrings.Amount, BusinessIds.ReportFieldKindNumber, null, false)
                 ]) AddField(field);
        InputFieldHeight.ApplyTree(_name);
        // Cleared only after all rows exist so that this single `Bind` builds the first view.
        _loading = false;
        Bind();
    }

    /// <summary>
    /// Scans rows in order and returns the first whose hidden key cell equals `key`, or null when
    /// none does.
    /// </summary>
    private DataGridViewRow? FindRow(string key) => _fields.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => Convert.ToString(r.Cells[BusinessIds.ReportFieldKeyColumn].Value) == key);

    /// <summary>
    /// Appends one grid row for a field definition and locks the cells that the field's key makes
    /// fixed.
    /// </summary>
    private void AddField(ReportFieldDefinition field)
    {
        int index = _fields.Rows.Add();
        DataGridViewRow row = _fields.Rows[index];
        row.Cells[BusinessIds.ReportFieldLabelColumn].Value = field.Label;
        row.Cells[BusinessIds.ReportFieldKeyColumn].Value = field.Key;
        row.Cells[BusinessIds.ReportFieldTypeColumn].Value = field.ValueType;
        row.Cells[BusinessIds.ReportRequiredColumn].Value = field.Required;
        row.Cells[BusinessIds.ReportShowInListColumn].Value = field.ShowInList;
        // A null source key is stored as "", which `Bind` treats as not connected.
        row.Tag = field.SourceKey ?? "";
        // These five keys cannot be removed: the delete button cell is swapped for an empty
        // read-only text cell so nothing is clickable there.
        if (new[] { BusinessIds.ReportOrganizationField, BusinessIds.ReportReceivedAtField, BusinessIds.ReportHandlerField, BusinessIds.ReportRowField, BusinessIds.ReportAmountField }.Contains(field.Key))
        {
            row.Cells[BusinessIds.ReportDeleteButtonColumn] = new DataGridViewTextBoxCell { Value = "" };
            row.Cells[BusinessIds.ReportDeleteButtonColumn].ReadOnly = true;
        }
        // The required flag is locked for organization, received-at and handler only; row and
        // amount stay editable.
        if (new[] { BusinessIds.ReportOrganizationField, BusinessIds.ReportReceivedAtField, BusinessIds.ReportHandlerField }.Contains(field.Key)) row.Cells[BusinessIds.ReportRequiredColumn].ReadOnly = true;
        if (BusinessReportDefaults.CoreKeys.Contains(field.Key)) row.Cells[BusinessIds.ReportFieldTypeColumn].ReadOnly = true;
    }

    /// <summary>
    /// The grid's type column binds to this record's properties; `ToString` returns `Name` so any
    /// plain display of a choice shows its label.
    /// </summary>
    private sealed record Choice(string Key, string Name)
    {
        public override string ToString() => Name;
    }

    /// <summary>
    /// Rebuilds every derived view from the current rows and `_ticketIds`; it is cheap enough to be
    /// called after each single change.
    /// </summary>
    private void Bind()
    {
        if (_loading) return;
        string categoryName = string.IsNullOrWhiteSpace(_name.Text) ? BusinessStrings.NewCategory : _name.Text.Trim();
        var categoryAttributes = _configuration.TicketTypes.Select(t =>
        {
            // A ticket type can be linked only when it is unassigned or already belongs to this
            // category; otherwise its note names the category that owns it.
            bool selectable = t.CategoryId is null || t.CategoryId == _category?.Id;
            string source = t.CategoryId is null || t.CategoryId == _category?.Id
                ? t.SubjectName
                : BusinessStrings.CurrentCategoryPrefix
                  + _configuration.Categories.FirstOrDefault(c => c.Id == t.CategoryId)?.Name;
            return new ReportMappingNode(t.Id.ToString(), t.Name, BusinessIds.ReportCategoryNode, selectable, source);
        }).ToArray();
        _categoryCanvas.SetNodes(categoryAttributes, [new ReportMappingNode(
            BusinessIds.ReportCategoryNode,
            categoryName,
            BusinessIds.ReportCategoryNode,
            true)], _ticketIds.Select(id => new ReportMappingLink(id.ToString(), BusinessIds.ReportCategoryNode)));

        // Sources on offer come from the connected ticket types only; with none connected,
        // `available` is empty and every existing link counts as not supplied.
        var selectableTypes = _configuration.TicketTypes.Where(t => _ticketIds.Contains(t.Id)).ToArray();
        var available = selectableTypes.Length == 0 ? [] : BusinessReportDefaults.AvailableSources(selectableTypes);
        var rows = _fields.Rows.Cast<DataGridViewRow>().ToArray();
        var linked = rows.Select(r => Convert.ToString(r.Tag) ?? "").Where(s => s.Length > 0).ToHashSet();
        // Gives each linked source its first position in row order, so the left column lists
        // linked sources in the same order as the report columns.
        var linkedOrder = rows.Select(r => Convert.ToString(r.Tag) ?? "").Where(s => s.Length > 0).Distinct().ToArray();
        // Unlinked sources get 1000 and sort after linked ones in configuration order. For
        // example, rows tagged "b", "", "a" give b index 0 and a index 1, then every other
        // available source. Linked sources not supplied by the current types stay visible but
        // unselectable with a note.
        var formAttributes = _configuration.Sources
            .Where(s => available.Contains(s.Key) || linked.Contains(s.Key))
            .OrderBy(s => { int i = Array.IndexOf(linkedOrder, s.Key); return i < 0 ? 1000 : i; })
            .Select(s => new ReportMappingNode(s.Key, s.Label, s.ValueType, available.Contains(s.Key), available.Contains(s.Key) ? null : BusinessStrings.NotSuppliedByCurrentTicketType)).ToArray();
        var reportAttributes = rows.Select(r => new ReportMappingNode(
            Convert.ToString(r.Cells[BusinessIds.ReportFieldKeyColumn].Value) ?? "",
            Convert.ToString(r.Cells[BusinessIds.ReportFieldLabelColumn].Value) ?? "",
            Convert.ToString(r.Cells[BusinessIds.ReportFieldTypeColumn].Value) ?? BusinessIds.ReportFieldKindText,
            Convert.ToString(r.Cells[BusinessIds.ReportFieldKeyColumn].Value) != BusinessIds.ReportRowField)).ToArray();
        var fieldLinks = rows.Where(r => !string.IsNullOrEmpty(Convert.ToString(r.Tag))).Select(r => new ReportMappingLink(
            Convert.ToString(r.Tag)!, Convert.ToString(r.Cells[BusinessIds.ReportFieldKeyColumn].Value) ?? "")).ToArray();
        _fieldCanvas.SetNodes(formAttributes, reportAttributes, fieldLinks, true);
        foreach (DataGridViewRow row in rows)
        {
            // Refreshes the read-only source column; a tag that matches no configured source shows
            // as not connected.
            row.Cells[BusinessIds.ReportSourceColumn].Value = _configuration.Sources.FirstOrDefault(s => s.Key == Convert.ToString(row.Tag))?.Label ?? BusinessStrings.NotConnected;
        }
        // Counts links whose source the connected types no longer supply. With 3 links and one
        // such source, the summary shows the review text with 1; with 0 it shows the valid text.
        int missingState = fieldLinks.Count(l => !available.Contains(l.Source));
        _mappingSummary.Text = BusinessStrings.ReportMappingSummaryPrefix
                               + _ticketIds.Count
                               + BusinessStrings.ReportMappingSummaryMiddle
                               + fieldLinks.Length
                               + BusinessStrings.ReportMappingSummarySuffix
                               + (missingState > 0 ? BusinessStrings.ReportMappingSummaryReview + missingState + BusinessStrings.ReportMappingSummaryReviewEnd : BusinessStrings.ReportMappingSummaryValid);
    }

    /// <summary>
    /// Handles the Up, Down and Delete button columns; clicks on headers have a negative index and
    /// are ignored.
    /// </summary>
    private void CellClick(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
        var row = _fields.Rows[e.RowIndex];
        string column = _fields.Columns[e.ColumnIndex].Name;
        if (column == BusinessIds.ReportDeleteButtonColumn)
        {
            // Repeats the protected-key check from `AddField`, so these rows cannot be deleted
            // even if a button cell is reached.
            if (new[] { BusinessIds.ReportOrganizationField, BusinessIds.ReportReceivedAtField, BusinessIds.ReportHandlerField, BusinessIds.ReportRowField, BusinessIds.ReportAmountField }.Contains(Convert.ToString(row.Cells[BusinessIds.ReportFieldKeyColumn].Value))) return;
            _fields.Rows.Remove(row);
            Bind();
            return;
        }
        if (column is BusinessIds.ReportMoveUpButtonColumn or BusinessIds.ReportMoveDownButtonColumn)
        {
            // A pending edit that cannot be committed cancels the move rather than moving a row
            // mid-edit.
            if (!_fields.EndEdit()) return;
            // Up on the first row or Down on the last gives a target out of range, and the click
            // does nothing.
            int target = e.RowIndex + (column == BusinessIds.ReportMoveUpButtonColumn ? -1 : 1);
            if (target < 0 || target >= _fields.RowCount) return;
            // The same row object is reinserted, so its cells and `Tag` (the source link) move
            // with it.
            _fields.Rows.Remove(row);
            _fields.Rows.Insert(target, row);
            // Keeps the selection on the moved row so repeated clicks keep moving it.
            _fields.CurrentCell = row.Cells[BusinessIds.ReportFieldLabelColumn];
            Bind();
        }
    }

    private async Task Save()
    {
        // Commits the active cell edit first; if that fails, nothing is saved.
        if (!_fields.EndEdit()) return;
        // Disabled while the call runs so a second click cannot send a second save; it is
        // re-enabled only on failure.
        _save.Enabled = false;
        try
        {
            // Builds definitions in grid order. An unconnected row saves "" as its source, not
            // null, and an empty check box cell converts to false.
            ReportFieldDefinition[] fields = _fields.Rows.Cast<DataGridViewRow>().Select(r => new ReportFieldDefinition(
                Convert.ToString(r.Cells[BusinessIds.ReportFieldKeyColumn].Value) ?? "",
                Convert.ToString(r.Cells[BusinessIds.ReportFieldLabelColumn].Value)?.Trim() ?? "",
                Convert.ToString(r.Cells[BusinessIds.ReportFieldTypeColumn].Value) ?? BusinessIds.ReportFieldKindText,
                Convert.ToString(r.Tag), Convert.ToBoolean(r.Cells[BusinessIds.ReportRequiredColumn].Value), Convert.ToBoolean(r.Cells[BusinessIds.ReportShowInListColumn].Value))).ToArray();
            long[] ticketIds = _ticketIds.ToArray();
            // An existing category keeps its id and sort order; a new one passes a null id and the
            // current category count as its sort order.
            await _api.SaveReportCategoryAsync(_category?.Id, new ReportCategoryInput(_name.Text.Trim(), fields, ticketIds, _category?.SortOrder ?? _configuration.Categories.Count));
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, BusinessStrings.SaveFailed, MessageBoxButtons.OK, MessageBoxIcon.Error); _save.Enabled = true; }
    }
}
