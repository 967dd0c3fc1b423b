/*
 * Drives the order management page and its dialogs against the server fixture, with most checks on
 * the page's `_rows` list and a few made straight through the REST client. `OpenAsync` builds the
 * page as the main window does, hosts it in a visible 1400×900 form and awaits its first load.
 * `Api` gives a fresh signed-in client and also stores it in `App.API`. Each dialog handler is
 * registered with `Ui.Answer` before the click or `Invoke` that opens the dialog. `Invoke` reaches
 * private page methods through reflection, and `Combos` walks a dialog's control tree to find its
 * plain combo boxes.
 */
using System.Reflection;
using OrderManagement;

namespace IntegratedManagement.Client.Tests;

/// <summary>
/// The order page against a stand-in of its own: the list with its filters, the detail opened from
/// a route, create, edit, approval and batch review, the Excel import, a contract from a template,
/// notes, attachments, a payment application, a ticket, an inventory document and an expense request
/// from an order (this one on the page the side bar opens). The page is made as the main window makes
/// it, with a ClientApi pointed at the stand-in in the state a sign-in leaves (sign-in itself stops at
/// the licence check); dialogs are answered as a user would.
/// </summary>
[Collection("WinForms")]
public sealed class OrderPagesTests(StandInServer server) : IClassFixture<StandInServer>
{
    [Fact]
    public void The_list_shows_the_stored_orders_and_filters_by_keyword_and_status() => Ui.Run(async () =>
    {
        using var page = await OpenAsync();
        // This checks a subset rather than equality because other tests in the class add orders to
        // the same fixture, so the list may hold more than the three seeded ids.
        Assert.Subset(Rows(page).Select(row => row.Id).ToHashSet(), new HashSet<long> { 401, 402, 403 });
        var first = Ui.Field<DataGridView>(page, "_grid").Rows[0];
        // The date column keeps the raw `OrderDate` of the bound `OrderItem` as its cell value,
        // not formatted text.
        Assert.Equal(((OrderItem)first.DataBoundItem).OrderDate, first.Cells[baa.dvb.sz()].Value);

        Ui.Field<CustomerRoundedTextBox>(page, "_keyword").Text = "商标";
        // `ClickAsync` returns once the predicate holds, so this waits until the keyword search
        // leaves only order 402.
        await Ui.ClickAsync(page, "ky", () => Rows(page).Select(row => row.Id).SequenceEqual([402L]));

        Ui.Field<CustomerRoundedTextBox>(page, "_keyword").Text = "";
        // The keyword is cleared first, so each status tab filters on status alone. Tab index 4
        // yields no rows, while tab 1 yields only orders still `UnderReview`.
        Ui.Click(Ui.Field<Button[]>(page, "_statusTabs")[4]);
        await Ui.Until(() => Rows(page).Count == 0);
        Ui.Click(Ui.Field<Button[]>(page, "_statusTabs")[1]);
        await Ui.Until(() => Rows(page).Count >= 3 && Rows(page).All(row => row.ReviewStatus == "UnderReview"));
    });

    [Fact]
    public void The_list_filters_by_order_date_and_shows_the_amounts_as_numbers() => Ui.Run(async () =>
    {
        using var page = await OpenAsync();
        ExpenseDateFilter from = Ui.Field<ExpenseDateFilter>(page, "_from"), to = Ui.Field<ExpenseDateFilter>(page, "_to");
        from.Value = new DateTime(2026, 3, 1);
        to.Value = new DateTime(2026, 3, 31);
        // Both pickers are set to checked after their values are set. The date range only takes
        // part in the search once `Checked` is true.
        from.Checked = to.Checked = true;

        await Ui.ClickAsync(page, "ky", () => Rows(page).Select(row => row.Id).SequenceEqual([402L]));
        // `FormattedValue` is compared, not `Value`, so this confirms the Amount column renders
        // 2800 with two decimals as "2800.00".
        Assert.Equal("2800.00", Ui.Field<DataGridView>(page, "_grid").Rows[0].Cells["Amount"].FormattedValue);
    });

