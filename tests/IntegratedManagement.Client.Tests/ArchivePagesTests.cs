/*
 * Drives the service-archive, archive-category, expiry, business-report and received-document
 * pages end to end against the fixture server, then checks the rules those jobs depend on. Each UI
 * test runs its body through ArchiveUi.Run on one shared UI thread. Pages sit in a window of their
 * own through Host, and their private fields and methods are reached by reflection through Field
 * and InvokeAsync. Dialogs are answered by Answer timers, usually registered before the call that
 * opens them. Outcomes are read back as JSON from the server with a plain HttpClient through
 * GetAsync and DataAsync, which unwrap the data member.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using IntegratedManagement.Shared;

namespace IntegratedManagement.Client.Tests;

/// <summary>
/// The service-archive pages against the stand-in, created as the main window creates them (behind
/// the licence check, with a ClientApi pointed at the stand-in): one test per job through the page,
/// then the rules and error paths the jobs rest on. Dialogs are answered as a user would.
/// </summary>
[Collection("WinForms")]
public sealed class ArchivePagesTests(StandInServer server) : IClassFixture<StandInServer>
{
    // ---- the hub ----

    [Fact]
    public void HubOpensEachLibraryTheSessionsMenusHold() => ArchiveUi.Run(async () =>
    {
        // Collects every path the hub asks to open. The callback returns a completed task, so each
        // click finishes at once.
        var opened = new List<string>();
        // The hub gets the menus of the signed-in session and a callback that receives the path to
        // open.
        using var page = new ServiceArchiveHubPage((await server.SessionAsync(SignedIn())).Menus, path => { opened.Add(path); return Task.CompletedTask; });
        // Cards are picked out as panels showing the hand cursor. They have no PerformClick, so
        // Click raises their Click event by reflection.
        var cards = ArchiveUi.All(page).OfType<Panel>().Where(panel => panel.Cursor == Cursors.Hand).ToList();
        foreach (var card in cards) ArchiveUi.Click(card);
        // Opening may run after the click returns, so the test polls until all three paths have
        // arrived before it compares them in card order.
        await ArchiveUi.Until(() => opened.Count == 3);
        Assert.Equal([ServiceArchiveApi.TrademarkPath, ServiceArchiveApi.PatentPath, ServiceArchiveApi.OtherPath], opened);
        // A menu list holding only a /files entry has no menu for the other-library path, so
        // HasMenu reports false.
        Assert.False(ServiceArchiveHubPage.HasMenu(ServiceArchiveApi.OtherPath, [new(1, "资料", "/files", null, null!)]));
    });

    // ---- archives ----

    [Fact]
    public void ArchiveListLoadsTheCategoryAndSearches() => ArchiveUi.Run(async () =>
    {
        // With no route, the page loads its default category, and both named devices are in the
        // grid before any filter is applied.
        using var page = await OpenArchivesAsync();
        var grid = ArchiveUi.Field<DataGridView>(page, "_grid");
        Assert.Contains("激光打印机", Names(grid));
        Assert.Contains("复印机", Names(grid));
        // The partial name 复印 must narrow the list to exactly 复印机 after Query. SequenceEqual makes
        // sure the earlier, wider list cannot satisfy the wait.
        ArchiveUi.Field<TextBox>(page, "_name").Text = "复印";
        ArchiveUi.Find<Button>(page, button => button.Text == Locales.Current.Archive.Query)!.PerformClick();
        await ArchiveUi.Until(() => Names(grid).SequenceEqual(["复印机"]));
        // Clearing the name before choosing the 商标 tab keeps the old text from filtering the new
        // category. The wait ends once that tab's 星河 record appears.
        ArchiveUi.Field<TextBox>(page, "_name").Text = "";
        ArchiveUi.Find<Button>(page, button => button.Text == "商标")!.PerformClick();
        await ArchiveUi.Until(() => Names(grid).Contains("星河"));
    });

    /// <summary>
    /// Creates a record in category 1001 through the editor with a customer, a manager, the Model
    /// extension field and one picture. It then renames the record in the edit dialog and checks
    /// that the id stayed the same.
    /// </summary>
    [Fact]
    public void ArchiveCreateAndEditSaveTheirFieldsAndPictures() => ArchiveUi.Run(async () =>
    {
        using var page = await OpenArchivesAsync();
        // A 12×8 PNG written to the temp folder is uploaded as the picture.
        var picture = TempPicture();
        // The editor is shown from inside OpenCreate, which the test awaits until the record is
        // saved, so the answer must already be waiting.
        ArchiveUi.Answer(form => form is ArchiveEditorDialog, async form =>
        {
            // Waiting for the Model control ensures the editor has finished loading the category's
            // fields before any field is set.
            await ArchiveUi.Until(() => ArchiveUi.Field<Dictionary<string, Control>>(form, "_extensionControls").ContainsKey("Model"));
            var customer = ArchiveUi.Field<ComboBox>(form, "_customer");
            customer.Text = "华联";
            // Typing alone does not fill the drop-down here. SearchCustomersAsync is run directly
            // so that index 0 holds a 华联 match before it is selected.
            await ArchiveUi.InvokeAsync(form, "SearchCustomersAsync");
            customer.SelectedIndex = 0;
            ArchiveUi.Field<TextBox>(form, "_name").Text = "新建扫描仪";
            ArchiveUi.Field<ComboBox>(form, "_manager").SelectedIndex = 0;
            ArchiveUi.Field<Dictionary<string, Control>>(form, "_extensionControls")["Model"].Text = "SC-1";
            // AddFiles takes a list of paths. A single picture stays within the gallery's limit,
            // which is checked in its own test.
            ArchiveUi.Field<ArchiveImageGallery>(form, "_images").AddFiles([picture]);
            ArchiveUi.Field<Button>(form, "_save").PerformClick();
        });
        await ArchiveUi.InvokeAsync(page, "OpenCreate", 1001L);
        // Single fails the test if the save created no record of that name or more than one.
        var created = (await ArchivesAsync(1001)).Single(row => (string?)row["name"] == "新建扫描仪");
        // The list endpoint gives extension values under listFieldValues, keyed by field name.
        Assert.Equal("SC-1", (string?)created["listFieldValues"]!["Model"]);
        var detail = await DataAsync($"/api/archives/{created["id"]}");
        // The detail keeps exactly one image, given as an absolute URL that a plain HttpClient
        // without a base address can fetch.
        var image = Assert.Single(detail["images"]!.AsArray())!.GetValue<string>();
        using (var http = new HttpClient()) Assert.Equal(File.ReadAllBytes(picture).Length > 0, (await http.GetByteArrayAsync(image)).Length > 0);

        ArchiveUi.Answer(form => form is ArchiveEditorDialog, async form =>
        {
            await ArchiveUi.Until(() => ArchiveUi.Field<Dictionary<string, Control>>(form, "_extensionControls").ContainsKey("Model"));
            ArchiveUi.Field<TextBox>(form, "_name").Text = "改名扫描仪";
            ArchiveUi.Field<Button>(form, "_save").PerformClick();
        });
        // Row looks up the record in the page's _rows by its old name, so the page must still list
        // it as it was before the edit.
        await ArchiveUi.InvokeAsync(page, "DoEdit", Row(page, "新建扫描仪"));
        // Matching both the new name and the old id shows that the edit renamed the same record
        // instead of adding another one.
        Assert.Contains(await ArchivesAsync(1001), row => (string?)row["name"] == "改名扫描仪" && (long)row["id"]! == (long)created["id"]!);
    });

    /// <summary>
    /// In category 1004 the editor has an image editor whose 选择 PDF button attaches a file. The
    /// test checks that the stored file is served back with the same text.
    /// </summary>
    [Fact]
    public void ALedgerRecordKeepsItsFile() => ArchiveUi.Run(async () =>
    {
        using var page = await OpenArchivesAsync();
        // A short text with a PDF header and trailer is written as the ledger, so the download can
        // be compared with it as text.
        var ledger = TempFile(".pdf", "%PDF-1.4\n% ledger\n%%EOF\n");
        ArchiveUi.Answer(form => form is ArchiveEditorDialog, async form =>
        {
            // The editor for this category is ready once _imageEditor is set. Until then the field
            // is null.
            await ArchiveUi.Until(() => ArchiveUi.Field<ArchiveImageEditor?>(form, "_imageEditor") is not null);
            var customer = ArchiveUi.Field<ComboBox>(form, "_customer");
            customer.Text = "星河";
            await ArchiveUi.InvokeAsync(form, "SearchCustomersAsync");
            customer.SelectedIndex = 0;
            ArchiveUi.Field<TextBox>(form, "_name").Text = "年度台账";
            ArchiveUi.Field<ComboBox>(form, "_manager").SelectedIndex = 0;
            // The file answer must be queued before the button opens the file dialog, because each
            // Answer acts once on the next match.
            ArchiveUi.AnswerFile(ledger);
            ArchiveUi.Find<Button>(ArchiveUi.Field<ArchiveImageEditor>(form, "_imageEditor"), button => button.Text == "选择 PDF")!.PerformClick();
            ArchiveUi.Field<Button>(form, "_save").PerformClick();
        });
        await ArchiveUi.InvokeAsync(page, "OpenCreate", 1004L);
        var created = (await ArchivesAsync(1004)).Single(row => (string?)row["name"] == "年度台账");
        // The stored file is a server-relative path under the extension key 档案文件, so server.Url is
        // put in front of it for the download.
        var file = (string)(await DataAsync($"/api/archives/{created["id"]}"))["extensionData"]!["档案文件"]!;
        using var http = new HttpClient();
        Assert.Equal(File.ReadAllText(ledger), await http.GetStringAsync(server.Url + file));
    });

    /// <summary>
    /// DownloadArchiveFileAsync must throw HttpRequestException for id 987654, which the server
    /// does not hold, instead of returning the body of an error page as file content.
    /// </summary>
    [Fact]
    public async Task AFileLinkTheServerDoesNotFindFailsInsteadOfGivingItsErrorPage()
    {
        // No form is involved, so this test skips ArchiveUi.Run, and the client is disposed by
        // using.
        using var api = SignedIn();
        await Assert.ThrowsAsync<HttpRequestException>(() => api.DownloadArchiveFileAsync(server.Url + "/archive-files/987654"));
    }

    /// <summary>
    /// Renews the 激光打印机 record, id 1061, to end on 2101-01-31 and links the third order in the
    /// list, which is expected to be order 1042.
    /// </summary>
    [Fact]
    public void RenewMovesTheEndDayAndLinksTheOrder() => ArchiveUi.Run(async () =>
    {
        using var page = await OpenArchivesAsync();
        ArchiveUi.Answer(form => form is ArchiveRenewDialog, form =>
        {
            // ExpenseDateFilter has a Value and a Checked flag. The test sets both, so the chosen
            // end day is the one submitted.
            var end = ArchiveUi.Field<ExpenseDateFilter>(form, "_end");
            end.Value = new DateTime(2101, 1, 31);
            end.Checked = true;
            ArchiveUi.Field<ComboBox>(form, "_order").SelectedIndex = 2;
            ArchiveUi.Field<TextBox>(form, "_reason").Text = "续费一年";
            ArchiveUi.Field<Button>(form, "_save").PerformClick();
            return Task.CompletedTask;
        });
        // DoRenew gets the row taken from _rows. After the renewal the page is expected to show
        // the detail panel.
        await ArchiveUi.InvokeAsync(page, "DoRenew", Row(page, "激光打印机"));
        var detail = await DataAsync("/api/archives/1061");
        // The server keeps the end day as yyyy-MM-dd text.
        Assert.Equal("2101-01-31", (string?)detail["archive"]!["serviceEndTime"]);
        Assert.Contains(detail["relatedOrders"]!.AsArray(), order => (long)order!["id"]! == 1042);
        Assert.True(ArchiveUi.Field<Panel>(page, "_detail").Visible);
    });

    /// <summary>
    /// Adds a remark to record 1062 through 添加备注 and an official PDF through 上传官文. Both are checked
    /// on the server and in the detail panel.
    /// </summary>
    [Fact]
    public void DetailAddsARemarkAndAnOfficialDocument() => ArchiveUi.Run(async () =>
    {
        using var page = await OpenArchivesAsync();
        // DoDetail gets the id as a long and a null second argument. InvokeAsync lets null through
        // its type check for any parameter.
        await ArchiveUi.InvokeAsync(page, "DoDetail", 1062L, null);
        var detail = ArchiveUi.Field<Panel>(page, "_detail");
        // The remark dialog is matched by its title, and the first text box in it receives the
        // remark.
        ArchiveUi.Answer(form => form.Text == "添加备注", form =>
        {
            ArchiveUi.Find<TextBox>(form, _ => true)!.Text = "客户要求上门检修";
            ArchiveUi.Find<Button>(form, button => button.Text == "保存")!.PerformClick();
            return Task.CompletedTask;
        });
        // The remark button is on the 备注与记录 tab, so that tab is opened first.
        ArchiveUi.Find<Button>(detail, button => button.Text == "备注与记录")!.PerformClick();
        ArchiveUi.Find<Button>(detail, button => button.Text == "添加备注")!.PerformClick();
        // Saved remarks come back in operationLogs under details. The server is polled because the
        // save finishes some time after the click.
        await ArchiveUi.Until(async () => (await DataAsync("/api/archives/1062"))["operationLogs"]!.AsArray().Any(log => (string?)log!["details"] == "客户要求上门检修"));

        // The document's file name later names both the server row and a button in the detail
        // panel.
        var document = TempFile(".pdf", "%PDF-1.4\n%%EOF\n");
        ArchiveUi.AnswerFile(document);
        // The upload dialog is an OrderActionDialog. Its 上传 button opens the file dialog that was
        // answered just above.
        ArchiveUi.Answer(form => form is OrderActionDialog, form =>
        {
            ArchiveUi.Find<Button>(form, button => button.Text == "上传")!.PerformClick();
            return Task.CompletedTask;
        });
        ArchiveUi.Find<Button>(ArchiveUi.Field<Panel>(page, "_detail"), button => button.Text == "官方文件")!.PerformClick();
        ArchiveUi.Find<Button>(ArchiveUi.Field<Panel>(page, "_detail"), button => button.Text == "上传官文")!.PerformClick();
        // The server row keeps the full file name, while the panel's button shows the name without
        // its extension.
        await ArchiveUi.Until(async () => (await DataAsync("/api/archives/1062"))["officialDocuments"]!.AsArray().Any(row => (string?)row!["fileName"] == Path.GetFileName(document)));
        await ArchiveUi.Until(() => ArchiveUi.Find<Button>(ArchiveUi.Field<Panel>(page, "_detail"), button => button.Text == Path.GetFileNameWithoutExtension(document)) is not null);
        // After the document tab is shown, the earlier remark must still appear as a label in the
        // detail panel.
        Assert.Contains(ArchiveUi.All(ArchiveUi.Field<Panel>(page, "_detail")).OfType<Label>(), label => label.Text.Contains("客户要求上门检修"));
    });

    /// <summary>
    /// Writes the import template, then imports a workbook with two data rows of which only the
    /// first has a service name. It expects one record added and one result message naming row 3.
    /// </summary>
    [Fact]
    public void BulkImportWritesTheTemplateAndImportsTheWorkbookWithItsProgress() => ArchiveUi.Run(async () =>
    {
        using var page = await OpenArchivesAsync();
        // A fresh GUID in each temp name keeps runs from colliding on file names.
        var template = Path.Combine(Path.GetTempPath(), $"template-{Guid.NewGuid():N}.xlsx");
        var workbook = Path.Combine(Path.GetTempPath(), $"import-{Guid.NewGuid():N}.xlsx");
        // Counting the header as row 1, the complete row is row 2. Row 3 has an empty 服务名称, so
        // only 导入扫描仪 is added and row 3 is the one reported.
        ReferenceExcel.Save(workbook, [("Sheet1", new[]
        {
            new[] { "客户名称", "服务名称", "申请人", "申请号/办理号", "交易日期", "商品/服务名称", "业务类型", "备注" },
            new[] { "华联贸易", "导入扫描仪", "张三", "IMP-001", "2025-05-01", "扫描仪", "设备采购", "" },
            new[] { "华联贸易", "", "张三", "IMP-002", "2025-05-01", "扫描仪", "设备采购", "" }
        })]);
        // Collects the text of the first control of each result form the answer catches.
        var results = new List<string>();
        ArchiveUi.Answer(form => form is OrderActionDialog, form =>
        {
            // Each file answer is queued just before its own button, because an Answer acts only
            // once and the two file dialogs open one after another.
            ArchiveUi.AnswerFile(template);
            ArchiveUi.Find<Button>(form, button => button.Text == "下载导入模板")!.PerformClick();
            ArchiveUi.AnswerFile(workbook);
            ArchiveUi.Find<Button>(form, button => button.Text == "选择文件")!.PerformClick();
            // Result forms are matched by comparing their Tag with ei.HM. The answer records the
            // text of their first control and closes them.
            ArchiveUi.Answer(result => Equals(result.Tag, ei.HM), result => { results.Add(result.Controls[0].Text); result.Close(); return Task.CompletedTask; });
            ArchiveUi.Find<Button>(form, button => button.Text == "开始导入")!.PerformClick();
            return Task.CompletedTask;
        });
        // The awaited import for category 1001 opens the dialog answered above. The assertions run
        // after that call returns.
        await ArchiveUi.InvokeAsync(page, "ImportCurrentExcel", 1001L);
        // The template's first cell is the 客户名称 header, the same first column the import workbook
        // uses.
        Assert.Equal("客户名称", FirstCells(template)[0]);
        Assert.Contains(await ArchivesAsync(1001), row => (string?)row["name"] == "导入扫描仪");
        // Single also requires that exactly one result form was shown.
        Assert.Contains("row 3", Assert.Single(results));
    });

    /// <summary>
    /// Runs the module sync for every record, then the sync bar of record 1063, and expects the
    /// value under the StringAssets.ajL() key to change.
    /// </summary>
    [Fact]
    public void TrademarkSyncRunsForAllAndForOne() => ArchiveUi.Run(async () =>
    {
        using var page = await OpenArchivesAsync();
        ArchiveUi.Answer(form => form is OrderActionDialog, form =>
        {
            // The result form of the sync is closed as soon as it shows, so the awaited call can
            // return.
            ArchiveUi.Answer(result => Equals(result.Tag, ei.HM), result => { result.Close(); return Task.CompletedTask; });
            ArchiveUi.Find<Button>(form, button => button.Text == Locales.Current.Archive.SyncModule)!.PerformClick();
            return Task.CompletedTask;
        });
        await ArchiveUi.InvokeAsync(page, "SyncExampleModuleAsync");
        // The value after the all-records sync is kept to compare with the value after the single
        // sync.
        var synced = (await DataAsync("/api/archives/1063"))["extensionData"]![StringAssets.ajL()]!.GetValue<string>();

        await ArchiveUi.InvokeAsync(page, "DoDetail", 1063L, null);
        // The bar is the one shown in the detail panel of record 1063.
        var bar = ArchiveUi.Find<ArchiveTrademarkSyncBar>(ArchiveUi.Field<Panel>(page, "_detail"), _ => true)!;
        await Task.Delay(1100);
        bar.Controls.OfType<Button>().First().PerformClick();
        // After the sync the detail holds a new bar instance. The wait looks for a bar other than
        // the old one whose label named by baa.dvb.JK() has text.
        await ArchiveUi.Until(() => ArchiveUi.Find<ArchiveTrademarkSyncBar>(ArchiveUi.Field<Panel>(page, "_detail"), item => item != bar) is { } fresh
            && fresh.Controls.OfType<Label>().Any(label => label.Name == baa.dvb.JK() && label.Text.Length > 0));
        Assert.NotEqual(synced, (await DataAsync("/api/archives/1063"))["extensionData"]![StringAssets.ajL()]!.GetValue<string>());
    });

    /// <summary>
    /// Reads the DocumentField_DeviceName cell of each grid row as text, with an empty string for
    /// no value.
    /// </summary>
    private static List<string> Names(DataGridView grid) =>
        grid.Rows.Cast<DataGridViewRow>().Select(row => Convert.ToString(row.Cells["DocumentField_DeviceName"].Value) ?? "").ToList();

    /// <summary>
    /// Builds a 1400×900 ServiceArchivePage in its own window and waits for its first load. Route
    /// and openRoute are passed through to the page. Disposing the page also disposes its client
    /// through Host.
    /// </summary>
    private async Task<ServiceArchivePage> OpenArchivesAsync(string? route = null, Func<string, Task>? openRoute = null)
    {
        var api = SignedIn();
        var page = new ServiceArchivePage(api, await SessionUserAsync(api), route, openRoute) { Size = new Size(1400, 900) };
        ArchiveUi.Host(page, api);
        // Passing null leaves out the callback that the route test counts.
        await page.LoadDataAsync(null);
        return page;
    }

    /// <summary>
    /// Opening by route /archives?id=1063 shows that record's detail on load and calls the
    /// callback. The received-document page's OpenRecordAsync calls it too, so the counter ends at
    /// 2.
    /// </summary>
    [Fact]
    public void OpeningARecordByRouteShowsItAndTellsTheMainWindow() => ArchiveUi.Run(async () =>
    {
        var opened = 0;
        var api = SignedIn();
        // The id in the route's query picks the record. QueryId, tested below, reads it.
        using var page = new ServiceArchivePage(api, await SessionUserAsync(api), "/archives?id=1063") { Size = new Size(1400, 900) };
        ArchiveUi.Host(page, api);
        await page.LoadDataAsync(() => { opened++; return Task.CompletedTask; });
        Assert.True(ArchiveUi.Field<Panel>(page, "_detail").Visible);
        Assert.NotNull(ArchiveUi.Find<Label>(ArchiveUi.Field<Panel>(page, "_detail"), label => label.Text == "星河"));

        // The second page gets its own client and session, because Host disposes a client together
        // with its page.
        var documentsApi = SignedIn();
        using var documents = new ReceivedDocumentPage(documentsApi, await SessionUserAsync(documentsApi)) { Size = new Size(1400, 900) };
        ArchiveUi.Host(documents, documentsApi);
        await documents.LoadDataAsync();
        await documents.OpenRecordAsync(1063, () => { opened++; return Task.CompletedTask; });
        Assert.NotNull(ArchiveUi.Find<Label>(documents, label => label.Text == "初审公告通知书"));
        Assert.Equal(2, opened);
    });

    // ---- archive categories ----

    [Fact]
    public void CategoriesAreCreatedWithTheirTicketAndFieldMappingsEditedAndDeleted() => ArchiveUi.Run(async () =>
    {
        // Creates category 测试目录, maps ticket type 1013 and the persons field, renames it, then
        // deletes it and checks that the ticket type is unlinked.
        var api = SignedIn();
        using var page = new ArchiveCategoryPage(api, await SessionUserAsync(api)) { Size = new Size(1200, 800) };
        ArchiveUi.Host(page, api);
        await page.LoadDataAsync();
        ArchiveUi.Answer(form => form is ArchiveCategoryEditorDialog, form =>
        {
            ArchiveUi.Field<CustomerRoundedTextBox>(form, "_name").Text = "测试目录";
            // The mapping edges are made as a finished drag would make them. The target node keys
            // come from baa.dvb methods and are used as they are.
            ArchiveUi.Connect(ArchiveUi.Field<ReportMappingCanvas>(form, "_categoryCanvas"), "1013", baa.dvb.Id());
            ArchiveUi.Connect(ArchiveUi.Field<ReportMappingCanvas>(form, "_fieldCanvas"), "persons", baa.dvb.IC());
            ArchiveUi.Field<Button>(form, "_save").PerformClick();
            return Task.CompletedTask;
        });
        // _addRoot opens the editor answered above.
        ArchiveUi.Field<Button>(page, "_addRoot").PerformClick();
        // The category list is read from /api/desktop/inventoryeN. The wait covers a save that
        // ends after the click.
        await ArchiveUi.Until(async () => (await DataAsync("/api/desktop/inventoryeN")).AsArray().Any(row => (string?)row!["name"] == "测试目录"));
        var created = (await DataAsync("/api/desktop/inventoryeN")).AsArray().Single(row => (string?)row!["name"] == "测试目录")!;
        var id = (long)created["id"]!;
        // The field mappings are read from a path built around the new category's id, and one must
        // take persons as its source.
        Assert.Contains((await DataAsync($"/api/desktop/inventoryeW{id}eX")).AsArray(), field => (string?)field!["sourceKey"] == "persons");
        // Ticket type 1013 must point at the new category through archiveCategoryId.
        Assert.Contains((await DataAsync("/api/desktop/inventoryeU")).AsArray(), type => (long)type!["ticketTypeId"]! == 1013 && (long?)type["archiveCategoryId"] == id);

        ArchiveUi.Answer(form => form is ArchiveCategoryEditorDialog, form =>
        {
            ArchiveUi.Field<CustomerRoundedTextBox>(form, "_name").Text = "改名目录";
            ArchiveUi.Field<Button>(form, "_save").PerformClick();
            return Task.CompletedTask;
        });
        // A category value built here with the new id is passed to both EditAsync and DeleteAsync.
        var category = new ArchiveCategory(id, "测试目录", 0);
        await ArchiveUi.InvokeAsync(page, "EditAsync", category, 0L);
        Assert.Contains((await DataAsync("/api/desktop/inventoryeN")).AsArray(), row => (long)row!["id"]! == id && (string?)row["name"] == "改名目录");

        // The delete prompt is confirmed with Yes.
        ArchiveUi.AnswerMessage(DialogResult.Yes);
        await ArchiveUi.InvokeAsync(page, "DeleteAsync", category);
        Assert.DoesNotContain((await DataAsync("/api/desktop/inventoryeN")).AsArray(), row => (long)row!["id"]! == id);
        // Deleting the category leaves ticket type 1013 in place, with a null archiveCategoryId.
        Assert.Contains((await DataAsync("/api/desktop/inventoryeU")).AsArray(), type => (long)type!["ticketTypeId"]! == 1013 && type["archiveCategoryId"] is null);
    });

    // ---- expiry follow-up ----

    [Fact]
    public void ExpiryFollowUpListsByTabAndFilterAddsAFollowRecordAndAbandons() => ArchiveUi.Run(async () =>
    {
        // Lists expiring services on the company and employee tabs, filters by keyword, adds and
        // reads a follow record, then archives 青松商标 out of the list.
        var api = SignedIn();
        using var page = new ExpiryServicesPage(api, await SessionUserAsync(api)) { Size = new Size(1400, 900) };
        ArchiveUi.Host(page, api);
        await page.LoadDataAsync();
        // The local function reads _rows again on each call, so it always sees the page's current
        // list.
        IReadOnlyList<ExpiryServiceRow> Rows() => ArchiveUi.Field<IReadOnlyList<ExpiryServiceRow>>(page, "_rows");
        var grid = ArchiveUi.Field<DataGridView>(page, "_grid");
        // Names are sorted ordinally, so the check does not depend on the order the server
        // returns.
        Assert.Equal(["星河商标", "远山商标", "青松商标"], Rows().Select(row => row.Name).OrderBy(name => name, StringComparer.Ordinal));
        Assert.True(grid.Columns.Contains("ApplicantContact"));
        // Tab buttons are found by their Tag. The employee tab drops ApplicantContact and adds
        // ExpiryCountdown, and the company tab brings ApplicantContact back.
        ArchiveUi.Find<Button>(page, button => (string?)button.Tag == "EmployeeExpiryService")!.PerformClick();
        await ArchiveUi.Until(() => !grid.Columns.Contains("ApplicantContact") && grid.Columns.Contains("ExpiryCountdown"));
        ArchiveUi.Find<Button>(page, button => (string?)button.Tag == "CompanyExpiryService")!.PerformClick();
        await ArchiveUi.Until(() => grid.Columns.Contains("ApplicantContact"));
        ArchiveUi.Field<TextBox>(page, "_keyword").Text = "远山";
        ArchiveUi.Find<Button>(page, button => button.Text == "搜索")!.PerformClick();
        await ArchiveUi.Until(() => Rows().Select(row => row.Name).SequenceEqual(["远山商标"]));
        // The application date is shown in the grid as yyyy-MM-dd.
        Assert.Equal("2020-05-01", grid.Rows[0].Cells["ApplicationDate"].FormattedValue);

        ArchiveUi.Answer(form => form.Text == "续费催办记录", form =>
        {
            // The content box of the 续费催办记录 dialog is its multiline text box.
            ArchiveUi.Find<TextBox>(form, box => box.Multiline)!.Text = "已发续费报价";
            ArchiveUi.Find<Button>(form, button => button.Text == "保存记录")!.PerformClick();
            return Task.CompletedTask;
        });
        await ArchiveUi.InvokeAsync(page, "ShowFollowsAsync", Rows().Single());
        // Once a record is saved, the row's IsFollowing turns true after the list reloads.
        await ArchiveUi.Until(() => Rows().Single().IsFollowing);
        var shown = new List<string>();
        ArchiveUi.Answer(form => form.Text == "续费催办记录", form =>
        {
            var records = ArchiveUi.Find<DataGridView>(form, _ => true)!;
            // Keeps only the 记录人 and 内容 columns of every record row. The recorder of the new
            // record is expected to be 管理员.
            shown.AddRange(records.Rows.Cast<DataGridViewRow>().SelectMany(row => records.Columns.Cast<DataGridViewColumn>().Where(column => column.HeaderText is "记录人" or "内容").Select(column => Convert.ToString(row.Cells[column.Index].Value) ?? "")));
            form.Close();
            return Task.CompletedTask;
        });
        await ArchiveUi.InvokeAsync(page, "ShowFollowsAsync", Rows().Single());
        Assert.Contains("已发续费报价", shown);
        Assert.Contains("管理员", shown);

        // Resetting the filter brings back all three rows.
        ArchiveUi.Find<Button>(page, button => button.Text == "重置筛选")!.PerformClick();
        await ArchiveUi.Until(() => Rows().Count == 3);
        ArchiveUi.AnswerMessage(DialogResult.Yes);
        // ArchiveAsync on 青松商标, confirmed with Yes, must remove it from _rows.
        await ArchiveUi.InvokeAsync(page, "ArchiveAsync", Rows().Single(row => row.Name == "青松商标"));
        Assert.DoesNotContain(Rows(), row => row.Name == "青松商标");
    });

    /// <summary>
    /// A click on the 续费催办 cell of the first row must open the follow-record dialog.
    /// </summary>
    [Fact]
    public void ExpiryRenewalReminderLinkOpensTheFollowRecords() => ArchiveUi.Run(async () =>
    {
        var api = SignedIn();
        using var page = new ExpiryServicesPage(api, await SessionUserAsync(api)) { Size = new Size(1400, 900) };
        ArchiveUi.Host(page, api);
        await page.LoadDataAsync();
        var grid = ArchiveUi.Field<DataGridView>(page, "_grid");
        var opened = false;
        ArchiveUi.Answer(form => form.Text == "续费催办记录", form => { opened = true; form.Close(); return Task.CompletedTask; });
        // OnCellContentClick is the protected DataGridView method that raises CellContentClick,
        // called here with the 续费催办 column and row 0 as a click on that cell's content would.
        await ArchiveUi.InvokeAsync(grid, "OnCellContentClick", new DataGridViewCellEventArgs(grid.Columns["续费催办"].Index, 0));
        await ArchiveUi.Until(() => opened);
    });

    /// <summary>
    /// Checks each filter in turn: tab, overdue card, date range, manager and follow status.
    /// </summary>
    [Fact]
    public void EachExpiryFilterNarrowsTheList() => ArchiveUi.Run(async () =>
    {
        var api = SignedIn();
        // The user is taken straight from the session here, without first loading menus as
        // SessionUserAsync does.
        using var page = new ExpiryServicesPage(api, (await server.SessionAsync(api)).User) { Size = new Size(1400, 900) };
        ArchiveUi.Host(page, api);
        await page.LoadDataAsync();
        IReadOnlyList<ExpiryServiceRow> Rows() => ArchiveUi.Field<IReadOnlyList<ExpiryServiceRow>>(page, "_rows");
        List<string> Names() => Rows().Select(row => row.Name).ToList();
        // Each step waits for a list that the one before it did not show, so no load outlives the test.
        async Task ResetUntilShown(string name)
        {
            ArchiveUi.Find<Button>(page, button => button.Text == "重置筛选")!.PerformClick();
            await ArchiveUi.Until(() => Names().Contains(name));
        }
        void Search() => ArchiveUi.Find<Button>(page, button => button.Text == "搜索")!.PerformClick();
        Assert.Contains("远山商标", Names());

        ArchiveUi.Find<Button>(page, button => (string?)button.Tag == "EmployeeExpiryService")!.PerformClick();
        // The employee tab holds only 会计继续教育.
        await ArchiveUi.Until(() => Names().SequenceEqual(["会计继续教育"]));
        ArchiveUi.Find<Button>(page, button => (string?)button.Tag == "CompanyExpiryService")!.PerformClick();
        await ArchiveUi.Until(() => Names().Contains("远山商标"));

        // The 逾期 card is a rounded panel found by its label. Click raises its Click event.
        ArchiveUi.Click(ArchiveUi.Find<CustomerRoundedPanel>(page, card => card.Controls.OfType<Label>().Any(label => label.Text == "逾期"))!);
        // Overdue means DaysUntilExpiry below zero for every row shown, and 星河商标 must be among
        // them.
        await ArchiveUi.Until(() => Names().Contains("星河商标") && Rows().All(row => row.DaysUntilExpiry < 0));
        await ResetUntilShown("远山商标");

        // The range 2023-01-01 to 2024-12-31 keeps 星河商标 and drops 远山商标. Both pickers get Checked
        // as well as a date.
        var (start, end) = (ArchiveUi.Field<DateTimePicker>(page, "_startDate"), ArchiveUi.Field<DateTimePicker>(page, "_endDate"));
        (start.Value, end.Value, start.Checked, end.Checked) = (new DateTime(2023, 1, 1), new DateTime(2024, 12, 31), true, true);
        Search();
        await ArchiveUi.Until(() => Names().Contains("星河商标") && !Names().Contains("远山商标"));
        await ResetUntilShown("远山商标");

        var manager = ArchiveUi.Field<ComboBox>(page, "_manager");
        // The manager item is picked by its display text 张伟. Single fails if no item or more than
        // one has that text.
        manager.SelectedItem = manager.Items.Cast<object>().Single(item => item.ToString() == "张伟");
        Search();
        await ArchiveUi.Until(() => Names().SequenceEqual(["远山商标"]));
        // The reset waits for 星河商标, because the manager filter left only 远山商标 and that name alone
        // would not show the reset took effect.
        await ResetUntilShown("星河商标");

        // Changing the status box filters without Search. Index 1 must leave only rows not being
        // followed, which excludes 星河商标.
        ArchiveUi.Field<ComboBox>(page, "_status").SelectedIndex = 1;
        await ArchiveUi.Until(() => !Names().Contains("星河商标") && Rows().All(row => !row.IsFollowing));
    });

    // ---- business reports ----

    [Fact]
    public void BusinessReportsAreListedCreatedBatchCreatedEditedDeletedAndExported() => ArchiveUi.Run(async () =>
    {
        // Switches report tabs, creates one report, batch-creates two classes, edits a remark
        // cell, deletes the created report and exports the list.
        var api = SignedIn();
        using var page = new ReportBusinessPage(api, await SessionUserAsync(api)) { Size = new Size(1400, 900) };
        ArchiveUi.Host(page, api);
        await page.LoadDataAsync();
        IReadOnlyList<BusinessReportRow> Rows() => ArchiveUi.Field<IReadOnlyList<BusinessReportRow>>(page, "_rows");
        Assert.Contains(Rows(), row => row.Name == "华联");
        // The 问题报告 tab shows only 打印机故障.
        ArchiveUi.Find<Button>(page, button => button.Text == "问题报告")!.PerformClick();
        await ArchiveUi.Until(() => Rows().Select(row => row.Name).SequenceEqual(["打印机故障"]));
        ArchiveUi.Find<Button>(page, button => button.Text == "业务申报")!.PerformClick();
        await ArchiveUi.Until(() => Rows().Any(row => row.Name == "华联"));

        // The single-report dialog's title joins baa.dvb.aws() with 业务申报. Its first two rounded
        // text boxes take the applicant and the name.
        ArchiveUi.Answer(form => form.Text == baa.dvb.aws() + "业务申报", form =>
        {
            var boxes = ArchiveUi.All(form).OfType<CustomerRoundedTextBox>().ToList();
            boxes[0].Text = "测试申请人";
            boxes[1].Text = "测试商标";
            ArchiveUi.Find<Button>(form, button => button.Text == baa.dvb.Ix())!.PerformClick();
            return Task.CompletedTask;
        });
        // [null] passes one null argument, which opens the dialog for a new report.
        await ArchiveUi.InvokeAsync(page, "EditAsync", [null]);
        // A new report is dated today, written as yyyy-MM-dd.
        Assert.Contains(Rows(), row => row.Applicant == "测试申请人" && row.Name == "测试商标" && row.ReportDate == DateTime.Today.ToString("yyyy-MM-dd"));

        ArchiveUi.Answer(form => form.Text == baa.dvb.BaQ(), form =>
        {
            var boxes = ArchiveUi.All(form).OfType<CustomerRoundedTextBox>().ToList();
            boxes[0].Text = "批量申请人";
            boxes[1].Text = "批量商标";
            var classes = ArchiveUi.Find<CheckedListBox>(form, _ => true)!;
            // Checking items 0 and 2 creates one report per checked class, here classes 1 and 3,
            // as the check below expects.
            classes.SetItemChecked(0, true);
            classes.SetItemChecked(2, true);
            // The message box that follows the batch save is answered with OK.
            ArchiveUi.AnswerMessage(DialogResult.OK);
            ArchiveUi.Find<Button>(form, button => button.Text == baa.dvb.abb())!.PerformClick();
            return Task.CompletedTask;
        });
        await ArchiveUi.InvokeAsync(page, "BatchCreateAsync");
        Assert.Equal(["1", "3"], Rows().Where(row => row.Name == "批量商标").Select(row => row.Class).OrderBy(value => value));

        var grid = ArchiveUi.Field<DataGridView>(page, "_grid");
        // The index in _rows is also used as the grid row index, so the grid must list the rows in
        // the same order.
        var index = Rows().ToList().FindIndex(row => row.Name == "华联");
        // The remark is edited through column FR, and the check below reads the row's Remark.
        var cell = grid[grid.Columns["FR"]!.Index, index];
        // SaveCellAsync reads _oldCellValue. The test sets it to the cell's current value before
        // changing the cell, and the rollback test shows that a refused save restores this value.
        typeof(ReportBusinessPage).GetField("_oldCellValue", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(page, cell.Value);
        cell.Value = "已催款";
        await ArchiveUi.InvokeAsync(page, "SaveCellAsync", index, cell.ColumnIndex);
        Assert.Equal("已催款", Rows().Single(row => row.Name == "华联").Remark);

        ArchiveUi.AnswerMessage(DialogResult.Yes);
        // DeleteAsync is confirmed with Yes.
        await ArchiveUi.InvokeAsync(page, "DeleteAsync", Rows().Single(row => row.Name == "测试商标"));
        Assert.DoesNotContain(Rows(), row => row.Name == "测试商标");

        var export = Path.Combine(Path.GetTempPath(), $"reports-{Guid.NewGuid():N}.xlsx");
        // The export answers the save dialog with the path and its closing message with OK.
        ArchiveUi.AnswerFile(export);
        ArchiveUi.AnswerMessage(DialogResult.OK);
        await ArchiveUi.InvokeAsync(page, "ExportAsync");
        var sheet = Cells(export);
        Assert.Equal("申报日期", sheet[0][0]);
        // The sheet has one header row and one line per report in _rows.
        Assert.Equal(Rows().Count + 1, sheet.Count);
    });

    /// <summary>
    /// Creates category 测试分类 mapped to ticket type 1112 and the handler field, selects it on the
    /// page, then deletes it from its editor.
    /// </summary>
    [Fact]
    public void ReportCategoriesAreCreatedWithTheirFieldMappingAndDeleted() => ArchiveUi.Run(async () =>
    {
        var api = SignedIn();
        using var page = new ReportBusinessPage(api, await SessionUserAsync(api)) { Size = new Size(1400, 900) };
        ArchiveUi.Host(page, api);
        await page.LoadDataAsync();
        ArchiveUi.Answer(form => form is ReportCategoryEditorDialog, form =>
        {
            ArchiveUi.Field<CustomerRoundedTextBox>(form, "_name").Text = "测试分类";
            ArchiveUi.Connect(ArchiveUi.Field<ReportMappingCanvas>(form, "_categoryCanvas"), "1112", BusinessIds.ReportCategoryNode);
            ArchiveUi.Connect(ArchiveUi.Field<ReportMappingCanvas>(form, "_fieldCanvas"), "persons", BusinessIds.ReportHandlerField);
            ArchiveUi.Field<Button>(form, "_save").PerformClick();
            return Task.CompletedTask;
        });
        // True is used to create a category, and false is used after the category has been
        // selected.
        await ArchiveUi.InvokeAsync(page, "EditCategoriesAsync", true);
        var configuration = await api.GetReportConfigurationAsync();
        var created = configuration.Categories.Single(category => category.Name == "测试分类");
        Assert.Equal([1112L], created.TicketTypeIds);
        // The handler field of the new category takes persons as its source.
        Assert.Equal("persons", created.Fields.Single(field => field.Key == BusinessIds.ReportHandlerField).SourceKey);

        ArchiveUi.Find<Button>(page, button => button.Text == "测试分类")!.PerformClick();
        // Clicking the category's button must set _category to that category's Code.
        await ArchiveUi.Until(() => ArchiveUi.Field<string>(page, "_category") == created.Code);
        ArchiveUi.Answer(form => form is ReportCategoryEditorDialog, form =>
        {
            // The Yes answer is queued before the delete button so the confirm prompt is met.
            ArchiveUi.AnswerMessage(DialogResult.Yes);
            ArchiveUi.Find<Button>(form, button => button.Text == BusinessStrings.DeleteCategory)!.PerformClick();
            return Task.CompletedTask;
        });
        await ArchiveUi.InvokeAsync(page, "EditCategoriesAsync", false);
        Assert.DoesNotContain((await api.GetReportConfigurationAsync()).Categories, category => category.Id == created.Id);
    });

    // ---- received documents ----

    [Fact]
    public void ReceivedDocumentsAreListedUploadedEditedDeletedExportedAndSaved() => ArchiveUi.Run(async () =>
    {
        var api = SignedIn();
        // The page is opened from the side bar as the main window opens it, instead of being built
        // here.
        var page = await MainWindowTests.OpenFromSideBarAsync<ReceivedDocumentPage>(server, api, ClientMenuCatalog.ReceivedDocumentPath);
        IReadOnlyList<ReceivedDocumentRow> Rows() => ArchiveUi.Field<IReadOnlyList<ReceivedDocumentRow>>(page, "_rows");
        Assert.Contains(Rows(), row => row.DocumentType == "登记证书");
        // Category buttons are matched by the start of their text.
        ArchiveUi.Find<Button>(page, button => button.Text.StartsWith("특허", StringComparison.Ordinal))!.PerformClick();
        // The count check stops an empty list from passing All, which is true when there are no
        // rows.
        await ArchiveUi.Until(() => Rows().All(row => row.Category == TrademarkDocumentCategory.Patent) && Rows().Count > 0);
        ArchiveUi.Find<Button>(page, button => button.Text.StartsWith("전체", StringComparison.Ordinal))!.PerformClick();
        await ArchiveUi.Until(() => Rows().Any(row => row.Category != TrademarkDocumentCategory.Patent));

        // Two entries: 新商标 is new, while 星河 with number 2024100001 is already held, so the popup's
        // first row is expected to name 星河.
        var upload = TempFile(".json", """
            [{ "trademarkName": "新商标", "applicationNumber": "2025100009", "applicant": "华联贸易", "documentType": "受理通知书" },
             { "trademarkName": "星河", "applicationNumber": "2024100001", "documentType": "初审公告通知书" }]
            """);
        var popups = 0;
        object? duplicate = null;
        ArchiveUi.Answer(form => form.Text == "파일 일괄 등록", async form =>
        {
            ArchiveUi.AnswerFile(upload);
            ArchiveUi.Find<Button>(form, button => button.Text == "파일 선택")!.PerformClick();
            // Keeps the first row's 상표 value from the classification popup and counts how often
            // the popup shows.
            ArchiveUi.Answer(popup => popup.Text == "파일 수발신 분류 결과", popup => { duplicate = ArchiveUi.Find<DataGridView>(popup, grid => grid.Rows.Count > 0)!.Rows[0].Cells["상표"].FormattedValue; popups++; popup.Close(); return Task.CompletedTask; });
            var start = ArchiveUi.Find<Button>(form, button => button.Text == "등록 시작")!;
            start.PerformClick();
            // 닫기 is ignored until the upload has ended, after the result popup.
            await ArchiveUi.Until(() => popups == 1 && start.Enabled);
            ArchiveUi.Find<Button>(form, button => button.Text == "닫기")!.PerformClick();
        });
        // BatchUpload returns after the upload dialog is closed with 닫기.
        await ArchiveUi.InvokeAsync(page, "BatchUpload");
        Assert.Contains(Rows(), row => row.TrademarkName == "新商标" && row.Category == TrademarkDocumentCategory.Trademark);
        Assert.Equal("星河", duplicate);

        ArchiveUi.Answer(form => form.Text == "비고 수정", form =>
        {
            ArchiveUi.Find<TextBox>(form, _ => true)!.Text = "原件已归档";
            ArchiveUi.Find<Button>(form, button => button.Text == "저장")!.PerformClick();
            return Task.CompletedTask;
        });
        // EditSelectedAsync takes the row and the field to edit, and the 비고 수정 dialog saves the
        // new remark.
        await ArchiveUi.InvokeAsync(page, "EditSelectedAsync", Rows().Single(row => row.DocumentType == "登记证书"), DocumentEditField.Remark);
        Assert.Equal("原件已归档", Rows().Single(row => row.DocumentType == "登记证书").Remark);

        // This delete is confirmed with OK, not Yes.
        ArchiveUi.AnswerMessage(DialogResult.OK);
        await ArchiveUi.InvokeAsync(page, "DeleteSelectedAsync", Rows().Single(row => row.TrademarkName == "新商标"));
        Assert.DoesNotContain(Rows(), row => row.TrademarkName == "新商标");

        var export = Path.Combine(Path.GetTempPath(), $"documents-{Guid.NewGuid():N}.xlsx");
        ArchiveUi.AnswerFile(export);
        await ArchiveUi.InvokeAsync(page, "ExportFileAsync");
        // A second export onto the same file replaces it once the save dialog's overwrite prompt is answered.
        ArchiveUi.AnswerFile(export);
        ArchiveUi.AnswerMessage(DialogResult.OK);
        await ArchiveUi.InvokeAsync(page, "ExportFileAsync");
        Assert.Equal("문서일자", Cells(export)[0][0]);
        // The file holds one header row plus _total data rows, so the exported row count follows
        // _total.
        Assert.Equal(ArchiveUi.Field<long>(page, "_total") + 1, Cells(export).Count);

        var saved = Path.Combine(Path.GetTempPath(), $"notice-{Guid.NewGuid():N}.pdf");
        ArchiveUi.AnswerFile(saved);
        // Downloads the file of the row with id archive:1063 to the answered path. Only its PDF
        // header is checked.
        await ArchiveDocumentFiles.DownloadAsync(page, api, Rows().Single(row => row.Id == "archive:1063"));
        Assert.StartsWith("%PDF-", File.ReadAllText(saved));
    });

    /// <summary>
    /// Card tables have 8 columns with headers in row 0. For each data row, the cells under six
    /// headers are joined with | and one card must give the 星河 document.
    /// </summary>
    [Fact]
    public void ReceivedDocumentCardsShowEachValueUnderItsHeader() => ArchiveUi.Run(async () =>
    {
        var page = await MainWindowTests.OpenFromSideBarAsync<ReceivedDocumentPage>(server, SignedIn(), ClientMenuCatalog.ReceivedDocumentPath);
        string[] headers = ["출원번호", "출원인", "상표명", "분류", "등록번호", "구분"];
        var shown = ArchiveUi.All(ArchiveUi.Field<FlowLayoutPanel>(page, "_cards")).OfType<TableLayoutPanel>().Where(table => table.ColumnCount == 8)
            .SelectMany(table => Enumerable.Range(1, table.RowCount - 1).Select(row => string.Join("|", headers.Select(header =>
                table.GetControlFromPosition(table.GetColumn(table.Controls.Cast<Control>().Single(cell => table.GetRow(cell) == 0 && cell.Text == header)), row)!.Text))));
        Assert.Contains("2024100001|星河科技|星河|9|—|初审公告通知书", shown);
    });

    [Fact]
    public void ReceivedDocumentsFilterByDateAndCountAsNumbers() => ArchiveUi.Run(async () =>
    {
        var api = SignedIn();
        using var page = new ReceivedDocumentPage(api, await SessionUserAsync(api)) { Size = new Size(1400, 900) };
        ArchiveUi.Host(page, api);
        await page.LoadDataAsync();
        // The first number label shows _total as plain digits.
        Assert.Equal(ArchiveUi.Field<long>(page, "_total").ToString(), ArchiveUi.Field<Label[]>(page, "_numbers")[0].Text);

        ArchiveUi.Answer(form => form.Text == "문서 검색", form =>
        {
            // The search dialog's first two date pickers are direct children of the form and are
            // taken as start and end.
            var pickers = form.Controls.OfType<DateTimePicker>().ToList();
            pickers[0].Value = new DateTime(2025, 2, 1);
            pickers[1].Value = new DateTime(2025, 2, 28);
            pickers[0].Checked = pickers[1].Checked = true;
            ArchiveUi.Find<Button>(form, button => button.Text == "검색")!.PerformClick();
            return Task.CompletedTask;
        });
        await ArchiveUi.InvokeAsync(page, "FilterAsync");

        // Of all documents, only 授权通知书 falls within 2025-02-01 to 2025-02-28.
        Assert.Equal(["授权通知书"], ArchiveUi.Field<IReadOnlyList<ReceivedDocumentRow>>(page, "_rows").Select(row => row.DocumentType));
    });

    // ---- the rules the jobs rest on ----

    [Fact]
    public void ArchiveStatusFollowsTheEndDayAndTheReminderPeriod()
    {
        // Status is a private static method that takes an ArchiveRow. Of builds a row in which
        // only the status text, the end day and RemindMonths vary.
        var status = typeof(ServiceArchivePage).GetMethod("Status", BindingFlags.NonPublic | BindingFlags.Static)!;
        string Of(string status_, string end, int remind) =>
            (string)status.Invoke(null, [new ArchiveRow(1, "", "", "", "", 1, "", "", status_, "", end, "", null, "", "", 0, 0, null) { RemindMonths = remind }])!;
        var archive = Locales.Current.Archive;
        // A scrapped status wins over an end day long past.
        Assert.Equal(archive.Scrapped, Of(archive.Scrapped, "2000-01-01", 1));
        // Yesterday gives Expired, and today with one month of reminder gives ExpiresSoon.
        Assert.Equal(archive.Expired, Of("", DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd"), 1));
        Assert.Equal(archive.ExpiresSoon, Of("", DateTime.Today.ToString("yyyy-MM-dd"), 1));
        // With RemindMonths 3, an end exactly three months away is ExpiresSoon, and one day later
        // it is Valid, so the window includes its last day.
        Assert.Equal(archive.ExpiresSoon, Of("", DateTime.Today.AddMonths(3).ToString("yyyy-MM-dd"), 3));
        Assert.Equal(archive.Valid, Of("", DateTime.Today.AddMonths(3).AddDays(1).ToString("yyyy-MM-dd"), 3));
        // RemindMonths 0 leaves no reminder window, so even an end day of today counts as Valid.
        Assert.Equal(archive.Valid, Of("", DateTime.Today.ToString("yyyy-MM-dd"), 0));
        // An end day that does not parse as a date gives Valid.
        Assert.Equal(archive.Valid, Of("", "not a date", 1));
    }

    [Fact]
    public void TheRouteNamesTheRecordByItsIdOnly()
    {
        // QueryId is a private static method that takes a route and returns its id query value as
        // a long, or null.
        var query = typeof(ServiceArchivePage).GetMethod("QueryId", BindingFlags.NonPublic | BindingFlags.Static)!;
        long? Of(string? route) => (long?)query.Invoke(null, [route]);
        // The id is found among other parameters. The key is matched by case, so ID gives null, as
        // do a non-numeric value, a route without a query and a blank route.
        Assert.Equal(42, Of("/archive?x=1&id=42"));
        Assert.Null(Of("/archive?ID=42"));
        Assert.Null(Of("/archive?id=abc"));
        Assert.Null(Of("/archive"));
        Assert.Null(Of(" "));
    }

    [Fact]
    public void TheGalleryTakesAtMostTenPicturesAllOrNoneAndOnlyWhenEditable() => ArchiveUi.Run(async () =>
    {
        // The first gallery starts empty and editable. The second starts from one stored path and
        // is read-only.
        using var api = SignedIn();
        using var gallery = new ArchiveImageGallery(api, [], true);
        var picture = TempPicture();
        gallery.AddFiles(Enumerable.Repeat(picture, 9).ToList());
        // Nine pictures plus two would make eleven, more than ten, so the call throws and neither
        // picture is added, leaving nine.
        Assert.Throws<ArgumentException>(() => gallery.AddFiles([picture, picture]));
        Assert.Equal(9, gallery.GetImages().Count);
        gallery.RemoveItem(0);
        Assert.Equal(8, gallery.GetImages().Count);
        using var readOnly = new ArchiveImageGallery(api, ["/archive-files/1051"], false);
        // A read-only gallery refuses AddFiles with InvalidOperationException, and RemoveItem
        // leaves its one image in place.
        Assert.Throws<InvalidOperationException>(() => readOnly.AddFiles([picture]));
        readOnly.RemoveItem(0);
        Assert.Equal("/archive-files/1051", Assert.Single(readOnly.GetImages()).Source);
        // The await keeps the lambda a Func<Task> for Run.
        await Task.CompletedTask;
    });

    /// <summary>
    /// An end day of 2000-01-01 is refused with exactly one message, and record 1062 keeps its
    /// 2020-01-31 end.
    /// </summary>
    [Fact]
    public void ARenewalEndingBeforeItsStartIsRefusedAndNothingIsSent() => ArchiveUi.Run(async () =>
    {
        using var page = await OpenArchivesAsync();
        var messages = new List<string>();
        ArchiveUi.Answer(form => form is ArchiveRenewDialog, form =>
        {
            var end = ArchiveUi.Field<ExpenseDateFilter>(form, "_end");
            end.Value = new DateTime(2000, 1, 1);
            end.Checked = true;
            ArchiveUi.AnswerMessage(DialogResult.OK, messages);
            ArchiveUi.Field<Button>(form, "_save").PerformClick();
            // The dialog stays up after the refusal, so once the message text is recorded, the
            // next visible form of any kind triggers closing the dialog itself.
            ArchiveUi.Answer(_ => messages.Count > 0, _ => { form.Close(); return Task.CompletedTask; });
            return Task.CompletedTask;
        });
        await ArchiveUi.InvokeAsync(page, "DoRenew", Row(page, "复印机"));
        Assert.Single(messages);
        Assert.Equal("2020-01-31", (string?)(await DataAsync("/api/archives/1062"))["archive"]!["serviceEndTime"]);
    });

    /// <summary>
    /// A customer typed in but not picked from the drop-down is refused with one message, and no
    /// record is created.
    /// </summary>
    [Fact]
    public void AnArchiveIsSavedOnlyForACustomerPickedFromTheList() => ArchiveUi.Run(async () =>
    {
        using var page = await OpenArchivesAsync();
        var messages = new List<string>();
        ArchiveUi.Answer(form => form is ArchiveEditorDialog, form =>
        {
            ArchiveUi.Field<ComboBox>(form, "_customer").Text = "未登记客户";
            ArchiveUi.Field<TextBox>(form, "_name").Text = "无客户设备";
            ArchiveUi.AnswerMessage(DialogResult.OK, messages);
            ArchiveUi.Field<Button>(form, "_save").PerformClick();
            ArchiveUi.Answer(_ => messages.Count > 0, _ => { form.Close(); return Task.CompletedTask; });
            return Task.CompletedTask;
        });
        await ArchiveUi.InvokeAsync(page, "OpenCreate", 1001L);
        Assert.Single(messages);
        Assert.DoesNotContain(await ArchivesAsync(1001), row => (string?)row["name"] == "无客户设备");
    });

    /// <summary>
    /// Pressing 开始导入 with no file chosen gives one message and adds no record.
    /// </summary>
    [Fact]
    public void TheImportNeedsAFileBeforeItSendsAnything() => ArchiveUi.Run(async () =>
    {
        using var page = await OpenArchivesAsync();
        var messages = new List<string>();
        ArchiveUi.Answer(form => form is OrderActionDialog, form =>
        {
            ArchiveUi.AnswerMessage(DialogResult.OK, messages);
            ArchiveUi.Find<Button>(form, button => button.Text == "开始导入")!.PerformClick();
            ArchiveUi.Answer(_ => messages.Count > 0, _ => { form.Close(); return Task.CompletedTask; });
            return Task.CompletedTask;
        });
        // The count taken before the import shows that nothing was added.
        var before = (await ArchivesAsync(1001)).Count;
        await ArchiveUi.InvokeAsync(page, "ImportCurrentExcel", 1001L);
        Assert.Single(messages);
        Assert.Equal(before, (await ArchivesAsync(1001)).Count);
    });

    /// <summary>
    /// Category 1001 has children, so even after Yes it must still be on the server.
    /// </summary>
    [Fact]
    public void ACategoryWithChildrenIsNotDeleted() => ArchiveUi.Run(async () =>
    {
        var api = SignedIn();
        using var page = new ArchiveCategoryPage(api, await SessionUserAsync(api));
        ArchiveUi.Host(page, api);
        await page.LoadDataAsync();
        ArchiveUi.AnswerMessage(DialogResult.Yes);
        await ArchiveUi.InvokeAsync(page, "DeleteAsync", new ArchiveCategory(1001, "设备采购", 0));
        Assert.Contains((await DataAsync("/api/desktop/inventoryeN")).AsArray(), row => (long)row!["id"]! == 1001);
    });

    /// <summary>
    /// A report is created, loaded into the page, then deleted on the server. Editing its eY cell
    /// then fails with not found, the cell goes back to 回滚测试 and the error label shows the message.
    /// </summary>
    [Fact]
    public void AReportCellTheServerRefusesIsRolledBack() => ArchiveUi.Run(async () =>
    {
        var api = SignedIn();
        // The report is saved through the API first, so the page's load includes it.
        await api.SaveBusinessReportAsync(null, new BusinessReportInput("2025-05-05", "es", "回滚申请人", "回滚测试", "", "", "", "", "", "", false, ""));
        using var page = new ReportBusinessPage(api, await SessionUserAsync(api)) { Size = new Size(1400, 900) };
        ArchiveUi.Host(page, api);
        await page.LoadDataAsync();
        var rows = ArchiveUi.Field<IReadOnlyList<BusinessReportRow>>(page, "_rows");
        var index = rows.ToList().FindIndex(row => row.Name == "回滚测试");
        await api.DeleteBusinessReportAsync(rows[index].Id);
        var grid = ArchiveUi.Field<DataGridView>(page, "_grid");
        // Column eY holds the report name, as the restored value 回滚测试 shows.
        var cell = grid[grid.Columns["eY"]!.Index, index];
        typeof(ReportBusinessPage).GetField("_oldCellValue", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(page, cell.Value);
        cell.Value = "改名";
        ArchiveUi.AnswerMessage(DialogResult.OK);
        await ArchiveUi.InvokeAsync(page, "SaveCellAsync", index, cell.ColumnIndex);
        Assert.Equal("回滚测试", cell.Value);
        Assert.Contains("not found", ArchiveUi.Field<Label>(page, "_error").Text);
    });

    [Fact]
    public void AnAlertInboxDocumentIsNotEdited() => ArchiveUi.Run(async () =>
    {
        var api = SignedIn();
        using var page = new ReceivedDocumentPage(api, await SessionUserAsync(api));
        ArchiveUi.Host(page, api);
        await page.LoadDataAsync();
        // Exactly one loaded row must come from the alert inbox.
        var row = ArchiveUi.Field<IReadOnlyList<ReceivedDocumentRow>>(page, "_rows").Single(item => item.Source == DocumentSource.AlertInbox);
        var messages = new List<string>();
        ArchiveUi.AnswerMessage(DialogResult.OK, messages);
        // Editing that row shows one message and leaves the record unchanged.
        await ArchiveUi.InvokeAsync(page, "EditSelectedAsync", row, DocumentEditField.Remark);
        Assert.Single(messages);
        // The server also refuses the update with ClientApiException, so the rule is kept there as
        // well as in the page.
        await Assert.ThrowsAsync<ClientApiException>(() => api.UpdateReceivedDocumentAsync(row.Id, DocumentEditField.Remark, "x"));
    });

    [Fact]
    public void ASyncTheServerCannotRunShowsItsMessageOnTheBar() => ArchiveUi.Run(async () =>
    {
        var api = SignedIn();
        using var host = new Form();
        var refreshed = false;
        // Record id 999999 is not held by the server. The callback records whether the bar asked
        // for a refresh.
        var bar = new ArchiveTrademarkSyncBar(api, 999999, "", _ => { refreshed = true; return Task.CompletedTask; });
        host.Controls.Add(bar);
        host.Show();
        bar.Controls.OfType<Button>().First().PerformClick();
        // The status label is the one named by baa.dvb.JK().
        var status = bar.Controls.OfType<Label>().Single(label => label.Name == baa.dvb.JK());
        await ArchiveUi.Until(() => status.Text.Contains("not found"));
        Assert.False(refreshed);
        // After the failure every button of the bar is enabled again.
        Assert.True(bar.Controls.OfType<Button>().All(button => button.Enabled));
        // The bar is not hosted through Host, so its client is disposed here, and the form goes
        // when its using ends.
        api.Dispose();
    });

    /// <summary>
    /// The name must match exactly one row in the page's _rows.
    /// </summary>
    private static ArchiveRow Row(ServiceArchivePage page, string name) =>
        ArchiveUi.Field<IReadOnlyList<ArchiveRow>>(page, "_rows").Single(row => row.Name == name);

    /// <summary>
    /// Reads the records of one category from a path ending in its id and returns each list entry
    /// as a JSON object.
    /// </summary>
    private async Task<List<JsonObject>> ArchivesAsync(long categoryId) =>
        (await DataAsync($"/api/desktop/inventoryfnIx1Il1000fi{categoryId}"))["list"]!.AsArray().Select(row => row!.AsObject()).ToList();

    /// <summary>
    /// Each response wraps its payload in data.
    /// </summary>
    private async Task<JsonNode> DataAsync(string path) => (await GetAsync(path))["data"]!;

    private static string TempFile(string extension, string content)
    {
        // A GUID in the name keeps files apart across tests and runs.
        var path = Path.Combine(Path.GetTempPath(), $"archive-{Guid.NewGuid():N}{extension}");
        File.WriteAllText(path, content);
        return path;
    }

    private static string TempPicture()
    {
        var path = Path.Combine(Path.GetTempPath(), $"picture-{Guid.NewGuid():N}.png");
        // A blank 12×8 bitmap saved as PNG gives a valid picture file.
        using var bitmap = new Bitmap(12, 8);
        bitmap.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        return path;
    }

    private static string[] FirstCells(string workbook) => Cells(workbook)[0];

    private static List<string[]> Cells(string workbook)
    {
        // Reads the first sheet row by row, with each cell turned into text and an empty string
        // for no value.
        using var reader = ExcelDataReader.ExcelReaderFactory.CreateReader(File.OpenRead(workbook));
        var rows = new List<string[]>();
        while (reader.Read())
            rows.Add(Enumerable.Range(0, reader.FieldCount).Select(column => Convert.ToString(reader.GetValue(column)) ?? "").ToArray());
        return rows;
    }

    // ---- helpers ----

    /// <summary>The state a sign-in leaves for the REST helpers (sign-in itself stops at the licence check).</summary>
    private ClientApi SignedIn() => server.SignedIn();

    /// <summary>The user of the session sign-in makes, once the menus are loaded as the main window loads them before a page.</summary>
    private async Task<ClientUser> SessionUserAsync(ClientApi api)
    {
        await api.GetMenusAsync();
        return (await server.SessionAsync(api)).User;
    }

    private async Task<JsonObject> GetAsync(string path)
    {
        // A new HttpClient for each call carries nothing from the ClientApi session. The whole
        // response body is parsed as a JSON object.
        using var http = new HttpClient();
        return JsonNode.Parse(await http.GetStringAsync(server.Url + path))!.AsObject();
    }
}

/// <summary>
/// Runs a test on the UI thread, and answers the dialogs it opens. Mono's Windows Forms runs one
/// message loop per process for good (a loop started on a later thread gets no timers), so the tests
/// share one UI thread that lives as long as the test run.
/// </summary>
internal static class ArchiveUi
{
    /// <summary>
    /// Created once, on first use, and shared by every UI test for the rest of the run.
    /// </summary>
    private static readonly Lazy<Control> Loop = new(() =>
    {
        // The control is made on the one UI thread of the window tests, which DashUi starts when
        // the test assembly loads.
        Control marshal = null!;
        // Send runs the callback synchronously on that thread, so marshal is set by the time Send
        // returns.
        DashUi.Context.Send(_ =>
        {
            marshal = new Control();
            // Reading Handle creates the window handle, which BeginInvoke and Invoke need to post
            // work to this thread.
            _ = marshal.Handle;
        }, null);
        return marshal;
    });

    /// <summary>Shows a page in a window of its own; disposing the page closes the window and its client.</summary>
    public static void Host(Control page, ClientApi api)
    {
        // The form takes the page's size and stays out of the taskbar.
        var form = new Form { ShowInTaskbar = false, Size = page.Size };
        form.Controls.Add(page);
        var closed = false;
        // The form disposes the page again: the guard ends that round.
        page.Disposed += (_, _) =>
        {
            if (closed) return;
            closed = true;
            form.Dispose();
            api.Dispose();
        };
        // Shown without blocking, so the test body carries on while the page is visible.
        form.Show();
    }

    public static void Run(Func<Task> body)
    {
        // Loop failures left from an earlier test are cleared, so only this test's failures are
        // thrown below.
        DashUi.ClearLoopFailures();
        var loop = Loop.Value;
        var done = new TaskCompletionSource<bool>();
        // Filled on the UI thread just before the body runs, so forms already open are left alone
        // afterwards.
        var before = new HashSet<Form>();
        // The async body is posted to the UI thread, where its awaits resume. Its outcome is
        // handed to done.
        loop.BeginInvoke(new Action(async () =>
        {
            before.UnionWith(Application.OpenForms.Cast<Form>());
            try { await body(); done.TrySetResult(true); }
            catch (Exception error) { done.TrySetException(error); }
        }));
        // The test thread waits at most 90 seconds while the UI thread keeps pumping messages.
        var finished = done.Task.Wait(TimeSpan.FromSeconds(90));
        // Whatever the test left open is closed on the UI thread, which also ends a dialog nobody answered.
        var left = new List<string>();
        loop.Invoke(new Action(() =>
        {
            // Newest forms go first, so a dialog closes before the form that opened it. Setting
            // Cancel ends any modal loop still waiting.
            foreach (var form in Application.OpenForms.Cast<Form>().Where(form => !before.Contains(form)).Reverse().ToList())
            {
                left.Add($"{form.GetType().Name} '{form.Text}' {Describe(form)}");
                form.DialogResult = DialogResult.Cancel;
                form.Dispose();
            }
        }));
        // Errors are raised in this order: loop failures first, then a timeout listing the open
        // forms, then a failure wrapped with the forms it left open. Otherwise GetResult gives the
        // body's own result or exception.
        DashUi.ThrowLoopFailures();
        if (!finished)
            throw new TimeoutException("the UI test did not finish; open: " + string.Join("; ", left));
        if (done.Task.IsFaulted && left.Count > 0)
            throw new Exception("open: " + string.Join("; ", left), done.Task.Exception!.InnerException);
        done.Task.GetAwaiter().GetResult();
    }

    /// <summary>What a form says: a message box its message, any other form its labels.</summary>
    private static string Describe(Form form) =>
        form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as string
        ?? string.Join(" | ", All(form).OfType<Label>().Select(label => label.Text).Where(text => text.Length > 0).Take(6));

    /// <summary>Acts once on the next visible form that matches, as soon as it shows.</summary>
    public static void Answer(Func<Form, bool> match, Func<Form, Task> act)
    {
        // A UI timer ticks on the UI thread every 50 ms, so the match and the act run there.
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += async (_, _) =>
        {
            var form = Application.OpenForms.Cast<Form>().FirstOrDefault(item => item.Visible && match(item));
            if (form is null) return;
            // Stopped and disposed before act runs, so a slow act cannot be matched again by the
            // next tick.
            timer.Stop();
            timer.Dispose();
            await act(form);
        };
        timer.Start();
    }

    /// <summary>
    /// Acts once on the next visible form of type T.
    /// </summary>
    public static void Answer<T>(Action<T> act) where T : Form => Answer(form => form is T, form => { act((T)form); return Task.CompletedTask; });

    /// <summary>Answers the next message box with the given result, and keeps its text.</summary>
    public static void AnswerMessage(DialogResult result, List<string>? texts = null) =>
        Answer(form => form.GetType().Name.Contains("MessageBox"), form => { texts?.Add(string.Join(" ", All(form).Select(control => control.Text))); form.DialogResult = result; return Task.CompletedTask; });

    /// <summary>Answers the next file dialog with the path, as typed into its file name box.</summary>
    public static void AnswerFile(string path) => Answer(form => form.GetType().FullName!.Contains("CommonDialog"), form =>
    {
        // The file name box is found by position, because only the label says what it is.
        var name = All(form).OfType<Label>().First(label => label.Text.StartsWith("File name", StringComparison.Ordinal));
        // Only plain ComboBox instances count. Of those, the one whose top is nearest the label's
        // top is taken as the file name box.
        var box = All(form).OfType<ComboBox>().Where(combo => combo.GetType() == typeof(ComboBox)).OrderBy(combo => Math.Abs(combo.Top - name.Top)).First();
        box.Text = path;
        ((Button)form.AcceptButton!).PerformClick();
        return Task.CompletedTask;
    });

    /// <summary>Connects two nodes of a mapping canvas, as a drag from the one to the other ends.</summary>
    public static void Connect(ReportMappingCanvas canvas, string source, string target)
    {
        // The two node lists come from the canvas's private fields, and the private
        // Connect(ReportMappingNode, ReportMappingNode) overload is chosen by its parameter types.
        var left = Field<IReadOnlyList<ReportMappingNode>>(canvas, "_left");
        var right = Field<IReadOnlyList<ReportMappingNode>>(canvas, "_right");
        typeof(ReportMappingCanvas).GetMethod("Connect", BindingFlags.NonPublic | BindingFlags.Instance, null, [typeof(ReportMappingNode), typeof(ReportMappingNode)], null)!
            .Invoke(canvas, [left.Single(node => node.Key == source), right.Single(node => node.Key == target)]);
    }

    /// <summary>A click on a control that has no PerformClick (a panel, a label).</summary>
    public static void Click(Control control) => typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, [EventArgs.Empty]);

    /// <summary>
    /// The condition is wrapped in a finished task, so both overloads share one polling loop.
    /// </summary>
    public static Task Until(Func<bool> done) => Until(() => Task.FromResult(done()));

    public static async Task Until(Func<Task<bool>> done)
    {
        // Checks, then waits 50 ms, until the condition holds. It throws after the wait counter
        // passes 15000, that is after 301 waits, about 15 seconds.
        for (var wait = 0; !await done(); wait += 50)
        {
            if (wait > 15000)
                throw new TimeoutException("the page did not reach the expected state");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Calls a method of any visibility by name and, when it returns a task, awaits it.
    /// </summary>
    public static async Task<object?> InvokeAsync(object target, string method, params object?[] args)
    {
        var candidates = target.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
            .Where(item => item.Name == method && item.GetParameters().Length == args.Length).ToList();
        // With one candidate of that arity, that one is used. Otherwise the first whose parameters
        // accept each argument by type is used, and a null argument fits any parameter.
        var chosen = candidates.Count == 1 ? candidates[0] : candidates.First(item => item.GetParameters().Zip(args, (parameter, arg) => arg is null || parameter.ParameterType.IsInstanceOfType(arg)).All(ok => ok));
        var result = chosen.Invoke(target, args);
        // A result that is not a task is returned as it is.
        if (result is not Task task) return result;
        await task;
        // The task's Result property is read by reflection, when its runtime type has one.
        return task.GetType().GetProperty("Result")?.GetValue(task);
    }

    /// <summary>
    /// Reads a private instance field. A wrong name makes GetField return null, and the call fails.
    /// </summary>
    public static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;

    /// <summary>
    /// Walks the tree depth first, listing each child before its own descendants.
    /// </summary>
    public static IEnumerable<Control> All(Control root) => root.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    /// <summary>
    /// Returns the first match in the order All gives.
    /// </summary>
    public static T? Find<T>(Control root, Func<T, bool> match) where T : Control => All(root).OfType<T>().FirstOrDefault(match);
}
