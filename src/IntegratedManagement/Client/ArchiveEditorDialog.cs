/*
 * Builds and runs a borderless dialog for adding or editing one archive record, where the selected
 * category's field definitions decide which inputs are shown. The constructor lays out a scrolling
 * four-column table of captioned fields and fills it from the row. The public LoadOptionsAsync
 * then fetches managers, resolves the customer and its orders, and loads the category's
 * definitions. From those definitions, ConfigureExtensionAndCommonFields hides or relabels common
 * fields and BuildExtensionFields creates the category-specific inputs, and both end in
 * RebuildLayout, which re-flows the table. Customer typing runs a debounced search guarded by a
 * version counter, date fields mirror one another, and SaveAsync gathers every input into one
 * ArchiveInput.
 */
using IntegratedManagement.Shared;

namespace IntegratedManagement.Client;

internal sealed class ArchiveEditorDialog : Form
{
    private readonly ClientApi _api;
    /// <summary>
    /// Null in add mode; otherwise supplies the initial values, the locked category and the prices
    /// that SaveAsync carries over unchanged.
    /// </summary>
    private readonly ArchiveRow? _row;
    /// <summary>
    /// Source of stored extension values and gallery images; SaveAsync also starts its extension
    /// dictionary from this data so keys with no input on the form are kept.
    /// </summary>
    private readonly ArchiveDetail? _detail;
    private readonly IReadOnlyList<ArchiveCategory> _categories;
    /// <summary>
    /// Only created for the "资料台账" category and reset to null on every extension rebuild, so
    /// SaveAsync writes the file source only while that category's panel is built.
    /// </summary>
    private ArchiveImageEditor? _imageEditor;
    private readonly ArchiveImageGallery _images;
    /// <summary>
    /// True while a save is in flight; it stops a second submit and makes the FormClosing handler
    /// cancel closing.
    /// </summary>
    private bool _saving;
    private readonly long? _defaultCategoryId;
    private readonly Panel _body = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.White };
    private readonly TableLayoutPanel _fields;
    /// <summary>
    /// The order combo stays disabled until LoadOrdersAsync has fetched the chosen customer's
    /// orders.
    /// </summary>
    private readonly ExpenseFormCombo _category = new("请选择资料类型"), _manager = new("请选择维护人员"), _order = new("请先选择客户名称");
    private readonly ExpenseFilterCombo _customer = new("请输入客户名称") { CenterText = false, DropDownWidth = 610, DropDownHeight = 220 };
    private readonly TextBox _name = new(), _archiveNumber = new(), _number = new(), _type = new(), _contact = new(), _remarks = new() { Multiline = true, ScrollBars = ScrollBars.Vertical };
    private readonly ExpenseDateFilter _created = new() { CenterText = false, Checked = true }, _deadline = new() { CenterText = false, Placeholder = "-- 请选择 --" };
    private readonly ExpenseFormCombo _status = new("当前状态");
    private readonly TableLayoutPanel _extension = new() { AutoSize = true, Dock = DockStyle.Top, BackColor = Color.FromArgb(248, 251, 255), Padding = new Padding(12) };
    /// <summary>
    /// Maps a field key to the raw input control, not its border wrapper, so ValueFor can switch on
    /// the control type.
    /// </summary>
    private readonly Dictionary<string, Control> _extensionControls = [];
    /// <summary>
    /// Common fields with a model key; ConfigureExtensionAndCommonFields toggles their visibility
    /// and caption text.
    /// </summary>
    private readonly List<(string Key, Control Label, Control Input, int Row)> _commonControls = [];
    /// <summary>
    /// Every field added by AddRow, in order, with its key, caption, input, height and width;
    /// RebuildLayout replays this list to re-flow the table.
    /// </summary>
    private readonly List<FormField> _layoutFields = [];
    private IReadOnlyList<ArchiveFieldDefinition> _fieldDefinitions = [];
    /// <summary>
    /// Debounce for customer search: each keystroke restarts it, so a search runs only after 300 ms
    /// without typing.
    /// </summary>
    private readonly System.Windows.Forms.Timer _search = new() { Interval = 300 };
    private readonly Button _save = ReferenceUi.Button("保存修改", true, 88);
    /// <summary>
    /// Set only when a customer is picked from the list or resolved while loading, and cleared on
    /// any typing; SaveAsync refuses to save unless it is above zero.
    /// </summary>
    private long? _customerId;
    /// <summary>
    /// Incremented whenever typed text or a selection supersedes a search; a search result is
    /// applied only if the version it captured is still current.
    /// </summary>
    private int _searchVersion;
    /// <summary>
    /// _loading mutes the customer handlers while the code changes the combo itself, _syncingDates
    /// stops date mirroring from re-entering, and _accountantsLoaded makes the accountant list load
    /// once per dialog.
    /// </summary>
    private bool _loading, _syncingDates, _accountantsLoaded;
    private IReadOnlyList<ArchiveManagerOption> _accountants = [];
    public long? DefaultManagerId { get; init; }

    public ArchiveEditorDialog(ClientApi api, ArchiveRow? row, ArchiveDetail? detail, IReadOnlyList<ArchiveCategory> categories, long? defaultCategoryId)
    {
        _api = api;
        _row = row;
        _detail = detail;
        _categories = categories;
        _defaultCategoryId = defaultCategoryId;
        _images = new ArchiveImageGallery(api, detail?.Images ?? [], true) { Dock = DockStyle.Fill, Margin = new Padding(4, 8, 8, 4) };
        Text = row is null ? "添加资料" : "编辑资料";
        var work = Screen.FromControl(this).WorkingArea;
        // The size is capped at 820×740 and shrinks to the working area minus 40; for a 1366×728
        // working area this gives 820×688.
        ClientSize = new Size(Math.Min(820, work.Width - 40), Math.Min(740, work.Height - 40));
        StartPosition = FormStartPosition.CenterParent;
        FormBorderStyle = FormBorderStyle.None;
        BackColor = Color.FromArgb(216, 222, 231);
        Padding = new Padding(1);
        Font = ReferenceUi.Font(9);
        // 窗体支持系统级 DPI 放大，禁用 WinForms 根据当前字体度量的二次缩放。
        AutoScaleMode = AutoScaleMode.Dpi;
        Tag = "__ReferenceFolder";
        var host = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        Controls.Add(host);
        var header = new Panel { Dock = DockStyle.Top, Height = 44, BackColor = Color.White };
        var title = new Label { Text = Text, Location = new Point(14, 9), Size = new Size(200, 28), Font = ReferenceUi.Font(11), ForeColor = ReferenceUi.Ink };
        var close = new Button { Text = "×", Dock = DockStyle.Right, Width = 42, FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = ReferenceUi.Muted, Font = ReferenceUi.Font(16), Cursor = Cursors.Hand };
        close.FlatAppearance.BorderSize = 0; close.Click += (_, _) => Close();
        header.Controls.Add(close); header.Controls.Add(title);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 62, FlowDirection = FlowDirection.RightToLeft, BackColor = Color.White, Padding = new Padding(14, 14, 14, 8) };
        var cancel = ReferenceUi.Button("取消", false, 80); cancel.Click += (_, _) => Close();
        actions.Controls.AddRange([_save, cancel]);
        // The fill-docked body is added before the edge-docked actions bar and header, so it takes
        // only the space those two leave.
        host.Controls.Add(_body); host.Controls.Add(actions); host.Controls.Add(header);
        // The field table is not docked; its width is pinned explicitly by PinFieldsToViewport
        // while its height auto-sizes.
        _fields = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Location = Point.Empty,
            BackColor = Color.White,
            Padding = new Padding(16, 10, 16, 20)
        };
        _fields.ColumnCount = 4;
        _fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104));
        _fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        _fields.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 104));
        _fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        _body.Controls.Add(_fields);
        // 使用稳定客户区宽度，避免自动布局测量与滚动条反馈形成循环。
        _body.SizeChanged += (_, _) => PinFieldsToViewport();
        // Once the form is shown, the width is pinned again and the common fields are re-applied,
        // so visibility and layout reflect the loaded definitions.
        Shown += (_, _) => { PinFieldsToViewport(); ConfigureExtensionAndCommonFields(); };
        PinFieldsToViewport();
        foreach (var item in _categories)
        {
            // Child categories are listed as "parent / child"; if the parent id is not in the
            // list, the label becomes " / child" with an empty parent part.
            var path = item.ParentId == 0 ? item.Name : $"{_categories.FirstOrDefault(x => x.Id == item.ParentId)?.Name} / {item.Name}";
            _category.Items.Add(new CategoryOption(item.Id, path));
        }
        // Preselects the row's category in edit mode or the default in add mode; the category can
        // be changed only when adding.
        _category.SelectedItem = _category.Items.Cast<CategoryOption>().FirstOrDefault(x => x.Id == (row?.CategoryId ?? _defaultCategoryId));
        _category.Enabled = row is null;
        _category.SelectedIndexChanged += async (_, _) => await LoadCategoryFieldsAsync();
        _order.Enabled = false;
        _order.DropDownWidth = 620;
        _manager.DropDownWidth = 260;
        // Any stored status other than "已归档" is shown as "未归档".
        _status.Items.AddRange(["未归档", "已归档"]); _status.SelectedItem = row?.Status == "已归档" ? "已归档" : "未归档";
        _name.Text = row?.Name ?? string.Empty; _archiveNumber.Text = row?.ArchiveNumber ?? string.Empty; _number.Text = row?.Number ?? string.Empty;
        _type.Text = row?.Type ?? string.Empty; _contact.Text = row?.ContactPerson ?? string.Empty; _remarks.Text = row?.Remarks ?? string.Empty;
        // An unparseable or missing creation date falls back to today, while the deadline below
        // stays unchecked unless it parses.
        _created.Value = DateTime.TryParse(row?.CreateDate, out var created) ? created : DateTime.Today;
        _deadline.Checked = DateTime.TryParse(row?.ServiceEndTime, out var deadline);
        if (_deadline.Checked) _deadline.Value = deadline;
        // Each tuple is caption, input, required marker and wide flag; a wide field spans the
        // remaining three columns of its row.
        AddRow(46, ("资料类型", _category, false, false), ("维护人员", _manager, true, false));
        var customerHost = new Panel { BackColor = Color.White, Padding = new Padding(1) };
        // The customer search combo gets a hand-drawn one-pixel border through its host panel's
        // Paint handler.
        customerHost.Paint += (_, e) => e.Graphics.DrawRectangle(Pens.LightGray, 0, 0, customerHost.Width - 1, customerHost.Height - 1);
        _customer.Dock = DockStyle.Fill; customerHost.Controls.Add(_customer);
        AddRow(46, ("客户名称", customerHost, true, true));
        var orderHost = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        _order.SetBounds(4, 3, 100, 32);
        _order.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        // The order combo follows its host's width minus 12 pixels, never below 100, and leaves
        // room for the hint label at y=39.
        orderHost.Resize += (_, _) => _order.Width = Math.Max(100, orderHost.Width - 12);
        var info = new Label { Text = "选择客户后关联其订单和售价", Location = new Point(4, 39), AutoSize = true, ForeColor = ReferenceUi.Muted, Font = ReferenceUi.Font(8) };
        orderHost.Controls.AddRange([_order, info]);
        AddRow(64, ("相关订单", orderHost, false, true));
        AddRow(46, ("资料名称", _name, true, false), ("建档时间", _created, false, false));
        AddRow(46, ("服务截止", _deadline, false, false), ("档案编号", _archiveNumber, false, false));
        // These rows are 90 high because WithFixedPlaceholder puts a hint line under each
        // read-only input.
        AddRow(90, ("手机号码", WithFixedPlaceholder(_number, "同客户信息固定带出"), false, false), ("类型", WithFixedPlaceholder(_type, "同客户信息固定带出"), false, false));
        AddRow(46, ("联系人", _contact, false, false));
        // This is the initial arrangement; RebuildLayout later clears the table and re-places
        // every control, both when the form is shown and after the category fields load.
        BuildExtensionFields();
        var miscRow = _fields.RowCount++; _fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _fields.Controls.Add(_extension, 0, miscRow); _fields.SetColumnSpan(_extension, 4);
        AddRow(46, ("当前状态", _status, false, false));
        _remarks.Height = 62; AddRow(82, ("备注", _remarks, false, true));
        var imageRow = _fields.RowCount++; _fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 240));
        _fields.Controls.Add(_images, 0, imageRow); _fields.SetColumnSpan(_images, 4);
        // Typing a new customer name drops the chosen customer and its orders and clears
        // customer-bound fields. A non-blank text then restarts the debounce.
        _customer.TextUpdate += (_, _) =>
        {
            if (_loading) return;
            // 开始输入新条件时立即废弃旧订单结果和旧的防抖检索。
            _customerId = null;
            _searchVersion++;
            _search.Stop();
            ClearOrderOptions();
            LoadManagedFields(true);
            if (!string.IsNullOrWhiteSpace(_customer.Text)) _search.Start();
        };
        // The timer is stopped before searching so each pause in typing triggers exactly one
        // request.
        _search.Tick += async (_, _) => { _search.Stop(); await SearchCustomersAsync(); };
        // Picking a result bumps the version so a search still in flight cannot overwrite the
        // list, then loads that customer's orders.
        _customer.SelectedIndexChanged += async (_, _) =>
        {
            if (_loading || _customer.SelectedItem is not ArchiveCustomerOption selected) return;
            _search.Stop();
            _searchVersion++;
            _customerId = selected.Id;
            _customer.DroppedDown = false;
            LoadManagedFields(true);
            await LoadOrdersAsync(selected.Id);
        };
        // Changing the main deadline is copied into every deadline field of the category, which
        // may also recalculate finance periods.
        _deadline.ValueChanged += (_, _) => SyncServicePeriod(_deadline);
        _deadline.CheckedChanged += (_, _) => SyncServicePeriod(_deadline);
        _save.Click += async (_, _) => await SaveAsync();
        FormClosed += (_, _) => _search.Dispose();
        // Any attempt to close the dialog while a save is running is cancelled.
        FormClosing += (_, e) => { if (_saving) e.Cancel = true; };

        void PinFieldsToViewport()
        {
            // The scrollbar width is always subtracted, so the table width does not change when
            // the vertical scrollbar appears; for example, a client width of 818 with a 17-pixel
            // scrollbar gives 801, and narrow windows never go below 420.
            var width = Math.Max(420, _body.ClientSize.Width - SystemInformation.VerticalScrollBarWidth);
            // The maximum is cleared first so the previous maximum cannot constrain the new
            // minimum; a height of 0 in MaximumSize leaves the height unlimited.
            _fields.MaximumSize = Size.Empty;
            _fields.MinimumSize = new Size(width, 0);
            _fields.MaximumSize = new Size(width, 0);
            _fields.Width = width;
        }
    }

    /// <summary>
    /// Appends one absolute-height row in which each field uses a caption column and an input
    /// column. Two normal fields fill columns 0–1 and 2–3, and a wide field spans columns 1–3. The
    /// caption text is mapped to a model key; captions without a mapping get an empty key, which
    /// RebuildLayout treats as always visible.
    /// </summary>
    private void AddRow(int height, params (string Label, Control Input, bool Required, bool Wide)[] fields)
    {
        var row = _fields.RowCount++; _fields.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        var column = 0;
        foreach (var field in fields)
        {
            var caption = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            caption.Controls.Add(new Label { Text = field.Label, TextAlign = ContentAlignment.MiddleRight, ForeColor = ReferenceUi.Muted, Dock = DockStyle.Fill, Margin = Padding.Empty });
            if (field.Required) caption.Controls.Add(new Label { Text = "*", ForeColor = Color.FromArgb(220, 81, 80), Location = new Point(2, 14), Size = new Size(14, 18) });
            _fields.Controls.Add(caption, column, row);
            // TextBox and NumericUpDown get the shared border wrapper; the wrapper, not the raw
            // control, is what gets laid out, hidden and stored.
            Control styledInput = field.Input is TextBox or NumericUpDown ? ArchiveBorder.Wrap(field.Input) : field.Input;
            styledInput.Dock = DockStyle.Fill;
            styledInput.Margin = new Padding(4, 5, field.Wide ? 8 : 12, 6);
            _fields.Controls.Add(styledInput, column + 1, row);
            var key = field.Label switch
            {
                "资料名称" => "Name",
                "维护人员" => "ManagerId",
                "建档时间" => "CreateDate",
                "服务截止" => "ServiceEndTime",
                "档案编号" => "ArchiveNumber",
                "手机号码" => "Number",
                "类型" => "Type",
                "联系人" => "ContactPerson",
                "当前状态" => "Status",
                "备注" => "Remarks",
                _ => string.Empty
            };
            if (key.Length > 0) _commonControls.Add((key, caption, styledInput, row));
            _layoutFields.Add(new FormField(key, caption, styledInput, height, field.Wide));
            if (field.Wide) _fields.SetColumnSpan(styledInput, 3);
            column += field.Wide ? 4 : 2;
        }
    }

    /// <summary>
    /// Stacks a 32-pixel bordered text box on top of a muted hint label at y=37 inside one panel.
    /// The border's width follows the panel's width, never below 100.
    /// </summary>
    private static Control WithFixedPlaceholder(TextBox input, string text)
    {
        var host = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        var border = ArchiveBorder.Wrap(input);
        border.SetBounds(0, 0, 200, 32);
        border.Margin = Padding.Empty;
        border.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        // 输入区域始终保留下方说明行，并随客户区宽度同步避免宽度回退。
        host.Resize += (_, _) => border.Width = Math.Max(100, host.Width);
        host.Controls.Add(border);
        host.Controls.Add(new Label
        {
            Text = text,
            Location = new Point(0, 37),
            Size = new Size(250, 30),
            AutoEllipsis = true,
            ForeColor = ReferenceUi.Muted,
            Font = ReferenceUi.Font(8)
        });
        return host;
    }

    /// <summary>
    /// With no category selected, definitions are cleared and the form is rebuilt at once.
    /// Otherwise the definitions are fetched, and finance categories also fetch accountant options
    /// the first time. After each await, the result is dropped if the dialog was disposed or
    /// another category was chosen meanwhile. Failures are shown in a message unless the dialog is
    /// already gone.
    /// </summary>
    private async Task LoadCategoryFieldsAsync()
    {
        if (_category.SelectedItem is not CategoryOption selected)
        {
            _fieldDefinitions = [];
            ConfigureExtensionAndCommonFields();
            BuildExtensionFields();
            return;
        }
        try
        {
            var definitions = await _api.GetArchiveCategoryFieldsAsync(selected.Id);
            // 目录在请求期间发生变化时，不把旧目录字段写入新表单。
            if (IsDisposed || _category.SelectedItem is not CategoryOption current || current.Id != selected.Id) return;
            _fieldDefinitions = definitions;
            // 只有财务资料才需要加载会计选项，其他类型不增加请求。
            if (ArchiveFormRules.IsFinance(CategoryName) && !_accountantsLoaded)
            {
                _accountants = await _api.GetArchiveAccountantOptionsAsync();
                _accountantsLoaded = true;
                if (IsDisposed || _category.SelectedItem is not CategoryOption moreFresh || moreFresh.Id != selected.Id) return;
            }
            ConfigureExtensionAndCommonFields(); BuildExtensionFields();
        }
        catch (Exception error) { if (!IsDisposed) MainForm.ShowInfo("字段加载失败", error.Message); }
    }

    /// <summary>
    /// Name is shown only for non-finance categories that have no business-name field;
    /// ArchiveNumber, Number and Type are always hidden; every other keyed field is shown only when
    /// a Common definition has its key. The visibility is also stored in Tag because RebuildLayout
    /// reads Tag, and Visible reports false while the form is not yet shown. A matching definition
    /// also replaces the caption text, leaving the "*" marker as it is.
    /// </summary>
    private void ConfigureExtensionAndCommonFields()
    {
        foreach (var item in _commonControls)
        {
            var definition = _fieldDefinitions.FirstOrDefault(x => x.Kind == ArchiveFieldKinds.Common && x.Key == item.Key);
            var visible = item.Key == "Name"
                ? !ArchiveFormRules.IsFinance(CategoryName) && !HasBusinessName
                : item.Key is not ("ArchiveNumber" or "Number" or "Type") && definition is not null;
            item.Input.Visible = item.Label.Visible = visible; item.Input.Tag = item.Label.Tag = visible;
            if (definition is not null) foreach (var label in item.Label.Controls.OfType<Label>().Where(x => x.Text != "*")) label.Text = definition.Label;
        }
        RebuildLayout();
    }

    /// <summary>
    /// Clears the table and re-places the visible fields two per row. Keyed fields whose caption
    /// Tag is not true are skipped. A row's height is the larger of its two fields. A wide field
    /// arriving mid-row first flushes the row, which widens the pending half-row input to three
    /// columns so no gap is left. For example, if ManagerId is hidden, Category sits alone and
    /// spans three columns before the wide customer row. Remarks goes after the extension panel,
    /// and the 240-pixel image gallery always goes last.
    /// </summary>
    private void RebuildLayout()
    {
        _fields.SuspendLayout();
        try
        {
            _fields.Controls.Clear();
            _fields.RowStyles.Clear();
            _fields.RowCount = 0;
            FormField? pending = null; var column = 0; var row = -1;
            void Flush()
            {
                // The lone field left in a half-filled row is stretched over the empty right-hand
                // pair.
                if (pending is not null) _fields.SetColumnSpan(pending.Input, 3);
                pending = null; column = 0;
            }
            void AddField(FormField field)
            {
                // 这些公共字段由资料类型自动决定，不让隐藏控件扰乱可见字段的行与列。
                if (field.Key.Length > 0 && field.Caption.Tag is not true) return;
                if (field.Wide && column != 0) Flush();
                if (column == 0)
                {
                    row = _fields.RowCount++;
                    _fields.RowStyles.Add(new RowStyle(SizeType.Absolute, field.Height));
                }
                else _fields.RowStyles[row].Height = Math.Max(_fields.RowStyles[row].Height, field.Height);
                _fields.Controls.Add(field.Caption, column, row);
                _fields.Controls.Add(field.Input, column + 1, row);
                _fields.SetColumnSpan(field.Input, field.Wide ? 3 : 1);
                if (field.Wide) { column = 0; pending = null; return; }
                if (column == 0) { column = 2; pending = field; return; }
                column = 0; pending = null;
            }
            foreach (var field in _layoutFields.Where(field => field.Key != "Remarks")) AddField(field);
            Flush();
            if (_extension.Controls.Count > 0)
            {
                row = _fields.RowCount++;
                _fields.RowStyles.Add(new RowStyle(SizeType.AutoSize));
                _fields.Controls.Add(_extension, 0, row);
                _fields.SetColumnSpan(_extension, 4);
            }
            foreach (var field in _layoutFields.Where(field => field.Key == "Remarks")) AddField(field);
            Flush();
            row = _fields.RowCount++;
            _fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 240));
            _fields.Controls.Add(_images, 0, row);
            _fields.SetColumnSpan(_images, 4);
        }
        finally { _fields.ResumeLayout(true); }
    }

    /// <summary>
    /// Resolves the top-level category name: for a child category it returns the parent's name,
    /// falling back to its own name if the parent is missing; for a root it returns its own name;
    /// with no match it returns an empty string.
    /// </summary>
    private string CategoryName
    {
        get
        {
            var selected = _category.SelectedItem as CategoryOption; var item = _categories.FirstOrDefault(x => x.Id == selected?.Id);
            return item is not null && item.ParentId > 0 ? _categories.FirstOrDefault(x => x.Id == item.ParentId)?.Name ?? item.Name : item?.Name ?? string.Empty;
        }
    }

    /// <summary>
    /// Disposes and rebuilds the extension panel from the current definitions. Common fields, image
    /// and file fields, and Name are excluded, and customer fields are excluded for finance
    /// categories. The rest are ordered by SortOrder and paired two per row in the same way as
    /// RebuildLayout, with multi-select fields taking a full 76-pixel row.
    /// </summary>
    private void BuildExtensionFields()
    {
        _extension.SuspendLayout();
        foreach (var control in _extension.Controls.Cast<Control>().ToArray()) control.Dispose();
        _imageEditor = null; _extension.Controls.Clear(); _extension.RowStyles.Clear(); _extension.ColumnStyles.Clear(); _extension.RowCount = 0; _extension.ColumnCount = 4; _extensionControls.Clear();
        _extension.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88)); _extension.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        _extension.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100)); _extension.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        var displayedFields = _fieldDefinitions.Where(x => x.Kind != ArchiveFieldKinds.Common
                && x.Key is not ArchiveFieldKeys.Image and not "档案文件" and not ArchiveFieldKeys.Name
                && x.SourceKey is not ArchiveFieldKeys.Image and not "档案文件"
                && (!ArchiveFormRules.IsFinance(CategoryName) || !ArchiveFormRules.IsCustomer(x.Key, x.SourceKey, x.Label)))
            .OrderBy(x => x.SortOrder).ToArray();
        // The panel appears when there are extension fields to show, or always for "资料台账" because
        // of its file row.
        _extension.Visible = displayedFields.Length > 0 || CategoryName == "资料台账";
        _number.ReadOnly = true; _type.ReadOnly = true;
        _number.BackColor = _number.ReadOnly ? Color.FromArgb(245, 247, 250) : Color.White;
        _type.BackColor = _type.ReadOnly ? Color.FromArgb(245, 247, 250) : Color.White;
        // With nothing to show, the table is still re-flowed so the emptied extension panel drops
        // out of it.
        if (displayedFields.Length == 0 && CategoryName != "资料台账") { _extension.ResumeLayout(); RebuildLayout(); return; }
        var row = _extension.RowCount++; _extension.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        _extension.Controls.Add(new Label { Text = CategoryName + "（扩展信息）", Dock = DockStyle.Fill, Font = ReferenceUi.Font(9, true), ForeColor = ReferenceUi.Ink, TextAlign = ContentAlignment.MiddleLeft }, 0, row); _extension.SetColumnSpan(_extension.GetControlFromPosition(0, row)!, 4);
        var extensionColumn = 0; Control? pendingExtension = null;
        void FlushExtension()
        {
            if (pendingExtension is not null) _extension.SetColumnSpan(pendingExtension, 3);
            pendingExtension = null; extensionColumn = 0;
        }
        foreach (var field in displayedFields)
        {
            var wide = field.ValueType == ArchiveFieldTypes.MultiSelect;
            if (wide && extensionColumn != 0) FlushExtension();
            if (extensionColumn == 0)
            {
                row = _extension.RowCount++; _extension.RowStyles.Add(new RowStyle(SizeType.Absolute, wide ? 76 : 46));
            }
            // Accountant fields are always captioned "经办人", whatever their definition's label is.
            _extension.Controls.Add(new Label { Text = ArchiveFormRules.IsAccountant(CategoryName, field.Key, field.SourceKey, field.Label) ? "经办人" : field.Label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, ForeColor = ReferenceUi.Muted }, extensionColumn, row);
            var current = _detail?.ExtensionData.GetValueOrDefault(field.Key) ?? string.Empty;
            Control input;
            // Inputs are chosen in this order: accountant combo, handling-method combo,
            // insured-people counter, date, decimal number, and finally a text box.
            if (ArchiveFormRules.IsAccountant(CategoryName, field.Key, field.SourceKey, field.Label))
            {
                // 目录未包含人员时可能没有可选项；不能用第一项冒充实际字段值。
                var combo = new ExpenseFormCombo(_accountants.Count == 0 ? "暂无会计可选" : "请选择会计") { DropDownWidth = 280 };
                combo.Items.AddRange(_accountants.Cast<object>().ToArray());
                // The stored value may hold either the accountant's name or id; if neither
                // matches, the combo stays unselected.
                combo.SelectedItem = _accountants.FirstOrDefault(item => item.Name == current || item.Id.ToString() == current);
                input = combo;
            }
            else if (IsHandlingField(field))
            {
                var combo = new ExpenseFormCombo("请选择办理方式");
                combo.Items.AddRange(["本司办理", "客户自行办理", "其他"]);
                // A stored value outside the three fixed choices is added as an extra item so it
                // survives saving; an empty value defaults to "本司办理".
                if (current.Length > 0 && !combo.Items.Contains(current)) combo.Items.Add(current);
                combo.SelectedItem = current.Length > 0 ? current : "本司办理";
                combo.SelectedIndexChanged += (_, _) => SyncSourceFields();
                input = combo;
            }
            else if (IsInsuredPeopleField(field))
            {
                var numeric = new NumericUpDown { DecimalPlaces = 0, Minimum = 0, Maximum = 120000, Increment = 1 };
                numeric.UpDownAlign = LeftRightAlignment.Right;
                numeric.Font = ReferenceUi.Font(9);
                numeric.AccessibleName = "参保人数";
                // Stored values are truncated and clamped to 0–120000, so "12.7" becomes 12.
                if (decimal.TryParse(current, out var number)) numeric.Value = Math.Clamp(decimal.Truncate(number), numeric.Minimum, numeric.Maximum);
                input = numeric;
            }
            else if (field.ValueType == ArchiveFieldTypes.Date)
            {
                var date = new ExpenseDateFilter { CenterText = false, Checked = DateTime.TryParse(current, out var dateValue), Placeholder = string.Empty };
                if (date.Checked) date.Value = dateValue;
                input = date;
            }
            else if (field.ValueType == "Number" && decimal.TryParse(current, out var decimalValue)) input = new NumericUpDown { DecimalPlaces = 2, Maximum = 999999999, Value = Math.Clamp(decimalValue, 0, 999999999) };
            else
            {
                // Exception fields are limited to 50 characters and other text to 10000;
                // multi-select values are edited as multi-line text.
                var text = new TextBox { Text = current, Font = ReferenceUi.Font(9), MaxLength = field.Key == ArchiveFieldKeys.Exception ? 50 : 10000, Multiline = field.ValueType == ArchiveFieldTypes.MultiSelect, ScrollBars = field.ValueType == ArchiveFieldTypes.MultiSelect ? ScrollBars.Vertical : ScrollBars.None };
                text.TextChanged += (_, _) => SyncSourceFields();
                if (field.Key == ArchiveFieldKeys.Exception) text.PlaceholderText = "请输入";
                input = text;
            }
            var styled = input is TextBox or NumericUpDown ? ArchiveBorder.Wrap(input) : input;
            // The raw input is recorded, not the border wrapper, so ValueFor sees a TextBox or
            // NumericUpDown.
            styled.Dock = DockStyle.Fill; styled.Margin = new Padding(6, 5, 12, 6); _extension.Controls.Add(styled, extensionColumn + 1, row); _extensionControls[field.Key] = input; _extension.SetColumnSpan(styled, wide ? 3 : 1);
            if (wide) { extensionColumn = 0; pendingExtension = null; }
            else if (extensionColumn == 0) { extensionColumn = 2; pendingExtension = styled; }
            else { extensionColumn = 0; pendingExtension = null; }
        }
        FlushExtension();
        if (CategoryName == "资料台账")
        {
            // 仅台账保留文件入口。
            var row2 = _extension.RowCount++; _extension.RowStyles.Add(new RowStyle(SizeType.Absolute, 186));
            var label = new Label { Text = "根据上传的资料协助识别（限 PDF 文件）", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight, ForeColor = ReferenceUi.Muted }; _extension.Controls.Add(label, 0, row2);
            _imageEditor = new ArchiveImageEditor(_api, _detail?.ExtensionData.GetValueOrDefault("档案文件") ?? string.Empty) { Dock = DockStyle.Fill, Margin = new Padding(6, 5, 12, 6) };
            _extension.Controls.Add(_imageEditor, 1, row2); _extension.SetColumnSpan(_imageEditor, 3);
        }
        // A saved extension deadline seeds the main deadline when that one is empty, and edits to
        // these date fields are mirrored to the others.
        foreach (var field in _fieldDefinitions.Where(field => ArchiveFormRules.IsDeadline(CategoryName, field.Key, field.SourceKey, field.Label)))
        {
            var control = _extensionControls.GetValueOrDefault(field.Key);
            if (control is ExpenseDateFilter date)
            {
                if (!_deadline.Checked && date.Checked)
                {
                    _deadline.Value = date.Value;
                    _deadline.Checked = true;
                }
                date.ValueChanged += (_, _) => SyncServicePeriod(date);
                date.CheckedChanged += (_, _) => SyncServicePeriod(date);
            }
        }
        // In finance categories, editing the service start date recomputes the period written into
        // the insured-people counters.
        foreach (var field in _fieldDefinitions.Where(IsServiceStartField))
        {
            if (_extensionControls.GetValueOrDefault(field.Key) is ExpenseDateFilter locked)
            {
                locked.ValueChanged += (_, _) => SyncFinancePeriods();
                locked.CheckedChanged += (_, _) => SyncFinancePeriods();
            }
        }
        // The main deadline is pushed to the new date fields without recalculating, and periods
        // are recomputed only when no insured-people value was saved, so a stored count is not
        // overwritten on load.
        LoadManagedFields(false); SyncServicePeriod(_deadline, false);
        if (_fieldDefinitions.Where(IsInsuredPeopleField).Select(field => _detail?.ExtensionData.GetValueOrDefault(field.Key)).FirstOrDefault(value => !string.IsNullOrWhiteSpace(value)) is null) SyncFinancePeriods();
        SyncSourceFields();
        _extension.ResumeLayout(true); RebuildLayout();
    }

    /// <summary>
    /// Turns a field's input into the string that is saved. Dates become yyyy-MM-dd, and an
    /// unchecked date becomes an empty string. Counters use invariant culture. An accountant combo
    /// stores the id when the field's definition is a Number or Integer type or its key ends in
    /// "Id", and the name otherwise. An unselected combo or a missing key yields an empty string.
    /// </summary>
    private string ValueFor(string key)
    {
        switch (_extensionControls.GetValueOrDefault(key))
        {
            case TextBox text:
                return text.Text.Trim();
            case NumericUpDown number:
                return number.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            case ExpenseDateFilter date:
                return date.Checked ? date.Value.ToString("yyyy-MM-dd") : string.Empty;
            case ExpenseFormCombo combo when combo.SelectedItem is ArchiveManagerOption manager:
                var definition = _fieldDefinitions.FirstOrDefault(field => field.Key == key);
                var storesId = definition is not null && (definition.ValueType == "Number" || definition.ValueType == ArchiveFieldTypes.Integer || key.EndsWith("Id"));
                return storesId ? manager.Id.ToString() : manager.Name;
            case ExpenseFormCombo combo when combo.SelectedItem is string selected:
                return selected;
            default:
                return string.Empty;
        }
    }

    private bool IsHandlingField(ArchiveFieldDefinition field) => ArchiveFormRules.IsFinance(CategoryName) && ArchiveFormRules.IsHandling(field.Key, field.SourceKey, field.Label);

    private bool IsInsuredPeopleField(ArchiveFieldDefinition field) => ArchiveFormRules.IsFinance(CategoryName) && ArchiveFormRules.IsInsuredPeople(field.Key, field.SourceKey, field.Label);

    private bool IsServiceStartField(ArchiveFieldDefinition field) => ArchiveFormRules.IsFinance(CategoryName) && ArchiveFormRules.IsServiceStart(field.Key, field.SourceKey, field.Label);

    /// <summary>
    /// Counts the months from the service start to the deadline, rounding any partial month up and
    /// with a minimum of 1. For example, a start on day 10 and a deadline on day 15 two months
    /// later gives 2, and because start plus 2 months falls before the deadline, the result is 3.
    /// When either date is unset or the deadline comes first, the count is 0. The result is clamped
    /// into each insured-people counter's range.
    /// </summary>
    private void SyncFinancePeriods()
    {
        if (_syncingDates || !ArchiveFormRules.IsFinance(CategoryName)) return;
        var start = _fieldDefinitions.Where(IsServiceStartField).Select(field => _extensionControls.GetValueOrDefault(field.Key)).OfType<ExpenseDateFilter>().FirstOrDefault();
        var months = 0;
        if (start is not null && start.Checked && _deadline.Checked && _deadline.Value >= start.Value)
        {
            months = (_deadline.Value.Year - start.Value.Year) * 12 + _deadline.Value.Month - start.Value.Month;
            if (start.Value.AddMonths(months) < _deadline.Value) months++;
            months = Math.Max(1, months);
        }
        foreach (var field in _fieldDefinitions.Where(IsInsuredPeopleField))
        {
            if (_extensionControls.GetValueOrDefault(field.Key) is NumericUpDown number) number.Value = Math.Clamp(months, number.Minimum, number.Maximum);
        }
    }

    /// <summary>
    /// Only these two categories take the record name from an extension field; all other categories
    /// have no business-name source.
    /// </summary>
    private string BusinessNameSource => CategoryName switch { "资料台账" => ArchiveFormRules.Name, "医保资料" => ArchiveFormRules.MedicalInsuranceAccount, _ => string.Empty };

    private bool HasBusinessName => BusinessNameSource.Length > 0 && _fieldDefinitions.Any(item => item.Key == BusinessNameSource || item.SourceKey == BusinessNameSource);

    /// <summary>
    /// Returns the first non-empty current value among inputs whose key or source key matches, or
    /// an empty string.
    /// </summary>
    private string SavedSourceValue(string source)
        => _fieldDefinitions.Where(field => field.Key == source || field.SourceKey == source).Select(field => ValueFor(field.Key)).FirstOrDefault(value => value.Length > 0) ?? string.Empty;

    /// <summary>
    /// The customer text is used only when a customer id is set, preferring the selected option's
    /// name over the typed text. Finance categories copy it into the name. Customer extension boxes
    /// are made read-only and are overwritten when the customer just changed, a customer is set, or
    /// the box is empty, so a stored value survives when none of these holds.
    /// </summary>
    private void LoadManagedFields(bool preloaded)
    {
        var customerText = _customerId is > 0 ? (_customer.SelectedItem as ArchiveCustomerOption)?.Name ?? _customer.Text.Trim() : string.Empty;
        if (ArchiveFormRules.IsFinance(CategoryName)) _name.Text = customerText;
        foreach (var field in _fieldDefinitions.Where(field => field.Kind != ArchiveFieldKinds.Common && ArchiveFormRules.IsCustomer(field.Key, field.SourceKey, field.Label)))
        {
            if (_extensionControls.GetValueOrDefault(field.Key) is TextBox input)
            {
                if (preloaded || _customerId is > 0 || string.IsNullOrWhiteSpace(input.Text)) input.Text = customerText;
                input.ReadOnly = true; input.BackColor = Color.FromArgb(245, 247, 250);
            }
        }
    }

    /// <summary>
    /// Copies the source's date and checked state to the main deadline and to every deadline
    /// extension field except the source itself. The flag makes the change events raised by those
    /// copies return early.
    /// </summary>
    private void SyncServicePeriod(ExpenseDateFilter source, bool recalculateFinancePeriods = true)
    {
        if (_syncingDates) return;
        _syncingDates = true;
        try
        {
            foreach (var target in _fieldDefinitions.Where(field => ArchiveFormRules.IsDeadline(CategoryName, field.Key, field.SourceKey, field.Label)).Select(field => _extensionControls.GetValueOrDefault(field.Key)).OfType<ExpenseDateFilter>().Append(_deadline))
            {
                if (!ReferenceEquals(target, source)) { target.Value = source.Value; target.Checked = source.Checked; }
            }
        }
        finally { _syncingDates = false; }
        if (recalculateFinancePeriods) SyncFinancePeriods();
    }

    /// <summary>
    /// Fills the read-only number and type, and the business name, from the category's extension
    /// inputs. The number falls back to alternative keys for the two named categories. Number and
    /// type are replaced only by non-empty values, while the name is always replaced when a
    /// business-name source exists.
    /// </summary>
    private void SyncSourceFields()
    {
        var number = SavedSourceValue(ArchiveFormRules.NumberSource(CategoryName));
        if (number.Length == 0 && CategoryName == "资料台账") number = SavedSourceValue(ArchiveFieldKeys.Number);
        if (number.Length == 0 && CategoryName == "医保资料") number = SavedSourceValue(ArchiveFormRules.MedicalInsuranceNumber);
        var type = SavedSourceValue(ArchiveFormRules.TypeSource(CategoryName));
        if (HasBusinessName) _name.Text = SavedSourceValue(BusinessNameSource);
        if (number.Length > 0) _number.Text = number;
        if (type.Length > 0) _type.Text = type;
    }

    private async Task SearchCustomersAsync()
    {
        var text = _customer.Text.Trim();
        // The version is captured before the request so a reply that arrives after newer typing or
        // a selection is dropped.
        var requestVersion = _searchVersion;
        if (text.Length == 0) return;

        try
        {
            var items = await _api.SearchArchiveCustomersAsync(text);
            if (IsDisposed || requestVersion != _searchVersion) return;
            // Repopulating the combo changes its text and selection; _loading keeps those changes
            // from triggering the customer handlers, and the typed text and caret position are
            // restored afterwards.
            _loading = true;
            _customer.DroppedDown = false;
            _customer.BeginUpdate();
            _customer.Items.Clear(); _customer.Items.AddRange(items.Cast<object>().ToArray());
            _customer.EndUpdate();
            _customer.SelectedIndex = -1;
            _customer.Text = text; _customer.SelectionStart = text.Length;
            if (_customer.Focused && items.Count > 0) _customer.DroppedDown = true;
        }
        catch (Exception error) { MainForm.ShowInfo("客户检索失败", error.Message); }
        finally { _loading = false; }
    }

    /// <summary>
    /// Runs with _loading set so the customer handlers stay silent while fields are filled. The
    /// manager list is requested with the row's or default manager id and that manager is
    /// preselected. In edit mode, a row without a customer id is resolved by searching for its
    /// customer name and taking the exact name match. The category fields are loaded last.
    /// </summary>
    public async Task LoadOptionsAsync()
    {
        try
        {
            _loading = true;
            _manager.Items.AddRange((await _api.GetArchiveManagerOptionsAsync(_row?.ManagerId ?? DefaultManagerId)).Cast<object>().ToArray());
            _manager.SelectedItem = _manager.Items.Cast<ArchiveManagerOption>().FirstOrDefault(x => x.Id == (_row is null ? DefaultManagerId : _row.ManagerId));
            _customerId = _row?.CustomerId;
            if (_row is not null)
            {
                _customerId ??= (await _api.SearchArchiveCustomersAsync(_row.CustomerName)).FirstOrDefault(x => x.Name == _row.CustomerName)?.Id;
                _customer.Text = _row.CustomerName;
                if (_customerId is > 0) await LoadOrdersAsync(_customerId.Value, _row.OrderId);
            }
            await LoadCategoryFieldsAsync();
        }
        finally { _loading = false; }
    }

    private void ClearOrderOptions()
    {
        _order.Items.Clear(); _order.SelectedIndex = -1; _order.Enabled = false; _order.Hint = "请先选择客户名称";
        _order.Invalidate();
    }

    /// <summary>
    /// Shows a loading hint, then lists a "无需订单" entry with id 0 followed by the customer's orders,
    /// preselecting the requested order or that first entry. A reply for a customer that is no
    /// longer current is dropped, and a failure clears the list again.
    /// </summary>
    private async Task LoadOrdersAsync(long customerId, long? selectedOrderId = null)
    {
        ClearOrderOptions();
        _order.Hint = "正在获取所属客户订单";
        _order.Invalidate();
        try
        {
            var orders = await _api.GetArchiveCustomerOrdersAsync(customerId);
            // 用户可在订单请求返回前切换、取消或关闭档案窗口。
            if (IsDisposed || _customerId != customerId) return;
            _order.Items.Add(new ArchiveOrderOption(0, "无需订单", string.Empty, string.Empty, string.Empty));
            _order.Items.AddRange(orders.Cast<object>().ToArray());
            _order.SelectedItem = _order.Items.Cast<ArchiveOrderOption>().FirstOrDefault(item => item.Id == selectedOrderId) ?? _order.Items[0];
            _order.Enabled = true; _order.Hint = "请选择订单"; _order.Invalidate();
        }
        catch (Exception error) { MainForm.ShowInfo("订单加载失败", error.Message); ClearOrderOptions(); }
    }

    /// <summary>
    /// Validates in this order: a chosen customer, a manager when that field is visible, then a
    /// category and a name. Customer, deadline and file values are written over the collected
    /// extension values. The order id is sent as null when the "无需订单" entry (id 0) or nothing is
    /// selected. Prices are carried over from the row, or 0 when adding.
    /// </summary>
    private async Task SaveAsync()
    {
        // 忽略重复提交并防止在上传/保存过程中关闭窗体或修改数据。
        if (_saving) return;
        if (_customerId is not > 0) { MessageBox.Show(this, "请选择需追加的客户，不支持新增客户", ArchiveCustomerMessages.MissingTitle, MessageBoxButtons.OK, MessageBoxIcon.Information); _customer.Focus(); return; }
        var manager = _manager.SelectedItem as ArchiveManagerOption;
        if (_manager.Visible && manager is null) { MessageBox.Show(this, "请选择属于维护人", "维护人员", MessageBoxButtons.OK, MessageBoxIcon.Information); _manager.Focus(); return; }
        if (_category.SelectedItem is not CategoryOption categoryItem || string.IsNullOrWhiteSpace(_name.Text))
        { MessageBox.Show(this, "请选择资料类型并填写资料名称", "必填校验", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }

        _save.Enabled = false; _saving = true; _body.Enabled = false;
        try
        {
            var customer = _customer.Items.OfType<ArchiveCustomerOption>().FirstOrDefault(x => x.Id == _customerId);
            // Refreshes the customer-bound and source-derived fields first, so the values read
            // below match the latest input.
            LoadManagedFields(false);
            SyncSourceFields();
            var extension = new Dictionary<string, string>(_detail?.ExtensionData ?? []);
            foreach (var key in _extensionControls.Keys) extension[key] = ValueFor(key);
            var customerText = customer?.Name ?? _customer.Text.Trim();
            foreach (var field in _fieldDefinitions.Where(field => field.Kind != ArchiveFieldKinds.Common && ArchiveFormRules.IsCustomer(field.Key, field.SourceKey, field.Label)))
                extension[field.Key] = customerText;
            foreach (var field in _fieldDefinitions.Where(field => field.Kind != ArchiveFieldKinds.Common && ArchiveFormRules.IsDeadline(CategoryName, field.Key, field.SourceKey, field.Label)))
                extension[field.Key] = _deadline.Checked ? _deadline.Value.ToString("yyyy-MM-dd") : string.Empty;
            if (ArchiveFormRules.IsFinance(CategoryName)) _name.Text = customerText;
            if (_imageEditor is not null)
            {
                extension["档案文件"] = _imageEditor.Source;
                foreach (var field in _fieldDefinitions.Where(field => field.SourceKey == "档案文件")) extension[field.Key] = _imageEditor.Source;
            }
            var name = _name.Text.Trim(); var customerName = customer?.Name ?? _customer.Text.Trim();
            var input = new ArchiveInput(name, customerName, categoryItem.Id, null, _number.Text.Trim(), _type.Text.Trim(), _status.SelectedItem?.ToString(), _created.Value.ToString("yyyy-MM-dd"), _deadline.Checked ? _deadline.Value.ToString("yyyy-MM-dd") : null, manager?.Id, manager?.Name, _remarks.Text, _row?.ActualPrice ?? 0m, _row?.CostPrice ?? 0m, (_order.SelectedItem as ArchiveOrderOption)?.Id is > 0 ? ((ArchiveOrderOption)_order.SelectedItem!).Id : null, extension, _customerId, _archiveNumber.Text.Trim(), _contact.Text.Trim(), _imageEditor?.UploadBase64, _images.GetImages());
            await _api.SaveArchiveAsync(_row?.Id, input);
            // Cleared before Close, otherwise the FormClosing handler would cancel the close.
            _saving = false;
            DialogResult = DialogResult.OK; Close();
        }
        catch (Exception error) { MessageBox.Show(this, error.Message, "保存失败", MessageBoxButtons.OK, MessageBoxIcon.Error); _save.Enabled = true; }
        finally { _saving = false; if (!IsDisposed) _body.Enabled = true; }
    }

    /// <summary>
    /// One laid-out field kept for RebuildLayout to replay; an empty Key marks a field that is
    /// always shown.
    /// </summary>
    private sealed record FormField(string Key, Control Caption, Control Input, int Height, bool Wide);

    private sealed record CategoryOption(long Id, string Name)
    {
        /// <summary>
        /// Returns the display path built in the constructor.
        /// </summary>
        public override string ToString() => Name;
    }
}