    [Fact]
    public void Reset_shows_the_orders_of_every_salesperson_again() => Ui.Run(async () =>
    {
        using var page = await OpenAsync();
        var sales = Ui.Field<ComboBox>(page, "_sales");
        // Salesperson 7001 owns none of the stored orders, so the search through `ky` must empty
        // the list.
        sales.SelectedItem = sales.Items.OfType<OrderOption>().First(option => option.Id == 7001);
        await Ui.ClickAsync(page, "ky", () => Rows(page).Count == 0);

        // Reset has to bring back every order and also put the salesperson combo back on index 0.
        await Ui.ClickAsync(page, "jw", () => Rows(page).Count >= 3);
        Assert.Equal(0, sales.SelectedIndex);
    });

    [Fact]
    public void Inventory_opened_from_the_list_books_the_goods_as_a_sale() => Ui.Run(async () =>
    {
        using var page = await OpenAsync();
        InventoryOperationDialog? booking = null;
        Ui.Answer<OrderActionDialog>(form => form.Text == "创建采购订单", async form =>
        {
            // The submit delegate's target is the `InventoryOperationDialog` hosted by this form.
            // Keeping a reference lets the test read its `_items` grid and, after submitting, its
            // `Result`.
            booking = (InventoryOperationDialog)form.Submit!.Target!;
            Ui.Find<CustomerLookupBox>(form)!.SetCustomer(150, "华东贸易有限公司");
            // The product picker is a second `OrderActionDialog`, told apart from the booking form
            // by reference.
            Ui.Answer<OrderActionDialog>(picker => picker != form, async picker =>
            {
                var grid = Ui.Find<DataGridView>(picker)!;
                // The picker fills its grid asynchronously, so the test waits for the wanted
                // product row before selecting it and ticking its checkbox cell.
                await Ui.Until(() => grid.Rows.Cast<DataGridViewRow>().Any(row => (row.Tag as InventoryProductPicker.Product)?.Name == "上门维修"));
                var row = grid.Rows.Cast<DataGridViewRow>().First(item => (item.Tag as InventoryProductPicker.Product)?.Name == "上门维修");
                grid.CurrentCell = row.Cells[1];
                row.Cells[0].Value = true;
                Ui.Find<Button>(picker, button => button.Text == UiText.ProductHint)!.PerformClick();
            });
            Ui.Find<Button>(form, button => button.Text == "添加商品")!.PerformClick();
            // Submitting waits until the picked product has reached the booking's item grid.
            await Ui.Until(() => Ui.Field<DataGridView>(booking, "_items").Rows.Count > 0);
            Ui.Find<Button>(form, button => button.Text == "新建并提交")!.PerformClick();
        });

        await Invoke(page, "OpenInventoryAsync");

        // The new document must appear among the sale sources returned for a customer-name
        // fragment, matched by the id in the dialog's `Result`.
        Assert.Contains(await Api().GetInventorySourcesAsync(ClientApi.Sale, "华东贸易"), source => source.Id == booking!.Result!.Id);
    });

    [Fact]
    public void A_route_naming_an_order_opens_its_detail_after_the_list() => Ui.Run(async () =>
    {
        var opened = false;
        // The `aeF=401` query names the order. `LoadDataAsync` runs the `detailOpened` callback
        // once the detail for it opens.
        using var page = await OpenAsync("orders?aeF=401", () => { opened = true; return Task.CompletedTask; });

        Assert.True(opened);
        Assert.True(Ui.Field<Panel>(page, "_detailHost").Visible);
        // The detail host keeps the shown order in its `Tag`.
        Assert.Equal(401, ((OrderItem)Ui.Field<Panel>(page, "_detailHost").Tag!).Id);
    });

    [Fact]
    public void The_detail_hides_the_list_and_keeps_its_side_column_and_actions_on_the_page() => Ui.Run(async () =>
    {
        using var page = await OpenAsync("orders?aeF=401");
        var host = Ui.Field<Panel>(page, "_detailHost");

        Assert.False(Ui.Field<Panel>(page, "_scroll").Visible);
        // The side column width of 294 pixels only holds because `OpenAsync` lays the page out in
        // a fixed 1400-pixel-wide form.
        Assert.Equal(294, Ui.Find<TableLayoutPanel>(host, panel => panel.ColumnCount == 2)!.GetColumnWidths()[1]);
        var back = Ui.Find<Button>(host, button => button.Text == "rF")!;
        // The `rF` button must end within 40 pixels of its parent's right edge, so it sits at the
        // right end of the detail header.
        Assert.InRange(back.Right, back.Parent!.ClientSize.Width - 40, back.Parent.ClientSize.Width);
    });

