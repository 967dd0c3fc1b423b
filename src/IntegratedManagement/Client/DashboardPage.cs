using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

using D = System.Windows.Forms.AnchorStyles;

internal sealed partial class DashboardPage : UserControl
{
    /// <summary>
    /// Service client kept for the page's data methods; the constructor only stores it.
    /// </summary>
    readonly ClientApi _api;
    readonly ClientUser _user;
    /// <summary>
    /// Navigation callback taking a route string; the activity list uses it when an item has a
    /// route.
    /// </summary>
    readonly Func<string, Task> _openRoute;
    readonly Func<DashboardItem, Task> _openTodo;
    /// <summary>
    /// Optional hook, null when the caller passed nothing, so any use must tolerate its absence.
    /// </summary>
    readonly Action<DashboardNotifications, long>? _notificationsLoaded;
    bool _showAllTodos;
    bool _openingTodo;

    /// <summary>
    /// Big-number labels for the five stat cards, each produced by the Value factory so they share
    /// one style.
    /// </summary>
    readonly Label _newCustomers = Value(), _orders = Value(), _revenue = Value(), _completion = Value(), _todos = Value();
    readonly Label _revenueTrend = new(), _customerTrend = new(), _orderTrend = new(), _completionTrend = new(), _todoTrend = new();
    readonly Label _updated = new();
    readonly Button _refresh = new(), _period = new();
    DateTime _selectedPeriod = DateTime.Today;
    readonly FlowLayoutPanel _trendTabs = new(), _trendModeTabs = new();
    readonly DashboardChart _chart = new();
    /// <summary>
    /// Starts on the "月" mode, matching the first tab added to _trendModeTabs.
    /// </summary>
    string _trendMode = "月";
    readonly ListBox _todoList = new(), _activityList = new(), _announcementList = new();
    readonly Label _emptyTodos = new();
    readonly Panel _schedulePanel = new();
    readonly FlowLayoutPanel _scheduleDays = new(), _schedulePreview = new();
    /// <summary>
    /// These start as empty collections rather than null, so draw and render code has something to
    /// read before the first load completes.
    /// </summary>
    IReadOnlyList<DashboardSchedule> _schedules = Array.Empty<DashboardSchedule>();
    IReadOnlyList<DashboardAnnouncement> _announcements = Array.Empty<DashboardAnnouncement>();
    DashboardOverview _overview = new();
    IReadOnlyList<DashboardItem> _todoItems = Array.Empty<DashboardItem>();

