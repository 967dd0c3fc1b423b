/*
 * Drives the ticket page, the main window's pools, the ticket type manager and the case writing
 * page against the server that the class fixture starts for this class. Every test runs inside
 * Run. Pages are built with a signed-in ClientApi and the session user the server gives, then
 * hosted and loaded. Private handlers are invoked through InvokeAsync and private fields are read
 * through Field. Modal dialogs are answered by callbacks registered before the step that opens
 * them. Each test ends by checking the page's grids or by reading the stored record back through a
 * fresh signed-in client.
 */
using System.Text.Json.Nodes;
using static IntegratedManagement.Client.Tests.ArchiveUi;

namespace IntegratedManagement.Client.Tests;

/// <summary>
/// The ticket pages against the stand-in: each page is made as the main window makes it,
/// on the one UI thread, and its dialogs are answered as a user would.
/// </summary>
[Collection("WinForms")]
public sealed class TicketPagesTests(StandInServer server) : IClassFixture<StandInServer>
{
    // ---- the ticket list ----

    [Fact]
    public void The_page_lists_tickets_filters_them_and_opens_the_routed_one() => Run(async () =>
    {
        // The route's aeF value picks the ticket to select on load. The list still holds other
        // tickets such as 7102, and the selected ticket's sub-tickets load with it.
        using var page = await OpenAsync("tickets?aeF=7101");

        Assert.Contains(Field<IReadOnlyList<TicketListItem>>(page, "_items"), item => item.Id == 7102);
        Assert.Equal(7101L, Field<long?>(page, "_selectedId"));
        Assert.Contains(Subs(page), sub => sub.Id == 7201);
        // Choosing a type only changes the combo. The list reloads when LoadTicketsAsync is
        // invoked, and 7102 is then filtered out.
        Field<ComboBox>(page, "_ticketTypeFilter").SelectedItem = Field<ComboBox>(page, "_ticketTypeFilter").Items.Cast<object>().Single(item => item.ToString() == "代理记账年报");
        await InvokeAsync(page, "LoadTicketsAsync");
        Assert.DoesNotContain(Field<IReadOnlyList<TicketListItem>>(page, "_items"), item => item.Id == 7102);
    });

    [Fact]
    public void A_sub_ticket_route_opens_its_parent() => Run(async () =>
    {
        // The BDu value names a sub-ticket, and the page selects its parent ticket, 7103.
        using var page = await OpenAsync("tickets?BDu=7205");

        Assert.Equal(7103L, Field<long?>(page, "_selectedId"));
    });

    // ---- creating ----

    [Fact]
    public void A_new_ticket_is_stored_with_its_first_sub_ticket() => Run(async () =>
    {
        using var page = await OpenAsync("tickets");
        // The ids before creation let the new ticket be found as the one id not seen before,
        // whatever id the server gives it.
        var before = Field<IReadOnlyList<TicketListItem>>(page, "_items").Select(item => item.Id).ToList();
        // Registered before CreateTicketAsync, since the dialog opens modally inside that call.
        // The answer sets the number field, fills the box whose MaxLength is 200 and saves.
        Answer<TicketCreateDialog>(dialog =>
        {
            Find<NumericUpDown>(dialog, _ => true)!.Value = 12;
            Find<TextBox>(dialog, box => box.MaxLength == 200)!.Text = "新建年报";
            Find<Button>(dialog, button => button.Text == "保存")!.PerformClick();
        });
        await InvokeAsync(page, "CreateTicketAsync");
        var created = Field<IReadOnlyList<TicketListItem>>(page, "_items").Single(item => !before.Contains(item.Id));

        // Opening the new ticket loads its sub-tickets; the single one carries the name typed in
        // the dialog.
        await InvokeAsync(page, "OpenTicketAsync", created.Id, null);

        Assert.Equal(new[] { "新建年报" }, Subs(page).Select(sub => sub.Name));
    });

    [Fact]
    public void A_sub_ticket_is_added_from_the_detail_and_one_without_a_name_is_refused() => Run(async () =>
    {
        var page = await OpenTicketAsync(7101);
        var error = "";
        // One dialog session first saves an empty name and records whether the visible error label
        // appears, then fills a name and saves again. error stays "none" if the label never
        // showed.
        Answer<TicketSubCreateDialog>(dialog =>
        {
            Find<TextBox>(dialog, _ => true)!.Text = "";
            Find<Button>(dialog, button => button.Text == "保存")!.PerformClick();
            error = Find<Label>(dialog, label => label.Visible && label.Text == "请填写工单名称")?.Text ?? "none";
            Find<TextBox>(dialog, _ => true)!.Text = "补充子工单";
            Find<Button>(dialog, button => button.Text == "保存")!.PerformClick();
        });
        // The click opens the dialog, and the save goes on after it, so the test polls the
        // sub-ticket grid until the new name arrives.
        Find<Button>(page, button => button.Text == "新建子工单")!.PerformClick();

        await Until(() => Subs(page).Any(sub => sub.Name == "补充子工单"));
        Assert.Equal("请填写工单名称", error);
    });

