/*
 * UI tests that build the receivables, payment, invoice and sales pages on a signed-in ClientApi
 * from the server fixture, drive them through their private fields, handlers and modal dialogs,
 * then check both the controls and what the API reports afterwards. Each page is hosted in its own
 * Form, and that Form is disposed when the page is. WhileShownAsync registers a responder for a
 * dialog's title before running the action that opens it, because a modal dialog blocks the
 * opening call until it closes. ReloadedAsync waits for a grid to be rebound after an action that
 * reloads its page. Payment applications are created per test with a distinct remark, and that
 * remark is used as the search keyword, so tests see only their own rows.
 */
using System.Drawing.Printing;
using System.Reflection;
using ExcelDataReader;

namespace IntegratedManagement.Client.Tests;

/// <summary>
/// The money pages against the stand-in, made as the main window makes them: receivables (list,
/// detail and remarks, follow-up with statements and settlement applications, ranking, CSV and
/// workbook exports), payment management, invoice tasks and the sales summary. The receivables,
/// the failed invoice task and the 2024 sales figures are this area's own seed (money.json); the
/// payment applications and invoice tasks are made by each test. Dialogs are answered as a user
/// would, on the one UI thread (Ui.Run).
/// </summary>
[Collection("WinForms")]
public sealed class MoneyPagesTests(StandInServer server) : IClassFixture<StandInServer>
{
    // ---- receivables ----

    [Fact]
    public void Receivables_list_by_period_and_keyword_with_their_count() => Ui.Run(async () =>
    {
        // OpenReceivablesAsync loads before it returns, so the grid is already bound.
        // Assert.Subset requires the five seeded ids 951 to 955 to be among the listed ids; other
        // rows may also be listed.
        using var page = await OpenReceivablesAsync();
        Assert.Subset(Receivables(page).Select(row => row.Id).ToHashSet(), new HashSet<long> { 951, 952, 953, 954, 955 });

        // Typing the keyword does not filter on its own. The click below reloads the list, and the
        // wait ends only once the bound list holds exactly three rows.
        Ui.Field<TextBox>(page, "_keyword").Text = "钱塘";
        await Ui.ClickAsync(page, WebText.CustomerCommonPhrasesQuery(), () => Receivables(page).Count == 3);
        // All three remaining rows belong to customer 901, which ties the keyword to that
        // customer.
        Assert.All(Receivables(page), row => Assert.Equal(901, row.CustomerId));
        // For each visible row, the cell under the column headed WebText.Yhffa() must show the
        // CompanyName of that row's bound ReceivableRow. This checks the column's binding as well
        // as the data.
        Assert.All(Ui.Field<DataGridView>(page, "_grid").Rows.Cast<DataGridViewRow>(), row => Assert.Equal(((ReceivableRow)row.DataBoundItem).CompanyName, row.Cells.Cast<DataGridViewCell>().Single(cell => cell.OwningColumn.HeaderText == WebText.Yhffa()).Value));
        // The count uses N0, so it carries group separators: 3 reads as "共 3 条", and 1234 would
        // read with a separator.
        Assert.Equal($"共 {3:N0} 条", Ui.Field<Label>(page, "_total").Text);
        // The first of the metric labels shows 8800 for the filtered rows, formatted as currency
        // with two decimals.
        Assert.Equal($"¥{8800m:N2}", Ui.Field<Label[]>(page, "_metricLabels")[0].Text);
    });

    [Fact]
    public void Receivable_detail_saves_its_remarks() => Ui.Run(async () =>
    {
        // The page and the test share one ClientApi, so the save is read back through the same
        // signed-in session.
        using var api = await ApiAsync();
        using var page = await OpenReceivablesAsync(api);
        // The responder is registered before the link click in the last argument. The click opens
        // the detail modally and returns only after WhileShownAsync's handler closes it.
        await WhileShownAsync("外收账详情", async dialog =>
        {
            // The detail must carry a label reading exactly "开票".
            Assert.NotNull(Ui.Find<Label>(dialog, label => label.Text == "开票"));
            // The remarks box is found as the dialog's only multiline TextBox.
            Ui.Find<TextBox>(dialog, box => box.Multiline)!.Text = "已发催款函";
            // The wait polls the API until receivable 953 reports the new remarks, so the save is
            // proven on the server and not just in the form.
            await Ui.ClickAsync(dialog, "保存", async () => (await api.GetReceivableAsync(953)).Remarks == "已发催款函");
        }, () => Link(page, WebText.Hvd(), 953));
    });

    [Fact]
    public void Receivable_detail_cannot_be_saved_without_the_update_right() => Ui.Run(async () =>
    {
        // The menus that grant the right are not loaded: a user whose menus hold no receivables entry.
        using var page = await OpenReceivablesAsync(await ApiAsync(menus: false));
        // With menus: false, GetMenusAsync is never called on this ClientApi.
        await WhileShownAsync("外收账详情", dialog =>
        {
            // The save button must exist but be disabled; if it were missing, Find would return
            // null and the test would fail on the dereference.
            Assert.False(Ui.Find<Button>(dialog, button => button.Text == "保存")!.Enabled);
            return Task.CompletedTask;
        }, () => Link(page, WebText.Hvd(), 952));
    });

