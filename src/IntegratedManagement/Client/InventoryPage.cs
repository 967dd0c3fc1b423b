using InventoryManagement;

namespace IntegratedManagement.Client;

/// <summary>
/// The inventory desk: the product catalogue (goods or services, by category and warehouse, with
/// their stock and picture), the documents it books (sales, purchases and their returns, through
/// InventoryOperationDialog) and the stock views of InventoryStockDialog (balances, low-stock
/// warnings, movements). Booking and pictures need the write route and the catalog's manage right.
/// </summary>
internal sealed class InventoryPage : UserControl
{
    private readonly ClientApi _api;
    private readonly bool _writeMode;
    private readonly Func<string, Task>? _openPath;
    private readonly TextBox _keyword = new() { Width = 220, PlaceholderText = "名称、编码、条码或型号" };
    private readonly ComboBox _category = InventoryFields.Combo(), _warehouse = InventoryFields.Combo();
    private readonly CheckBox _services = new() { Text = "服务项目", AutoSize = true, Margin = new(8, 8, 12, 0) };
    private readonly DataGridView _grid = new();
    private readonly ReferencePager _pager = new();
    private readonly Label _summary = ReferenceUi.Text("", 9, color: ReferenceUi.Muted), _pictureName = ReferenceUi.Text("", 9, color: ReferenceUi.Muted);
    private readonly PictureBox _picture = new() { Size = new Size(228, 210), SizeMode = PictureBoxSizeMode.CenterImage, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.White, Location = new(16, 16) };
    private readonly Button _choosePicture = ReferenceUi.Button("上传图片", false, 100);
    private readonly FlowLayoutPanel _documents = ReferenceUi.Flow(46);
    private readonly List<Button> _booking = [];
    private InventoryCatalog? _catalog;
    private int _page = 1;
    private bool _loading;

    public InventoryPage(ClientApi api, bool writeMode, Func<string, Task>? openPath)
    {
        _api = api; _writeMode = writeMode; _openPath = openPath;
        Tag = "inventory"; BackColor = ReferenceUi.Background; Padding = new(24);
        var header = ReferenceUi.Card(150, 18);
        var heading = ReferenceUi.Heading("库存管理", "商品目录、出入库单据与库存余额");
        _documents.Dock = DockStyle.Bottom;
        foreach (var (text, kind) in new[] { ("销售单", ClientApi.Sale), ("退款单", ClientApi.SaleReturn), ("采购单", ClientApi.Purchase), ("采购退货单", ClientApi.PurchaseReturn) })
        {
            var button = ReferenceUi.Button(text, kind == ClientApi.Sale, 96);
            button.Click += async (_, _) => await BookAsync(kind);
            _booking.Add(button);
            _documents.Controls.Add(button);
        }
        // The stock dialog reads its view from these getters: movements, warnings, else balances.
        foreach (var (text, view) in new[] { ("库存余额", ""), ("库存预警", baa.dvb.aCA()), ("出入库明细", baa.dvb.abZ()) })
        {
            var button = ReferenceUi.Button(text, false, 96);
            button.Click += (_, _) => ShowStock(view);
            _documents.Controls.Add(button);
        }
        header.Controls.AddRange([_documents, heading]);

        var filters = ReferenceUi.Card(66, 14);
        var flow = ReferenceUi.Flow(46); flow.Dock = DockStyle.Fill;
        _category.Width = 170; _warehouse.Width = 130;
        var search = ReferenceUi.Button("查询", true, 72); var reset = ReferenceUi.Button("重置", false, 72);
        flow.Controls.AddRange([_keyword, _category, _warehouse, _services, search, reset]);
        filters.Controls.Add(flow);
        // Every new filter starts again at page 1, where a smaller result still has rows.
        search.Click += async (_, _) => { _page = 1; await LoadProductsAsync(); };
        _keyword.KeyDown += async (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _page = 1; await LoadProductsAsync(); } };
        _services.CheckedChanged += async (_, _) => { _page = 1; await LoadProductsAsync(); };
        reset.Click += async (_, _) => { _keyword.Clear(); _category.SelectedIndex = _warehouse.SelectedIndex = 0; _page = 1; await LoadProductsAsync(); };

