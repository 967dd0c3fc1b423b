using System.Reflection;
using System.Runtime.ExceptionServices;
using InventoryManagement;

namespace IntegratedManagement.Client.Tests;

/// <summary>
/// The inventory page and its dialogs, and the two attendance pages, against a stand-in of their
/// own: each page is created with a ClientApi pointed at it, as the main window creates it, and its
/// dialogs are answered as a user would.
/// </summary>
[Collection("WinForms")]
public sealed class InventoryAttendanceTests(StandInServer server) : IClassFixture<StandInServer>
{
    // ---- inventory ----

    [Fact]
    public void The_inventory_page_loads_the_catalogue_and_products() => RunUi(async () =>
    {
        using var page = await OpenInventoryAsync(writeMode: true);

        Assert.Contains(Products(page), product => product.Name == "A4打印纸" && product.Stock == StockOf(page, "A4打印纸") && product.Category == "纸品");
        Assert.Contains("办公用品 / 纸品", Field<ComboBox>(page, "_category").Items.Cast<InventoryChoice>().Select(item => item.Name));
        Field<CheckBox>(page, "_services").Checked = true;
        await Until(() => Products(page).Any() && Products(page).All(product => product.Service));
        Assert.True(Find<Button>(page, button => button.Text == "销售单")!.Visible);
    });

    [Fact]
    public void Without_the_write_route_the_page_books_nothing() => RunUi(async () =>
    {
        using var page = await OpenInventoryAsync(writeMode: false);

        Assert.All(Field<List<Button>>(page, "_booking"), button => Assert.False(button.Visible));
        Assert.False(Field<Button>(page, "_choosePicture").Visible);
    });

    [Fact]
    public void Stock_balances_and_warnings_come_from_the_stand_in() => RunUi(async () =>
    {
        using var page = await OpenInventoryAsync(writeMode: true);

        var balances = await StockRowsAsync<InventoryBalance>(page, "库存余额");
        var warnings = await StockRowsAsync<InventoryBalance>(page, "库存预警");

        Assert.Contains(balances, row => row.Product == "A4打印纸" && row.Warehouse == "门店仓" && row.Amount == row.Quantity * row.CostPrice);
        Assert.NotEmpty(warnings);
        Assert.All(warnings, row => Assert.True(row.Quantity <= row.WarningQuantity));
        Assert.True(balances.Count > warnings.Count);
    });

    [Fact]
    public void Movements_list_what_came_in_and_went_out_and_filter_by_direction() => RunUi(async () =>
    {
        using var page = await OpenInventoryAsync(writeMode: true);
        List<InventoryMovement> all = [], incoming = [];
        Answer<InventoryStockDialog>(dialog => Step(dialog, async () =>
        {
            var grid = Field<DataGridView>(dialog, "_grid");
            await Until(() => grid.DataSource is List<InventoryMovement> { Count: > 0 });
            all = (List<InventoryMovement>)grid.DataSource;
            Field<ComboBox>(dialog, "_direction").SelectedIndex = 1;
            await dialog.LoadDataAsync();
            incoming = (List<InventoryMovement>)grid.DataSource;
            dialog.Close();
        }));
        await ClickAsync(page, "出入库明细", () => incoming.Count > 0);

        Assert.Contains(all, row => row.Kind == ClientApi.Sale && row.Outgoing == 10 && row.Customer == "华东贸易有限公司");
        Assert.All(incoming, row => Assert.True(row.Incoming > 0));
        Assert.True(all.Count > incoming.Count);
    });