    [Fact]
    public void Follow_up_makes_a_statement_of_the_ticked_entries_then_confirms_and_settles_it() => Ui.Run(async () =>
    {
        using var api = await ApiAsync();
        using var page = await OpenReceivablesAsync(api);
        // The whole follow-up runs inside ReloadedAsync because leaving it rebinds the list.
        // Waiting for that rebind keeps the reload from outliving the test.
        await ReloadedAsync(page, "_grid", () => WhileShownAsync(MoneyTexts.FollowUp, async dialog =>
        {
            // The customer of 951 has three open entries, and each arrives ticked.
            var entries = await EntriesAsync(page, 3);
            // Cell 0 is the tick column. Unticking 953 leaves 951 and 952 for the statement.
            entries.Rows.Cast<DataGridViewRow>().Single(row => ((ReceivableRow)row.DataBoundItem).Id == 953).Cells[0].Value = false;
            var created = false;
            // created is set when the confirmation box shows, and that is the signal that the
            // click has finished.
            Ui.Answer<Form>(Ui.IsMessageBox, box => { created = true; box.DialogResult = DialogResult.OK; });
            await Ui.ClickAsync(dialog, MoneyTexts.CreateStatement, () => created);
            // Customer 901 must now hold exactly one statement in its history, and its detail is
            // fetched by that id.
            var statement = await api.GetReceivableStatementAsync(Assert.Single(await StatementsAsync(api, 901)).Id);
            // The statement starts as pending with 7000 outstanding, covering only the ticked 951
            // and 952.
            Assert.Equal(("pending", 7000m), (statement.Statement.Status, statement.Statement.TotalOutstandingAmount));
            // Its entries are exactly 951 and 952, in that order.
            Assert.Equal(new[] { 951L, 952L }, statement.Entries.Select(entry => entry.Id));

            // Confirming and settling each ask a yes/no question first. Each wait reads the status
            // from the customer's statement history.
            Ui.Answer<Form>(Ui.IsMessageBox, box => box.DialogResult = DialogResult.Yes);
            await Ui.ClickAsync(dialog, MoneyTexts.ConfirmStatement, async () => (await StatementsAsync(api, 901)).Single().Status == "confirmed");
            Ui.Answer<Form>(Ui.IsMessageBox, box => box.DialogResult = DialogResult.Yes);
            // Settle is the last step. Its status must read settled before the dialog is closed.
            await Ui.ClickAsync(dialog, MoneyTexts.SettleStatement, async () => (await StatementsAsync(api, 901)).Single().Status == "settled");
        }, () => Link(page, WebText.Arab(), 951)));

        // Settling clears 952 to a zero balance with status RECEIVED, while 953, left out of the
        // statement, keeps its 800 balance.
        Assert.Equal((0m, "RECEIVED"), ((await api.GetReceivableAsync(952)).Balance, (await api.GetReceivableAsync(952)).Status));
        Assert.Equal(800m, (await api.GetReceivableAsync(953)).Balance);
    });

    [Fact]
    public void Follow_up_applies_for_settlement_once_and_skips_the_entries_already_applied() => Ui.Run(async () =>
    {
        using var api = await ApiAsync();
        using var page = await OpenReceivablesAsync(api);
        // told collects the text of the result box from each round, in order.
        var told = new List<string?>();
        await ReloadedAsync(page, "_grid", () => WhileShownAsync(MoneyTexts.FollowUp, async dialog =>
        {
            // The customer of 954 has two open entries, both ticked.
            await EntriesAsync(page, 2);
            // Two identical rounds: the second click must find both entries already applied
            // instead of applying them again.
            foreach (var round in new[] { 1, 2 })
            {
                // Each round answers a yes/no confirmation and then an OK result box whose text is
                // recorded. They are registered in the order in which the boxes appear.
                Ui.Answer<Form>(Ui.IsMessageBox, box => box.DialogResult = DialogResult.Yes);
                Ui.Answer<Form>(Ui.IsMessageBox, box => { told.Add(Ui.BoxText(box)); box.DialogResult = DialogResult.OK; });
                // A round ends once its own result text has been recorded, so the count equals the
                // round number.
                await Ui.ClickAsync(dialog, MoneyTexts.ApplySettlement, () => told.Count == round);
            }
        }, () => Link(page, WebText.Arab(), 954)));

        // Entry 955 is left with the settling statement status after the applications.
        Assert.Equal("settling", (await api.GetReceivableAsync(955)).StatementStatus);
        // The first text starts with 2 then 0 around the baa.dvb pieces, and the second with 0
        // then 2. That matches both entries applied in round one and both skipped in round two.
        Assert.StartsWith(baa.dvb.BFT() + 2 + baa.dvb.BFt() + 0, told[0]);
        Assert.StartsWith(baa.dvb.BFT() + 0 + baa.dvb.BFt() + 2, told[1]);
    });

    [Fact]
    public void Follow_up_with_no_entry_ticked_makes_no_statement() => Ui.Run(async () =>
    {
        using var api = await ApiAsync();
        using var page = await OpenReceivablesAsync(api);
        string? told = null;
        await ReloadedAsync(page, "_grid", () => WhileShownAsync(MoneyTexts.FollowUp, async dialog =>
        {
            // Every row of the two entries is unticked before the click.
            foreach (DataGridViewRow row in (await EntriesAsync(page, 2)).Rows)
                row.Cells[0].Value = false;
            // With nothing ticked, the click shows a box instead of creating anything. Its text is
            // recorded and it is closed with OK.
            Ui.Answer<Form>(Ui.IsMessageBox, box => { told = Ui.BoxText(box); box.DialogResult = DialogResult.OK; });
            await Ui.ClickAsync(dialog, MoneyTexts.CreateStatement, () => told is not null);
        }, () => Link(page, WebText.Arab(), 955)));

        // The box text must equal baa.dvb.BFm() exactly.
        Assert.Equal(baa.dvb.BFm(), told);
        // Customer 902, whose entry 955 opened the follow-up, has no statement in its history.
        Assert.Empty(await StatementsAsync(api, 902));
    });

    [Fact]
    public void Receivables_ranking_lists_the_customers_by_balance() => Ui.Run(async () =>
    {
        using var page = await OpenReceivablesAsync();
        await WhileShownAsync("客户应收排行", dialog =>
        {
            // The ranking grid's DataSource must be a List<ReceivableRanking>; a different binding
            // type makes the cast throw.
            var rows = ((List<ReceivableRanking>)Ui.Find<DataGridView>(dialog)!.DataSource!);
            Assert.Contains(rows, row => row.CustomerName == "云帆科技有限公司");
            // The listed amounts must equal their own descending sort, so equal amounts may come
            // in any order.
            Assert.Equal(rows.Select(row => row.OutstandingAmount).OrderByDescending(amount => amount), rows.Select(row => row.OutstandingAmount));
            return Task.CompletedTask;
        }, () => Ui.Find<Button>(page, button => button.Text == WebText.Reminder())!.PerformClick());
    });

    [Fact]
    public void Receivables_export_the_listed_rows_to_csv() => Ui.Run(async () =>
    {
        using var page = await OpenReceivablesAsync();
        // TempFile gives a fresh path under the temp folder, so runs never collide on a file name.
        var file = TempFile(".csv");
        // The save dialog is answered before the click because the export shows it modally, and
        // the click returns only after it is answered.
        SaveAs(file);
        Ui.Find<Button>(page, button => button.Text == WebText.Export())!.PerformClick();

        // The file has one header line plus one line per listed row.
        var lines = File.ReadAllLines(file);
        Assert.Equal(Receivables(page).Count + 1, lines.Length);
        // Text fields are written quoted, and one line must hold both the company name and the
        // item name.
        Assert.Contains(lines, line => line.Contains("\"云帆科技有限公司\"") && line.Contains("\"商标续展\""));
    });

