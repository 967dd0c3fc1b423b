/*
 * Supplies the archive page's entry point, short aliases and record actions, and builds the record
 * detail view. LoadDataAsync starts initialisation, and the aliases route list, category and stat
 * requests to the list loader, Categories and the smart filters. Status change, workbook download,
 * import, trademark sync, export, document upload and remark each work through the API or a dialog
 * and report caught failures in a message box. Those that change data then reload the list or
 * reopen the record. BuildDetailView turns an ArchiveDetail into tabbed section cards whose
 * handlers share one DetailScope, while _categoryId, _page, _rows and _selectedId are the page
 * state these members read and set.
 */
using System.Diagnostics;
using BA = IntegratedManagement.Client.StringAssets;

namespace IntegratedManagement.Client;

/// <summary>
/// The members the other parts of the page call and no part declares: the entry point MainForm
/// calls, the names the list, sidebar and detail parts use for one another, the sidebar actions and
/// the detail view with its sections.
/// </summary>
internal sealed partial class ServiceArchivePage : UserControl
{
    /// <summary>
    /// Text keys held by their own names; Export sends ArchiveSortAsc or ArchiveSortDesc to the
    /// server as the list's sort.
    /// </summary>
    private const string ArchiveSerialUnknown = nameof(ArchiveSerialUnknown);
    private const string ArchiveSerialSoftware = nameof(ArchiveSerialSoftware);
    private const string ArchiveSerialDoNotModify = nameof(ArchiveSerialDoNotModify);
    private const string ArchiveFieldSerialNumber = nameof(ArchiveFieldSerialNumber);
    private const string ArchiveFieldManagementNumber = nameof(ArchiveFieldManagementNumber);
    private const string ArchiveSortAsc = nameof(ArchiveSortAsc);
    private const string ArchiveSortDesc = nameof(ArchiveSortDesc);
    // A date format to the minute: the list's date filter as the server reads it.
    private const string ServiceNowDateMinuteFormat = "yyyy-MM-dd HH:mm";
    private const string ArchiveTabCountControlName = nameof(ArchiveTabCountControlName);
    // The name BuildListView gives the value label of each stat card.
    private const string StatCountControlName = "value";
    /// <summary>The kind of the fields every category has (the category editor gives them this kind).</summary>
    private static string ArchiveKind => baa.dvb.hT();
    /// <summary>The stat filters of the five cards, in card order (the smart filters use the same list).</summary>
    private static readonly string[] ArchiveStatCards = [BA.vm(), BA.jx(), BA.Rv(), BA.Rw(), BA.BBY()];
    /// <summary>
    /// The detail body's last client width, updated on each of its resizes in BuildDetailView;
    /// before any detail is shown it stays 1000.
    /// </summary>
    private int _densePageWidth = 1000;

    /// <summary>Loads the permissions, categories and managers, then the list, or the record the route names.</summary>
    public Task LoadDataAsync(Func<Task>? detailOpened = null) => InitializeAsync(detailOpened);

    /// <summary>
    /// Thin aliases: both reload names run the same list load, and both category names call
    /// Categories, so callers may use either.
    /// </summary>
    private Task Reload() => LoadArchivesAsync();

    private Task LoadVisiblePageAsync() => LoadArchivesAsync();

    private void RenderCats() => Categories();

    private void UpdateTabs() => Categories();

    private void BuildList() => Columns();

    /// <summary>
    /// The index is passed through unchanged, so its positions follow ArchiveStatCards.
    /// </summary>
    private Task SelectStatAsync(int index) => DoSmartFilters(index);

    private void ShowMessage(string text) => MessageBox.Show(this, text, Locales.Current.Archive.Title);

    private static string TextFor(string key) => key;

