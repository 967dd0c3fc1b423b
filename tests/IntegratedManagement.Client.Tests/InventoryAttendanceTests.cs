/*
 * Drives the inventory page, its stock, movement and order dialogs, and the two attendance pages
 * through their real WinForms controls against a StandInServer, reading private fields by name
 * through Ui.Field. Modal dialogs are answered by handlers registered with Ui.Answer before the
 * click that opens them. Each handler runs inside Step, and the test then polls with Ui.Until.
 * Step and ClickAsync share the _failure field: a failure inside a dialog handler is captured
 * there, the dialog is closed so the modal loop returns, and ClickAsync rethrows it on the test's
 * side. Pages are hosted either through the main window's side bar or in a plain host form.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using InventoryManagement;

namespace IntegratedManagement.Client.Tests;

/// <summary>
/// The inventory page and its dialogs, and the two attendance pages, against a stand-in of their
/// own: the inventory page is opened from the main window's side bar, by its route or its write
/// route; the attendance pages are created with a ClientApi pointed at the stand-in, as the main
/// window creates them; dialogs are answered as a user would.
/// </summary>
[Collection("WinForms")]
public sealed class InventoryAttendanceTests(StandInServer server) : IClassFixture<StandInServer>
{
    // ---- inventory ----

    [Fact]
    public void The_inventory_page_loads_the_catalogue_and_products() => Ui.Run(async () =>
    {
        // The write route is needed here, because the sales-order button checked at the end is
        // only visible in write mode.
        using var page = await OpenInventoryAsync(writeMode: true);

        // StockOf uses Single, so this line also fails if the product's name appears more than
        // once in the grid.
        Assert.Contains(Products(page), product => product.Name == "A4打印纸" && product.Stock == StockOf(page, "A4打印纸") && product.Category == "纸品");
        Assert.Contains("办公用品 / 纸品", Ui.Field<ComboBox>(page, "_category").Items.Cast<InventoryChoice>().Select(item => item.Name));
        // Ticking the services box reloads the grid asynchronously, so the test waits for a
        // non-empty list whose rows are all services rather than asserting at once.
        Ui.Field<CheckBox>(page, "_services").Checked = true;
        await Ui.Until(() => Products(page).Any() && Products(page).All(product => product.Service));
        Assert.True(Ui.Find<Button>(page, button => button.Text == "销售单")!.Visible);
    });

    [Fact]
    public void Without_the_write_route_the_page_books_nothing() => Ui.Run(async () =>
    {
        using var page = await OpenInventoryAsync(writeMode: false);

        // _booking is the page's private list of booking buttons; without the write route every
        // one of them must be hidden.
        Assert.All(Ui.Field<List<Button>>(page, "_booking"), button => Assert.False(button.Visible));
        Assert.False(Ui.Field<Button>(page, "_choosePicture").Visible);
    });

    [Fact]
    public void Stock_balances_and_warnings_come_from_the_stand_in() => Ui.Run(async () =>
    {
        using var page = await OpenInventoryAsync(writeMode: true);

        // Each view opens an InventoryStockDialog; StockRowsAsync answers it, takes the bound list
        // once the grid holds a List<T>, and closes the dialog.
        var balances = await StockRowsAsync<InventoryBalance>(page, "库存余额");
        var warnings = await StockRowsAsync<InventoryBalance>(page, "库存预警");

        Assert.Contains(balances, row => row.Product == "A4打印纸" && row.Warehouse == "门店仓" && row.Amount == row.Quantity * row.CostPrice);
        Assert.NotEmpty(warnings);
        // Every warning row is at or below its warning quantity.
        Assert.All(warnings, row => Assert.True(row.Quantity <= row.WarningQuantity));
        // Having more balances than warnings shows that the warning view filters out rows whose
        // stock is above their level.
        Assert.True(balances.Count > warnings.Count);
    });

    [Fact]
    public void Movements_list_what_came_in_and_went_out_as_quantities_and_filter_by_direction() => Ui.Run(async () =>
    {
        using var page = await OpenInventoryAsync(writeMode: true);
        // The lists start empty and are filled inside the dialog's answer; the click below waits
        // until the incoming list has rows.
        List<InventoryMovement> all = [], incoming = [];
        object? outgoing = null;
        Ui.Answer<InventoryStockDialog>(dialog => Step(dialog, async () =>
        {
            var grid = Ui.Field<DataGridView>(dialog, "_grid");
            await Ui.Until(() => grid.DataSource is List<InventoryMovement> { Count: > 0 });
            all = (List<InventoryMovement>)grid.DataSource;
            // The displayed text of the Outgoing cell, taken from the sale row with 10 outgoing,
            // must read "10" and not a decimal form.
            outgoing = grid.Rows[all.FindIndex(row => row.Kind == ClientApi.Sale && row.Outgoing == 10)].Cells["Outgoing"].FormattedValue;
            // Index 1 of the direction box is the filter that the test checks as incoming-only;
            // LoadDataAsync is awaited directly, so the grid already holds the filtered list when
            // it is read.
            Ui.Field<ComboBox>(dialog, "_direction").SelectedIndex = 1;
            await dialog.LoadDataAsync();
            incoming = (List<InventoryMovement>)grid.DataSource;
            dialog.Close();
        }));
        await ClickAsync(page, "出入库明细", () => incoming.Count > 0);

        Assert.Contains(all, row => row.Kind == ClientApi.Sale && row.Outgoing == 10 && row.Customer == "华东贸易有限公司");
        Assert.Equal("10", outgoing);
        Assert.All(incoming, row => Assert.True(row.Incoming > 0));
        // The filtered list must be shorter than the full one, so the filter really dropped the
        // outgoing rows.
        Assert.True(all.Count > incoming.Count);
    });

    [Fact]
    public void The_order_picker_lists_sale_products_goods_and_services() => Ui.Run(async () =>
    {
        using var api = SignedIn();
        var catalog = await api.GetInventoryCatalogAsync(true);
        Ui.Answer<OrderActionDialog>(dialog => Step(dialog, async () =>
        {
            var grid = Ui.Find<DataGridView>(dialog);
            await Ui.Until(() => grid.Rows.Count > 0);
            // Ticks the service row; the button with UiText.ProductHint then confirms the picker
            // with the ticked rows.
            Tick(grid, "上门维修");
            Ui.Find<Button>(dialog, button => button.Text == UiText.ProductHint)!.PerformClick();
        }));

        // ShowProducts is modal and returns once the answer has clicked, which is why the answer
        // is registered first.
        var picked = InventoryProductPicker.ShowProducts(null, api, catalog, true, false, fromOrders: true);

        var service = Assert.Single(picked);
        // The single picked service carries the unit price the server lists for it, 200.
        Assert.Equal(200m, service.UnitPrice);
    });

    [Fact]
    public void A_sale_with_an_image_books_the_document_and_moves_the_stock() => Ui.Run(async () =>
    {
        using var page = await OpenInventoryAsync(writeMode: true);
        // The stock is read before booking; the wait below expects exactly one unit less.
        var before = StockOf(page, "签字笔");
        var image = Picture();
        var refreshed = false;
        Ui.Field<ComboBox>(page, "_category").SelectedIndex = 0;
        // RefreshNotifications is a non-public property, set by reflection to a delegate that only
        // records the call, so the wait can prove the page asks for a notification refresh after
        // booking.
        typeof(InventoryPage).GetProperty(nameof(InventoryPage.RefreshNotifications), BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(page, new Func<Task>(() => { refreshed = true; return Task.CompletedTask; }));
        InventoryOperationDialog? booking = null;
        Ui.Answer<OrderActionDialog>(form => form.Text == "新建销售单", form => Step(form, async () =>
        {
            // The Submit delegate's target is the InventoryOperationDialog behind the form;
            // holding it lets the test read _uploaded and Result after the form has closed.
            booking = (InventoryOperationDialog)form.Submit!.Target!;
            Ui.Find<CustomerLookupBox>(form)!.SetCustomer(150, "华东贸易有限公司");
            await AddProductAsync(form, "签字笔");
            // The picture path is added straight to the private _files list, skipping the file
            // chooser; the submit then has to upload it.
            Ui.Field<List<string>>(booking, "_files").Add(image);
            Ui.Find<Button>(form, button => button.Text == "提交单据")!.PerformClick();
        }));

        // Waits for both the notification refresh and the stock dropping by one unit.
        await ClickAsync(page, "销售单", () => refreshed && StockOf(page, "签字笔") == before - 1);

        // Exactly one uploaded attachment, whose URL lies under the inventory files route.
        Assert.StartsWith("/api/desktop/inventory/files/", Assert.Single(Ui.Field<Dictionary<string, InventoryAttachment>>(booking!, "_uploaded").Values).Url);
        using var api = SignedIn();
        // The booked sale must be listed among the customer's sale sources with amount 3, the
        // price of the one unit added.
        Assert.Contains(await api.GetInventorySourcesAsync(ClientApi.Sale, "华东贸易"), source => source.Id == booking!.Result!.Id && source.Amount == 3m);
    });

    [Fact]
    public void A_damaged_picture_is_previewed_by_its_name() => Ui.Run(() =>
    {
        // A .png name with plain text inside, so the file cannot be decoded as an image.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        File.WriteAllText(path, "not a picture");
        using var preview = new InventoryAttachmentPreview();

        preview.ShowFiles([path]);
        // The preview must still show one PictureBox, with no image, instead of throwing.
        Assert.Null(Assert.Single(preview.Controls.OfType<PictureBox>()).Image);
        // Ui.Run takes a Func<Task>, so this synchronous body returns a completed task.
        return Task.CompletedTask;
    });

    [Fact]
    public void A_purchase_books_at_cost_price_and_adds_to_the_stock() => Ui.Run(async () =>
    {
        using var page = await OpenInventoryAsync(writeMode: true);
        var before = StockOf(page, "咖啡豆");
        InventoryOperationDialog? booking = null;
        Ui.Answer<OrderActionDialog>(form => form.Text == "新建采购单", form => Step(form, async () =>
        {
            booking = (InventoryOperationDialog)form.Submit!.Target!;
            Ui.Find<CustomerLookupBox>(form)!.SetCustomer(151, "北方纸业供应商");
            await AddProductAsync(form, "咖啡豆");
            Ui.Find<Button>(form, button => button.Text == "提交单据")!.PerformClick();
        }));

        // A purchase adds one unit, the reverse of the sale above.
        await ClickAsync(page, "采购单", () => StockOf(page, "咖啡豆") == before + 1);

        using var api = SignedIn();
        // Amount 80 is the one unit booked at its cost price.
        Assert.Contains(await api.GetInventorySourcesAsync(ClientApi.Purchase, "北方纸业"), source => source.Id == booking!.Result!.Id && source.Amount == 80m);
    });

    [Fact]
    public void A_sale_return_picks_a_sales_order_and_refunds_its_lines_with_the_prorated_discount() => Ui.Run(async () =>
    {
        using var page = await OpenInventoryAsync(writeMode: true);
        using var api = SignedIn();
        // The quantity of product 201 still open for return on sales order 301, before this
        // return.
        var before = (await api.GetInventorySourceLinesAsync(ClientApi.SaleReturn, 301)).Single(line => line.ProductId == 201).Quantity;
        string total = "";
        Ui.Answer<OrderActionDialog>(form => form.Text == "新建退款单", form => Step(form, async () =>
        {
            // This answer is nested inside the return form's answer, so it only catches the order
            // picker opened by the choose button below.
            Ui.Answer<OrderActionDialog>(picker => picker.Text == "매출 주문 선택", picker => Step(picker, async () =>
            {
                var grid = Ui.Find<DataGridView>(picker)!;
                await Ui.Until(() => grid.Rows.Cast<DataGridViewRow>().Any(row => (row.Tag as InventorySource)?.Id == 301));
                var row = grid.Rows.Cast<DataGridViewRow>().First(item => (item.Tag as InventorySource)?.Id == 301);
                // Invokes the grid's protected OnCellClick on column 1 of order 301's row, as a
                // user's click would, to select that order.
                Ui.Invoke(grid, "OnCellClick", new DataGridViewCellEventArgs(1, row.Index));
                Ui.Find<Button>(picker, button => button.Text == "재고 생성")!.PerformClick();
            }));
            Ui.Find<Button>(form, button => button.Text == "选择...")!.PerformClick();
            await AddProductAsync(form, "A4打印纸");
            // The total label is read before submitting, because the form closes afterwards.
            total = Ui.Field<Label>(form.Submit!.Target!, "_total").Text;
            Ui.Find<Button>(form, button => button.Text == "提交单据")!.PerformClick();
        }));

        // Waits until the total was read and no OrderActionDialog is left open, so both nested
        // dialogs have ended.
        await ClickAsync(page, "退款单", () => total != "" && !Application.OpenForms.OfType<OrderActionDialog>().Any());

        // 10 × 25.00 of the order's 310.00 gross, with 20.00 off: 250 × 20 / 310 = 16.13 off the refund.
        Assert.Contains("− 优惠 16.13 = 本单应退 233.87", total);
        // After the return, the open quantity of product 201 on order 301 must have changed from
        // its earlier value.
        Assert.DoesNotContain(await api.GetInventorySourceLinesAsync(ClientApi.SaleReturn, 301), line => line.ProductId == 201 && line.Quantity == before);
    });

    [Fact]
    public void A_sale_beyond_the_stock_is_refused_and_the_dialog_stays_open() => Ui.Run(async () =>
    {
        using var page = await OpenInventoryAsync(writeMode: true);
        var before = StockOf(page, "打印机碳粉");
        var refused = false;
        Ui.Answer<OrderActionDialog>(form => form.Text == "新建销售单", form => Step(form, async () =>
        {
            Ui.Find<CustomerLookupBox>(form)!.SetCustomer(150, "华东贸易有限公司");
            await AddProductAsync(form, "打印机碳粉");
            var grid = Ui.Field<DataGridView>(form.Submit!.Target!, "_items");
            // The Quantity cell is made current and put in edit, and one more than the stock is
            // typed into its editor; for a stock of 5 the text is 6.
            grid.CurrentCell = grid.Rows[0].Cells["Quantity"];
            grid.BeginEdit(true);
            grid.EditingControl!.Text = (before + 1).ToString();
            // The refusal is any form titled like the dialog that is not an OrderActionDialog;
            // answering it records the refusal and closes it.
            Ui.Answer<Form>(box => box.Text == "新建销售单" && box is not OrderActionDialog, box => { refused = true; box.Close(); });
            var submit = Ui.Find<Button>(form, button => button.Text == "提交单据")!;
            submit.PerformClick();
            // The refusal is shown while the submit is still running; the dialog can close once it ends.
            await Ui.Until(() => refused && submit.Enabled);
            // The refused form stays visible until the test closes it itself.
            Assert.True(form.Visible);
            form.Close();
        }));

        await ClickAsync(page, "销售单", () => refused && !Application.OpenForms.OfType<OrderActionDialog>().Any());

        // A refused sale leaves the stock as it was.
        Assert.Equal(before, StockOf(page, "打印机碳粉"));
    });

    [Fact]
    public void A_picture_is_uploaded_as_an_image_and_saved_on_the_product() => Ui.Run(async () =>
    {
        using var page = await OpenInventoryAsync(writeMode: true);
        var product = Products(page).Single(item => item.Name == "咖啡豆");
        var grid = Ui.Field<DataGridView>(page, "_grid");
        // The coffee beans row is matched by reference to its bound item and made current, so the
        // upload applies to that product.
        grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(row => row.DataBoundItem == product).Cells[0];
        var picture = Picture();
        // The file dialog titled "Open": its file-name box is the DropDown-style combo, and "&" is
        // stripped from the button text because it marks a mnemonic.
        Ui.Answer<Form>(form => form.Text == "Open", dialog =>
        {
            Ui.Find<ComboBox>(dialog, box => box.DropDownStyle == ComboBoxStyle.DropDown)!.Text = picture;
            Ui.Find<Button>(dialog, button => button.Text.Replace("&", "") == "Open")!.PerformClick();
        });

        await ClickAsync(page, "上传图片", () => Ui.Field<PictureBox>(page, "_picture").Image is not null);

        // The product is found again by Id after the reload, and its image must be a URL under the
        // inventory files route.
        Assert.StartsWith("/api/desktop/inventory/files/", Products(page).Single(item => item.Id == product.Id).Image);
        Assert.NotNull(Ui.Field<PictureBox>(page, "_picture").Image);
    });


    // ---- attendance ----

    [Fact]
    public void Checking_in_and_out_keeps_the_location_and_remark_and_shows_the_times_of_today() => Ui.Run(async () =>
    {
        var api = SignedIn();
        // HostAsync puts the page in a shown host form and then awaits its first load.
        using var page = await HostAsync(new AttendancePage(api), page => page.LoadDataAsync());
        Button checkIn = Ui.Field<Button>(page, "_checkIn"), checkOut = Ui.Field<Button>(page, "_checkOut");

        // The signed-in user's only record is from an earlier day, so today starts open.
        Assert.Contains("总部考勤", Ui.Field<Label>(page, "_ruleText").Text);
        Assert.True(checkIn.Enabled);
        Assert.False(checkOut.Enabled);
        // Checks in with coordinates and out without; only the check-in is later expected to carry
        // a distance above zero.
        await CheckAsync(page, checkIn, "南门岗亭", "31.2310", "121.4740", "早班");
        Assert.False(checkIn.Enabled);
        Assert.True(checkOut.Enabled);
        await CheckAsync(page, checkOut, "南门岗亭", "", "", "下班");
        Assert.False(checkOut.Enabled);

        var grid = Ui.Field<DataGridView>(page, "_grid");
        var records = (List<AttendanceRecord>)grid.DataSource;
        var today = records.Where(record => record.CheckTime.Date == DateTime.Today).ToList();
        Assert.Contains(today, record => record.CheckType == baa.dvb.kf() && record.Address == "南门岗亭" && record.Remark == "早班" && record.DistanceMeters > 0);
        Assert.Contains(today, record => record.CheckType == baa.dvb.Jv() && record.Remark == "下班");
        // Today's card and the list show the check times as times.
        var checkedIn = today.Single(record => record.CheckType == baa.dvb.kf());
        // Today's card shows the check-in as hours and minutes only.
        Assert.Equal(checkedIn.CheckTime.ToString("HH:mm"), Ui.Field<Label>(page, "_checkInValue").Text);
        var column = grid.Columns.Cast<DataGridViewColumn>().Single(item => item.DataPropertyName == "CheckTime");
        // The grid row is found at the record's index in the bound list, so this relies on the
        // rows being in list order; the column formats the time with seconds.
        Assert.Equal(checkedIn.CheckTime.ToString("yyyy-MM-dd HH:mm:ss"), grid.Rows[records.IndexOf(checkedIn)].Cells[column.Index].FormattedValue);
    });

    [Fact]
    public void A_record_or_leave_detail_opens_in_place_of_the_page_as_the_route_asks() => Ui.Run(async () =>
    {
        var api = SignedIn();
        using var page = await HostAsync(new AttendanceManagementPage(api), page => page.LoadDataAsync());

        // As the main window does for a route naming a leave record.
        var fields = await api.GetMediaRecordInfoAsync("LeaveRecordType", 505);
        InlineRecordDetail.Show(page, "请假记录", fields.Select(field => (field.Key, field.Value)).ToArray());

        Assert.NotNull(Ui.Find<Label>(page, label => label.Text == "家中有事"));
        Assert.Equal(["姓名", "部门", "请假类型", "开始日期", "结束日期", "时段", "备注"], fields.Keys);
        // An unknown record id surfaces as a ClientApiException carrying status 404.
        var error = await Assert.ThrowsAsync<ClientApiException>(() => api.GetMediaRecordInfoAsync("Attendance", 999_999));
        Assert.Equal(404, error.StatusCode);
    });

    [Fact]
    public void Management_counts_the_month_by_department_employee_mode_and_status() => Ui.Run(async () =>
    {
        using var page = await OpenManagementAsync();
        var stats = (List<AttendanceEmployeeSummary>)Ui.Field<DataGridView>(page, "_stats").DataSource;
        // One summary row for each of the three employees of the month.
        Assert.Equal(3, stats.Count);
        Assert.Contains(stats, row => row.UserName == "王芳" && row.LateCount == 1 && row.EarlyCount == 1 && row.LeaveDays == 2 && row.FieldCount == 1 && row.AttendanceDays == 2);

        // Choosing a department narrows the employee box to that department's people before the
        // reload.
        Choose(Ui.Field<ComboBox>(page, "_department"), "财税服务部");
        Assert.Equal(["王芳"], Ui.Field<ComboBox>(page, "_employee").Items.OfType<AttendanceEmployee>().Select(employee => employee.Name));
        await page.LoadDataAsync();
        // After the reload, every record belongs to that employee, user id 2.
        Assert.All(Data(page).Records, row => Assert.Equal(2, row.UserId));

        // Choose matches the item's ToString against the label and throws if none matches.
        Choose(Ui.Field<ComboBox>(page, "_mode"), WEB.Jn);
        await page.LoadDataAsync();
        Assert.Equal("家中有事", Assert.Single(Data(page).Records).Remark);
        Assert.Single((System.Collections.IList)Ui.Field<DataGridView>(page, "_leaves").DataSource);

        Choose(Ui.Field<ComboBox>(page, "_mode"), WEB.jD);
        Choose(Ui.Field<ComboBox>(page, "_status"), WEB.Jm);
        await page.LoadDataAsync();
        Assert.Equal(WEB.JL, Assert.Single(Data(page).Records).Status);

        // This button resets the filters: the wait ends when the stats again list all three
        // employees, and the employee box is refilled.
        await ClickAsync(page, WEB.jw, () => Data(page).UserStats.Count() == 3);
        Assert.Equal(3, Ui.Field<ComboBox>(page, "_employee").Items.OfType<AttendanceEmployee>().Count());
    });

    [Fact]
    public void The_calendar_shows_a_card_for_each_employee_of_the_month() => Ui.Run(async () =>
    {
        using var page = await OpenManagementAsync();

        await ClickAsync(page, WEB.KF, () => Ui.Field<Panel>(page, "_calendar").Visible);

        // The calendar's first child control holds the cards, one for each employee.
        var cards = Ui.Field<Panel>(page, "_calendar").Controls[0].Controls.OfType<AttendanceCalendarCard>().ToList();
        Assert.Equal(3, cards.Count);
        using var image = new Bitmap(cards[0].Width, cards[0].Height);
        // Drawing the first card to a bitmap makes any painting failure fail the test.
        cards[0].DrawToBitmap(image, new Rectangle(Point.Empty, image.Size));
    });

    [Fact]
    public void The_export_writes_the_statistics_and_every_record_to_a_workbook() => Ui.Run(async () =>
    {
        using var page = await OpenManagementAsync();
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".xlsx");
        var saved = false;
        // The save dialog is found by a type name containing CommonDialog; its file-name box is
        // the combo whose text ends with WEB.KX.
        Ui.Answer<Form>(form => form.GetType().FullName!.Contains("CommonDialog"), form =>
        {
            Ui.Find<ComboBox>(form, box => box.Text.EndsWith(WEB.KX, StringComparison.Ordinal))!.Text = path;
            Ui.Find<Button>(form, button => button.Text == "Save")!.PerformClick();
            // After Save, a box titled WEB.KZ is answered, which marks the export as written.
            Ui.Answer<Form>(box => box.Text == WEB.KZ, box => { saved = true; box.Close(); });
        });

        await ClickAsync(page, WEB.jf, () => saved);

        var sheets = new List<(string Name, List<string[]> Rows)>();
        using (var stream = File.OpenRead(path))
        using (var reader = ExcelDataReader.ExcelReaderFactory.CreateOpenXmlReader(stream))
            do
            {
                // Each sheet is read row by row into strings, with null cells kept as empty text;
                // NextResult moves on to the next sheet.
                var rows = new List<string[]>();
                while (reader.Read()) rows.Add(Enumerable.Range(0, reader.FieldCount).Select(column => reader.GetValue(column)?.ToString() ?? "").ToArray());
                sheets.Add((reader.Name, rows));
            } while (reader.NextResult());
        // Two sheets, in this order.
        Assert.Equal([WEB.jT, WEB.Kx], sheets.Select(sheet => sheet.Name));
        Assert.Contains(sheets[0].Rows, row => row[0] == "王芳" && row[7] == "1");
        // The second sheet has a header row plus one row for each record the page holds.
        Assert.Equal(1 + Data(page).Records.Count, sheets[1].Rows.Count);
    });

    // ---- helpers ----

    private ExceptionDispatchInfo? _failure;

    /// <summary>Answers a dialog with an action that may wait; a failure closes the dialog and fails the test.</summary>
    private async void Step(Form form, Func<Task> act)
    {
        // Step is async void so that Ui.Answer can call it without awaiting; ??= keeps the first
        // failure, and closing the dialog lets the opener's modal loop return so ClickAsync can
        // see it.
        try { await act(); }
        catch (Exception exception) { _failure ??= ExceptionDispatchInfo.Capture(exception); if (!form.IsDisposed) form.Close(); }
    }

    private async Task ClickAsync(Control root, string text, Func<bool> done)
    {
        Ui.Find<Button>(root, button => button.Text == text)!.PerformClick();
        // The wait also ends on a failure, so a broken dialog answer does not leave the test
        // polling; the failure is then rethrown with its original stack.
        await Ui.Until(() => _failure is not null || done());
        _failure?.Throw();
    }

    /// <summary>The state a sign-in leaves for the REST helpers (sign-in itself stops at the licence check).</summary>
    private ClientApi SignedIn() => server.SignedIn();

    private async Task<T> HostAsync<T>(T page, Func<T, Task> load) where T : Control
    {
        // The host form is shown before the load, so the page's controls have handles when
        // LoadDataAsync runs.
        var host = new Form { ShowInTaskbar = false, Size = new Size(1400, 900) };
        page.Dock = DockStyle.Fill;
        host.Controls.Add(page);
        host.Show();
        await load(page);
        return page;
    }

    /// <summary>The page the side bar's inventory route opens, or its write route (booking and pictures).</summary>
    private Task<InventoryPage> OpenInventoryAsync(bool writeMode) =>
        MainWindowTests.OpenFromSideBarAsync<InventoryPage>(server, SignedIn(), writeMode ? ClientMenuCatalog.InventoryWritePath : ClientMenuCatalog.InventoryPath);

    private async Task<AttendanceManagementPage> OpenManagementAsync()
    {
        var api = SignedIn();
        var page = await HostAsync(new AttendanceManagementPage(api), async page =>
        {
            // The month is set before the first load, so the counts asserted above come from that
            // month's data.
            Ui.Field<ReferenceMonthPicker>(page, "_month").Value = new DateTime(2026, 11, 1);
            await page.LoadDataAsync();
        });
        // The caller only disposes the page, so the api is disposed along with it.
        page.Disposed += (_, _) => api.Dispose();
        return page;
    }

    private static AttendanceManagementResult Data(AttendanceManagementPage page) => Ui.Field<AttendanceManagementResult>(page, "_data");

    private static void Choose(ComboBox box, string label) => box.SelectedItem = box.Items.Cast<object>().First(item => item.ToString() == label);

    /// <summary>Checks in or out through the page's dialog, then waits for the page to reload.</summary>
    private async Task CheckAsync(AttendancePage page, Button button, string place, string latitude, string longitude, string remark)
    {
        var done = false;
        Ui.Answer<Form>(form => form.GetType() == typeof(Form) && form.Text == button.Text, form =>
        {
            // The panel that is not a FlowLayoutPanel holds the four text boxes, in the order
            // place, latitude, longitude, remark.
            var boxes = form.Controls.OfType<Panel>().Single(panel => panel is not FlowLayoutPanel).Controls.OfType<TextBox>().ToList();
            boxes[0].Text = place; boxes[1].Text = latitude; boxes[2].Text = longitude; boxes[3].Text = remark;
            // The confirmation is a message box with the same title as the button; answering it
            // records that the check went through.
            Ui.Answer<Form>(box => box.GetType().Name == "MessageBoxForm" && box.Text == button.Text, box => { done = true; box.Close(); });
            Ui.Find<Button>(form, item => item.Text == baa.dvb.aSl())!.PerformClick();
        });
        button.PerformClick();
        // Waits for the confirmation and for the button to turn disabled, which it does once the
        // page has reloaded.
        await Ui.Until(() => done && !button.Enabled);
    }

    /// <summary>
    /// A grid bound to anything other than a product list yields an empty sequence.
    /// </summary>
    private static IEnumerable<InventoryProduct> Products(InventoryPage page) => Ui.Field<DataGridView>(page, "_grid").DataSource as List<InventoryProduct> ?? [];

    /// <summary>
    /// Single throws when the name is missing from the grid or appears twice.
    /// </summary>
    private static decimal StockOf(InventoryPage page, string name) => Products(page).Single(product => product.Name == name).Stock;

    private async Task<List<T>> StockRowsAsync<T>(InventoryPage page, string view)
    {
        List<T>? rows = null;
        Ui.Answer<InventoryStockDialog>(dialog => Step(dialog, async () =>
        {
            var grid = Ui.Field<DataGridView>(dialog, "_grid");
            await Ui.Until(() => grid.DataSource is List<T>);
            rows = (List<T>)grid.DataSource;
            dialog.Close();
        }));
        await ClickAsync(page, view, () => rows is not null);
        return rows!;
    }

    /// <summary>Adds one product through the product picker the document dialog opens.</summary>
    private async Task AddProductAsync(OrderActionDialog form, string name)
    {
        // The row count is taken before the picker opens, so the wait below sees the added row.
        var items = Ui.Field<DataGridView>(form.Submit!.Target!, "_items");
        var count = items.Rows.Count;
        // The picker is any OrderActionDialog other than the document form itself.
        Ui.Answer<OrderActionDialog>(picker => picker != form, picker => Step(picker, async () =>
        {
            var grid = Ui.Find<DataGridView>(picker)!;
            await Ui.Until(() => grid.Rows.Cast<DataGridViewRow>().Any(row => (row.Tag as InventoryProductPicker.Product)?.Name == name));
            Tick(grid, name);
            // Among the picker's bottom buttons, the one with DialogResult.None is the one that
            // adds the ticked rows, rather than just closing.
            picker.Controls.OfType<FlowLayoutPanel>().Single().Controls.OfType<Button>().First(button => button.DialogResult == DialogResult.None).PerformClick();
        }));
        Ui.Find<Button>(form, button => button.Text == "添加商品")!.PerformClick();
        await Ui.Until(() => items.Rows.Count > count);
    }

    /// <summary>Ticks the product's box while its name cell (read-only, so not in edit) is the current cell.</summary>
    private static void Tick(DataGridView grid, string name)
    {
        var row = grid.Rows.Cast<DataGridViewRow>().First(item => (item.Tag as InventoryProductPicker.Product)?.Name == name);
        grid.CurrentCell = row.Cells[1];
        // Cell 0 is written directly; because another cell is current, no open editor on the
        // checkbox can replace this value.
        row.Cells[0].Value = true;
    }

    private static string Picture()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        // A real 300 × 200 PNG filled with one colour, so it decodes, unlike the damaged file
        // above.
        using var bitmap = new Bitmap(300, 200);
        using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(Color.SteelBlue);
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }
}

/// <summary>
/// The window tests share this collection, and it runs alone, after the others: Mono's Windows Forms
/// does not take windows on two threads at once, and the sign-in state the REST helpers check is
/// process-wide (the transport tests clear it).
/// </summary>
[CollectionDefinition("WinForms", DisableParallelization = true)]
public sealed class WinFormsCollection
{
}
