/*
 * Exercises the customer and industry pages of the WinForms client against the StandInServer
 * fixture, driving them as a user would and checking both what the pages show and what the server
 * then holds. Each UI test goes through Ui.Run, which posts the body onto one shared pump thread,
 * waits up to 90 seconds and then disposes every open form. Dialogs are answered ahead of time:
 * Ui.Answer arms a 50 ms timer that acts on the next matching visible form, so an answer must be
 * registered before the click that opens its window. Ui.Until polls a condition every 50 ms for
 * about 20 seconds, and Ui.Field and Ui.Invoke reach private fields and handlers by reflection.
 * Server state is read back through a signed-in ClientApi or through a plain HTTP GET of the
 * customers route.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using ExcelDataReader;

namespace IntegratedManagement.Client.Tests;

/// <summary>
/// The customer pages against a stand-in of their own: the list with its filters and statistics,
/// create, edit, delete, claim, transfer, merge, import and export, the company status sync, the
/// detail with its records and follow-ups, the contract monitor and the industries. Each page is
/// made with a ClientApi pointed at the stand-in in the signed-in state a sign-in leaves (sign-in
/// itself stops at the licence check), as the main window makes it, or opened from the main
/// window's side bar (the template and import buttons, the row actions, the level filter); dialogs
/// are answered as a user would. Controls are made on one thread at a time, so these tests share the WinForms collection.
/// </summary>
[Collection("WinForms")]
public sealed class CustomerPagesTests(StandInServer server) : IClassFixture<StandInServer>
{
    [Fact]
    public void The_list_shows_the_servers_customers_and_statistics_and_filters_by_keyword_and_by_a_statistic() => Ui.Run(async () =>
    {
        // The snapshot is taken before the page loads, so the final comparison catches any file
        // the list writes under the program's folder while it works.
        var programFiles = ProgramFiles();
        using var page = await OpenListAsync();
        var customers = await ServerCustomersAsync();

        // Assert.Subset takes the superset first, so this checks that ids 11, 12 and 13 all appear
        // among the shown rows; other rows may show too.
        Assert.Subset(Rows(page).Select(row => row.Id).ToHashSet(), new HashSet<long> { 11, 12, 13 });
        // The first statistic is the total, compared as text with the number of customers the
        // server returns from its unfiltered customers route.
        Assert.Equal(customers.Count.ToString(), Ui.Field<Label[]>(page, "_statValues")[0].Text);
        Ui.Find<CustomerRoundedTextBox>(page).Text = "北辰";
        // The keyword alone must narrow the grid to exactly one row, id 12; the wait ends only
        // when the whole id sequence matches.
        await Ui.ClickAsync(page, "查询", () => Rows(page).Select(row => row.Id).SequenceEqual([12L]));
        // The fourth statistic label is clicked through its protected OnClick, because a label has
        // no PerformClick.
        Ui.Click(Ui.Field<Label[]>(page, "_statValues")[3]);
        await Ui.Until(() => Rows(page).Any() && Rows(page).All(row => row.IsBookkeeping));
        // The ids must match the server's bookkeeping customers in the same order, not just as a
        // set.
        Assert.Equal(customers.Where(row => row["isBookkeeping"]?.GetValue<bool>() == true).Select(row => (long)row["id"]!), Rows(page).Select(row => row.Id));
        // The list's answers are kept in the temp folder, not piled up in the program's own.
        Assert.Equal(programFiles, ProgramFiles());
    });

    [Fact]
    public void A_load_that_finds_no_customer_shows_no_error() => Ui.Run(async () =>
    {
        using var page = await OpenListAsync();
        Ui.Find<CustomerRoundedTextBox>(page).Text = "无此客户";
        // The load is awaited directly rather than through the 查询 button, so a failure box, if
        // any, would come from this call alone.
        await page.LoadDataAsync(null);
        // The half-second pause gives an error box time to open before the assertion that none is
        // showing.
        await Task.Delay(500);

        Assert.Empty(Rows(page));
        Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), Ui.IsMessageBox);
    });

    [Fact]
    public void A_customer_is_created_from_the_list_then_edited_and_deleted_from_its_detail() => Ui.Run(async () =>
    {
        using var page = await OpenListAsync();
        // The answer is armed before the click so its timer is already polling when the editor
        // opens.
        Ui.Answer<CustomerEditorDialog>(dialog =>
        {
            Ui.Field<Control>(dialog, "_name").Text = "西岭文具店";
            Ui.Field<Control>(dialog, "_contact").Text = "13900000031";
            // Index 2 in the editor's level box is the level the server later reports as C, as the
            // check after the edit shows.
            Ui.Field<ComboBox>(dialog, "_level").SelectedIndex = 2;
            Ui.Find<Button>(dialog, button => button.Text == "确定")!.PerformClick();
        });
        await Ui.ClickAsync(page, "+ 新建客户", () => Rows(page).Any(row => row.Name == "西岭文具店"));
        // Single also proves the create added exactly one row with that name.
        var id = Rows(page).Single(row => row.Name == "西岭文具店").Id;

        await ShowDetailAsync(page, id, async detail =>
        {
            // Editing from the detail opens a CustomerCreateDialog, a different form from the
            // CustomerEditorDialog used to create.
            Ui.Answer<CustomerCreateDialog>(form =>
            {
                Ui.Field<Control>(form, "_name").Text = "西岭文具有限公司";
                Ui.Find<Button>(form, button => button.Text == "确定")!.PerformClick();
            });
            await Ui.ClickAsync(detail, "编辑档案", () => Ui.Field<Label>(detail, "_heading").Text == "西岭文具有限公司");
            Assert.Contains(await ServerCustomersAsync(), row => (long)row["id"]! == id && (string?)row["name"] == "西岭文具有限公司" && (string?)row["level"] == "C");

            // The confirmation is matched by title among message boxes; its handler arms the
            // answer for the success box before pressing Yes, because that box opens only after
            // the Yes.
            Ui.Answer<Form>(box => Ui.IsMessageBox(box) && box.Text == "确认删除客户", box =>
            {
                Ui.Answer<Form>(done => Ui.IsMessageBox(done) && done.Text == "删除成功", done => done.DialogResult = DialogResult.OK);
                box.DialogResult = DialogResult.Yes;
            });
            await Ui.ClickAsync(detail, "更多操作", () => Ui.MenuItem("删除客户") is not null);
            Ui.MenuItem("删除客户")!.PerformClick();
            // Deleting ends the detail, so the wait accepts it either disposed or merely hidden.
            await Ui.Until(() => detail.IsDisposed || !detail.Visible);
        });
        // The list is checked first and the server second, so both the page's reload and the
        // stored delete are covered.
        await Ui.Until(() => Rows(page).All(row => row.Id != id));
        Assert.DoesNotContain(await ServerCustomersAsync(), row => (long)row["id"]! == id);
    });

    [Fact]
    public void Customers_are_claimed_transferred_to_an_agent_and_merged_from_the_list() => Ui.Run(async () =>
    {
        // Each customer is created through an unsigned ClientApi with the same phone, contact and
        // level, which is why the claim lookup later shows those exact values.
        var claimed = await AddCustomerAsync("东篱花店");
        var moved = await AddCustomerAsync("北坡茶舍");
        var primary = await AddCustomerAsync("南巷面馆");
        var merged = await AddCustomerAsync("南巷面馆分店");
        using var page = await OpenListAsync();
        string[] shown = [];

        // The lookup window has no type of its own here, so it is recognised by holding a grid
        // bound to ClaimableCustomerRow items.
        Ui.Answer<Form>(form => Ui.Find<DataGridView>(form, grid => grid.DataSource is IEnumerable<ClaimableCustomerRow>) is not null, lookup =>
        {
            var grid = Ui.Find<DataGridView>(lookup)!;
            var row = grid.Rows.Cast<DataGridViewRow>().Single(item => ((ClaimableCustomerRow)item.DataBoundItem).Id == claimed);
            // The first three formatted cells of the claimed row are kept to compare after the
            // lookup is gone.
            shown = row.Cells.Cast<DataGridViewCell>().Take(3).Select(cell => Convert.ToString(cell.FormattedValue)!).ToArray();
            Ui.Answer<Form>(box => Ui.IsMessageBox(box) && box.Text == "BeK", box => box.DialogResult = DialogResult.Yes);
            // The last column holds the row's claim action; its handler is called through
            // reflection with that column and row.
            Ui.Invoke(grid, "OnCellContentClick", new DataGridViewCellEventArgs(grid.Columns.Count - 1, row.Index));
            // The lookup is closed only once the server reports manager id 1 for the claimed
            // customer; the continuation runs on the UI context so Close happens on the pump
            // thread.
            _ = Ui.Until(async () => (await ServerCustomerAsync(claimed))?["managerId"]?.GetValue<long>() == 1).ContinueWith(_ => lookup.Close(), TaskScheduler.FromCurrentSynchronizationContext());
        });
        // The 更多筛选 button is pressed with no condition to wait for, before the 更多操作 menu is
        // opened.
        await Ui.ClickAsync(page, "更多筛选", () => true);
        await Ui.ClickAsync(page, "更多操作", () => Ui.MenuItem("BeK") is not null);
        Ui.MenuItem("BeK")!.PerformClick();
        await Ui.Until(() => Rows(page).Any(row => row.Id == claimed && row.ManagerName == "管理员"));
        // These are the name, contact person and phone that AddCustomerAsync sent.
        Assert.Equal(["东篱花店", "联系人", "13600000000"], shown);

        // Selection is set on the grid rows directly, so the batch transfer acts on exactly this
        // customer.
        Select(page, moved);
        Ui.Answer<CustomerBatchTransferDialog>(dialog =>
        {
            var target = Ui.Field<ComboBox>(dialog, "_target");
            // The agent mode is picked once the dialog's own load has set the manager mode.
            var mode = Ui.Field<ComboBox>(dialog, "_mode");
            // The wait for index 0 ensures the dialog's own load has run; switching earlier could
            // be overwritten by it.
            _ = Ui.Until(() => mode.SelectedIndex == 0).ContinueWith(async _ =>
            {
                mode.SelectedIndex = 1;
                // The submit is pressed only after the agent list has arrived and contains the
                // option with Id 81.
                await Ui.Until(() => target.Items.Cast<object>().Any(item => item is CustomerManagerOption { Id: 81 }));
                Ui.Find<Button>(dialog, button => button.Text == "asM")!.PerformClick();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        });
        await Ui.ClickAsync(page, "批量转交", () => Rows(page).Any(row => row.Id == moved && row.AgentCompanyName == "信达代理记账"));

        // Both rows are selected; the assertions below show that the primary survives and the
        // other is removed.
        Select(page, merged, primary);
        Ui.Answer<CustomerMergeDialog>(dialog =>
        {
            Ui.Answer<Form>(box => Ui.IsMessageBox(box) && box.Text == "BeM", box =>
            {
                // The result box is matched by its empty title.
                Ui.Answer<Form>(done => Ui.IsMessageBox(done) && done.Text == "", done => done.DialogResult = DialogResult.OK);
                box.DialogResult = DialogResult.Yes;
            });
            Ui.Find<Button>(dialog, button => button.Text == "BeM")!.PerformClick();
        });
        await Ui.ClickAsync(page, "批量归并", () => Rows(page).All(row => row.Id != merged));
        // ServerCustomerAsync returns null when the id is absent from the server's list.
        Assert.Null(await ServerCustomerAsync(merged));
        Assert.Equal("南巷面馆", (string?)(await ServerCustomerAsync(primary))!["name"]);
    });

    [Fact]
    public async Task The_list_exports_its_filtered_customers_to_Excel()
    {
        // This test calls the API directly with no page, so it runs as an ordinary async test
        // outside Ui.Run.
        using var api = await SignedInAsync();
        // A fresh GUID name per run keeps parallel or repeated runs from sharing a file.
        var export = Path.Combine(Path.GetTempPath(), $"customers-{Guid.NewGuid():N}.xlsx");

        // The query carries only the keyword; every other filter is left empty or null.
        Assert.True(await api.ExportCustomersAsync(new CustomerListQuery("青禾", "", null, null, null, null, null, null, null, null, null, null, null), export) > 0);

        // Only the first two columns are compared: the header row and the single customer whose
        // name matches the keyword.
        Assert.Equal([["id", "name"], ["11", "青禾商贸有限公司"]], ReadSheet(export).Select(row => row.Take(2).ToArray()));
    }

    [Fact]
    public void The_side_bars_list_downloads_the_template_and_imports_it_filled_in_reporting_the_rows_it_refused() => Ui.Run(async () =>
    {
        var programFiles = ProgramFiles();
        // The page comes from the main window's side bar over the large customer data route, so
        // the buttons are the ones the main window lays out.
        var page = await MainWindowTests.OpenFromSideBarAsync<CustomerListPage>(server, server.SignedIn(), DataRoutes.CustomersLarge);
        var file = Path.Combine(Path.GetTempPath(), $"import-{Guid.NewGuid():N}.xlsx");
        // The save dialog is matched by its title; its editable file name box is the combo whose
        // style is DropDown.
        Ui.Answer<Form>(form => form.Text == "Save As", dialog =>
        {
            Ui.Find<ComboBox>(dialog, box => box.DropDownStyle == ComboBoxStyle.DropDown)!.Text = file;
            Ui.Find<Button>(dialog, button => button.Text == "Save")!.PerformClick();
        });
        // The template is written on a pool thread: it is whole once its writer has closed it (it opens exclusively).
        bool Written() { try { using var stream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None); return stream.Length > 0; } catch (IOException) { return false; } }
        // PressAsync also checks that nothing covers the button before clicking it.
        await PressAsync(page, "下载模板", Written);
        // A freshly downloaded template holds one row: the import header and nothing else.
        Assert.Equal([CustomerWorkbook.ImportColumns], ReadSheet(file));

        // The first data row is complete; the second has an empty name and only a phone, so the
        // server should accept one row of two.
        CustomerWorkbook.Write(file, CustomerWorkbook.ImportColumns, [["松风书院", "13700000001", "张三", "B", "未知"], ["", "13700000002"]]);
        string? report = null;
        Ui.Answer<Form>(form => form.Text == "Open", dialog =>
        {
            Ui.Find<ComboBox>(dialog, box => box.DropDownStyle == ComboBoxStyle.DropDown)!.Text = file;
            // The ampersand is removed because the button text may carry a mnemonic marker.
            Ui.Find<Button>(dialog, button => button.Text.Replace("&", "") == "Open")!.PerformClick();
        });
        Ui.Answer<Form>(box => Ui.IsMessageBox(box) && box.Text == "导入客户", box => { report = Ui.BoxText(box); box.DialogResult = DialogResult.OK; });
        await PressAsync(page, "导入 Excel", () => Rows(page).Any(row => row.Name == "松风书院"));

        // The refused row is reported as row 3 because the header is row 1 and it is the second
        // data row.
        Assert.Equal("1 / 2" + Environment.NewLine + "row 3: name is required", report);
        Assert.Contains(await ServerCustomersAsync(), row => (string?)row["name"] == "松风书院" && (string?)row["contact"] == "13700000001");
        Assert.Equal(programFiles, ProgramFiles());
    });

    [Fact]
    public void The_rows_actions_edit_with_the_follow_box_add_a_follow_plan_and_reopen_the_selected_customer() => Ui.Run(async () =>
    {
        var page = await MainWindowTests.OpenFromSideBarAsync<CustomerListPage>(server, server.SignedIn(), DataRoutes.CustomersLarge);
        var actions = Ui.Field<DataGridView>(page, "_actions");
        // The action buttons live in a separate grid from the customer grid, so the row index is
        // looked up in it.
        var row = actions.Rows.Cast<DataGridViewRow>().Single(item => ((CustomerRow)item.DataBoundItem).Id == 12).Index;
        Select(page, 12);
        // Each click gives the customer its detail shows, the list's selected customer then,
        // whether the detail focuses the follow box, and the plan dialog it opened.
        async Task<(long Customer, long Selected, bool FocusFollow, string? Plan)> ClickAsync(int column)
        {
            (long, long, bool, string?)? seen = null;
            string? plan = null;
            // Only the second action opens a plan dialog, so its answer is armed just for column
            // 1; it records the title and closes the dialog.
            if (column == 1)
                Ui.Answer<Form>(form => form.Text == "建立跟进计划", form => { plan = form.Text; form.Close(); });
            // The detail answer waits for the plan to have been seen before reading state, since
            // in column 1 the plan dialog may open while the detail is showing.
            Ui.Answer<CustomerDetailDialog>(dialog => Ui.Until(() => plan is not null || column != 1).ContinueWith(_ =>
            {
                // The list's selected row is read at the moment the detail shows, so the third
                // action's reload is caught with the selection it left.
                seen = (Ui.Field<long>(dialog, "_customerId"), ((CustomerRow)Ui.Field<DataGridView>(page, "_grid").SelectedRows[0].DataBoundItem).Id, Ui.Field<bool>(dialog, "_focusFollow"), plan);
                dialog.Close();
            }, TaskScheduler.FromCurrentSynchronizationContext()));
            Ui.Invoke(actions, "OnCellContentClick", new DataGridViewCellEventArgs(column, row));
            await Ui.Until(() => seen is not null);
            return seen!.Value;
        }

        // The first action opens customer 12 with the follow box focused and no plan dialog.
        Assert.Equal((12L, 12L, true, null), await ClickAsync(0));
        Assert.Equal((12L, 12L, false, "建立跟进计划"), await ClickAsync(1));
        // The third reloads the list and opens the customer selected in it.
        var (customer, selected, focusFollow, plan) = await ClickAsync(2);
        // The third action's customer is compared with whatever the list selected after reloading,
        // not with 12.
        Assert.Equal((selected, false, null), (customer, focusFollow, plan));
    });

    [Fact]
    public void The_transfer_keeps_the_managers_when_the_agent_mode_is_left_before_its_list_arrives() => Ui.Run(async () =>
    {
        using var page = await OpenListAsync();
        Select(page, Rows(page).First().Id);
        (object? Shown, object? Managers)? seen = null;
        Ui.Answer<CustomerBatchTransferDialog>(dialog =>
        {
            var mode = Ui.Field<ComboBox>(dialog, "_mode");
            // The continuation runs on the UI context so the mode switches happen on the pump
            // thread.
            _ = Ui.Until(() => mode.SelectedIndex == 0).ContinueWith(async _ =>
            {
                mode.SelectedIndex = 1;
                // Switching back to manager mode immediately leaves the agent request still
                // pending.
                mode.SelectedIndex = 0;
                // The second lets that late agent answer arrive before the target box is read.
                await Task.Delay(1000);
                seen = (Ui.Field<ComboBox>(dialog, "_target").DataSource, Ui.Field<object>(dialog, "_managers"));
                dialog.Close();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        });
        await Ui.ClickAsync(page, "更多筛选", () => true);
        await Ui.ClickAsync(page, "批量转交", () => seen is not null);

        // Same instance: the target box is still bound to the dialog's own manager list, not to
        // the agents that arrived late.
        Assert.Same(seen!.Value.Managers, seen.Value.Shown);
    });

    [Fact]
    public void The_level_filter_lists_the_customers_of_that_level() => Ui.Run(async () =>
    {
        var page = await MainWindowTests.OpenFromSideBarAsync<CustomerListPage>(server, server.SignedIn(), DataRoutes.CustomersLarge);

        // The second level of the filter is the form's B.
        Ui.Field<ComboBox>(page, "_level").SelectedIndex = 2;
        // The wait requires at least one row so that an empty grid cannot pass the All check.
        await Ui.ClickAsync(page, "查询", () => Rows(page).Any() && Rows(page).All(row => row.Level == "B"));

        // Both sides are sorted, so only the set of B customers is compared, not their order.
        Assert.Equal((await ServerCustomersAsync()).Where(row => (string?)row["level"] == "B").Select(row => (long)row["id"]!).OrderBy(id => id), Rows(page).Select(row => row.Id).OrderBy(id => id));
    });

    [Fact]
    public void The_company_status_of_the_customers_on_the_page_is_synced_after_a_yes() => Ui.Run(async () =>
    {
        using var page = await OpenListAsync();
        string? summary = null;
        // The confirmation and the result share a title; the result is armed inside the
        // confirmation's handler so it cannot match the confirmation itself.
        Ui.Answer<Form>(box => Ui.IsMessageBox(box) && box.Text == "客户资格状态同步", box =>
        {
            Ui.Answer<Form>(done => Ui.IsMessageBox(done) && done.Text == "客户资格状态同步", done => { summary = Ui.BoxText(done); done.DialogResult = DialogResult.OK; });
            box.DialogResult = DialogResult.Yes;
        });

        await Ui.ClickAsync(page, "更多筛选", () => true);
        await Ui.ClickAsync(page, "更多操作", () => Ui.MenuItem("客户资格状态同步") is not null);
        Ui.MenuItem("客户资格状态同步")!.PerformClick();
        await Ui.Until(() => summary is not null);

        var synced = (await ServerCustomersAsync()).Where(row => !string.IsNullOrEmpty((string?)row["companyStatusSyncedAt"])).Select(row => (long)row["id"]!);
        // The success count must equal the number of rows on the page and the failure count must
        // be zero.
        Assert.Equal($"资格状态同步完成：{Rows(page).Count()} 家成功，失败 0 家。", summary);
        // Every customer shown on the page must carry a sync time on the server; others may too.
        Assert.Subset(synced.ToHashSet(), Rows(page).Select(row => row.Id).ToHashSet());
    });

    [Fact]
    public void The_detail_shows_the_customers_records_and_adds_a_follow_up_and_a_follow_plan_that_it_completes() => Ui.Run(async () =>
    {
        using var page = await OpenListAsync();
        // A second signed-in API is used to read follows and plans back from the server
        // independently of the page.
        using var api = await SignedInAsync();
        await ShowDetailAsync(page, 11, async detail =>
        {
            // The detail loads its records asynchronously, so assertions wait until the order grid
            // has rows.
            await Ui.Until(() => Ui.Field<DataGridView>(detail, "_orderGrid").DataSource is IEnumerable<CustomerOrderRecord> orders && orders.Any());
            Assert.Equal("青禾商贸有限公司", Ui.Field<Label>(detail, "_heading").Text);
            Assert.Equal([82L], ((IEnumerable<CustomerOrderRecord>)Ui.Field<DataGridView>(detail, "_orderGrid").DataSource).Select(order => order.Id));
            Assert.Equal(["DA-0011"], ((IEnumerable<CustomerArchiveRecord>)Ui.Field<DataGridView>(detail, "_archiveGrid").DataSource).Select(archive => archive.ArchiveNumber));
            // Each record tab is kept by a route the admin's menus hold.
            Assert.Equal(["客户资料", "跟进日志", "订单记录", "合同记录", "工单记录", "缴费记录", "档案信息", "收文信息", "申报业务"], Ui.Field<TabControl>(detail, "_recordsTabs").TabPages.Cast<TabPage>().Select(tab => tab.Text));
            Assert.Equal("1", Ui.Field<Label[]>(detail, "_statsValues")[2].Text);
            // Each pair names a grid and a column header; the first row's formatted cell under
            // that header is read, so column order does not matter.
            Assert.Equal(["2026-04-05", "HT-2026-011", "2026-04-05", "2026-04-06", "转账"], new[] { ("_orderGrid", "创建时间"), ("_contractGrid", "合同编号"), ("_contractGrid", "签约日期"), ("_paymentGrid", "创建时间"), ("_paymentGrid", "缴费方式") }
                .Select(cell => Convert.ToString(Ui.Field<DataGridView>(detail, cell.Item1).Rows[0].Cells.Cast<DataGridViewCell>().Single(shown => shown.OwningColumn.HeaderText == cell.Item2).FormattedValue)));

            // The surrounding spaces check that the follow is stored trimmed, as the next wait
            // expects.
            detail.FollowContent.Text = "  电话确认下月报价  ";
            await Ui.ClickAsync(detail, "记录跟进", async () => (await api.GetCustomerFollowsAsync(11)).Any(follow => follow.Content == "电话确认下月报价"));
            // After recording, the box must be cleared and the new follow must appear as a label
            // in the detail.
            await Ui.Until(() => detail.FollowContent.Text == "" && Ui.Find<Label>(detail, label => label.Text == "电话确认下月报价") is not null);

            Ui.Answer<Form>(form => form.Text == "建立跟进计划", form =>
            {
                form.Controls.OfType<TextBox>().First().Text = "季度回访";
                // The plan's time is set to the minute, and the server must report it back to the
                // minute in the format asserted below.
                form.Controls.OfType<DateTimePicker>().Single().Value = new DateTime(2027, 3, 15, 9, 30, 0);
                Ui.Find<Button>(form, button => button.Text == "创建")!.PerformClick();
            });
            await Ui.ClickAsync(detail, "更多操作", () => Ui.MenuItem("建立跟进计划") is not null);
            Ui.MenuItem("建立跟进计划")!.PerformClick();
            // A 完成 button appears only once the new plan is listed in the detail.
            await Ui.Until(() => Ui.Find<Button>(detail, button => button.Text == "完成") is not null);
            var plan = (await api.GetCustomerFollowPlansAsync(11)).Single(item => item.Title == "季度回访");
            Assert.Equal("2027-03-15 09:30", plan.FollowAt);
            Ui.Find<Button>(detail, button => button.Text == "完成")!.PerformClick();
            // The plan is found by id so a second plan with the same title could not satisfy the
            // wait.
            await Ui.Until(async () => (await api.GetCustomerFollowPlansAsync(11)).Single(item => item.Id == plan.Id).Status == "已完成");
        });
    });

    [Fact]
    public void The_side_bars_list_finds_a_contact_person_whose_detail_shows_its_values_tickets_and_industry_and_names_a_follow_ups_operator() => Ui.Run(async () =>
    {
        var page = await MainWindowTests.OpenFromSideBarAsync<CustomerListPage>(server, server.SignedIn(), DataRoutes.CustomersLarge);
        // The keyword here is a contact person's name, not a customer name, yet it must find
        // customer 11.
        Ui.Find<CustomerRoundedTextBox>(page).Text = "陈晨";
        await Ui.ClickAsync(page, "查询", () => Rows(page).Select(row => row.Id).SequenceEqual([11L]));
        await ShowDetailAsync(page, 11, async detail =>
        {
            var tickets = Ui.Field<DataGridView>(detail, "_ticketGrid");
            await Ui.Until(() => tickets.DataSource is IEnumerable<CustomerTicketRecord> rows && rows.Any());
            // Ids are sorted before comparing, so the grid's order does not matter.
            Assert.Equal([381L, 7101, 7103, 7104, 7105], ((IEnumerable<CustomerTicketRecord>)tickets.DataSource).Select(ticket => ticket.Id).OrderBy(id => id));
            // The fourth statistic counts the five tickets listed above.
            Assert.Equal("5", Ui.Field<Label[]>(detail, "_statsValues")[3].Text);
            // Each field's cell holds its header and, beside it, its value; all 16 show in the card, below its header.
            var values = new[] { "联系人", "手机", "行业" }.Select(name => Ui.Find<Panel>(detail, cell => cell.Controls.Count == 2 && cell.Controls[1].Text == name)!.Controls[0]).ToList();
            Assert.Equal(["陈晨", "13900000011", "日用品批发"], values.Select(value => value.Text));
            // The values' grandparent is the card's table that holds all field cells.
            var table = values[0].Parent.Parent;
            Assert.All(table.Controls.OfType<Panel>().Select(cell => cell.Controls[0]), value =>
            {
                var shown = value.RectangleToScreen(value.ClientRectangle);
                // Each value must be at least one line of its font high and lie wholly inside the
                // table on screen.
                Assert.True(value.Height >= value.Font.Height && table.RectangleToScreen(table.ClientRectangle).Contains(shown), $"{value.Text} is {value.Height} px high at {shown}");
                // No sibling of the table in its parent may overlap a value, so nothing covers the
                // card.
                Assert.DoesNotContain(table.Parent.Controls.Cast<Control>(), other => other != table && other.RectangleToScreen(other.ClientRectangle).IntersectsWith(shown));
            });

            detail.FollowContent.Text = "确认开票信息";
            // The new follow must show in the follow grid with the signed-in admin as its
            // operator.
            await Ui.ClickAsync(detail, "记录跟进", () => Ui.Field<DataGridView>(detail, "_followGrid").DataSource is IEnumerable<CustomerFollow> follows && follows.Any(follow => follow.Content == "确认开票信息" && follow.OperatorName == "管理员"));
        });
    });

    [Fact]
    public void The_contract_monitor_lists_and_searches_the_contracts_and_opens_one_but_not_a_missing_one() => Ui.Run(async () =>
    {
        using var api = await SignedInAsync();
        using var page = new CustomerContractMonitorPage(api);
        // The page is put in a shown form so its controls get handles and layout.
        using var host = Host(page);
        var opened = 0;

        await page.LoadDataAsync();
        var all = Contracts(page).Select(contract => contract.ContractNumber).ToList();
        Ui.Find<TextBox>(page).Text = "税务";
        await Ui.ClickAsync(page, "진행중", () => Contracts(page).Count() == 1);
        // A known contract's customer opens through the callback, counted once.
        await page.OpenCustomerAsync(83, () => { opened++; return Task.CompletedTask; });

        Assert.Equal(["HT-2026-011", "HT-2026-012"], all);
        Assert.Equal("北辰咨询工作室", Contracts(page).Single().CustomerName);
        Assert.NotNull(Ui.Find<Label>(page, label => label.Text == "HT-2026-011"));
        Assert.Equal(1, opened);
        // A missing id throws and does not call the callback, so the count stays at 1.
        await Assert.ThrowsAsync<InvalidOperationException>(() => page.OpenCustomerAsync(999_999, () => { opened++; return Task.CompletedTask; }));
        Assert.Equal(1, opened);
    });

    [Fact]
    public void Industries_are_added_renamed_batch_added_and_deleted_by_a_user_who_manages_the_industry_menu() => Ui.Run(async () =>
    {
        using var api = await SignedInAsync();
        using var page = new IndustryManagementPage(api);
        using var host = Host(page);
        await page.LoadDataAsync();
        var grid = Ui.Field<DataGridView>(page, "_grid");
        // Picks the row once the grid's reload shows it (the server may hold it first).
        async Task SelectIndustry(long id)
        {
            // Column 3 holds the industry id; the wait covers the reload that follows each change.
            await Ui.Until(() => grid.Rows.Cast<DataGridViewRow>().Any(row => Equals(row.Cells[3].Value, id)));
            // Setting the current cell to the row's first cell is what selects it for the edit and
            // delete buttons.
            grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(row => Equals(row.Cells[3].Value, id)).Cells[0];
        }
        // Each prompt has one text box; the answer fills it and presses the button whose text is
        // AppText.确定.
        void Answer(string title, string text) => Ui.Answer<Form>(form => form.Text == title, form =>
        {
            form.Controls.OfType<TextBox>().Single().Text = text;
            Ui.Find<Button>(form, button => button.Text == AppText.确定)!.PerformClick();
        });

        Answer("新增行业", "物流仓储");
        await Ui.ClickAsync(page, AppText.新增一级行业, async () => (await api.GetIndustriesAsync()).Any(item => item.Name == "物流仓储"));
        var added = (await api.GetIndustriesAsync()).Single(item => item.Name == "物流仓储");
        await SelectIndustry(added.Id);
        Answer("编辑行业", "仓储物流");
        await Ui.ClickAsync(page, AppText.编辑选中行业, async () => (await api.GetIndustriesAsync()).Any(item => item.Id == added.Id && item.Name == "仓储物流"));
        // The text mixes a full-width comma, a semicolon and a line break and repeats one name, so
        // four entries should add three distinct industries.
        Answer(AppText.批量新增行业, "冷链，城配;冷链\n快运");
        // Exactly three matches show the repeated name was added once.
        await Ui.ClickAsync(page, AppText.批量新增行业, async () => (await api.GetIndustriesAsync()).Count(item => item.Name is "冷链" or "城配" or "快运") == 3);
        // The grid reloads once the server holds them; a row picked before that would not stay picked.
        await Ui.Until(() => grid.Rows.Cast<DataGridViewRow>().Any(row => Equals(row.Cells[0].Value, AppText.一级行业 + "快运")));
        await SelectIndustry(added.Id);
        Ui.Answer<Form>(box => Ui.IsMessageBox(box) && box.Text == AppText.确认删除, box => box.DialogResult = DialogResult.Yes);
        await Ui.ClickAsync(page, AppText.删除选中行业, async () => (await api.GetIndustriesAsync()).All(item => item.Id != added.Id));

        // An industry added in the batch is a top level one, level 1.
        Assert.Equal(1, (await api.GetIndustriesAsync()).Single(item => item.Name == "城配").Level);
    });

    [Fact]
    public void The_side_bars_industries_refuse_to_delete_one_that_a_customer_uses_or_that_has_children() => Ui.Run(async () =>
    {
        var page = await MainWindowTests.OpenFromSideBarAsync<IndustryManagementPage>(server, server.SignedIn(), ClientMenuCatalog.IndustryManagementPath);
        var grid = Ui.Field<DataGridView>(page, "_grid");
        // Two industries are tried in turn, each expected to be refused.
        foreach (var id in new[] { 42L, 41L })
        {
            string? refusal = null;
            grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().Single(row => Equals(row.Cells[3].Value, id)).Cells[0];
            Ui.Answer<Form>(box => Ui.IsMessageBox(box) && box.Text == AppText.确认删除, box => box.DialogResult = DialogResult.Yes);
            // The refusal is recognised by its text starting with AppText.删除失败; the whole text is
            // kept for the check below.
            Ui.Answer<Form>(box => Ui.IsMessageBox(box) && Ui.BoxText(box)!.StartsWith(AppText.删除失败), box => { refusal = Ui.BoxText(box); box.DialogResult = DialogResult.OK; });
            await Ui.ClickAsync(page, AppText.删除选中行业, () => refusal is not null);
            // The refusal ends with the server's message naming the industry id.
            Assert.EndsWith($"industries {id} is used by a customer or has sub-industries", refusal);
        }
        // Both industries must still be on the server after the refused deletes.
        Assert.Subset((await Ui.Field<ClientApi>(page, "_api").GetIndustriesAsync()).Select(item => item.Id).ToHashSet(), new HashSet<long> { 41, 42 });
    });

    [Fact]
    public void Without_the_customer_menus_the_list_keeps_create_import_transfer_and_merge_disabled() => Ui.Run(async () =>
    {
        using var granted = await SignedInAsync();
        // This ClientApi is never signed in, so it loads no menus and grants nothing.
        using var bare = new ClientApi(server.Url);
        using var allowed = new CustomerListPage(granted);
        using var refused = new CustomerListPage(bare);

        foreach (var text in new[] { "+ 新建客户", "导入 Excel", "更多操作" })
        {
            Assert.True(Ui.Find<Button>(allowed, button => button.Text == text)!.Enabled);
            Assert.False(Ui.Find<Button>(refused, button => button.Text == text)!.Enabled);
        }
        var merge = Ui.Find<Button>(refused, button => button.Text == "批量归并")!;
        // Setting Enabled to true does not take on the page without the menus; it reads back
        // false.
        merge.Enabled = true;
        Assert.False(merge.Enabled);
    });

    [Fact]
    public void The_customer_form_stays_open_without_a_name_and_a_phone() => Ui.Run(async () =>
    {
        using var api = await SignedInAsync();
        using var form = new CustomerCreateDialog(api);
        var warned = false;
        // The warning box is answered first, and sets the flag the dialog's answer waits on.
        Ui.Answer<Form>(box => Ui.IsMessageBox(box) && box.Text == "提示", box => { warned = true; box.DialogResult = DialogResult.OK; });
        Ui.Answer<CustomerCreateDialog>(dialog =>
        {
            Ui.Field<Control>(dialog, "_contact").Text = "13900000041";
            // Only the contact is filled; with no name the click must warn and leave the form
            // open.
            Ui.Find<Button>(dialog, button => button.Text == "确定")!.PerformClick();
            // The form is closed only after the warning has shown, so the ShowDialog result
            // reflects that close and not an accepted form.
            _ = Ui.Until(() => warned).ContinueWith(_ => dialog.Close(), TaskScheduler.FromCurrentSynchronizationContext());
        });

        var result = form.ShowDialog();
        // Yielding lets queued UI work finish before the assertions.
        await Task.Yield();

        Assert.True(warned);
        Assert.Equal(DialogResult.Cancel, result);
    });

    [Fact]
    public async Task An_uploaded_attachment_reads_back_through_its_customer_and_no_other()
    {
        using var api = await SignedInAsync();
        var id = await AddCustomerAsync("晴川照相馆");
        var file = Path.Combine(Path.GetTempPath(), $"licence-{Guid.NewGuid():N}.png");
        // The payload is 64 bytes counting up from 0 to 63, so any change or truncation on the
        // round trip shows.
        var bytes = Enumerable.Range(0, 64).Select(value => (byte)value).ToArray();
        File.WriteAllBytes(file, bytes);

        await api.UploadCustomerFileAsync(id, "business_license", file);
        var url = (await api.GetCustomerAsync(id))!.BusinessLicenseUrl;

        Assert.Equal(bytes, await api.ReadCustomerImageAsync(id, url));
        // The same file address read through customer 11 must be rejected with
        // InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => api.ReadCustomerImageAsync(11, url));
    }

    [Fact]
    public async Task Claiming_a_customer_that_has_a_manager_fails_with_the_servers_message()
    {
        using var api = await SignedInAsync();

        // Customer 11 already has a manager, so the claim fails on the server.
        var failure = await Assert.ThrowsAsync<ClientApiException>(() => api.ClaimCustomerAsync(11));

        // The server's status code and message are carried unchanged on the exception.
        Assert.Equal(409, failure.StatusCode);
        Assert.Equal("customers 11 already has a manager", failure.Message);
    }

    /// <summary>
    /// The state a sign-in leaves (the stand-in refuses the licence, so sign-in itself stops there):
    /// the account the REST helpers need, and the admin's menus, loaded as the main window loads them.
    /// </summary>
    private async Task<ClientApi> SignedInAsync()
    {
        // Loading the menus is what grants the permissions the pages check.
        var api = server.SignedIn();
        await api.GetMenusAsync();
        return api;
    }

    private async Task<CustomerListPage> OpenListAsync()
    {
        var api = await SignedInAsync();
        var page = new CustomerListPage(api);
        var host = Host(page);
        // Disposing the page also disposes its host and its API, so a test's using of the page
        // cleans up all three.
        page.Disposed += (_, _) => { host.Dispose(); api.Dispose(); };
        await page.LoadDataAsync(null);
        return page;
    }

    private static Form Host(Control page)
    {
        // The fixed size gives the docked page room to lay out all its controls.
        var host = new Form { ShowInTaskbar = false, Size = new Size(1400, 900) };
        page.Dock = DockStyle.Fill;
        host.Controls.Add(page);
        host.Show();
        return host;
    }

    /// <summary>Clicks the button where it shows: it must be the control found at its own middle, not one lying over it.</summary>
    private static async Task PressAsync(Control page, string text, Func<bool> done)
    {
        var button = Ui.Find<Button>(page, item => item.Text == text)!;
        // The child found at the button's centre in its parent must be the button itself, so
        // nothing covers it where a user would click.
        Assert.Same(button, button.Parent!.GetChildAtPoint(new Point(button.Left + button.Width / 2, button.Top + button.Height / 2)));
        await Ui.ClickAsync(page, text, done);
    }

    /// <summary>
    /// All files under the program's folder, recursively, as a snapshot to compare before and
    /// after.
    /// </summary>
    private static string[] ProgramFiles() => Directory.GetFiles(AppContext.BaseDirectory, "*", SearchOption.AllDirectories);

    /// <summary>
    /// Returns nothing rather than null while the grid has no bound rows.
    /// </summary>
    private static IEnumerable<CustomerRow> Rows(CustomerListPage page) => Ui.Field<DataGridView>(page, "_grid").DataSource as IEnumerable<CustomerRow> ?? [];

    private static IEnumerable<CustomerContractMonitorItem> Contracts(CustomerContractMonitorPage page) => Ui.Field<DataGridView>(page, "_grid").DataSource as IEnumerable<CustomerContractMonitorItem> ?? [];

    private static void Select(CustomerListPage page, params long[] ids)
    {
        var grid = Ui.Field<DataGridView>(page, "_grid");
        // Selection is cleared first so any earlier selection does not stay.
        grid.ClearSelection();
        foreach (DataGridViewRow row in grid.Rows)
            row.Selected = ids.Contains(((CustomerRow)row.DataBoundItem).Id);
    }

    /// <summary>Opens the list's detail dialog of the customer, runs the action while it shows, then closes it.</summary>
    private static async Task ShowDetailAsync(CustomerListPage page, long id, Func<CustomerDetailDialog, Task> act)
    {
        // The page's private CreateDetailDialog is called through reflection with the id and
        // false.
        using var dialog = (CustomerDetailDialog)typeof(CustomerListPage).GetMethod("CreateDetailDialog", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(page, [id, false])!;
        // The dialog is shown modally; ShowAsync runs the action once it shows and closes it
        // after.
        await dialog.ShowAsync(() => act(dialog));
    }

    private async Task<long> AddCustomerAsync(string name)
    {
        // A new unsigned ClientApi is made for each call and disposed after, so the create runs
        // without any sign-in.
        using var api = new ClientApi(server.Url);
        return await api.CreateCustomerAsync(new CustomerCreateRequest(name, "13600000000", "联系人", "B", "未知"));
    }

    private async Task<List<JsonObject>> ServerCustomersAsync()
    {
        using var http = new HttpClient();
        // A plain HttpClient without any sign-in reads the customers from the JSON object's data
        // array.
        return JsonNode.Parse(await http.GetStringAsync(server.Url + "/api/customers"))!["data"]!.AsArray().Select(row => row!.AsObject()).ToList();
    }

    /// <summary>
    /// Null when the server no longer lists that id.
    /// </summary>
    private async Task<JsonObject?> ServerCustomerAsync(long id) => (await ServerCustomersAsync()).FirstOrDefault(row => (long)row["id"]! == id);

    private static List<string[]> ReadSheet(string file)
    {
        // ExcelDataReader picks the reader from the file's own format.
        using var reader = ExcelReaderFactory.CreateReader(File.OpenRead(file));
        var rows = new List<string[]>();
        while (reader.Read())
            rows.Add(Enumerable.Range(0, reader.FieldCount).Select(column => Convert.ToString(reader.GetValue(column)) ?? "").ToArray());
        return rows;
    }
}

/// <summary>Runs a test on a UI thread with a message loop, and answers the windows it opens as a user would.</summary>
internal static class Ui
{
    /// <summary>
    /// Forms already acted on, so a nested answer does not take a form that was answered before;
    /// Run clears it after each test.
    /// </summary>
    private static readonly HashSet<Form> Answered = [];

    /// <summary>
    /// The one thread that runs the pages, with its message loop, and the context its awaits go back
    /// through: a control of its own. (Under Mono a message loop does not start again on a second
    /// thread once one has ended, and WindowsFormsSynchronizationContext posts to whichever thread
    /// first touched it, so neither is used here.)
    /// </summary>
    private static readonly Lazy<SynchronizationContext> Thread = new(() =>
    {
        // The pump is made on the one UI thread of the window tests (DashUi starts it when the
        // test assembly loads), so its message loop runs these pages too.
        PumpContext context = null!;
        // Send blocks until the pump exists on the shared UI thread, so the Lazy returns a ready
        // context.
        DashUi.Context.Send(_ =>
        {
            var pump = new Control();
            // Creating the control gives it a handle, which BeginInvoke and Invoke need before
            // they can post to its thread.
            pump.CreateControl();
            context = new PumpContext(pump);
        }, null);
        return context;
    });

    /// <summary>The context of the one UI thread, which every window test posts to.</summary>
    public static SynchronizationContext Context => Thread.Value;

    private sealed class PumpContext(Control pump) : SynchronizationContext
    {
        /// <summary>
        /// Post queues the callback on the pump's thread and returns at once.
        /// </summary>
        public override void Post(SendOrPostCallback callback, object? state) => pump.BeginInvoke(callback, state);

        public override void Send(SendOrPostCallback callback, object? state) => pump.Invoke(callback, state);

        /// <summary>
        /// Copies return the same instance, so every await returns to the same pump.
        /// </summary>
        public override SynchronizationContext CreateCopy() => this;
    }

    public static void Run(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        // The body runs on the pump thread; its result or exception passes back through the
        // completion source.
        Thread.Value.Post(async _ =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception ex) { done.SetException(ex); }
            finally
            {
                // Every open form is disposed after each test, including hosts and dialogs left
                // open, so the next test starts with none.
                foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                    form.Dispose();
                Answered.Clear();
            }
        }, null);
        // The calling thread blocks up to 90 seconds; on timeout the error lists the open windows
        // and message box texts.
        if (Task.WaitAny([done.Task], TimeSpan.FromSeconds(90)) < 0)
            throw new TimeoutException("the UI test did not finish; open windows: " +
                string.Join(" | ", Application.OpenForms.Cast<Form>().Select(form => form.Text + (IsMessageBox(form) ? ": " + BoxText(form) : ""))));
        // GetResult rethrows the test's own exception rather than an aggregate.
        done.Task.GetAwaiter().GetResult();
    }

    /// <summary>Acts once on the next shown window of the type that matches and was not answered before.</summary>
    public static void Answer<T>(Action<T> act) where T : Form => Answer<T>(_ => true, act);

    public static void Answer<T>(Func<T, bool> match, Action<T> act) where T : Form
    {
        // A WinForms timer ticks on the UI thread, so the check and the action run where the forms
        // live.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var form = Application.OpenForms.OfType<T>().FirstOrDefault(item => item.Visible && !Answered.Contains(item) && match(item));
            if (form is null)
                return;
            // The timer is stopped and disposed before the action, since the action may open a
            // modal loop during which further ticks would fire.
            timer.Stop();
            timer.Dispose();
            // The form is marked before the action so answers armed inside it cannot take the same
            // form.
            Answered.Add(form);
            act(form);
        };
        timer.Start();
    }

    /// <summary>Mono's message box draws its text itself; the text is its msgbox_text.</summary>
    public static bool IsMessageBox(Form form) => form.GetType().Name == "MessageBoxForm";

    /// <summary>
    /// Returns null when the box has no such field.
    /// </summary>
    public static string? BoxText(Form box) => box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box) as string;

    /// <summary>The item of a shown context menu (Mono's ToolStripManager keeps every tool strip).</summary>
    public static ToolStripItem? MenuItem(string text)
    {
        // The manager's private static list holds weak references to every tool strip.
        var strips = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        WeakReference[] all;
        lock (strips)
            all = strips.ToArray();
        // Strips already collected have no target and fall out through OfType; only visible
        // context menus are searched.
        return all.Select(strip => strip.Target).OfType<ContextMenuStrip>().Where(menu => menu.Visible)
            .SelectMany(menu => menu.Items.Cast<ToolStripItem>()).FirstOrDefault(item => item.Text == text);
    }

    /// <summary>Shows the dialog modally, runs the action while it is open, then closes it.</summary>
    public static async Task ShowAsync(this Form dialog, Func<Task> act)
    {
        var closed = new TaskCompletionSource<bool>();
        // The action starts only once the modal loop is running and the dialog is shown.
        dialog.Shown += async (_, _) =>
        {
            try { await act(); closed.TrySetResult(true); }
            catch (Exception ex) { closed.TrySetException(ex); }
            finally { if (!dialog.IsDisposed) dialog.Close(); }
        };
        // A close by the action itself, such as a delete, also completes the task; TrySetResult
        // tolerates completing twice.
        dialog.FormClosed += (_, _) => closed.TrySetResult(true);
        dialog.ShowDialog();
        await closed.Task;
    }

    public static async Task ClickAsync(Control root, string text, Func<bool> done) => await ClickAsync(root, text, () => Task.FromResult(done()));

    public static async Task ClickAsync(Control root, string text, Func<Task<bool>> done)
    {
        // Fails at once with the text when no such button exists under the root.
        var button = Find<Button>(root, item => item.Text == text) ?? throw new InvalidOperationException($"no button {text}");
        // Waits for the button to be enabled, since a page may enable it only after its load.
        await Until(() => button.Enabled);
        button.PerformClick();
        await Until(done);
    }

    public static void Click(Control control) => Invoke(control, "OnClick", EventArgs.Empty);

    /// <summary>
    /// The handler is found by name among private instance methods by the argument's exact runtime
    /// type.
    /// </summary>
    public static void Invoke(Control control, string method, EventArgs args) =>
        control.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null, [args.GetType()], null)!.Invoke(control, [args]);

    public static Task Until(Func<bool> done) => Until(() => Task.FromResult(done()));

    public static async Task Until(Func<Task<bool>> done)
    {
        // Checks first, then waits 50 ms per round; past 20000 ms, about 400 rounds, it throws
        // listing the open windows.
        for (var wait = 0; !await done(); wait += 50)
        {
            if (wait > 20000)
                throw new TimeoutException("the page did not reach the expected state; open windows: " +
                    string.Join(" | ", Application.OpenForms.Cast<Form>().Select(form => form.Text + (IsMessageBox(form) ? ": " + BoxText(form) : ""))));
            await Task.Delay(50);
        }
    }

    public static T Field<T>(object target, string name)
    {
        // Walks up the base types, because a private field of a base type is not returned when
        // searching the derived type.
        for (var type = target.GetType(); type is not null; type = type.BaseType)
            if (type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance) is { } field)
                return (T)field.GetValue(target)!;
        throw new MissingFieldException(target.GetType().Name, name);
    }

    public static T? Find<T>(Control root) where T : Control => Find<T>(root, _ => true);

    /// <summary>
    /// Depth-first, in Controls order: each child is tested before its descendants and the first
    /// match wins.
    /// </summary>
    public static T? Find<T>(Control root, Func<T, bool> match) where T : Control =>
        root.Controls.Cast<Control>().Select(child => child is T item && match(item) ? item : Find(child, match)).FirstOrDefault(item => item is not null);
}
