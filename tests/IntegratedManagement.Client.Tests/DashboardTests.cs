/*
 * Drives DashboardPage and DocumentToolboxDialog as a user would and compares what they show with
 * what ClientApi reads from the same StandInServer. DashUi runs each test body on one UI thread
 * started at module load. It answers the modal dialogs a click opens by polling the open forms
 * with a timer, and it reaches private fields and methods by reflection. A dialog's answer is
 * registered before the click that opens it, because that click returns only once the dialog
 * closes. After each body, Run closes and disposes the thread's windows, then rethrows any failure
 * from the body or the message loop.
 */
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;

namespace IntegratedManagement.Client.Tests;

/// <summary>
/// The dashboard against the stand-in: the overview of a period with its trend chart, the to-dos,
/// announcements, the schedule calendar and the document toolbox. The page is created with a
/// ClientApi pointed at the stand-in and the arguments MainForm gives it; dialogs are answered as a
/// user would. The tests make windows, so they share the collection of the other window tests and
/// start a stand-in of their own.
/// </summary>
[Collection("WinForms")]
public sealed class DashboardTests(StandInServer server) : IClassFixture<StandInServer>
{
    [Fact]
    public void The_overview_shows_the_figures_and_the_year_and_week_trend_charts_of_the_picked_month() => DashUi.Run(async () =>
    {
        var page = await OpenAsync();

        // The wait ends once _updated starts with 2026-01, which the test takes as the sign that
        // the January load has reached the page.
        DashUi.Field<ReferenceMonthPicker>(page, "_periodPicker").Value = new DateTime(2026, 1, 1);
        await DashUi.Until(() => DashUi.Field<Label>(page, "_updated").Text.StartsWith("2026-01"));

        var api = new ClientApi(server.Url);
        // The expected figures are read directly with the same period arguments: the month feeds
        // the cards and the week chart, the year feeds the month-by-month chart.
        var month = await api.GetDashboardAsync(baa.dvb.lg(), "2026-01");
        var year = await api.GetDashboardAsync(baa.dvb.aty(), "2026");
        Assert.Equal(baa.dvb.GR() + month.Revenue.Value.ToString("0.00"), DashUi.Field<Label>(page, "_revenue").Text);
        Assert.Equal(month.NewCustomers.Value.ToString("0"), DashUi.Field<Label>(page, "_newCustomers").Text);
        Assert.Equal(month.Orders.Value.ToString("0"), DashUi.Field<Label>(page, "_orders").Text);
        Assert.Equal(month.OrderCompletionRate.Value.ToString("0") + baa.dvb.UX(), DashUi.Field<Label>(page, "_completion").Text);
        Assert.Equal($"▲ {month.Revenue.Trend:0.#}%", DashUi.Field<Label>(page, "_revenueTrend").Text);
        Assert.True(month.Revenue.Value > 0);
        var chart = DashUi.Field<DashboardChart>(page, "_chart");
        // In 2026 the chart is expected to hold only the months up to today's, for example 5
        // points in May; in any other year it holds all 12.
        Assert.Equal(year.Trend.Take(DateTime.Today.Year == 2026 ? DateTime.Today.Month : 12), chart.Points);
        DashUi.Find<Button>(page, button => button.Text == "新增客户").PerformClick();
        // Clicking the 新增客户 button switches the chart to metric index 1.
        Assert.Equal(1, chart.MetricIndex);
        // The week tab shows the month's own trend.
        DashUi.Find<Button>(page, button => button.Text == "周").PerformClick();
        // The chart is polled because switching to the week tab may finish after the click
        // returns.
        await DashUi.Until(() => chart.Points.SequenceEqual(month.Trend));
    });

