/*
 * Shows a paged, searchable list of finance remarks fetched through the client API, with a modal
 * dialog to add or edit one and a confirm-then-delete action. Paging state (_page, _limit, _total)
 * is shared by the footer buttons, the page-size box, the keyword box and delete, and each of them
 * changes that state before calling LoadDataAsync. LoadDataAsync then requests that page, rebinds
 * the grid and re-enables the paging buttons. Typing in the keyword box resets to page one and
 * restarts a 350 ms timer, so a query is sent only after typing pauses. The Query and Reset
 * buttons stop that timer and load at once.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

/// <summary>
/// A UserControl hosting the remark list; nothing is loaded until LoadDataAsync is called.
/// </summary>
internal sealed class FinanceRemarksPage : UserControl
{
    private readonly ClientApi _api;
    private readonly TextBox _keyword = new();
    private readonly DataGridView _grid = new();
    private readonly Label _totalLabel = new();
    private readonly ComboBox _pageSize = new();
    private readonly Button _previous = new();
    private readonly Button _next = new();
    /// <summary>
    /// Debounce timer for the keyword box; its Tick handler is attached at the end of BuildLayout
    /// and stops the timer before loading.
    /// </summary>
    private readonly System.Windows.Forms.Timer _searchTimer = new() { Interval = 350 };
    private int _page = 1;
    private int _limit = 10;
    /// <summary>
    /// Total row count reported by the last successful load; the Next checks compare _page * _limit
    /// against it.
    /// </summary>
    private long _total;
    private string _lastKeyword = string.Empty;

    public FinanceRemarksPage(ClientApi api)
    {
        _api = api;
        BackColor = Color.FromArgb(245, 247, 251);
        BuildLayout();
    }

    /// <summary>
    /// Builds the static control tree once; grid columns and events come from SetupGrid.
    /// </summary>
    private void BuildLayout()
    {
        var root = new Panel { Dock = DockStyle.Fill, Padding = new Padding(22, 18, 22, 18), BackColor = BackColor };
        var hero = new Panel { Dock = DockStyle.Top, Height = 92, BackColor = Color.Transparent };
        hero.Controls.Add(new Label { Text = Strings.FinanceRemarksTitle, AutoSize = true, Location = new Point(0, 2), Font = new Font(Strings.Fonts, 21, FontStyle.Bold), ForeColor = Color.FromArgb(29, 41, 57) });
        hero.Controls.Add(new Label { Text = Strings.FinanceRemarksHero, AutoSize = true, Location = new Point(2, 48), Font = new Font(Strings.Fonts, 9), ForeColor = Color.FromArgb(102, 112, 133) });
        // The add button goes through RolePermissionUi.ApplyModify with a flag that is true when
        // the API reports either of the two permissions; the Save button in the edit dialog uses
        // the same check.
        var add = RolePermissionUi.ApplyModify(Action(Strings.AddRemark, true), _api.HasPermission(Strings.Perm1415) || _api.HasPermission(Strings.Perm1418));
        add.Size = new Size(120, 38);
        add.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // hero.Width is not final at this point, so the Resize handler below keeps the button
        // flush with the right edge.
        add.Location = new Point(hero.Width - add.Width, 7);
        add.Click += async (_, _) => await OpenEditAsync();
        hero.Resize += (_, _) => add.Left = hero.ClientSize.Width - add.Width;
        hero.Controls.Add(add);

        var card = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(18, 16, 18, 14) };
        card.Paint += (_, e) =>
        {
            using var pen = new Pen(Color.FromArgb(231, 235, 242));
            e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
        };
        var title = new Label { Text = $"{Strings.FinanceRemarksTitle} · {Strings.FinanceRemarksList}", Dock = DockStyle.Top, Height = 35, Font = new Font(Strings.Fonts, 11, FontStyle.Bold), ForeColor = Color.FromArgb(45, 55, 72), TextAlign = ContentAlignment.MiddleLeft };
        var search = new Panel { Dock = DockStyle.Top, Height = 58, Padding = new Padding(0, 8, 0, 8) };
        search.Controls.Add(new Label { Text = Strings.Keyword, AutoSize = true, Location = new Point(0, 17), ForeColor = Color.FromArgb(75, 85, 99) });
        _keyword.PlaceholderText = Strings.KeywordHint;
        _keyword.SetBounds(60, 9, 260, 32);
        _keyword.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        // Each keystroke returns to page one and restarts the timer, so only the last change
        // within 350 ms triggers a load.
        _keyword.TextChanged += (_, _) => { _page = 1; _searchTimer.Stop(); _searchTimer.Start(); };
        var query = Action(Strings.Query, true);
        query.SetBounds(330, 9, 70, 32);
        query.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        query.Click += async (_, _) => { _searchTimer.Stop(); await LoadDataAsync(); };
        var reset = Action(Strings.Reset);
        reset.SetBounds(408, 9, 70, 32);
        reset.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        reset.Click += async (_, _) => { _searchTimer.Stop(); _keyword.Clear(); _page = 1; await LoadDataAsync(); };
        // Keeps the buttons pinned right and the keyword box filling the gap; for a 600 px width,
        // query sits at 452, reset at 530 and the box is 372 wide, never less than 120.
        search.Resize += (_, _) =>
        {
            query.Left = search.ClientSize.Width - 148;
            reset.Left = search.ClientSize.Width - 70;
            _keyword.Width = Math.Max(120, query.Left - 70 - 10);
        };
        search.Controls.AddRange(new Control[] { _keyword, query, reset });
        SetupGrid();
        var footer = new Panel { Dock = DockStyle.Bottom, Height = 54, Padding = new Padding(0, 10, 0, 0) };
        _totalLabel.AutoSize = true;
        _totalLabel.Location = new Point(2, 18);
        _totalLabel.ForeColor = Color.FromArgb(100, 116, 139);
        _pageSize.DropDownStyle = ComboBoxStyle.DropDownList;
        _pageSize.Items.AddRange(new object[] { 10, 20, 50, 100 });
        _pageSize.SelectedItem = 10;
        _pageSize.Width = 76;
        _pageSize.Height = 30;
        _pageSize.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // The n != _limit check skips a reload when the selection is set to the value already in
        // use, such as the initial 10.
        _pageSize.SelectedIndexChanged += async (_, _) =>
        {
            if (_pageSize.SelectedItem is int n && n != _limit)
            {
                _limit = n;
                _page = 1;
                await LoadDataAsync();
            }
        };
        _next.Text = Strings.Next2;
        _next.Size = new Size(72, 30);
        _next.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _next.Click += async (_, _) =>
        {
            // There is a next page only while the rows shown so far are fewer than the total: with
            // a limit of 10 and a total of 25, page 2 gives 20 < 25 and moves on, page 3 gives 30
            // < 25 and stops.
            if (_page * _limit < _total)
            {
                _page++;
                await LoadDataAsync();
            }
        };
        _previous.Text = Strings.Previous2;
        _previous.Size = new Size(72, 30);
        _previous.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _previous.Click += async (_, _) =>
        {
            if (_page > 1)
            {
                _page--;
                await LoadDataAsync();
            }
        };
        var pageText = new Label { AutoSize = true, Anchor = AnchorStyles.Top | AnchorStyles.Right, ForeColor = Color.FromArgb(100, 116, 139) };
        // The page label is refreshed whenever the grid gets a new data source, so it follows
        // every load.
        _grid.DataSourceChanged += (_, _) => pageText.Text = $"第 {_page} 页";
        // Lays the footer out right to left: page size flush right, Next 12 px before it, Previous
        // 6 px before that, and the page label 62 px left of Previous.
        footer.Resize += (_, _) =>
        {
            _pageSize.Left = footer.ClientSize.Width - _pageSize.Width;
            _next.Left = _pageSize.Left - _next.Width - 12;
            _previous.Left = _next.Left - _previous.Width - 6;
            pageText.Text = $"第 {_page} 页";
            pageText.Left = _previous.Left - 62;
            pageText.Top = 18;
        };
        footer.Controls.AddRange(new Control[] { _totalLabel, _pageSize, _previous, _next, pageText });
        // WinForms docks the last-added control first, so title ends up at the very top, search
        // below it, footer at the bottom, and the grid fills the rest; hero and card follow the
        // same rule.
        card.Controls.Add(_grid);
        card.Controls.Add(footer);
        card.Controls.Add(search);
        card.Controls.Add(title);
        root.Controls.Add(card);
        root.Controls.Add(hero);
        Controls.Add(root);
        _searchTimer.Tick += async (_, _) => { _searchTimer.Stop(); await LoadDataAsync(); };
    }

    /// <summary>
    /// Columns are declared by DataPropertyName with auto-generation off, so only these fields of
    /// FinanceRemarkRow appear, plus an unbound Actions column.
    /// </summary>
    private void SetupGrid()
    {
        _grid.Dock = DockStyle.Fill;
        _grid.AutoGenerateColumns = false;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.RowTemplate.Height = 44;
        _grid.BackgroundColor = Color.White;
        _grid.BorderStyle = BorderStyle.None;
        _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        _grid.ColumnHeadersHeight = 42;
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(247, 249, 252), ForeColor = Color.FromArgb(75, 85, 99), Font = new Font(Strings.Fonts, 9, FontStyle.Bold), SelectionBackColor = Color.FromArgb(247, 249, 252) };
        _grid.DefaultCellStyle = new DataGridViewCellStyle { Font = new Font(Strings.Fonts, 9), ForeColor = Color.FromArgb(55, 65, 81), SelectionBackColor = Color.FromArgb(239, 246, 255), SelectionForeColor = Color.FromArgb(31, 41, 55), Padding = new Padding(7, 0, 7, 0) };
        AddColumn(Strings.IdProp, Strings.Id, 60);
        AddColumn(nameof(FinanceRemarkRow.Remark), Strings.Remark, 220);
        AddColumn(nameof(FinanceRemarkRow.Type), Strings.Type, 100);
        AddColumn(nameof(FinanceRemarkRow.CreatedAt), Strings.CreatedAt, 135);
        AddColumn(nameof(FinanceRemarkRow.UpdatedAt), Strings.UpdatedAt, 135);
        var actions = new DataGridViewTextBoxColumn { Name = "Actions", HeaderText = Strings.MobileColumn, FillWeight = 110, SortMode = DataGridViewColumnSortMode.NotSortable };
        _grid.Columns.Add(actions);
        // Type values are shown as labels rather than raw codes; any code other than the two known
        // ones shows the OtherLegacy label.
        _grid.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0) return;
            if (_grid.Columns[e.ColumnIndex].DataPropertyName == nameof(FinanceRemarkRow.Type) && _grid.Rows[e.RowIndex].DataBoundItem is FinanceRemarkRow row)
                e.Value = row.Type switch { Strings.AppType2 => Strings.In, Strings.AppType3 => Strings.Out, _ => Strings.OtherLegacy };
            if (_grid.Columns[e.ColumnIndex].Name == "Actions") e.Value = Strings.EditDelete;
        };
        // Custom paint for the Actions cell: the Edit text is drawn at x+8..48 and the Delete text
        // at x+54..94, and Handled stops the default text from being drawn over them.
        _grid.CellPainting += (_, e) =>
        {
            if (e.RowIndex < 0 || _grid.Columns[e.ColumnIndex].Name != "Actions" || e.Graphics is null) return;
            e.PaintBackground(e.CellBounds, true);
            var r = e.CellBounds;
            TextRenderer.DrawText(e.Graphics, Strings.Edit, _grid.Font, new Rectangle(r.X + 8, r.Y, 40, r.Height), Color.FromArgb(37, 99, 235), TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            TextRenderer.DrawText(e.Graphics, Strings.Delete, _grid.Font, new Rectangle(r.X + 54, r.Y, 40, r.Height), Color.FromArgb(220, 38, 38), TextFormatFlags.VerticalCenter | TextFormatFlags.HorizontalCenter);
            e.Handled = true;
        };
        _grid.CellMouseClick += async (_, e) =>
        {
            // Header clicks and rows not bound to a FinanceRemarkRow are ignored.
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || _grid.Rows[e.RowIndex].DataBoundItem is not FinanceRemarkRow current) return;
            if (_grid.Columns[e.ColumnIndex].Name == "Actions")
            {
                // The click position within the cell picks the action, so the left half of the
                // cell width opens the editor and the right half deletes.
                if (e.X < _grid.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, false).Width / 2) await OpenEditAsync(current);
                else await DeleteAsync(current);
            }
        };
        // Double-clicking any data row also opens the editor for that row.
        _grid.CellDoubleClick += async (_, e) => { if (e.RowIndex >= 0 && _grid.Rows[e.RowIndex].DataBoundItem is FinanceRemarkRow row) await OpenEditAsync(row); };
    }

    private void AddColumn(string name, string header, float width) => _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = name, HeaderText = header, FillWeight = width, SortMode = DataGridViewColumnSortMode.NotSortable });
    /// <summary>
    /// Public so the host can trigger the first load; failures are reported through MainForm.Warn,
    /// and the grid and paging state are left as they were.
    /// </summary>
    public async Task LoadDataAsync()
    {
        try
        {
            _lastKeyword = _keyword.Text.Trim();
            var page = await _api.GetFinanceRemarksAsync(_page, _limit, _lastKeyword);
            _total = page.Total;
            // Clearing the source before assigning the new list resets the binding, and each
            // assignment raises DataSourceChanged, which updates the page label.
            _grid.DataSource = null;
            _grid.DataSource = page.List;
            _totalLabel.Text = $"共 {_total:N0} 条";
            _previous.Enabled = _page > 1;
            // Uses the same rule as the Next click handler so the button state matches what a
            // click would do.
            _next.Enabled = (_page * _limit) < _total;
            _grid.ClearSelection();
        }
        catch (Exception ex) { MainForm.Warn(Strings.FinanceRemarksLoadFailed, ex.Message); }
    }
    /// <summary>
    /// With no argument the dialog creates a remark; with a row it edits that row's Id. The list
    /// reloads only when a save succeeded and set DialogResult.OK.
    /// </summary>
    private async Task OpenEditAsync(FinanceRemarkRow? current = null)
    {
        using var dialog = new Form { Text = current is null ? Strings.ReasonAddCategory : Strings.ReasonEditCategory, Width = 510, Height = 290, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Color.White };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22, 18, 22, 8), ColumnCount = 2, RowCount = 3 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var remark = new TextBox { Text = current?.Remark ?? string.Empty, MaxLength = 500, Dock = DockStyle.Fill, PlaceholderText = Strings.EnterRemark };
        var type = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList };
        // TypeOption.ToString returns Label, so the combo shows the labels while Value carries the
        // code that is saved.
        type.Items.AddRange(new object[] { new TypeOption(Strings.OtherLegacy, Strings.AppType1), new TypeOption(Strings.In, Strings.AppType2), new TypeOption(Strings.Out, Strings.AppType3) });
        // Selects the option for the row's type, or AppType1 for a new remark; if no option
        // matches, nothing is selected and saving falls back to AppType1.
        type.SelectedItem = type.Items.Cast<TypeOption>().FirstOrDefault(x => x.Value == (current?.Type ?? Strings.AppType1));
        AddRow(layout, 0, Strings.Remark, remark);
        AddRow(layout, 1, Strings.Type, type);
        var line = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
        var ok = RolePermissionUi.ApplyModify(Action(Strings.Save, true), _api.HasPermission(Strings.Perm1415) || _api.HasPermission(Strings.Perm1418));
        ok.Size = new Size(82, 34);
        var cancel = Action(Strings.Cancel);
        cancel.Size = new Size(82, 34);
        cancel.Click += (_, _) => dialog.Close();
        ok.Click += async (_, _) =>
        {
            // Blank or whitespace-only text is rejected before any API call, and the dialog stays
            // open.
            if (string.IsNullOrWhiteSpace(remark.Text))
            {
                MessageBox.Show(dialog, Strings.RemarkRequired, Strings.Notice, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            try
            {
                // Only the trimmed text is sent.
                var input = new FinanceRemarkInput(remark.Text.Trim(), (type.SelectedItem as TypeOption)?.Value ?? Strings.AppType1);
                if (current is null) await _api.CreateFinanceRemarkAsync(input);
                else await _api.UpdateFinanceRemarkAsync(current.Id, input);
                // DialogResult is set only after the create or update call returns; on an
                // exception the warning is shown and the dialog stays open, so the input is kept.
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
            }
            catch (Exception ex) { MainForm.Warn(Strings.SaveFailedMessage, ex.Message); }
        };
        line.Controls.Add(ok); line.Controls.Add(cancel);
        layout.Controls.Add(line, 1, 2);
        dialog.Controls.Add(layout);
        dialog.AcceptButton = ok;
        dialog.CancelButton = cancel;
        // FindForm is the owner, so the dialog centers on the hosting form.
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK) await LoadDataAsync();
    }
    /// <summary>
    /// Asks for confirmation first; any answer other than Yes returns without calling the API.
    /// </summary>
    private async Task DeleteAsync(FinanceRemarkRow row)
    {
        if (MessageBox.Show(FindForm(), $"确定删除“{row.Remark}”吗？", Strings.Confirm, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // If the deleted row was the only one on a page after the first, the page steps back one
        // before reloading so an empty page is not shown; for example, deleting the single row on
        // page 3 reloads page 2.
        try { await _api.DeleteFinanceRemarkAsync(row.Id); if (_page > 1 && _grid.Rows.Count == 1) _page--; await LoadDataAsync(); }
        catch (Exception ex) { MainForm.Warn(Strings.DeleteFailedMessage, ex.Message); }
    }
    /// <summary>
    /// Each call adds a 52 px absolute row style and places the label in column 0 and the control
    /// in column 1 of the given row.
    /// </summary>
    private static void AddRow(TableLayoutPanel panel, int row, string label, Control control)
    {
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        panel.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Color.FromArgb(75, 85, 99) }, 0, row);
        panel.Controls.Add(control, 1, row);
    }
    /// <summary>
    /// Builds a flat button; primary buttons get a blue fill with white text, the rest white with
    /// dark text, and all share the same border color.
    /// </summary>
    private static Button Action(string text, bool primary = false) => new()
    {
        Text = text,
        FlatStyle = FlatStyle.Flat,
        BackColor = primary ? Color.FromArgb(37, 99, 235) : Color.White,
        ForeColor = primary ? Color.White : Color.FromArgb(55, 65, 81),
        FlatAppearance = { BorderColor = Color.FromArgb(203, 213, 225) }
    };
    /// <summary>
    /// Combo item pairing a display label with the stored type code.
    /// </summary>
    private sealed record TypeOption(string Label, string Value)
    {
        public override string ToString() => Label;
    }
}