    [Fact]
    public void A_ticket_without_a_customer_number_is_refused_in_the_dialog() => Run(async () =>
    {
        using var page = await OpenAsync("tickets");
        // The total before the attempt must be unchanged after the refused save and the Close,
        // which shows that nothing was stored.
        var total = Field<long>(page, "_total");
        var error = "";
        Answer<TicketCreateDialog>(dialog =>
        {
            Find<Button>(dialog, button => button.Text == "保存")!.PerformClick();
            error = Find<Label>(dialog, label => label.Visible && label.Text == "请填写客户编号")?.Text ?? "none";
            dialog.Close();
        });
        await InvokeAsync(page, "CreateTicketAsync");

        Assert.Equal("请填写客户编号", error);
        Assert.Equal(total, Field<long>(page, "_total"));
    });

    // ---- the sub-ticket steps ----

    [Fact]
    public void Receiving_and_withdrawing_change_the_sub_ticket() => Run(async () =>
    {
        using var page = await OpenAsync("tickets?aeF=7101");
        // Each step acts on the sub-ticket held in the page's selection field, so that field is
        // set before each call.
        Select(page, 7201);
        await InvokeAsync(page, "ReceiveOrWithdrawAsync", baa.dvb.alt());
        var received = Subs(page).Single(sub => sub.Id == 7201);
        Assert.Equal((1L, "pending"), (received.AssigneeId, received.Status));

        Select(page, 7202);
        // The reason prompt is found by its title. Its box is filled and its accept button
        // pressed, and a finished task is returned since nothing is awaited.
        Answer(form => form.Text == baa.dvb.BDi(), form =>
        {
            Find<TextBox>(form, _ => true)!.Text = "资料不全";
            ((Button)form.AcceptButton!).PerformClick();
            return Task.CompletedTask;
        });
        await InvokeAsync(page, "ReceiveOrWithdrawAsync", baa.dvb.Bdg());
        var withdrawn = Subs(page).Single(sub => sub.Id == 7202);
        // The withdrawal moves the sub-ticket off assignee 7001; the test does not fix who holds
        // it next.
        Assert.NotEqual(7001L, withdrawn.AssigneeId);
        // Both steps keep the status they do not send.
        Assert.Equal("pending", withdrawn.Status);
    });

    [Fact]
    public void A_withdraw_without_a_reason_sends_nothing() => Run(async () =>
    {
        using var page = await OpenAsync("tickets?aeF=7103");
        Select(page, 7205);
        // The prompt is accepted with its box left empty. The assignee below is still 7001, so no
        // withdrawal reached the server.
        Answer(form => form.Text == baa.dvb.BDi(), form => { ((Button)form.AcceptButton!).PerformClick(); return Task.CompletedTask; });
        await InvokeAsync(page, "ReceiveOrWithdrawAsync", baa.dvb.Bdg());

        Assert.Equal(7001L, Subs(page).Single(sub => sub.Id == 7205).AssigneeId);
    });