    [Fact]
    public void The_to_dos_show_a_first_batch_or_all_and_a_click_opens_one_through_openNotification() => DashUi.Run(async () =>
    {
        var opened = new List<DashboardItem>();
        // The callback only records what the page opens, so the test can check which to-do was
        // handed over.
        var page = await OpenAsync(openNotification: item => { opened.Add(item); return Task.CompletedTask; });
        var notifications = await new ClientApi(server.Url).GetDashboardNotificationsAsync();
        var list = DashUi.Field<ListBox>(page, "_todoList");

        Assert.Equal(notifications.PendingCount.ToString(), DashUi.Field<Label>(page, "_todos").Text);
        // The first batch holds at least one to-do but fewer than all of them, so this passes only
        // if the server holds at least two.
        Assert.InRange(list.Items.Count, 1, notifications.Todos.Count - 1);
        DashUi.Find<Button>(page, button => button.Text == "全部").PerformClick();
        // After 全部 the list holds every to-do in the server's order, compared by id.
        Assert.Equal(notifications.Todos.Select(todo => todo.Id), list.Items.Cast<DashboardItem>().Select(todo => todo.Id));

        // The click is raised at the centre of row 0; opening the to-do completes asynchronously,
        // so the test waits for the callback.
        DashUi.Click(list, 0);
        await DashUi.Until(() => opened.Count == 1);
        Assert.Equal(notifications.Todos[0].Id, opened[0].Id);
    });

    [Fact]
    public void A_to_do_without_a_route_only_says_so() => DashUi.Run(async () =>
    {
        var opened = new List<DashboardItem>();
        var page = await OpenAsync(openNotification: item => { opened.Add(item); return Task.CompletedTask; });
        DashUi.Find<Button>(page, button => button.Text == "全部").PerformClick();
        var list = DashUi.Field<ListBox>(page, "_todoList");
        // The server must hold a to-do with no route, or FindIndex gives -1.
        var index = list.Items.Cast<DashboardItem>().ToList().FindIndex(todo => todo.Route == null);
        var said = DashUi.AnswerMessage(DialogResult.OK);

        DashUi.Click(list, index);

        Assert.Contains("暂无可打开的记录", await said);
        // The pause gives a late open call time to arrive before the test checks that nothing was
        // opened.
        await Task.Delay(300);
        Assert.Empty(opened);
    });

    [Fact]
    public void With_finishLoading_the_page_hands_the_notifications_to_MainForm_and_shows_what_it_hands_back() => DashUi.Run(async () =>
    {
        var handed = new List<DashboardNotifications>();
        var page = await OpenAsync(finishLoading: (notifications, _) => handed.Add(notifications));
        // With finishLoading set, the page keeps its own to-do list hidden until AddNotifications
        // is called.
        Assert.False(DashUi.Field<ListBox>(page, "_todoList").Visible);

        // The first load calls finishLoading exactly once.
        var notifications = Assert.Single(handed);
        page.AddNotifications(notifications.PendingCount, notifications.Todos);

        Assert.True(DashUi.Field<ListBox>(page, "_todoList").Visible);
        Assert.Equal(notifications.PendingCount.ToString(), DashUi.Field<Label>(page, "_todos").Text);
    });

    [Fact]
    public void Processing_a_to_do_marks_it_read_on_the_server_and_opens_it() => DashUi.Run(async () =>
    {
        var opened = new List<DashboardItem>();
        var page = await OpenAsync(openNotification: item => { opened.Add(item); return Task.CompletedTask; });
        var api = new ClientApi(server.Url);
        var todo = (await api.GetDashboardNotificationsAsync()).Todos.First(item => !item.IsRead);

        // ProcessTodoItemAsync is called by reflection with the to-do object read from the server.
        await DashUi.Invoke(page, "ProcessTodoItemAsync", todo);

        // The page marks the very object it was given as read, and the server's next answer agrees
        // with it.
        Assert.True(todo.IsRead);
        Assert.True((await api.GetDashboardNotificationsAsync()).Todos.Single(item => item.Id == todo.Id).IsRead);
        Assert.Equal(todo.Id, Assert.Single(opened).Id);
    });

    [Fact]
    public void Opening_an_announcement_shows_it_and_marks_it_read() => DashUi.Run(async () =>
    {
        var api = new ClientApi(server.Url);
        await api.CreateAnnouncementAsync(new DashboardAnnouncementInput("阅读测试公告", "请阅读"));
        var page = await OpenAsync();
        var list = DashUi.Field<ListBox>(page, "_announcementList");
        // The announcement list holds titles as strings, so the new announcement is selected by
        // its title.
        list.SelectedIndex = list.Items.IndexOf("阅读测试公告");
        var shown = DashUi.AnswerMessage(DialogResult.OK);

        // OnDoubleClick is raised directly, because no real mouse input reaches the list.
        DashUi.Raise(list, "OnDoubleClick", EventArgs.Empty);

        Assert.Contains("请阅读", await shown);
        // Marking as read may finish after the message box closes, so the server is polled until
        // it reports the announcement as read.
        await DashUi.Until(async () => (await api.GetAnnouncementsAsync()).Single(item => item.Title == "阅读测试公告").IsRead);
    });