    /// <summary>
    /// Blank or whitespace-only values show the fallback; e.g. PreviewText("  ", "-") gives "-".
    /// </summary>
    private static string PreviewText(string? value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value!;

    private static string FormatFactValue(string value, string fallback) => string.IsNullOrWhiteSpace(value) ? fallback : value;

    /// <summary>
    /// The owner shown for a row is the manager, else the salesman, else the localized None text.
    /// ownerColor compares against that exact None text to mute ownerless rows, so both must use
    /// the same string.
    /// </summary>
    private static string BuildArchiveOwner(ArchiveRow row) =>
        !string.IsNullOrWhiteSpace(row.ManagerName) ? row.ManagerName : !string.IsNullOrWhiteSpace(row.Salesman) ? row.Salesman : Locales.Current.Common.None;

    private static Color ownerColor(string owner) => owner == Locales.Current.Common.None ? ReferenceUi.Muted : ReferenceUi.Blue;

    /// <summary>
    /// Starts the picture load without awaiting it, so the caller goes on while the image arrives.
    /// </summary>
    private void LoadArchiveImage(PictureBox image, string address) => _ = LoadPictureAsync(image, address);

    private Task preview(string title, string address) => PdfDocumentPreview.PreviewAsync(this, _api, address, title);

    private void LayoutActions(Panel bar, List<Control> actions) => new ActionBarScope { bar = bar, actions = actions }.LayoutActions();

    /// <summary>A click on the name column opens the record.</summary>
    private void GridClick(object? sender, DataGridViewCellEventArgs e)
    {
        // Header clicks give row index -1, and an index past _rows has no record, so both are
        // ignored before _rows is indexed.
        if (e.RowIndex < 0 || e.RowIndex >= _rows.Count || e.ColumnIndex < 0) return;
        // Only a column whose Tag is the field definition keyed DeviceName opens the record; the
        // open is not awaited.
        if (_grid.Columns[e.ColumnIndex].Tag is ArchiveFieldDefinition { Key: "DeviceName" }) _ = DoDetail(_rows[e.RowIndex].Id);
    }

    private void OpenSelected()
    {
        // Does nothing when no row is current or its index lies outside the loaded _rows.
        if (_grid.CurrentRow is { Index: var index } && index >= 0 && index < _rows.Count) _ = DoDetail(_rows[index].Id);
    }

    private Task OpenCreate(long categoryId)
    {
        // The chosen category is stored in _categoryId first; DoEdit then receives no record.
        _categoryId = categoryId;
        return DoEdit(null!);
    }

    private Task OpenRootedPanel(string route, string title)
    {
        // Without a route handler the panel cannot open, so the title is shown as a plain message
        // instead.
        if (_openRoute is null) { ShowMessage(title); return Task.CompletedTask; }
        return _openRoute(route);
    }

    /// <summary>Shows the list of the document type's root category, so a new record lands in view.</summary>
    private async Task ApplyArchiveListLayoutToFitDocumentTypeAsync(long typeId)
    {
        // An id that is not among the loaded categories fails with the category-required message.
        var type = _categories.FirstOrDefault(category => category.Id == typeId) ?? throw new BusinessException(Locales.Current.Archive.CategoryRequired);
        // A type with ParentId 0 is its own root; otherwise the list moves one level up, e.g. type
        // 12 under parent 3 lists category 3.
        _categoryId = type.ParentId == 0 ? type.Id : type.ParentId;
        // Paging is reset to the first page before the category strip and the list are redrawn.
        _page = 1;
        Categories();
        await LoadArchivesAsync();
    }

    /// <summary>The sync bar's refresh: reloads the open record and shows the sync result on it.</summary>
    private Task SyncAsync(string message) => new RecordScope { page = this, id = _selectedId ?? 0 }.RefreshDetail(message);

    /// <summary>Moves the archive to the given status, keeping everything else as stored.</summary>
    private async Task Transition(long id, string status)
    {
        try
        {
            // SaveArchiveAsync takes the whole record, so the stored record is read first and
            // every value is passed back unchanged except the status.
            var detail = await _api.GetArchiveAsync(id);
            var row = detail.Archive;
            // The existing images are resent as ArchiveImageInput entries with a null second part,
            // and the extension data goes back as it was read.
            await _api.SaveArchiveAsync(id, new ArchiveInput(row.Name, row.CustomerName, row.CategoryId, row.Category, row.Number, row.Type, status, row.CreateDate,
                row.ServiceEndTime, row.ManagerId, row.Salesman, row.Remarks, row.ActualPrice, row.CostPrice, row.OrderId, detail.ExtensionData, row.CustomerId,
                row.ArchiveNumber, row.ContactPerson, null, detail.Images.Select(image => new ArchiveImageInput(image, null)).ToList()));
            // The list reloads and the record reopens so both show the new status. A failure
            // anywhere in the read, save or reload lands in the message box below and is not
            // rethrown.
            await LoadArchivesAsync();
            await DoDetail(id);
        }
        catch (Exception error) { MessageBox.Show(this, error.Message, BA.Bba(), MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>Saves the record as a workbook: the labels of its fields over their values.</summary>
    private async Task DownloadTemplateAsync(long id, string category)
    {
        try
        {
            var detail = await _api.GetArchiveAsync(id);
            var row = detail.Archive;
            // Row one of the sheet holds these labels and row two their values; the first three
            // labels are localized, the others are property names.
            var fields = new List<(string Label, string Value)>
            {
                (Locales.Current.Archive.Equipment, row.Name), (Locales.Current.Archive.Customer, row.CustomerName), (Locales.Current.Archive.Category, row.Category),
                (nameof(row.ArchiveNumber), row.ArchiveNumber), (nameof(row.Number), row.Number), (nameof(row.Type), row.Type), (nameof(row.Status), row.Status),
                (nameof(row.CreateDate), row.CreateDate), (nameof(row.ServiceEndTime), row.ServiceEndTime), (nameof(row.ManagerName), row.ManagerName), (nameof(row.Remarks), row.Remarks)
            };
            // The category's own fields follow in SortOrder, with an empty string where
            // ExtensionData lacks the key.
            fields.AddRange(detail.Fields.OrderBy(field => field.SortOrder).Select(field => (field.Label, detail.ExtensionData.GetValueOrDefault(field.Key) ?? "")));
            // The suggested name is the category, an underscore, the archive number and .xlsx;
            // e.g. category Trademark with number A7 gives Trademark_A7.xlsx.
            using var dialog = new SaveFileDialog { Filter = ei.BP, FileName = $"{category}_{row.ArchiveNumber}{ReferenceExcel.Ext}" };
            // Cancelling returns before any file is written.
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            // Writes one sheet named after the category, with null common values written as empty
            // cells.
            ReferenceExcel.Save(dialog.FileName, [(category, new[] { fields.Select(field => field.Label).ToArray(), fields.Select(field => field.Value ?? "").ToArray() })]);
        }
        catch (Exception error) { MessageBox.Show(this, error.Message, BA.BBZ(), MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>The bulk import of the category: an Excel file, or the template to fill, then the import's progress.</summary>
    private async Task ImportCurrentExcel(long categoryId)
    {
        // Submit is built by WireArchiveFileImport from the file button, the template button and
        // the status label, so their behaviour and the progress text are set there.
        using var dialog = new OrderActionDialog("批量导入商标采购", "开始导入", 590);
        var select = ReferenceUi.Button("选择文件", false, 160);
        var template = ReferenceUi.Button("下载导入模板", false, 120);
        var status = ReferenceUi.Text("", 9f, false, ReferenceUi.Muted);
        // Caps the width at 420 and leaves the height unbounded (0), so long progress text cannot
        // widen the dialog.
        status.MaximumSize = new Size(420, 0);
        dialog.Field("导入文件", select, true);
        dialog.Field("导入模板", template);
        dialog.Field("状态", status);
        dialog.Submit = WireArchiveFileImport(dialog, select, template, status);
        // The category and the list are refreshed only after an OK close; a cancel leaves both as
        // they were.
        if (dialog.ShowDialog(this) == DialogResult.OK) { _categoryId = categoryId; await LoadArchivesAsync(); }
    }

    /// <summary>Syncs every trademark archive with the trademark office and shows the job's progress.</summary>
    private async Task SyncExampleModuleAsync()
    {
        using var dialog = new OrderActionDialog(Locales.Current.Archive.SyncModule, Locales.Current.Archive.SyncModule, 590);
        var status = ReferenceUi.Text("", 9f, false, ReferenceUi.Muted);
        status.MaximumSize = new Size(420, 0);
        dialog.Field("状态", status);
        // ArchiveTrademarkSync supplies the submit action and is given the status label for its
        // progress.
        dialog.Submit = ArchiveTrademarkSync(dialog, status);
        // The list reloads only when the dialog ends with OK.
        if (dialog.ShowDialog(this) == DialogResult.OK) await LoadArchivesAsync();
    }

    /// <summary>Writes every record of the current list, all pages, with its list columns, to a workbook.</summary>
    private async Task Export()
    {
        // Export needs a chosen category; without one it stops with a message before the save
        // dialog opens.
        if (_categoryId is not long categoryId) { ShowMessage(Locales.Current.Archive.CategoryRequired); return; }
        using var dialog = new SaveFileDialog { Filter = ei.BP, FileName = Locales.Current.Archive.Title + ReferenceExcel.Ext };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            // Pages of 100 are fetched until one comes back short or the rows reach the server's
            // Total. E.g. Total 250 takes pages 1 to 3 (100, 100, 50), and Total 200 stops after
            // page 2 without an empty third request.
            const int limit = 100;
            var rows = new List<ArchiveRow>();
            var fields = _listFieldDefinitions.OrderBy(field => field.SortOrder).ToArray();
            for (var page = 1; ; page++)
            {
                // Each page uses the visible list's filters: the customer and name texts, the
                // selected manager's id, the sort box (index 1 descending, else ascending) and the
                // current stat.
                var data = await _api.GetArchivesAsync(categoryId, _customer.Text, _name.Text, null, (_manager.SelectedItem as Option)?.Id, null, null,
                    _sort.SelectedIndex == 1 ? ArchiveSortDesc : ArchiveSortAsc, _stat, page, limit);
                rows.AddRange(data.List);
                // Columns default to the page's list definitions in SortOrder. When the first page
                // brings field definitions, those marked ShowInList replace them.
                if (page == 1 && data.Fields.Count > 0) fields = [.. data.Fields.Where(field => field.ShowInList).OrderBy(field => field.SortOrder)];
                if (data.List.Count < limit || rows.Count >= data.Total) break;
            }
            var sheet = new List<string[]> { fields.Select(field => field.Label).ToArray() };
            // Each row's cells are read from ListFieldValues by field key, empty where a key is
            // missing, so the cells line up with the header row.
            sheet.AddRange(rows.Select(row => fields.Select(field => row.ListFieldValues.GetValueOrDefault(field.Key) ?? "").ToArray()));
            ReferenceExcel.Save(dialog.FileName, [(Locales.Current.Archive.Title, sheet.ToArray())]);
            // Reports the exported row count after writing. An error during fetching or writing
            // shows in the error box instead.
            ShowMessage(Locales.Current.Archive.ExportCurrent + " " + rows.Count);
        }
        catch (Exception error) { MessageBox.Show(this, error.Message, Locales.Current.Archive.ExportCurrent, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>Shows a trademark office notice of the record: its facts and its image.</summary>
    private async Task ShowTrademarkNoticeAsync(ArchiveTrademarkNotice notice)
    {
        // A modal window for each notice, with the facts at the top and the notice image filling
        // the rest.
        using var form = new Form { Text = notice.NoticeName, ClientSize = new Size(620, 560), StartPosition = FormStartPosition.CenterParent, BackColor = Color.White, Font = ReferenceUi.Font(9) };
        var facts = ReferenceUi.InfoGrid([("NoticeDate", notice.NoticeDate), ("IssueNo", notice.IssueNo), ("RegistrationNumber", notice.RegistrationNumber),
            ("ApplicationNumber", notice.ApplicationNumber), ("ApplicantName", notice.ApplicantName), ("TrademarkName", notice.TrademarkName)], 2, 56);
        facts.Dock = DockStyle.Top;
        var image = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.FromArgb(248, 251, 255) };
        // The image is added before the facts. Docking lays out the last-added control first, so
        // the facts take the top and the image fills the space left.
        form.Controls.Add(image);
        form.Controls.Add(facts);
        // The image loads only after the window is shown, and only when the notice has an image
        // address.
        if (!string.IsNullOrWhiteSpace(notice.NoticeImageUrl)) form.Shown += async (_, _) => await LoadPictureAsync(image, notice.NoticeImageUrl);
        form.ShowDialog(this);
        await Task.CompletedTask;
    }

    /// <summary>
    /// The record's detail: its overview card, then tabs over the sections (facts, pictures, related
    /// orders, official documents, trademark notices, remarks and history).
    /// </summary>
    private Control BuildDetailView(ArchiveDetail detail)
    {
        var row = detail.Archive;
        // The scope holds the state that the detail handlers share: common values by key (the
        // ManagerId key holds the manager's name), the scroll body, the stack of tab strip over
        // content, and the tab buttons.
        var scope = new DetailScope
        {
            page = this,
            common = new Dictionary<string, string>
            {
                ["ArchiveNumber"] = row.ArchiveNumber, ["Name"] = row.Name, ["CustomerName"] = row.CustomerName, ["Category"] = row.Category,
                ["Number"] = row.Number, ["Type"] = row.Type, ["Status"] = row.Status, ["CreateDate"] = row.CreateDate,
                ["ServiceEndTime"] = row.ServiceEndTime, ["ManagerId"] = row.ManagerName, ["Salesman"] = row.Salesman, ["ContactPerson"] = row.ContactPerson, ["Remarks"] = row.Remarks
            },
            body = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = ReferenceUi.Background, Padding = new Padding(0, 12, 0, 12) },
            stack = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Location = Point.Empty },
            tabs = new FlowLayoutPanel { Height = 48, WrapContents = false, BackColor = Color.White, Padding = new Padding(8, 8, 8, 0), Margin = new Padding(0, 0, 0, 8) },
            content = new Panel { BackColor = Color.White, Margin = Padding.Empty },
            buttons = []
        };
        // IsCommonField decides which category fields are already among the common ones; the facts
        // card uses it below to skip them.
        scope.commonFieldFilter = scope.IsCommonField;

        // Facts: the common fields in a fixed order, then the category's own fields.
        var facts = Card();
        // The common facts in fixed order; unlike the template download, Number and Type are not
        // among them.
        var pairs = new List<(string Label, string Value)>
        {
            (Locales.Current.Archive.Equipment, row.Name), (Locales.Current.Archive.Customer, row.CustomerName), (Locales.Current.Archive.Category, row.Category),
            (nameof(row.ArchiveNumber), row.ArchiveNumber), (nameof(row.Status), row.Status), (nameof(row.CreateDate), row.CreateDate),
            (nameof(row.ServiceEndTime), row.ServiceEndTime), (nameof(row.ManagerName), row.ManagerName), (nameof(row.ContactPerson), row.ContactPerson), (nameof(row.Remarks), row.Remarks)
        };
        // Fields the filter marks common are skipped so no fact appears twice; the rest follow in
        // SortOrder, with empty text for missing values.
        pairs.AddRange(detail.Fields.Where(field => !scope.commonFieldFilter(field)).OrderBy(field => field.SortOrder)
            .Select(field => (field.Label, detail.ExtensionData.GetValueOrDefault(field.Key) ?? "")));
        foreach (var (label, value) in pairs) facts.Controls.Add(Pair(label, value));

        var pictures = Card();
        pictures.Controls.Add(new ArchiveImageGallery(_api, detail.Images, false));

        var orders = Card();
        foreach (var order in detail.RelatedOrders)
        {
            var link = new LinkLabel { Text = order.ToString(), AutoSize = true, LinkColor = ReferenceUi.Blue, Margin = new Padding(0, 4, 0, 4) };
            // Each link gets its own scope object holding its order and the shared detail scope,
            // so a click acts on that order.
            link.LinkClicked += new OrderLinkScope { order = order, scope = scope }.OnOrderLinkClicked;
            orders.Controls.Add(link);
        }
        // An empty list shows the None text so the card is never blank.
        if (detail.RelatedOrders.Count == 0) orders.Controls.Add(ReferenceUi.Text(Locales.Current.Common.None, 9, false, ReferenceUi.Muted));

        var documents = Card();
        foreach (var document in detail.OfficialDocuments)
        {
            var line = new FlowLayoutPanel { WrapContents = false, Height = 40 };
            var documentScope = new ReceivedDocumentScope { document = document, scope = scope };
            // The open button is captioned with the document type, or with the file name when the
            // type is blank.
            var open = ReferenceUi.Button(string.IsNullOrWhiteSpace(document.DocumentType) ? document.FileName : document.DocumentType, false, 220);
            open.Click += documentScope.OnOpenClick;
            // The second button, captioned ClientText.Detail, runs the scope's save handler.
            var save = ReferenceUi.Button(ClientText.Detail, false, 90);
            save.Click += documentScope.OnSaveClick;
            line.Controls.AddRange([open, save, ReferenceUi.Text(document.Date, 9, false, ReferenceUi.Muted)]);
            documents.Controls.Add(line);
        }
        // The upload button is added only when _canEdit is set.
        if (_canEdit)
        {
            var upload = ReferenceUi.Button("上传官文", true, 110);
            upload.Click += async (_, _) => await UploadOfficialDocumentAsync(row.Id);
            documents.Controls.Add(new FlowLayoutPanel { Controls = { upload } });
        }

        var notices = Card();
        foreach (var notice in detail.TrademarkNotices)
        {
            var link = new LinkLabel { Text = $"{notice.NoticeDate} {notice.NoticeName}", AutoSize = true, LinkColor = ReferenceUi.Blue, Margin = new Padding(0, 4, 0, 4) };
            link.LinkClicked += new TrademarkNoticeScope { notice = notice, scope = scope }.OnNoticeLinkClicked;
            notices.Controls.Add(link);
        }
        if (detail.TrademarkNotices.Count == 0) notices.Controls.Add(ReferenceUi.Text(Locales.Current.Common.None, 9, false, ReferenceUi.Muted));

        var history = Card();
        // The remark button sits at the top of the history card, above the log lines.
        var note = ReferenceUi.Button("添加备注", true, 110);
        note.Click += async (_, _) => await AddNoteAsync(row);
        history.Controls.Add(new FlowLayoutPanel { Controls = { note } });
        // Each log entry becomes one text line: date, operator, action and details, separated by
        // two spaces.
        foreach (var log in detail.OperationLogs)
            history.Controls.Add(ReferenceUi.Text($"{log.Date}  {log.Operator}  {log.Action}  {log.Details}", 9, false, ReferenceUi.Ink));

        // The section order here is the tab order; facts, the first, is the section selected at
        // the end.
        var sections = new (string Title, FlowLayoutPanel Card)[]
        {
            ("基本信息", facts), ("档案图片", pictures), ("关联订单", orders), ("官方文件", documents), ("商标公告", notices), ("备注与记录", history)
        };
        // scope.sections keeps the cards in tab order for the scope's handlers.
        scope.sections = sections.Select(section => (Control)section.Card).ToArray();
        foreach (var (title, card) in sections)
        {
            // Every card docks to the top of the content panel and gets two resize handlers: one
            // with the card alone, one with the card and the shared scope.
            card.Dock = DockStyle.Top;
            card.Resize += new CardLayoutScope { card = card }.OnCardResize;
            card.Resize += new SectionResizeScope { section = card, scope = scope }.OnSectionResize;
            scope.content.Controls.Add(card);
            var tab = ReferenceUi.Button(title, false, 110);
            // The tab carries its card in Tag, and its click handler is given that same card.
            tab.Tag = card;
            tab.Margin = new Padding(0, 0, 8, 0);
            tab.Click += new TabButtonScope { section = card, scope = scope }.OnTabClick;
            scope.buttons.Add(tab);
            scope.tabs.Controls.Add(tab);
        }
        scope.content.Resize += scope.OnContentResize;
        scope.stack.Controls.AddRange([scope.tabs, scope.content]);
        scope.body.Controls.Add(scope.stack);
        scope.body.Resize += scope.OnBodyResize;
        // Keeps _densePageWidth equal to the body's current client width.
        scope.body.Resize += (_, _) => _densePageWidth = scope.body.ClientSize.Width;
        // LayoutBody runs once here because no resize has happened yet; after this, the resize
        // handlers attached above run on each size change.
        scope.LayoutBody();
        scope.SelectSection(facts);
        // Only the body is returned; the scope stays reachable through the handlers attached to
        // its controls.
        return scope.body;

        // Cards stack their content in one column without wrapping and grow or shrink to fit it.
        static FlowLayoutPanel Card() => new()
        {
            FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            BackColor = Color.White, Padding = new Padding(16), Margin = Padding.Empty
        };
    }

    /// <summary>One fact: its label on the left, its value beside it, wrapping.</summary>
    private static TableLayoutPanel Pair(string label, string value)
    {
        // Column one is fixed at 116 pixels for the label, and column two takes all the remaining
        // width for the value.
        var pair = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Margin = new Padding(0, 2, 0, 2) };
        pair.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 116));
        pair.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // A blank value shows as a dash.
        var text = ReferenceUi.Text(string.IsNullOrWhiteSpace(value) ? "-" : value, 9, false, ReferenceUi.Ink);
        pair.Controls.Add(ReferenceUi.Text(label, 9, false, ReferenceUi.Muted), 0, 0);
        pair.Controls.Add(text, 1, 0);
        // The value label and its table go to a resize handler, so the value's layout can follow
        // the pair's size.
        pair.Resize += new PairLayoutScope { value = text, pair = pair }.OnPairResize;
        return pair;
    }

    /// <summary>Uploads an official document of the record (a file and its title), then reopens the record.</summary>
    private async Task UploadOfficialDocumentAsync(long archiveId)
    {
        // The file is picked before the dialog opens; cancelling the picker ends here with nothing
        // uploaded.
        using var files = new OpenFileDialog { Filter = ei.BP, CheckFileExists = true };
        if (files.ShowDialog(this) != DialogResult.OK) return;
        using var dialog = new OrderActionDialog("上传官文", "上传", 520);
        // The title defaults to the file name without its extension, e.g. report.pdf gives report,
        // and is capped at 200 characters.
        var title = new TextBox { Text = Path.GetFileNameWithoutExtension(files.FileName), MaxLength = 200 };
        dialog.Field("文件", ReferenceUi.Text(Path.GetFileName(files.FileName), 9), false);
        dialog.Field("标题", title, true);
        // The submit is the upload scope's method, and the scope holds the picker and the title
        // box.
        dialog.Submit = new UploadDocumentScope { page = this, archiveId = archiveId, files = files, title = title }.UploadAsync;
        // The record reopens only after an OK close.
        if (dialog.ShowDialog(this) == DialogResult.OK) await DoDetail(archiveId);
    }

    /// <summary>Adds a remark to the record; the dialog stays open until the remark is saved.</summary>
    private async Task AddNoteAsync(ArchiveRow row)
    {
        // A fixed-size dialog with neither minimize nor maximize.
        using var form = new Form { Text = "添加备注", ClientSize = new Size(440, 230), StartPosition = FormStartPosition.CenterParent, BackColor = Color.White, Font = ReferenceUi.Font(9), FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false };
        var note = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, MaxLength = 1000 };
        var noteGroup = ArchiveBorder.Wrap(note);
        noteGroup.Dock = DockStyle.None;
        // Docking is cleared so that SetBounds places the wrapped box at 20,20, 400 wide and 140
        // high.
        noteGroup.SetBounds(20, 20, 400, 140);
        var save = ReferenceUi.Button("保存", true, 86);
        // At x 334 the 86-wide button ends at 420, the note box's right edge (20 + 400).
        save.Location = new Point(334, 176);
        // The save handler's scope holds the page, the record, the text box and the form.
        save.Click += new AddNoteScope { page = this, row = row, note = note, form = form }.OnSaveClick;
        form.Controls.AddRange([noteGroup, save]);
        // The record reopens only when the form closes with OK.
        if (form.ShowDialog(this) == DialogResult.OK) await DoDetail(row.Id);
    }
}