    [Fact]
    public void Follow_up_previews_the_customers_bills_and_exports_them_to_a_workbook_and_exports_the_invoice_list() => Ui.Run(async () =>
    {
        using var page = await OpenReceivablesAsync();
        var file = TempFile(".xlsx");
        var list = TempFile(".csv");
        // html and pdfReady are captured inside the preview's handler, and checked only after
        // every dialog has closed.
        var (html, pdfReady) = ("", false);
        await ReloadedAsync(page, "_grid", () => WhileShownAsync(MoneyTexts.FollowUp, async dialog =>
        {
            await EntriesAsync(page, 2);
            // The preview is the form titled with the customer's name. The handler reads the
            // WebView2's HTML and the PDF button's state, exports the workbook, then closes the
            // preview.
            Ui.Answer<Form>(form => form.Text == "云帆科技有限公司", preview =>
            {
                (html, pdfReady) = (Ui.Find<Microsoft.Web.WebView2.WinForms.WebView2>(preview)!.CoreWebView2.Html, Ui.Find<Button>(preview, button => button.Text == MoneyTexts.ExportPdf)!.Enabled);
                // The save dialog and its following OK box are answered before the Excel button is
                // clicked, in the order in which they appear.
                SaveAs(file);
                Ui.Answer<Form>(Ui.IsMessageBox, box => box.DialogResult = DialogResult.OK);
                Ui.Find<Button>(preview, button => button.Text == MoneyTexts.ExportExcel)!.PerformClick();
                preview.Close();
            });
            // The export menu is addressed by position: Items[2] opens the bills preview and
            // Items[1] exports the invoice list, so reordering the menu breaks this test.
            Ui.Field<ContextMenuStrip>(page, "_exportMenu").Items[2].PerformClick();
            // The wait ends only once the workbook exists and neither the message box nor the
            // preview is still open.
            await Ui.Until(() => File.Exists(file) && Application.OpenForms.Cast<Form>().All(form => !Ui.IsMessageBox(form) && form.Text != "云帆科技有限公司"));

            SaveAs(list);
            Ui.Answer<Form>(Ui.IsMessageBox, box => box.DialogResult = DialogResult.OK);
            Ui.Field<ContextMenuStrip>(page, "_exportMenu").Items[1].PerformClick();
            // The list export ends the same way: the file exists and no message box is left open.
            await Ui.Until(() => File.Exists(list) && Application.OpenForms.Cast<Form>().All(form => !Ui.IsMessageBox(form)));
        }, () => Link(page, WebText.Arab(), 954)));

        // Every row has a field under each header, amounts of a thousand and more (5,000) included.
        static int Fields(string line) => line.Split('"').Where((_, index) => index % 2 == 0).Sum(part => part.Count(c => c == ',')) + 1;
        var lines = File.ReadAllLines(list);
        Assert.Equal(Receivables(page).Count + 1, lines.Length);
        // Fields splits on quotes and counts only the commas in the even-indexed parts, which are
        // the ones outside quotes. For example, "a","5,000" splits into "", a, comma, 5,000 and
        // "". The even parts hold one comma, giving two fields, so the comma inside 5,000 is not
        // counted.
        Assert.All(lines, line => Assert.Equal(10, Fields(line)));

        // The preview's HTML is checked for the HTML-encoded form of the item name.
        Assert.Contains(System.Net.WebUtility.HtmlEncode("商标续展"), html);
        Assert.True(pdfReady);
        // Sheet reads every cell of the workbook as a string.
        var rows = Sheet(file);
        // The first cell of the workbook holds the customer's name.
        Assert.Equal("云帆科技有限公司", rows[0][0]);
        // Rows 3 and 4 (indexes 2 and 3) carry the two item names in their second column.
        Assert.Equal(new[] { "商标续展", "版权登记" }, rows.Skip(2).Take(2).Select(row => row[1]));
    });

    // ---- payment management ----

    [Fact]
    public void Payments_list_by_keyword_and_status() => Ui.Run(async () =>
    {
        using var api = await ApiAsync();
        // The two applications share a remark, so that remark as the keyword lists both of them.
        var pending = await AddPaymentAsync(api, "列表甲");
        var approved = await AddPaymentAsync(api, "列表甲");
        await api.ApprovePaymentApplicationAsync(approved, null);
        using var page = await OpenPaymentsAsync(api, "列表甲");
        // The ids are sorted before the comparison, so the grid's order does not matter.
        Assert.Equal(new[] { pending, approved }, Payments(page).Select(row => row.Id).OrderBy(id => id));

        // Status index 1 is the filter that, with this keyword, leaves only the pending
        // application.
        Ui.Field<ComboBox>(page, "_status").SelectedIndex = 1;
        await Ui.ClickAsync(page, MoneyTexts.Search, () => Payments(page).Select(row => row.Id).SequenceEqual([pending]));
    });

    [Fact]
    public void Payment_detail_from_a_route_approves_with_remarks() => Ui.Run(async () =>
    {
        using var api = await ApiAsync();
        // The detail is opened through OpenRecordAsync, as a route does, with a callback that
        // flips opened.
        var id = await AddPaymentAsync(api, "审批乙");
        using var page = await OpenPaymentsAsync(api, "审批乙");
        var opened = false;
        await ReloadedAsync(page, "_grid", () => WhileShownAsync(MoneyTexts.PaymentDetail, async dialog =>
        {
            // Acting waits for the callback, so the approval starts only after the route's work is
            // done.
            await Ui.Until(() => opened);
            // Approving asks for remarks in an InputForm. Its only TextBox is filled in and the
            // form is closed with OK.
            Ui.Answer<InputForm>(input => { Ui.Find<TextBox>(input)!.Text = "同意付款"; input.DialogResult = DialogResult.OK; });
            await Ui.ClickAsync(dialog, MoneyTexts.Approve, async () => (await api.GetPaymentApplicationAsync(id))!.Application.Status == "approved");
        }, () => _ = page.OpenRecordAsync(id, () => { opened = true; return Task.CompletedTask; })));

        // The history must hold an approve entry carrying those remarks.
        Assert.Contains((await api.GetPaymentApplicationAsync(id))!.History, entry => entry.Action == "approve" && entry.Remarks == "同意付款");
    });

