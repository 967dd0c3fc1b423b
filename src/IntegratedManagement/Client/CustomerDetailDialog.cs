/*
 * Shows one customer's full record: an identity header, five summary tiles, a tab set with the
 * profile, follow-ups and business-record grids, and a quick follow-up box. The constructor only
 * builds and wires controls. All data arrives through LoadAsync, which the Load event runs first
 * and which runs again after an edit or merge; it fetches the customer, stats, follows, plans and
 * business records from ClientApi and refills the existing controls. Record tabs are pruned once
 * against the user's menu paths before the first fill. Follow-ups, plans and the commission
 * checkbox write back through ClientApi, and follow changes redraw only the timeline and follow
 * grid through LoadFollowsAsync. Failures are caught in the handlers and reported through
 * MainForm.Warn.
 */
using System.Diagnostics;
using System.Globalization;

namespace IntegratedManagement.Client;

/// <summary>
/// A dialog tied to one customer id for its whole life: every API call below passes _customerId,
/// and the layout is built once and then refilled on each reload.
/// </summary>
internal sealed class CustomerDetailDialog : Form
{
    private readonly ClientApi _api;
    private readonly long _customerId;
    /// <summary>
    /// When true, each load ends by selecting the first tab and putting focus in the quick follow
    /// box.
    /// </summary>
    private readonly bool _focusFollow;
    /// <summary>
    /// Receives the freshly fetched detail when the user picks merge. The merge menu item appears
    /// only when this is set and the fetched customer allows toggling the commission flag.
    /// </summary>
    private readonly Func<CustomerDetail, Task>? _customerMergeRequested;
    /// <summary>
    /// Awaited with the customer id after a confirmed, successful delete, before the dialog closes.
    /// </summary>
    private readonly Func<long, Task>? _customerDeleted;
    private readonly TextBox _followContent = new();
    private readonly FlowLayoutPanel _timeline = new();
    private readonly Label _heading = new();
    private readonly Label _customerMeta = new() { AutoSize = false, Height = 22, ForeColor = Color.FromArgb(100, 116, 139), Location = new(24, 48), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
    private readonly CheckBox _salesFixedCommission = new() { Text = "允许出单人员开启自定义抽佣", AutoSize = true, Location = new(22, 410) };
    /// <summary>
    /// Set while code, not the user, changes the commission checkbox, so that its CheckedChanged
    /// handler skips the save call.
    /// </summary>
    private bool _loadingDetail;
    /// <summary>
    /// The five tile value labels, in tile order: total sales, total payments, order count, ticket
    /// count, file count. LoadAsync writes them by index.
    /// </summary>
    private readonly Label[] _statsValues = Enumerable.Range(0, 5).Select(_ => new Label { AutoSize = true, Font = new("微软雅黑", 12, FontStyle.Bold), ForeColor = Color.FromArgb(37, 99, 235) }).ToArray();
    private readonly TabControl _recordsTabs = new();
    /// <summary>
    /// Tab pruning by menu permission runs only on the first LoadAsync. After that this flag stays
    /// true, and later reloads leave the tab set as it is.
    /// </summary>
    private bool _recordTabsFiltered;
    /// <summary>
    /// Each grid is built from property-name and header pairs. Auto-generation is off and columns
    /// bind by DataPropertyName, so each name must match a property of the bound record type.
    /// </summary>
    private readonly DataGridView _followGrid = Grid(("Content", "内容"), ("OperatorName", "操作人"), ("FollowTime", "时间"));
    private readonly DataGridView _orderGrid = Grid(("Id", "ID"), ("OrderNo", "订单编号"), ("Amount", "金额"), ("OrderDate", "创建时间"));
    private readonly DataGridView _contractGrid = Grid(("Id", "ID"), ("ContractNumber", "合同编号"), ("OrderNo", "订单编号"), ("Amount", "金额"), ("SigningDate", "签约日期"));
    private readonly DataGridView _ticketGrid = Grid(("Id", "ID"), ("TicketNo", "工单编号"), ("OrderNo", "订单编号"), ("CreatedAt", "创建时间"));
    private readonly DataGridView _paymentGrid = Grid(("Id", "ID"), ("OrderNo", "订单编号"), ("PaymentDate", "创建时间"), ("Amount", "金额"), ("Method", "缴费方式"), ("ContractNumber", "业务单号"));
    private readonly DataGridView _reportBusinessGrid = Grid(
        ("ReportDate", "申报时间"),
        ("TrademarkName", "中文名称"),
        ("TrademarkNameEn", "英文名称"),
        ("TrademarkDesc", "类别描述"),
        ("TrademarkClass", "类别编号"),
        ("SubProject", "子项目"),
        ("NumberPackageName", "名称"),
        ("NumberPackageCode", "编码"),
        ("EntrustMoney", "委托金额"),
        ("OfficialReceipt", "官费收据"),
        ("ApplicationMethod", "申请方式"),
        ("ProcessingSteps", "办理步骤"),
        ("Status", "当前状态"),
        ("ApplicationNumber", "申请号"),
        ("OutApplicationDate", "出件日期"));
    private readonly DataGridView _archiveGrid = Grid(("Name", "名称"), ("ArchiveNumber", "档案编号"), ("Category", "类别"), ("Status", "状态"), ("CreateDate", "创建日期"));
    private readonly DataGridView _receivedDocumentGrid = Grid(
        ("Date", "日期"),
        ("Title", "标题"),
        ("DocumentType", "文书类型"),
        ("Receiver", "接收方"),
        ("TrademarkName", "商标名称"),
        ("IntentClass", "类别"),
        ("ApplicationNumber", "申请号"),
        ("IssueNumber", "期号"),
        ("GazetteStatus", "公告状态"),
        ("RegistrationNumber", "注册证号"),
        ("RegistrationIssueDate", "注册证颁发日期"),
        ("Id", "记录ID"));

    /// <summary>
    /// Builds and wires every control but fetches nothing; the first data load runs from the Load
    /// event. detailOpened is awaited after that first load and after a merge, not after an edit.
    /// </summary>
    public CustomerDetailDialog(
        ClientApi api,
        long customerId,
        bool focusFollow = false,
        Func<Task>? detailOpened = null,
        Func<CustomerDetail, Task>? customerMergeRequested = null,
        Func<long, Task>? customerDeleted = null)
    {
        _api = api;
        _customerId = customerId;
        _focusFollow = focusFollow;
        _customerMergeRequested = customerMergeRequested;
        _customerDeleted = customerDeleted;

        Text = "客户详情";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new(1120, 780);
        Size = new(1400, 920);
        Font = new("微软雅黑", 9F);
        BackColor = Color.FromArgb(239, 246, 255);
        Padding = new(20, 12, 20, 16);

        // Five rows, top to bottom: top bar, identity card, summary tiles, record tabs taking the
        // remaining height, and the quick follow entry.
        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            BackColor = BackColor,
            Padding = new(0)
        };
        // The first row has zero height, so the top bar placed in it takes no space in the layout.
        layout.RowStyles.Add(new(SizeType.Absolute, 0F));
        layout.RowStyles.Add(new(SizeType.Absolute, 142F));
        layout.RowStyles.Add(new(SizeType.Absolute, 106F));
        layout.RowStyles.Add(new(SizeType.Percent, 100F));
        layout.RowStyles.Add(new(SizeType.Absolute, 108F));

        var topBar = new Panel { Dock = DockStyle.Fill, BackColor = Color.Transparent, Margin = new(0) };
        var backButton = new Button { Text = "← 返回", AutoSize = true, FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(71, 85, 105), Location = new(0, 2) };
        backButton.FlatAppearance.BorderSize = 0;
        backButton.Click += (_, _) => Close();
        var topHint = new Label { Text = "客户档案台账（目录锁定模式）", AutoSize = true, Location = new(148, 9), ForeColor = Color.FromArgb(119, 132, 151) };
        topBar.Controls.AddRange([backButton, topHint]);

        var identity = new CustomerDetailGradientPanel { Dock = DockStyle.Fill, Padding = new(18), Margin = new(0, 0, 0, 10), CornerRadius = 18 };
        var avatar = new Label
        {
            Text = "私",
            Size = new(64, 64),
            Location = new(18, 28),
            BackColor = Color.FromArgb(88, 103, 248),
            ForeColor = Color.White,
            Font = new("黑体", 25, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter
        };
        // Paints the avatar as a filled rounded shape over the plain label background, then
        // redraws its text centred in white.
        avatar.Paint += (_, e) =>
        {
            using var brush = new SolidBrush(Color.FromArgb(88, 103, 248));
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using var path = CustomerRoundedPanel.RoundedPath(new(0, 0, avatar.Width - 1, avatar.Height - 1), 14);
            e.Graphics.FillPath(brush, path);
            TextRenderer.DrawText(e.Graphics, avatar.Text, avatar.Font, avatar.ClientRectangle, Color.White, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        };
        _heading.SetBounds(98, 30, 760, 36);
        _heading.Font = new("微软雅黑", 18, FontStyle.Bold);
        _heading.ForeColor = Color.FromArgb(18, 42, 78);
        _customerMeta.SetBounds(100, 70, 820, 30);
        var editButton = Button("编辑档案", Color.White, Color.FromArgb(47, 66, 99));
        var moreButton = Button("更多操作", Color.White, Color.FromArgb(47, 66, 99));
        // Keeps both header buttons pinned to the card's right edge, 18 pixels in and 10 apart.
        // With a client width of 1000 and two buttons 108 wide, more sits at 874 and edit at 756.
        void AlignTopActions()
        {
            moreButton.Location = new(identity.ClientSize.Width - moreButton.Width - 18, 28);
            editButton.Location = new(moreButton.Left - editButton.Width - 10, 28);
        }
        identity.Resize += (_, _) => AlignTopActions();
        AlignTopActions();
        identity.Controls.AddRange([avatar, _heading, _customerMeta, editButton, moreButton]);

        var stats = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 5,
            RowCount = 1,
            BackColor = Color.Transparent,
            Margin = new(0, 0, 0, 10),
            Padding = new(0)
        };
        string[] relationLabels = ["累计销售额", "累计回款", "订单数量", "工单数量", "文件数量"];
        string[] relationIcons = ["¥", "♻", "☰", "⌁", "□"];
        Color[] relationColors =
        [
            Color.FromArgb(42, 129, 239),
            Color.FromArgb(28, 187, 194),
            Color.FromArgb(89, 93, 224),
            Color.FromArgb(239, 145, 37),
            Color.FromArgb(33, 177, 188)
        ];
        // Each of the five columns takes 20 percent, and tile i pairs label, icon and colour i
        // with _statsValues[i].
        for (int i = 0; i < 5; i++)
        {
            stats.ColumnStyles.Add(new(SizeType.Percent, 20F));
            var stat = new CustomerDetailCardPanel
            {
                Dock = DockStyle.Fill,
                Margin = new(0, 0, 10, 0),
                CornerRadius = 14
            };
            var icon = new Label { Text = relationIcons[i], Size = new(42, 42), Location = new(16, 18), BackColor = Color.FromArgb(232, 242, 255), ForeColor = relationColors[i], Font = new("黑体", 17, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter };
            // Draws the icon as a pale circle and puts the symbol in its centre in the tile
            // colour.
            icon.Paint += (_, e) =>
            {
                using var iconBrush = new SolidBrush(Color.FromArgb(232, 242, 255));
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                e.Graphics.FillEllipse(iconBrush, 0, 0, icon.Width - 1, icon.Height - 1);
                TextRenderer.DrawText(e.Graphics, icon.Text, icon.Font, icon.ClientRectangle, icon.ForeColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            };
            var value = _statsValues[i];
            value.Location = new(70, 20);
            value.Font = new("微软雅黑", 16, FontStyle.Bold);
            value.ForeColor = relationColors[i];
            var label = new Label { Text = relationLabels[i], AutoSize = true, ForeColor = Color.FromArgb(103, 123, 153), Location = new(72, 54), Font = new("微软雅黑", 9) };
            var spark = new Panel { Dock = DockStyle.Right, Width = 58, Margin = new(0, 0, 4, 0), Tag = relationColors[i] };
            // Draws a fixed decorative sparkline, not data. The first five points form the rising
            // line, and the last two close the shape down to the bottom so the faint fill sits
            // under it.
            spark.Paint += (_, e) =>
            {
                var color = (Color)spark.Tag!;
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                using var fillBrush = new SolidBrush(Color.FromArgb(32, color));
                using var linePen = new Pen(Color.FromArgb(110, color), 2F);
                Point[] points = [new(2, 70), new(15, 58), new(27, 62), new(40, 41), new(55, 30), new(55, 74), new(2, 74)];
                e.Graphics.FillPolygon(fillBrush, points);
                e.Graphics.DrawLines(linePen, points.Take(5).ToArray());
            };
            stat.Controls.AddRange([icon, value, label, spark]);
            stats.Controls.Add(stat, i, 0);
        }

        // Saves the flag as soon as the user toggles it. Changes made while _loadingDetail is set,
        // or while the box is disabled, are ignored.
        _salesFixedCommission.CheckedChanged += async (_, _) =>
        {
            if (_loadingDetail || !_salesFixedCommission.Enabled) return;
            try
            {
                await _api.UpdateCustomerSalesFixedCommissionAsync(_customerId, _salesFixedCommission.Checked);
            }
            catch (Exception ex)
            {
                // On failure the box is flipped back with the guard raised, so the revert does not
                // send a second update. The error is shown afterwards.
                _loadingDetail = true;
                _salesFixedCommission.Checked = !_salesFixedCommission.Checked;
                _loadingDetail = false;
                MainForm.Warn("保存失败", ex.Message);
            }
        };

        _timeline.Dock = DockStyle.Fill;
        _timeline.Padding = new(10);
        _timeline.FlowDirection = FlowDirection.TopDown;
        _timeline.WrapContents = false;
        _timeline.AutoScroll = true;
        _timeline.BackColor = Color.White;

        _recordsTabs.Dock = DockStyle.Fill;
        _recordsTabs.Margin = new(0);
        _recordsTabs.Appearance = TabAppearance.FlatButtons;
        _recordsTabs.DrawMode = TabDrawMode.OwnerDrawFixed;
        _recordsTabs.SizeMode = TabSizeMode.Fixed;
        _recordsTabs.ItemSize = new(94, 44);
        // Owner-draws each tab. The selected tab gets a white background, blue text and an
        // underline inset 10 pixels from each side. The others get a pale grey background and
        // muted text cut with an ellipsis.
        _recordsTabs.DrawItem += (_, e) =>
        {
            if (e.Index < 0 || e.Index >= _recordsTabs.TabPages.Count) return;
            var bounds = e.Bounds;
            bool selected = e.Index == _recordsTabs.SelectedIndex;
            using var background = new SolidBrush(selected ? Color.White : Color.FromArgb(242, 246, 252));
            e.Graphics.FillRectangle(background, bounds);
            var color = selected ? Color.FromArgb(37, 99, 235) : Color.FromArgb(100, 116, 139);
            TextRenderer.DrawText(e.Graphics, _recordsTabs.TabPages[e.Index].Text, Font, bounds, color, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            if (selected)
            {
                using var indicator = new Pen(Color.FromArgb(59, 130, 246), 2F);
                e.Graphics.DrawLine(indicator, bounds.Left + 10, bounds.Bottom - 2, bounds.Right - 10, bounds.Bottom - 2);
            }
        };

        var details = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 9,
            BackColor = Color.Transparent,
            Padding = new(16, 4, 16, 22),
            AutoScroll = false
        };
        details.ColumnStyles.Add(new(SizeType.Percent, 50F));
        details.ColumnStyles.Add(new(SizeType.Percent, 50F));
        details.RowStyles.Add(new(SizeType.Absolute, 38F));
        // Row 0 is a fixed 38 pixels for the commission checkbox. The eight rows after it share
        // the rest at 12.5 percent each, matching the 16 profile fields laid out two per row.
        for (int i = 1; i < 9; i++) details.RowStyles.Add(new(SizeType.Percent, 12.5F));
        details.Controls.Add(_salesFixedCommission, 0, 0);
        _salesFixedCommission.Margin = new(5, 10, 0, 0);

        var customerTab = new TabPage("客户资料") { BackColor = Color.FromArgb(242, 246, 252), Padding = new(8) };
        var customerWorkspace = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Color.Transparent,
            Margin = new(0, 0, 0, 14)
        };
        // The profile card takes about two thirds of the customer tab; the right rail with the
        // timeline and attachments takes the rest.
        customerWorkspace.ColumnStyles.Add(new(SizeType.Percent, 66F));
        customerWorkspace.ColumnStyles.Add(new(SizeType.Percent, 34F));

        var profileCard = new CustomerDetailCardPanel
        {
            Dock = DockStyle.Fill,
            Padding = new(0),
            Margin = new(0, 0, 16, 0),
            CornerRadius = 16,
            WaveBottom = true
        };
        details.Dock = DockStyle.Fill;
        profileCard.Controls.Add(details);
        var profileHeader = new Panel { Dock = DockStyle.Top, Height = 54, BackColor = Color.Transparent };
        var profileTitle = new Label
        {
            Text = "基本档案",
            Dock = DockStyle.Left,
            Width = 240,
            Padding = new(22, 0, 0, 0),
            Font = new("微软雅黑", 12, FontStyle.Bold),
            ForeColor = Color.FromArgb(22, 48, 84),
            TextAlign = ContentAlignment.MiddleLeft,
            BackColor = Color.Transparent
        };
        var basicEditButton = Button("编辑", Color.FromArgb(239, 245, 255), Color.FromArgb(47, 66, 99));
        basicEditButton.Size = new(84, 32);
        basicEditButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        basicEditButton.Location = new(820, 10);
        // Forwards to the header's edit button, so both buttons run the same fetch, edit and
        // reload handler.
        basicEditButton.Click += (_, _) => editButton.PerformClick();
        profileHeader.Resize += (_, _) =>
            basicEditButton.Location = new(profileHeader.ClientSize.Width - basicEditButton.Width - 18, 10);
        profileHeader.Controls.AddRange([profileTitle, basicEditButton]);
        profileCard.Controls.Add(profileHeader);
        profileHeader.BringToFront();
        // The filling table docks last, below the header.
        details.BringToFront();

        var rightRail = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            BackColor = Color.Transparent
        };
        // Within the rail, the timeline card gets 62 percent of the height and the attachment card
        // 38.
        rightRail.RowStyles.Add(new(SizeType.Percent, 62F));
        rightRail.RowStyles.Add(new(SizeType.Percent, 38F));
        var timelineCard = new CustomerDetailCardPanel
        {
            Dock = DockStyle.Fill,
            Padding = new(10),
            Margin = new(0, 0, 0, 14),
            CornerRadius = 16
        };
        timelineCard.Controls.Add(_timeline);
        var timelineHeader = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = Color.Transparent };
        var timelineTitle = new Label
        {
            Text = "关系线索",
            Dock = DockStyle.Left,
            Width = 180,
            Padding = new(8, 0, 0, 0),
            Font = new("微软雅黑", 12, FontStyle.Bold),
            ForeColor = Color.FromArgb(22, 48, 84),
            TextAlign = ContentAlignment.MiddleLeft
        };
        var timelineAction = new LinkLabel { Text = "更多 ›", Dock = DockStyle.Right, Width = 82, LinkColor = Color.FromArgb(91, 113, 151), TextAlign = ContentAlignment.MiddleRight };
        // Index 1 is the follow log tab. It has no entry in the permission map, so pruning never
        // removes it and it stays at this index.
        timelineAction.LinkClicked += (_, _) => _recordsTabs.SelectedIndex = 1;
        timelineHeader.Controls.AddRange([timelineTitle, timelineAction]);
        timelineCard.Controls.Add(timelineHeader);
        var filesCard = new CustomerDetailCardPanel
        {
            Dock = DockStyle.Fill,
            Padding = new(10),
            CornerRadius = 16
        };
        // LoadAsync finds this panel by its Name by searching the first tab, so the name and the
        // panel's place in that tab must stay in step.
        var files = new FlowLayoutPanel { Name = "客户附件", Dock = DockStyle.Fill, WrapContents = false, AutoScroll = true, BackColor = Color.White };
        filesCard.Controls.Add(files);
        var filesHeader = new Panel { Dock = DockStyle.Top, Height = 40, BackColor = Color.Transparent };
        var filesTitle = new Label
        {
            Text = "证件及材料",
            Dock = DockStyle.Left,
            Width = 180,
            Padding = new(8, 0, 0, 0),
            Font = new("微软雅黑", 12, FontStyle.Bold),
            ForeColor = Color.FromArgb(22, 48, 84),
            TextAlign = ContentAlignment.MiddleLeft
        };
        var filesAction = new LinkLabel { Text = "更多 ›", Dock = DockStyle.Right, Width = 82, LinkColor = Color.FromArgb(91, 113, 151), TextAlign = ContentAlignment.MiddleRight };
        // Index 0 is the customer tab, which pruning also never removes.
        filesAction.LinkClicked += (_, _) => _recordsTabs.SelectedIndex = 0;
        filesHeader.Controls.AddRange([filesTitle, filesAction]);
        filesCard.Controls.Add(filesHeader);
        rightRail.Controls.Add(timelineCard, 0, 0);
        rightRail.Controls.Add(filesCard, 0, 1);
        customerWorkspace.Controls.Add(profileCard, 0, 0);
        customerWorkspace.Controls.Add(rightRail, 1, 0);
        customerTab.Controls.Add(customerWorkspace);
        _recordsTabs.TabPages.Add(customerTab);
        var followTab = new TabPage("跟进日志");
        followTab.Controls.Add(new CustomerRecordListPanel("跟进记录", _followGrid, "跟进"));
        _recordsTabs.TabPages.Add(followTab);
        // The tab texts here are also the keys of the permission map in LoadAsync. Renaming a tab
        // changes whether pruning can remove it.
        _recordsTabs.TabPages.Add(new TabPage("订单记录") { Controls = { new CustomerRecordListPanel("订单记录", _orderGrid, "订单") } });
        _recordsTabs.TabPages.Add(new TabPage("合同记录") { Controls = { new CustomerRecordListPanel("合同记录", _contractGrid, "合同") } });
        _recordsTabs.TabPages.Add(new TabPage("工单记录") { Controls = { new CustomerRecordListPanel("工单记录", _ticketGrid, "工单") } });
        _recordsTabs.TabPages.Add(new TabPage("缴费记录") { Controls = { new CustomerRecordListPanel("缴费记录", _paymentGrid, "缴费") } });
        _recordsTabs.TabPages.Add(new TabPage("档案信息") { Controls = { new CustomerRecordListPanel("档案列表", _archiveGrid, "档案") } });
        _recordsTabs.TabPages.Add(new TabPage("收文信息") { Controls = { new CustomerRecordListPanel("收文列表", _receivedDocumentGrid, "收文") } });
        _recordsTabs.TabPages.Add(new TabPage("申报业务") { Controls = { new CustomerRecordListPanel("申报业务列表", _reportBusinessGrid, "申报业务") } });
        _recordsTabs.SelectedIndex = 0;
        // Header cells report row -1; those cells and rows whose bound item is not an archive
        // record are ignored. For any other row, the archive detail is fetched by its id.
        _archiveGrid.CellDoubleClick += async (_, e) =>
        {
            if (e.RowIndex < 0 || _archiveGrid.Rows[e.RowIndex].DataBoundItem is not CustomerArchiveRecord { Id: var archiveId }) return;
            await ShowArchiveDetailAsync(archiveId);
        };
        // Opens the received-document summary from the bound record itself, with no fetch before
        // the message box appears.
        _receivedDocumentGrid.CellDoubleClick += async (_, e) =>
        {
            if (e.RowIndex < 0 || _receivedDocumentGrid.Rows[e.RowIndex].DataBoundItem is not CustomerReceivedDocumentRecord document) return;
            await ShowReceivedDocumentAsync(document);
        };

        var followEntry = new CustomerDetailCardPanel
        {
            Dock = DockStyle.Fill,
            Padding = new(18, 10, 18, 10),
            Margin = new(0),
            CornerRadius = 16
        };
        var followTitle = new Label { Left = 0, Top = 2, Text = "快速跟进", AutoSize = true, Font = new("微软雅黑", 12, FontStyle.Bold), ForeColor = Color.FromArgb(22, 48, 84) };
        _followContent.SetBounds(0, 38, 1030, 48);
        _followContent.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        _followContent.Multiline = true;
        _followContent.ScrollBars = ScrollBars.None;
        _followContent.PlaceholderText = "请输入本次跟进内容，通话、拜访、微信沟通、报价意向都可以在这里记录……";
        _followContent.Font = new("微软雅黑", 10);
        _followContent.BackColor = Color.FromArgb(247, 250, 255);
        _followContent.BorderStyle = BorderStyle.FixedSingle;
        var attach = Button("📎", Color.FromArgb(239, 245, 255), Color.FromArgb(47, 91, 156));
        attach.Size = new(42, 42);
        attach.Enabled = false;
        var save = Button("记录跟进", Color.FromArgb(20, 109, 235), Color.White);
        save.Size = new(106, 42);
        save.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Pins save to the right edge and attach 12 pixels to its left, then stretches the text
        // box to end 14 pixels short of attach, never narrower than 180. At a client width of
        // 1200, save sits at 1094, attach at 1040, and the box is 1026 wide.
        void AlignFollowActions()
        {
            int actionLeft = followEntry.ClientSize.Width - save.Width;
            attach.Location = new(actionLeft - attach.Width - 12, 42);
            _followContent.Width = Math.Max(180, attach.Left - _followContent.Left - 14);
            save.Location = new(actionLeft, 42);
        }
        followEntry.Resize += (_, _) => AlignFollowActions();
        AlignFollowActions();
        save.Click += async (_, _) => await SaveFollowAsync();
        followEntry.Controls.AddRange([followTitle, _followContent, attach, save]);

        layout.Controls.Add(topBar, 0, 0);
        layout.Controls.Add(identity, 0, 1);
        layout.Controls.Add(stats, 0, 2);
        layout.Controls.Add(_recordsTabs, 0, 3);
        layout.Controls.Add(followEntry, 0, 4);
        Controls.Add(layout);
        // Fetches a fresh copy of the customer for the edit dialog. On OK it saves the fields
        // first and uploads the dialog's pending files second, then reloads the page without
        // rerunning detailOpened.
        editButton.Click += async (_, _) =>
        {
            try
            {
                var customer = await _api.GetCustomerAsync(_customerId);
                if (customer == null) return;
                using var form = new CustomerCreateDialog(_api, customer);
                if (form.ShowDialog(this) != DialogResult.OK) return;
                await _api.UpdateCustomerAsync(_customerId, form.Value);
                await form.UploadPendingFilesAsync(_customerId);
                await LoadAsync(details);
            }
            catch (Exception ex)
            {
                MainForm.Warn("加载失败", ex.Message);
            }
        };
        moreButton.Click += async (_, _) =>
        {
            // A new menu is built on every click, so its merge and delete items reflect
            // permissions fetched at that moment.
            var menu = new ContextMenuStrip();
            menu.Items.Add("更多记录", null, (_, _) => _recordsTabs.SelectedIndex = 1);
            menu.Items.Add("建立跟进计划", null, async (_, _) => await AddFollowPlanAsync());
            CustomerDetail? customer = null;
            try
            {
                // If this fetch fails, customer stays null and the menu shows only the two fixed
                // items.
                customer = await _api.GetCustomerAsync(_customerId);
            }
            catch (Exception ex)
            {
                MainForm.Warn("加载失败", ex.Message);
            }
            // The merge item needs both the commission-toggle permission on the fetched customer
            // and a merge callback from the caller.
            if (customer?.CanToggleSalesFixedCommission == true && _customerMergeRequested != null)
                menu.Items.Add("合并客户", null, async (_, _) =>
                {
                    try
                    {
                        await _customerMergeRequested(customer);
                        // After the merge the customer is fetched again. A null result closes the
                        // dialog; any other result reloads it and reruns detailOpened.
                        var latest = await _api.GetCustomerAsync(_customerId);
                        if (latest == null) Close();
                        else await LoadAsync(details, detailOpened);
                    }
                    catch (Exception ex) { MainForm.Warn("合并失败", ex.Message); }
                });
            if (customer?.CanDeleteCustomer == true)
                menu.Items.Add("删除客户", null, async (_, _) =>
                {
                    // Nothing is sent unless the user answers Yes to the confirmation.
                    if (MessageBox.Show(this,
                        $"确定删除客户【{customer.Name}】？\n仅发起人、复核人可操作，删除后不可恢复。",
                        "确认删除客户",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning) != DialogResult.Yes) return;
                    try
                    {
                        // On success the order is: notice, the caller's delete callback, then
                        // close. A failure at any step leaves the dialog open and shows a warning.
                        await _api.DeleteCustomerAsync(_customerId);
                        MessageBox.Show(this, "客户已删除", "删除成功", MessageBoxButtons.OK, MessageBoxIcon.Information);
                        if (_customerDeleted != null) await _customerDeleted(_customerId);
                        Close();
                    }
                    catch (Exception ex) { MainForm.Warn("删除失败", ex.Message); }
                });
            menu.Show(moreButton, new(0, moreButton.Height));
        };
        // The details table is captured here, so every reload, including those after an edit or
        // merge, refills the same table.
        Load += async (_, _) => await LoadAsync(details, detailOpened);
    }