    [Fact]
    public void The_order_picker_lists_sale_products_goods_and_services() => RunUi(async () =>
    {
        using var api = SignedIn();
        var catalog = await api.GetInventoryCatalogAsync(true);
        Answer<OrderActionDialog>(dialog => Step(dialog, async () =>
        {
            var grid = Find<DataGridView>(dialog);
            await Until(() => grid.Rows.Count > 0);
            Tick(grid, "上门维修");
            Find<Button>(dialog, button => button.Text == UiText.ProductHint)!.PerformClick();
        }));

        var picked = InventoryProductPicker.ShowProducts(null, api, catalog, true, false, fromOrders: true);

        var service = Assert.Single(picked);
        Assert.Equal(200m, service.UnitPrice);
    });

    [Fact]
    public void A_sale_with_an_image_books_the_document_and_moves_the_stock() => RunUi(async () =>
    {
        using var page = await OpenInventoryAsync(writeMode: true);
        var before = StockOf(page, "签字笔");
        var image = Picture();
        var refreshed = false;
        Field<ComboBox>(page, "_category").SelectedIndex = 0;
        typeof(InventoryPage).GetProperty(nameof(InventoryPage.RefreshNotifications), BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(page, new Func<Task>(() => { refreshed = true; return Task.CompletedTask; }));
        InventoryOperationDialog? booking = null;
        Answer<OrderActionDialog>(form => form.Text == "新建销售单", form => Step(form, async () =>
        {
            booking = (InventoryOperationDialog)form.Submit!.Target!;
            Find<CustomerLookupBox>(form).SetCustomer(150, "华东贸易有限公司");
            await AddProductAsync(form, "签字笔");
            Field<List<string>>(booking, "_files").Add(image);
            Find<Button>(form, button => button.Text == "提交单据")!.PerformClick();
        }));

        await ClickAsync(page, "销售单", () => refreshed && StockOf(page, "签字笔") == before - 1);

        Assert.StartsWith("/api/desktop/inventory/files/", Assert.Single(Field<Dictionary<string, InventoryAttachment>>(booking!, "_uploaded").Values).Url);
        using var api = SignedIn();
        Assert.Contains(await api.GetInventorySourcesAsync(ClientApi.Sale, "华东贸易"), source => source.Id == booking!.Result!.Id && source.Amount == 3m);
    });

    [Fact]
    public void A_sale_return_picks_a_sales_order_and_refunds_its_lines_with_the_prorated_discount() => RunUi(async () =>
    {
        using var page = await OpenInventoryAsync(writeMode: true);
        using var api = SignedIn();
        var before = (await api.GetInventorySourceLinesAsync(ClientApi.SaleReturn, 301)).Single(line => line.ProductId == 201).Quantity;
        string total = "";
        Answer<OrderActionDialog>(form => form.Text == "新建退款单", form => Step(form, async () =>
        {
            Answer<OrderActionDialog>(picker => picker.Text == "매출 주문 선택", picker => Step(picker, async () =>
            {
                var grid = Find<DataGridView>(picker);
                await Until(() => grid.Rows.Cast<DataGridViewRow>().Any(row => (row.Tag as InventorySource)?.Id == 301));
                var row = grid.Rows.Cast<DataGridViewRow>().First(item => (item.Tag as InventorySource)?.Id == 301);
                Raise(grid, "OnCellClick", new DataGridViewCellEventArgs(1, row.Index));
                Find<Button>(picker, button => button.Text == "재고 생성")!.PerformClick();
            }));
            Find<Button>(form, button => button.Text == "选择...")!.PerformClick();
            await AddProductAsync(form, "A4打印纸");
            total = Field<Label>(form.Submit!.Target!, "_total").Text;
            Find<Button>(form, button => button.Text == "提交单据")!.PerformClick();
        }));

        await ClickAsync(page, "退款单", () => total != "" && !Application.OpenForms.OfType<OrderActionDialog>().Any());

        // 10 × 25.00 of the order's 310.00 gross, with 20.00 off: 250 × 20 / 310 = 16.13 off the refund.
        Assert.Contains("− 优惠 16.13 = 本单应退 233.87", total);
        Assert.DoesNotContain(await api.GetInventorySourceLinesAsync(ClientApi.SaleReturn, 301), line => line.ProductId == 201 && line.Quantity == before);
    });

    [Fact]
    public void A_sale_beyond_the_stock_is_refused_and_the_dialog_stays_open() => RunUi(async () =>
    {
        using var page = await OpenInventoryAsync(writeMode: true);
        var before = StockOf(page, "打印机碳粉");
        var refused = false;
        Answer<OrderActionDialog>(form => form.Text == "新建销售单", form => Step(form, async () =>
        {
            Find<CustomerLookupBox>(form).SetCustomer(150, "华东贸易有限公司");
            await AddProductAsync(form, "打印机碳粉");
            var grid = Field<DataGridView>(form.Submit!.Target!, "_items");
            grid.Rows[0].Cells["Quantity"].Value = before + 1;
            Answer<Form>(box => box.Text == "新建销售单" && box is not OrderActionDialog, box => { refused = true; box.Close(); });
            Find<Button>(form, button => button.Text == "提交单据")!.PerformClick();
            await Until(() => refused);
            Assert.True(form.Visible);
            form.Close();
        }));

        await ClickAsync(page, "销售单", () => refused && !Application.OpenForms.OfType<OrderActionDialog>().Any());

        Assert.Equal(before, StockOf(page, "打印机碳粉"));
    });

    [Fact]
    public void A_picture_is_uploaded_as_an_image_and_saved_on_the_product() => RunUi(async () =>
    {
        using var page = await OpenInventoryAsync(writeMode: true);
        var product = Products(page).Single(item => item.Name == "咖啡豆");

        await page.SetPictureAsync(product, Picture());

        Assert.StartsWith("/api/desktop/inventory/files/", Products(page).Single(item => item.Id == product.Id).Image);
        Assert.NotNull(Field<PictureBox>(page, "_picture").Image);
    });

    // ---- helpers ----

    private ExceptionDispatchInfo? _failure;

    private static SynchronizationContext? _ui;

    /// <summary>
    /// Runs the test on the one UI thread these tests share (Mono's Windows Forms takes no second
    /// message loop after the first has ended); every window it leaves open is closed.
    /// </summary>
    private static void RunUi(Func<Task> body)
    {
        if (_ui is null)
        {
            using var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                _ui = new WindowsFormsSynchronizationContext();
                SynchronizationContext.SetSynchronizationContext(_ui);
                ready.Set();
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
        }
        var done = new TaskCompletionSource<bool>();
        _ui!.Post(async _ =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception exception) { done.SetException(exception); }
            finally { foreach (var form in Application.OpenForms.Cast<Form>().ToList()) form.Dispose(); }
        }, null);
        if (!done.Task.Wait(TimeSpan.FromSeconds(90)))
            throw new TimeoutException("the UI test did not finish");
        done.Task.GetAwaiter().GetResult();
    }

    /// <summary>Acts once on the next visible window of the type that matches, as soon as it shows.</summary>
    private static void Answer<T>(Action<T> act) where T : Form => Answer<T>(_ => true, act);

    private static void Answer<T>(Func<T, bool> match, Action<T> act) where T : Form
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            if (Application.OpenForms.OfType<T>().FirstOrDefault(form => form.Visible && match(form)) is not { } form) return;
            timer.Dispose();
            act(form);
        };
        timer.Start();
    }

    private static async Task Until(Func<bool> done)
    {
        for (var waited = 0; !done(); waited += 50)
        {
            if (waited > 20000) throw new TimeoutException("the window did not reach the expected state");
            await Task.Delay(50);
        }
    }

    private static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;

    private static T Find<T>(Control root) where T : Control => Find<T>(root, _ => true)!;

    private static T? Find<T>(Control root, Func<T, bool> match) where T : Control =>
        root.Controls.Cast<Control>().Select(child => child is T item && match(item) ? item : Find(child, match)).FirstOrDefault(item => item is not null);

    /// <summary>Answers a dialog with an action that may wait; a failure closes the dialog and fails the test.</summary>
    private async void Step(Form form, Func<Task> act)
    {
        try { await act(); }
        catch (Exception exception) { _failure ??= ExceptionDispatchInfo.Capture(exception); if (!form.IsDisposed) form.Close(); }
    }

    private async Task ClickAsync(Control root, string text, Func<bool> done)
    {
        Find<Button>(root, button => button.Text == text)!.PerformClick();
        await Until(() => _failure is not null || done());
        _failure?.Throw();
    }

    private static void Raise(Control control, string method, EventArgs args) =>
        control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, [args.GetType()], null)!.Invoke(control, [args]);

    /// <summary>The state a sign-in leaves for the REST helpers (sign-in itself stops at the licence check).</summary>
    private ClientApi SignedIn()
    {
        var address = new Uri(server.Url);
        CommonData.Protocol = address.Scheme;
        CommonData.Address = address.Host;
        CommonData.Port = address.Port;
        CommonData.Account = "admin";
        CommonData.ExpiresAt = null;
        return new ClientApi(server.Url);
    }

    private async Task<T> HostAsync<T>(T page, Func<T, Task> load) where T : Control
    {
        var host = new Form { ShowInTaskbar = false, Size = new Size(1400, 900) };
        page.Dock = DockStyle.Fill;
        host.Controls.Add(page);
        host.Show();
        await load(page);
        return page;
    }

    private async Task<InventoryPage> OpenInventoryAsync(bool writeMode)
    {
        var api = SignedIn();
        var page = await HostAsync(new InventoryPage(api, writeMode, _ => Task.CompletedTask), page => page.LoadDataAsync());
        page.Disposed += (_, _) => api.Dispose();
        return page;
    }

    private static IEnumerable<InventoryProduct> Products(InventoryPage page) => Field<DataGridView>(page, "_grid").DataSource as List<InventoryProduct> ?? [];

    private static decimal StockOf(InventoryPage page, string name) => Products(page).Single(product => product.Name == name).Stock;

    private async Task<List<T>> StockRowsAsync<T>(InventoryPage page, string view)
    {
        List<T>? rows = null;
        Answer<InventoryStockDialog>(dialog => Step(dialog, async () =>
        {
            var grid = Field<DataGridView>(dialog, "_grid");
            await Until(() => grid.DataSource is List<T>);
            rows = (List<T>)grid.DataSource;
            dialog.Close();
        }));
        await ClickAsync(page, view, () => rows is not null);
        return rows!;
    }

    /// <summary>Adds one product through the product picker the document dialog opens.</summary>
    private async Task AddProductAsync(OrderActionDialog form, string name)
    {
        var items = Field<DataGridView>(form.Submit!.Target!, "_items");
        var count = items.Rows.Count;
        Answer<OrderActionDialog>(picker => picker != form, picker => Step(picker, async () =>
        {
            var grid = Find<DataGridView>(picker);
            await Until(() => grid.Rows.Cast<DataGridViewRow>().Any(row => (row.Tag as InventoryProductPicker.Product)?.Name == name));
            Tick(grid, name);
            picker.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().First(button => button.DialogResult == DialogResult.None).PerformClick();
        }));
        Find<Button>(form, button => button.Text == "添加商品")!.PerformClick();
        await Until(() => items.Rows.Count > count);
    }

    /// <summary>Ticks the product's box while its name cell (read-only, so not in edit) is the current cell.</summary>
    private static void Tick(DataGridView grid, string name)
    {
        var row = grid.Rows.Cast<DataGridViewRow>().First(item => (item.Tag as InventoryProductPicker.Product)?.Name == name);
        grid.CurrentCell = row.Cells[1];
        row.Cells[0].Value = true;
    }

    private static string Picture()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        using var bitmap = new Bitmap(300, 200);
        using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(Color.SteelBlue);
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }
}
