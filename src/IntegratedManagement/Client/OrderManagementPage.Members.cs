using OrderManagement;

namespace IntegratedManagement.Client;

/// <summary>
/// The members the order page's parts call on each other under other names (decompiler names
/// joined to the part that does the work), the members MainForm calls, and the few the parts
/// call that no part holds: loading, the create dialog, the import dialog, the batch commit and
/// the detail page's actions.
/// </summary>
internal sealed partial class OrderManagementPage
{
    // ---- called by MainForm ----

    /// <summary>Loads the options and the first page; an order named by the route opens after it.</summary>
    public Task LoadDataAsync(Func<Task>? detailOpened = null) => TryRunAsync(LoadOptions(detailOpened));

    // ---- loading (joined to .Search's LoadOptions/SearchRows and .Controls's ChangePageAsync) ----

    private Task Query() => TryRunAsync(SearchRows(++_queryVersion));
    private Task ReloadAsync() => Query();
    private Task Reload() { _page = 1; return Query(); }
    private Task LoadAsync() => Reload();
    private Task Load(int page, int size) => ChangePageAsync(size, page);
    private Task Load() => Query();
    private Task Load(long id) => ShowDetail(id, 0, null);

    private Task ShowDetail(long id, int page, Func<Task>? detailOpened) => LoadView(id, page, detailOpened);

    /// <summary>The order and its logs carry no pictures of their own in this client's models.</summary>
    private static Task<T> WithImages<T>(T value) => Task.FromResult(value);

    private Task LoadPage(long id, int page) => TryRunAsync(() => ShowDetail(id, page, null));
    private Task OpenOrderAsync(long id, int page, Func<Task>? detailOpened) => TryRunAsync(() => ShowDetail(id, page, detailOpened));

