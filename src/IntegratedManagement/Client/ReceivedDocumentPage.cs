/*
 * Shows one page of received documents fetched through ClientApi, in two views of the same rows: a
 * grid and a card view that is shown by default and groups rows by date into tables. It also shows
 * four stats labels and category tabs, and both are redrawn from each server response.
 * LoadDataAsync is the hub. Tabs, the sort box, the filter dialog, the pager, the quick actions,
 * the upload dialog and the edit and delete actions first change the shared fields (_category,
 * _sort, filters, _page, _limit) and then call it. Each load replaces the rows, the total, the
 * counts and the manage and delete rights with what the server returned. Batch upload, filtering,
 * field editing and details run as modal dialogs. Export fetches every matching page at 100 rows
 * per request.
 */
using System.Net.Http.Json;
using System.Text.Json;
namespace IntegratedManagement.Client;

/// <summary>
/// Received-documents page: four summary cards, category tabs, a table/card view toggle,
/// sort, a batch-upload dialog and an Excel export; uses ClientApi.
/// </summary>
sealed class ReceivedDocumentPage : UserControl
{
    private readonly ClientApi _api;
    /// <summary>
    /// Both flags are overwritten by the server's permissions on every load; _canDelete starts
    /// false, so no delete button appears before the first successful load.
    /// </summary>
    private bool _canManage, _canDelete;
    private readonly TableLayoutPanel _stats;
    /// <summary>
    /// Four labels in the order total, today, this week and this month; LoadDataAsync writes them
    /// by index 0 to 3.
    /// </summary>
    private readonly Label[] _numbers;
    private readonly FlowLayoutPanel _tabs;
    /// <summary>
    /// Grid rows come from _rows in the same order, so a grid row index is also an index into
    /// _rows.
    /// </summary>
    private readonly DataGridView _grid;
    /// <summary>Card view — one white timeline card per document, grouped by day.</summary>
    private readonly FlowLayoutPanel _cards;
    private readonly ReferencePager _pager;
    private readonly Label _error;
    private readonly Panel _sidebar;
    /// <summary>
    /// Only this quick action has its visibility tied to the management permission; LoadDataAsync
    /// shows or hides it.
    /// </summary>
    private Button? _batchUploadButton;
    /// <summary>
    /// The current page as returned by the last successful load; both views and the detail actions
    /// read from it.
    /// </summary>
    private IReadOnlyList<ReceivedDocumentRow> _rows = [];
    /// <summary>
    /// Active filter state sent with every list request; the applicant and number are raw text, and
    /// empty means no filter.
    /// </summary>
    private string _category = TrademarkDocumentCategory.All, _sort = DocumentSort.DateDesc, _applicant = "", _number = "";
    /// <summary>
    /// Date-range bounds as ISO-formatted strings, or null when the matching picker was unchecked
    /// in the filter dialog.
    /// </summary>
    private string? _start, _end;
    /// <summary>
    /// _page is 1-based; _limit is the page size chosen in the pager.
    /// </summary>
    private int _page = 1, _limit = 10;
    /// <summary>
    /// Total number of matching rows from the last load; export uses it to decide how many pages to
    /// request.
    /// </summary>
    private long _total;
    /// <summary>
    /// Counts shown on the category tabs; all zero until the first load replaces them.
    /// </summary>
    private ReceivedDocumentStats _categoryCounts = new(0, 0, 0, 0, 0, 0, 0);
    /// <summary>
    /// Re-entry guard: a call to LoadDataAsync made while another is still awaiting the server
    /// returns at once, and is dropped rather than queued.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// False means card view, which matches the grid starting hidden.
    /// </summary>
    private bool _tableView;