    /// <summary>
    /// Builds the whole home-screen layout in code. openPath and openNotification navigate elsewhere,
    /// and finishLoading may be null.
    /// </summary>
    public DashboardPage(ClientApi api, ClientUser user, Func<string, Task> openPath, Func<DashboardItem, Task> openNotification, Action<DashboardNotifications, long>? finishLoading = null)
    {
        _api = api;
        _user = user;
        _openRoute = openPath;
        _openTodo = openNotification;
        _notificationsLoaded = finishLoading;
        BackColor = Color.FromArgb(239, 244, 251);
        AutoScroll = true;
        // Falls back to the login name when the real name is null, empty or whitespace, so the
        // greeting never shows a blank name.
        string name = string.IsNullOrWhiteSpace(user.RealName) ? user.Username : user.RealName!;
        var welcome = new Panel { Location = new Point(0, 0), Size = new Size(1000, 72), Anchor = D.Top | D.Left | D.Right, BackColor = Color.Transparent };
        var title = new Label { Text = "欢迎回来，" + name + " 👋", Location = new Point(0, 3), AutoSize = true, Font = new Font(Thm.FontBold, 17f, FontStyle.Bold), ForeColor = Color.FromArgb(35, 48, 73) };
        var subtitle = new Label { Text = "今天是元中地产 CRM 的业务概览，让我们高效开启新的一天。", Location = new Point(1, 42), AutoSize = true, ForeColor = Color.FromArgb(119, 135, 160) };
        var date = new Label { Text = DateTime.Today.ToString("yyyy年MM月dd日 dddd"), Location = new Point(520, 26), AutoSize = true, Anchor = D.Top | D.Right, ForeColor = Color.FromArgb(111, 129, 157) };
        // Initial caption uses today's date; _selectedPeriod also starts at today, so the two
        // agree until the picker changes them.
        _period.Text = "本月 " + DateTime.Today.ToString("yyyy.MM.dd");
        _period.Font = new Font(Thm.FontBold, 9f, FontStyle.Bold);
        _period.FlatStyle = FlatStyle.Flat;
        _period.BackColor = Color.White;
        _period.ForeColor = Color.FromArgb(73, 88, 113);
        _period.FlatAppearance.BorderColor = Color.FromArgb(225, 232, 243);
        _period.Location = new Point(680, 15);
        _period.Size = new Size(178, 34);
        _period.Anchor = D.Top | D.Right;
        // Picker setup runs before the click handler is attached, so the button never opens an
        // unconfigured picker.
        ConfigurePeriodPicker();
        _period.Click += async (_, _) => await OpenPeriodPickerAsync();

        _refresh.Text = "⟳  刷新看板";
        _refresh.Location = new Point(886, 15);
        _refresh.Size = new Size(96, 34);
        _refresh.Anchor = D.Top | D.Right;
        _refresh.FlatStyle = FlatStyle.Flat;
        _refresh.FlatAppearance.BorderSize = 0;
        _refresh.BackColor = Color.FromArgb(48, 113, 244);
        _refresh.ForeColor = Color.White;
        _refresh.Click += async (_, _) => await RefreshAsync();
        welcome.Controls.AddRange(new Control[] { title, subtitle, date, _period, _refresh });

        // Five columns at 20% each split the stats row evenly; at 1000 pixels wide, each card gets
        // 200.
        var stats = new TableLayoutPanel { Location = new Point(0, 82), Size = new Size(1000, 145), Anchor = D.Top | D.Left | D.Right, ColumnCount = 5, RowCount = 1, BackColor = Color.Transparent, Margin = Padding.Empty };
        stats.ColumnStyles.Clear();
        for (int i = 0; i < 5; i++) stats.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
        // Each Stat call fills one column, 0 through 4, pairing a value label with its trend label
        // and colours.
        stats.Controls.Add(Stat("收入统计", _revenue, _revenueTrend, "本月累计实收", Color.FromArgb(255, 239, 232), Color.FromArgb(255, 125, 78)), 0, 0);
        stats.Controls.Add(Stat("新增客户", _newCustomers, _customerTrend, "选定周期内新增", Color.FromArgb(255, 245, 224), Color.FromArgb(231, 157, 20)), 1, 0);
        stats.Controls.Add(Stat("新增订单", _orders, _orderTrend, "客户业务记录", Color.FromArgb(239, 235, 255), Color.FromArgb(122, 94, 250)), 2, 0);
        stats.Controls.Add(Stat("新增回款", _completion, _completionTrend, "已确认回款记录", Color.FromArgb(228, 247, 237), Color.FromArgb(39, 177, 108)), 3, 0);
        stats.Controls.Add(Stat("待办事项", _todos, _todoTrend, "我的+公共", Color.FromArgb(255, 232, 247), Color.FromArgb(220, 70, 171)), 4, 0);

        var chartPanel = new Panel { Location = new Point(0, 243), Size = new Size(760, 395), Anchor = D.Top | D.Left | D.Right, BackColor = Color.Transparent, Padding = new Padding(0) };
        // Only some corners are passed as true to RoundPanel, so the chart card is not rounded on
        // every side.
        chartPanel.Paint += (_, e) => RoundPanel(chartPanel, e.Graphics, Color.White, 14, false, false, true, true);
        var chartTitle = new Label { Text = "收入与回款趋势", Location = new Point(20, 18), AutoSize = true, Font = new Font(Thm.FontBold, 11f, FontStyle.Bold), ForeColor = Color.FromArgb(40, 52, 74) };
        _trendModeTabs.Location = new Point(112, 13);
        _trendModeTabs.Size = new Size(122, 36);
        _trendModeTabs.Anchor = D.Top | D.Left;
        _trendModeTabs.WrapContents = false;
        _trendModeTabs.FlowDirection = FlowDirection.LeftToRight;
        _trendModeTabs.BackColor = Color.Transparent;
        Tab("月", "月", 58);
        Tab("周", "周", 58);
        _trendTabs.Location = new Point(250, 13);
        _trendTabs.Size = new Size(490, 36);
        _trendTabs.Anchor = D.Top | D.Right;
        _trendTabs.WrapContents = false;
        _trendTabs.FlowDirection = FlowDirection.LeftToRight;
        _trendTabs.BackColor = Color.Transparent;
        // Four metric tabs. Index 3 gets a 104-pixel button against 82 for the rest, and index 0
        // starts in the blue selected style.
        string[] names = { "收入统计", "新增客户", "电话数量", "新增回款" };
        for (int t = 0; t < names.Length; t++)
        {
            // Copies the loop counter into a per-iteration local; the click lambda would otherwise
            // capture the shared t and see its final value.
            int index = t;
            var tab = new Button { Text = names[index], Size = new Size(index == 3 ? 104 : 82, 31), Margin = new Padding(2), FlatStyle = FlatStyle.Flat, BackColor = index == 0 ? Color.FromArgb(48, 113, 244) : Color.White, ForeColor = index == 0 ? Color.White : Color.FromArgb(105, 122, 151), Font = new Font(Thm.FontBold, 8f) };
            tab.FlatAppearance.BorderColor = Color.FromArgb(224, 232, 245);
            tab.Click += (_, _) => { SetTrend(index); Refresh(); };
            _trendTabs.Controls.Add(tab);
        }
        _chart.Location = new Point(10, 55);
        _chart.Size = new Size(740, 325);
        _chart.Anchor = D.Top | D.Bottom | D.Left | D.Right;
        chartPanel.Controls.AddRange(new Control[] { chartTitle, _trendModeTabs, _trendTabs, _chart });

        var rightRail = new Panel { Location = new Point(780, 0), Size = new Size(270, 920), Anchor = D.Top | D.Right, BackColor = Color.Transparent };
        var announcementCard = new Panel { Location = new Point(0, 0), Size = new Size(270, 286), BackColor = Color.Transparent, Padding = new Padding(12) };
        announcementCard.Paint += (_, e) => Round(announcementCard.ClientRectangle, e.Graphics, Color.White, 14);
        var announcementTitle = new Label { Text = "公告", Location = new Point(18, 14), AutoSize = true, Font = new Font(Thm.FontBold, 10f, FontStyle.Bold), ForeColor = Color.FromArgb(43, 55, 78) };
        var announcementSurface = new Panel { Location = new Point(12, 50), Size = new Size(246, 222), BackColor = Color.Transparent, Padding = new Padding(12) };
        announcementSurface.Paint += (_, e) => Round(announcementSurface.ClientRectangle, e.Graphics, Color.White, 12);
        _announcementList.Location = new Point(8, 8);
        _announcementList.Size = new Size(230, 204);
        _announcementList.BorderStyle = BorderStyle.None;
        _announcementList.Font = new Font(Thm.FontBold, 9f);
        _announcementList.DrawMode = DrawMode.OwnerDrawFixed;
        // An item height of 188 inside a 204-pixel-high list means about one announcement is fully
        // visible at a time.
        _announcementList.ItemHeight = 188;
        _announcementList.DrawItem += DrawAnnouncementItem;
        _announcementList.DoubleClick += async (_, _) => await ShowAnnouncementDetailAsync();
        announcementSurface.Controls.Add(_announcementList);
        announcementCard.Controls.AddRange(new Control[] { announcementTitle, announcementSurface });
        var shortcuts = new Panel { Location = new Point(0, 304), Size = new Size(270, 202), BackColor = Color.Transparent, Padding = new Padding(14) };
        shortcuts.Paint += (_, e) => Round(shortcuts.ClientRectangle, e.Graphics, Color.White, 14);
        shortcuts.Controls.Add(new Label { Text = "效率工具", Location = new Point(18, 14), AutoSize = true, Font = new Font(Thm.FontBold, 10f, FontStyle.Bold), ForeColor = Color.FromArgb(43, 55, 78) });
        var grid = new TableLayoutPanel { Location = new Point(12, 45), Size = new Size(246, 145), ColumnCount = 2, RowCount = 3, BackColor = Color.Transparent };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        for (int r = 0; r < 3; r++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 33.333332f));
        var tools = DocumentToolboxDialog.Tools;
        for (int x = 0; x < tools.Length; x++)
        {
            var entry = tools[x];
            var h = Quick(entry.Title, entry.Glyph, entry.Soft);
            h.Click += async (_, _) => await OpenDocumentToolAsync(entry);
            // Fills the two-column grid left to right, then down: tool 0 goes to (0,0), tool 1 to
            // (1,0), tool 2 to (0,1) and tool 5 to (1,2).
            grid.Controls.Add(h, x % 2, x / 2);
        }
        shortcuts.Controls.Add(grid);
        var todo = CreatePanel("我的待办", _todoList, new Point(0, 654), new Size(495, 210));
        var todoFilter = ReferenceUi.Button("全部", false, 88);
        todoFilter.Height = 27;
        todoFilter.Location = new Point(todo.Width - todoFilter.Width - 14, 10);
        todoFilter.Anchor = D.Top | D.Right;
        // The caption names the mode a click will switch to, not the current one.
        // RenderPersonalTodos then redraws from _todoItems.
        todoFilter.Click += (_, _) => { _showAllTodos = !_showAllTodos; todoFilter.Text = _showAllTodos ? "首批" : "全部"; RenderPersonalTodos(); };
        todo.Controls.Add(todoFilter);
        _emptyTodos.Text = "暂无待办";
        _emptyTodos.TextAlign = ContentAlignment.MiddleCenter;
        _emptyTodos.BackColor = Color.White;
        _emptyTodos.ForeColor = ReferenceUi.Muted;
        // The placeholder copies the list's bounds and anchor so it sits exactly over the list.
        // The page starts with the placeholder in front and the list hidden.
        _emptyTodos.Bounds = _todoList.Bounds;
        _emptyTodos.Anchor = _todoList.Anchor;
        todo.Controls.Add(_emptyTodos);
        _emptyTodos.BringToFront();
        _todoList.Visible = false;
        _todoList.Cursor = Cursors.Hand;
        _todoList.MouseClick += async (_, e) =>
        {
            // Drops clicks while an earlier open is still in progress.
            if (_openingTodo) return;

            // IndexFromPoint returns -1 when the click misses every item. The bound check against
            // _todoItems also covers the list showing more rows than the stored items.
            int raw = _todoList.IndexFromPoint(e.Location);
            var item = raw >= 0 && raw < _todoItems.Count ? _todoItems[raw] : null;
            if (item == null) return;
            // An item without a route is reported to the user instead of being passed to the
            // callback.
            if (item.Route == null)
            {
                MessageBox.Show("这条待办暂无可打开的记录", "待办事项", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            _openingTodo = true;
            try { await _openTodo(item); }
            finally { await Task.Delay(150); _openingTodo = false; }
        };
        _todoList.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            // The key press is suppressed only when OpenSelectedTodoAsync reports that it handled
            // the item; otherwise Enter keeps its default behaviour.
            if (await OpenSelectedTodoAsync()) e.SuppressKeyPress = true;
        };
        _todoList.DrawMode = DrawMode.OwnerDrawFixed;
        _todoList.ItemHeight = 42;
        _todoList.DrawItem += DrawTodoItem;
        var activity = CreatePanel("最近客户跟进", _activityList, new Point(515, 654), new Size(495, 210));
        _activityList.DrawMode = DrawMode.OwnerDrawFixed;
        _activityList.ItemHeight = 42;
        _activityList.DrawItem += DrawActivityItem;
        _activityList.Cursor = Cursors.Hand;
        _activityList.MouseClick += async (_, e) =>
        {
            if (_openingTodo) return;
            int raw = _activityList.IndexFromPoint(e.Location);
            // Activity items are read from the list's Tag, which must hold a List<DashboardItem>.
            // With any other Tag value, or an out-of-range index, the click does nothing.
            var item = raw >= 0 && _activityList.Tag is List<DashboardItem> items && raw < items.Count ? items[raw] : null;
            if (item?.Route != null) { _openingTodo = true; try { await _openRoute(item.Route); } finally { await Task.Delay(150); _openingTodo = false; } }
        };
        _activityList.KeyDown += async (_, e) =>
        {
            if (e.KeyCode != Keys.Enter || _openingTodo) return;
            int selected = _activityList.SelectedIndex;
            var item = selected >= 0 && _activityList.Tag is List<DashboardItem> items && selected < items.Count ? items[selected] : null;
            // Suppresses Enter and takes the shared guard only when there is a route to open,
            // using the same 150 ms release as a mouse click.
            if (item?.Route != null) { e.SuppressKeyPress = true; _openingTodo = true; try { await _openRoute(item.Route); } finally { await Task.Delay(150); _openingTodo = false; } }
        };

        _schedulePanel.Location = new Point(0, 522);
        _schedulePanel.Size = new Size(270, 370);
        _schedulePanel.BackColor = Color.Transparent;
        // The schedule card rounds the whole panel with one 14-pixel radius, like the other
        // right-rail cards.
        _schedulePanel.Paint += (_, e) => Round(_schedulePanel, e.Graphics, Color.White, 14);
        _schedulePanel.Controls.Add(new Label { Text = "本周日程", Location = new Point(18, 14), AutoSize = true, Font = new Font(Thm.FontBold, 11f, FontStyle.Bold), ForeColor = Color.FromArgb(55, 66, 85) });
        _schedulePanel.Controls.Add(new Label { Text = "早会安排、营销活动和会议安排", Location = new Point(18, 41), Size = new Size(232, 31), ForeColor = Color.FromArgb(119, 135, 160), Font = new Font(Thm.FontBold, 8f) });
        _scheduleDays.Location = new Point(12, 76);
        _scheduleDays.Size = new Size(246, 80);
        _scheduleDays.WrapContents = false;
        _scheduleDays.FlowDirection = FlowDirection.LeftToRight;
        _scheduleDays.BackColor = Color.Transparent;
        _schedulePreview.Location = new Point(12, 158);
        _schedulePreview.Size = new Size(246, 158);
        _schedulePreview.FlowDirection = FlowDirection.TopDown;
        _schedulePreview.WrapContents = false;
        _schedulePreview.AutoScroll = true;
        _schedulePreview.BackColor = Color.Transparent;
        var viewSchedule = new Button { Text = "本周日程", Location = new Point(12, 324), Size = new Size(246, 36), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(236, 245, 255), ForeColor = Color.FromArgb(48, 113, 244), Font = new Font(Thm.FontBold, 9f, FontStyle.Bold) };
        viewSchedule.FlatAppearance.BorderColor = Color.FromArgb(186, 218, 255);
        viewSchedule.Click += async (_, _) => await ShowScheduleDetailAsync();
        _schedulePanel.Controls.AddRange(new Control[] { _scheduleDays, _schedulePreview, viewSchedule });

        // Only users whose RoleId is 1 get the add, edit and delete buttons on the announcement
        // card; everyone else sees a read-only list.
        if (user.RoleId is 1)
        {
            // Right-to-left flow places the first button added ("+") at the far right.
            var publish = new FlowLayoutPanel { Location = new Point(112, 8), Size = new Size(140, 30), Anchor = D.Top | D.Right, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            var add = new Button { Text = "+", Size = new Size(32, 26), Margin = new Padding(2) };
            var edit = new Button { Text = "编辑", Size = new Size(32, 26), Margin = new Padding(2) };
            var remove = new Button { Text = "删", Size = new Size(32, 26), Margin = new Padding(2), ForeColor = Color.FromArgb(48, 113, 244) };
            add.Click += async (_, _) => await PublishAnnouncementAsync();
            edit.Click += async (_, _) => await EditSelectedAnnouncementAsync();
            remove.Click += async (_, _) => await DeleteSelectedAnnouncementAsync();
            publish.Controls.AddRange(new Control[] { add, edit, remove });
            announcementCard.Controls.Add(publish);
        }

        // Starts blank until the page's data code fills it in.
        _updated.Text = string.Empty;
        _updated.Location = new Point(2, 880);
        _updated.AutoSize = true;
        _updated.ForeColor = Color.FromArgb(149, 158, 172);

        Controls.AddRange(new Control[] { welcome, stats, chartPanel, rightRail, todo, activity, _updated });
        rightRail.Controls.AddRange(new Control[] { announcementCard, shortcuts, _schedulePanel });
        Resize += (_, _) => { _chart.Width = chartPanel.Width - 24; stats.Width = welcome.Width = Math.Min(1000, Math.Max(600, ClientSize.Width - 44)); rightRail.Location = new Point(Width - 22 - rightRail.Width, 0); chartPanel.Width = rightRail.Left - chartPanel.Left - 24; todo.Width = (chartPanel.Width - 20) / 2; activity.Location = new Point(todo.Right + 20, todo.Top); activity.Width = chartPanel.Width - todo.Width - 20; _emptyTodos.Bounds = _todoList.Bounds; _updated.Location = new Point(2, todo.Bottom + 12); };
        PerformLayout();
        // Runs the resize logic once now, because no Resize event has fired yet and the rail and
        // chart would otherwise keep their design-time positions.
        OnResize(EventArgs.Empty);
    }
}