        var list = ReferenceUi.Card(0, 18); list.Dock = DockStyle.Fill;
        ReferenceUi.Grid(_grid, 42);
        foreach (var (property, label, weight) in new[] { (nameof(InventoryProduct.Code), "编码", 80f), (nameof(InventoryProduct.Name), "名称", 160f), (nameof(InventoryProduct.Category), "分类", 100f), (nameof(InventoryProduct.Model), "型号", 80f), (nameof(InventoryProduct.Unit), "单位", 55f), (nameof(InventoryProduct.Stock), "库存", 70f), (nameof(InventoryProduct.SalePrice), "售价", 75f), (nameof(InventoryProduct.CostPrice), "成本价", 75f), (nameof(InventoryProduct.Supplier), "供应商", 120f) })
            ReferenceUi.Column(_grid, property, label, weight);
        foreach (var money in new[] { nameof(InventoryProduct.SalePrice), nameof(InventoryProduct.CostPrice) }) _grid.Columns[money].DefaultCellStyle.Format = "0.00";
        _grid.Columns[nameof(InventoryProduct.Stock)].DefaultCellStyle.Format = "0.####";
        ReferenceUi.Empty(_grid, "暂无商品");
        _grid.SelectionChanged += (_, _) => ShowSelected();
        _pager.SetPageSizeVisible(false);
        _pager.Changed += async (page, _) => { _page = page; await LoadProductsAsync(); };
        _summary.Dock = DockStyle.Top; _summary.AutoSize = false; _summary.Height = 28;
        var side = new Panel { Dock = DockStyle.Right, Width = 262, BackColor = Color.White };
        _pictureName.AutoSize = false; _pictureName.SetBounds(16, 232, 228, 40); _pictureName.AutoEllipsis = true;
        _choosePicture.Location = new(16, 278);
        _choosePicture.Click += async (_, _) => await ChoosePictureAsync();
        side.Controls.AddRange([_picture, _pictureName, _choosePicture]);
        list.Controls.AddRange([_grid, side, _pager, _summary]);
        // Docking runs from the last added: the header on top, then the filters, and the list
        // fills what remains.
        Controls.AddRange([list, filters, header]);
    }

    /// <summary>Set by the main window: refreshes its notices after a document is booked.</summary>
    internal Func<Task>? RefreshNotifications { get; init; }

    /// <summary>Loads the catalog (rights, categories, warehouses), then the first page of products.</summary>
    public async Task LoadDataAsync()
    {
        try
        {
            _catalog = await _api.GetInventoryCatalogAsync();
            InventoryFields.Fill(_category, InventoryFields.Categories(_catalog), null, "全部分类");
            InventoryFields.Fill(_warehouse, InventoryFields.OfKind(_catalog, ClientApi.Warehouse), null, "全部仓库");
            // Booking and pictures change the books, so they need both the write route and the right.
            _booking.ForEach(button => button.Visible = _writeMode && _catalog.CanManage);
            _choosePicture.Visible = _writeMode && _catalog.CanManage;
        }
        catch (Exception exception) { MainForm.Message("加载库存资料", exception.Message); return; }
        _page = 1;
        await LoadProductsAsync();
    }

    /// <summary>
    /// Loads one page of goods or services; a load asked for while one runs is dropped. The stock
    /// shown is the chosen warehouse's, else the sum of all.
    /// </summary>
    private async Task LoadProductsAsync()
    {
        if (_loading || _catalog is null) return;
        _loading = true;
        try
        {
            var selected = (_grid.CurrentRow?.DataBoundItem as InventoryProduct)?.Id;
            var data = await _api.GetInventoryProductsAsync(_services.Checked, new InventoryQuery(_keyword.Text.Trim(), InventoryFields.Id(_category), InventoryFields.Id(_warehouse), null, null, null, null, null, null, _page));
            if (IsDisposed) return;
            _grid.DataSource = data.Items;
            _pager.Update(data.Total, _page, InventoryProductPicker.PageSize);
            _summary.Text = $"共 {data.Total} 项";
            // The row picked before the reload stays picked when it is still listed.
            foreach (DataGridViewRow row in _grid.Rows)
                if (row.DataBoundItem is InventoryProduct product && product.Id == selected) _grid.CurrentCell = row.Cells[0];
            ShowSelected();
        }
        catch (Exception exception) { if (!IsDisposed) MainForm.Message("加载商品", exception.Message); }
        finally { _loading = false; }
    }

    /// <summary>
    /// Books a document of the kind. Once booked, the notices are refreshed, the products reload
    /// (their stock moved), and an order the document created is opened.
    /// </summary>
    private async Task BookAsync(string kind)
    {
        if (_catalog is null) return;
        InventoryCreated? created;
        try
        {
            using var dialog = new InventoryOperationDialog(_api, _catalog, kind);
            await dialog.LoadOptionsAsync();
            if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
            created = dialog.Result;
        }
        catch (Exception exception) { MainForm.Message("库存单据", exception.Message); return; }
        if (RefreshNotifications is not null) await RefreshNotifications();
        await LoadProductsAsync();
        if (created?.OrderId is long orderId && _openPath is not null) await _openPath($"/orders?{baa.dvb.aeF()}={orderId}");
    }

    private void ShowStock(string view)
    {
        if (_catalog is null) return;
        using var dialog = new InventoryStockDialog(_api, _catalog, view);
        dialog.Shown += async (_, _) => await dialog.LoadDataAsync();
        dialog.ShowDialog(FindForm());
    }

    private async Task ChoosePictureAsync()
    {
        if (_grid.CurrentRow?.DataBoundItem is not InventoryProduct product) { MainForm.Message("上传图片", "请先选择商品"); return; }
        using var files = new OpenFileDialog { Filter = "图片|*.png;*.jpg;*.jpeg;*.bmp;*.gif" };
        if (files.ShowDialog(FindForm()) != DialogResult.OK) return;
        await SetPictureAsync(product, files.FileName);
    }

    /// <summary>
    /// Uploads the picture as an image and saves it on the product, then shows it fitted to its
    /// box. A file that cannot be decoded is not uploaded.
    /// </summary>
    internal async Task SetPictureAsync(InventoryProduct product, string path)
    {
        Bitmap? bitmap = null;
        try
        {
            bitmap = await _api.LoadInventoryImageAsync(path) ?? throw new ArgumentException("无法读取该图片");
            var uploaded = await _api.UploadInventoryFileAsync(path, image: true);
            await _api.SaveInventoryProductAsync(new InventoryProductInput(product with { Image = uploaded.Url }, null, 0));
            await LoadProductsAsync();
            _picture.Image = bitmap; bitmap = null;
            _pictureName.Text = uploaded.Name;
        }
        catch (Exception exception) { MainForm.Message("上传图片", exception.Message); }
        finally { bitmap?.Dispose(); }
    }

    private void ShowSelected()
    {
        var product = _grid.CurrentRow?.DataBoundItem as InventoryProduct;
        var old = _picture.Image; _picture.Image = null; old?.Dispose();
        _pictureName.Text = product is null ? "" : string.IsNullOrEmpty(product.Image) ? "未上传图片" : product.Image;
    }
}