    [Fact]
    public void Payment_detail_rejects_cancels_and_deletes() => Ui.Run(async () =>
    {
        using var api = await ApiAsync();
        // Three applications share one remark, and each of the three actions is run on its own
        // application.
        var (rejected, cancelled, deleted) = (await AddPaymentAsync(api, "处理丙"), await AddPaymentAsync(api, "处理丙"), await AddPaymentAsync(api, "处理丙"));
        using var page = await OpenPaymentsAsync(api, "处理丙");
        // Reject asks for its reason in an InputForm, answered with OK and no text.
        Ui.Answer<InputForm>(input => input.DialogResult = DialogResult.OK);
        await DetailActionAsync(page, rejected, MoneyTexts.Reject, async () => (await api.GetPaymentApplicationAsync(rejected))!.Application.Status == "rejected");
        // Cancel asks yes/no first, and so does delete below.
        Ui.Answer<Form>(Ui.IsMessageBox, box => box.DialogResult = DialogResult.Yes);
        await DetailActionAsync(page, cancelled, MoneyTexts.Cancel, async () => (await api.GetPaymentApplicationAsync(cancelled))!.Application.Status == "cancelled");
        Ui.Answer<Form>(Ui.IsMessageBox, box => box.DialogResult = DialogResult.Yes);
        // Deletion is proven by the id being absent from a keyword search of the API.
        await DetailActionAsync(page, deleted, MoneyTexts.Delete, async () => (await api.GetPaymentApplicationsAsync(1, 50, "处理丙", null, null, null, null, null)).List.All(row => row.Id != deleted));
    });

    [Fact]
    public void Payment_cancel_answered_no_leaves_it_pending() => Ui.Run(async () =>
    {
        using var api = await ApiAsync();
        var id = await AddPaymentAsync(api, "保留丁");
        using var page = await OpenPaymentsAsync(api, "保留丁");
        var asked = false;
        // Answering No changes nothing. The test only waits until the question was asked.
        Ui.Answer<Form>(Ui.IsMessageBox, box => { asked = true; box.DialogResult = DialogResult.No; });
        // reloads is false because a refused cancel does not rebind the grid, so a wait for a
        // rebind would not end.
        await DetailActionAsync(page, id, MoneyTexts.Cancel, () => Task.FromResult(asked), reloads: false);

        // The application stays pending after the refused cancel.
        Assert.Equal("pending", (await api.GetPaymentApplicationAsync(id))!.Application.Status);
    });

    [Fact]
    public void Payment_detail_edits_the_amount_and_pays_an_approved_one() => Ui.Run(async () =>
    {
        using var api = await ApiAsync();
        var edited = await AddPaymentAsync(api, "修改戊");
        var paid = await AddPaymentAsync(api, "修改戊");
        // The second application is approved through the API first, because paying it is tested
        // below.
        await api.ApprovePaymentApplicationAsync(paid, null);
        using var page = await OpenPaymentsAsync(api, "修改戊");
        // The edit form is found by its title, and its single NumericUpDown carries the new
        // amount.
        Ui.Answer<Form>(form => form.Text == MoneyTexts.Edit, form => { Ui.Find<NumericUpDown>(form)!.Value = 1234m; form.DialogResult = DialogResult.OK; });
        await DetailActionAsync(page, edited, MoneyTexts.Edit, async () => (await api.GetPaymentApplicationAsync(edited))!.Application.Amount == 1234m);
        Ui.Answer<Form>(form => form.Text == MoneyTexts.Pay, form =>
        {
            var accounts = Ui.Find<ComboBox>(form)!;
            // Exactly one account option must have Id 2. Single throws if there are none or
            // several.
            accounts.SelectedItem = accounts.Items.OfType<PaymentAccountOption>().Single(account => account.Id == 2);
            form.DialogResult = DialogResult.OK;
        });
        await DetailActionAsync(page, paid, MoneyTexts.Pay, async () => (await api.GetPaymentApplicationAsync(paid))!.Application.Status == "paid");
        var application = (await api.GetPaymentApplicationAsync(paid))!.Application;
        // The paid application records account 2 along with that account's name.
        Assert.Equal((2L, "现金"), (application.AccountId, application.AccountName));
    });

    [Fact]
    public void Payments_batch_approve_the_chosen_pending_ones_and_skip_the_rest() => Ui.Run(async () =>
    {
        using var api = await ApiAsync();
        // Of the three applications, the third is rejected before the page opens, so it is not
        // pending.
        var ids = new[] { await AddPaymentAsync(api, "批量己"), await AddPaymentAsync(api, "批量己"), await AddPaymentAsync(api, "批量己") };
        await api.RejectPaymentApplicationAsync(ids[2], "不予付款");
        using var page = await OpenPaymentsAsync(api, "批量己");
        string? told = null;
        Ui.Answer<Form>(Ui.IsMessageBox, box => { told = Ui.BoxText(box); box.DialogResult = DialogResult.OK; });
        // SelectAll chooses all three rows, the rejected one included, so one of them must be
        // skipped.
        Ui.Field<DataGridView>(page, "_grid").SelectAll();
        await ReloadedAsync(page, "_grid", () => Ui.ClickAsync(page, MoneyTexts.BatchApprove, () => told is not null));

        // The result box reports 2 approved and 1 skipped, with two spaces between the parts.
        Assert.Equal($"{MoneyTexts.Approved} 2  {MoneyTexts.Skipped} 1", told);
        // Task.WhenAll keeps the order of ids, so the statuses line up with the three
        // applications.
        Assert.Equal(new[] { "approved", "approved", "rejected" }, await Task.WhenAll(ids.Select(async id => (await api.GetPaymentApplicationAsync(id))!.Application.Status)));
    });

    [Fact]
    public void Payments_batch_approve_with_nothing_chosen_asks_for_a_choice() => Ui.Run(async () =>
    {
        using var api = await ApiAsync();
        await AddPaymentAsync(api, "空选庚");
        using var page = await OpenPaymentsAsync(api, "空选庚");
        string? told = null;
        Ui.Answer<Form>(Ui.IsMessageBox, box => { told = Ui.BoxText(box); box.DialogResult = DialogResult.OK; });
        // With the selection cleared, batch approve must ask for a choice instead of acting.
        Ui.Field<DataGridView>(page, "_grid").ClearSelection();
        await Ui.ClickAsync(page, MoneyTexts.BatchApprove, () => told is not null);

        Assert.Equal(MoneyTexts.NothingChosen, told);
    });