    /// <summary>Creates the page.</summary>
    public ReceivedDocumentPage(ClientApi api, ClientUser user)
    {
        _api = api;
        // The initial management right comes from the user's role id being 1; the first load
        // replaces it with the server's permission.
        _canManage = user.RoleId == 1;
        Tag = "ReceivedDocument";
        BackColor = ReferenceUi.Background;
        Padding = new Padding(22);
        var heading = ReferenceUi.Heading("수발신문서 관리");
        // Four columns, each given 25 percent below, one summary card per column.
        _stats = new TableLayoutPanel { Dock = DockStyle.Top, Height = 110, ColumnCount = 4, BackColor = Color.Transparent };
        _numbers = [new Label(), new Label(), new Label(), new Label()];
        var labels = new[] { "총 문서", "오늘 추가", "이번 주", "이번 달" };
        var colors = new[] { ReferenceUi.Blue, Color.FromArgb(27,154,108), Color.FromArgb(213,137,40), Color.FromArgb(106,95,170) };
        for (var i = 0; i < 4; i++)
        {
            _stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            var card = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(0, 0, 12, 12) };
            card.Controls.Add(new Label { Text = labels[i], AutoSize = true, Location = new Point(18, 16), ForeColor = ReferenceUi.Muted, Font = ReferenceUi.Font(9) });
            _numbers[i] = new Label { Text = "0", AutoSize = true, Location = new Point(18, 42), ForeColor = colors[i], Font = ReferenceUi.Font(19, true) };
            card.Controls.Add(_numbers[i]);
            _stats.Controls.Add(card, i, 0);
        }
        _tabs = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 50, BackColor = Color.White, WrapContents = false };
        // At this point _categoryCounts is all zeros and _category is All, so the tabs show zero
        // counts with the All tab active.
        RefreshTabs();
        var controls = new Panel { Dock = DockStyle.Top, Height = 56, BackColor = Color.White };
        var toggle = ReferenceUi.Button("카드 보기", false, 110);
        toggle.Click += (_, _) =>
        {
            // Only one of the two views is visible at a time; the button text names the view now
            // shown.
            _tableView = !_tableView;
            toggle.Text = _tableView ? "목록 보기" : "카드 보기";
            _grid.Visible = _tableView;
            _cards.Visible = !_tableView;
            // Surface the active view's viewport above the other one.
            if (_tableView) _grid.BringToFront(); else _cards.BringToFront();
        };
        var sort = new ComboBox { Width = 136, Height = 34, DropDownStyle = ComboBoxStyle.DropDownList, Font = ReferenceUi.Font(9), BackColor = Color.White, FlatStyle = FlatStyle.Flat };
        sort.Items.AddRange(["최신순", "오래된순"]);
        sort.SelectedIndex = 0;
        // Index 1 selects ascending date order and anything else descending; paging restarts at 1
        // because page positions change under a new order.
        sort.SelectedIndexChanged += async (_, _) => { _sort = sort.SelectedIndex == 1 ? DocumentSort.DateAsc : DocumentSort.DateDesc; _page = 1; await LoadDataAsync(); };
        var export = ReferenceUi.Button("내보내기", false, 72);
        export.Click += async (_, _) => await ExportFileAsync();
        var filter = ReferenceUi.Button("필터 / 정렬", false, 72);
        filter.Click += async (_, _) => await FilterAsync();
        ReferenceUi.Right(controls, toggle, sort, filter, export);
        _grid = new DataGridView();
        ReferenceUi.Grid(_grid, 42);
        ReferenceUi.Empty(_grid, ClientText.ReceivedEmpty);
        // Each tuple is header text, bound field name and width; the field names equal the
        // property names of the anonymous rows built in LoadDataAsync.
        foreach (var (label, field, width) in new[] { ("문서일자", "문서일자", 94f), ("출원인", "출원인", 150f), ("상표명", "상표명", 145f), ("등록번호", "등록번호", 110f), ("분류", "분류", 95f), ("구분", "구분", 150f), ("출처", "출처", 100f), ("비고", "비고", 130f) })
            ReferenceUi.Column(_grid, label, field, width, 65);
        // The bounds check drops double-clicks on the header row (index -1) and any index outside
        // the current page.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && e.RowIndex < _rows.Count) ShowDetailForm(_rows[e.RowIndex]); };
        _cards = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true, BackColor = ReferenceUi.Background, Padding = new Padding(4, 8, 4, 8) };
        var viewport = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        _grid.Visible = false; // Card view is the default.
        // Grid and cards both fill the same viewport; the toggle hides one and brings the other to
        // the front.
        viewport.Controls.Add(_grid);
        viewport.Controls.Add(_cards);
        viewport.Controls.Add(controls);
        // Keep the cards as wide as the view.
        _cards.Resize += (_, _) => FitCards();
        _pager = new ReferencePager { Dock = DockStyle.Bottom };
        _error = ReferenceUi.Text("", 9, false, Color.Firebrick);
        _error.Dock = DockStyle.Bottom;
        _sidebar = new Panel { Dock = DockStyle.Right, Width = 220, BackColor = Color.Transparent, Padding = new Padding(12, 0, 0, 0) };
        BuildSidebar();
        var content = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent };
        content.Controls.Add(viewport);
        content.Controls.Add(_sidebar);
        // WinForms docks from the last-added control back to the first, so the heading ends up
        // topmost, then stats and tabs. The error label sits at the very bottom with the pager
        // above it, and content fills what is left.
        Controls.Add(content);
        Controls.Add(_pager);
        Controls.Add(_error);
        Controls.Add(_tabs);
        Controls.Add(_stats);
        Controls.Add(heading);
        // A page or size change stores both values and reloads; the pager does not keep its own
        // copy of the page that is in use.
        _pager.Changed += async (page, limit) => { _page = page; _limit = limit; await LoadDataAsync(); };
    }

    /// <summary>Sidebar — quick actions and the automatic classification note.</summary>
    private void BuildSidebar()
    {
        var head = new Panel { Dock = DockStyle.Top, Height = 245, BackColor = Color.White, Padding = new Padding(14) };
        head.Controls.Add(new Label { Text = "데이터 준비", AutoSize = true, Location = new Point(14, 14), ForeColor = ReferenceUi.Ink, Font = ReferenceUi.Font(10, true) });
        // The first action only reloads the list; the second and third both open the batch-upload
        // dialog, with their lambdas wrapping the synchronous modal in a completed Task.
        AddQuickAction(head, "＋", "받은 문서 등록", Color.FromArgb(43, 129, 246), 48, LoadDataAsync);
        AddQuickAction(head, "⇪", "파일 일괄 등록", Color.FromArgb(28, 190, 135), 104, () => { BatchUpload(); return Task.CompletedTask; });
        // The returned button is kept so LoadDataAsync can hide it when the server denies
        // management.
        _batchUploadButton = AddQuickAction(head, "✎", "단건 수정등록", Color.FromArgb(255, 166, 53), 160, () => { BatchUpload(); return Task.CompletedTask; });
        _sidebar.Controls.Add(head);
        var foot = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(14), Margin = new Padding(0, 12, 0, 0) };
        foot.Controls.Add(new Label { Text = "문서 자동 분류", AutoSize = true, Location = new Point(14, 14), ForeColor = ReferenceUi.Ink, Font = ReferenceUi.Font(10, true) });
        foot.Controls.Add(new Label { Text = "파일명 기반 상표/특허/저작권 Target_DB(TargetDB) 자동 분류", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = ReferenceUi.Muted, Font = ReferenceUi.Font(9) });
        _sidebar.Controls.Add(foot);
    }

    /// <summary>
    /// Builds one clickable row (badge plus text button) at the given vertical offset. The same
    /// handler is attached to the row, the badge and the button, so a click anywhere on the row
    /// runs the action. It returns the button.
    /// </summary>
    private Button AddQuickAction(Control host, string icon, string title, Color color, int top, Func<Task> action)
    {
        var row = new Panel { Location = new Point(0, top), Size = new Size(170, 50), BackColor = Color.FromArgb(247, 250, 254), Cursor = Cursors.Hand };
        var badge = new Label { Text = icon, Location = new Point(10, 8), Size = new Size(34, 34), BackColor = color, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI Symbol", 15), Cursor = Cursors.Hand };
        var button = new Button { Text = title, Location = new Point(52, 0), Size = new Size(112, 50), FlatStyle = FlatStyle.Flat, BackColor = row.BackColor, ForeColor = ReferenceUi.Ink, TextAlign = ContentAlignment.MiddleLeft, Font = ReferenceUi.Font(10), Cursor = Cursors.Hand };
        button.FlatAppearance.BorderSize = 0;
        async void run(object? _, EventArgs _2) => await action();
        button.Click += run;
        badge.Click += run;
        row.Click += run;
        row.Controls.AddRange([badge, button]);
        host.Controls.Add(row);
        return button;
    }

    /// <summary>Batch-upload modal — file picker, upload, and the summary modal.</summary>
    private void BatchUpload()
    {
        // Returns without any message when the management flag is off; before the first load that
        // flag comes from the role check in the constructor.
        if (!_canManage) return;
        using var form = new Form { Text = "파일 일괄 등록", Size = new Size(700, 570), MinimumSize = new Size(700, 570), StartPosition = FormStartPosition.CenterParent, BackColor = Color.White, Font = ReferenceUi.Font(9) };
        var format = new Label { Text = "상표명, 출원번호, 출원인, 분류, 등록번호 - 가운데 하이픈(-) 사이에 표시된 정보 순으로 작성", Location = new Point(24, 22), Size = new Size(636, 58), ForeColor = Color.FromArgb(65, 105, 155), BackColor = Color.FromArgb(239, 247, 255), Padding = new Padding(12), AutoEllipsis = true };
        var choose = ReferenceUi.Button("파일 선택", false, 100);
        choose.Location = new Point(24, 94);
        var remove = ReferenceUi.Button("선택 해제", false, 100);
        remove.Location = new Point(136, 94);
        var list = new ListBox { Location = new Point(24, 136), Size = new Size(636, 190), BorderStyle = BorderStyle.FixedSingle, SelectionMode = SelectionMode.MultiExtended, IntegralHeight = false, AllowDrop = true };
        // Drops are accepted only when they carry file paths, and then only as a copy.
        list.DragEnter += (_, e) => e.Effect = e.Data?.GetDataPresent(DataFormats.FileDrop) == true ? DragDropEffects.Copy : DragDropEffects.None;
        // Full paths in display order; list index i always corresponds to chosen[i], which the
        // remove handler depends on.
        var chosen = new List<string>();
        void RefreshChosen()
        {
            list.Items.Clear();
            // Shows each file size in megabytes with two decimals: 1,572,864 bytes gives 1572864 /
            // 1024 / 1024 = 1.50MB. Sizes are read from disk again on every refresh.
            foreach (var path in chosen) list.Items.Add($"{Path.GetFileName(path)} ({new FileInfo(path).Length / 1024.0 / 1024:F2}MB)");
        }
        list.DragDrop += (_, e) =>
        {
            if (e.Data?.GetData(DataFormats.FileDrop) is not string[] paths) return;
            foreach (var path in paths)
            {
                // A dropped path is skipped unless its extension is .xlsx, .xls or .json
                // (case-insensitive), skipped if already chosen (path compared
                // case-insensitively), and skipped once 50 files are chosen; skipped paths give no
                // message.
                if (!new[] { ".xlsx", ".xls", ".json" }.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase) || chosen.Contains(path, StringComparer.OrdinalIgnoreCase) || chosen.Count >= 50) continue;
                chosen.Add(path);
            }
            RefreshChosen();
        };
        // Marquee speed 0 keeps the bar still; the upload handler starts it and the finally block
        // stops and hides it again.
        var progress = new ProgressBar { Location = new Point(24, 342), Size = new Size(636, 16), Style = ProgressBarStyle.Marquee, MarqueeAnimationSpeed = 0, Visible = false };
        var log = new TextBox { Location = new Point(24, 368), Size = new Size(636, 70), Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.FixedSingle, BackColor = Color.FromArgb(247, 250, 254), Text = "파일을 선택하면 등록 진행 현황이 표시됩니다." };
        var result = new Label { Location = new Point(24, 447), Size = new Size(636, 44), ForeColor = ReferenceUi.Ink, AutoEllipsis = true };
        var close = ReferenceUi.Button("닫기", false, 90);
        close.Location = new Point(458, 500);
        // Visibility of the progress bar marks an upload in progress, so closing is ignored until
        // it finishes.
        close.Click += (_, _) => { if (!progress.Visible) form.Close(); };
        var start = ReferenceUi.Button("등록 시작", true, 110);
        start.Location = new Point(558, 500);
        choose.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog { Title = "파일 일괄 등록", Multiselect = true, Filter = "지원 파일(*.xlsx;*.xls;*.json)|*.xlsx;*.xls;*.json" };
            if (dialog.ShowDialog(form) != DialogResult.OK) return;
            foreach (var path in dialog.FileNames)
                if (!chosen.Contains(path, StringComparer.OrdinalIgnoreCase) && chosen.Count < 50) chosen.Add(path);
            RefreshChosen();
        };
        // Indices are removed from highest to lowest so earlier removals do not shift later ones:
        // with 1 and 3 selected, 3 is removed first, then 1.
        remove.Click += (_, _) => { foreach (int i in list.SelectedIndices.Cast<int>().OrderByDescending(x => x)) chosen.RemoveAt(i); RefreshChosen(); };
        start.Click += async (_, _) =>
        {
            if (chosen.Count == 0) { MessageBox.Show(form, "파일을 선택해 주세요."); return; }
            // The combined size limit is 500 × 1024 × 1024 = 524,288,000 bytes, summed from the
            // sizes on disk at the moment Start is pressed.
            if (chosen.Sum(path => new FileInfo(path).Length) > 500 * 1024 * 1024) { MessageBox.Show(form, "전체 5분 처리 기준에 따라 한 번에 최대 500MB까지 등록할 수 있습니다."); return; }
            // Inputs stay disabled for the whole upload and are re-enabled in the finally block on
            // every outcome.
            start.Enabled = choose.Enabled = remove.Enabled = false;
            progress.Visible = true;
            progress.MarqueeAnimationSpeed = 28;
            log.Text = $"선택한 {chosen.Count}개 파일을 동일 서버 API로 전송하고 있습니다.";
            result.Text = "";
            try
            {
                // An 11-minute token; when it fires, the call ends in the
                // OperationCanceledException branch below.
                using var cancel = new CancellationTokenSource(TimeSpan.FromMinutes(11));
                var summary = await _api.BatchUploadReceivedDocumentsAsync(chosen, cancel.Token);
                // Get yields a default (undefined) JsonElement for a missing key, and Count turns
                // anything that is not a number into 0: with a summary of {"successCount":3},
                // Count("failedCount") is 0.
                JsonElement Get(string key) => summary.TryGetProperty(key, out var value) ? value : default;
                int Count(string key) => Get(key).ValueKind == JsonValueKind.Number ? Get(key).GetInt32() : 0;
                // The result line uses the successCount, duplicateCount and failedCount keys,
                // while the log line below reads a separate set of total* keys from the same
                // summary.
                var created = Count("successCount");
                var exceptions = Count("duplicateCount");
                var unmatched = Count("failedCount");
                log.Text = $"총 {Count("totalProcessed")}건 (등록 {Count("totalInserted")}건 / 특이건 {Count("totalDuplicates")}건 / 미분류 {Count("totalFailed")}건 / 오류 {Count("totalErrors")}건).";
                result.Text = $"작업 {created}건 / 큐레이션 {exceptions}건 / 실패 {unmatched}건 처리 완료";
                // Orange when any exception or unmatched entry came back, green otherwise.
                result.ForeColor = exceptions > 0 || unmatched > 0 ? Color.FromArgb(190, 117, 24) : Color.FromArgb(27, 154, 108);
                // The list is reloaded before the popup so the page already shows the inserted
                // rows while the popup is open.
                await LoadDataAsync();
                // Open the exception/unmatched popup after a batch that produced any.
                if (exceptions > 0 || unmatched > 0) ShowBatchResultPopup(Get("duplicates"), Get("unmatched"));
            }
            catch (OperationCanceledException)
            {
                log.Text = "전송은 중단되었습니다. 이미 등록된 항목이 있으면 파일 총목록에서 확인해 주세요.";
                result.Text = "등록 상태를 확인해 주세요.";
                result.ForeColor = Color.FromArgb(190, 117, 24);
                // After cancellation the dialog closes by itself: a background task waits 5
                // seconds, then marshals back through the page's BeginInvoke to set the dialog
                // result, which ends ShowDialog.
                _ = Task.Run(async () => { await Task.Delay(5000); if (!IsDisposed) BeginInvoke(() => form.DialogResult = DialogResult.OK); });
            }
            catch (Exception ex)
            {
                log.Text = "업로드 처리 중 오류가 발생했습니다: " + ex.Message;
                result.Text = "파일 확인 후 다시 시도해 주세요.";
                result.ForeColor = Color.Firebrick;
            }
            finally
            {
                progress.MarqueeAnimationSpeed = 0;
                progress.Visible = false;
                choose.Enabled = remove.Enabled = start.Enabled = true;
            }
        };
        form.Controls.AddRange([format, choose, remove, list, progress, log, result, close, start]);
        // Blocks until the dialog closes; the using declaration disposes the form afterwards.
        form.ShowDialog(this);
    }

    /// <summary>Batch-upload result popup — JSON reason tabs.</summary>
    private void ShowBatchResultPopup(System.Text.Json.JsonElement exceptions, System.Text.Json.JsonElement unmatched)
    {
        using var form = new Form { Text = "파일 수발신 분류 결과", Size = new Size(1000, 650), StartPosition = FormStartPosition.CenterParent, BackColor = Color.White, Font = ReferenceUi.Font(9) };
        var tabs = new TabControl { Dock = DockStyle.Fill, Padding = new Point(12, 6) };
        // Fills one tab from a JSON array of objects. The DataTable gets one column per grid
        // column, named by its DataPropertyName, so only JSON properties whose names match those
        // columns are copied.
        void AddTab(string title, System.Text.Json.JsonElement data, string finalColumn)
        {
            var tab = new TabPage(title);
            var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            ReferenceUi.Grid(grid, 38);
            // The last column's header differs per tab and is passed in as finalColumn; the other
            // five are the same on both tabs.
            foreach (var (key, label, width) in new[] { ("사유", "원인", 180f), ("행", "행번호", 70f), ("상표", "상표명", 150f), ("출원번호", "분류", 130f), ("파일명", "파일명", 160f), ("원본 파일", finalColumn, 260f) }) ReferenceUi.Column(grid, key, label, width, 65);
            var rows = new System.Data.DataTable();
            foreach (DataGridViewColumn column in grid.Columns) rows.Columns.Add(column.DataPropertyName);
            // Anything that is not an array, including the default element Get returns for a
            // missing key, leaves the tab's grid empty.
            if (data.ValueKind == JsonValueKind.Array)
                foreach (var item in data.EnumerateArray())
                {
                    var row = rows.NewRow();
                    // Each property value becomes its string form. Nested objects and arrays
                    // appear as their JSON text; a key no column shows is left out.
                    foreach (var property in item.EnumerateObject()) if (rows.Columns.Contains(property.Name)) row[property.Name] = property.Value.ToString();
                    rows.Rows.Add(row);
                }
            grid.DataSource = rows;
            tab.Controls.Add(grid);
            tabs.TabPages.Add(tab);
        }
        // The tab title count is the array length, or 0 when the value is not an array.
        AddTab($"큐레이션 필요 ({(exceptions.ValueKind == JsonValueKind.Array ? exceptions.GetArrayLength() : 0)}건)", exceptions, "원본사유");
        AddTab($"미분류 ({(unmatched.ValueKind == JsonValueKind.Array ? unmatched.GetArrayLength() : 0)}건)", unmatched, "파싱내역");
        form.Controls.Add(tabs);
        form.ShowDialog(this);
    }

    /// <summary>Search modal — applicant, number and date range.</summary>
    private async Task FilterAsync()
    {
        using var form = new Form { Text = "문서 검색", Size = new Size(640, 350), StartPosition = FormStartPosition.CenterParent, BackColor = Color.White, Font = ReferenceUi.Font(9) };
        var applicant = new TextBox { Text = _applicant, Location = new Point(42, 60), Width = 255, PlaceholderText = "출원인명" };
        var number = new TextBox { Text = _number, Location = new Point(325, 60), Width = 255, PlaceholderText = "출원/등록번호" };
        // The checkbox starts checked only when the stored bound parses as a date; an unchecked
        // picker later stores null.
        var start = new DateTimePicker { Location = new Point(42, 150), Width = 255, ShowCheckBox = true, Format = DateTimePickerFormat.Custom, CustomFormat = ClientText.ShortDateFormat, Checked = DateTime.TryParse(_start, out _) };
        var end = new DateTimePicker { Location = new Point(325, 150), Width = 255, ShowCheckBox = true, Format = DateTimePickerFormat.Custom, CustomFormat = ClientText.ShortDateFormat, Checked = DateTime.TryParse(_end, out _) };
        if (DateTime.TryParse(_start, out var s)) start.Value = s;
        if (DateTime.TryParse(_end, out var e)) end.Value = e;
        form.Controls.AddRange([
            new Label { Text = "출원인명", Location = new Point(42, 30), AutoSize = true }, applicant,
            new Label { Text = "출원/등록번호", Location = new Point(325, 30), AutoSize = true }, number,
            new Label { Text = "등록일 시작", Location = new Point(42, 120), AutoSize = true }, start,
            new Label { Text = "등록일 종료", Location = new Point(325, 120), AutoSize = true }, end
        ]);
        // Buttons after the fields: the add order is the tab order, so these stay last.
        var search = ReferenceUi.Button("검색", true, 90);
        search.Location = new Point(488, 238);
        // Filters change only when Search is pressed; checked dates are stored in ISO format and
        // unchecked ones as null. Closing the dialog any other way leaves every filter as it was.
        search.Click += (_, _) => { _applicant = applicant.Text; _number = number.Text; _start = start.Checked ? start.Value.ToString(ClientText.IsoDateFormat) : null; _end = end.Checked ? end.Value.ToString(ClientText.IsoDateFormat) : null; form.DialogResult = DialogResult.OK; form.Close(); };
        var reset = ReferenceUi.Button("초기화", false, 90);
        reset.Location = new Point(384, 238);
        // Reset clears only the dialog's inputs; nothing is stored until Search is pressed.
        reset.Click += (_, _) => { applicant.Clear(); number.Clear(); start.Checked = end.Checked = false; };
        form.Controls.AddRange([search, reset]);
        // A confirmed search restarts at page 1 before reloading.
        if (form.ShowDialog(this) == DialogResult.OK) { _page = 1; await LoadDataAsync(); }
    }

    /// <summary>Opens a record by its archive id.</summary>
    internal async Task OpenRecordAsync(long id, Func<Task>? detailOpened = null)
    {
        // Requests a one-row page restricted to this archive id, ignoring the page's filters. The
        // row must carry the id "archive:{id}" (id 42 gives "archive:42"). None found throws
        // InvalidOperationException, and SingleOrDefault also throws if more than one row matches.
        var result = await _api.GetReceivedDocumentsAsync(TrademarkDocumentCategory.All, "", "", null, null, _sort, 1, 1, archiveId: id);
        var row = result.List.SingleOrDefault(x => x.Id == $"archive:{id}")
                  ?? throw new InvalidOperationException("문서 기록을 찾을 수 없습니다.");
        await DetailAsync(row, detailOpened);
    }

    /// <summary>Opens one document of an archive.</summary>
    internal async Task OpenRecordAsync(long archiveId, string documentId, Func<Task>? detailOpened = null)
    {
        // Same one-row lookup, but the row must match both the archive id and the document id.
        var result = await _api.GetReceivedDocumentsAsync(TrademarkDocumentCategory.All, "", "", null, null, _sort, 1, 1, archiveId: archiveId, officialDocumentId: documentId);
        var row = result.List.SingleOrDefault(x => x.ArchiveId == archiveId && x.Id == documentId)
                  ?? throw new InvalidOperationException("문서 정보를 찾을 수 없습니다.");
        await DetailAsync(row, detailOpened);
    }

    /// <summary>Inline read-only record card with preview and download.</summary>
    private Task DetailAsync(ReceivedDocumentRow row, Func<Task>? detailOpened = null)
    {
        // Shows the inline read-only card and then returns the caller's detailOpened task, or a
        // completed task when none was given.
        var preview = ReferenceUi.Button(ClientText.Detail, true, 94);
        preview.Click += async (_, _) => await PreviewFileAsync(row);
        var download = ReferenceUi.Button("첨부파일", false, 84);
        download.Click += async (_, _) => await DownloadFileAsync(row);
        InlineRecordDetail.Show(this, "문서 상세 정보함",
        [
            ("문서일자", row.Date), ("출원인", row.Applicant), ("상표명", row.TrademarkName), ("출원번호", row.ApplicationNumber), ("등록번호", row.RegistrationNumber),
            ("분류", row.TrademarkClass), ("구분", row.DocumentType), ("출처", row.Source), ("작성자", row.Uploader), ("비고", row.Remark)
        ], preview, download);
        return detailOpened is null ? Task.CompletedTask : detailOpened();
    }

    /// <summary>Modal record form with preview and download.</summary>
    private void ShowDetailForm(ReceivedDocumentRow row)
    {
        // Fields sit 41 px apart from y = 24, so the ninth (i = 8) is at y = 352, above the
        // buttons at y = 410; blank values show as a dash.
        using var form = new Form { Text = "문서 상세 정보함", Size = new Size(560, 500), StartPosition = FormStartPosition.CenterParent, BackColor = Color.White, Font = ReferenceUi.Font(9) };
        (string Label, string Value)[] fields =
        [
            ("문서일자", row.Date), ("출원인", row.Applicant), ("상표명", row.TrademarkName), ("등록번호", row.RegistrationNumber), ("분류", row.TrademarkClass),
            ("구분", row.DocumentType), ("출처", row.Source), ("작성자", row.Uploader), ("비고", row.Remark)
        ];
        for (var i = 0; i < fields.Length; i++)
        {
            form.Controls.Add(new Label { Text = fields[i].Label, Location = new Point(30, 24 + i * 41), Size = new Size(100, 30), ForeColor = ReferenceUi.Muted });
            form.Controls.Add(new Label { Text = string.IsNullOrWhiteSpace(fields[i].Value) ? "—" : fields[i].Value, Location = new Point(132, 24 + i * 41), Size = new Size(380, 31), AutoEllipsis = true });
        }
        var preview = ReferenceUi.Button(ClientText.Detail, true, 94);
        preview.Location = new Point(280, 410);
        preview.Click += async (_, _) => await PreviewFileAsync(row);
        var download = ReferenceUi.Button("첨부파일", false, 84);
        download.Location = new Point(390, 410);
        download.Click += async (_, _) => await DownloadFileAsync(row);
        form.Controls.AddRange([preview, download]);
        form.ShowDialog(this);
    }

    /// <summary>Downloads and opens the server-hosted original file.</summary>
    private Task PreviewFileAsync(ReceivedDocumentRow row) => ArchiveDocumentFiles.PreviewAsync(this, _api, row);

    /// <summary>Converts a server path or URL to an absolute URI.</summary>
    private bool TryAbsoluteUri(string? value, out string uri)
    {
        uri = "";
        if (string.IsNullOrWhiteSpace(value)) return false;
        var parsed = Uri.TryCreate(value, UriKind.Absolute, out var absolute) ? absolute : new Uri(new Uri(_api.ServerUrl + "/api/"), value.TrimStart('/'));
        if (parsed.Scheme != Uri.UriSchemeHttps && parsed.Scheme != Uri.UriSchemeHttp) return false;
        uri = parsed.ToString();
        return true;
    }

    private Task DownloadFileAsync(ReceivedDocumentRow row) => ArchiveDocumentFiles.DownloadAsync(this, _api, row);

    private async Task EditSelectedAsync(ReceivedDocumentRow row, string? field)
    {
        // Remark edits need no management right; any other field requires _canManage.
        if (field != DocumentEditField.Remark && !_canManage) return;
        // Rows from the alert inbox cannot be edited here; a message says so and no dialog opens.
        if (row.Source == DocumentSource.AlertInbox)
        {
            MessageBox.Show(this, "이 문서는 상표 알림(Trademark_Alert) 프로그램의 수집함에서 관리됩니다.", "수정 제한");
            return;
        }
        // The title and starting text follow the field: trademark name, trademark class, or
        // otherwise the remark.
        using var form = new Form { Text = field == DocumentEditField.TrademarkName ? "상표명 수정" : field == DocumentEditField.TrademarkClass ? "분류 수정" : "비고 수정", Size = new Size(450, 260), StartPosition = FormStartPosition.CenterParent, BackColor = Color.White };
        var value = field == DocumentEditField.TrademarkName ? row.TrademarkName : field == DocumentEditField.TrademarkClass ? row.TrademarkClass : row.Remark;
        // Only the remark gets a multi-line, taller box.
        TextBox box = new() { Text = value, Multiline = field == DocumentEditField.Remark, Location = new Point(25, 30), Size = new Size(385, field == DocumentEditField.Remark ? 130 : 36) };
        var save = ReferenceUi.Button("저장", true, 88);
        save.Location = new Point(322, 176);
        save.Click += async (_, _) =>
        {
            try
            {
                // On success the dialog closes with OK; on failure the message is shown over the
                // still-open dialog so the user can correct and save again.
                await _api.UpdateReceivedDocumentAsync(row.Id, field!, box.Text);
                form.DialogResult = DialogResult.OK;
                form.Close();
            }
            catch (Exception ex) { MessageBox.Show(form, ex.Message); }
        };
        form.Controls.AddRange([box, save]);
        // The list reloads only after a successful save.
        if (form.ShowDialog(this) == DialogResult.OK) await LoadDataAsync();
    }

    private async Task DeleteSelectedAsync(ReceivedDocumentRow row)
    {
        // Needs the delete permission from the last load, then an OK on the confirmation.
        if (!_canDelete) return;
        if (MessageBox.Show(this, $"‘{row.DocumentType}’ 문서를 삭제할까요?", "문서 삭제", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
        // Deletion passes both the row id and its archive id, and a successful delete reloads the
        // current page; any failure is shown in an error box.
        try { await _api.DeleteReceivedDocumentAsync(row.Id, row.ArchiveId); await LoadDataAsync(); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "오류", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>Exports every page of the current filter to an Excel file.</summary>
    private async Task ExportFileAsync()
    {
        // The suggested file name is today's date followed by ReferenceExcel.Ext.
        using var dialog = new SaveFileDialog { Filter = ExportFormat.Filter, FileName = $"{DateTime.Today:yyyy-MM-dd}_{ReferenceExcel.Ext}" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var all = new List<ReceivedDocumentRow>();
            // The page count comes from the last load's total at 100 rows per request: 250 rows
            // gives ceiling(2.5) = 3 requests, and 0 rows gives none and a header-only sheet. Each
            // request uses the current category, filters and sort.
            for (var pageNo = 1; pageNo <= Math.Ceiling(_total / 100.0); pageNo++)
                all.AddRange((await _api.GetReceivedDocumentsAsync(_category, _applicant, _number, _start, _end, _sort, pageNo, 100)).List);
            // One header row followed by one nine-column row per document, the last column holding
            // the file URL.
            var rows = new List<string[]> { new[] { "문서일자", "출원인", "상표명", "출원/등록번호", "분류", "구분", "출처", "비고", "파일링크" } };
            rows.AddRange(all.Select(x => new[] { x.Date, x.Applicant, x.TrademarkName, x.RegistrationNumber, x.TrademarkClass, x.DocumentType, x.Source, x.Remark, x.FileUrl }));
            ReferenceExcel.Save(dialog.FileName, [("문서목록", rows.ToArray())]);
        }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "내보내기 실패", MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>Loads the current page with the active filters and refreshes both views.</summary>
    public async Task LoadDataAsync()
    {
        // Returns at once while a load is in flight or after the page is disposed.
        if (_loading || IsDisposed) return;
        _loading = true;
        _error.Text = "";
        try
        {
            var result = await _api.GetReceivedDocumentsAsync(_category, _applicant, _number, _start, _end, _sort, _page, _limit);
            _rows = result.List;
            _total = result.Total;
            // Permissions from the server replace the role-based value set in the constructor.
            _canManage = result.Permissions.CanManage;
            _canDelete = result.Permissions.CanDelete;
            _categoryCounts = result.Stats;
            // Tabs are rebuilt so their counts reflect the new stats.
            RefreshTabs();
            if (_batchUploadButton != null) _batchUploadButton.Visible = _canManage;
            _numbers[0].Text = result.Stats.Total.ToString(ClientText.Number);
            _numbers[1].Text = result.Stats.Today.ToString(ClientText.Number);
            _numbers[2].Text = result.Stats.Week.ToString(ClientText.Number);
            _numbers[3].Text = result.Stats.Month.ToString(ClientText.Number);
            // The anonymous property names are the grid's bound field names, so each value lands
            // in its column.
            _grid.DataSource = _rows
                .Select(x => new { 문서일자 = x.Date, 출원인 = x.Applicant, 상표명 = x.TrademarkName, 등록번호 = x.RegistrationNumber, 분류 = x.TrademarkClass, 구분 = x.DocumentType, 출처 = x.Source, 비고 = x.Remark })
                .ToList();
            // The card view is rebuilt from the same _rows, so both views always show the same
            // page.
            RenderCardView();
            _pager.Update(_total, _page, _limit);
        }
        catch (Exception x) { _error.Text = x.Message; }
        finally { _loading = false; }
    }

    /// <summary>Rebuilds the day-grouped card view from the current page of rows.</summary>
    private void RenderCardView()
    {
        // Layout stays suspended while the old cards are disposed and the new ones are added, and
        // resumes after FitCards.
        _cards.SuspendLayout();
        foreach (var old in _cards.Controls.Cast<Control>().ToList()) old.Dispose();
        _cards.Controls.Clear();
        if (_rows.Count == 0)
            _cards.Controls.Add(new Label { Text = ClientText.ReceivedEmpty, Width = 500, Height = 120, TextAlign = ContentAlignment.MiddleCenter, ForeColor = ReferenceUi.Muted, Font = ReferenceUi.Font(10) });
        // GroupBy keeps groups in order of first appearance, so under a date sort the day groups
        // follow the sort order.
        foreach (var day in _rows.GroupBy(row => row.Date))
        {
            var header = new Label
            {
                Text = string.IsNullOrWhiteSpace(day.Key) ? ClientText.NoDate : day.Key,
                Height = 30,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = ReferenceUi.Blue,
                Font = ReferenceUi.Font(10, true),
                Margin = new Padding(4, 6, 0, 2)
            };
            _cards.Controls.Add(header);
            // One header row of 45 px plus 89 px per document; the panel height is 48 + 90 per
            // document, so three documents give a 318 px panel holding 312 px of rows.
            var table = new TableLayoutPanel
            {
                ColumnCount = 8,
                RowCount = day.Count() + 1,
                Height = 48 + day.Count() * 90,
                BackColor = ReferenceUi.Border,
                Margin = new Padding(0, 0, 0, 8),
                CellBorderStyle = TableLayoutPanelCellBorderStyle.None
            };
            // Eight percentage widths that sum to 100.
            foreach (var width in new float[] { 19, 11, 11, 12, 10, 13, 9, 15 })
                table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, width));
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
            foreach (var title in new[] { "문서명", "출원번호", "출원인", "상표명", "분류", "등록번호", "구분", "출처" })
            {
                // Header cells go into row 0 at the column given by the current control count, 0
                // to 7.
                var cell = table.Controls.Count;
                table.Controls.Add(new Label
                {
                    Text = title,
                    Dock = DockStyle.Fill,
                    Margin = new Padding(0, 0, 1, 1),
                    TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = ReferenceUi.Muted,
                    BackColor = Color.FromArgb(247, 249, 252),
                    Padding = new Padding(10, 0, 4, 0),
                    Font = ReferenceUi.Font(9, true)
                }, cell, 0);
            }
            var row = 1;
            foreach (var item in day)
            {
                table.RowStyles.Add(new RowStyle(SizeType.Absolute, 89));
                // Clicks discard the returned task, so DetailAsync's result is not awaited.
                void open(object? _, EventArgs _2) => _ = DetailAsync(item);
                var nameCell = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 1, 1), BackColor = Color.White, Padding = new Padding(10, 8, 4, 5), Cursor = Cursors.Hand };
                var name = new Label
                {
                    Text = DocumentDisplayName(item),
                    Dock = DockStyle.Top,
                    Height = 21,
                    ForeColor = Color.FromArgb(43, 65, 96),
                    AutoEllipsis = true,
                    Font = ReferenceUi.Font(9, true),
                    Cursor = Cursors.Hand
                };
                name.Click += open;
                // The category and any extra tags sit below the name.
                var subline = new FlowLayoutPanel
                {
                    Dock = DockStyle.Fill,
                    FlowDirection = FlowDirection.LeftToRight,
                    WrapContents = false,
                    AutoScroll = false,
                    Margin = new Padding(0),
                    Padding = new Padding(0),
                    BackColor = Color.White
                };
                var categoryChip = new Label { Text = CategoryLabel(item.Category), AutoSize = true, BorderStyle = BorderStyle.FixedSingle, ForeColor = ReferenceUi.Blue, BackColor = Color.White, Font = ReferenceUi.Font(8), Padding = new Padding(3, 1, 3, 1), Margin = new Padding(0, 2, 5, 0) };
                subline.Controls.Add(categoryChip);
                // A backup source shows a fixed tag, any other source shows as it is, and blank
                // values are skipped by Micro.
                Micro(item.Source == DocumentSource.Backup ? "백업" : item.Source, subline);
                Micro(item.BusinessType, subline);
                // Rows without an archive number pass an empty string, which Micro skips.
                Micro(string.IsNullOrWhiteSpace(item.ArchiveNumber) ? "" : "파일 " + item.ArchiveNumber, subline);
                nameCell.Controls.Add(subline);
                // The subline is added before the name so that the Top-docked name is docked first
                // and the subline fills the space below it.
                nameCell.Controls.Add(name);
                nameCell.Click += open;
                subline.Click += open;
                table.Controls.Add(nameCell, 0, row);
                // These six values fill columns 1 to 6, and column 7 holds the action buttons.
                var values = new[] { item.ApplicationNumber, item.Applicant, item.TrademarkName, item.TrademarkClass, item.RegistrationNumber, item.DocumentType };
                for (var column = 0; column < values.Length; column++)
                {
                    var label = new Label
                    {
                        Text = string.IsNullOrWhiteSpace(values[column]) ? "—" : values[column],
                        Dock = DockStyle.Fill,
                        Margin = new Padding(0, 0, 1, 1),
                        BackColor = Color.White,
                        ForeColor = Color.FromArgb(61, 78, 102),
                        TextAlign = ContentAlignment.MiddleLeft,
                        AutoEllipsis = true,
                        Padding = new Padding(10, 0, 4, 0),
                        Font = ReferenceUi.Font(9),
                        Cursor = Cursors.Hand
                    };
                    label.Click += (_, _) => _ = DetailAsync(item);
                    table.Controls.Add(label, column + 1, row);
                }
                var actions = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Margin = new Padding(0, 4, 1, 1), Padding = new Padding(2), BackColor = Color.White };
                actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
                actions.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); actions.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
                // A card gets two to four buttons: edit (remark only, and not for alert-inbox
                // rows), detail, attachment, and delete only with the delete permission.
                if (item.Source != DocumentSource.AlertInbox) AddCardAction(ClientText.Edit, ReferenceUi.Muted, () => EditSelectedAsync(item, DocumentEditField.Remark), actions);
                AddCardAction(ClientText.Detail, ReferenceUi.Blue, () => DetailAsync(item), actions);
                AddCardAction("첨부파일", ReferenceUi.Blue, () => DownloadFileAsync(item), actions);
                if (_canDelete) AddCardAction(ClientText.Delete, Color.FromArgb(239, 83, 80), () => DeleteSelectedAsync(item), actions);
                // Row advances after each document so the next item starts in the next table row.
                table.Controls.Add(actions, 7, row++);
            }
            _cards.Controls.Add(table);
        }
        // New cards are created at default width, so they are stretched to the view here.
        FitCards();
        _cards.ResumeLayout();
    }

    /// <summary>Adds a small muted tag to the card's subline; blank values are skipped.</summary>
    private static void Micro(string value, FlowLayoutPanel host)
    {
        // Whitespace or empty values add nothing.
        if (string.IsNullOrWhiteSpace(value)) return;
        host.Controls.Add(new Label { Text = value, AutoSize = true, ForeColor = ReferenceUi.Muted, BackColor = Color.White, Font = ReferenceUi.Font(8), Margin = new Padding(0, 4, 5, 0), Cursor = Cursors.Hand });
    }

    /// <summary>Two-column card action grid.</summary>
    private void AddCardAction(string label, Color color, Func<Task> callback, TableLayoutPanel actions)
    {
        // Buttons fill the 2×2 grid in add order: index 0 goes to (0,0), 1 to (1,0), 2 to (0,1)
        // and 3 to (1,1).
        var index = actions.Controls.Count;
        var button = new Button
        {
            Text = label,
            Dock = DockStyle.Fill,
            FlatStyle = FlatStyle.Flat,
            ForeColor = color,
            BackColor = Color.White,
            Font = ReferenceUi.Font(9),
            TextAlign = ContentAlignment.MiddleCenter,
            Padding = new Padding(0),
            Margin = new Padding(1, 1, 3, 2),
            Cursor = Cursors.Hand,
            AutoEllipsis = false
        };
        button.FlatAppearance.BorderSize = 0;
        button.Click += async (_, _) => await callback();
        actions.Controls.Add(button, index % 2, index / 2);
    }

    /// <summary>Rebuilds the category tabs; their add order is their visual order.</summary>
    private void RefreshTabs()
    {
        // Old buttons are disposed before clearing, since Clear alone only detaches them.
        foreach (var old in _tabs.Controls.Cast<Control>().ToList()) old.Dispose();
        _tabs.Controls.Clear();
        var stats = _categoryCounts;
        (string key, string label, long value)[] defs = [(TrademarkDocumentCategory.All, "전체", stats.Total), (TrademarkDocumentCategory.Trademark, CategoryLabel(TrademarkDocumentCategory.Trademark), stats.Trademark), (TrademarkDocumentCategory.Patent, CategoryLabel(TrademarkDocumentCategory.Patent), stats.Patent), (TrademarkDocumentCategory.Copyright, CategoryLabel(TrademarkDocumentCategory.Copyright), stats.Copyright)];
        for (var i = 0; i < defs.Length; i++)
        {
            var (key, label, value) = defs[i];
            // A tab is drawn as active when its key equals the current category.
            var b = ReferenceUi.Button($"{label} <b>{value.ToString(ClientText.Number)}건</b>", key == _category, 110);
            b.Margin = new Padding(10, 8, 0, 0);
            b.Click += async (_, _) =>
            {
                // Tabs are rebuilt at once so the highlight moves before the request; the load
                // then rebuilds them again with the new counts.
                _category = key; _page = 1; RefreshTabs(); await LoadDataAsync();
            };
            _tabs.Controls.Add(b);
        }
    }

    /// <summary>Stretches each card to the width of the view.</summary>
    private void FitCards()
    {
        // Each card gets the view's client width minus 12, never below 0: 800 gives 788.
        foreach (Control card in _cards.Controls)
            card.Width = Math.Max(0, _cards.ClientSize.Width - 12);
    }

    /// <summary>Display label of a document category; unknown categories show as they are.</summary>
    private static string CategoryLabel(string category) =>
        category == TrademarkDocumentCategory.Trademark ? "상표"
        : category == TrademarkDocumentCategory.Patent ? "특허"
        : category == TrademarkDocumentCategory.Copyright ? "저작권"
        : category == TrademarkDocumentCategory.Design ? "디자인"
        : category == TrademarkDocumentCategory.UtilityModel ? "실용신안"
        : category == TrademarkDocumentCategory.Other ? "기타"
        : category;

    /// <summary>
    /// Uses the file name without extension ("report.pdf" gives "report"), else the document type;
    /// if both are blank, a fixed fallback name is used.
    /// </summary>
    private static string DocumentDisplayName(ReceivedDocumentRow row)
    {
        var name = string.IsNullOrWhiteSpace(row.FileName) ? row.DocumentType : Path.GetFileNameWithoutExtension(row.FileName);
        return string.IsNullOrWhiteSpace(name) ? "문서" : name.Trim();
    }

    /// <summary>Returns the grid's current row, if any.</summary>
    private ReceivedDocumentRow? SelectedRow()
    {
        return _grid.CurrentRow?.Index is { } value && value >= 0 && value < _rows.Count ? _rows[value] : null;
    }
}