    /// <summary>
    /// Loads in this order: tab pruning once, header text and checkbox, attachment tiles, profile
    /// fields, summary tiles, follow timeline, business grids, focus and the caller's callback. It
    /// ends by awaiting the preview loads started along the way. Any failure after pruning stops
    /// the remaining steps and shows a single warning.
    /// </summary>
    private async Task LoadAsync(TableLayoutPanel details, Func<Task>? detailOpened = null)
    {
        if (!_recordTabsFiltered)
        {
            // Menu paths are collected case-insensitively from the whole menu tree, children
            // included.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                void CollectPaths(IEnumerable<ClientMenu> nodes)
                {
                    foreach (var node in nodes)
                    {
                        paths.Add(node.Path);
                        CollectPaths(node.Children);
                    }
                }

                // If the menu fetch fails, the error is swallowed and paths stays empty, so every
                // tab listed in the map below is removed.
                CollectPaths(await _api.GetMenusAsync());
            }
            catch
            {
            }

            // A tab stays if any one of its listed paths is in the user's menu. Tabs absent from
            // this map, the customer and follow log tabs, always stay.
            var tabRequirements = new Dictionary<string, string[]>(StringComparer.Ordinal)
            {
                ["订单记录"] = ["/orders", "/customer/orders"],
                ["合同记录"] = ["/contract/list"],
                ["工单记录"] = ["/workorder/list", "/order/trademark-transfers", "/workorder/trademark-creations"],
                ["缴费记录"] = ["/payment/list", "/payment/statistics"],
                ["档案信息"] = ["/client/archive/ID1", "/client/archive/ID2"],
                ["收文信息"] = ["/client/archive/received-documents", "/client/archive/received-documents-simple"],
                ["申报业务"] = ["/finance/collection/payment"],
                ["申报业务列表"] = ["/finance/collection/payment"]
            };
            // Loops over a snapshot array, because removing pages from the live collection while
            // enumerating it would invalidate the enumeration.
            foreach (var page in _recordsTabs.TabPages.Cast<TabPage>().ToArray())
            {
                if (tabRequirements.TryGetValue(page.Text, out var requiredPaths) && !requiredPaths.Any(paths.Contains))
                {
                    _recordsTabs.TabPages.Remove(page);
                }
            }
            _recordTabsFiltered = true;
        }