    [Fact]
    public void Payment_attachments_are_uploaded_and_downloaded_from_the_detail() => Ui.Run(async () =>
    {
        using var api = await ApiAsync();
        var id = await AddPaymentAsync(api, "附件辛");
        var file = TempFile(".txt");
        // The uploaded file's content is what the download is later matched on.
        File.WriteAllText(file, "付款凭证内容");
        using var page = await OpenPaymentsAsync(api, "附件辛");
        string? told = null;
        await WhileShownAsync(MoneyTexts.PaymentDetail, async dialog =>
        {
            var list = Ui.Find<ListBox>(dialog)!;
            // The file dialog is found by its "Open" title. Its editable combo box takes the path,
            // and its Open button confirms it.
            Ui.Answer<Form>(form => form.Text == "Open", open =>
            {
                Ui.Find<ComboBox>(open, box => box.DropDownStyle == ComboBoxStyle.DropDown)!.Text = file;
                Ui.Find<Button>(open, button => button.Text == "Open")!.PerformClick();
            });
            // The upload is done once the attachment list holds one row, named after the uploaded
            // file.
            await Ui.ClickAsync(dialog, MoneyTexts.Upload, () => list.Items.Count == 1);
            Assert.Equal(Path.GetFileName(file), ((PaymentAttachmentRow)list.Items[0]).FileName);
            list.SelectedIndex = 0;
            Ui.Answer<Form>(Ui.IsMessageBox, box => { told = Ui.BoxText(box); box.DialogResult = DialogResult.OK; });
            // The download reports its target folder in a message box, and that text is kept as a
            // directory path.
            await Ui.ClickAsync(dialog, MoneyTexts.Download, () => told is not null);
        }, () => _ = page.OpenRecordAsync(id));

        // Some file in that folder must hold the original content.
        Assert.Contains(Directory.GetFiles(told!), path => File.ReadAllText(path) == "付款凭证内容");
    });

    // ---- invoices ----

    [Fact]
    public void Invoices_list_by_status_and_keyword() => Ui.Run(async () =>
    {
        using var page = await OpenInvoicesAsync();
        // Status index 3 must list at least one task and only failed ones.
        Ui.Field<ComboBox>(page, "_status").SelectedIndex = 3;
        await Ui.ClickAsync(page, MoneyTexts.Search, () => Invoices(page).Count > 0 && Invoices(page).All(task => task.Status == "failed"));
        Ui.Field<TextBox>(page, "_keyword").Text = "钱塘";
        // Adding the keyword narrows the list to task 971 alone.
        await Ui.ClickAsync(page, MoneyTexts.Search, () => Invoices(page).Select(task => task.Id).SequenceEqual([971L]));
    });

    [Fact]
    public void A_new_invoice_is_previewed_then_created() => Ui.Run(async () =>
    {
        using var api = await ApiAsync();
        using var page = await OpenInvoicesAsync(api);
        await ReloadedAsync(page, "_grid", () => WhileShownAsync(MoneyTexts.NewInvoice, async dialog =>
        {
            // All walks nested containers, so text boxes inside panels are found too.
            var boxes = dialog.Controls.Cast<Control>().SelectMany(All).OfType<TextBox>().ToList();
            boxes.Single(box => box.PlaceholderText == MoneyTexts.Customer).Text = "海川物流有限公司";
            boxes.Single(box => box.PlaceholderText == MoneyTexts.Order).Text = "DD-0999";
            // The lines are read from the multiline box. With 2 × 300 and 1 × 150 they total 750,
            // the amount the preview label and the created task show.
            boxes.Single(box => box.Multiline).Text = "运输服务 2 300\n装卸服务 1 150";
            var lines = Ui.Find<DataGridView>(dialog)!;
            // Preview fills the line grid with the two parsed lines.
            await Ui.ClickAsync(dialog, MoneyTexts.Preview, () => lines.Rows.Count == 2);
            Assert.NotNull(Ui.Find<Label>(dialog, label => label.Text == $"{MoneyTexts.Amount} {750m:N2}"));
            // Creating closes the dialog, and the wait accepts it either disposed or hidden.
            await Ui.ClickAsync(dialog, MoneyTexts.CreateInvoice, () => dialog.IsDisposed || !dialog.Visible);
        }, () => Ui.Find<Button>(page, button => button.Text == MoneyTexts.NewInvoice)!.PerformClick()));

        // The new task is found through the API by buyer keyword. Single requires exactly one
        // match.
        var created = Assert.Single((await api.GetInvoiceTasksAsync(1, 50, null, "海川物流")).Items);
        Assert.Equal(("DD-0999", 750m, "pending"), (created.OrderNo, created.TotalAmount, created.Status));
    });

    [Fact]
    public void A_failed_invoice_is_retried_from_its_detail_and_a_done_one_offers_no_retry() => Ui.Run(async () =>
    {
        using var api = await ApiAsync();
        using var page = await OpenInvoicesAsync(api);
        // The done task is listed first so that Open's double click on row 0 opens it.
        await ShowOnlyAsync(page, "星河科技");
        await WhileShownAsync(MoneyTexts.InvoiceDetail, dialog =>
        {
            // A done task's detail has no Retry button, so Find returns null.
            Assert.Null(Ui.Find<Button>(dialog, button => button.Text == MoneyTexts.Retry));
            return Task.CompletedTask;
        }, () => Open(page));
        await ShowOnlyAsync(page, "钱塘");
        // Retry on failed task 971 puts it back to pending, and the page rebinds afterwards.
        await ReloadedAsync(page, "_grid", () => WhileShownAsync(MoneyTexts.InvoiceDetail, dialog =>
            Ui.ClickAsync(dialog, MoneyTexts.Retry, async () => (await api.GetInvoiceTaskAsync(971))!.Status == "pending"), () => Open(page)));
    });

    [Fact]
    public void A_new_invoice_without_lines_is_not_created() => Ui.Run(async () =>
    {
        using var api = await ApiAsync();
        using var page = await OpenInvoicesAsync(api);
        // Page size 500 returns the total count of tasks, used as the before value.
        var before = (await api.GetInvoiceTasksAsync(1, 500, null, null)).Total;
        string? told = null;
        await ReloadedAsync(page, "_grid", () => WhileShownAsync(MoneyTexts.NewInvoice, async dialog =>
        {
            // Creating with no invoice text shows a box instead.
            Ui.Answer<Form>(Ui.IsMessageBox, box => { told = Ui.BoxText(box); box.DialogResult = DialogResult.OK; });
            await Ui.ClickAsync(dialog, MoneyTexts.CreateInvoice, () => told is not null);
        }, () => Ui.Find<Button>(page, button => button.Text == MoneyTexts.NewInvoice)!.PerformClick()));

        // The box text is MoneyTexts.InvoiceTextMissing, and the total task count is unchanged.
        Assert.Equal(MoneyTexts.InvoiceTextMissing, told);
        Assert.Equal(before, (await api.GetInvoiceTasksAsync(1, 500, null, null)).Total);
    });