    /// <summary>Runs an action of the page; a failure is shown and reported as false.</summary>
    internal async Task<bool> TryRunAsync(Func<Task> action)
    {
        try { await action(); return true; }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            MainForm.ShowError(exception.Message, exception.GetType().Name);
            return false;
        }
    }

    private Task RunBusyAsync(Func<Task> action) => TryRunAsync(action);

    // ---- the grid and filters ----

    private void Grid()
    {
        ConfigureGrid();
        _grid.CellMouseClick += (_, e) => GridCellClicked(e);
        _grid.KeyDown += (_, e) => GridKeyDown(e);
    }

    private Task HandleCellClickAsync(DataGridViewCellMouseEventArgs e) => OnGridCellMouseClickAsync(e);
    private void Sidebar() => BuildSidebar();
    private void Fit() { LayoutGrid(); LayoutFilters(); }
    private void Batch(string value) { SetBatch(value); LayoutFilters(); }
    private void FillStatus() => PresentTabs();
    private void DrawTabs() => PresentTabs();
    private void PopulateTodayStats() => LayoutFilters();
    private void UpdateFilterLayout() => LayoutFilters();
    private void UpdateToolbar() => RefreshBatchState();
    private void RefreshView() { PresentTabs(); RefreshBatchState(); }
    private void Metrics(OrderMetrics metrics) => PopulateSummary(metrics);
    private void HandleRow(OrderItem item) => ToggleSelection(item);

    /// <summary>The agents follow the chosen parent subject's children.</summary>
    private void RefreshAgents() => BuildChildRows();

    private void BuildChildRows()
    {
        if (_options is null) return;
        var parent = ToId(_parent);
        Populate(_subject, baa.dvb.vH(), _options.Subjects.Where(ChildOf(parent)));
    }

    private static int Rows(IEnumerable<Control> controls, int width, int rowHeight) => FlowHeight(controls, width, rowHeight);
    private static TableLayoutPanel Column() => Section();
    private static Control Horizontal(TableLayoutPanel content, int padding) => Wrap(content, padding);
    private static Control Card(TableLayoutPanel content, int padding) => Wrap(content, padding);
    private static TableLayoutPanel Block() => Section();
    private static void AddRow(TableLayoutPanel layout, Control control) => Add(layout, control);
    private static void AddBlock(TableLayoutPanel layout, Control control) => Add(layout, control);
    private static Control Section(Control child, int padding) => Wrap(child, padding);
    private static ComboBox Select(int width) => Combo(width);
    private static long? Fill(ComboBox box) => ToId(box);
    private static string? Fill(ExpenseDateFilter input) => ToText(input);
    private static void Fill(ComboBox box, string text, IEnumerable<OrderOption> options) => Populate(box, text, options);
    private static void FillRounded(Graphics g, Rectangle r, int radius, Color color) => Fill(g, r, radius, color);
    private static void DrawLabel(Graphics g, string text, Rectangle r, Color color, bool bold = false, bool center = false) => DrawText(g, text, r, color, bold, center);
    private static string FormatDate(string? value, string format) => DateTime.TryParse(value, out var date) ? date.ToString(format) : Text(value);
    private static string Fallback(string? value, string empty) => Text(value, empty);
    private IEnumerable<(string Text, Rectangle Bounds)> ActionButtons(OrderItem item, Rectangle box) => RowActions(item, box).Select(button => (button.Action, button.Rect));

    /// <summary>The order whose row is current in the list.</summary>
    private OrderItem? CurrentOrder() => _grid.CurrentRow?.DataBoundItem as OrderItem;

    private void Toast(string message, string? title = null) => MainForm.Toast(title ?? Tag?.ToString() ?? string.Empty, message);

    /// <summary>Opens an order by its route, as MainForm opens the page for a route.</summary>
    private Task Detail(string route) => _navigate(route);

    /// <summary>A pick list of the ticket types (loaded in the background) that the filter keeps.</summary>
    private ComboBox TicketTypeField<T>(string hint, Func<T, bool> keep)
    {
        var box = Combo(220);
        box.AccessibleName = hint;
        _pendingFields.Add(box);
        _ = TryRunAsync(async () =>
        {
            var items = (await _api.GetTicketTypesAsync()).OfType<T>().Where(keep).Cast<object>().ToArray();
            if (box.IsDisposed) return;
            box.Items.AddRange(items);
            if (box.Items.Count > 0) box.SelectedIndex = 0;
        });
        return box;
    }

    private ExpenseDateFilter DateField(string placeholder, bool isChecked)
    {
        var date = new ExpenseDateFilter { Placeholder = placeholder, AccessibleName = placeholder, Checked = isChecked, Value = DateTime.Today.AddDays(7), Height = 32 };
        _pendingFields.Add(date);
        return date;
    }

    /// <summary>The fields made since the last dialog (TicketTypeField&lt;T&gt;, DateField), in a new dialog.</summary>
    private readonly List<Control> _pendingFields = [];

    private OrderActionDialog FieldsDialog(string title, string action)
    {
        var dialog = new OrderActionDialog(title, action, 520, null);
        foreach (var field in _pendingFields) dialog.Field(field.AccessibleName ?? string.Empty, field, true);
        _pendingFields.Clear();
        return dialog;
    }
    private static ComboBoxStyle NativeInputStyle() => ComboBoxStyle.DropDownList;
    private static ComboBox StyledCombo(ComboBoxStyle style) { var box = Combo(); box.DropDownStyle = style; return box; }

    // ---- the detail view's pieces (joined to .DetailCards's builders and .Closures's layouts) ----

    private static void ArrangeInfoGrid(TableLayoutPanel grid, Panel[] cells, int fieldCount, ref int currentColumns)
    {
        var layout = new FieldGridLayout { grid = grid, cells = cells, fields = new object[fieldCount], currentColumns = currentColumns };
        layout.Relayout();
        currentColumns = layout.currentColumns;
    }

    /// <summary>The value label fills the cell below its 20px caption.</summary>
    private static void FitInfoValue(Panel cell, Label value) => value.SetBounds(0, 22, Math.Max(0, cell.ClientSize.Width), Math.Max(0, cell.ClientSize.Height - 22));

    /// <summary>The inventory table's cell line under each cell.</summary>
    private static void PaintInventoryCell(Label cell, PaintEventArgs e)
    {
        using var pen = new Pen(Line);
        e.Graphics.DrawLine(pen, 0, cell.Height - 1, cell.Width, cell.Height - 1);
    }

    /// <summary>A bar rounded at both ends, or only at its right end.</summary>
    private static System.Drawing.Drawing2D.GraphicsPath RoundedClipPath(float x, float y, float width, float height, bool onlyRight)
    {
        var path = new System.Drawing.Drawing2D.GraphicsPath();
        var d = Math.Min(height, width);
        if (onlyRight) path.AddLine(x, y, x + width - d / 2, y);
        else path.AddArc(x, y, d, height, 90, 180);
        path.AddArc(x + width - d, y, d, height, 270, 180);
        if (onlyRight) path.AddLine(x + width - d / 2, y + height, x, y + height);
        path.CloseFigure();
        return path;
    }


    private static Label Caption(string text, float size, bool bold, Color color) => SectionText(text, size, bold, color);
    private static Control Info(OrderItem order, bool paidMode) => paidMode ? BuildPayment(order, false) : BuildBasicInfo(order);
    private static Control Overview(OrderItem order, bool paidMode) => BuildProcess(order, paidMode);
    private static Control Recent(IEnumerable<OrderRelated> items, Action showAll) => BuildRelatedWork(items, showAll);
    private Task<bool?> Decision(OrderItem order, bool approve) => DecisionAsync(order);

    private async Task<bool?> DecisionAsync(OrderItem order)
    {
        // ApproveAsync reopens the order itself once the review is sent.
        await ApproveAsync(order);
        return false;
    }

    private Task Edit(OrderItem row) => EditOrderAsync(row);

    /// <summary>Edits the given order (EditCurrentOrderAsync edits the current row).</summary>
    private Task EditOrderAsync(OrderItem row)
    {
        SelectRow(row);
        return TryRunAsync(EditCurrentOrderAsync);
    }

    private void SelectRow(OrderItem row)
    {
        var index = _rows.FindIndex(item => item.Id == row.Id);
        if (index >= 0 && index < _grid.Rows.Count) _grid.CurrentCell = _grid.Rows[index].Cells[_grid.Columns.Cast<DataGridViewColumn>().First(column => column.Visible).Index];
    }

    private Task MoreMenu(OrderItem order, Point position) { Context(order, this, PointToClient(position), false); return Task.CompletedTask; }

    /// <summary>The detail's add actions, by the related list the path names.</summary>
    private Task Post(string path)
    {
        var order = (_detailHost.Tag as OrderItem)!;
        return path.Substring(path.LastIndexOf('/') + 1) switch
        {
            "contracts" => TryRunAsync(() => GenerateContractAsync(order)),
            "invoices" => TryRunAsync(() => { SelectRow(order); return ApplyForPaymentAsync(); }),
            "milestones" => TryRunAsync(() => { SelectRow(order); return CreateOrderTicketAsync(); }),
            _ => TryRunAsync(() => AddRecordAsync(order))
        };
    }

    /// <summary>Adds a note (a record) to the order, then reopens its log tab.</summary>
    private async Task AddRecordAsync(OrderItem order)
    {
        using var dialog = new OrderActionDialog(baa.dvb.aFz(), baa.dvb.aFz());
        var text = new TextBox { Multiline = true, Height = 90, MaxLength = 500 };
        dialog.Field(baa.dvb.Fr(), text, true);
        dialog.Submit = async () =>
        {
            if (string.IsNullOrWhiteSpace(text.Text)) throw new ArgumentException(baa.dvb.Fr());
            await _api.AddOrderRecordAsync(order.Id, text.Text.Trim());
            return true;
        };
        if (dialog.ShowDialog(this) == DialogResult.OK) await ShowDetail(order.Id, 7, null);
    }

    private Task Allocate(OrderItem row) => TryRunAsync(OpenInventoryAsync);
    private Task Send(OrderItem row) => TryRunAsync(async () => { SelectRow(row); await CreateOrderTicketAsync(); });
    private Task Download(OrderItem row) => TryRunAsync(async () => await Export(await _api.GetOrderDetailAsync(row.Id)));
    private Task ExportOrder(OrderItem row) => Download(row);

    /// <summary>Deletes the order after the confirmation the caller names.</summary>
    private async Task DeleteBatch(OrderItem row, string area, Func<OrderItem, bool> confirm)
    {
        if (!confirm(row)) return;
        if (await TryRunAsync(() => _api.DeleteOrderAsync(row.Id))) await Query();
    }

    private bool BatchConfirm(OrderItem row) => ReferenceUi.Ask(baa.dvb.aFp() + row.Name + baa.dvb.OF());

    private Task DownloadAttachment(OrderAttachment attachment) => TryRunAsync(async () =>
    {
        using var dialog = new FolderBrowserDialog();
        if (dialog.ShowDialog(this) == DialogResult.OK) await _api.DownloadOrderAttachmentAsync(((OrderItem)_detailHost.Tag!).Id, attachment, dialog.SelectedPath);
    });

    private async Task DeleteAttachment(OrderAttachment attachment)
    {
        var order = (OrderItem)_detailHost.Tag!;
        if (!ReferenceUi.Ask(baa.dvb.aFp() + attachment.Name + baa.dvb.OF())) return;
        if (await TryRunAsync(() => _api.DeleteOrderAttachmentAsync(order.Id, attachment.Key))) await ShowDetail(order.Id, 3, null);
    }

    private Task<bool> UploadAttachment(long id, string file) => TryRunAsync(() => _api.UploadOrderAttachmentAsync(id, file));

    // ---- the toolbar: create, import, batch commit ----

    private Task Create() => TryRunAsync(CreateOrderAsync);

    /// <summary>A new order: customer, subject, name, amount, terms and date; it waits for approval.</summary>
    private async Task CreateOrderAsync()
    {
        if (_options is null) return;
        using var dialog = new OrderActionDialog(baa.dvb.aec(), baa.dvb.aec(), 600, null);
        var customer = new CustomerLookupBox((keyword, token) => _api.SearchCustomerNamesAsync(keyword, token), baa.dvb.fH()) { FlatStyle = FlatStyle.Flat };
        var parent = Combo(104);
        var subject = Combo(104);
        Populate(parent, baa.dvb.vg(), _options.Subjects.Where(x => x.ParentId is null or 0));
        parent.SelectedIndexChanged += (_, _) => Populate(subject, baa.dvb.vH(), _options.Subjects.Where(ChildOf(ToId(parent))));
        var title = new TextBox { MaxLength = 255 };
        var remark = new TextBox { Multiline = true, Height = 68 };
        var amount = Money(0m);
        var terms = new NumericUpDown { Minimum = 1, Maximum = 36, Value = 1 };
        var day = new ExpenseDateFilter { Checked = true, Value = DateTime.Today, Height = 32 };
        dialog.Field(baa.dvb.rD(), customer);
        dialog.Field(baa.dvb.vg(), parent);
        dialog.Field(baa.dvb.vH(), subject);
        dialog.Field(baa.dvb.sZ(), title);
        dialog.Field(baa.dvb.acj(), day);
        dialog.Field(baa.dvb.Fr(), remark, false);
        dialog.Field(baa.dvb.BfX(), amount);
        dialog.Field(baa.dvb.aCQ(), terms);
        dialog.Submit = async () =>
        {
            var customerId = customer.SelectedCustomerId ?? throw new ArgumentException(baa.dvb.BfY());
            var subjectId = ToId(subject) ?? ToId(parent) ?? throw new ArgumentException(baa.dvb.Bfy());
            if (string.IsNullOrWhiteSpace(title.Text)) throw new ArgumentException(baa.dvb.BfZ());
            if (amount.Value <= 0) throw new ArgumentException(baa.dvb.Bfz());
            await _api.CreateOrderAsync(new OrderWriteInputClient(customerId, subjectId, title.Text.Trim(), amount.Value, (int)terms.Value,
                DateOnly.FromDateTime(day.Value), remark.Text.Trim(), null, null, null));
            return true;
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        await Reload();
    }

    /// <summary>The import dialog of .Closures's ImportDialogState: a template to export, a workbook to send.</summary>
    private Task Import() => TryRunAsync(async () =>
    {
        using var dialog = new OrderActionDialog(baa.dvb.aeD(), baa.dvb.aeD(), 520, null);
        var state = new ImportDialogState { dialog = dialog, page = this };
        var template = ReferenceUi.Button(baa.dvb.aYt(), false, 120);
        template.Click += state.OnExportTemplateClick;
        state.select = ReferenceUi.Button(baa.dvb.aYW(), false, 200);
        state.select.AllowDrop = true;
        state.select.Click += state.OnSelectClick;
        state.select.DragDrop += state.OnFileDrop;
        dialog.Field(baa.dvb.aYt(), template, false);
        dialog.Field(baa.dvb.aYW(), state.select, true);
        dialog.Submit = state.ImportAsync;
        if (dialog.ShowDialog(this) == DialogResult.OK) await Reload();
        await Task.CompletedTask;
    });

    private Task Commit() => ApplyBatchAsync(_selection.ToList(), _batch == ApexText.BatchApprove());

    /// <summary>Approves the selected orders, or deletes them in the delete mode; then leaves batch mode.</summary>
    private async Task ApplyBatchAsync(List<long> ids, bool approve)
    {
        if (approve) await BatchReviewAsync(ids, true);
        else if (ids.Count > 0 && ReferenceUi.Ask(baa.dvb.aaw())) await TryRunAsync(ChangeOrders(ids, false));
        else return;
        Batch(baa.dvb.fH());
        await Query();
    }

    private Task ExecuteAsync() => Commit();
    private Task ClearTodayAsync() { Batch(baa.dvb.fH()); return Reload(); }
}

internal sealed partial class OrderManagementPage
{
    sealed partial class FieldGridLayout
    {
        public TableLayoutPanel grid = null!;
        public Panel[] cells = [];
        public object[] fields = [];
        public int currentColumns;
    }
}

/// <summary>Members the order page calls on shared types in another form.</summary>
internal static class OrderPageExtensions
{
    /// <summary>Clears the date: an unchecked filter sends no date.</summary>
    internal static void Clear(this ExpenseDateFilter filter) => filter.Checked = false;

    extension(ClientUser? user)
    {
        /// <summary>The department a user belongs to (its name is what the session carries).</summary>
        internal string? DepartmentId => user?.DepartmentName;
    }
}