    [Fact]
    public void An_admin_publishes_edits_and_deletes_an_announcement() => DashUi.Run(async () =>
    {
        var api = new ClientApi(server.Url);
        var page = await OpenAsync();
        var list = DashUi.Field<ListBox>(page, "_announcementList");

        // The answer is set up first, because the + click shows the dialog modally and returns
        // only after the dialog closes.
        DashUi.AnswerAnnouncement("新年安排", "放假通知");
        DashUi.Find<Button>(page, button => button.Text == "+").PerformClick();
        await DashUi.Until(() => list.Items.Contains("新年安排"));
        var created = (await api.GetAnnouncementsAsync()).Single(item => item.Title == "新年安排");
        Assert.Equal("放假通知", created.Content);
        // The author is the user of the default session that OpenAsync uses.
        Assert.Equal("管理员", created.CreatedBy);

        list.SelectedIndex = list.Items.IndexOf("新年安排");
        DashUi.AnswerAnnouncement("新年安排（改）", "放假三天");
        DashUi.Find<Button>(page, button => button.Text == "编辑").PerformClick();
        await DashUi.Until(() => list.Items.Contains("新年安排（改）"));
        Assert.Equal("放假三天", (await api.GetAnnouncementsAsync()).Single(item => item.Id == created.Id).Content);

        list.SelectedIndex = list.Items.IndexOf("新年安排（改）");
        // Deleting asks for confirmation, and answering Yes lets the delete go through.
        _ = DashUi.AnswerMessage(DialogResult.Yes);
        DashUi.Find<Button>(page, button => button.Text == "删").PerformClick();
        await DashUi.Until(() => !list.Items.Contains("新年安排（改）"));
        Assert.DoesNotContain(await api.GetAnnouncementsAsync(), item => item.Id == created.Id);
    });

    [Fact]
    public void An_announcement_without_a_title_is_refused_with_the_servers_message() => DashUi.Run(async () =>
    {
        var page = await OpenAsync();
        var before = (await new ClientApi(server.Url).GetAnnouncementsAsync()).Count;
        // A title of one space is sent and the server refuses it; the page shows the server's
        // message, and the count taken before and after proves nothing was added.
        DashUi.AnswerAnnouncement(" ", "无标题");
        var said = DashUi.AnswerMessage(DialogResult.OK);

        DashUi.Find<Button>(page, button => button.Text == "+").PerformClick();

        Assert.Contains("title is required", await said);
        Assert.Equal(before, (await new ClientApi(server.Url).GetAnnouncementsAsync()).Count);
    });

    [Fact]
    public void Only_an_admin_gets_the_announcement_commands() => DashUi.Run(async () =>
    {
        // Another user the stand-in holds (li, whose role is not the admin's), with the session sign-in makes.
        var api = SignedIn();
        // With li's user the page leaves out all three announcement buttons; Find gives null when
        // no control matches.
        var page = await OpenAsync(api, (await server.SessionAsync(api, "li", "li123456")).User);

        Assert.Null(DashUi.Find<Button>(page, button => button.Text is "+" or "编辑" or "删"));
    });