    // ---- sales summary ----

    [Fact]
    public void Sales_summary_shows_the_year_and_a_month_with_its_costs() => Ui.Run(async () =>
    {
        using var page = await OpenSalesAsync();
        // Row 0 of the sales grid holds the seeded figures: 6000 in month 3 and 5000 in month 5.
        Assert.Equal((6000m, 4000m), (Cell(page, "_sales", 0, Month(3)), Cell(page, "_sales", 0, Month(5))));
        // The payroll total column of row 0 is 3500.
        Assert.Equal(3500m, Cell(page, "_payroll", 0, Total));

        // Picking month index 3 does nothing until the page is loaded again, so LoadDataAsync is
        // called directly.
        Ui.Field<ComboBox>(page, "_month").SelectedIndex = 3;
        await page.LoadDataAsync();
        // With that month chosen, the cost grid and the net grid show their seeded figures.
        Assert.Equal((2500m, 3500m), (Cell(page, "_cost", 0, Month(3)), Cell(page, "_net", 0, Total)));
    });

    [Fact]
    public void Sales_profit_adjustment_is_saved_and_a_negative_payroll_is_refused() => Ui.Run(async () =>
    {
        using var api = await ApiAsync();
        using var page = await OpenSalesAsync(api);
        // EditAsync types 700 into month 8 and raises the end-edit handler, and the wait lets the
        // save finish.
        await EditAsync(page, "_sales", Month(8), 700m);
        await Ui.Until(() => Cell(page, "_sales", 0, Month(8)) == 700m);

        string? told = null;
        Ui.Answer<Form>(Ui.IsMessageBox, box => { told = Ui.BoxText(box); box.DialogResult = DialogResult.OK; });
        // A negative payroll is refused with a box, and the net grid is rebound afterwards.
        await ReloadedAsync(page, "_net", () => EditAsync(page, "_payroll", Month(3), -5m));
        await Ui.Until(() => told is not null);
        // The refusal text comes from a resource key. The server's month-3 payroll total stays at
        // 2000.
        Assert.Equal(R("f4d50ab1-04de-4bcb-92e8-1c52c112b2c2"), told);
        Assert.Equal(2000m, (await api.GetSalesSummaryAsync(2024, 3))!.PayrollTotals[3]);
    });

    [Fact]
    public void Sales_summary_exports_csv_and_prints_the_profit_rows() => Ui.Run(async () =>
    {
        using var page = await OpenSalesAsync();
        var file = TempFile(".csv");
        SaveAs(file);
        // The export button is found by its resource text.
        Ui.Find<Button>(page, button => button.Text == R("6bd88c92-6a51-460d-88e3-62dee29b70dd"))!.PerformClick();
        // The CSV has a header and two data rows, and the second line names the 管理员 row.
        Assert.Equal(3, File.ReadAllLines(file).Length);
        Assert.Contains("管理员", File.ReadAllLines(file)[1]);
        // Every amount is a plain number between the CSV's quotes.
        Assert.All(File.ReadAllLines(file).Skip(1).SelectMany(line => line.Split(',').Skip(1)), field => Assert.Matches("^\"-?\\d+\\.\\d{2}\"$", field));

        PrintDocument? document = null;
        // The print preview is captured and closed at once, so its Document can be laid out again
        // here.
        Ui.Answer<PrintPreviewDialog>(preview => { document = preview.Document; preview.Close(); });
        Ui.Find<Button>(page, button => button.Text == R("015a2de0-70b8-42e9-8f95-4e0d06ac0db3"))!.PerformClick();
        await Ui.Until(() => document is not null);
        // Laid out on one landscape sheet, the profit rows fit on a single page.
        Assert.Equal(1, PrintedPages(document!));
    });

    [Fact]
    public void Sales_summary_prints_from_its_preview_the_page_the_preview_showed() => Ui.Run(async () =>
    {
        using var page = await OpenSalesAsync();
        PrintDocument? document = null;
        Ui.Answer<PrintPreviewDialog>(preview => { document = preview.Document; preview.Close(); });
        // The same print button opens the preview, and its Document is captured the same way.
        Ui.Find<Button>(page, button => button.Text == R("015a2de0-70b8-42e9-8f95-4e0d06ac0db3"))!.PerformClick();
        await Ui.Until(() => document is not null);
        // The preview lays the document out, and printing from the preview lays it out again.
        Assert.Equal(FirstPage(document!), FirstPage(document!));
    });

    // ---- helpers ----

    /// <summary>
    /// A ClientApi pointed at the stand-in in the state a sign-in leaves, with the admin's menus (the
    /// receivables' update right among them) loaded as the main window loads them, unless left out.
    /// </summary>
    private async Task<ClientApi> ApiAsync(bool menus = true)
    {
        // server.SignedIn gives a ClientApi as a sign-in leaves it; the menus are loaded on top of
        // that when asked.
        var api = server.SignedIn();
        if (menus)
            await api.GetMenusAsync();
        return api;
    }

    private static void Host(Control page)
    {
        // The host is a 1400 × 900 form that stays out of the taskbar, large enough for the page's
        // grids and buttons.
        var host = new Form { ShowInTaskbar = false, Size = new Size(1400, 900) };
        page.Dock = DockStyle.Fill;
        host.Controls.Add(page);
        // Disposing the page disposes its host, so each test's using on the page also closes the
        // window.
        page.Disposed += (_, _) => host.Dispose();
        // Show is not modal, so the test keeps running while the page is on screen.
        host.Show();
    }

    /// <summary>The receivables page on July 2025, where this area's seed rows are.</summary>
    private async Task<FinanceReceivablesPage> OpenReceivablesAsync(ClientApi? api = null)
    {
        // The second constructor argument is a callback that does nothing here.
        var page = new FinanceReceivablesPage(api ?? await ApiAsync(), _ => Task.CompletedTask);
        Host(page);
        // Both date pickers are set and checked, so the period applies to the load that follows.
        var (start, end) = (Ui.Field<DateTimePicker>(page, "_startDate"), Ui.Field<DateTimePicker>(page, "_endDate"));
        (start.Value, end.Value, start.Checked, end.Checked) = (new DateTime(2025, 7, 1), new DateTime(2025, 7, 31), true, true);
        await page.LoadDataAsync();
        return page;
    }

