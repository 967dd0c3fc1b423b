/*
 * A WinForms page lists finance accounts, shows four summary figures, and lets permitted users
 * create, edit and delete accounts. LoadDataAsync fetches the full list from ClientApi into
 * _items, fills the summary labels from it, and then calls ApplyFilters. ApplyFilters rebinds the
 * grid from _items using the search text and the two drop-downs, with no new fetch. The edit
 * dialog and delete confirmation call the API and then call LoadDataAsync again, so the figures
 * and grid always come from the latest fetch. Each write path checks CanWrite("FinanceAccount")
 * before acting.
 */
namespace IntegratedManagement.Client;

internal sealed class FinanceAccountsPage : UserControl
{
    private readonly ClientApi _api;
    private readonly DataGridView _grid = new();
    private readonly TextBox _search = new();
    private readonly ComboBox _typeFilter = new();
    private readonly ComboBox _statusFilter = new();
    /// <summary>
    /// Holds the summary values in the same order as the card titles in BuildUi: account count,
    /// active count, total current balance, and balance change. MetricCard sets their style, and
    /// LoadDataAsync sets their text.
    /// </summary>
    private readonly Label[] _metrics = [new(), new(), new(), new()];
    /// <summary>
    /// The last full list returned by the API. The summary figures are computed from all of it, and
    /// the filters only narrow what the grid shows.
    /// </summary>
    private IReadOnlyList<FinanceAccountRow> _items = [];

    public FinanceAccountsPage(ClientApi api)
    {
        _api = api;
        BackColor = Color.FromArgb(245, 248, 252);
        BuildUi();
    }

