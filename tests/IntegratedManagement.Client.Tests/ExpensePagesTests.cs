/*
 * Drives the expense requests page and the expense management page end to end against the
 * StandInServer fixture, checking each user action both in the page's grid and in what the server
 * stores afterwards. Pages come either from OpenAsync, which signs in, loads the menus, hosts the
 * page in a shown form and awaits its first load, or from the main window's side bar through
 * MainWindowTests. The request tests read the server's rows back through ServerRequestsAsync and
 * the two helpers that narrow it to one request or its status. Every dialog handler is set up
 * before the click that opens the dialog. Tests that edit or delete first add a request of their
 * own with AddRequestAsync, so the stored rows that other tests count on stay as they are.
 */
using System.Text.Json.Nodes;

namespace IntegratedManagement.Client.Tests;

/// <summary>
/// The expense pages against a stand-in of their own: the expense requests page in the views the
/// main window's routes open (申请 the accounting view, 余额流水 the finance view, 预存领取 the
/// approval view), with its list, filters, detail, editor, approval, payment, delete and CSV; and
/// the expense management page with its list, detail and create. A request goes through the three
/// routes from the side bar; the other cases make the page with a ClientApi pointed at the stand-in
/// in the signed-in state a sign-in leaves (sign-in itself stops at the licence check), as the main
/// window makes it; dialogs are answered as a user would.
/// </summary>
[Collection("WinForms")]
public sealed class ExpensePagesTests(StandInServer server) : IClassFixture<StandInServer>
{
    /// <summary>
    /// The stored requests 1, 2, 341 and 342 must all be listed, but the grid may hold more, since
    /// other tests add their own requests; Subset checks the four ids against the listed set and
    /// does not require equality.
    /// </summary>
    [Fact]
    public void The_request_list_loads_the_servers_requests_and_filters_them_by_keyword() => Ui.Run(async () =>
    {
        using var page = await OpenAsync("accounting");

        Assert.Subset(Ids(page).ToHashSet(), new HashSet<long> { 1, 2, 341, 342 });
        // The count label is the text followed by the number of rows in the grid, so the expected
        // value is built from the same Ids list rather than from a fixed count.
        Assert.Equal("TotalItemsCount" + Ids(page).Count, Ui.Field<Label>(page, "_listCount").Text);
        Ui.Field<ExpenseKeywordFilter>(page, "_keyword").Text = "墨盒";
        // Only request 1 matches the keyword; the wait ends when the grid holds exactly that one
        // id, so a missing match or an extra match both run into the timeout.
        await Ui.ClickAsync(page, "QueryLabel", () => Ids(page).SequenceEqual([1L]));
    });

    [Fact]
    public void The_dashboards_to_do_opens_the_stored_pending_request_whose_detail_approves_it() => Ui.Run(async () =>
    {
        var dashboard = await MainWindowTests.OpenFromSideBarAsync<DashboardPage>(server, server.SignedIn(), ClientMenuCatalog.DashboardPath);
        // Single fails if the dashboard offers no to-do for request 341, or offers it twice; the
        // to-do's route carries the request id as its query value.
        var todo = Ui.Field<ListBox>(dashboard, "_todoList").Items.Cast<DashboardItem>().Single(item => item.Route == "/expenses?id=341");
        // The window is taken from the dashboard so that the requests page the to-do opens can be
        // found in it afterwards.
        var form = dashboard.FindForm();

        await DashUi.Invoke(dashboard, "ProcessTodoItemAsync", todo);
        // The detail is the panel with that name; finding the purpose label of request 341 shows
        // it is that request's detail and not another one.
        var detail = Ui.Find<Panel>(Ui.Find<ExpenseRequestsPage>(form)!, panel => panel.Name == "DetailPageName")!;
        Assert.NotNull(Ui.Find<Label>(detail, label => label.Text == "拜访客户往返车费"));
        // Approval is confirmed by the status the server stores, not by anything the page shows.
        await Ui.ClickAsync(detail, "ApproveLabel", async () => await ServerStatusAsync(341) == "approved");
    });

