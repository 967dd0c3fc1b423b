/*
 * Shows finance records one server page at a time in a grid, with filters, summary cards and
 * paging, and opens dialogs to create, edit or delete a record and to reconcile an account against
 * a bank sheet. The constructor only builds the controls. Until LoadOptionsAsync runs, the
 * subject, account and operator lists are empty and the edit and delete columns stay hidden.
 * LoadDataAsync reads _page and the filter controls, asks ClientApi for that page, and refreshes
 * the grid, the cards and the pager. Saving, deleting and paging all end by calling LoadDataAsync
 * again. The reconciliation dialog keeps its own state in locals and touches none of the page
 * fields apart from _accounts.
 */
using System.Globalization;

namespace IntegratedManagement.Client;

/// <summary>
/// The finance records: a filtered, paged list of income and expense entries with create, edit and
/// delete, and the bank reconciliation of an account against a bank sheet.
/// </summary>
internal sealed class FinanceRecordsPage : UserControl
{
    /// <summary>
    /// The key passed to _api.CanWrite. The add, reconcile, edit and delete paths check it when
    /// their controls are set up and check it again when the action runs.
    /// </summary>
    private const string WriteKey = "FinanceRecord";
    /// <summary>
    /// Rows per server page. The pager uses it for the page count, so 45 matching records make 3
    /// pages, the last holding 5 rows.
    /// </summary>
    private const int PageSize = 20;
    /// <summary>
    /// Used both as the pickers' display format and, with InvariantCulture, for every date string
    /// sent to the server: filter bounds, record dates and reconciliation periods.
    /// </summary>
    private const string DateFormat = "yyyy-MM-dd";
    /// <summary>
    /// Type codes as the server stores them. TypeText turns them into display text, and any other
    /// code is shown unchanged.
    /// </summary>
    private const string Income = "income";
    /// <summary>
    /// Only this code turns an amount red. Any other type, including an unknown one, shows green.
    /// </summary>
    private const string Expense = "expense";
    private readonly ClientApi _api;
    /// <summary>
    /// Its Id becomes the operator of a record created here. An edited record keeps its own
    /// operator.
    /// </summary>
    private readonly ClientUser _user;
    private readonly DataGridView _grid = new();
    private readonly TextBox _keyword = new();
    private readonly ComboBox _type = new();
    private readonly ComboBox _subject = new();
    private readonly ComboBox _account = new();
    private readonly ComboBox _operator = new();
    private readonly DateTimePicker _start = new();
    private readonly DateTimePicker _end = new();
    private readonly Label _pageText = new();
    private readonly Button _previous = new();
    private readonly Button _next = new();
    /// <summary>Income, expense and net of the page shown, and the count of all matching records.</summary>
    private readonly Label[] _metrics = [new(), new(), new(), new()];
    /// <summary>
    /// Filled by LoadOptionsAsync and read by the subject filter, the record dialog and
    /// SubjectTree. It is empty until then, so the dialog offers no subjects.
    /// </summary>
    private IReadOnlyList<FinanceSubjectRow> _subjects = [];
    /// <summary>
    /// Also feeds the reconciliation account list. Before the options load, that list is empty and
    /// Criteria sends account 0.
    /// </summary>
    private IReadOnlyList<FinanceAccountRow> _accounts = [];
    /// <summary>
    /// Starts with delete denied, so the delete column stays hidden and ConfirmDeleteAsync returns
    /// until the server grants the right.
    /// </summary>
    private FinanceRecordPermissions _permissions = new(false);
    /// <summary>
    /// One-based page number. Search and Clear reset it to 1, and ConfirmDeleteAsync may step it
    /// back.
    /// </summary>
    private int _page = 1;
    /// <summary>
    /// Total of all matching records from the last successful load. The Next button and the page
    /// count are computed from it.
    /// </summary>
    private long _total;

    /// <summary>New records are entered under the signed-in user. The main window hands its navigation to every finance page; this one opens no other page.</summary>
    public FinanceRecordsPage(ClientApi api, ClientUser user, Func<string, Task> navigate)
    {
        _api = api;
        _user = user;
        BackColor = Color.FromArgb(245, 248, 252);
        BuildUi();
    }