    private void BuildUi()
    {
        // The panels are docked in reverse of the order they are added: header, then summary, then
        // the card that fills what is left. That is why page.Controls.Add later takes the card
        // first and the header last.
        var page = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18, 12, 18, 16), BackColor = BackColor };
        var header = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Color.Transparent };
        header.Controls.Add(new Label { Text = "مالی / حساب ها", AutoSize = true, Font = new Font(AppTheme.FontFamily, 19, FontStyle.Bold), ForeColor = Color.FromArgb(30, 41, 59), Location = new Point(0, 4) });
        header.Controls.Add(new Label { Text = "مدیریت حساب ها و موجودی صندوق، بانک و پوز", AutoSize = true, ForeColor = Color.FromArgb(100, 116, 139), Location = new Point(1, 42) });
        var actions = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 330, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 10, 0, 0), BackColor = Color.Transparent };
        // Both this button and the Edit and Delete columns take their state from
        // CanWrite("FinanceAccount"). OpenDialogAsync checks the permission again, so a click that
        // gets through still does nothing without it.
        var add = RolePermissionUi.ConfigureDestructive(Button("حساب جدید", true), _api.CanWrite("FinanceAccount")); add.Width = 112; add.Click += async (_, _) => await OpenDialogAsync();
        var refreshButton = Button("بروزرسانی", false); refreshButton.Width = 98; refreshButton.Click += async (_, _) => await LoadDataAsync();
        actions.Controls.AddRange([add, refreshButton]);
        header.Controls.Add(actions);

        var summary = new TableLayoutPanel { Dock = DockStyle.Top, Height = 104, ColumnCount = 4, Padding = new Padding(0, 4, 0, 12), BackColor = BackColor };
        string[] titles = ["تعداد حساب", "حساب فعال", "مجموع موجودی", "تغییر موجودی"];
        // Each of the four columns gets 25 percent of the width. Column i holds the card for
        // titles[i] and _metrics[i], so the two arrays must stay in the same order.
        for (var i = 0; i < 4; i++) { summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25)); summary.Controls.Add(MetricCard(titles[i], _metrics[i]), i, 0); }

        // یک کارت واحد شامل جستجو، فیلترها و جدول.
        var card = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(16, 12, 16, 12) };
        card.Paint += (_, e) => { using var pen = new Pen(Color.FromArgb(226, 232, 240)); e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1); };
        var title = new Label { Text = "لیست حساب های مالی", AutoSize = true, Font = new Font(AppTheme.FontFamily, 11, FontStyle.Bold), ForeColor = Color.FromArgb(30, 41, 59), Location = new Point(16, 13) };
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(0, 8, 0, 4), WrapContents = true, AutoScroll = false, BackColor = Color.White };
        _search.PlaceholderText = "جستجو نام حساب"; _search.Width = 210; _search.Margin = new Padding(0, 2, 8, 0);
        // The type names in this list must match the strings stored in FinanceAccountRow.Type
        // exactly, because ApplyFilters compares them with ==. They are the same five names the
        // dialog offers.
        ConfigureFilter(_typeFilter, "همه انواع", ["صندوق", "بانک", "پشتیبان", "پوز", "سایر"]);
        // Index 1 maps to status 1 and index 2 maps to status 0 in ApplyFilters, so changing the
        // order here changes what the filter selects.
        ConfigureFilter(_statusFilter, "همه وضعیت ها", ["فعال", "غیرفعال"]);
        var search = Button("جستجو", true); search.Width = 72; search.Click += (_, _) => ApplyFilters();
        // The filters apply only when the search or clear button is pressed, not as the text or
        // selection changes.
        var clear = Button("پاک کردن", false); clear.Width = 72; clear.Click += (_, _) => { _search.Clear(); _typeFilter.SelectedIndex = 0; _statusFilter.SelectedIndex = 0; ApplyFilters(); };
        toolbar.Controls.AddRange([_search, _typeFilter, _statusFilter, search, clear]);
        // The toolbar wraps its controls, so its height is recomputed when it resizes and whenever
        // ObserveWrappedFlow reports a change. The 38 is passed as the helper's argument.
        void UpdateToolbarHeight() => toolbar.Height = ReferenceUi.WrappedFlowHeight(toolbar, 38);
        toolbar.Resize += (_, _) => UpdateToolbarHeight();
        ReferenceUi.ObserveWrappedFlow(toolbar, UpdateToolbarHeight);
        UpdateToolbarHeight();
        ConfigureGrid();
        // The grid fills the card and the toolbar docks to the top, following the same
        // reverse-order docking as the page. The title is not docked and sits at a fixed position.
        card.Controls.Add(_grid); card.Controls.Add(toolbar); card.Controls.Add(title);
        page.Controls.Add(card); page.Controls.Add(summary); page.Controls.Add(header);
        Controls.Add(page);
    }

    private static Control MetricCard(string title, Label value)
    {
        var card = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(0, 0, 10, 0), Padding = new Padding(14, 10, 8, 8) };
        card.Paint += (_, e) => { using var pen = new Pen(Color.FromArgb(226, 232, 240)); e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1); };
        card.Controls.Add(new Label { Text = title, AutoSize = true, ForeColor = Color.FromArgb(100, 116, 139), Location = new Point(14, 10) });
        // Resets the shared label to "0" so the card shows a value before the first load.
        value.Text = "0"; value.AutoSize = true;
        value.Font = new Font(AppTheme.FontFamily, 17, FontStyle.Bold);
        value.ForeColor = Color.FromArgb(30, 41, 59); value.Location = new Point(14, 38);
        card.Controls.Add(value);
        return card;
    }

    private static void ConfigureFilter(ComboBox box, string all, string[] items)
    {
        box.DropDownStyle = ComboBoxStyle.DropDownList; box.Width = 135; box.Height = 30; box.Margin = new Padding(0, 2, 8, 0);
        // Index 0 is always the "all" entry. ApplyFilters treats index 0 or lower as "no filter".
        box.Items.Add(all); box.Items.AddRange(items); box.SelectedIndex = 0;
    }

    private void ConfigureGrid()
    {
        _grid.Dock = DockStyle.Fill; _grid.AutoGenerateColumns = false; _grid.ReadOnly = true; _grid.AllowUserToAddRows = false;
        _grid.RowHeadersVisible = false; _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; _grid.MultiSelect = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; _grid.RowTemplate.Height = 42;
        _grid.BackgroundColor = Color.White; _grid.BorderStyle = BorderStyle.None; _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal; _grid.GridColor = Color.FromArgb(231, 235, 242);
        _grid.ColumnHeadersHeight = 40; _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(247, 249, 252), ForeColor = Color.FromArgb(71, 85, 105), Font = new Font(AppTheme.FontFamily, 9, FontStyle.Bold) };
        _grid.DefaultCellStyle = new DataGridViewCellStyle { Font = new Font(AppTheme.FontFamily, 9), ForeColor = Color.FromArgb(55, 65, 81), SelectionBackColor = Color.FromArgb(241, 245, 249), SelectionForeColor = Color.FromArgb(30, 41, 59), Padding = new Padding(6, 0, 6, 0) };
        AddColumn(AppStrings.Table.Code, nameof(FinanceAccountRow.Code), 58); AddColumn(AppStrings.Tabs.FinanceAccount, nameof(FinanceAccountRow.Name), 150);
        AddColumn(AppStrings.Fields.Type, nameof(FinanceAccountRow.Type), 115); AddColumn(AppStrings.Finance.Balance, nameof(FinanceAccountRow.Balance), 112); AddColumn(AppStrings.Finance.CurrentBalance, nameof(FinanceAccountRow.CurrentBalance), 112); AddColumn(AppStrings.Finance.Description, nameof(FinanceAccountRow.Description), 210);
        // Status has no DataPropertyName, so this cell has no bound value. CellFormatting finds it
        // by Name and writes the text from row.Status.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = nameof(FinanceAccountRow.Status), HeaderText = AppStrings.Table.Status, FillWeight = 78, SortMode = DataGridViewColumnSortMode.NotSortable });
        _grid.Columns.Add(new DataGridViewButtonColumn { Name = "Edit", Visible = _api.CanWrite("FinanceAccount"), HeaderText = AppStrings.Commands.Edit, Text = AppStrings.Commands.Edit, UseColumnTextForButtonValue = true, FillWeight = 58, SortMode = DataGridViewColumnSortMode.NotSortable, FlatStyle = FlatStyle.Flat, DefaultCellStyle = new DataGridViewCellStyle { ForeColor = Color.FromArgb(37, 99, 235), BackColor = Color.White, SelectionForeColor = Color.FromArgb(37, 99, 235), SelectionBackColor = Color.White, Alignment = DataGridViewContentAlignment.MiddleCenter } });
        _grid.Columns.Add(new DataGridViewButtonColumn { Name = "Delete", Visible = _api.CanWrite("FinanceAccount"), HeaderText = AppStrings.Commands.Delete, Text = AppStrings.Commands.Delete, UseColumnTextForButtonValue = true, FillWeight = 58, SortMode = DataGridViewColumnSortMode.NotSortable, FlatStyle = FlatStyle.Flat, DefaultCellStyle = new DataGridViewCellStyle { ForeColor = Color.FromArgb(220, 38, 38), BackColor = Color.White, SelectionForeColor = Color.FromArgb(220, 38, 38), SelectionBackColor = Color.White, Alignment = DataGridViewContentAlignment.MiddleCenter } });
        _grid.CellFormatting += (_, e) =>
        {
            // Header rows have index -1, and rows not bound to a FinanceAccountRow are skipped.
            if (e.RowIndex < 0 || _grid.Rows[e.RowIndex].DataBoundItem is not FinanceAccountRow row) return;
            var property = _grid.Columns[e.ColumnIndex].DataPropertyName;
            if (property is nameof(FinanceAccountRow.Balance) or nameof(FinanceAccountRow.CurrentBalance))
                e.Value = $"{AppStrings.Labels.Toman} {Convert.ToDecimal(e.Value).ToString("N0")}";
            // Only 1 counts as active and shows in green. Any other value shows as inactive in
            // grey.
            if (_grid.Columns[e.ColumnIndex].Name == nameof(FinanceAccountRow.Status)) { e.Value = row.Status == 1 ? AppStrings.Finance.Active : AppStrings.Finance.Inactive; if (e.CellStyle is not null) e.CellStyle.ForeColor = row.Status == 1 ? Color.FromArgb(5, 150, 105) : Color.FromArgb(100, 116, 139); }
        };
        // The returned task is discarded so the event handler stays synchronous. Each handler
        // catches its own errors.
        _grid.CellContentClick += (_, e) => _ = HandleActionAsync(e);
        _grid.CellDoubleClick += (_, e) => _ = OpenRowAsync(e);
    }
    private void AddColumn(string text, string property, float weight) => _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = property, HeaderText = text, FillWeight = weight, SortMode = DataGridViewColumnSortMode.NotSortable });
    private async Task HandleActionAsync(DataGridViewCellEventArgs e)
    {
        // Clicks on header cells, the row-header area or non-button columns are ignored.
        if (e.RowIndex < 0 || e.ColumnIndex < 0 || (_grid.Columns[e.ColumnIndex].Name is not ("Edit" or "Delete"))) return;
        if (_grid.Rows[e.RowIndex].DataBoundItem is FinanceAccountRow row)
        {
            if (_grid.Columns[e.ColumnIndex].Name == "Edit") await OpenDialogAsync(row); else await ConfirmDeleteAsync(row);
        }
    }
    private async Task OpenRowAsync(DataGridViewCellEventArgs e)
    {
        // Double-clicks on the Edit or Delete columns are excluded, so they don't open the editor
        // as well as trigger the button click.
        if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && _grid.Columns[e.ColumnIndex].Name is not ("Edit" or "Delete") && _grid.Rows[e.RowIndex].DataBoundItem is FinanceAccountRow row) await OpenDialogAsync(row);
    }

    public async Task LoadDataAsync()
    {
        try
        {
            // If the call throws, _items and the summary labels keep their earlier values, and the
            // catch shows the error.
            _items = await _api.GetFinanceAccountsAsync();
            _metrics[0].Text = _items.Count.ToString("N0"); _metrics[1].Text = _items.Count(x => x.Status == 1).ToString("N0");
            _metrics[2].Text = $"{AppStrings.Labels.Toman} {_items.Sum(x => x.CurrentBalance):N0}";
            // The total change from each account's initial balance. For example, Balance 1000 and
            // CurrentBalance 1500 on one account, plus 2000 and 1800 on another, gives 500 − 200 =
            // 300.
            _metrics[3].Text = $"{AppStrings.Labels.Toman} {_items.Sum(x => x.CurrentBalance - x.Balance):N0}";
            ApplyFilters();
        }
        catch (Exception ex) { MainForm.Error(AppStrings.Messages.FinanceAccountsLoad, ex.Message); }
    }
    private void ApplyFilters()
    {
        var key = _search.Text.Trim();
        var type = _typeFilter.SelectedIndex > 0 ? _typeFilter.SelectedItem?.ToString() : null;
        // Index 0 gives null, meaning any status. Index 1 gives 1, and index 2 gives 0.
        int? status = _statusFilter.SelectedIndex <= 0 ? null : _statusFilter.SelectedIndex == 1 ? 1 : 0;
        // Clearing the source first makes the grid drop its old binding before the new filtered
        // list is attached.
        _grid.DataSource = null;
        // The name match ignores case and uses a substring. The type must match exactly, and the
        // status must be equal when a status is chosen. With all three filters empty, every item
        // in _items is shown.
        _grid.DataSource = _items.Where(x => (string.IsNullOrWhiteSpace(key) || x.Name.Contains(key, StringComparison.OrdinalIgnoreCase)) && (type is null || x.Type == type) && (!status.HasValue || x.Status == status.Value)).ToList();
        _grid.ClearSelection();
    }
    private async Task OpenDialogAsync(FinanceAccountRow? current = null)
    {
        if (!_api.CanWrite("FinanceAccount")) return;
        using var dialog = new Form { Text = current is null ? "حساب جدید" : "ویرایش حساب", Width = 450, Height = 360, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Color.White };
        var name = new TextBox { Text = current?.Name ?? AppStrings.Common.Empty, Width = 260, Height = 30 }; var type = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260, Height = 30 };
        // For a new account current is null, and null != 0 is true, so the box starts checked. For
        // an existing account it is checked unless Status is 0.
        type.Items.AddRange(["صندوق", "بانک", "پشتیبان", "پوز", "سایر"]); type.SelectedItem = current?.Type ?? "صندوق"; var balance = new NumericUpDown { DecimalPlaces = 2, Maximum = 100000000, Width = 260, Height = 30, Value = current?.Balance ?? 0 }; var desc = new TextBox { Text = current?.Description ?? AppStrings.Common.Empty, Width = 260, Height = 30 }; var status = new CheckBox { Text = "حساب فعال", Checked = current?.Status != 0 };
        var body = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 2, RowCount = 6 }; body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 106)); body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AddField(body, 0, "حساب", name); AddField(body, 1, "نوع", type); AddField(body, 2, AppStrings.Finance.InitialBalance, balance); AddField(body, 3, "توضیحات", desc); AddField(body, 4, AppStrings.Table.Status, status);
        var save = RolePermissionUi.ConfigureDestructive(Button(AppStrings.Commands.Save, true), _api.CanWrite("FinanceAccount")); save.Width = 80;
        save.Click += async (_, _) =>
        {
            // The dialog closes with OK only after the create or update call returns. If it fails,
            // the error is shown and the dialog stays open with the user's input. An empty type
            // falls back to the last type name in the list.
            try { var input = new FinanceAccountInput(name.Text, type.SelectedItem?.ToString() ?? "سایر", balance.Value, desc.Text, status.Checked ? 1 : 0); if (current is null) await _api.CreateFinanceAccountAsync(input); else await _api.UpdateFinanceAccountAsync(current.Id, input); dialog.DialogResult = DialogResult.OK; dialog.Close(); }
            catch (Exception ex) { MainForm.Error(AppStrings.Messages.FinanceAccountSave, ex.Message); }
        };
        // AcceptButton lets Enter trigger save. The list is reloaded only when the dialog returned
        // OK, so cancelling or closing the window leaves the grid as it is.
        body.Controls.Add(save, 1, 5); dialog.Controls.Add(body); dialog.AcceptButton = save; if (dialog.ShowDialog(FindForm()) == DialogResult.OK) await LoadDataAsync();
    }
    private async Task ConfirmDeleteAsync(FinanceAccountRow row)
    {
        if (!_api.CanWrite("FinanceAccount")) return;
        if (MessageBox.Show(FindForm(), "حساب مالی «" + row.Name + "» حذف شود؟ سوابق تراکنش های مرتبط حفظ می شوند.", "حذف حساب مالی", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        // Reloading after the delete refreshes both the grid and the summary figures. A failure in
        // either call shows the delete error message.
        try { await _api.DeleteFinanceAccountAsync(row.Id); await LoadDataAsync(); } catch (Exception ex) { MainForm.Error(AppStrings.Messages.FinanceAccountDelete, ex.Message); }
    }
    private static void AddField(TableLayoutPanel body, int row, string label, Control control)
    {
        // Each field row is a fixed 40 pixels. Row 5, which holds the save button, is added
        // without its own style.
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        body.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Color.FromArgb(71, 85, 105) }, 0, row);
        control.Anchor = AnchorStyles.Left | AnchorStyles.Right; body.Controls.Add(control, 1, row);
    }
    /// <summary>
    /// Primary buttons get a blue fill with white text. Others are white with dark text. Callers
    /// set Width after creation.
    /// </summary>
    private static Button Button(string text, bool primary) => new()
    {
        Text = text, AutoSize = true, Height = 32, FlatStyle = FlatStyle.Flat,
        BackColor = primary ? Color.FromArgb(49, 104, 228) : Color.White,
        ForeColor = primary ? Color.White : Color.FromArgb(55, 65, 81), Margin = new Padding(5, 2, 5, 0),
        FlatAppearance = { BorderColor = Color.FromArgb(203, 213, 225) }
    };
}