    [Fact]
    public void The_finance_view_lists_the_approved_requests_and_pays_one_from_its_detail_with_the_chosen_account_and_date() => Ui.Run(async () =>
    {
        // The stored approved request.
        const long id = 342;
        // The finance view lists approved requests, and stored request 2 must be among them.
        using var page = await OpenAsync("finance");
        Assert.Contains(2L, Ids(page));
        await page.OpenDetailAsync(id);
        // Stays null until the message box that refuses a save without an account has been read;
        // the wait inside the dialog handler depends on this.
        string? warning = null;
        // Inside the payment dialog, a second handler for the message box is set up before the
        // first save, so the refusal text is captured and the box closed, leaving the dialog open
        // for a second try.
        Ui.Answer<Form>(form => form.Text == "PaymentDialogTitle", dialog =>
        {
            // Saving without an account is refused before anything is sent.
            Ui.Answer<Form>(Ui.IsMessageBox, box => { warning = Ui.BoxText(box); box.Close(); });
            Ui.Find<Button>(dialog, button => button.Text == "SavePaymentLabel")!.PerformClick();
            // The second attempt runs only after the refusal has been read, and on the UI
            // synchronization context because it touches the dialog's controls.
            Ui.Until(() => warning is not null).ContinueWith(_ =>
            {
                var account = Ui.Find<ComboBox>(dialog)!;
                // Any account will do here; this test checks the stored date and vouchers, not the
                // account.
                account.SelectedItem = account.Items.Cast<FinanceAccountRow>().First();
                // The dialog's text box takes the voucher path; the stored paymentVouchers must
                // then contain its file name.
                Ui.Find<TextBox>(dialog)!.Text = "/files/receipt-1.pdf";
                Ui.Find<Button>(dialog, button => button.Text == "SavePaymentLabel")!.PerformClick();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        });

        // MarkPaid opens the payment dialog answered above; the wait ends once the server stores
        // the status paid.
        await Ui.ClickAsync(page, "MarkPaid", async () => await ServerStatusAsync(id) == "paid");
        // The refusal must be the select-account message, which shows the first save stopped in
        // the dialog before anything was sent.
        Assert.Equal("SelectAccountMessage", warning);
        var row = await ServerRequestAsync(id);
        // The date picker was left untouched, so the stored payment date is today in
        // year-month-day form.
        Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), (string?)row["paymentDate"]);
        Assert.Contains("receipt-1.pdf", (string?)row["paymentVouchers"]);
    });

    [Fact]
    public void A_request_is_deleted_from_its_detail_only_once_the_question_is_answered_yes() => Ui.Run(async () =>
    {
        // canDelete is set so the detail offers delete; the id returned is the one the server gave
        // the new request.
        var id = await AddRequestAsync("临时打车", new JsonObject { ["canDelete"] = true });
        using var page = await OpenAsync("accounting");
        await page.OpenDetailAsync(id);

        // A No answer closes the detail panel but must leave the request stored.
        Ui.Answer<Form>(Ui.IsMessageBox, box => Ui.Find<Button>(box, button => button.Text == "No")!.PerformClick());
        // With No, the only thing the page does is close the detail panel; the server check on the
        // next line shows nothing was deleted.
        await Ui.ClickAsync(page, "DeleteLabel", () => Ui.Find<Panel>(page, panel => panel.Name == "DetailPageName") is null);
        Assert.NotNull(await ServerRequestAsync(id));

        // The detail is opened again because the No answer closed it.
        await page.OpenDetailAsync(id);
        Ui.Answer<Form>(Ui.IsMessageBox, box => Ui.Find<Button>(box, button => button.Text == "Yes")!.PerformClick());
        await Ui.ClickAsync(page, "DeleteLabel", async () => await ServerRequestAsync(id) is null);
        // The server deleting the request is not enough: the page's grid must also drop the id.
        await Ui.Until(() => !Ids(page).Contains(id));
    });

    [Fact]
    public void A_request_is_edited_from_its_detail_in_the_editor() => Ui.Run(async () =>
    {
        // canEdit is set so the detail offers the edit action.
        var id = await AddRequestAsync("办公耗材", new JsonObject { ["canEdit"] = true });
        using var page = await OpenAsync("accounting");
        await page.OpenDetailAsync(id);

        // The handler waits until the editor's level-2 combo has a selection, which shows the
        // request's stored subject has been filled in, and only then changes the purpose and
        // saves.
        Ui.Answer<ExpenseRequestEditor>(editor => Ui.Until(() => Ui.Field<ExpenseFormCombo>(editor, "_level2").SelectedItem is not null).ContinueWith(_ =>
        {
            Ui.Field<TextBox>(editor, "_purpose").Text = "办公耗材（硒鼓）";
            Ui.Find<Button>(editor, button => button.Text == "保存")!.PerformClick();
        }, TaskScheduler.FromCurrentSynchronizationContext()));
        await Ui.ClickAsync(page, "EditLabel", async () => (string?)(await ServerRequestAsync(id))!["purpose"] == "办公耗材（硒鼓）");
        // The amount the request was created with, 75 in AddRequestAsync, must survive the save
        // unchanged.
        Assert.Equal(75m, (decimal)(await ServerRequestAsync(id))!["amount"]!);
    });