        try
        {
            var customer = await _api.GetCustomerAsync(_customerId);
            // The dialog may have closed during the await, so a disposed form stops here before
            // any control is touched.
            if (customer == null || IsDisposed) return;
            // Collects the thumbnail loads started below. They run alongside the rest of the load
            // and are awaited only at the end.
            var tilePaths = new List<Task>();
            _heading.Text = customer.Name;
            // A blank source shows as 客户, status 1 as 正常 and any other status as 停用, and a blank
            // registration as 未报备.
            _customerMeta.Text = $"客户信息    {(string.IsNullOrWhiteSpace(customer.Source) ? "客户" : customer.Source)}    标签 {customer.Level}级    客户状态 {(customer.Status == 1 ? "正常" : "停用")}    报备状态 {(string.IsNullOrWhiteSpace(customer.RegistrationStatus) ? "未报备" : customer.RegistrationStatus)}";
            // The guard keeps these two assignments from triggering a save through the
            // CheckedChanged handler.
            _loadingDetail = true;
            _salesFixedCommission.Checked = customer.SalesFixedCommissionEnabled;
            _salesFixedCommission.Enabled = customer.CanToggleSalesFixedCommission;
            _loadingDetail = false;
            // The attachment panel lives inside the first tab, which pruning never removes.
            var files = _recordsTabs.TabPages[0].Controls.Find("客户附件", true).FirstOrDefault() as FlowLayoutPanel;
            // Disposing a child also removes it from Controls, so the loop below empties the panel
            // and frees the previous load's tiles.
            if (files != null)
            {
                while (files.Controls.Count > 0) files.Controls[0]!.Dispose();
                // Only non-blank URLs become tiles. When there are none, a single placeholder
                // label is shown instead.
                var attachments = new (string Name, string? Url)[]
                {
                    ("营业执照材料", customer.BusinessLicenseUrl),
                    ("身份证正面", customer.IdCardFrontUrl),
                    ("身份证反面", customer.IdCardBackUrl)
                }.Where(item => !string.IsNullOrWhiteSpace(item.Url)).ToArray();
                if (attachments.Length == 0)
                    files.Controls.Add(new Label { Text = "暂无证件及材料", Width = files.ClientSize.Width - 12, Height = 70, ForeColor = Color.FromArgb(119, 132, 151), TextAlign = ContentAlignment.MiddleCenter });
                foreach (var item in attachments)
                {
                    // Copied for each iteration, so each tile's handlers keep their own URL.
                    var url = item.Url!;
                    var tile = new Panel { Size = new(94, 86), Margin = new(2, 2, 3, 2), BackColor = Color.White };
                    var preview = new CustomerImageThumbnail { Dock = DockStyle.Fill };
                    var label = new LinkLabel { Text = item.Name, Dock = DockStyle.Bottom, Height = 22, AutoEllipsis = true, LinkColor = Color.FromArgb(37, 99, 235), TextAlign = ContentAlignment.MiddleCenter };
                    var fallback = new Label { Text = "预览", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(119, 132, 151) };
                    // Downloads the file through the API and opens the returned local path with
                    // the shell's default program; any error becomes a warning.
                    async Task OpenAttachmentAsync()
                    {
                        try
                        {
                            string path = await _api.DownloadCustomerFileAsync(_customerId, url);
                            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                        }
                        catch (Exception ex)
                        {
                            MainForm.Warn("打开附件", ex.Message);
                        }
                    }
                    label.LinkClicked += async (_, _) => await OpenAttachmentAsync();
                    preview.Click += async (_, _) => await OpenAttachmentAsync();
                    async Task LoadPreviewAsync()
                    {
                        // A newer load may have disposed the tile while the image was being read,
                        // so nothing is touched in that case. Otherwise the fallback text changes
                        // to 点击预览 and is shown only when no image loaded.
                        bool loaded = await preview.LoadImageAsync(() => _api.ReadCustomerImageAsync(_customerId, url));
                        if (tile.IsDisposed) return;
                        fallback.Text = "点击预览";
                        fallback.Visible = !loaded;
                    }
                    tile.Controls.AddRange([preview, fallback, label]);
                    preview.BringToFront();
                    files.Controls.Add(tile);
                    tilePaths.Add(LoadPreviewAsync());
                }
            }
            // Sixteen label and value pairs. Their order sets their placement: two per row, left
            // column first.
            var rows = new (string Name, string? Value)[]
            {
                ("联系人", customer.ContactName), ("手机", customer.Contact), ("客户标签", $"{customer.Level}级"), ("税率等级", customer.TaxLevel),
                ("所属负责人", customer.ManagerName), ("所属代理公司", customer.AgentCompanyName), ("客户来源", customer.Source), ("微信/QQ", customer.WechatQq),
                ("法人代表", customer.LegalPerson), ("统一社会信用代码", customer.CreditCode), ("地址", customer.Address), ("创建时间", customer.CreatedAt),
                ("行业", customer.IndustryName), ("邮箱", customer.Email), ("报备状态", customer.RegistrationStatus), ("最近跟进", customer.LastContactAt)
            };
            // Only Panels are removed, so the commission checkbox in row 0 survives every reload.
            foreach (var old in details.Controls.OfType<Panel>().ToArray()) old.Dispose();
            for (int i = 0; i < rows.Length; i++)
            {
                var panel = new Panel { Dock = DockStyle.Fill, Padding = new(6) };
                // The header stands left of its value, on one line, so that the eight rows fit the card.
                var header = new Label { Text = rows[i].Name, Dock = DockStyle.Left, Width = 130, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(125, 134, 149) };
                // A blank or whitespace value is shown as -.
                var value = new LinkLabel
                {
                    Text = string.IsNullOrWhiteSpace(rows[i].Value) ? "-" : rows[i].Value,
                    Dock = DockStyle.Fill,
                    AutoEllipsis = true,
                    TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = Color.FromArgb(47, 66, 99),
                    LinkColor = Color.FromArgb(37, 99, 235),
                    Font = new("微软雅黑", 9, FontStyle.Bold)
                };
                // The value is added before the header, which puts the header behind it in z-order
                // so the header docks first. The filling value then takes the width left over.
                panel.Controls.Add(value);
                panel.Controls.Add(header);
                // Field i goes to column i % 2 and row i / 2 + 1, past the checkbox row; for
                // example, field 5 lands in column 1, row 3.
                details.Controls.Add(panel, i % 2, i / 2 + 1);
            }
            // The tiles keep their old text when the stats come back null.
            var stats = await _api.GetCustomerStatsAsync(_customerId);
            if (stats != null)
            {
                // N0 rounds to a whole number with the current culture's grouping; 12345.6 shows
                // as ¥12,346 under zh-CN.
                _statsValues[0].Text = $"¥{stats.TotalSales:N0}";
                _statsValues[1].Text = $"¥{stats.TotalPayment:N0}";
                _statsValues[2].Text = stats.OrderCount.ToString("N0");
                _statsValues[3].Text = stats.TicketCount.ToString("N0");
                // The file count comes from the customer's three document URLs, not from the
                // stats. Two non-blank URLs show as 2.
                _statsValues[4].Text = new[] { customer.BusinessLicenseUrl, customer.IdCardFrontUrl, customer.IdCardBackUrl }
                    .Count(value => !string.IsNullOrWhiteSpace(value)).ToString("N0");
            }
            await LoadFollowsAsync();
            var business = await _api.GetCustomerBusinessRecordsAsync(_customerId);
            // A null result leaves every business grid on its previous data.
            if (business != null)
            {
                _orderGrid.DataSource = business.Orders;
                _contractGrid.DataSource = business.Contracts;
                _ticketGrid.DataSource = business.Tickets;
                _paymentGrid.DataSource = business.Payments;
                _reportBusinessGrid.DataSource = business.ReportBusinesses;
                _archiveGrid.DataSource = business.Archives;
                _receivedDocumentGrid.DataSource = business.ReceivedDocuments;
            }
            if (_focusFollow)
            {
                _recordsTabs.SelectedIndex = 0;
                _followContent.Focus();
            }
            // Runs only if the dialog is still open after all the loads above.
            if (detailOpened != null && !IsDisposed) await detailOpened();
            // Waits for every thumbnail, so an error while loading one also reaches the warning
            // below.
            await Task.WhenAll(tilePaths);
        }
        catch (Exception ex) { MainForm.Warn("加载详情", ex.Message); }
    }

    /// <summary>
    /// Rebuilds the timeline from scratch: follow records first, then follow plans, then a
    /// placeholder if both lists are empty. The follow grid is rebound to a list of the same
    /// records. Exceptions are not caught here; every caller catches them.
    /// </summary>
    private async Task LoadFollowsAsync()
    {
        var follows = await _api.GetCustomerFollowsAsync(_customerId);
        _followGrid.DataSource = follows.ToList();
        _timeline.Controls.Clear();
        foreach (var item in follows)
        {
            // Cards are sized from the timeline's current width, never narrower than 250. A
            // timeline 400 wide gives cards 378 wide.
            var row = new CustomerDetailCardPanel
            {
                Width = Math.Max(250, _timeline.ClientSize.Width - 22),
                Height = 76,
                Padding = new(12, 6, 12, 6),
                Margin = new(2, 2, 2, 7),
                CornerRadius = 10,
                BackColor = Color.FromArgb(243, 248, 255),
                BorderColor = Color.FromArgb(232, 240, 251)
            };
            var header = new Label
            {
                Text = $"▣ {item.OperatorName} · {item.FollowTime}",
                Dock = DockStyle.Top,
                Height = 24,
                ForeColor = Color.FromArgb(70, 99, 145),
                Font = new("微软雅黑", 8.5F, FontStyle.Bold)
            };
            var content = new Label
            {
                Text = item.Content,
                Dock = DockStyle.Fill,
                AutoEllipsis = true,
                ForeColor = Color.FromArgb(63, 83, 114),
                Font = new("微软雅黑", 9)
            };
            // Content is added before the header, so the header docks to the top first and the
            // content fills the space under it.
            row.Controls.Add(content);
            row.Controls.Add(header);
            _timeline.Controls.Add(row);
        }
        var plans = await _api.GetCustomerFollowPlansAsync(_customerId);
        foreach (var plan in plans)
        {
            // Pending plans, with status 待跟进, get a light blue card and a complete button. All
            // other plans get a grey card and no button.
            var row = new CustomerDetailCardPanel
            {
                Width = Math.Max(250, _timeline.ClientSize.Width - 22),
                Height = 76,
                Padding = new(12, 6, 12, 6),
                Margin = new(2, 2, 2, 7),
                CornerRadius = 10,
                BackColor = plan.Status == "待跟进" ? Color.FromArgb(239, 246, 255) : Color.FromArgb(249, 250, 252),
                BorderColor = Color.FromArgb(232, 240, 251)
            };
            var header = new Label
            {
                Text = $"◷ {plan.FollowAt} · {plan.Status}",
                Dock = DockStyle.Top,
                Height = 24,
                ForeColor = Color.FromArgb(37, 99, 235),
                Font = new("微软雅黑", 8.5F, FontStyle.Bold)
            };
            // Shows the title alone when the note is blank, otherwise the title and note. It is
            // placed by hand and is 112 pixels narrower than the card to stay clear of the button.
            // In a card 378 wide it is 266 wide, and the button starts at 300.
            var content = new Label
            {
                Text = string.IsNullOrWhiteSpace(plan.Note) ? plan.Title : $"{plan.Title} · {plan.Note}",
                Left = 10,
                Top = 30,
                Width = row.Width - 112,
                Height = 28,
                AutoEllipsis = true
            };
            row.Controls.Add(content);
            row.Controls.Add(header);
            if (plan.Status == "待跟进")
            {
                var complete = new Button { Text = "完成", Width = 62, Height = 26, Left = row.Width - 78, Top = 28, Anchor = AnchorStyles.Top | AnchorStyles.Right };
                // Completes the plan, then rebuilds the whole timeline, so this card is replaced
                // by a fresh one.
                complete.Click += async (_, _) =>
                {
                    try { await _api.CompleteCustomerFollowPlanAsync(_customerId, plan.Id); await LoadFollowsAsync(); }
                    catch (Exception ex) { MainForm.Warn("完成计划失败", ex.Message); }
                };
                row.Controls.Add(complete);
            }
            _timeline.Controls.Add(row);
        }
        if (follows.Count == 0 && plans.Count == 0)
        {
            _timeline.Controls.Add(new Label { Text = "暂无关系线索", Width = Math.Max(250, _timeline.ClientSize.Width - 22), Height = 72, Padding = new(12), ForeColor = Color.FromArgb(135, 155, 185), TextAlign = ContentAlignment.MiddleCenter });
        }
    }

    /// <summary>
    /// Asks for a title, note and time in a small modal form, with the time defaulting to this
    /// moment tomorrow. Only the 创建 button returns OK, so closing the form any other way sends
    /// nothing. On success the timeline is rebuilt.
    /// </summary>
    internal async Task AddFollowPlanAsync()
    {
        using var form = new Form { Text = "建立跟进计划", StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, ClientSize = new(430, 220), MaximizeBox = false, MinimizeBox = false, Font = Font };
        var title = new TextBox { Left = 130, Top = 24, Width = 270, PlaceholderText = "请输入计划标题" };
        var content = new TextBox { Left = 130, Top = 66, Width = 270, Height = 54, Multiline = true, PlaceholderText = "请输入备注" };
        var time = new DateTimePicker { Left = 130, Top = 132, Width = 270, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd HH:mm", ShowUpDown = true, Value = DateTime.Now.AddDays(1) };
        form.Controls.AddRange([
            new Label { Text = "计划标题", Left = 24, Top = 28, AutoSize = true },
            title,
            new Label { Text = "备注", Left = 24, Top = 72, AutoSize = true },
            content,
            new Label { Text = "跟进时间", Left = 24, Top = 136, AutoSize = true },
            time
        ]);
        var confirm = new Button { Text = "创建", Left = 304, Top = 174, Width = 96, Height = 32, DialogResult = DialogResult.OK };
        form.Controls.Add(confirm);
        form.AcceptButton = confirm;
        if (form.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            await _api.AddCustomerFollowPlanAsync(_customerId, title.Text, content.Text, time.Value);
            await LoadFollowsAsync();
        }
        catch (Exception ex)
        {
            MainForm.Warn("建立跟进计划失败", ex.Message);
        }
    }

    /// <summary>
    /// Blank or whitespace input is ignored. The trimmed text is sent, and the box is cleared only
    /// after the save succeeds, so a failed save keeps what was typed.
    /// </summary>
    private async Task SaveFollowAsync()
    {
        if (string.IsNullOrWhiteSpace(_followContent.Text)) return;
        try
        {
            await _api.AddCustomerFollowAsync(_customerId, _followContent.Text.Trim());
            _followContent.Clear();
            await LoadFollowsAsync();
        }
        catch (Exception ex) { MainForm.Warn("保存跟进", ex.Message); }
    }

    /// <summary>
    /// Makes a read-only grid with single full-row selection that shows only the given columns,
    /// each filling the width and not sortable. Its formatting handler rewrites amounts, flags and
    /// statuses for display; the bound values stay unchanged.
    /// </summary>
    private static DataGridView Grid(params (string Property, string Header)[] columns)
    {
        var grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            RowHeadersVisible = false,
            AutoGenerateColumns = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            EnableHeadersVisualStyles = false,
            GridColor = Color.FromArgb(230, 237, 248),
            CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal,
            ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None,
            RowTemplate = { Height = 64 },
            ColumnHeadersHeight = 52,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing
        };
        grid.DefaultCellStyle = new()
        {
            BackColor = Color.White,
            ForeColor = Color.FromArgb(38, 58, 91),
            SelectionBackColor = Color.FromArgb(239, 246, 255),
            SelectionForeColor = Color.FromArgb(30, 64, 115),
            Font = new("微软雅黑", 10),
            Padding = new(10, 4, 10, 4),
            WrapMode = DataGridViewTriState.True
        };
        grid.AlternatingRowsDefaultCellStyle = new()
        {
            BackColor = Color.FromArgb(250, 252, 255)
        };
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(237, 245, 255);
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(40, 69, 112);
        grid.ColumnHeadersDefaultCellStyle.Font = new("微软雅黑", 10, FontStyle.Bold);
        grid.ColumnHeadersDefaultCellStyle.Padding = new(10, 0, 8, 0);
        grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(237, 245, 255);
        foreach (var (property, header) in columns)
        {
            grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = property,
                HeaderText = header,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
        }
        grid.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.Value == null) return;
            // Matching is by property name alone, since nameof yields only the name. A check
            // written against one record type therefore applies to any grid with a column of that
            // name.
            string field = grid.Columns[e.ColumnIndex].DataPropertyName!;
            // Numeric text in an Amount column is shown with two decimals; 1234.5 becomes
            // ¥1,234.50 under a culture with comma grouping.
            if (field == nameof(CustomerOrderRecord.Amount) && decimal.TryParse(Convert.ToString(e.Value), out var amount))
                e.Value = $"¥{amount:N2}";
            if (field == nameof(CustomerTicketRecord.Status)) e.Value = Convert.ToString(e.Value) switch { "已完成" => "● 已完成", "处理中" => "● 处理中", "待处理" => "● 待处理", var value => value };
            if (field == nameof(CustomerPaymentRecord.Amount) && decimal.TryParse(Convert.ToString(e.Value), out var payment))
                e.Value = $"¥{payment:N2}";
            // HasFile booleans are shown as 有附件 or 无附件.
            if (field == nameof(CustomerReceivedDocumentRecord.HasFile))
                e.Value = Convert.ToBoolean(e.Value) ? "有附件" : "无附件";
            if (field == nameof(CustomerTicketRecord.Status)) e.Value = Convert.ToString(e.Value) switch { "待处理" => "待接收", "处理中" => "待下单", var value => value };
            if (field == nameof(CustomerTicketRecord.Status)) e.Value = Convert.ToString(e.Value) switch { "已完成" => "完成", "处理中" => "办理中", var value => value };
            if (field == nameof(CustomerArchiveRecord.Status)) e.Value = Convert.ToString(e.Value) switch { "正常" => "正常", "暂停" => "暂停", "结束" => "结束", var value => value };
            // Archive categories are shortened: 机构档案 becomes 企业 and 个人档案 becomes 个人; other values
            // pass through unchanged.
            if (field == nameof(CustomerArchiveRecord.Category)) e.Value = Convert.ToString(e.Value) switch { "机构档案" => "企业", "个人档案" => "个人", var value => value };
            string text = Convert.ToString(e.Value) ?? string.Empty;
            // Status-like columns get a badge style: red tones if the shown text contains any of
            // 撤, 终, 驳, 异 or 停, green otherwise. For example, 已停用 shows red and 正常 shows green.
            if (field.EndsWith("Status", StringComparison.Ordinal) || field == nameof(CustomerReceivedDocumentRecord.HasFile))
            {
                bool muted = text.Contains("撤", StringComparison.Ordinal) || text.Contains("终", StringComparison.Ordinal)
                    || text.Contains("驳", StringComparison.Ordinal) || text.Contains("异", StringComparison.Ordinal) || text.Contains("停", StringComparison.Ordinal);
                e.CellStyle.ForeColor = muted ? Color.FromArgb(180, 83, 76) : Color.FromArgb(12, 142, 112);
                e.CellStyle.Font = new("微软雅黑", 9.5F, FontStyle.Bold);
                e.CellStyle.BackColor = muted ? Color.FromArgb(255, 246, 245) : Color.FromArgb(239, 250, 247);
            }
            // Any column whose property name ends with Amount is drawn bold in dark blue.
            if (field.EndsWith(nameof(CustomerOrderRecord.Amount), StringComparison.Ordinal))
            {
                e.CellStyle.ForeColor = Color.FromArgb(30, 79, 150);
                e.CellStyle.Font = new("微软雅黑", 10, FontStyle.Bold);
            }
        };
        return grid;
    }

    /// <summary>
    /// Fetches the archive fresh and shows its fields in a plain message box. A null result gets a
    /// warning saying the archive no longer exists.
    /// </summary>
    private async Task ShowArchiveDetailAsync(long archiveId)
    {
        try
        {
            var archive = await _api.GetCustomerArchiveDetailAsync(_customerId, archiveId);
            if (archive is null)
            {
                MainForm.Warn("查看档案", "档案数据已不存在，请刷新后重试。");
                return;
            }

            // The two prices use zh-CN formatting whatever the machine's culture, so 1500 shows as
            // 1,500.00. Blank values show as -.
            var culture = CultureInfo.GetCultureInfo("zh-CN");
            var metadataLines = new (string Label, string Value)[]
            {
                ("档案名称", archive.Name), ("档案编号", archive.ArchiveNumber), ("档案类型", archive.Category),
                ("档案状态", archive.Status), ("公中号", archive.Number), ("业务类型", archive.Type),
                ("联系人", archive.ContactPerson), ("管理人", archive.ManagerName), ("销售", archive.Salesman),
                ("所属项目", archive.OrderId), ("归档日期", archive.CreateDate), ("审核金额", archive.ActualPrice.ToString("N2", culture)),
                ("成本金额", archive.CostPrice.ToString("N2", culture))
            };
            var metadata = string.Join(Environment.NewLine, metadataLines.Select(item => item.Label + "：" + (string.IsNullOrWhiteSpace(item.Value) ? "-" : item.Value)));
            MessageBox.Show(this, metadata, $"档案信息 · {archive.Name}", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            MainForm.Warn("查看档案", ex.Message);
        }
    }

    /// <summary>
    /// Shows the record's fields, with - for blanks. The box offers Yes and No only when HasFile is
    /// true; Yes downloads the file and opens it with the shell.
    /// </summary>
    private async Task ShowReceivedDocumentAsync(CustomerReceivedDocumentRecord document)
    {
        string message =
            $"标题：{(string.IsNullOrWhiteSpace(document.Title) ? "-" : document.Title)}{Environment.NewLine}" +
            $"中文名称：{(string.IsNullOrWhiteSpace(document.TrademarkName) ? "-" : document.TrademarkName)}{Environment.NewLine}" +
            $"申请号：{(string.IsNullOrWhiteSpace(document.ApplicationNumber) ? "-" : document.ApplicationNumber)}{Environment.NewLine}" +
            $"文件类型：{(string.IsNullOrWhiteSpace(document.DocumentType) ? "-" : document.DocumentType)}{Environment.NewLine}" +
            $"日期：{(string.IsNullOrWhiteSpace(document.Date) ? "-" : document.Date)}{Environment.NewLine}" +
            $"附件：{(string.IsNullOrWhiteSpace(document.FileName) ? (document.HasFile ? "有附件" : "无附件") : document.FileName)}";
        var result = MessageBox.Show(this, message, document.Title,
            document.HasFile ? MessageBoxButtons.YesNo : MessageBoxButtons.OK,
            MessageBoxIcon.Information, MessageBoxDefaultButton.Button1);
        if (!document.HasFile || result != DialogResult.Yes) return;
        try
        {
            string path = await _api.DownloadCustomerReceivedDocumentAsync(_customerId, document.Id, document.FileName);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MainForm.Warn("查看文件", ex.Message);
        }
    }

    /// <summary>
    /// Width depends on the text: 106 for 记录跟进, 150 for 建立跟进计划 and 108 for anything else, all 36
    /// high. Hovering lightens the back colour slightly.
    /// </summary>
    private static Button Button(string text, Color back, Color fore) => new()
    {
        Text = text,
        Size = new(text == "记录跟进" ? 106 : (text == "建立跟进计划" ? 150 : 108), 36),
        BackColor = back,
        ForeColor = fore,
        FlatStyle = FlatStyle.Flat,
        Font = new("微软雅黑", 9, FontStyle.Bold),
        Cursor = Cursors.Hand,
        FlatAppearance = { BorderSize = 0, MouseOverBackColor = ControlPaint.Light(back, .08F) }
    };

    /// <summary>The quick-follow box, for the list page to focus or prefill.</summary>
    internal TextBox FollowContent => _followContent;
}