    [Fact]
    public void The_calendar_saves_a_schedule_on_the_picked_day_lists_it_and_deletes_it() => DashUi.Run(async () =>
    {
        var api = new ClientApi(server.Url);
        var page = await OpenAsync();
        // The 15th of the current month is used, a day that every month has.
        var month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        var day = month.AddDays(14);
        var closed = DashUi.AnswerAsync<Form>(form => form.Text == "업무 일정", async dialog =>
        {
            var grid = DashUi.Find<TableLayoutPanel>(dialog, panel => panel.ColumnCount == 7);
            // Row 0 of the seven-column grid is the weekday header, with column 0 first.
            Assert.Equal("일", grid.GetControlFromPosition(0, 0).Text);
            // Row 1 puts day 1 under its weekday, and day 15 lies 14 cells further on: with the
            // 1st on a Wednesday (3), the next line clicks column 3, row 1 + 17 / 7 = 3.
            Assert.Equal("1", CellDay(grid.GetControlFromPosition((int)month.DayOfWeek, 1)));
            ((Button)grid.GetControlFromPosition((int)day.DayOfWeek, 1 + ((int)month.DayOfWeek + 14) / 7)).PerformClick();
            // Picking the day shows its yyyy-MM-dd date in a label of the dialog.
            Assert.Equal(day.ToString("yyyy-MM-dd"), DashUi.Find<Label>(dialog, label => label.Text == day.ToString("yyyy-MM-dd"))?.Text);

            // The title and content boxes are found by their placeholder text.
            DashUi.Find<TextBox>(dialog, box => box.PlaceholderText == "제목").Text = "季度复盘";
            DashUi.Find<TextBox>(dialog, box => box.PlaceholderText == "할 일 내용").Text = "整理报表";
            DashUi.Find<Button>(dialog, button => button.Text == "저장").PerformClick();
            await DashUi.Until(() => DashUi.Find<Label>(dialog, label => label.Text == "季度复盘") is not null);
            var saved = (await api.GetSchedulesAsync()).Single(item => item.Title == "季度复盘");
            // 07:00 and 10:00 are the times saved when the test picks none.
            Assert.Equal((day, "整理报表", "07:00", "10:00"), (saved.ScheduleDate, saved.Description, saved.StartTime, saved.EndTime));

            _ = DashUi.AnswerMessage(DialogResult.Yes);
            // The delete button's text is Wt.Cp.cs(1740), and the answer set just above says Yes
            // to the confirmation it raises.
            DashUi.Find<Button>(dialog, button => button.Text == Wt.Cp.cs(1740)).PerformClick();
            await DashUi.Until(() => DashUi.Find<Label>(dialog, label => label.Text == "季度复盘") is null);
            Assert.DoesNotContain(await api.GetSchedulesAsync(), item => item.Id == saved.Id);
        });

        DashUi.Find<Button>(page, button => button.Text == "本周日程").PerformClick();
        await closed;
    });

    [Fact]
    public void A_schedule_without_a_title_is_not_sent() => DashUi.Run(async () =>
    {
        var api = new ClientApi(server.Url);
        var page = await OpenAsync();
        var before = (await api.GetSchedulesAsync()).Count;
        // With nothing typed, saving shows a message instead of sending, so the schedule count
        // must stay the same.
        var closed = DashUi.AnswerAsync<Form>(form => form.Text == "업무 일정", async dialog =>
        {
            var said = DashUi.AnswerMessage(DialogResult.OK);
            DashUi.Find<Button>(dialog, button => button.Text == "저장").PerformClick();
            Assert.Contains(Wt.Cp.cs(1746), await said);
        });

        DashUi.Find<Button>(page, button => button.Text == "本周日程").PerformClick();
        await closed;

        Assert.Equal(before, (await api.GetSchedulesAsync()).Count);
    });

    [Fact]
    public void The_last_start_time_leaves_no_end_time_and_the_start_box_stays_left_of_the_end_box() => DashUi.Run(async () =>
    {
        var page = await OpenAsync();
        var closed = DashUi.AnswerAsync<Form>(form => form.Text == "업무 일정", dialog =>
        {
            // The start box is the one placed at Left 18, and the other ComboBox is the end box.
            var start = DashUi.Find<ComboBox>(dialog, box => box.Left == 18);
            var end = DashUi.Find<ComboBox>(dialog, box => box != start);
            Assert.True(start.Right <= end.Left, $"start {start.Bounds}, end {end.Bounds}");

            // 23:30 is the last start slot, so no later end time is left to offer.
            start.SelectedItem = "23:30";
            Assert.Empty(end.Items);
            return Task.CompletedTask;
        });

        DashUi.Find<Button>(page, button => button.Text == "本周日程").PerformClick();
        await closed;
    });