    [Fact]
    public void A_request_is_created_from_the_requests_route_approved_from_the_prepaid_route_and_exported_and_paid_from_the_balance_flow() => Ui.Run(async () =>
    {
        // A unique temporary file name per run, so repeated runs do not collide; the CSV export
        // later goes beside it with the same base name.
        var file = Path.Combine(Path.GetTempPath(), "expense-" + Guid.NewGuid().ToString("N") + ".pdf");
        var csv = Path.ChangeExtension(file, ".csv");
        // The attachment must exist on disk before the open-file dialog can choose it.
        File.WriteAllText(file, "%PDF-1.4 receipt");

        // 申请 opens the accounting view, whose new request takes an uploaded attachment.
        var page = await MainWindowTests.OpenFromSideBarAsync<ExpenseRequestsPage>(server, server.SignedIn(), ClientMenuCatalog.ExpenseRecordsPath);
        // Its amount card shows the amount of every listed request, not of one.
        var amount = (await ServerRequestsAsync()).Sum(row => (decimal)row["amount"]!);
        // The card reads the yuan prefix followed by the sum of all stored amounts in the money
        // format; for example, amounts of 75 and 40 would show the prefix with 115 in that format.
        Assert.Equal(ExpenseRequestText.Yuan.Text() + amount.ToString(ExpenseRequestText.MoneyFormat.Text()), Ui.Field<Label>(page, "_amount").Text);
        // Both are captured inside dialog handlers and compared later with what the list shows.
        string? subject = null, paidFrom = null;
        // The editor is filled only once its level-1 combo has items, so Fill finds subjects to
        // choose from.
        Ui.Answer<ExpenseRequestEditor>(editor => Ui.Until(() => Ui.Field<ExpenseFormCombo>(editor, "_level1").Items.Count > 0).ContinueWith(_ =>
        {
            // The purpose holds double quotes so that the CSV export later must escape them.
            Fill(editor, 128.5m, "差旅\"补贴\"");
            // The chosen level-2 subject's name is kept to compare with the subject the list shows
            // for the new request.
            subject = ((FinanceSubjectRow)Ui.Field<ExpenseFormCombo>(editor, "_level2").SelectedItem).Name;
            // The file dialog's handler is set up before the upload click opens it; the file name
            // goes into the dialog's DropDown-style combo, and the ampersand is stripped from
            // button texts before they are compared with Open.
            Ui.Answer<Form>(form => form.Text == "选择经费申请附件", dialog =>
            {
                Ui.Find<ComboBox>(dialog, box => box.DropDownStyle == ComboBoxStyle.DropDown)!.Text = file;
                Ui.Find<Button>(dialog, button => button.Text.Replace("&", "") == "Open")!.PerformClick();
            });
            Ui.Find<Button>(editor, button => button.Text == "上传附件")!.PerformClick();
            // The save waits until either an error box appears or exactly one attachment is
            // listed; an error box ends the wait, so the assertion that follows fails with the
            // box's text rather than with a timeout.
            Ui.Until(() => Box() is not null || Ui.Field<System.Collections.IList>(editor, "_attachments").Count == 1).ContinueWith(_ =>
                Ui.Find<Button>(editor, button => button.Text == "保存")!.PerformClick(), TaskScheduler.FromCurrentSynchronizationContext());
        }, TaskScheduler.FromCurrentSynchronizationContext()));
        // Same pattern: the wait ends on an error box or on the request reaching the server, and
        // Assert.Null(Box()) then reports any box's text as the failure.
        await Ui.ClickAsync(page, "NewRequestLabel", async () => Box() is not null || (await ServerRequestsAsync()).Any(row => (string?)row["purpose"] == "差旅\"补贴\""));
        Assert.Null(Box());
        // Single also proves the save stored the request once and not twice.
        var created = (await ServerRequestsAsync()).Single(row => (string?)row["purpose"] == "差旅\"补贴\"");
        var id = (long)created["id"]!;
        Assert.Equal(128.5m, (decimal)created["amount"]!);
        // The stored attachments field must name the uploaded file.
        Assert.Contains(Path.GetFileName(file), (string?)created["attachments"]);
        // The list names its subject and applicant (the signed-in user) and offers its edit and delete.
        await Ui.Until(() => Rows(page).Any(row => row.Id == id));
        var listed = Rows(page).Single(row => row.Id == id);
        // The listed subject is the level-2 subject chosen in the editor, the applicant is the
        // signed-in admin, and a new request offers both edit and delete.
        Assert.Equal((subject, "管理员", true, true), (listed.SubjectName, listed.ApplicantName, listed.CanEdit, listed.CanDelete));

        // 预存领取 opens the approval view: the middle of its three actions approves.
        page = (ExpenseRequestsPage)await MainWindowTests.OpenSideBarMenuAsync(page, ClientMenuCatalog.PrepaidPath);
        // The comment dialog's handler is set up before the approve click, types the approval
        // comment and confirms.
        Ui.Answer<Form>(form => form.Text == "CommentTitle", form =>
        {
            Ui.Find<TextBox>(form)!.Text = "同意报销";
            Ui.Find<Button>(form, button => button.Text == "ConfirmAction")!.PerformClick();
        });
        // Half the column width falls on the middle of the three actions; for example, a width of
        // 180 clicks at x 90.
        ClickAction(page, id, width => width / 2);
        await Ui.Until(async () => await ServerStatusAsync(id) == "approved");
        // The comment typed in the dialog must be stored with the approval.
        Assert.Equal("同意报销", (string?)(await ServerRequestAsync(id))!["approvalComment"]);

        // 余额流水 opens the finance view: the right half of the action exports, the left half pays.
        page = (ExpenseRequestsPage)await MainWindowTests.OpenSideBarMenuAsync(page, ClientMenuCatalog.BalancePath);
        // The Save As handler is set up before the export click and gives the CSV path beside the
        // attachment.
        Ui.Answer<Form>(form => form.Text == "Save As", dialog =>
        {
            Ui.Find<ComboBox>(dialog, box => box.DropDownStyle == ComboBoxStyle.DropDown)!.Text = csv;
            Ui.Find<Button>(dialog, button => button.Text == "Save")!.PerformClick();
        });
        // Five pixels in from the right edge falls on the export half of the finance view's action
        // cell.
        ClickAction(page, id, width => width - 5);
        // The wait ends on an error box or on a non-empty CSV file, so a failed export is reported
        // by the assertion that follows.
        await Ui.Until(() => Box() is not null || File.Exists(csv) && new FileInfo(csv).Length > 0);
        Assert.Null(Box());
        // CRLF splitting keeps empty parts, so two parts mean a header, one data row and no line
        // break after it.
        var lines = File.ReadAllText(csv).Split(["\r\n"], StringSplitOptions.None);
        Assert.Equal(2, lines.Length);
        // The header may start with a UTF-8 byte order mark, which is trimmed before the first
        // quoted field is checked.
        Assert.StartsWith("\"IdLabel\",", lines[0].TrimStart('\uFEFF'));
        // The data row is this request alone, and its id is the first quoted field.
        Assert.StartsWith($"\"{id}\",", lines[1]);
        // The amount is exported with two decimals: 128.5 becomes 128.50.
        Assert.Contains("\"128.50\"", lines[1]);
        // Quotes inside a field are doubled, as CSV requires, so the purpose with two quote marks
        // becomes a field with each of them doubled, all inside its own quotes.
        Assert.Contains("\"差旅\"\"补贴\"\"\"", lines[1]);

        // The account name is kept so the requests list can later be checked for it.
        Ui.Answer<Form>(form => form.Text == "PaymentDialogTitle", dialog =>
        {
            var account = Ui.Find<ComboBox>(dialog)!;
            account.SelectedItem = account.Items.Cast<FinanceAccountRow>().First();
            paidFrom = ((FinanceAccountRow)account.SelectedItem).Name;
            Ui.Find<Button>(dialog, button => button.Text == "SavePaymentLabel")!.PerformClick();
        });
        // An x of 5 falls on the left half of the action cell, which pays in the finance view.
        ClickAction(page, id, _ => 5);
        await Ui.Until(async () => await ServerStatusAsync(id) == "paid");
        // The paid request names its account in the requests list.
        page = (ExpenseRequestsPage)await MainWindowTests.OpenSideBarMenuAsync(page, ClientMenuCatalog.ExpenseRecordsPath);
        // The reopened requests list must show the request with the account chosen in the payment
        // dialog.
        await Ui.Until(() => Rows(page).Any(row => row.Id == id && row.PaymentAccountName == paidFrom));
    });