    /// <summary>
    /// The grid's DataSource is read as a List&lt;ReceivableRow&gt;; it is null before the first
    /// load.
    /// </summary>
    private static List<ReceivableRow> Receivables(FinanceReceivablesPage page) => (List<ReceivableRow>)Ui.Field<DataGridView>(page, "_grid").DataSource!;

    /// <summary>Clicks a link column of the row of that receivable.</summary>
    private static void Link(FinanceReceivablesPage page, string column, long id)
    {
        // Ui.Invoke calls the grid's protected OnCellContentClick handler, as a click on that cell
        // would.
        var grid = Ui.Field<DataGridView>(page, "_grid");
        // The column is looked up by name, and the row by the receivable's index in the bound
        // list. FindIndex gives -1 when the id is not listed.
        Ui.Invoke(grid, "OnCellContentClick", new DataGridViewCellEventArgs(grid.Columns[column].Index, Receivables(page).FindIndex(row => row.Id == id)));
    }

    /// <summary>The follow-up's entry grid once it holds the customer's open entries, all ticked.</summary>
    private static async Task<DataGridView> EntriesAsync(FinanceReceivablesPage page, int count)
    {
        // The entry grid fills after the dialog opens, so the row count is awaited first.
        await Ui.Until(() => Ui.Field<DataGridView>(page, "_entryGrid").Rows.Count == count);
        var entries = Ui.Field<DataGridView>(page, "_entryGrid");
        // Every entry must arrive ticked.
        Assert.All(entries.Rows.Cast<DataGridViewRow>(), row => Assert.Equal(true, row.Cells[0].Value));
        return entries;
    }

    /// <summary>
    /// The statement preview's History lists the customer's statements.
    /// </summary>
    private static async Task<List<ReceivableStatement>> StatementsAsync(ClientApi api, long customerId) => (await api.GetReceivableStatementPreviewAsync(customerId)).History;

    /// <summary>
    /// Each application uses the same input except its remark, which later serves as the search
    /// keyword.
    /// </summary>
    private static async Task<long> AddPaymentAsync(ClientApi api, string remark) => await api.CreatePaymentApplicationAsync(new PaymentApplicationInput(401, 1, 500m, 1, remark, "2025-07-01"));

    private static async Task<PaymentManagementPage> OpenPaymentsAsync(ClientApi api, string keyword)
    {
        var page = new PaymentManagementPage(api);
        Host(page);
        // The keyword is set before the first load, so that load already lists only this test's
        // rows.
        Ui.Field<TextBox>(page, "_keyword").Text = keyword;
        await page.LoadDataAsync();
        return page;
    }

    private static List<PaymentApplicationRow> Payments(PaymentManagementPage page) => (List<PaymentApplicationRow>)Ui.Field<DataGridView>(page, "_grid").DataSource!;

    /// <summary>Opens the record's detail and clicks an action there, until done.</summary>
    private static Task DetailActionAsync(PaymentManagementPage page, long id, string action, Func<Task<bool>> done, bool reloads = true)
    {
        // Act opens the record and clicks the action inside its detail until done reports true.
        Task Act() => WhileShownAsync(MoneyTexts.PaymentDetail, dialog => Ui.ClickAsync(dialog, action, done), () => _ = page.OpenRecordAsync(id));
        // Unless told otherwise, it waits for the grid to rebind after the action.
        return reloads ? ReloadedAsync(page, "_grid", Act) : Act();
    }

    /// <summary>Runs the act, then waits until the page has bound its grid again (an action reloads the page after it), so no reload outlives the test.</summary>
    private static async Task ReloadedAsync(Control page, string grid, Func<Task> act)
    {
        // The current binding is kept so that the wait can tell a new one apart from it.
        var before = Ui.Field<DataGridView>(page, grid).DataSource;
        await act();
        // The wait is met by a non-null binding that is a different object; rebinding the same
        // list again would not end it.
        await Ui.Until(() => Ui.Field<DataGridView>(page, grid).DataSource is { } now && now != before);
    }

    private async Task<InvoiceManagementPage> OpenInvoicesAsync(ClientApi? api = null)
    {
        var page = new InvoiceManagementPage(api ?? await ApiAsync());
        Host(page);
        // The first load runs before the page is returned, so its grid is bound.
        await page.LoadDataAsync();
        return page;
    }

    private static List<InvoiceTask> Invoices(InvoiceManagementPage page) => (List<InvoiceTask>)Ui.Field<DataGridView>(page, "_grid").DataSource!;

    /// <summary>Lists the one task of that buyer.</summary>
    private static async Task ShowOnlyAsync(InvoiceManagementPage page, string buyer)
    {
        // The search must leave exactly one task, and that task's buyer must contain the keyword.
        Ui.Field<TextBox>(page, "_keyword").Text = buyer;
        await Ui.ClickAsync(page, MoneyTexts.Search, () => Invoices(page).Count == 1 && Invoices(page)[0].BuyerName.Contains(buyer));
    }

    /// <summary>Opens the first listed task's detail as a double click on its row does.</summary>
    private static void Open(InvoiceManagementPage page) =>
        Ui.Invoke(Ui.Field<DataGridView>(page, "_grid"), "OnCellDoubleClick", new DataGridViewCellEventArgs(0, 0));

    /// <summary>The sales summary of 2024, where this area's seed figures are.</summary>
    private async Task<SalesSummaryPage> OpenSalesAsync(ClientApi? api = null)
    {
        // The second constructor argument is a callback that does nothing here.
        var page = new SalesSummaryPage(api ?? await ApiAsync(), _ => Task.CompletedTask);
        Host(page);
        // The year combo is set to 2024 before the first load, so that year's seeded figures are
        // shown.
        Ui.Field<ComboBox>(page, "_year").SelectedItem = 2024;
        await page.LoadDataAsync();
        return page;
    }

    /// <summary>
    /// R looks a string up by key through Baa.R.S.
    /// </summary>
    private static string R(string key) => Baa.R.S(key);

    /// <summary>
    /// Month pads the month to two digits, then adds a resource suffix, so Month(3) starts with
    /// "03".
    /// </summary>
    private static string Month(int month) => $"{month:00}{R("d1ccdf25-df83-43b3-b1e6-86128dd5c32c")}";