    [Fact]
    public void Picking_another_day_disposes_the_rows_of_the_day_before() => DashUi.Run(async () =>
    {
        var page = await OpenAsync();
        var closed = DashUi.AnswerAsync<Form>(form => form.Text == "업무 일정", dialog =>
        {
            var grid = DashUi.Find<TableLayoutPanel>(dialog, panel => panel.ColumnCount == 7);
            var items = DashUi.Find<FlowLayoutPanel>(dialog, _ => true);
            // This is a row control of the day shown first; after two other days in row 3 are
            // picked, it must be disposed rather than only removed.
            var before = items.Controls[0];
            ((Button)grid.GetControlFromPosition(0, 3)).PerformClick();
            ((Button)grid.GetControlFromPosition(1, 3)).PerformClick();

            Assert.True(before.IsDisposed);
            return Task.CompletedTask;
        });

        DashUi.Find<Button>(page, button => button.Text == "本周日程").PerformClick();
        await closed;
    });

    [Fact]
    public void The_merge_tool_merges_the_picked_pdfs_and_saves_the_result() => DashUi.Run(async () =>
    {
        var page = await OpenAsync();
        var folder = DashUi.TempFolder();
        var target = Path.Combine(folder, "out.pdf");
        var closed = DashUi.AnswerAsync<DocumentToolboxDialog>(_ => true, async dialog =>
        {
            // The dialog takes the title of the first tool, whose button on the page opens it.
            Assert.Equal(DocumentToolboxDialog.Tools[0].Title, dialog.Text);
            // Setting _paths by reflection skips the file dialog, and UpdateActions is then called
            // so the dialog acts on the new paths.
            typeof(DocumentToolboxDialog).GetField("_paths", BindingFlags.NonPublic | BindingFlags.Instance)!
                .SetValue(dialog, new[] { DashUi.Pdf(folder, "a.pdf", "First page"), DashUi.Pdf(folder, "b.pdf", "Second page") });
            await DashUi.Invoke(dialog, "UpdateActions");
            var files = DashUi.Field<ListBox>(dialog, "_files");
            DashUi.Field<Button>(dialog, "_run").PerformClick();
            // A finished merge leaves exactly one output file in _files.
            await DashUi.Until(() => files.Items.Count == 1);

            var merged = (DocumentToolFile)files.Items[0];
            // The merged file is saved to target through the dialog's own private download method.
            await DashUi.Invoke(dialog, "DownloadOutputAsync", merged, target, true, CancellationToken.None);
        });

        // The toolbox button is found by its AccessibleName, which carries the tool's title.
        DashUi.Find<Button>(page, button => button.AccessibleName == DocumentToolboxDialog.Tools[0].Title).PerformClick();
        await closed;

        // ISO-8859-1 turns each byte into one character, so the ASCII markers and page texts can
        // be searched for in the raw file.
        var text = Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes(target));
        Assert.StartsWith("%PDF", text);
        Assert.Contains("First page", text);
        Assert.Contains("Second page", text);
    });

    [Fact]
    public void A_tool_the_server_refuses_shows_its_message() => DashUi.Run(async () =>
    {
        var folder = DashUi.TempFolder();
        var other = Path.Combine(folder, "note.docx");
        File.WriteAllText(other, "not a pdf");
        // The dialog is created on its own, without the page, and gets a signed-in client because
        // the tool request needs a sign-in.
        using var dialog = new DocumentToolboxDialog(SignedIn(), DocumentToolboxDialog.Tools[0]);
        dialog.Show();
        typeof(DocumentToolboxDialog).GetField("_paths", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(dialog, new[] { DashUi.Pdf(folder, "a.pdf", "Page"), other });

        // RunAsync is awaited directly, so the checks below see the state after the refused
        // request.
        await DashUi.Invoke(dialog, "RunAsync");

        // The server refuses a PDF mixed with a .docx file, and its message lands in _status; no
        // output appears and _run is enabled again.
        Assert.Equal("merging takes PDF files or Word (.docx) files, of one kind", DashUi.Field<Label>(dialog, "_status").Text);
        Assert.Empty(DashUi.Field<ListBox>(dialog, "_files").Items);
        Assert.True(DashUi.Field<Button>(dialog, "_run").Enabled);
    });

    [Fact]
    public void Picking_files_opens_a_file_dialog_with_valid_filters() => DashUi.Run(async () =>
    {
        // One PDF tool and one non-PDF tool are taken, so both kinds of file filter are built.
        foreach (var tool in DocumentToolboxDialog.Tools.Where(tool => tool.IsPdf).Take(1).Concat(DocumentToolboxDialog.Tools.Where(tool => !tool.IsPdf).Take(1)))
        {
            using var dialog = new DocumentToolboxDialog(new ClientApi(server.Url), tool);
            dialog.Show();
            // The match takes a built-in Windows Forms dialog form, not the toolbox and not a
            // plain Form, and cancels it; a malformed Filter would make Select throw before any
            // dialog shows.
            var cancelled = DashUi.AnswerAsync<Form>(form => form is not DocumentToolboxDialog && form.GetType().Namespace == "System.Windows.Forms" && form.GetType() != typeof(Form), form => { form.DialogResult = DialogResult.Cancel; return Task.CompletedTask; });

            await DashUi.Invoke(dialog, "Select");
            await cancelled;
        }
    });

    [Fact]
    public void A_failed_load_says_why_and_leaves_refresh_usable() => DashUi.Run(async () =>
    {
        var said = DashUi.AnswerMessage(DialogResult.OK);
        var page = await OpenAsync(api: new ClientApi("http://127.0.0.1:1"));

        Assert.NotEmpty(await said);
        Assert.True(DashUi.Field<Button>(page, "_refresh").Enabled);
        // A failed load leaves _updated empty.
        Assert.Equal(string.Empty, DashUi.Field<Label>(page, "_updated").Text);
    });

    /// <summary>The state a sign-in leaves for the REST helpers (sign-in itself stops at the licence check).</summary>
    private ClientApi SignedIn() => server.SignedIn();

    /// <summary>
    /// The day number is the first line of a cell's text; any later lines hold other text of the
    /// cell.
    /// </summary>
    private static string CellDay(Control cell) => cell.Text.Split('\n')[0].Trim();

    /// <summary>The page as MainForm creates it (with the user of the session sign-in makes), shown in a window, after its first load.</summary>
    private async Task<DashboardPage> OpenAsync(ClientApi? api = null, ClientUser? user = null, Func<DashboardItem, Task>? openNotification = null, Action<DashboardNotifications, long>? finishLoading = null)
    {
        // Without an api the page gets the fixture's signed-in client, and without a user it gets
        // the user of that client's session.
        api ??= SignedIn();
        var page = new DashboardPage(api, user ?? (await server.SessionAsync(api)).User,
            openPath: _ => Task.CompletedTask,
            openNotification: openNotification ?? (_ => Task.CompletedTask),
            finishLoading: finishLoading);
        // The page is docked in a shown 1100 by 900 window before loading, and the first load is
        // awaited so each test starts from loaded data.
        var form = new Form { ClientSize = new Size(1100, 900) };
        page.Dock = DockStyle.Fill;
        form.Controls.Add(page);
        form.Show();
        await page.LoadDataAsync();
        return page;
    }
}