    [Fact]
    public void An_order_is_created_from_the_toolbar_then_edited_from_the_list() => Ui.Run(async () =>
    {
        using var page = await OpenAsync();
        Ui.Answer<OrderActionDialog>(dialog =>
        {
            Ui.Find<CustomerLookupBox>(dialog)!.SetCustomer(12, "北辰咨询工作室");
            var combos = Combos(dialog);
            // `Combos` returns combos in control-tree order, so index 0 and index 1 are the
            // dialog's first two plain combo boxes. Option 302 on the second one is what later
            // shows as `SubjectId`.
            combos[0].SelectedItem = combos[0].Items.OfType<OrderOption>().First(option => option.Id == 301);
            combos[1].SelectedItem = combos[1].Items.OfType<OrderOption>().First(option => option.Id == 302);
            Ui.Find<TextBox>(dialog, box => !box.Multiline)!.Text = "2027年度代理记账";
            Ui.Find<NumericUpDown>(dialog)!.Value = 9600;
            Ui.Find<Button>(dialog, button => button.Text == "aec")!.PerformClick();
        });
        Ui.Click(Ui.Field<Button>(page, "_add"));
        await Ui.Until(() => Rows(page).Any(row => row.Name == "2027年度代理记账"));
        var created = Rows(page).Single(row => row.Name == "2027年度代理记账");
        // A new order starts as `UnderReview`, with the chosen customer 12, subject 302 and amount
        // 9600 stored as picked.
        Assert.Equal((12L, 302L, 9600m, "UnderReview"), (created.CustomerId, created.SubjectId, created.Amount, created.ReviewStatus));

        Ui.Answer<OrderActionDialog>(dialog =>
        {
            // The name box is found by its current text, which only works because the edit dialog
            // opens prefilled with the created order.
            Ui.Find<TextBox>(dialog, box => box.Text == "2027年度代理记账")!.Text = "2027年度代理记账（含年报）";
            Ui.Find<Button>(dialog, button => button.Text == "BfU")!.PerformClick();
        });
        await Invoke(page, "Edit", created);
        await Ui.Until(() => Rows(page).Any(row => row.Id == created.Id && row.Name == "2027年度代理记账（含年报）"));
    });

    [Fact]
    public async Task An_order_is_reviewed_once_and_cannot_be_edited_once_approved()
    {
        // This test uses only the REST client and needs no UI thread.
        using var api = Api();

        await api.ApproveOrderAsync(403, "资料齐全");
        Assert.Equal("Approved", (await api.GetOrderDetailAsync(403)).Order.ReviewStatus);

        var second = await Assert.ThrowsAsync<ClientApiException>(() => api.ApproveOrderAsync(403, "再次审批"));
        // Approving order 403 a second time fails with status 409 and the server's message. Once
        // the order is approved, updating it and batch-rejecting it fail with 409 too.
        Assert.Equal((409, "order 403 was already reviewed"), (second.StatusCode, second.Message));
        var edit = await Assert.ThrowsAsync<ClientApiException>(() => api.UpdateOrderAsync(403, new OrderWriteInputClient(12, 302, "工商变更", 1500, 1, null)));
        Assert.Equal(409, edit.StatusCode);
        var rejected = await Assert.ThrowsAsync<ClientApiException>(() => api.BatchOrderAsync([403], false, "驳回"));
        Assert.Equal(409, rejected.StatusCode);
    }

    [Fact]
    public void Batch_review_approves_the_selected_orders_and_batch_delete_removes_them() => Ui.Run(async () =>
    {
        using var page = await OpenAsync();
        Ui.Click(Ui.Field<Button>(page, "_review"));
        // The selection set is filled directly rather than through the grid's checkboxes, and the
        // confirmation box is answered Yes.
        Ui.Field<HashSet<long>>(page, "_selection").UnionWith([401, 402]);
        Ui.Answer<Form>(Ui.IsMessageBox, box => box.DialogResult = DialogResult.Yes);
        // The commit button is enabled by hand because the selection was not changed through the
        // grid.
        Ui.Field<Button>(page, "_batchCommit").Enabled = true;
        Ui.Click(Ui.Field<Button>(page, "_batchCommit"));
        await Ui.Until(() => Rows(page).Where(row => row.Id is 401 or 402).All(row => row.ReviewStatus == "Approved"));

        // `Batch("uL")` switches the page into a second batch mode before 402 is selected and
        // `Commit` runs, and the order must then drop out of the list.
        Invoke(page, "Batch", "uL");
        Ui.Field<HashSet<long>>(page, "_selection").Add(402);
        Ui.Answer<Form>(Ui.IsMessageBox, box => box.DialogResult = DialogResult.Yes);
        await Invoke(page, "Commit");
        await Ui.Until(() => Rows(page).All(row => row.Id != 402));
    });