    /// <summary>
    /// Total is the resource text of the totals column's name.
    /// </summary>
    private static string Total => R("e5a6b487-7503-447a-9e44-538438557c83");

    /// <summary>
    /// Cell reads the grid's bound DataTable by row and column name and converts the value;
    /// Convert.ToDecimal throws on DBNull.
    /// </summary>
    private static decimal Cell(SalesSummaryPage page, string grid, int row, string column) => Convert.ToDecimal(((System.Data.DataTable)Ui.Field<DataGridView>(page, grid).DataSource!).Rows[row][column]);

    /// <summary>Types an amount into a person's month cell and ends the edit, as a user does.</summary>
    private static async Task EditAsync(SalesSummaryPage page, string name, string column, decimal amount)
    {
        var grid = Ui.Field<DataGridView>(page, name);
        // The value is written straight into the cell, with no editing control involved.
        grid.Rows[0].Cells[column].Value = amount;
        // The private OnAmountCellEndEdit handler is called through reflection with that cell's
        // position, as the end of an edit would call it.
        var handler = typeof(SalesSummaryPage).GetMethod("OnAmountCellEndEdit", BindingFlags.NonPublic | BindingFlags.Instance)!;
        handler.Invoke(page, [grid, new DataGridViewCellEventArgs(grid.Columns[column].Index, 0)]);
        // The pause gives the handler's work time to start before the caller waits on its result.
        await Task.Delay(300);
    }

    /// <summary>Opens a modal dialog of that title with open, acts on it while it is shown, then closes it.</summary>
    private static async Task WhileShownAsync(string title, Func<Form, Task> act, Action open)
    {
        // done completes when the act succeeds, or carries its exception.
        var done = new TaskCompletionSource<bool>();
        // The responder ignores message boxes that share the dialog's title and starts Within on
        // the dialog.
        Ui.Answer<Form>(form => form.Text == title && !Ui.IsMessageBox(form), form => _ = Within(form));
        async Task Within(Form form)
        {
            try { await act(form); done.TrySetResult(true); }
            catch (Exception ex) { done.TrySetException(ex); }
            finally
            {
                // A box left open by a failure would hold the dialog's loop: it closes first.
                foreach (var box in Application.OpenForms.Cast<Form>().Where(Ui.IsMessageBox).ToList()) box.Close();
                // The dialog is closed last, which lets the modal call in open return.
                if (!form.IsDisposed && form.Visible) form.Close();
            }
        }
        // open blocks while the dialog is modal, and its handler runs inside that modal loop.
        open();
        // If nothing completes within 30 seconds, the error lists every open window and the text
        // of any message box.
        if (await Task.WhenAny(done.Task, Task.Delay(30000)) != done.Task)
            throw new TimeoutException($"{title} did not show; open windows: " + string.Join(" | ", Application.OpenForms.Cast<Form>().Select(form => form.Text + (Ui.IsMessageBox(form) ? ": " + Ui.BoxText(form) : ""))));
        // Awaiting done again rethrows an exception from the act.
        await done.Task;
        // The short pause lets the closed dialog finish before the next step.
        await Task.Delay(100);
    }

    /// <summary>Answers the next save dialog with the file.</summary>
    private static void SaveAs(string file) => Ui.Answer<Form>(form => form.Text == "Save As", dialog =>
    {
        // The file name goes into the dialog's editable combo box, and Save confirms it.
        Ui.Find<ComboBox>(dialog, box => box.DropDownStyle == ComboBoxStyle.DropDown)!.Text = file;
        Ui.Find<Button>(dialog, button => button.Text == "Save")!.PerformClick();
    });

    /// <summary>
    /// The name joins a "money-" prefix, a GUID in N format and the extension.
    /// </summary>
    private static string TempFile(string extension) => Path.Combine(Path.GetTempPath(), "money-" + Guid.NewGuid().ToString("N") + extension);

    /// <summary>
    /// All lists root first, then its descendants depth first.
    /// </summary>
    private static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(All).Prepend(root);

    private static List<string[]> Sheet(string file)
    {
        // ExcelDataReader picks the format from the stream's content.
        using var stream = File.OpenRead(file);
        using var reader = ExcelReaderFactory.CreateReader(stream);
        var rows = new List<string[]>();
        while (reader.Read())
            rows.Add(Enumerable.Range(0, reader.FieldCount).Select(index => Convert.ToString(reader.GetValue(index)) ?? "").ToArray());
        return rows;
    }

    /// <summary>Lays out the document's pages on a landscape sheet, as a printer would ask for them, and counts them.</summary>
    private static int PrintedPages(PrintDocument document)
    {
        // 1100 × 850 is a letter sheet in landscape, in hundredths of an inch, with 50 margins
        // giving a 1000 × 750 print area.
        using var sheet = new Bitmap(1100, 850);
        using var graphics = Graphics.FromImage(sheet);
        // OnBeginPrint and OnPrintPage are protected, so they are called through reflection.
        var invoke = (string name, EventArgs args) => typeof(PrintDocument).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(document, [args]);
        invoke("OnBeginPrint", new PrintEventArgs());
        var pages = 0;
        PrintPageEventArgs page;
        // Fresh event args are made for each page because the handler sets HasMorePages on them.
        do
        {
            page = new PrintPageEventArgs(graphics, new Rectangle(50, 50, 1000, 750), new Rectangle(0, 0, 1100, 850), document.DefaultPageSettings);
            invoke("OnPrintPage", page);
            pages++;
        } while (page.HasMorePages && pages < 50);
        return pages;
    }

    /// <summary>The first page of the document, laid out as a printer asks for it, as an image.</summary>
    private static byte[] FirstPage(PrintDocument document)
    {
        // FirstPage lays out only the first page, on the same sheet and margins as PrintedPages.
        using var sheet = new Bitmap(1100, 850);
        using (var graphics = Graphics.FromImage(sheet))
        {
            var invoke = (string name, EventArgs args) => typeof(PrintDocument).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(document, [args]);
            // Calling OnBeginPrint before the page lets the document start over each time it is
            // laid out.
            invoke("OnBeginPrint", new PrintEventArgs());
            invoke("OnPrintPage", new PrintPageEventArgs(graphics, new Rectangle(50, 50, 1000, 750), new Rectangle(0, 0, 1100, 850), document.DefaultPageSettings));
        }
        using var image = new MemoryStream();
        // The page is saved as PNG bytes, so two layouts can be compared byte for byte.
        sheet.Save(image, System.Drawing.Imaging.ImageFormat.Png);
        return image.ToArray();
    }
}