/// <summary>Runs a window test on its own UI thread and answers the dialogs it opens.</summary>
internal static class DashUi
{
    /// <summary>
    /// StartUiThread sets this once at module load, before any test can read it.
    /// </summary>
    private static SynchronizationContext _ui = null!;

    /// <summary>The context of the one UI thread of the window tests.</summary>
    public static SynchronizationContext Context => _ui;

    /// <summary>
    /// Starts the one UI thread of these tests when the test assembly loads, before any test makes
    /// a control: Windows Forms under Mono runs the message loop of the first thread that uses it
    /// and no other.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void StartUiThread()
    {
        // The tests run in the test host's own domain (xunit.runner.json): an unloaded domain has Mono
        // finalize every object in it, in any order, before the run is complete, and a native crash
        // at that fails the run. That domain's base directory is the test host's folder; the files
        // the client writes beside the program go beside the tests.
        AppDomain.CurrentDomain.SetData("APP_CONTEXT_BASE_DIRECTORY", Path.GetDirectoryName(typeof(DashUi).Assembly.Location) + Path.DirectorySeparatorChar);
        // The starting thread blocks until the new thread has set _ui, so Context is never read
        // unset.
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            _ui = new WindowsFormsSynchronizationContext();
            SynchronizationContext.SetSynchronizationContext(_ui);
            // Unhandled, an exception a message handler throws ends this loop, and with it every later window test.
            Application.ThreadException += (_, e) => { lock (LoopFailures) LoopFailures.Add(e.Exception); };
            ready.Set();
            // Application.Run with no form keeps the message loop alive for the whole test run.
            Application.Run();
        }) { IsBackground = true };
        // Windows Forms expects its UI thread in a single-threaded apartment, and as a background
        // thread it does not keep the process open.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
    }

    /// <summary>
    /// ThreadException fills this list on the UI thread while Run reads it from the test thread, so
    /// every access takes the lock.
    /// </summary>
    private static readonly List<Exception> LoopFailures = [];

    /// <summary>Forgets the exceptions message handlers threw before a test starts.</summary>
    public static void ClearLoopFailures()
    {
        lock (LoopFailures) LoopFailures.Clear();
    }

    /// <summary>Fails the test with the exceptions message handlers threw since it started.</summary>
    public static void ThrowLoopFailures()
    {
        // All failures collected since ClearLoopFailures are thrown together as one
        // AggregateException.
        lock (LoopFailures)
            if (LoopFailures.Count > 0)
                throw new AggregateException("a message handler failed", LoopFailures);
    }

    /// <summary>As Run, for a test whose body does not wait.</summary>
    public static void Run(Action body) => Run(() => { body(); return Task.CompletedTask; });

    public static void Run(Func<Task> body)
    {
        // Failures left by an earlier test are dropped so they cannot fail this one.
        ClearLoopFailures();
        ExceptionDispatchInfo? failure = null;
        using var finished = new ManualResetEventSlim();
        // The body runs on the UI thread, while the calling thread only waits on finished.
        _ui.Post(async _ =>
        {
            // The failure is captured so it can be rethrown on the test thread with its original
            // stack trace.
            try { await body(); }
            catch (Exception ex) { failure = ExceptionDispatchInfo.Capture(ex); }
            finally
            {
                // The body may end inside a dialog's loop: the windows close, and are disposed
                // once those loops are left.
                var windows = Application.OpenForms.Cast<Form>().Where(form => !form.InvokeRequired).Reverse().ToList();
                // The forms are closed newest first, so dialogs close before their owners; the
                // InvokeRequired filter keeps only forms of this thread.
                foreach (var form in windows) form.Close();
                // Disposal waits for a 1 ms timer tick, so it runs from the outer loop after any
                // dialog loop that the close ends has returned.
                var end = new System.Windows.Forms.Timer { Interval = 1 };
                end.Tick += (_, _) =>
                {
                    end.Stop();
                    end.Dispose();
                    foreach (var form in windows) form.Dispose();
                    finished.Set();
                };
                end.Start();
            }
        }, null);
        // A body that hangs fails after 90 seconds instead of blocking the run.
        if (!finished.Wait(TimeSpan.FromSeconds(90)))
            throw new TimeoutException("the window test did not finish");
        // A failure of the body is thrown before any failure of the message loop.
        failure?.Throw();
        ThrowLoopFailures();
    }

    /// <summary>Acts on the next visible form of the type that matches, as soon as it shows; done when the act is.</summary>
    public static Task AnswerAsync<T>(Func<T, bool> match, Func<T, Task> act) where T : Form
    {
        // Continuations run asynchronously, so a test awaiting this task does not resume inside
        // the Tick handler.
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += async (_, _) =>
        {
            // Every 50 ms the open forms of this thread are searched for a visible one of type T
            // that matches.
            var form = Application.OpenForms.OfType<T>().FirstOrDefault(item => !item.InvokeRequired && item.Visible && match(item));
            if (form is null)
                return;
            // The timer stops before act runs, so a later tick cannot act a second time.
            timer.Stop();
            timer.Dispose();
            // If act leaves the form open, the finally block closes it, so a modal ShowDialog
            // returns even when act fails.
            try { await act(form); done.TrySetResult(true); }
            catch (Exception ex) { done.TrySetException(ex); }
            finally { if (!form.IsDisposed && form.Visible) form.Close(); }
        };
        timer.Start();
        return done.Task;
    }

    /// <summary>Answers the next message box and gives its text.</summary>
    public static Task<string> AnswerMessage(DialogResult answer)
    {
        var text = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The message box is recognised by its form type's name containing MessageBox.
        _ = AnswerAsync<Form>(form => form.GetType().Name.Contains("MessageBox"), form =>
        {
            // The text is gathered from every non-empty private string field of the box and joined
            // by line breaks, so it may hold the caption as well as the message.
            text.TrySetResult(string.Join("\n", form.GetType().GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(field => field.FieldType == typeof(string)).Select(field => field.GetValue(form) as string).Where(value => !string.IsNullOrEmpty(value))));
            // Setting DialogResult on the modal box closes it with that answer.
            form.DialogResult = answer;
            return Task.CompletedTask;
        });
        return text.Task;
    }

    /// <summary>Fills the announcement dialog (title, then content) and confirms it.</summary>
    public static void AnswerAnnouncement(string title, string content) =>
        _ = AnswerAsync<Form>(form => form.Controls.OfType<TextBox>().Count() == 2 && form.Controls.OfType<TextBox>().Any(box => box.Multiline), form =>
        {
            // The matched form has exactly two TextBoxes, one of them multiline: the single-line
            // box takes the title and the multiline box the content.
            var boxes = form.Controls.OfType<TextBox>().ToList();
            boxes.Single(box => !box.Multiline).Text = title;
            boxes.Single(box => box.Multiline).Text = content;
            form.DialogResult = DialogResult.OK;
            return Task.CompletedTask;
        });

    public static async Task Until(Func<bool> done) => await Until(() => Task.FromResult(done()));

    public static async Task Until(Func<Task<bool>> done)
    {
        // The condition is checked every 50 ms, and the timeout comes once wait passes 20000,
        // after about 20 seconds of pauses.
        for (var wait = 0; !await done(); wait += 50)
        {
            if (wait > 20000)
                throw new TimeoutException("the page did not reach the expected state");
            await Task.Delay(50);
        }
    }

    public static async Task Invoke(object target, string method, params object[] args)
    {
        // DeclaredOnly finds only methods declared on the target's own type; a Task result is
        // awaited, and any other result is dropped.
        if (target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly)!.Invoke(target, args) is Task task)
            await task;
    }

    /// <summary>
    /// This calls the protected On… method of Control, so the event fires as if the user had acted.
    /// </summary>
    public static void Raise(Control control, string method, EventArgs args) =>
        typeof(Control).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(control, [args]);

    /// <summary>A left click in the middle of a row of the list.</summary>
    public static void Click(ListBox list, int index)
    {
        // The click lands at the centre of the row's rectangle; for a 16-pixel row at Y 32, that
        // is Y 40.
        var row = list.GetItemRectangle(index);
        Raise(list, "OnMouseClick", new MouseEventArgs(MouseButtons.Left, 1, row.X + row.Width / 2, row.Y + row.Height / 2, 0));
    }

    /// <summary>
    /// Only private instance fields of the target's runtime type are found.
    /// </summary>
    public static T Field<T>(object target, string name) =>
        (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(target)!;

    /// <summary>
    /// The search is depth-first in control order: a child that is a matching T is returned,
    /// otherwise its own children are searched, and the result is null when nothing matches.
    /// </summary>
    public static T? Find<T>(Control root, Func<T, bool> match) where T : Control =>
        root.Controls.Cast<Control>().Select(child => child is T item && match(item) ? item : Find(child, match)).FirstOrDefault(item => item is not null);

    /// <summary>
    /// Each call makes a new folder under the temp path, named by a 32-digit GUID.
    /// </summary>
    public static string TempFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "dashboard-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>A one-page PDF that shows the text (Helvetica, uncompressed).</summary>
    public static string Pdf(string folder, string name, string text)
    {
        // The text goes inside a PDF literal string, so it must be ASCII without parentheses or
        // backslashes for the file to stay valid.
        var stream = $"BT /F1 12 Tf 20 50 Td ({text}) Tj ET";
        // The objects are numbered from 1 in this order, matching the references 1 0 R to 5 0 R.
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 100] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {stream.Length} >>\nstream\n{stream}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
        ];
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            // Each offset is taken before its object header; with ASCII content the character
            // count equals the byte offset that the xref needs.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        // The xref covers object 0, the free head with generation 65535, plus the five objects,
        // which gives the range 0 6.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        // Each entry is a 10-digit offset, generation 00000 and n, which makes the 20 bytes per
        // line that the format requires.
        foreach (var offset in offsets)
            pdf.Append($"{offset:D10} 00000 n \n");
        // startxref points back at the xref keyword, whose offset was taken before it was written;
        // /Size counts object 0 as well.
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        var path = Path.Combine(folder, name);
        // The file is written as ASCII, so each character is one byte and the recorded offsets
        // hold.
        File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
        return path;
    }
}