    [Fact]
    public void A_batch_rejection_rejects_the_order_with_its_remark() => Ui.Run(async () =>
    {
        // A fresh order is created so the rejection leaves the seeded orders alone. Its id is then
        // read back from the loaded list by its name.
        await Api().CreateOrderAsync(new OrderWriteInputClient(12, 302, "驳回待审订单", 800, 1, null));
        using var page = await OpenAsync();
        var id = Rows(page).Single(row => row.Name == "驳回待审订单").Id;

        Ui.Answer<Form>(Ui.IsMessageBox, box => box.DialogResult = DialogResult.Yes);
        await Invoke(page, "BatchReviewAsync", new List<long> { id }, false);

        var detail = await Api().GetOrderDetailAsync(id);
        Assert.Equal("Rejected", detail.Order.ReviewStatus);
        // A batch rejection must both set the status and write a log entry with that name and
        // status `Rejected`.
        Assert.Contains(detail.Logs, log => log.Name == "管理员批量驳回" && log.Status == "Rejected");
    });

    [Fact]
    public void Orders_are_imported_from_a_workbook_and_a_row_without_a_known_customer_is_reported() => Ui.Run(async () =>
    {
        using var page = await OpenAsync();
        // A unique temporary file name keeps runs from colliding with each other.
        var file = Path.Combine(Path.GetTempPath(), $"orders-{Guid.NewGuid():N}.xlsx");
        ReferenceExcel.Save(file, [("orders", new[]
        {
            new[] { "aYu", "sZ", "vH", "aYV", "FJ", "Fr", "aYv", "acj", "aYr" },
            new[] { "青禾商贸有限公司", "账务整理", "代理记账服务", "", "1800", "", "1", "2026-12-01", "" },
            new[] { "无此客户", "年报代办", "代理记账服务", "", "300", "", "1", "2026-12-01", "" }
        })]);
        string? report = null;
        Ui.Answer<OrderActionDialog>(dialog =>
        {
            // The private `SelectFile` method is called on the import control behind the dialog,
            // so no file dialog opens.
            dialog.Submit!.Target!.GetType().GetMethod("SelectFile", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(dialog.Submit.Target, [file]);
            // The result report is the form holding a `TextBox`. Its title and text are captured
            // joined by "|", and the form is then closed.
            Ui.Answer<Form>(form => form.Controls.OfType<TextBox>().Any(), form => { report = form.Text + "|" + form.Controls.OfType<TextBox>().Single().Text; form.Close(); });
            Ui.Find<Button>(dialog, button => button.Text == "aeD" && button.Parent is FlowLayoutPanel)!.PerformClick();
        });
        Ui.Click(Ui.Field<Button>(page, "_import"));
        await Ui.Until(() => Rows(page).Any(row => row.Name == "账务整理"));
        // Row numbers count the header as row 1, so the second data row, whose customer is
        // unknown, is reported as "row 3", while the first data row is imported.
        Assert.Equal("Bfr1BfS1Bfs1|row 3: unknown customer or no name", report);
        Assert.DoesNotContain(Rows(page), row => row.Name == "年报代办");
    });

    [Fact]
    public void A_contract_is_generated_from_a_template_with_the_templates_content() => Ui.Run(async () =>
    {
        using var page = await OpenAsync();
        string? content = null;
        Ui.Answer<OrderActionDialog>(dialog =>
        {
            // The template body is read from the first multiline box allowing more than 500
            // characters, before the contract is generated.
            content = Ui.Find<TextBox>(dialog, box => box.Multiline && box.MaxLength > 500)?.Text;
            Ui.Answer<Form>(Ui.IsMessageBox, box => box.Close());
            Ui.Find<Button>(dialog, button => button.Text == "生成合同" && button.Parent is FlowLayoutPanel)!.PerformClick();
        });
        await Invoke(page, "GenerateContractAsync", Rows(page).Single(row => row.Id == 401));
        Assert.Equal("<p>甲方委托乙方提供代理记账服务。</p>", content);

        // Exactly one contract exists on order 401 afterwards, and it is named after the template.
        var contract = Assert.Single((await Api().GetOrderDetailAsync(401)).Contracts);
        Assert.Equal("代理记账服务合同", contract.Name);
    });

    [Fact]
    public void A_note_is_added_and_an_attachment_deleted_from_the_detail() => Ui.Run(async () =>
    {
        using var page = await OpenAsync("orders?aeF=401");
        Ui.Answer<OrderActionDialog>(dialog =>
        {
            Ui.Find<TextBox>(dialog)!.Text = "客户补交了银行流水";
            Ui.Find<Button>(dialog, button => button.Text == "aFz" && button.Parent is FlowLayoutPanel)!.PerformClick();
        });
        // `Post` is given the endpoint path, and the dialog it opens posts to that endpoint. Here
        // it is the order's logs, so the note shows among the detail's `Records`.
        await Invoke(page, "Post", "/api/orders/401/logs");
        Assert.Contains((await Api().GetOrderDetailAsync(401)).Records, record => record.Name == "客户补交了银行流水");

        var file = Path.Combine(Path.GetTempPath(), "营业执照.pdf");
        // The file content is only a PDF header line, which is enough for the upload.
        File.WriteAllText(file, "%PDF-1.4");
        await Api().UploadOrderAttachmentAsync(401, file);
        var attachment = Assert.Single((await Api().GetOrderDetailAsync(401)).Attachments);
        Ui.Answer<Form>(Ui.IsMessageBox, box => box.DialogResult = DialogResult.Yes);
        // Deleting asks for confirmation, answered Yes above, and must leave no attachments on the
        // order.
        await Invoke(page, "DeleteAttachment", attachment);
        Assert.Empty((await Api().GetOrderDetailAsync(401)).Attachments);
    });

    [Fact]
    public void A_payment_application_from_an_order_offers_that_order_and_joins_its_payments() => Ui.Run(async () =>
    {
        using var page = await OpenAsync("orders?aeF=401");
        PaymentOrderOption? offered = null;
        Ui.Answer<OrderActionDialog>(dialog =>
        {
            // The order the dialog offers is the preselected `PaymentOrderOption`. It is null if
            // none is selected.
            offered = Combos(dialog).Select(box => box.SelectedItem).OfType<PaymentOrderOption>().SingleOrDefault();
            var account = Combos(dialog).Single(box => box.Items.OfType<PaymentAccountOption>().Any());
            account.SelectedItem = account.Items.OfType<PaymentAccountOption>().Single(option => option.Id == 2);
            Ui.Find<Button>(dialog, button => button.Text == "AEV")!.PerformClick();
        });
        await Invoke(page, "Post", "/api/orders/401/invoices");

        // The amount offered is total minus paid minus reserved. For order 401 that remainder is
        // 12000, and the created payment has exactly that amount.
        Assert.Equal((401L, 12000m), (offered?.Id, offered?.TotalAmount - offered?.PaidAmount - offered?.ReservedAmount));
        var payment = Assert.Single((await Api().GetOrderDetailAsync(401)).Payments);
        Assert.Equal(12000m, payment.Amount);
    });

    [Fact]
    public void A_ticket_from_an_order_adds_a_step_to_its_open_ticket() => Ui.Run(async () =>
    {
        using var page = await OpenAsync("orders?aeF=401");
        Ui.Answer<OrderActionDialog>(async dialog =>
        {
            // Ticket types load asynchronously, so submitting waits until a ticket type is
            // selected.
            await Ui.Until(() => Combos(dialog).Any(box => box.SelectedItem is TicketTypeItem));
            Ui.Find<Button>(dialog, button => button.Text == "BGf")!.PerformClick();
        });
        await Invoke(page, "Post", "/api/orders/401/milestones");

        var ticket = Assert.Single((await Api().GetOrderDetailAsync(401)).Tickets);
        // Order 401 already has open ticket 381. The milestone is added to that ticket, and the
        // order still has exactly one ticket.
        Assert.Equal(381, ticket.Id);
    });

    [Fact]
    public void An_expense_request_is_created_from_the_order_menu_of_the_side_bars_order_page_and_shows_on_the_order() => Ui.Run(async () =>
    {
        var page = await MainWindowTests.OpenFromSideBarAsync<OrderManagementPage>(server, Api(), ClientMenuCatalog.OrdersPath);
        var grid = Ui.Field<DataGridView>(page, "_grid");
        // Any visible column other than "actions" or "selected" is clicked, because those two
        // columns handle clicks themselves instead of opening the detail.
        var column = grid.Columns.Cast<DataGridViewColumn>().First(item => item.Visible && item.Name is not ("actions" or "selected"));
        // The row index comes from the order's position in `_rows`, so it relies on the grid rows
        // following that list's order.
        Ui.Invoke(grid, "OnCellMouseClick", new DataGridViewCellMouseEventArgs(column.Index, Rows(page).FindIndex(row => row.Id == 401), 5, 5, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
        await Ui.Until(() => Ui.Field<Panel>(page, "_detailHost").Visible);

        // The editor opens on the order's customer and the order itself.
        ExpenseOrderOption? chosen = null;
        Ui.Answer<ExpenseRequestEditor>(editor =>
        {
            chosen = Ui.Field<ExpenseFormCombo>(editor, "_order").SelectedItem as ExpenseOrderOption;
            ExpensePagesTests.Fill(editor, 260m, "客户现场对账差旅");
            Ui.Find<Button>(editor, button => button.Text == "保存")!.PerformClick();
        });
        // The order menu is built after `aFu` is clicked, so the test waits for the
        // `NewRequestLabel` item to exist before clicking it.
        await Ui.ClickAsync(page, "aFu", () => Ui.MenuItem("NewRequestLabel") is not null);
        Ui.MenuItem("NewRequestLabel")!.PerformClick();

        // The request is saved asynchronously, so the order detail is polled until the expense
        // appears.
        await Ui.Until(async () => (await Api().GetOrderDetailAsync(401)).Expenses.Any(expense => expense.Name == "客户现场对账差旅"));
        // The editor offers order 401 with its customer 11 preselected.
        Assert.Equal((401L, 11L), (chosen!.Id, chosen.CustomerId));
        Assert.Equal(260m, (await Api().GetOrderDetailAsync(401)).Expenses.Single(expense => expense.Name == "客户现场对账差旅").Amount);
    });

    /// <summary>
    /// `_rows` is the list of orders behind the grid, and most tests check it instead of reading
    /// cells.
    /// </summary>
    private static List<OrderItem> Rows(OrderManagementPage page) => Ui.Field<List<OrderItem>>(page, "_rows");

    private static List<ComboBox> Combos(Control root) =>
        root.Controls.Cast<Control>().SelectMany(child => (child is ComboBox box && child is not CustomerLookupBox ? [box] : new List<ComboBox>()).Concat(Combos(child))).ToList();

    private static Task Invoke(OrderManagementPage page, string name, params object[] args)
    {
        var method = typeof(OrderManagementPage).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance)
            .First(m => m.Name == name && m.GetParameters().Length == args.Length && m.GetParameters().Zip(args, (p, a) => p.ParameterType.IsInstanceOfType(a)).All(ok => ok));
        // A method that returns no `Task` gives a completed task, so callers can await any private
        // method alike.
        return method.Invoke(page, args) as Task ?? Task.CompletedTask;
    }

    /// <summary>The state a sign-in leaves: the account the REST helpers need.</summary>
    private ClientApi Api()
    {
        var api = server.SignedIn();
        // Code that reads the static `App.API` gets the same signed-in client as the page.
        App.API = api;
        return api;
    }

    private async Task<OrderManagementPage> OpenAsync(string route = "orders", Func<Task>? detailOpened = null)
    {
        var api = Api();
        // The signed-in session supplies the page's user, and the navigation callback does
        // nothing.
        var page = new OrderManagementPage(api, (await server.SessionAsync(api)).User, route, _ => Task.CompletedTask);
        var host = new Form { ShowInTaskbar = false, Size = new Size(1400, 900) };
        page.Dock = DockStyle.Fill;
        host.Controls.Add(page);
        host.Show();
        // Disposing the page in a `using` also disposes the host form and the client it was opened
        // with.
        page.Disposed += (_, _) => { host.Dispose(); api.Dispose(); };
        // Awaiting the first load means the list, and the detail named by the route, are shown
        // before any test step runs.
        await page.LoadDataAsync(detailOpened);
        return page;
    }
}