    [Fact]
    public void Completing_sends_the_completion_values_and_files() => Run(async () =>
    {
        // A unique temporary file name keeps the attachment apart on the server, where the check
        // below finds it by file name.
        var file = Path.Combine(Path.GetTempPath(), "完成文件-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(file, "完成");
        using var page = await OpenAsync("tickets?aeF=7105");
        Select(page, 7207);
        Answer<TicketCompletionDialog>(dialog =>
        {
            // The file is added to the dialog's private list directly, so no file picker is
            // needed.
            Field<List<string>>(dialog, "_selectedFiles").Add(file);
            // The description, and the type's own fields (numbers and references take digits).
            foreach (var box in All(dialog).OfType<TextBox>().Where(box => box.Visible || box.Multiline)) box.Text = box.Multiline ? "已归档" : "1";
            Find<Button>(dialog, button => button.Text == "Salvează & Finalizează")!.PerformClick();
        });
        await InvokeAsync(page, "UpdateStatusAsync", baa.dvb.dJ());

        // Finished sub-tickets move to the completed grid; 7207 is looked up there with the status
        // UpdateStatusAsync was given.
        var done = ((IEnumerable<TicketSubItem>)Field<DataGridView>(page, "_completedGrid").DataSource).Single(sub => sub.Id == 7207);
        Assert.Equal(baa.dvb.dJ(), done.Status);
        // A fresh client reads the attachments back, which shows that the file was uploaded with
        // the completion.
        using var api = SignedIn();
        Assert.Contains(await api.GetTicketAttachmentsAsync(7207), attachment => attachment.FileName == Path.GetFileName(file));
    });

    [Fact]
    public void A_trademark_completion_without_items_takes_them_item_by_item() => Run(async () =>
    {
        using var page = await OpenAsync("tickets?aeF=7105");
        Select(page, 7210);
        var items = new List<TicketTrademarkItem>();
        // Two dialogs open in turn within one call: the completion dialog, then the trademark
        // items dialog. Both answers are registered ahead of the call.
        Answer<TicketCompletionDialog>(dialog =>
        {
            foreach (var box in All(dialog).OfType<TextBox>().Where(box => box.Multiline)) box.Text = "已提交";
            Find<Button>(dialog, button => button.Text == "Salvează & Finalizează")!.PerformClick();
        });
        Answer<TrademarkItemsDialog>(dialog =>
        {
            // One row of three cells; the dialog's Items, read after accept, must hold the same
            // three values as a single record.
            Field<DataGridView>(dialog, "_grid").Rows.Add("35", "800", "广告");
            ((Button)dialog.AcceptButton!).PerformClick();
            items.AddRange(dialog.Items);
        });
        await InvokeAsync(page, "UpdateStatusAsync", baa.dvb.dJ());

        Assert.Equal([new TicketTrademarkItem("35", "800", "广告")], items);
        Assert.Contains((IEnumerable<TicketSubItem>)Field<DataGridView>(page, "_completedGrid").DataSource, sub => sub.Id == 7210);
    });

    [Fact]
    public void Completing_a_sub_ticket_without_a_type_is_refused() => Run(async () =>
    {
        using var page = await OpenAsync("tickets?aeF=7105");
        Select(page, 7209);
        var texts = new List<string>();
        // The message box is answered with OK and its text kept; exactly one message is expected.
        AnswerMessageText(texts);
        await InvokeAsync(page, "UpdateStatusAsync", baa.dvb.dJ());

        Assert.Equal([baa.dvb.BdI()], texts);
        // 7209 stays pending in the open grid, so the refused completion changed nothing.
        Assert.Contains(Subs(page), sub => sub.Id == 7209 && sub.Status == "pending");
    });

    [Fact]
    public void A_start_awaiting_approval_is_approved_and_another_rejected_from_its_card() => Run(async () =>
    {
        var page = await OpenTicketAsync(7102);
        // A fixed deadline with both date and time. The stored Deadline must equal it exactly, so
        // both pickers are filled.
        var deadline = new DateTime(2027, 1, 15, 17, 30, 0);
        Answer<TicketReviewDialog>(dialog =>
        {
            Field<DateTimePicker>(dialog, "_deadlineDate").Value = deadline.Date;
            Field<DateTimePicker>(dialog, "_deadlineTime").Value = deadline;
            // The dialog's button is found by the same text as the card button that opens it.
            Find<Button>(dialog, button => button.Text == baa.dvb.aey())!.PerformClick();
        });
        CardButton(page, "章程变更", baa.dvb.aey())!.PerformClick();
        // The wait needs both changes: the 章程变更 card loses that button, and the 股东变更 card shows
        // its own button.
        await Until(() => CardButton(page, "股东变更", baa.dvb.alz()) is not null && CardButton(page, "章程变更", baa.dvb.aey()) is null);
        Answer<TicketReviewDialog>(dialog =>
        {
            Find<TextBox>(dialog, box => box.Multiline)!.Text = "资料不全";
            Find<Button>(dialog, button => button.Text == baa.dvb.alz())!.PerformClick();
        });
        CardButton(page, "股东变更", baa.dvb.alz())!.PerformClick();
        // The rejection has landed once the 股东变更 card no longer offers its button and its title
        // label is still present.
        await Until(() => CardButton(page, "股东变更", baa.dvb.alz()) is null && Find<Label>(page, label => label.Text == baa.dvb.BDF() + "股东变更") is not null);

        using var api = SignedIn();
        // The sub-tickets are read back keyed by id; 7203 and 7208 are the two that the cards
        // acted on.
        var subs = (await api.GetTicketAsync(7102)).SubTickets.ToDictionary(sub => sub.Id);
        // Approving names the next handler and the deadline; rejecting keeps the reason.
        Assert.Equal((7002L, deadline), (subs[7203].AssigneeId!.Value, subs[7203].Deadline!.Value));
        Assert.NotNull(subs[7203].ReviewTime);
        Assert.Equal("资料不全", subs[7208].RejectionReason);
    });

    [Fact]
    public void Completed_sub_tickets_show_as_finished_and_are_confirmed_or_returned_from_their_cards() => Run(async () =>
    {
        // In a window this narrow the finished cards stand in one column.
        var page = await OpenTicketAsync(7106, 1180);
        // The count labels are matched by their full text, so both the caption and the number must
        // agree.
        Assert.NotNull(Find<Label>(page, label => label.Text == "未完成子工单：0"));
        Assert.NotNull(Find<Label>(page, label => label.Text == "已完成子工单：2"));

        // ClickOnCard also asserts that the button lies inside the card and every section around
        // it, and that no section covers it, before it clicks.
        ClickOnCard(page, "税务登记", baa.dvb.alZ());
        // Once confirmed, its card offers the confirm no more.
        await Until(() => CardButton(page, "税务登记", baa.dvb.zs()) is not null && CardButton(page, "税务登记", baa.dvb.alZ()) is null);
        // The return prompt asks for a reason and is answered before the click that opens it.
        Answer(form => form.Text == baa.dvb.BDi(), form =>
        {
            Find<TextBox>(form, _ => true)!.Text = "缺少回执";
            ((Button)form.AcceptButton!).PerformClick();
            return Task.CompletedTask;
        });
        ClickOnCard(page, "银行开户", baa.dvb.BDi());
        // Returned, it is open again.
        await Until(() => Subs(page).Any(sub => sub.Id == 7211));

        using var api = SignedIn();
        // 7212 is the confirmed one, and the server records its ConfirmTime.
        Assert.NotNull((await api.GetTicketAsync(7106)).SubTickets.Single(sub => sub.Id == 7212).ConfirmTime);
    });

    [Fact]
    public void Splitting_makes_a_sub_ticket_per_name() => Run(async () =>
    {
        using var page = await OpenAsync("tickets?aeF=7103");
        Select(page, 7205);
        // The text alone is not enough to pick the button: it must also sit in a FlowLayoutPanel
        // and be 88 pixels wide.
        Answer<TicketSplitDialog>(dialog => Find<Button>(dialog, button => button.Text == baa.dvb.BDK() && button.Parent is FlowLayoutPanel && button.Width == 88)!.PerformClick());
        await InvokeAsync(page, "SplitTicketAsync");

        using var api = SignedIn();
        var names = (await api.GetTicketAsync(7103)).SubTickets.Select(sub => sub.Name).ToList();
        // The pieces keep the original name as their prefix and are numbered from 1, as the two
        // expected names show.
        Assert.Contains("季度申报" + baa.dvb.sC() + 1, names);
        Assert.Contains("季度申报" + baa.dvb.sC() + 2, names);
    });

    [Fact]
    public void Classifying_sets_the_type_of_the_ticket() => Run(async () =>
    {
        using var page = await OpenAsync("tickets?aeF=7105");
        using var api = SignedIn();
        // The full ticket read from the server is the argument that EditClassificationAsync takes.
        var ticket = await api.GetTicketAsync(7105);
        var before = Field<IReadOnlyList<TicketListItem>>(page, "_items").Single(item => item.Id == 7105).TypeName;
        var chosen = "";
        Answer<TicketClassificationDialog>(dialog =>
        {
            var combo = Find<ComboBox>(dialog, _ => true)!;
            // The first type whose name differs from the current one, so the final check cannot
            // pass without a change.
            combo.SelectedItem = combo.Items.Cast<TicketTypeItem>().First(type => type.Name != before);
            chosen = ((TicketTypeItem)combo.SelectedItem).Name;
            Find<Button>(dialog, button => button.Text == "保存")!.PerformClick();
        });
        await InvokeAsync(page, "EditClassificationAsync", ticket);

        Assert.Equal(chosen, Field<IReadOnlyList<TicketListItem>>(page, "_items").Single(item => item.Id == 7105).TypeName);
    });

    [Fact]
    public void A_sub_ticket_and_a_ticket_are_deleted_after_confirmation() => Run(async () =>
    {
        using var page = await OpenAsync("tickets?aeF=7104");
        Select(page, 7206);
        // Each deletion asks for confirmation in a message box, which is answered Yes just before
        // each call.
        AnswerMessage(DialogResult.Yes);
        await InvokeAsync(page, "DeleteSubTicketAsync");
        Assert.DoesNotContain(Subs(page), sub => sub.Id == 7206);

        AnswerMessage(DialogResult.Yes);
        // The ticket deleted here is the one still selected from the route, 7104.
        await InvokeAsync(page, "DeleteTicketAsync");
        Assert.DoesNotContain(Field<IReadOnlyList<TicketListItem>>(page, "_items"), item => item.Id == 7104);
    });

    // ---- attachments ----

    [Fact]
    public void An_attachment_is_uploaded_and_deleted_in_the_attachment_dialog() => Run(async () =>
    {
        var file = Path.Combine(Path.GetTempPath(), "附件-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(file, "附件内容");
        using var page = await OpenAsync("tickets?aeF=7105");
        Select(page, 7207);
        var listed = new List<string>();
        // The answer starts AttachAsync without awaiting it and returns at once, so the steps
        // below run inside the open dialog.
        Answer<TicketAttachmentDialog>(dialog => _ = AttachAsync(dialog));
        async Task AttachAsync(TicketAttachmentDialog dialog)
        {
            // The dialog lists its existing files first; waiting for that known file makes sure
            // the later checks see a loaded list.
            await Until(() => Names(dialog).Contains("归档清单.txt"));
            // The file picker's answer is registered before the upload click that opens the
            // picker.
            AnswerFile(file);
            Field<Button>(dialog, "_upload").PerformClick();
            await Until(() => Names(dialog).Contains(Path.GetFileName(file)));
            AnswerMessage(DialogResult.Yes);
            // Each attachment sits in a row with its link and buttons, so the delete button is
            // looked for only within that row.
            var row = Find<LinkLabel>(dialog, link => link.Text == Path.GetFileName(file))!.Parent!;
            Find<Button>(row, button => button.Text == baa.dvb.It())!.PerformClick();
            await Until(() => !Names(dialog).Contains(Path.GetFileName(file)));
            // The names are kept before closing, so the outer check can confirm that the existing
            // file remained.
            listed = Names(dialog);
            dialog.Close();
        }
        // Returns once AttachAsync has closed the dialog.
        await InvokeAsync(page, "ShowAttachmentsAsync", 7207L);

        Assert.Contains("归档清单.txt", listed);
        using var api = SignedIn();
        Assert.DoesNotContain(await api.GetTicketAttachmentsAsync(7207), item => item.FileName == Path.GetFileName(file));
    });

    [Fact]
    public void Completion_files_preview_a_word_document_and_open_a_pdf_in_the_web_view() => Run(async () =>
    {
        var word = Path.Combine(Path.GetTempPath(), "说明-" + Guid.NewGuid().ToString("N") + ".docx");
        // A minimal Word document with one paragraph, whose text the preview must show.
        using (var document = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Create(word, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
        {
            document.AddMainDocumentPart().Document = new DocumentFormat.OpenXml.Wordprocessing.Document(new DocumentFormat.OpenXml.Wordprocessing.Body(
                new DocumentFormat.OpenXml.Wordprocessing.Paragraph(new DocumentFormat.OpenXml.Wordprocessing.Run(new DocumentFormat.OpenXml.Wordprocessing.Text("完成说明正文")))));
        }
        var pdf = Path.ChangeExtension(word, ".pdf");
        // A bare pdf header and end marker; the check is where the web view points, not what it
        // renders.
        File.WriteAllText(pdf, "%PDF-1.4\n%%EOF\n");
        using var page = await OpenAsync("tickets?aeF=7101");
        Select(page, 7202);
        string shown = "", pdfState = "";
        // The same pattern as above: the answer starts PreviewAsync and returns while the dialog
        // stays open.
        Answer<TicketCompletionDialog>(dialog => _ = PreviewAsync(dialog));
        async Task PreviewAsync(TicketCompletionDialog dialog)
        {
            Field<List<string>>(dialog, "_selectedFiles").AddRange([word, pdf]);
            // Waited on synchronously, so the rows for the two added files exist before they are
            // searched for.
            InvokeAsync(dialog, "RefreshFiles").Wait();
            // The Word preview window is found by a title containing the file name, and its rich
            // text box holds the extracted text.
            Answer(form => form.Text.Contains(Path.GetFileName(word)), form => { shown = Find<RichTextBox>(form, _ => true)!.Text; form.Close(); return Task.CompletedTask; });
            Find<Button>(Find<LinkLabel>(dialog, link => link.Text == Path.GetFileName(word))!.Parent!, button => button.Text == "Vizualizare")!.PerformClick();
            Answer(form => form.Text == baa.dvb.aKT() + Path.GetFileName(pdf), async form =>
            {
                var status = Find<Label>(form, _ => true)!;
                // The status label is polled until its text differs from baa.dvb.aKt() or it
                // hides. A label still visible keeps its text, and otherwise the web view's source
                // address is kept.
                await Until(() => status.Text != baa.dvb.aKt() || !status.Visible);
                pdfState = status.Visible ? status.Text : Find<Microsoft.Web.WebView2.WinForms.WebView2>(form, _ => true)!.Source.AbsoluteUri;
                form.Close();
            });
            Find<Button>(Find<LinkLabel>(dialog, link => link.Text == Path.GetFileName(pdf))!.Parent!, button => button.Text == "Vizualizare")!.PerformClick();
            // pdfState starts empty, so any kept value ends the wait.
            await Until(() => pdfState.Length > 0);
            dialog.Close();
        }
        // The dialog was closed without saving, so afterwards 7202 does not have the status given
        // here.
        await InvokeAsync(page, "UpdateStatusAsync", baa.dvb.dJ());

        Assert.Equal("完成说明正文", shown);
        Assert.Equal(new Uri(pdf).AbsoluteUri, pdfState);
        Assert.Contains(Subs(page), sub => sub.Id == 7202 && sub.Status != baa.dvb.dJ());
    });

    // ---- ticket types ----

    [Fact]
    public void Ticket_types_are_listed_from_their_menu_created_edited_and_deleted() => Run(async () =>
    {
        // The window stays open for the whole test, and the ticket type manager opens through the
        // menu route below.
        var form = await OpenWindowAsync();
        var name = "类型-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        var names = new List<string>();
        // The manager is found by its title, and ManageAsync runs inside it while the menu call
        // waits.
        Answer(form => form.Text == baa.dvb.Bdc(), form => ManageAsync(form));
        async Task ManageAsync(Form manager)
        {
            var grid = Find<DataGridView>(manager, _ => true)!;
            // Reads the names from the grid's current data source on each call, so it sees every
            // reload.
            List<string> Rows() => ((IEnumerable<TicketTypeAdminRow>)grid.DataSource).Select(row => row.Name).ToList();
            names.AddRange(Rows());
            // Each editor is answered before the button that opens it; Edit fills the name box and
            // any combo still unselected.
            Answer(form => form.Text == "新建工单类型", editor => Edit(editor, name));
            Find<Button>(manager, button => button.Text == baa.dvb.It())!.PerformClick();
            await Until(() => Rows().Contains(name));
            // Makes the new row current before the edit button acts on it.
            grid.CurrentCell = grid.Rows[Rows().IndexOf(name)].Cells[0];
            Answer(form => form.Text == "编辑工单类型", editor => Edit(editor, name + "改"));
            Find<Button>(manager, button => button.Text == baa.dvb.SJ())!.PerformClick();
            await Until(() => Rows().Contains(name + "改"));
            grid.CurrentCell = grid.Rows[Rows().IndexOf(name + "改")].Cells[0];
            AnswerMessage(DialogResult.Yes);
            Find<Button>(manager, button => button.Text == baa.dvb.Bdd())!.PerformClick();
            await Until(() => !Rows().Contains(name + "改"));
            manager.Close();
        }
        // The alT value in the route opens the manager; once the manager is closed, the ticket
        // page is what the window shows.
        Assert.IsType<TicketManagementPage>(await OpenMenuAsync(form, DataRoutes.TicketsLarge + "?alT=aHR"));

        Assert.Contains("代理记账年报", names);
        using var api = SignedIn();
        // No row on the server starts with the random name, so both the created and the renamed
        // type are gone.
        Assert.DoesNotContain((await api.GetTicketTypeAdminListAsync()).List, row => row.Name.StartsWith(name));
    });

    // ---- the pools ----

    [Fact]
    public void A_row_of_each_pool_opens_its_ticket_on_the_ticket_page_and_a_create_button_its_create() => Run(async () =>
    {
        var form = await OpenWindowAsync();
        // Clicking the actions cell of ticket 7102 in the public pool opens that ticket on the
        // ticket page.
        ClickActions(await OpenMenuAsync(form, ClientMenuCatalog.TicketPublicPoolPath), row => row is TicketListItem { Id: 7102 });
        await Until(() => Content(form) is TicketManagementPage page && Field<long?>(page, "_selectedId") == 7102);
        // A task is a sub-ticket: its ticket opens.
        ClickActions(await OpenMenuAsync(form, ClientMenuCatalog.TicketMyServicePath), row => row is TicketBoardTask { Id: 7205 });
        // The ticket that opens is 7103, the parent of sub-ticket 7205.
        await Until(() => Content(form) is TicketManagementPage page && Field<long?>(page, "_selectedId") == 7103);

        var create = false;
        // Records that the create dialog opened and closes it at once.
        Answer<TicketCreateDialog>(dialog => { create = true; dialog.Close(); });
        Find<Button>(await OpenMenuAsync(form, ClientMenuCatalog.TicketMyServicePath), button => button.Text == ClientText.CreateAdjustmentTask)!.PerformClick();
        await Until(() => create && Content(form) is TicketManagementPage);
    });

    [Fact]
    public void Each_service_pool_filter_shows_the_tasks_of_its_status() => Run(async () =>
    {
        using var api = SignedIn();
        // Built directly with the Processing route and its own title rather than from the menu,
        // and its callback does nothing.
        using var mine = new TicketBoardPage(api, (await server.SessionAsync(api)).User, BusinessRoutes.Processing, "专属池", _ => Task.CompletedTask);
        await mine.LoadDataAsync();
        var filter = Field<ComboBox>(mine, "_filter");
        var shown = new Dictionary<string, List<TicketBoardTask>>();
        // Indexes 2, 3 and 4 are paired with the status each should show, and the grid is read
        // right after each change.
        foreach (var (index, status) in new[] { (2, ClientText.DtoStatusPending), (3, ClientText.DtoStatusProcessing), (4, ClientText.DtoStatusCompleted) })
        {
            filter.SelectedIndex = index;
            shown[status] = ((IEnumerable<TicketBoardTask>)Field<DataGridView>(mine, "_grid").DataSource).ToList();
        }

        // Each filter must show at least one task, and only tasks of its own status.
        Assert.All(shown, pair => Assert.True(pair.Value.Count > 0 && pair.Value.All(task => task.Status == pair.Key), pair.Key));
        Assert.Contains(shown[ClientText.DtoStatusCompleted], task => task.Id == 7204);
    });

    // ---- case writing ----

    [Fact]
    public void A_case_is_created_edited_generated_finalized_and_exported() => Run(async () =>
    {
        // The menus are loaded before the page is built.
        using var api = await SignedInAsync();
        var page = new CaseWritingPage(api) { Size = new Size(1300, 850) };
        // Host places the page as a window would, and the using below disposes it at the end.
        Host(page, api);
        using var _ = page;
        await page.LoadDataAsync();
        Assert.Contains(Field<ListBox>(page, "_tasks").Items.Cast<object>(), item => item.ToString()!.Contains("青禾商贸复审"));

        // The buttons need the admin's Operate menu. The toolbar's 新建案例 saves the task (SaveAsync).
        Field<TextBox>(page, "_title").Text = "新案件";
        // Saves the task; the wait watches the page's active task until it carries the typed
        // title.
        Find<Button>(page, button => button.Text == "新建案例")!.PerformClick();
        await Until(() => Field<CaseTask?>(page, "_active")?.Title == "新案件");
        Field<TextBox>(page, "_title").Text = "新案件二稿";
        Field<TextBox>(page, "_company").Text = "青禾商贸有限公司";
        Field<TextBox>(page, "_trademark").Text = "青禾";
        Find<Button>(page, button => button.Text == "生成内容")!.PerformClick();
        // Generation has finished once the main document mentions the trademark entered.
        await Until(() => Field<TextBox>(page, "_mainDocument").Text.Contains("青禾"));
        Find<TabControl>(page, _ => true)!.SelectedIndex = 1;
        Find<Button>(page, button => button.Text == "重新联网查询")!.PerformClick();
        // The second tab's query has finished once its list holds two entries.
        await Until(() => Field<CheckedListBox>(page, "_network").Items.Count == 2);
        // The id is kept so the task can be read back after finalizing.
        var id = Field<CaseTask>(page, "_active").Id;

        Answer(form => form.Text == "完成案件", form => { Find<TextBox>(form, _ => true)!.Text = "已核对"; Find<Button>(form, button => button.Text == "完成案件")!.PerformClick(); return Task.CompletedTask; });
        await InvokeAsync(page, "FinalizeAsync");
        var target = Path.Combine(Path.GetTempPath(), "案例-" + Guid.NewGuid().ToString("N") + ".md");
        // The export writes to the path that the save dialog answer returns.
        AnswerFile(target);
        await InvokeAsync(page, "ExportDocumentAsync", "案例主稿");

        var stored = await api.GetCaseTaskAsync(id);
        Assert.Equal("新案件二稿", stored.Title);
        Assert.Contains("青禾", stored.GeneratedContent);
        Assert.NotEqual("draft", stored.Status);
        // The exported file equals the main document text, with a leading byte-order mark ignored.
        Assert.Equal(Field<TextBox>(page, "_mainDocument").Text, File.ReadAllText(target).TrimStart('\uFEFF'));
    });

    [Fact]
    public void Case_categories_are_added_renamed_and_deleted_with_the_operate_menu() => Run(async () =>
    {
        using var api = await SignedInAsync();
        var page = new CaseWritingPage(api) { Size = new Size(1300, 850) };
        Host(page, api);
        using var _ = page;
        await page.LoadDataAsync();
        var name = "类型-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        var done = false;
        // The category dialog runs the whole add, rename and delete sequence before it closes
        // itself.
        Answer(form => form.Text == "案例类型管理", async dialog =>
        {
            var grid = Find<DataGridView>(dialog, _ => true)!;
            // The names are read from the second cell of each row.
            List<string> Rows() => grid.Rows.Cast<DataGridViewRow>().Select(row => Convert.ToString(row.Cells[1].Value)!).ToList();
            // The save button's text switches between 保存类型 and 修改类型, so it is found by either.
            Button Save() => Find<Button>(dialog, button => button.Text is "保存类型" or "修改类型")!;
            Find<TextBox>(dialog, _ => true)!.Text = name;
            Save().PerformClick();
            await Until(() => Rows().Contains(name));
            // Making a row current switches the button to editing, as the next line asserts.
            grid.CurrentCell = grid.Rows[Rows().IndexOf(name)].Cells[0];
            Assert.Equal("修改类型", Save().Text);
            Find<TextBox>(dialog, _ => true)!.Text = name + "改";
            Save().PerformClick();
            await Until(() => Rows().Contains(name + "改"));
            grid.CurrentCell = grid.Rows[Rows().IndexOf(name + "改")].Cells[0];
            AnswerMessage(DialogResult.Yes);
            Find<Button>(dialog, button => button.Text == "删除")!.PerformClick();
            await Until(() => !Rows().Contains(name + "改"));
            done = true;
            dialog.Close();
        });
        await InvokeAsync(page, "ManageCategoriesAsync");

        // done proves that the dialog answer ran to its end rather than stopping at a failed wait.
        Assert.True(done);
        Assert.DoesNotContain(await api.GetCaseCategoriesAsync(), category => category.Name.StartsWith(name));
    });

    /// <summary>
    /// The file names shown in a dialog, one per LinkLabel.
    /// </summary>
    private static List<string> Names(Form dialog) => All(dialog).OfType<LinkLabel>().Select(link => link.Text).ToList();

    private static Task Edit(Form editor, string name)
    {
        // The name box is the TextBox whose parent also holds a ComboBox.
        Find<TextBox>(editor, box => box.Parent!.Controls.OfType<ComboBox>().Any())!.Text = name;
        // Any combo left unselected that has items takes its first item, so the editor can be
        // saved.
        foreach (var combo in All(editor).OfType<ComboBox>()) if (combo.SelectedIndex < 0 && combo.Items.Count > 0) combo.SelectedIndex = 0;
        Find<Button>(editor, button => button.Text == "保存")!.PerformClick();
        return Task.CompletedTask;
    }

    // ---- helpers ----

    private async Task<TicketManagementPage> OpenAsync(string route)
    {
        // A new signed-in client per page, given the user of the session the server returns.
        var api = SignedIn();
        // The size fixes the layout, and the last argument is a callback that does nothing here.
        var page = new TicketManagementPage(api, route, (await server.SessionAsync(api)).User, _ => Task.CompletedTask) { Size = new Size(1400, 900) };
        Host(page, api);
        // Loads the list and, when the route names a ticket, that ticket too.
        await page.LoadDataAsync(null);
        return page;
    }

    /// <summary>The main window as Program opens it after a sign-in, once its first page has loaded.</summary>
    private async Task<MainForm> OpenWindowAsync(int width = 1366)
    {
        var api = SignedIn();
        var form = new MainForm(api, await server.SessionAsync(api)) { ShowInTaskbar = false, Width = width };
        form.Show();
        // The window is ready when the dashboard is its content and the dashboard's updated label
        // has text.
        await Until(() => Content(form) is DashboardPage page && Field<Label>(page, "_updated").Text.Length > 0);
        return form;
    }

    /// <summary>What the side bar's entry of the path runs, awaited to its end; the page it opened.</summary>
    private static async Task<Control> OpenMenuAsync(MainForm form, string path)
    {
        // The side bar button whose Tag is the menu with that path; that menu supplies the path
        // and the name the window routes with.
        var menu = (ClientMenu)Find<Button>(Field<FlowLayoutPanel>(form, "_navigationItems"), button => button.Tag is ClientMenu item && item.Path == path)!.Tag;
        await InvokeAsync(form, "OpenRouteAsync", menu.Path, menu.Name, null);
        return Content(form)!;
    }

    /// <summary>
    /// The first child of the content panel, or null while the panel is empty.
    /// </summary>
    private static Control? Content(MainForm form) => Field<Panel>(form, "_content").Controls.Cast<Control>().FirstOrDefault();

    /// <summary>The ticket page from the side bar, with the ticket opened as its list's row opens it.</summary>
    private async Task<TicketManagementPage> OpenTicketAsync(long id, int width = 1366)
    {
        var page = (TicketManagementPage)await OpenMenuAsync(await OpenWindowAsync(width), DataRoutes.TicketsLarge);
        // Opens the card view for the list row with that id.
        await InvokeAsync(page, "OpenTicketCardAsync", Field<IReadOnlyList<TicketListItem>>(page, "_items").Single(item => item.Id == id));
        return page;
    }

    /// <summary>A button of the card of the open ticket's sub-ticket of that name.</summary>
    private static Button? CardButton(TicketManagementPage page, string name, string text) =>
        SubCard(page, name) is { } card ? Find<Button>(card, button => button.Text == text) : null;

    /// <summary>The card of a sub-ticket, by its name in the card's title.</summary>
    private static Control? SubCard(TicketManagementPage page, string name) => Find<Label>(page, label => label.Text == baa.dvb.BDF() + name)?.Parent;

    /// <summary>A user's click on a button of a sub-ticket's card, which they reach only where it shows inside the card and
    /// each section around it, up to the scrolling panel, with no other section laid over it.</summary>
    private static void ClickOnCard(TicketManagementPage page, string name, string text)
    {
        var button = Find<Button>(SubCard(page, name)!, button => button.Text == text)!;
        // The button's area on screen, compared with each ancestor's below.
        var shown = button.RectangleToScreen(button.ClientRectangle);
        // Walks up from the button until the parent is an auto-scrolling container, checking each
        // level on the way.
        for (Control inner = button; inner.Parent is not ScrollableControl { AutoScroll: true }; inner = inner.Parent)
        {
            // Each parent must fully contain the button's area on screen.
            Assert.True(inner.Parent.RectangleToScreen(inner.Parent.ClientRectangle).Contains(shown), text + " lies outside " + inner.Parent.GetType().Name);
            // Within a table of sections, no sibling section may overlap the button.
            if (inner.Parent is TableLayoutPanel sections)
                Assert.DoesNotContain(sections.Controls.Cast<Control>(), other => other != inner && other.RectangleToScreen(other.ClientRectangle).IntersectsWith(shown));
        }
        button.PerformClick();
    }

    /// <summary>A click on the actions cell of a pool's row, as the grid raises it.</summary>
    private static void ClickActions(Control pool, Func<object, bool> row)
    {
        var grid = Field<DataGridView>(pool, "_grid");
        // The one row whose bound item the predicate accepts; Single fails on none or on several.
        var rowIndex = grid.Rows.Cast<DataGridViewRow>().Single(item => row(item.DataBoundItem)).Index;
        // The column bound to ClientText.Actions.
        var columnIndex = grid.Columns.Cast<DataGridViewColumn>().Single(column => column.DataPropertyName == ClientText.Actions).Index;
        // OnCellClick is protected, so reflection raises CellClick on that cell as a click would.
        typeof(DataGridView).GetMethod("OnCellClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(grid, [new DataGridViewCellEventArgs(columnIndex, rowIndex)]);
    }

    /// <summary>
    /// The open sub-tickets of the chosen ticket, copied from the grid's data source.
    /// </summary>
    private static List<TicketSubItem> Subs(TicketManagementPage page) =>
        ((IEnumerable<TicketSubItem>)Field<DataGridView>(page, "_subGrid").DataSource).ToList();

    /// <summary>Picks a sub-ticket as its card's buttons do.</summary>
    private static void Select(TicketManagementPage page, long id) =>
        typeof(TicketManagementPage).GetField("_referenceSelectedSub", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!
            .SetValue(page, Subs(page).Concat(((IEnumerable<TicketSubItem>)Field<DataGridView>(page, "_completedGrid").DataSource)).Single(sub => sub.Id == id));

    /// <summary>Answers the next message box, keeping its message.</summary>
    private static void AnswerMessageText(List<string> texts, DialogResult result = DialogResult.OK) =>
        Answer(form => form.GetType().Name.Contains("MessageBox"), form =>
        {
            // The message is read from the box's private msgbox_text field, and setting
            // DialogResult closes the box with the chosen answer.
            texts.Add((string)form.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(form)!);
            form.DialogResult = result;
            return Task.CompletedTask;
        });

    /// <summary>
    /// Sets the shared sign-in state and returns a new client.
    /// </summary>
    private ClientApi SignedIn() => server.SignedIn();

    /// <summary>The state a sign-in leaves, with the admin's menus loaded as the main window loads them.</summary>
    private async Task<ClientApi> SignedInAsync()
    {
        var api = server.SignedIn();
        // Awaited so that the menus are in place before a page is built on this client.
        await api.GetMenusAsync();
        return api;
    }
}