    [Fact]
    public void A_new_pending_request_is_edited_and_deleted_from_the_accounting_views_action_cell() => Ui.Run(async () =>
    {
        // No flags are given, so the request keeps the pending status the create route sets.
        var id = await AddRequestAsync("会务茶歇", new JsonObject());
        var page = await MainWindowTests.OpenFromSideBarAsync<ExpenseRequestsPage>(server, server.SignedIn(), ClientMenuCatalog.ExpenseRecordsPath);

        // The left half of the action cell edits, the right half deletes once the question is answered yes.
        Ui.Answer<ExpenseRequestEditor>(editor => Ui.Until(() => Ui.Field<ExpenseFormCombo>(editor, "_level2").SelectedItem is not null).ContinueWith(_ =>
        {
            Ui.Field<TextBox>(editor, "_purpose").Text = "会务茶歇（改）";
            Ui.Find<Button>(editor, button => button.Text == "保存")!.PerformClick();
        }, TaskScheduler.FromCurrentSynchronizationContext()));
        // An x of 5 falls on the left half of the accounting view's action cell, the edit half.
        ClickAction(page, id, _ => 5);
        await Ui.Until(async () => (string?)(await ServerRequestAsync(id))!["purpose"] == "会务茶歇（改）");
        // The Yes answer is set up before the delete click, whose confirmation it answers.
        Ui.Answer<Form>(Ui.IsMessageBox, box => Ui.Find<Button>(box, button => button.Text == "Yes")!.PerformClick());
        // Five pixels in from the right edge falls on the delete half.
        ClickAction(page, id, width => width - 5);
        await Ui.Until(async () => await ServerRequestAsync(id) is null);
    });

