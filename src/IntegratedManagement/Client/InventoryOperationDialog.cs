/*
 * Builds a modal dialog that creates one inventory document: a sale, a refund, a purchase, a
 * purchase return, or a purchase order when fromOrders is set. The constructor picks which header
 * fields to show from the kind. LoadOptionsAsync must then fill the combo boxes before the dialog
 * is shown. Line edits go through LineRow objects in _lines, the grid's data source, and every
 * change calls Total() to redraw the summary label. On submit, SubmitAsync validates the form,
 * uploads attachments, sends one create request tagged with the dialog's request key, and stores
 * the response in Result.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using InventoryManagement;
using IntegratedManagement;

namespace IntegratedManagement.Client;

internal sealed class InventoryOperationDialog : IDisposable
{
    /// <summary>
    /// One grid row. Quantity must stay between Minimum and Maximum and keep the precision the
    /// product allows.
    /// </summary>
    private sealed class LineRow
    {
        /// <summary>
        /// When true, quantities may carry up to four decimal places; otherwise only whole units
        /// are accepted.
        /// </summary>
        private readonly bool fractional;
        public LineRow(long productId, string name, decimal quantity, decimal price, bool fractional, long? sourceLineId = null, decimal? maximum = null)
        {
            this.fractional = fractional; ProductId = productId; Name = name; Quantity = quantity; UnitPrice = price; SourceLineId = sourceLineId;
            // Lines without a cap get a very large ceiling. Return lines pass the remaining
            // returnable quantity, so users cannot return more than is left.
            Maximum = maximum ?? 999999999m;
        }
        public long ProductId { get; }
        public string Name { get; }
        public decimal Quantity { get; set; }
        public decimal UnitPrice { get; set; }
        public long? SourceLineId { get; }
        public decimal Maximum { get; }
        /// <summary>
        /// The smallest positive step at the allowed precision: 0.0001 for fractional products, 1
        /// otherwise.
        /// </summary>
        public decimal Minimum => fractional ? 0.0001m : 1m;
        /// <summary>
        /// Rejects values that change when rounded to the allowed precision. For example, a
        /// fractional 1.23456 rounds to 1.2346, so it fails, and a whole-unit 2.5 also fails.
        /// </summary>
        public bool AcceptsQuantity(decimal value) => value >= Minimum && value <= Maximum && decimal.Round(value, fractional ? 4 : 0) == value;
        /// <summary>
        /// Rounds to cents with midpoint away from zero. For example, 3 × 0.335 = 1.005 becomes
        /// 1.01, and Totals sums these rounded amounts.
        /// </summary>
        public decimal Total => InventoryOperationDialog.Money(Quantity * UnitPrice);
        // The grid's "Product" and "Amount" columns are bound to these names.
        public string Product => Name; public decimal Amount => Total;
    }

    private readonly ClientApi _api;
    private readonly InventoryCatalog _catalog;
    /// <summary>
    /// _requestKey is created once per dialog and sent with every create call, so a resubmission
    /// from the same dialog carries the same key.
    /// </summary>
    private readonly string _kind, _requestKey;
    /// <summary>
    /// _returning covers both return kinds. _refund is only the sale return, which has no freight,
    /// discount or payment-term inputs.
    /// </summary>
    private readonly bool _returning, _refund, _fromOrders;
    private readonly OrderActionDialog _dialog;
    private readonly ComboBox _warehouse, _sales, _channel;
    private readonly DateTimePicker _date;
    private readonly TextBox _orderName, _remark;
    private readonly DataGridView _items;
    /// <summary>
    /// Changing this list changes the grid directly; callers must run Total() afterwards so the
    /// summary label matches.
    /// </summary>
    private readonly BindingList<LineRow> _lines = [];
    private readonly NumericUpDown _freight, _discount;
    private readonly Label _total;
    private readonly NumericUpDown _paymentTerms;
    private readonly CustomerLookupBox _customer;
    /// <summary>
    /// Chosen attachment paths, unique ignoring case and limited to 20 entries.
    /// </summary>
    private readonly List<string> _files = [];
    /// <summary>
    /// Uses the same case-insensitive comparer as the duplicate check on _files, so every path in
    /// _files can be looked up at submit time.
    /// </summary>
    private readonly Dictionary<string, InventoryAttachment> _uploaded = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The original document a return refers to; it stays null until the user picks one.
    /// </summary>
    private InventorySource? _source;
    public InventoryCreated? Result { get; private set; }

    public InventoryOperationDialog(ClientApi api, InventoryCatalog catalog, string kind, bool fromOrders = false)
    {
        _api = api; _catalog = catalog; _kind = kind; _returning = kind is ClientApi.SaleReturn or ClientApi.PurchaseReturn; _refund = kind == ClientApi.SaleReturn; _fromOrders = fromOrders;
        // The "N" format gives 32 hex digits without hyphens.
        _requestKey = Guid.NewGuid().ToString("N");
        _warehouse = InventoryFields.Combo(); _sales = InventoryFields.Combo(); _channel = InventoryFields.Combo();
        _date = new DateTimePicker { Format = DateTimePickerFormat.Short }; _remark = new TextBox { Multiline = true, Height = 46, MaxLength = 2000 };
        _items = new DataGridView(); _freight = InventoryFields.Number(0, 2, 99999999.99m); _discount = InventoryFields.Number(0, 2, 99999999.99m); _paymentTerms = new NumericUpDown { Minimum = 1, Maximum = 36, Value = 1, TextAlign = HorizontalAlignment.Center }; _total = ReferenceUi.Text("0.00", 11, true);
        _dialog = new(fromOrders ? "创建采购订单" : kind switch { ClientApi.Sale => "新建销售单", ClientApi.SaleReturn => "新建退款单", ClientApi.Purchase => "新建采购单", _ => "新建采购退货单" }, fromOrders ? "新建并提交" : "提交单据", 910);
        // Return kinds show an original-document picker instead of the customer and warehouse
        // fields. _customer therefore stays null, which is why later code reads it with ?.
        if (_returning)
        {
            var source = InventoryFields.Picker("");
            _dialog.Field(_refund ? "关联销售单" : "关联采购单", source.Panel, true, true);
            source.Choose.Click += (_, _) =>
            {
                try
                {
                    // A null result means the picker was cancelled, and the current source is
                    // kept.
                    if (InventorySourcePicker.Show(_dialog, _api, _kind) is not { } selected) return;
                    _source = selected;
                    // Existing lines refer to the previous source's line ids, so they are dropped
                    // when the source changes.
                    _lines.Clear();
                    source.Label.Text = $"#{selected.ReferenceId} · {selected.Name} / {selected.Customer} / {selected.Warehouse}";
                    Total();
                }
                catch (Exception exception) { MainForm.ShowError("获取可退数量", exception.Message); }
            };
            // Clearing the source also empties the lines and resets the total.
            source.Clear.Click += (_, _) => { _source = null; _lines.Clear(); source.Label.Text = ""; Total(); };
        }
        else
        {
            _customer = InventoryFields.Customer(api, ClientApi.Customer, null, null, fromOrders);
            // Quick customer creation is offered only on sales.
            if (kind == ClientApi.Sale) _customer.QuickCreateCustomer = keyword => api.QuickCreateInventoryCustomerAsync(keyword, fromOrders);
            _dialog.Field("客户 / 供应商", _customer, true, true);
            _dialog.Field("仓库", _warehouse, true, true);
        }
        _dialog.Field("单据日期", _date, true, true); _dialog.Field("销售负责人", _sales, true, true);
        if (kind == ClientApi.Sale) _dialog.Field("渠道属性", _channel, true, true);
        // Only sales and purchase returns get a name field. For other kinds _orderName stays null,
        // and null is sent as the name.
        if (kind is ClientApi.Sale or ClientApi.PurchaseReturn)
        {
            _orderName = new TextBox { PlaceholderText = "可输入自定义名称，留空则按日期和对象生成" };
            _orderName.MaxLength = 200;
            _dialog.Field("名称", _orderName);
        }
        _dialog.Field("备注", _remark);
        AddItems();
        // Refunds have no freight or discount inputs; Totals uses 0 freight and a prorated
        // discount for them instead.
        if (!_refund)
        {
            var totals = new TableLayoutPanel { Height = 32, ColumnCount = 3, RowCount = 1 };
            totals.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            totals.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
            totals.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
            var discountLabel = ReferenceUi.Text("优惠", 10, color: ReferenceUi.Muted); discountLabel.Anchor = AnchorStyles.Right;
            _freight.Dock = _discount.Dock = DockStyle.Top;
            _freight.Margin = _discount.Margin = new Padding(0, 2, 0, 0);
            totals.Controls.Add(_freight, 0, 0); totals.Controls.Add(discountLabel, 1, 0); totals.Controls.Add(_discount, 2, 0);
            _discount.AccessibleName = "优惠"; _dialog.Field("运费 | 优惠", totals);
            if (kind == ClientApi.Sale)
            {
                var terms = new FlowLayoutPanel { Height = 34, WrapContents = false, Margin = Padding.Empty };
                var decrease = ReferenceUi.Button("−", false, 34); var increase = ReferenceUi.Button("+", false, 34);
                _paymentTerms.Width = 88; _paymentTerms.Margin = new Padding(0, 2, 8, 0);
                // The buttons clamp to the picker's 1–36 range instead of going past it.
                decrease.Click += (_, _) => _paymentTerms.Value = Math.Max(_paymentTerms.Minimum, _paymentTerms.Value - 1);
                increase.Click += (_, _) => _paymentTerms.Value = Math.Min(_paymentTerms.Maximum, _paymentTerms.Value + 1);
                terms.Controls.AddRange([decrease, _paymentTerms, increase]); _dialog.Field("付款周期", terms, true, true);
            }
        }
        // One local handler recalculates the total when either money field changes.
        void OnMoneyChanged(object? sender, EventArgs e) => Total();
        _freight.ValueChanged += OnMoneyChanged; _discount.ValueChanged += OnMoneyChanged;
        _dialog.Field("", _total);
        var attachment = InventoryFields.Picker("");
        var previews = new InventoryAttachmentPreview();
        attachment.Choose.Click += (_, _) =>
        {
            using var files = new OpenFileDialog { Multiselect = true, Filter = "受支持文件|*.jpg;*.jpeg;*.png;*.pdf;*.doc;*.docx;*.xlsx|所有文件|*.*" };
            if (files.ShowDialog(_dialog) != DialogResult.OK) return;
            foreach (var path in files.FileNames)
            {
                // Duplicate paths and any files beyond the twentieth are skipped silently.
                if (!_files.Contains(path, StringComparer.OrdinalIgnoreCase) && _files.Count < 20) _files.Add(path);
            }
            attachment.Label.Text = string.Join(" · ", _files.Select(Path.GetFileName)); previews.ShowFiles(_files);
            // The preview row is shown only when the preview control produced at least one item.
            _dialog.FieldVisible(previews, previews.Controls.Count > 0);
        };
        attachment.Clear.Click += (_, _) => { _files.Clear(); attachment.Label.Text = ""; previews.ShowFiles(_files); _dialog.FieldVisible(previews, false); };
        _dialog.Field("附件", attachment.Panel); _dialog.Field("", previews, false, false);

        // The dialog calls SubmitAsync when the submit button is used; its exceptions carry the
        // messages shown to the user.
        _dialog.Submit = SubmitAsync;
        // Hooks mouse clicks across the whole dialog so that clicking elsewhere ends an open
        // quantity edit.
        StyleTree(_dialog);
    }

    /// <summary>
    /// Fills the combos after construction. Salespeople come from the API, with the current user id
    /// passed to Fill. Channels and warehouses come from the cached catalog.
    /// </summary>
    public async Task LoadOptionsAsync()
    {
        var categories = await _api.GetInventoryChoicesAsync("sales", null, null, null, default, _fromOrders);
        InventoryFields.Fill(_sales, categories, _catalog.UserId);
        // Users without assign rights cannot change the salesperson.
        _sales.Enabled = _catalog.CanAssign;
        InventoryFields.Fill(_channel, InventoryFields.OfKind(_catalog, ClientApi.Channel));
        InventoryFields.Fill(_warehouse, InventoryFields.OfKind(_catalog, ClientApi.Warehouse));
        // The first channel and first warehouse are selected by default, when any exist.
        if (_channel.Items.Count > 0) _channel.SelectedIndex = 0; if (_warehouse.Items.Count > 0) _warehouse.SelectedIndex = 0;
    }

    /// <summary>
    /// Builds the line-item grid, its add and remove buttons, the plus/minus stepper columns, and
    /// the validation and commit wiring.
    /// </summary>
    private void AddItems()
    {
        var panel = new Panel { Height = 226 };
        var tools = ReferenceUi.Flow(37);
        var add = ReferenceUi.Button("添加商品", true, 105); var remove = ReferenceUi.Button("移除", false, 65);
        add.Click += async (_, _) =>
        {
            // Any pending cell edit must commit first. The button stays disabled during the await
            // so a second click cannot start another picker.
            if (!CommitEdit()) return; add.Enabled = false;
            try
            {
                await AddSelectedItemsAsync();
            }
            catch (Exception exception) { MainForm.ShowError("加载商品", exception.Message); }
            finally { if (!add.IsDisposed) add.Enabled = true; }
        };
        // Removes the current row only after any open edit commits successfully.
        remove.Click += (_, _) => { if (CommitEdit() && _items.CurrentRow?.DataBoundItem is LineRow row) { _lines.Remove(row); Total(); } };
        tools.Controls.AddRange([add, remove]);
        // Cells enter edit mode on focus, so a quantity editor is often open. That is why so many
        // handlers call CommitEdit first.
        ReferenceUi.Grid(_items, 40); _items.ReadOnly = false; _items.EditMode = DataGridViewEditMode.EditOnEnter;
        ReferenceUi.Column(_items, "Product", "商品", 180, 65); ReferenceUi.Column(_items, "Quantity", "数量", 67, 65);
        AddStepper("Increase", "＋", "增加数量"); AddStepper("Decrease", "−", "减少数量");
        ReferenceUi.Column(_items, "UnitPrice", "单价", 67, 65); ReferenceUi.Column(_items, "Amount", "金额", 68, 65);
        _items.Columns["Product"].ReadOnly = true; _items.Columns["Amount"].ReadOnly = true;
        // Unit price is read-only on returns because it comes from the original line.
        _items.Columns["UnitPrice"].ReadOnly = _returning; _items.Columns["UnitPrice"].DefaultCellStyle.Format = "0.00"; _items.Columns["Quantity"].DefaultCellStyle.Format = "0.####"; _items.Columns["Amount"].DefaultCellStyle.Format = "0.00";
        // Draws the stepper buttons as rounded pills: blue for increase, light blue for decrease.
        _items.CellPainting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            string name = _items.Columns[e.ColumnIndex].Name;
            if (name is not ("Decrease" or "Increase")) return;
            e.PaintBackground(e.CellBounds, true);
            Rectangle pill = new(e.CellBounds.X + 4, e.CellBounds.Y + 5, e.CellBounds.Width - 8, e.CellBounds.Height - 10);
            using var path = CustomerRoundedPanel.RoundedPath(pill, 7);
            bool increase = name == "Increase";
            using var fill = new SolidBrush(increase ? ReferenceUi.Blue : Color.FromArgb(231, 240, 255));
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            e.Graphics.FillPath(fill, path);
            using var font = ReferenceUi.Font(13, true);
            TextRenderer.DrawText(e.Graphics, increase ? "＋" : "−", font, pill, increase ? Color.White : ReferenceUi.Blue, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            e.Handled = true;
        };
        _items.CellClick += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            string name = _items.Columns[e.ColumnIndex].Name;
            if (name is not ("Decrease" or "Increase")) return;
            if (!CommitEdit()) return;
            if (_items.Rows[e.RowIndex].DataBoundItem is not LineRow row) return;
            // The step is 1, clamped to the row's range. For example, quantity 1 with minimum 1
            // minus 1 gives 0, which is clamped back to 1. ResetItem then refreshes that row in
            // the grid.
            row.Quantity = Math.Clamp(row.Quantity + (name == "Increase" ? 1 : -1), row.Minimum, row.Maximum); _lines.ResetItem(e.RowIndex); Total();
        };
        // Invalid quantity text cancels validation, which keeps the editor open with the error
        // text shown.
        _items.CellValidating += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex >= 0) e.Cancel = !AcceptQuantityCell(_items.Rows[e.RowIndex].Cells[e.ColumnIndex], e.FormattedValue?.ToString()); };
        _items.CellEndEdit += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex >= 0) { _items.Rows[e.RowIndex].Cells[e.ColumnIndex].ErrorText = ""; _items.InvalidateRow(e.RowIndex); } Total(); };
        // Value conversion failures, such as non-numeric text in the price column, cancel the edit
        // instead of raising an exception.
        _items.DataError += (_, e) => { e.ThrowException = false; e.Cancel = true; };
        // A click on empty grid space commits the current edit.
        _items.MouseDown += (_, e) => { if (_items.HitTest(e.X, e.Y).Type == DataGridViewHitTestType.None) CommitEdit(); };
        _items.DataSource = _lines; panel.Controls.AddRange([_items, tools]); _dialog.Field("明细", panel, true, true);

        // Adds an unbound button column. Its cells are painted by the CellPainting handler and
        // acted on by CellClick.
        void AddStepper(string name, string glyph, string tooltip)
        {
            _items.Columns.Add(new DataGridViewButtonColumn
            {
                Name = name, HeaderText = "", Text = glyph, UseColumnTextForButtonValue = true, AutoSizeMode = DataGridViewAutoSizeColumnMode.None, Width = 42, MinimumWidth = 42, FlatStyle = FlatStyle.Flat,
                DefaultCellStyle = new DataGridViewCellStyle { Padding = Padding.Empty, Alignment = DataGridViewContentAlignment.MiddleCenter }
            });
            _items.Columns[name].ToolTipText = tooltip;
            // The tooltip is set on both the column and its cell template so cells show it too.
            _items.Columns[name].CellTemplate.ToolTipText = tooltip;
        }
    }

    /// <summary>
    /// Walks the control tree recursively and attaches a commit-on-click handler to every control.
    /// It skips the grid and the grid's children, whose clicks are handled by the grid's own
    /// events.
    /// </summary>
    private void StyleTree(Control control)
    {
        if (control == _items) return;
        control.MouseDown += (_, _) => { if (_items.IsCurrentCellInEditMode) CommitEdit(); };
        foreach (Control child in control.Controls) StyleTree(child);
    }

    /// <summary>
    /// Checks the open editor's text before EndEdit. If the quantity is invalid it returns false
    /// and leaves the editor open, so callers stop what they were doing.
    /// </summary>
    private bool CommitEdit()
    {
        if (_items.CurrentCell is { } cell && _items.EditingControl is TextBox editor && !AcceptQuantityCell(cell, editor.Text)) return false;
        return _items.EndEdit();
    }

    /// <summary>
    /// Only the quantity cell of a bound LineRow is checked; any other cell passes. The error text
    /// is set or cleared as a side effect.
    /// </summary>
    private static bool AcceptQuantityCell(DataGridViewCell cell, string? text)
    {
        if (cell.OwningColumn?.Name != "Quantity" || cell.OwningRow.DataBoundItem is not LineRow line) return true;
        bool ok = decimal.TryParse(text, out var value) && line.AcceptsQuantity(value);
        cell.ErrorText = ok ? "" : $"数量需在 {line.Minimum:0.####} 到 {line.Maximum:0.####} 之间，且不超过可用数量";
        return ok;
    }

    /// <summary>
    /// Return kinds offer lines from the original document; other kinds offer catalog products. New
    /// rows are appended and the total is refreshed.
    /// </summary>
    private async Task AddSelectedItemsAsync()
    {
        if (_returning)
        {
            // The source is read once into a local so the check after the await can tell whether
            // the user picked a different source while waiting.
            var source = _source;
            if (source == null) { MessageBox.Show(_dialog, "请先选择原单"); return; }
            var lines = await _api.GetInventorySourceLinesAsync(_kind, source.Id);
            // 等候期间用户可能取消弹窗或更换原单；旧响应不得继续修改当前对话框。
            if (_dialog.IsDisposed || source.Id != _source?.Id) return;
            // 退货退款只能从原单剩余可退商品中选择。
            var options = lines.Where(item => _lines.All(row => row.SourceLineId != item.Id)).ToDictionary(item => item.Id);
            // The picker pages through the already-loaded options locally, 30 per page, so page 1
            // skips 0 items and page 2 skips 30. The last argument is false only for refunds.
            foreach (var selected in InventoryProductPicker.Show(_dialog, _catalog, true, true,
                (key, first, second, page) =>
                {
                    // Items without search text are matched on their name.
                    var matched = options.Values.Where(item => (item.SearchText ?? item.Name).Contains(key, StringComparison.CurrentCultureIgnoreCase)
                        && InventoryProductPicker.MatchesCategory(_catalog, item.CategoryId, first, second)).ToList();
                    return Task.FromResult(new InventoryPage<InventoryProductPicker.Product>(matched.Skip((page - 1) * 30).Take(30).Select(item => new InventoryProductPicker.Product(item.Id, item.Name, item.UnitPrice, item.Quantity, item.Fractional, item.Stock)).ToList(), matched.Count, 0, 0, 0));
                }, !_refund))
            {
                var item = options[selected.Id];
                // A return line starts at the full remaining quantity, and that quantity is also
                // its maximum.
                _lines.Add(new LineRow(item.ProductId, item.Name, item.Quantity, item.UnitPrice, item.Fractional, item.Id, item.Quantity));
            }
        }
        else
        {
            // The product picker is filtered by the selected warehouse. New lines start at
            // quantity 1, and products already on the order are skipped.
            foreach (var product in InventoryProductPicker.ShowProducts(_dialog, _api, _catalog, true, _kind == ClientApi.Purchase, _fromOrders, InventoryFields.Id(_warehouse)))
            {
                if (!_lines.Any(row => row.ProductId == product.Id)) _lines.Add(new LineRow(product.Id, product.Name, 1, product.UnitPrice, product.Fractional));
            }
        }
        Total();
    }

    /// <summary>
    /// Gross is the sum of the rounded line totals; the grand total is gross plus freight minus
    /// discount.
    /// </summary>
    private (decimal Gross, decimal Freight, decimal Discount, decimal Total) Totals()
    {
        var gross = _lines.Sum(row => row.Total); var freight = _refund ? 0 : _freight.Value;
        // A refund's discount is the source's discount prorated by gross and capped at the current
        // gross. For example, a source with gross 200 and discount 20, returning 50 of goods,
        // gives 50 × 20 / 200 = 5.
        var discount = _refund ? (_source is { Gross: > 0 } source ? Math.Min(gross, Money(gross * source.Discount / source.Gross)) : 0) : _discount.Value;
        return (gross, freight, discount, gross + freight - discount);
    }
    private static decimal Money(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Rewrites the summary label from Totals, choosing the refund or payment wording.
    /// </summary>
    private void Total()
    {
        var totals = Totals(); _total.Text = $"商品金额 {totals.Gross:0.00} + 运费 {totals.Freight:0.00} − 优惠 {totals.Discount:0.00} = {(_refund ? "本单应退" : "本单实付")} {totals.Total:0.00}";
    }

    /// <summary>
    /// Validation failures throw ArgumentException with a user-facing message and send nothing. It
    /// returns true only after the create call succeeds.
    /// </summary>
    private async Task<bool> SubmitAsync()
    {
        if (CommitEdit() is false) throw new ArgumentException("请先完成或撤销表格内正在编辑的数量");
        // Operator precedence applies here: return kinds need a source, and the other kinds need
        // both a customer and a warehouse.
        if (_returning ? _source is null : _customer?.SelectedCustomerId is null || InventoryFields.Id(_warehouse) is null) throw new ArgumentException(_returning ? "请选择原单" : "请先搜索并选中单位");
        if (_kind == ClientApi.Sale && InventoryFields.Id(_channel) is not { }) throw new ArgumentException("请选择渠道属性");
        // Every line is rechecked because quantities can also change outside cell validation.
        if (_lines.Count == 0 || _lines.Any(line => !line.AcceptsQuantity(line.Quantity) || line.UnitPrice < 0)) throw new ArgumentException("请添加至少一个有效商品；数量必须满足规格精度和上限");
        var totals = Totals();
        // Because && binds tighter than ||, a negative total is rejected for every kind, and a
        // zero total only for purchases and sale returns.
        if (totals.Total < 0 || _kind is ClientApi.Purchase or ClientApi.SaleReturn && totals.Total == 0) throw new ArgumentException("优惠不能超过商品金额，销售和采购单的实付金额必须大于零");
        // 逐个上传；中途失败后再次提交会重用已上传附件。
        foreach (var path in _files)
        {
            // Uploads run one after another. If one throws, the files already uploaded stay in
            // _uploaded.
            if (!_uploaded.ContainsKey(path)) _uploaded[path] = await _api.UploadInventoryFileAsync(path, image: false, _fromOrders);
        }
        // The payment-term value is sent for every kind; when its field is not shown it stays at
        // the default 1.
        var created = await _api.CreateInventoryOperationAsync(new(_kind, _requestKey, _source?.Id, _customer?.SelectedCustomerId, InventoryFields.Id(_warehouse), InventoryFields.Id(_sales), InventoryFields.Id(_channel), InventoryFields.Date(_date), _remark.Text, totals.Freight, totals.Discount, _lines.Select(line => new InventoryLineInput(line.ProductId, line.Quantity, line.UnitPrice, line.SourceLineId)).ToList(), _files.Select(path => _uploaded[path]).ToList(), _orderName?.Text, (int)_paymentTerms.Value), _fromOrders);
        // Result is set only after the create call returns.
        Result = created; return true;
    }

    /// <summary>
    /// Shows the wrapped dialog modally over the given owner.
    /// </summary>
    public DialogResult ShowDialog(IWin32Window owner) => _dialog.ShowDialog(owner);
    /// <summary>
    /// Disposes the wrapped dialog along with its child controls.
    /// </summary>
    public void Dispose() => _dialog.Dispose();
}