    /// <summary>
    /// Builds the header with its actions, the four summary cards, and the list card with toolbar,
    /// grid and pager. Nothing here calls the server.
    /// </summary>
    private void BuildUi()
    {
        var page = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18, 12, 18, 16), BackColor = BackColor };
        var header = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Color.Transparent };
        header.Controls.Add(new Label { Text = FinanceRecordTexts.Title, AutoSize = true, Font = new Font(AppTheme.FontFamily, 19, FontStyle.Bold), ForeColor = Color.FromArgb(30, 41, 59), Location = new Point(0, 4) });
        header.Controls.Add(new Label { Text = FinanceRecordTexts.Subtitle, AutoSize = true, ForeColor = Color.FromArgb(100, 116, 139), Location = new Point(1, 42) });
        var actions = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 380, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 10, 0, 0), BackColor = Color.Transparent };
        // New and Reconcile go through RolePermissionUi.Apply with the write right. Refresh
        // reloads the current page with the current filters, without resetting _page.
        var add = RolePermissionUi.Apply(Button(FinanceRecordTexts.NewRecord, true), _api.CanWrite(WriteKey)); add.Width = 112; add.Click += async (_, _) => await OpenRecordAsync();
        var reconcile = RolePermissionUi.Apply(Button(FinanceRecordTexts.Reconciliation, false), _api.CanWrite(WriteKey)); reconcile.Width = 112; reconcile.Click += async (_, _) => await ShowReconciliationAsync();
        // The refresh button needs no write right, since it only reads.
        var refresh = Button(FinanceRecordTexts.Refresh, false); refresh.Width = 98; refresh.Click += async (_, _) => await LoadDataAsync();
        actions.Controls.AddRange([add, reconcile, refresh]);
        header.Controls.Add(actions);

        var summary = new TableLayoutPanel { Dock = DockStyle.Top, Height = 104, ColumnCount = 4, Padding = new Padding(0, 4, 0, 12), BackColor = BackColor };
        // The title order must match _metrics, which LoadDataAsync writes by index: 0 income, 1
        // expense, 2 net, 3 count.
        string[] titles = [FinanceRecordTexts.PageIncome, FinanceRecordTexts.PageExpense, FinanceRecordTexts.PageNet, FinanceRecordTexts.RecordCount];
        for (var i = 0; i < 4; i++) { summary.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25)); summary.Controls.Add(MetricCard(titles[i], _metrics[i]), i, 0); }

        var card = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(16, 12, 16, 12) };
        // The card's one-pixel border is drawn by hand on each paint; the pen is disposed after
        // every paint.
        card.Paint += (_, e) => { using var pen = new Pen(Color.FromArgb(226, 232, 240)); e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1); };
        var title = new Label { Text = FinanceRecordTexts.ListTitle, AutoSize = true, Font = new Font(AppTheme.FontFamily, 11, FontStyle.Bold), ForeColor = Color.FromArgb(30, 41, 59), Location = new Point(16, 13) };
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, Padding = new Padding(0, 8, 0, 4), WrapContents = true, BackColor = Color.White };
        _keyword.PlaceholderText = FinanceRecordTexts.KeywordHint; _keyword.Width = 180; _keyword.Margin = new Padding(0, 2, 8, 0);
        // The type filter carries its value in Code with a null Id. LoadDataAsync reads
        // Selected(_type)?.Code, while the other filters send Id.
        ConfigureFilter(_type, [new Option(null, FinanceRecordTexts.AllTypes), new Option(null, FinanceRecordTexts.Income, Income), new Option(null, FinanceRecordTexts.Expense, Expense)]);
        ConfigureFilter(_subject, [new Option(null, FinanceRecordTexts.AllSubjects)]);
        ConfigureFilter(_account, [new Option(null, FinanceRecordTexts.AllAccounts)]);
        ConfigureFilter(_operator, [new Option(null, FinanceRecordTexts.AllOperators)]);
        // The pickers start unchecked. An unchecked picker means no bound and is sent as null, so
        // the filter can be open on either side.
        foreach (var picker in new[] { _start, _end }) { picker.Format = DateTimePickerFormat.Custom; picker.CustomFormat = DateFormat; picker.ShowCheckBox = true; picker.Checked = false; picker.Width = 130; picker.Margin = new Padding(0, 2, 8, 0); }
        // A search always starts again at the first page, since the filters change the total.
        var search = Button(FinanceRecordTexts.Search, true); search.Width = 72; search.Click += async (_, _) => { _page = 1; await LoadDataAsync(); };
        var clear = Button(FinanceRecordTexts.Clear, false); clear.Width = 72;
        // Puts every combo back on its "all" entry, unchecks both dates and reloads from page 1.
        clear.Click += async (_, _) => { _keyword.Clear(); foreach (var box in new[] { _type, _subject, _account, _operator }) box.SelectedIndex = 0; _start.Checked = _end.Checked = false; _page = 1; await LoadDataAsync(); };
        toolbar.Controls.AddRange([_keyword, _type, _subject, _account, _operator, _start, _end, search, clear]);
        // The toolbar wraps its filters onto more rows when narrow, so its height is recomputed
        // from the wrapped layout on each resize and whenever ReferenceUi.ObserveWrappedFlow calls
        // back.
        void UpdateToolbarHeight() => toolbar.Height = ReferenceUi.WrappedFlowHeight(toolbar, 38);
        toolbar.Resize += (_, _) => UpdateToolbarHeight();
        ReferenceUi.ObserveWrappedFlow(toolbar, UpdateToolbarHeight);
        UpdateToolbarHeight();
        ConfigureGrid();
        var footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 8, 0, 0), BackColor = Color.White };
        _next.Text = FinanceRecordTexts.NextPage; _previous.Text = FinanceRecordTexts.PreviousPage;
        // Both pager buttons stay disabled until the first load sets them from _page and _total.
        foreach (var button in new[] { _next, _previous }) { button.Size = new Size(72, 30); button.FlatStyle = FlatStyle.Flat; button.Enabled = false; }
        // Repeats the Enabled test in case of a stale state. With 45 records, page 2 moves on
        // because 40 < 45, and page 3 stops because 60 is not below 45.
        _next.Click += async (_, _) => { if (_page * PageSize < _total) { _page++; await LoadDataAsync(); } };
        _previous.Click += async (_, _) => { if (_page > 1) { _page--; await LoadDataAsync(); } };
        _pageText.AutoSize = true; _pageText.Margin = new Padding(0, 7, 12, 0); _pageText.ForeColor = Color.FromArgb(100, 116, 139);
        footer.Controls.AddRange([_next, _previous, _pageText]);
        // Docked controls are laid out in reverse order of adding: the Fill grid goes in first.
        card.Controls.Add(_grid); card.Controls.Add(footer); card.Controls.Add(toolbar); card.Controls.Add(title);
        // The same docking order applies here: the Fill card goes in first, and the header goes in
        // last so it takes the top edge, with the summary beneath it.
        page.Controls.Add(card); page.Controls.Add(summary); page.Controls.Add(header);
        Controls.Add(page);
    }

    /// <summary>
    /// The label passed in is one of _metrics. It stays in this card, keeps its "0" text until the
    /// first load, and LoadDataAsync then updates its Text.
    /// </summary>
    private static Control MetricCard(string title, Label value)
    {
        var card = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(0, 0, 10, 0), Padding = new Padding(14, 10, 8, 8) };
        card.Paint += (_, e) => { using var pen = new Pen(Color.FromArgb(226, 232, 240)); e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1); };
        card.Controls.Add(new Label { Text = title, AutoSize = true, ForeColor = Color.FromArgb(100, 116, 139), Location = new Point(14, 10) });
        value.Text = "0"; value.AutoSize = true; value.Font = new Font(AppTheme.FontFamily, 17, FontStyle.Bold);
        value.ForeColor = Color.FromArgb(30, 41, 59); value.Location = new Point(14, 38);
        card.Controls.Add(value);
        return card;
    }

    /// <summary>
    /// Clears the items first, so LoadOptionsAsync can call it again to replace the choices. Each
    /// call also puts the box back on "all", which drops a filter picked earlier.
    /// </summary>
    private static void ConfigureFilter(ComboBox box, Option[] items)
    {
        box.DropDownStyle = ComboBoxStyle.DropDownList; box.Width = 130; box.Margin = new Padding(0, 2, 8, 0);
        // The "all" entry is always index 0: it filters nothing.
        box.Items.Clear(); box.Items.AddRange(items); box.SelectedIndex = 0;
    }

    /// <summary>
    /// Columns are bound by DataPropertyName to FinanceRecordRow properties and AutoGenerateColumns
    /// is off, so only these columns appear. The two action columns are added hidden;
    /// LoadOptionsAsync shows them.
    /// </summary>
    private void ConfigureGrid()
    {
        _grid.Dock = DockStyle.Fill; _grid.AutoGenerateColumns = false; _grid.ReadOnly = true; _grid.AllowUserToAddRows = false;
        _grid.RowHeadersVisible = false; _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect; _grid.MultiSelect = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill; _grid.RowTemplate.Height = 42;
        _grid.BackgroundColor = Color.White; _grid.BorderStyle = BorderStyle.None; _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal; _grid.GridColor = Color.FromArgb(231, 235, 242);
        _grid.ColumnHeadersHeight = 40; _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(247, 249, 252), ForeColor = Color.FromArgb(71, 85, 105), Font = new Font(AppTheme.FontFamily, 9, FontStyle.Bold) };
        _grid.DefaultCellStyle = new DataGridViewCellStyle { Font = new Font(AppTheme.FontFamily, 9), ForeColor = Color.FromArgb(55, 65, 81), SelectionBackColor = Color.FromArgb(241, 245, 249), SelectionForeColor = Color.FromArgb(30, 41, 59), Padding = new Padding(6, 0, 6, 0) };
        AddColumn(FinanceRecordTexts.Date, nameof(FinanceRecordRow.RecordDate), 90); AddColumn(FinanceRecordTexts.Type, nameof(FinanceRecordRow.Type), 60);
        AddColumn(FinanceRecordTexts.Subject, nameof(FinanceRecordRow.Level1Subject), 110); AddColumn(FinanceRecordTexts.Level2Subject, nameof(FinanceRecordRow.Level2Subject), 110);
        AddColumn(FinanceRecordTexts.Amount, nameof(FinanceRecordRow.Amount), 90); AddColumn(FinanceRecordTexts.Account, nameof(FinanceRecordRow.AccountName), 100);
        AddColumn(FinanceRecordTexts.Operator, nameof(FinanceRecordRow.OperatorName), 80); AddColumn(FinanceRecordTexts.Customer, nameof(FinanceRecordRow.CustomerName), 120);
        AddColumn(FinanceRecordTexts.Remark, nameof(FinanceRecordRow.Remark), 160);
        _grid.Columns.Add(ActionColumn("Edit", FinanceRecordTexts.Edit, Color.FromArgb(37, 99, 235)));
        _grid.Columns.Add(ActionColumn("Delete", FinanceRecordTexts.Delete, Color.FromArgb(220, 38, 38)));
        _grid.CellFormatting += (_, e) =>
        {
            // A negative row index is the header row, and rows not bound to a FinanceRecordRow are
            // left as they are.
            if (e.RowIndex < 0 || _grid.Rows[e.RowIndex].DataBoundItem is not FinanceRecordRow row) return;
            var property = _grid.Columns[e.ColumnIndex].DataPropertyName;
            if (property == nameof(FinanceRecordRow.Type)) e.Value = TypeText(row.Type);
            // Income shows green and expense red, so the sign needs no minus.
            if (property == nameof(FinanceRecordRow.Amount)) { e.Value = row.Amount.ToString("N2"); if (e.CellStyle is not null) e.CellStyle.ForeColor = row.Type == Expense ? Color.FromArgb(220, 38, 38) : Color.FromArgb(5, 150, 105); }
        };
        // Clicks on the Edit and Delete button cells arrive here. The returned task is not
        // awaited, and errors from the server calls are caught inside the dialog and delete paths.
        _grid.CellContentClick += (_, e) => _ = HandleActionAsync(e);
        // Double-clicking any other cell of a record opens the editor. Cells of the two action
        // columns are left to CellContentClick, so a double-click there does not also open the
        // editor from here.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && _grid.Columns[e.ColumnIndex].Name is not ("Edit" or "Delete") && _grid.Rows[e.RowIndex].DataBoundItem is FinanceRecordRow row) _ = OpenRecordAsync(row); };
    }

    /// <summary>
    /// The Name is what HandleActionAsync and the double-click handler compare against.
    /// UseColumnTextForButtonValue shows the same caption on every row.
    /// </summary>
    private DataGridViewButtonColumn ActionColumn(string name, string text, Color color) => new()
    {
        Name = name, HeaderText = text, Text = text, UseColumnTextForButtonValue = true, FillWeight = 50, Visible = false,
        SortMode = DataGridViewColumnSortMode.NotSortable, FlatStyle = FlatStyle.Flat,
        DefaultCellStyle = new DataGridViewCellStyle { ForeColor = color, BackColor = Color.White, SelectionForeColor = color, SelectionBackColor = Color.White, Alignment = DataGridViewContentAlignment.MiddleCenter }
    };

    /// <summary>
    /// FillWeight values are relative, so the columns share the grid width in proportion, for
    /// example 90 to 160 between date and remark.
    /// </summary>
    private void AddColumn(string text, string property, float weight) => _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = property, HeaderText = text, FillWeight = weight, SortMode = DataGridViewColumnSortMode.NotSortable });

    /// <summary>
    /// Anything other than the two known codes comes back as it was.
    /// </summary>
    private static string TypeText(string type) => type == Income ? FinanceRecordTexts.Income : type == Expense ? FinanceRecordTexts.Expense : type;

    /// <summary>
    /// Picks the action by the name of the clicked column and ignores clicks on header cells or on
    /// rows without a bound record.
    /// </summary>
    private async Task HandleActionAsync(DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0 || e.ColumnIndex < 0 || _grid.Rows[e.RowIndex].DataBoundItem is not FinanceRecordRow row) return;
        if (_grid.Columns[e.ColumnIndex].Name == "Edit") await OpenRecordAsync(row);
        else if (_grid.Columns[e.ColumnIndex].Name == "Delete") await ConfirmDeleteAsync(row);
    }

    /// <summary>
    /// Loads the filter choices (subjects, accounts, operators) and the delete right. The edit
    /// column needs the write right, the delete column the delete right as well.
    /// </summary>
    public async Task LoadOptionsAsync()
    {
        try
        {
            // The four requests run one after another. If one fails, the rest are skipped: the
            // fields loaded before it keep their new values while the filters and columns keep
            // their old ones.
            _subjects = await _api.GetFinanceSubjectsAsync();
            _accounts = await _api.GetFinanceAccountsAsync();
            var operators = await _api.GetFinanceOperatorsAsync();
            _permissions = new FinanceRecordPermissions(await _api.CanDeleteFinanceRecordsAsync());
            // Level-2 subjects are listed under their parent, indented, so either level can be picked.
            ConfigureFilter(_subject, [new Option(null, FinanceRecordTexts.AllSubjects), .. SubjectTree().Select(subject => new Option(subject.Id, (subject.Level == 2 ? "\u3000" : "") + subject.Name))]);
            // Accounts keep the order the server sent.
            ConfigureFilter(_account, [new Option(null, FinanceRecordTexts.AllAccounts), .. _accounts.Select(account => new Option(account.Id, account.Name))]);
            ConfigureFilter(_operator, [new Option(null, FinanceRecordTexts.AllOperators), .. operators.Select(user => new Option(user.Id, user.Name))]);
            // Edit is shown with the write right alone. Delete needs that and the server's delete
            // right, which ConfirmDeleteAsync tests again.
            _grid.Columns["Edit"].Visible = _api.CanWrite(WriteKey);
            _grid.Columns["Delete"].Visible = _api.CanWrite(WriteKey) && _permissions.CanDelete;
        }
        catch (Exception ex) { MainForm.Error(FinanceRecordTexts.OptionsLoadFailed, ex.Message); }
    }

    /// <summary>Level-1 subjects in id order, each followed by its level-2 subjects.</summary>
    private IEnumerable<FinanceSubjectRow> SubjectTree() =>
        _subjects.Where(subject => subject.Level != 2 || !_subjects.Any(parent => parent.Id == subject.ParentId)).OrderBy(subject => subject.Id)
            .SelectMany(parent => new[] { parent }.Concat(_subjects.Where(child => child.Level == 2 && child.ParentId == parent.Id).OrderBy(child => child.Id)));

    /// <summary>
    /// Sends each filter as null when it is on "all", unchecked or blank, so the server applies
    /// only what is set. On failure the grid and cards keep the previous page.
    /// </summary>
    public async Task LoadDataAsync()
    {
        try
        {
            var page = await _api.GetFinanceRecordsAsync(_page, PageSize, Selected(_type)?.Code, Selected(_subject)?.Id, Selected(_account)?.Id, Selected(_operator)?.Id,
                _start.Checked ? _start.Value.ToString(DateFormat, CultureInfo.InvariantCulture) : null, _end.Checked ? _end.Value.ToString(DateFormat, CultureInfo.InvariantCulture) : null,
                string.IsNullOrWhiteSpace(_keyword.Text) ? null : _keyword.Text.Trim());
            // Net is income minus expense of the page the server returned, and the count shows all
            // matches with no decimals.
            _total = page.Total;
            _metrics[0].Text = page.Income.ToString("N2"); _metrics[1].Text = page.Expense.ToString("N2");
            _metrics[2].Text = (page.Income - page.Expense).ToString("N2"); _metrics[3].Text = page.Total.ToString("N0");
            // Setting the source to null first makes the grid drop the old rows before it binds
            // the new list.
            _grid.DataSource = null;
            _grid.DataSource = page.Items;
            // Leaves no row highlighted after a reload.
            _grid.ClearSelection();
            // The page count is rounded up, so 45 records give (45 + 19) / 20 = 3 and the text
            // reads "2 / 3" on page 2. With 0 records the Max keeps it at "1 / 1".
            _pageText.Text = $"{_page} / {Math.Max(1, (_total + PageSize - 1) / PageSize)}";
            _previous.Enabled = _page > 1;
            _next.Enabled = _page * PageSize < _total;
        }
        catch (Exception ex) { MainForm.Error(FinanceRecordTexts.LoadFailed, ex.Message); }
    }

    /// <summary>
    /// Index 0 is the "all" entry, so it yields null, which LoadDataAsync sends as no filter.
    /// </summary>
    private static Option? Selected(ComboBox box) => box.SelectedIndex > 0 ? box.SelectedItem as Option : null;

    /// <summary>
    /// Creates a record (current null) or edits one. The subject is chosen in two levels; the record
    /// keeps the level-1 subject's category. A new record is entered under the signed-in user.
    /// </summary>
    private async Task OpenRecordAsync(FinanceRecordRow? current = null)
    {
        // A double-click reaches this even when the edit column is hidden.
        if (!_api.CanWrite(WriteKey)) return;
        // For a new record current is null and nothing matches, so both levels below end up on
        // "None".
        var currentSubject = _subjects.FirstOrDefault(subject => subject.Id == current?.SubjectId);
        // A level-2 subject splits into its parent and itself. For subject 5 of level 2 under
        // parent 1, level one is 1 and level two is 5. For a level-1 subject 2, level one is 2 and
        // level two stays empty.
        long? currentLevel1 = currentSubject?.Level == 2 ? currentSubject.ParentId : currentSubject?.Id;
        long? currentLevel2 = currentSubject?.Level == 2 ? currentSubject.Id : null;
        using var dialog = new Form { Text = current is null ? FinanceRecordTexts.NewRecord : FinanceRecordTexts.EditRecord, Width = 470, Height = 500, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Color.White };
        // A new record starts as income. An edited one starts with its own type.
        var type = Combo([new Option(null, FinanceRecordTexts.Income, Income), new Option(null, FinanceRecordTexts.Expense, Expense)], option => option.Code == (current?.Type ?? Income));
        // Allows two decimals up to one billion. Saving rejects anything not above zero.
        var amount = new NumericUpDown { DecimalPlaces = 2, Maximum = 1_000_000_000, Value = current?.Amount ?? 0 };
        // The stored date is parsed with InvariantCulture. If it is missing or does not parse, the
        // dialog starts on today.
        var date = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = DateFormat, Value = DateTime.TryParse(current?.RecordDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day : DateTime.Today };
        // Only level-1 subjects are listed, in id order, after "None".
        var level1 = Combo([new Option(null, FinanceRecordTexts.None), .. _subjects.Where(subject => subject.Level == 1).OrderBy(subject => subject.Id).Select(subject => new Option(subject.Id, subject.Name))], option => option.Id == currentLevel1);
        var level2 = Combo([], _ => false);
        // The level-2 choices are the children of the chosen level-1 subject.
        void FillLevel2(long? selected) { level2.Items.Clear(); level2.Items.Add(new Option(null, FinanceRecordTexts.None)); level2.Items.AddRange(_subjects.Where(subject => subject.Level == 2 && subject.ParentId == (level1.SelectedItem as Option)?.Id).OrderBy(subject => subject.Id).Select(subject => new Option(subject.Id, subject.Name)).ToArray()); level2.SelectedItem = level2.Items.Cast<Option>().FirstOrDefault(option => option.Id == selected) ?? level2.Items[0]; }
        // Picking another level-1 subject rebuilds the level-2 list and resets it to "None", so a
        // level-2 subject of the old parent cannot stay selected.
        level1.SelectedIndexChanged += (_, _) => FillLevel2(null);
        // Level one was chosen in Combo before the handler above was attached, so this first fill
        // must be called directly to show the record's own level-2 subject.
        FillLevel2(currentLevel2);
        // "None" gives a null account id.
        var account = Combo([new Option(null, FinanceRecordTexts.None), .. _accounts.Select(item => new Option(item.Id, item.Name))], option => option.Id == current?.AccountId);
        var customer = new TextBox { Text = current?.CustomerName ?? string.Empty };
        var remark = new TextBox { Text = current?.Remark ?? string.Empty };
        // Eight field rows, then the save button in row 8.
        var body = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 2, RowCount = 10 };
        body.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110)); body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        AddField(body, 0, FinanceRecordTexts.Type, type); AddField(body, 1, FinanceRecordTexts.Amount, amount); AddField(body, 2, FinanceRecordTexts.Date, date);
        AddField(body, 3, FinanceRecordTexts.Subject, level1); AddField(body, 4, FinanceRecordTexts.Level2Subject, level2); AddField(body, 5, FinanceRecordTexts.Account, account);
        AddField(body, 6, FinanceRecordTexts.Customer, customer); AddField(body, 7, FinanceRecordTexts.Remark, remark);
        var save = Button(FinanceRecordTexts.Save, true); save.Width = 80;
        save.Click += async (_, _) =>
        {
            // A zero amount gets a notice and the dialog stays open; nothing is sent.
            if (amount.Value <= 0) { MessageBox.Show(dialog, FinanceRecordTexts.AmountRequired, FinanceRecordTexts.Notice, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // The subject sent is the level-1 choice. With "None" it is null, the category becomes
            // an empty string and the subject id is null.
            var subject = _subjects.FirstOrDefault(item => item.Id == (level1.SelectedItem as Option)?.Id);
            // The dialog closes only once the server took the record; on failure it stays open with what was typed.
            try
            {
                // The level-2 id goes in its own argument. The operator and customer id of an
                // edited record are kept, while the customer name comes from the text box.
                var input = new FinanceRecordInput(amount.Value, (type.SelectedItem as Option)?.Code ?? Income, subject?.Category ?? string.Empty, remark.Text.Trim(), date.Value.ToString(DateFormat, CultureInfo.InvariantCulture),
                    subject?.Id, (level2.SelectedItem as Option)?.Id, (account.SelectedItem as Option)?.Id, current?.OperatorId ?? _user.Id, current?.CustomerId, customer.Text.Trim());
                if (current is null) await _api.CreateFinanceRecordAsync(input); else await _api.UpdateFinanceRecordAsync(current.Id, input);
                // Setting DialogResult to OK is what makes the caller below reload the list.
                dialog.DialogResult = DialogResult.OK; dialog.Close();
            }
            catch (Exception ex) { MainForm.Error(FinanceRecordTexts.SaveFailed, ex.Message); }
        };
        // Enter in any field triggers Save.
        body.Controls.Add(save, 1, 8); dialog.Controls.Add(body); dialog.AcceptButton = save;
        // A cancelled or closed dialog reloads nothing.
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK) await LoadDataAsync();
    }

    private async Task ConfirmDeleteAsync(FinanceRecordRow row)
    {
        // The delete needs the write right and the server's delete right.
        if (!_api.CanWrite(WriteKey) || !_permissions.CanDelete) return;
        // The question is followed by the record's date and amount so the user can tell which row
        // is meant. Any answer but Yes stops here.
        if (MessageBox.Show(FindForm(), FinanceRecordTexts.DeleteQuestion + row.RecordDate + " " + row.Amount.ToString("N2"), FinanceRecordTexts.DeleteTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try
        {
            // On failure the list is not reloaded and _page is unchanged.
            await _api.DeleteFinanceRecordAsync(row.Id);
            // The last row of a later page gone, that page is empty: show the one before.
            if (_page > 1 && _grid.Rows.Count == 1) _page--;
            await LoadDataAsync();
        }
        catch (Exception ex) { MainForm.Error(FinanceRecordTexts.DeleteFailed, ex.Message); }
    }

    /// <summary>
    /// The bank reconciliation of one account over a period: the bank sheet is checked against the
    /// account's records (or imported as CSV), the records found on one side only are listed, and
    /// rows can be set aside; the check with the rows set aside is kept as the one draft, which
    /// comes back the next time.
    /// </summary>
    private async Task ShowReconciliationAsync()
    {
        // All state below belongs to this dialog and ends with it.
        if (!_api.CanWrite(WriteKey)) return;
        // The check shown at the moment. Save Draft needs it, and it is null after the draft is
        // deleted.
        FinanceReconciliationResult? result = null;
        // Temp keys of the rows ticked as set aside, one set per side. RecordGrid keeps them in
        // step with the ticks, and ShowResult applies them back to the rows.
        var excludedSystem = new HashSet<string>();
        var excludedExcel = new HashSet<string>();
        using var dialog = new Form { Text = FinanceRecordTexts.Reconciliation, Size = new Size(1040, 720), StartPosition = FormStartPosition.CenterParent, BackColor = Color.White };
        // Starts on the first account, with no "None" entry. With no accounts nothing is selected
        // and Criteria sends 0.
        var account = Combo(_accounts.Select(item => new Option(item.Id, item.Name)).ToArray(), _ => true);
        // The period starts on the first day of the current month and ends today.
        var start = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = DateFormat, Width = 120, Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1) };
        var end = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = DateFormat, Width = 120, Value = DateTime.Today };
        var qr = new CheckBox { Text = FinanceRecordTexts.QrSettlement, AutoSize = true, Margin = new Padding(0, 6, 8, 0) };
        // Whole days from 0 to 30.
        var delay = new NumericUpDown { Maximum = 30, Width = 60 };
        // From 0 to 1 with four decimals, stepping by 0.001.
        var fee = new NumericUpDown { DecimalPlaces = 4, Increment = 0.001m, Maximum = 1, Width = 80 };
        var file = new TextBox { Width = 260, PlaceholderText = FinanceRecordTexts.BankSheet };
        var browse = Button(FinanceRecordTexts.Browse, false);
        browse.Click += (_, _) =>
        {
            // The filter offers csv, xlsx and xls files, using the same pattern as its
            // description.
            using var pick = new OpenFileDialog { Filter = "*.csv;*.xlsx;*.xls|*.csv;*.xlsx;*.xls" };
            if (pick.ShowDialog(dialog) == DialogResult.OK) file.Text = pick.FileName;
        };
        var verify = Button(FinanceRecordTexts.Verify, true);
        var import = Button(FinanceRecordTexts.ImportCsv, false);
        var saveDraft = Button(FinanceRecordTexts.SaveDraft, false);
        var deleteDraft = Button(FinanceRecordTexts.DeleteDraft, false);
        // The criteria bar wraps over its 92-pixel height when the dialog is narrow.
        var criteria = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 92, Padding = new Padding(12, 10, 12, 0), WrapContents = true };
        criteria.Controls.AddRange([Caption(FinanceRecordTexts.Account), account, Caption(FinanceRecordTexts.Period), start, end, qr, Caption(FinanceRecordTexts.DelayDays), delay, Caption(FinanceRecordTexts.FeeRate), fee, file, browse, verify, import, saveDraft, deleteDraft]);
        var summary = new Label { Dock = DockStyle.Top, Height = 72, Padding = new Padding(14, 6, 14, 0), ForeColor = Color.FromArgb(51, 65, 85) };
        var systemGrid = RecordGrid(excludedSystem, false);
        // Only the bank sheet side gets a balance column.
        var excelGrid = RecordGrid(excludedExcel, true);
        var lists = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(12, 0, 12, 12) };
        lists.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); lists.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        lists.RowStyles.Add(new RowStyle(SizeType.Absolute, 28)); lists.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        lists.Controls.Add(Caption(FinanceRecordTexts.SystemOnly), 0, 0); lists.Controls.Add(Caption(FinanceRecordTexts.SheetOnly), 1, 0);
        lists.Controls.Add(systemGrid, 0, 1); lists.Controls.Add(excelGrid, 1, 1);
        // As on the page, the Fill table is added first so the summary and criteria bar dock above
        // it.
        dialog.Controls.Add(lists); dialog.Controls.Add(summary); dialog.Controls.Add(criteria);

        // Read anew on each call, so verify, import and save draft all send what the controls show
        // at that moment.
        FinanceReconciliationForm Criteria() => new((account.SelectedItem as Option)?.Id ?? 0, start.Value.ToString(DateFormat, CultureInfo.InvariantCulture), end.Value.ToString(DateFormat, CultureInfo.InvariantCulture), qr.Checked, (int)delay.Value, fee.Value);
        // Rebinding creates fresh rows with empty tick cells, so the ticks are set again from the
        // two sets. Each set value goes through CellValueChanged, which adds or removes the same
        // key and keeps the set unchanged. With null both lists and the summary are emptied.
        void ShowResult(FinanceReconciliationResult? shown)
        {
            result = shown;
            systemGrid.DataSource = shown?.SystemOnlyRecords.ToList();
            excelGrid.DataSource = shown?.ExcelOnlyRecords.ToList();
            foreach (var (grid, excluded) in new[] { (systemGrid, excludedSystem), (excelGrid, excludedExcel) })
                foreach (DataGridViewRow row in grid.Rows) row.Cells["Exclude"].Value = row.DataBoundItem is FinanceReconciliationRecord record && excluded.Contains(record.TempKey);
            summary.Text = shown is null ? string.Empty : SummaryText(shown);
        }
        // Routes any failure of a button's work to one error message, so one failed call leaves
        // the dialog open and usable.
        async Task RunAsync(Func<Task> action, string failure)
        {
            try { await action(); }
            catch (Exception ex) { MainForm.Error(failure, ex.Message); }
        }
        // A new check clears the rows set aside before, so keys from an earlier result are not
        // applied to the new one.
        verify.Click += async (_, _) => await RunAsync(async () => { excludedSystem.Clear(); excludedExcel.Clear(); ShowResult(await _api.VerifyFinanceReconciliationAsync(Criteria(), file.Text)); }, FinanceRecordTexts.VerifyFailed);
        import.Click += async (_, _) => await RunAsync(async () => { excludedSystem.Clear(); excludedExcel.Clear(); ShowResult(await _api.UploadFinanceWorkbookAsync(Criteria(), file.Text)); }, FinanceRecordTexts.VerifyFailed);
        saveDraft.Click += async (_, _) => await RunAsync(async () =>
        {
            // Without a check there is nothing to keep, so only a notice is shown.
            if (result is null) { MessageBox.Show(dialog, FinanceRecordTexts.VerifyFirst, FinanceRecordTexts.Notice, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
            // The sets are copied to lists at this moment; ticks made later need another save.
            await _api.SaveFinanceReconciliationDraftAsync(Criteria(), result, excludedSystem.ToList(), excludedExcel.ToList());
            MessageBox.Show(dialog, FinanceRecordTexts.DraftSaved, FinanceRecordTexts.Notice, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }, FinanceRecordTexts.DraftFailed);
        deleteDraft.Click += async (_, _) => await RunAsync(async () =>
        {
            if (MessageBox.Show(dialog, FinanceRecordTexts.DeleteDraftQuestion, FinanceRecordTexts.DeleteDraft, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            // Clears the local state only after the server delete succeeds. If it fails, the check
            // and the ticks stay on screen.
            await _api.DeleteFinanceReconciliationDraftAsync();
            excludedSystem.Clear(); excludedExcel.Clear(); ShowResult(null);
        }, FinanceRecordTexts.DraftFailed);
        // The last draft, if any, opens with its criteria, its check and the rows it set aside.
        dialog.Shown += async (_, _) => await RunAsync(async () =>
        {
            // With no draft the defaults above stay.
            if (await _api.GetFinanceReconciliationDraftAsync() is not { } draft) return;
            // If the draft's account is no longer listed, the current choice stays.
            account.SelectedItem = account.Items.Cast<Option>().FirstOrDefault(option => option.Id == draft.Form.AccountId) ?? account.SelectedItem;
            if (DateTime.TryParse(draft.Form.StartDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var from)) start.Value = from;
            if (DateTime.TryParse(draft.Form.EndDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var to)) end.Value = to;
            // Values above the controls' maximum are cut down to it, so a draft delay of 45 shows
            // as 30.
            qr.Checked = draft.Form.IsQrSettlement; delay.Value = Math.Min(delay.Maximum, draft.Form.SettlementDelayDays); fee.Value = Math.Min(fee.Maximum, draft.Form.FeeRate);
            // The keys are restored before ShowResult, which ticks the matching rows.
            excludedSystem.UnionWith(draft.ExcludedSystemKeys); excludedExcel.UnionWith(draft.ExcludedExcelKeys);
            ShowResult(draft.Result);
        }, FinanceRecordTexts.DraftFailed);
        // The draft loads from the Shown handler, after the dialog is open.
        dialog.ShowDialog(FindForm());
    }

    /// <summary>The counts of the check, the balances with their differences, and the QR settlements when they were asked for.</summary>
    private static string SummaryText(FinanceReconciliationResult result)
    {
        // Money prints two decimals, or "-" when a balance is missing.
        var s = result.Summary;
        string Money(decimal? value) => value?.ToString("N2") ?? "-";
        var text = $"{result.Account.Name}  {result.StartDate} - {result.EndDate}   {FinanceRecordTexts.SheetRows} {s.ExcelRecordCount}  {FinanceRecordTexts.SystemRows} {s.SystemRecordCount}  {FinanceRecordTexts.Matched} {s.MatchedCount}  {FinanceRecordTexts.SystemOnly} {s.SystemOnlyCount}  {FinanceRecordTexts.SheetOnly} {s.ExcelOnlyCount}"
            + $"\n{FinanceRecordTexts.SheetBalance} {Money(s.ExcelFinalBalance)}  {FinanceRecordTexts.PeriodEndBalance} {Money(s.SystemPeriodEndBalance)}  {FinanceRecordTexts.Difference} {Money(s.PeriodEndBalanceDifference)}  {FinanceRecordTexts.CurrentBalance} {Money(s.SystemCurrentBalance)}  {FinanceRecordTexts.Difference} {Money(s.CurrentBalanceDifference)}";
        // The QR line appears only when the result says QR settlement was enabled.
        if (s.QrSettlementEnabled)
            text += $"\n{FinanceRecordTexts.QrSettlement} {s.QrSettlementMatchCount}  {FinanceRecordTexts.Fees} {Money(s.QrMatchedFeeAmount)}  {FinanceRecordTexts.AdjustedPeriodEndBalance} {Money(s.AdjustedSystemPeriodEndBalance)}  {FinanceRecordTexts.Difference} {Money(s.AdjustedPeriodEndBalanceDifference)}";
        // Each parse warning gets a line of its own below the figures.
        return text + string.Concat(result.ParseInfo.Warnings.Select(warning => "\n" + warning));
    }

    /// <summary>A list of one side's records; ticking a row sets it aside (kept by its key across checks of the same sheet).</summary>
    private static DataGridView RecordGrid(HashSet<string> excluded, bool withBalance)
    {
        // The grid itself stays editable so the tick column can change. Every data column is
        // read-only.
        var grid = new DataGridView { Dock = DockStyle.Fill, AutoGenerateColumns = false, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Exclude", HeaderText = FinanceRecordTexts.SetAside, FillWeight = 40 });
        foreach (var (property, header, weight) in new[] { (nameof(FinanceReconciliationRecord.RecordDate), FinanceRecordTexts.Date, 80f), (nameof(FinanceReconciliationRecord.Type), FinanceRecordTexts.Type, 50f), (nameof(FinanceReconciliationRecord.Amount), FinanceRecordTexts.Amount, 70f), (nameof(FinanceReconciliationRecord.Remark), FinanceRecordTexts.Remark, 120f) })
            grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = property, HeaderText = header, FillWeight = weight, ReadOnly = true });
        if (withBalance)
            grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(FinanceReconciliationRecord.Balance), HeaderText = FinanceRecordTexts.Balance, FillWeight = 70, ReadOnly = true });
        grid.CellFormatting += (_, e) => { if (e.RowIndex >= 0 && grid.Rows[e.RowIndex].DataBoundItem is FinanceReconciliationRecord record && grid.Columns[e.ColumnIndex].DataPropertyName == nameof(FinanceReconciliationRecord.Type)) e.Value = TypeText(record.Type); };
        // A tick is committed at once, so CellValueChanged fires on the click rather than when the
        // cell loses focus.
        grid.CurrentCellDirtyStateChanged += (_, _) => { if (grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        grid.CellValueChanged += (_, e) =>
        {
            if (e.RowIndex < 0 || grid.Columns[e.ColumnIndex].Name != "Exclude" || grid.Rows[e.RowIndex].DataBoundItem is not FinanceReconciliationRecord record) return;
            // An empty cell counts as not ticked, and removing a key that is not in the set does
            // nothing.
            if (Convert.ToBoolean(grid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value ?? false)) excluded.Add(record.TempKey); else excluded.Remove(record.TempKey);
        };
        return grid;
    }

    private static Label Caption(string text) => new() { Text = text, AutoSize = true, Margin = new Padding(0, 7, 6, 0), ForeColor = Color.FromArgb(71, 85, 105) };

    /// <summary>
    /// Selects the first item the test accepts, or else the first item. With no items nothing is
    /// selected.
    /// </summary>
    private static ComboBox Combo(Option[] items, Func<Option, bool> selected)
    {
        var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
        box.Items.AddRange(items);
        box.SelectedItem = items.FirstOrDefault(selected) ?? items.FirstOrDefault();
        return box;
    }

    /// <summary>
    /// Each call adds a 40-pixel row style, so fields must be added in row order for the styles to
    /// line up with their rows.
    /// </summary>
    private static void AddField(TableLayoutPanel body, int row, string label, Control control)
    {
        body.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        body.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left, ForeColor = Color.FromArgb(71, 85, 105) }, 0, row);
        control.Anchor = AnchorStyles.Left | AnchorStyles.Right; body.Controls.Add(control, 1, row);
    }

    /// <summary>
    /// Primary buttons are blue with white text; the others are white with dark text. Both have the
    /// same grey border.
    /// </summary>
    private static Button Button(string text, bool primary) => new()
    {
        Text = text, AutoSize = true, Height = 32, FlatStyle = FlatStyle.Flat,
        BackColor = primary ? Color.FromArgb(49, 104, 228) : Color.White,
        ForeColor = primary ? Color.White : Color.FromArgb(55, 65, 81), Margin = new Padding(5, 2, 5, 0),
        FlatAppearance = { BorderColor = Color.FromArgb(203, 213, 225) }
    };

    /// <summary>A choice of a list: the id of a subject, account or operator, or the code of a type.</summary>
    private sealed record Option(long? Id, string Label, string? Code = null)
    {
        /// <summary>
        /// ComboBox shows an item by its ToString, so the Label is what the user sees.
        /// </summary>
        public override string ToString() => Label;
    }
}