    [Fact]
    public void Expense_management_lists_shows_the_detail_and_creates_an_expense_on_an_order() => Ui.Run(async () =>
    {
        var api = await SignedInAsync();
        using var page = new ExpenseManagementPage(api);
        var host = Host(page);
        // Disposing the page also disposes its host form; the check stops a second dispose when
        // the host itself is being disposed, since disposing the host disposes the page and raises
        // this handler again.
        page.Disposed += (_, _) => { if (!host.Disposing && !host.IsDisposed) host.Dispose(); };
        await page.LoadDataAsync();
        var grid = Ui.Field<DataGridView>(page, "_grid");
        // Stored expense 1 must be listed before its detail is opened.
        Assert.Contains(1L, Managed(grid).Select(row => row.Id));

        string? detail = null;
        // The detail dialog's labels are joined with a bar character and the dialog closed, so the
        // text of its single table layout can be searched afterwards.
        Ui.Answer<Form>(form => form.Text == "费用详情", dialog => { detail = string.Join("|", dialog.Controls.OfType<TableLayoutPanel>().Single().Controls.OfType<Label>().Select(label => label.Text)); dialog.Close(); });
        // The grid's own cell-content click handler is raised on the action column, at the row
        // where expense 1 sits in the bound list.
        Ui.Invoke(grid, "OnCellContentClick", new DataGridViewCellEventArgs(grid.Columns["action"].Index, Managed(grid).FindIndex(row => row.Id == 1)));
        await Ui.Until(() => detail is not null);
        // The detail must show expense 1's item name.
        Assert.Contains("商标注册官费", detail);

        string? refusal = null;
        Ui.Answer<Form>(form => form.Text == "新增费用", dialog =>
        {
            // The save button is looked up once and used for both the refused and the accepted
            // save.
            var save = Ui.Find<Button>(dialog, button => button.Text == "保存")!;
            // Without an expense item nothing is sent.
            Ui.Answer<Form>(Ui.IsMessageBox, box => { refusal = Ui.BoxText(box); box.Close(); });
            save.PerformClick();
            // The order, item and amount are filled in only after the refusal has been read, and
            // on the UI context because they touch the dialog's controls.
            Ui.Until(() => refusal is not null).ContinueWith(_ =>
            {
                var order = Ui.Find<ComboBox>(dialog)!;
                order.SelectedItem = order.Items.Cast<ManagedExpenseOrder>().Single(item => item.Id == 2);
                // The expense item goes into the single-line text box; a multiline box in the
                // dialog is left empty.
                Ui.Find<TextBox>(dialog, box => !box.Multiline)!.Text = "代理费";
                Ui.Find<NumericUpDown>(dialog)!.Value = 880m;
                save.PerformClick();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        });
        // The page's button with that caption opens the dialog answered above; the wait ends once
        // a row of that item type is listed.
        await Ui.ClickAsync(page, "新增费用", () => Managed(grid).Any(row => row.Type == "代理费"));
        // The first save, sent with no order and no item, must be refused with this message.
        Assert.Equal("请选择订单并填写费用项目。", refusal);
        var created = Managed(grid).Single(row => row.Type == "代理费");
        // The new row carries order 2's id, that order's customer and the 880 entered.
        Assert.Equal((2L, "远山贸易", 880m), (created.OrderId, created.CustomerName, created.Amount));
    });

    // ---- helpers ----

    /// <summary>
    /// The state a sign-in leaves: the account the REST helpers need, and the admin's menus (which let
    /// it create expenses and requests), loaded as the main window loads them.
    /// </summary>
    /// <summary>Fills a new request in the editor: a level-1 subject that has level-2 subjects, its first level-2 subject, the amount and the purpose.</summary>
    internal static void Fill(ExpenseRequestEditor editor, decimal amount, string purpose)
    {
        // Picks the first level-1 subject that is the parent of at least one entry in the editor's
        // subject list, so the level-2 combo has something to choose from.
        var level1 = Ui.Field<ExpenseFormCombo>(editor, "_level1");
        level1.SelectedItem = level1.Items.OfType<FinanceSubjectRow>().First(subject => Ui.Field<List<FinanceSubjectRow>>(editor, "_subjects").Any(child => child.ParentId == subject.Id));
        var level2 = Ui.Field<ExpenseFormCombo>(editor, "_level2");
        // First fails if choosing the level-1 subject did not fill the level-2 combo.
        level2.SelectedItem = level2.Items.OfType<FinanceSubjectRow>().First();
        // The amount goes into the editor's own amount input.
        Ui.Field<ExpenseAmountInput>(editor, "_amount").Value = amount;
        Ui.Field<TextBox>(editor, "_purpose").Text = purpose;
    }

    /// <summary>
    /// The client comes signed in from the fixture; the menus are loaded on it before any page is
    /// built.
    /// </summary>
    private async Task<ClientApi> SignedInAsync()
    {
        var api = server.SignedIn();
        await api.GetMenusAsync();
        return api;
    }

    /// <summary>
    /// mode selects the view the page shows, such as accounting or finance; the page is hosted in a
    /// shown form before its first load.
    /// </summary>
    private async Task<ExpenseRequestsPage> OpenAsync(string mode)
    {
        var api = await SignedInAsync();
        var page = new ExpenseRequestsPage(api, mode);
        var host = Host(page);
        page.Disposed += (_, _) => { if (!host.Disposing && !host.IsDisposed) host.Dispose(); };
        // The first load is awaited here, so the grid already holds the server's rows when a test
        // starts reading it.
        await page.LoadDataAsync();
        return page;
    }

    private static Form Host(Control page)
    {
        // The page fills a 1400 by 900 form, so the action-column widths that ClickAction works
        // from follow this size.
        var host = new Form { ShowInTaskbar = false, Size = new Size(1400, 900) };
        page.Dock = DockStyle.Fill;
        host.Controls.Add(page);
        host.Show();
        return host;
    }

    /// <summary>A click in the request's action cell, at the x the cell's width gives.</summary>
    private static void ClickAction(ExpenseRequestsPage page, long id, Func<int, int> x)
    {
        // Finds the actions column by its data property name, checks that the request is listed,
        // and raises the grid's mouse-click handler at the given x and at y 10 on the request's
        // row; for example, a width of 120 with width / 2 clicks at x 60.
        var grid = Ui.Field<DataGridView>(page, "_grid");
        var column = grid.Columns.Cast<DataGridViewColumn>().Single(item => item.DataPropertyName == "ActionsProperty");
        Assert.Contains(id, Ids(page));
        // The row index is the request's position in Rows, which is the order of the grid's data
        // source.
        Ui.Invoke(grid, "OnCellMouseClick", new DataGridViewCellMouseEventArgs(column.Index, Ids(page).IndexOf(id), x(column.Width), 10, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0)));
    }

    private static List<long> Ids(ExpenseRequestsPage page) => Rows(page).Select(row => row.Id).ToList();

    /// <summary>
    /// A grid whose data source is missing or of another type reads as an empty list rather than
    /// throwing.
    /// </summary>
    private static List<ExpenseRequestRow> Rows(ExpenseRequestsPage page) => (Ui.Field<DataGridView>(page, "_grid").DataSource as IEnumerable<ExpenseRequestRow> ?? []).ToList();

    /// <summary>The text of an open message box (an error the page reports), without answering it.</summary>
    private static string? Box() => Application.OpenForms.Cast<Form>().Where(Ui.IsMessageBox).Select(Ui.BoxText).FirstOrDefault();

    /// <summary>
    /// Like Rows, a missing or differently typed data source reads as an empty list.
    /// </summary>
    private static List<ManagedExpense> Managed(DataGridView grid) => (grid.DataSource as IEnumerable<ManagedExpense> ?? []).ToList();

    /// <summary>A request of this test's own, stored through the logistics-info route, with the flags the server gives it.</summary>
    private async Task<long> AddRequestAsync(string purpose, JsonObject fields)
    {
        // The base fields every added request gets: applicant 1, subject 304 and an amount of 75;
        // the entries in fields then replace these or add to them.
        var row = new JsonObject
        {
            ["applicantId"] = 1, ["applicantName"] = "管理员", ["subjectId"] = 304, ["subjectName"] = "差旅费", ["amount"] = 75,
            ["purpose"] = purpose, ["requestDate"] = "2026-12-08", ["customerName"] = "", ["orderName"] = "", ["attachments"] = "[]",
            ["paymentAccountName"] = "", ["paymentDate"] = ""
        };
        // Each value is deep-cloned because a JsonNode can have only one parent, and fields still
        // holds the original.
        foreach (var field in fields)
            row[field.Key] = field.Value?.DeepClone();
        using var http = new HttpClient();
        // The request is posted with a plain HttpClient straight to the server's URL as UTF-8
        // JSON.
        using var response = await http.PostAsync(server.Url + "/api/logistics-info/expense-requests", new StringContent(row.ToJsonString(), System.Text.Encoding.UTF8, "application/json"));
        // The new id is read from data.id in the reply; the cast throws if the reply has no id.
        var id = (long)JsonNode.Parse(await response.Content.ReadAsStringAsync())!["data"]!["id"]!;
        // The create route files every new request as pending; a test that needs another status sets it.
        if (fields["status"] is { } status)
            await http.PostAsync(server.Url + "/api/logistics-info/expense-requests/" + id, new StringContent(new JsonObject { ["status"] = status.DeepClone() }.ToJsonString(), System.Text.Encoding.UTF8, "application/json"));
        return id;
    }

    private async Task<List<JsonObject>> ServerRequestsAsync()
    {
        using var http = new HttpClient();
        // Asks for a single page of up to 1000 rows and returns data.data as a list of JSON
        // objects.
        var answer = await http.PostAsync(server.Url + "/EffectiveFinanceExpenseRequestsPath", new StringContent("{\"pageNum\":1,\"pageSize\":1000}", System.Text.Encoding.UTF8, "application/json"));
        return JsonNode.Parse(await answer.Content.ReadAsStringAsync())!["data"]!["data"]!.AsArray().Select(row => row!.AsObject()).ToList();
    }

    /// <summary>
    /// Returns null when no stored request has the id, which is how the tests see a delete.
    /// </summary>
    private async Task<JsonObject?> ServerRequestAsync(long id) => (await ServerRequestsAsync()).FirstOrDefault(row => (long)row["id"]! == id);

    /// <summary>
    /// Null when the request no longer exists, otherwise the status string the server stores.
    /// </summary>
    private async Task<string?> ServerStatusAsync(long id) => (string?)(await ServerRequestAsync(id))?["status"];
}
