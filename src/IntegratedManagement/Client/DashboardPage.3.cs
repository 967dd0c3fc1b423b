/*
 * Builds the dashboard page and its two modal pickers: a month/period chooser and a calendar-based
 * schedule editor. The constructor trims each incoming list to a fixed size, lays out the cards,
 * and wires the trend tabs, the to-do filter and the document shortcuts. A Resize handler places
 * the cards again whenever the page size changes. RenderWeekDays rebuilds the seven-day strip and
 * the schedule list from _schedules. Both dialogs are plain Forms built in code, and closures over
 * local variables hold their state. After a change they call back into LoadDataAsync so the page
 * catches up.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using IntegratedManagement.Client.Desktop;

namespace IntegratedManagement.Client;

internal sealed partial class DashboardPage : UserControl
{
    /// <summary>
    /// Stores the inputs and caps most lists at a fixed count. Metrics are copied in full, and
    /// trendLabels is kept as the same array. All controls are added while layout is suspended, and
    /// the real widths come from the Resize handler.
    /// </summary>
    public DashboardPage(IReadOnlyList<DashboardMetric> metrics, string[] trendLabels,
        DashboardOverview overview, IReadOnlyList<DashboardSchedule> schedules,
        IReadOnlyList<DashboardTodo> todos, IReadOnlyList<DashboardTaskState> taskStates,
        IReadOnlyList<DashboardProjectRoadmap> roadmaps, IReadOnlyList<DashboardActivity> activities,
        IReadOnlyList<DocumentTool> documentTools, ApiClient api)
    {
        _metrics = metrics.ToList();
        _trendLabels = trendLabels;
        _overview = overview;
        // Take keeps the first items in the order the caller gave them. With 12 schedules only the
        // first 5 survive; a shorter list is kept whole.
        _schedules = schedules.Take(5).ToList();
        _todos = todos.Take(8).ToList();
        _taskStates = taskStates.Take(5).ToList();
        _roadmaps = roadmaps.Take(4).ToList();
        _activities = activities.Take(3).ToList();
        _documentTools = documentTools.Take(8).ToList();
        _api = api;
        SuspendLayout();
        DoubleBuffered = true;
        BackColor = Color.FromArgb(239, 243, 248);
        Font = UiHelper.Font(9);
        AutoScroll = true;
        Padding = new Padding(22, 17, 18, 17);

        // The width of 1 is a placeholder; the Resize handler below sets the real width to
        // mainWidth.
        Panel welcome = Card(new Rectangle(0, 0, 1, 100));
        Controls.Add(welcome);
        TableLayoutPanel stats = CreateStatsGrid();
        Controls.Add(stats);

        // _chart is passed by ref so the helper can assign the field; the tab handlers and the
        // Resize handler read _chart after this call.
        Panel chartPanel = CreateChartPanel(ref _chart);
        _trendTabs = new FlowLayoutPanel { Width = 224, Height = 30, BackColor = Color.Transparent };
        for (int i = 0; i < _metrics.Count; i++)
        {
            // The copy gives each click handler its own index. Capturing the loop variable would
            // make every tab see _metrics.Count once the loop ends.
            int index = i;
            var tab = UiHelper.Button(_metrics[index].Title, Color.White, Color.Transparent);
            tab.Click += (_, _) =>
            {
                _chart.MetricIndex = index;
                _chart.Invalidate();
                // The highlight is chosen by position among _trendTabs' children, so tab N lines
                // up with metric N only while the tabs are its only children, added in metric
                // order.
                foreach (Control control in _trendTabs.Controls)
                {
                    bool selected = _trendTabs.Controls.IndexOf(control) == index;
                    control.BackColor = selected ? Color.FromArgb(48, 113, 244) : Color.White;
                    control.ForeColor = selected ? Color.White : Color.FromArgb(105, 122, 151);
                }
            };
            _trendTabs.Controls.Add(tab);
        }
        chartPanel.Controls.Add(_chart);
        chartPanel.Controls.Add(_trendTabs);
        Controls.Add(chartPanel);

        Control todo = CreateTodoList();
        Control activity = CreateActivityList();
        var todoFilter = UiHelper.Button(L("오늘 할 일", "Today's To-dos"), Color.White, Color.Transparent);
        // Each click flips between today's to-dos and all to-dos. The button text names the mode
        // now in force, and RenderTodos redraws the list.
        todoFilter.Click += (_, _) =>
        {
            _showAllTodos = !_showAllTodos;
            todoFilter.Text = _showAllTodos ? L("전체 할 일", "All To-dos") : L("오늘 할 일", "Today's To-dos");
            todoFilter.Invalidate();
            RenderTodos();
        };
        todo.Controls.Add(todoFilter);
        Controls.Add(todo);
        Controls.Add(activity);

        Panel rightRail = CreateRightRail();
        Panel shortcuts = CreateShortcutPanel();
        shortcuts.Paint += (_, e) => RoundPanel(shortcuts, e.Graphics, Color.White, 18);
        int slot = 0;
        foreach (var entry in _documentTools)
        {
            var shortcut = UiHelper.Button(entry.Name, Color.White, Color.Transparent);
            // Shortcuts go in two columns, 118 px apart, with rows 40 px apart. Slot 0 lands at
            // (14,48), slot 1 at (132,48), slot 2 at (14,88); the 8 tools allowed fill four rows.
            shortcut.SetBounds(14 + slot % 2 * 118, 48 + slot / 2 * 40, 110, 34);
            shortcut.Click += (_, _) =>
            {
                // The dialog is disposed once ShowDialog returns, because of the using
                // declaration.
                using var dialog = new DocumentToolboxDialog(_api, entry);
                dialog.ShowDialog(this);
            };
            shortcuts.Controls.Add(shortcut);
            slot++;
        }
        rightRail.Controls.Add(shortcuts);
        Controls.Add(rightRail);

        // The main column takes the client width minus the right rail and an 18 px gap, with a
        // floor of 500. With a 1400 px client and a 300 px rail, mainWidth is 1082 and the rail
        // starts at x 1100. The to-do card gets (1082-20)/2 = 531. If the to-do card sits at x 0,
        // the activity card starts at 551 and is also 531 wide.
        Resize += (_, _) =>
        {
            int mainWidth = Math.Max(500, ClientSize.Width - rightRail.Width - 18);
            welcome.Width = mainWidth;
            stats.Width = mainWidth;
            rightRail.Location = new Point(mainWidth + 18, 0);
            chartPanel.Width = mainWidth;
            // The chart is kept 20 px narrower than its panel's client area. The metric tabs stay
            // pinned 14 px from the panel's right edge at y 13.
            _chart.Width = chartPanel.ClientSize.Width - 20;
            _trendTabs.Location = new Point(chartPanel.ClientSize.Width - _trendTabs.Width - 14, 13);
            todo.Width = (mainWidth - 20) / 2;
            activity.Location = new Point(todo.Right + 20, 654);
            activity.Width = mainWidth - activity.Left;
        };
        // Passing false resumes layout logic without forcing an immediate layout pass.
        ResumeLayout(false);
    }

    /// <summary>
    /// Creates a button that switches the trend chart to the given mode. A click on the mode
    /// already active returns at once. Otherwise _trendMode is set first, so UpdateTrendModeTabs
    /// and LoadTrendPointsAsync both see the new mode. If loading fails, a message is shown,
    /// _trendMode stays at the new value, and the chart keeps its previous points.
    /// </summary>
    private Button CreateTrendModeButton(string text, string mode)
    {
        var button = UiHelper.Button(text, Color.White, Color.Transparent);
        button.Click += async (_, _) =>
        {
            if (_trendMode == mode)
                return;
            _trendMode = mode;
            UpdateTrendModeTabs();
            try
            {
                _chart.Points = await LoadTrendPointsAsync(_overview);
                _chart.Invalidate();
            }
            catch (Exception ex)
            {
                MainForm.ShowInfo(L("추이 데이터 갱신", "Trend data update"), ex.Message);
            }
        };
        return button;
    }

    /// <summary>
    /// Shows a modal 4-by-3 grid of months for one year. The arrow buttons change only the local
    /// visibleYear and redraw. _selectedPeriod changes only when a month button is clicked.
    /// </summary>
    private void ShowPeriodPicker()
    {
        using var picker = new Form
        {
            Text = L("기간 선택", "Choose period"),
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(300, 236),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, BackColor = Color.White
        };
        // visibleYear starts at the selected period's year. RenderMonths and both arrow handlers
        // capture it, so it persists across redraws while the picker is open.
        int visibleYear = _selectedPeriod.Year;
        var caption = new Label
        {
            Left = 52, Top = 12, Width = 196, Height = 30, TextAlign = ContentAlignment.MiddleCenter,
            Font = UiHelper.Font(10.5f, FontStyle.Bold)
        };
        var previousYear = UiHelper.Button("‹", Color.White, Color.Transparent);
        previousYear.SetBounds(12, 12, 36, 30);
        var nextYear = UiHelper.Button("›", Color.White, Color.Transparent);
        nextYear.SetBounds(252, 12, 36, 30);
        var grid = new TableLayoutPanel { Left = 12, Top = 52, Width = 276, Height = 172, ColumnCount = 4, RowCount = 3 };
        for (int column = 0; column < 4; column++)
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25f));
        for (int row = 0; row < 3; row++)
            grid.RowStyles.Add(new RowStyle(SizeType.Percent, 33.33f));

        // Clears the grid and adds twelve buttons in place. Month index i goes to column i % 4 and
        // row i / 4, so July (index 6) lands at column 2, row 1. A month is highlighted only when
        // both its month and its visible year match _selectedPeriod.
        void RenderMonths()
        {
            caption.Text = $"{visibleYear} Y";
            grid.Controls.Clear();
            for (int index = 0; index < 12; index++)
            {
                var value = new DateTime(visibleYear, index + 1, 1);
                string text = $"{value.Month} M";
                bool selected = value.Month == _selectedPeriod.Month && value.Year == _selectedPeriod.Year;
                var button = new Button
                {
                    Text = text,
                    Dock = DockStyle.Fill,
                    Margin = new Padding(4),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = selected ? Color.FromArgb(65, 145, 248) : Color.White,
                    ForeColor = selected ? Color.White : Color.FromArgb(67, 80, 101)
                };
                button.FlatAppearance.BorderColor = Color.FromArgb(231, 236, 245);
                button.Click += async (_, _) =>
                {
                    // The period and the date filters are updated before the picker closes. The
                    // dashboard reload is awaited afterwards, so the modal window is already gone
                    // while data loads.
                    _selectedPeriod = value;
                    UpdateDateFilters();
                    picker.Close();
                    await LoadDataAsync();
                };
                grid.Controls.Add(button, index % 4, index / 4);
            }
        }

        previousYear.Click += (_, _) =>
        {
            visibleYear--;
            RenderMonths();
        };
        nextYear.Click += (_, _) =>
        {
            visibleYear++;
            RenderMonths();
        };
        picker.Controls.Add(previousYear);
        picker.Controls.Add(caption);
        picker.Controls.Add(nextYear);
        picker.Controls.Add(grid);
        RenderMonths();
        picker.ShowDialog(this);
    }

    /// <summary>
    /// Rebuilds two views from _schedules. The first is seven day cards starting today, not at the
    /// start of the week, each showing how many schedules fall on that date. The second is a list
    /// of every schedule sorted by time. Layout is suspended around each rebuild to avoid repeated
    /// relayouts.
    /// </summary>
    private void RenderWeekDays()
    {
        string[] dayNames =
        {
            L("일", "Sun"), L("월", "Mon"), L("화", "Tue"), L("수", "Wed"),
            L("목", "Thu"), L("금", "Fri"), L("토", "Sat")
        };
        _weekDays.SuspendLayout();
        _weekDays.Controls.Clear();
        for (int offset = 0; offset < 7; offset++)
        {
            // Offset 0 is today, so only the first card gets the highlight colours.
            DateTime date = DateTime.Today.AddDays(offset);
            bool isToday = date == DateTime.Today;
            int count = _schedules.Count(item => item.ScheduleDate.Date == date.Date);
            var card = new BufferedDashboardPanel
            {
                Width = 41,
                Height = 68,
                Margin = new Padding(0, 0, 5, 0),
                BackColor = isToday ? Color.FromArgb(48, 113, 244) : Color.White,
                Cursor = Cursors.Hand
            };
            // The fonts are created and disposed on every paint. The weekday name is indexed by
            // DayOfWeek, where Sunday is 0, matching the order of dayNames.
            card.Paint += (_, e) =>
            {
                var dateInk = isToday ? Color.White : Color.FromArgb(58, 72, 96);
                using var dayFont = new Font(UiHelper.FontFamilyName, 8.0f, FontStyle.Bold);
                using var weekFont = new Font(UiHelper.FontFamilyName, 7.0f);
                using var countFont = new Font(UiHelper.FontFamilyName, 7.0f, FontStyle.Bold);
                TextRenderer.DrawText(e.Graphics, $"{date.Day}일", dayFont,
                    new Rectangle(1, 8, 38, 17), dateInk,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                TextRenderer.DrawText(e.Graphics, dayNames[(int)date.DayOfWeek], weekFont,
                    new Rectangle(1, 28, 38, 16), dateInk,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
                // Shows the count of schedules on that day, or the "Empty" text when there are
                // none.
                var meta = count > 0 ? $"{count}개" : L("비어있음", "Empty");
                TextRenderer.DrawText(e.Graphics, meta, countFont,
                    new Rectangle(1, 50, 38, 16), isToday ? Color.White : Color.FromArgb(48, 113, 244),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            };
            // Clicking a day card opens the schedule editor with that date preselected.
            card.Click += async (_, _) => await OpenScheduleEditorAsync(date);
            _weekDays.Controls.Add(card);
        }
        _weekDays.ResumeLayout();

        _scheduleList.SuspendLayout();
        _scheduleList.Controls.Clear();
        // The list is sorted by date and time ascending, whatever order _schedules holds.
        foreach (var schedule in _schedules.OrderBy(item => item.ScheduleDate))
        {
            // The row width is taken from the list's client width at render time, less 6 px. It is
            // not recalculated if the list later resizes.
            var row = new Panel
            {
                Width = _scheduleList.ClientSize.Width - 6, Height = 44, Margin = new Padding(0, 0, 0, 6),
                BackColor = Color.White, Cursor = Cursors.Hand
            };
            var title = new Label
            {
                Left = 10, Top = 4, Width = row.Width - 92, Height = 20, AutoEllipsis = true, Text = schedule.Title,
                Font = UiHelper.Font(9f, FontStyle.Bold), ForeColor = Color.FromArgb(36, 53, 82)
            };
            var time = new Label
            {
                Left = 10, Top = 23, Width = row.Width - 92, Height = 17, Text = schedule.ScheduleDate.ToString("MM-dd HH:mm"),
                Font = UiHelper.Font(8f), ForeColor = Color.FromArgb(103, 120, 148)
            };
            var status = UiHelper.Button(schedule.IsCompleted ? L("되돌리기", "Reopen") : L("완료", "Done"), Color.White, Color.Transparent);
            status.SetBounds(row.Width - 76, 8, 66, 28);
            status.Click += async (_, _) => await ChangeScheduleStatusAsync(schedule);
            row.Click += async (_, _) => await OpenScheduleEditorAsync(schedule.ScheduleDate);
            row.Controls.Add(title);
            row.Controls.Add(time);
            // Only the title and time labels exist at this point, so only they forward clicks to
            // the editor. The status button is added after the loop, so clicking it changes the
            // status without opening the editor.
            foreach (Control child in row.Controls)
                child.Click += async (_, _) => await OpenScheduleEditorAsync(schedule.ScheduleDate);
            row.Controls.Add(status);
            _scheduleList.Controls.Add(row);
        }
        _scheduleList.ResumeLayout();
    }

    /// <summary>
    /// Shows a modal calendar editor, starting on the given day or on today when day is null. Local
    /// functions share selectedDay, month, data, editingSchedule and dateButtons, and each redraw
    /// reads them. When the dialog closes, the week strip is rebuilt and the dashboard reloads,
    /// whether or not anything was saved.
    /// </summary>
    private async Task OpenScheduleEditorAsync(DateTime? day)
    {
        using var dialog = new Form
        {
            Text = L("일정 변경", "Edit schedule"),
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(560, 420),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false, MinimizeBox = false, BackColor = Color.FromArgb(245, 248, 253)
        };

        // A local factory for fixed-height (22 px) labels, used for the captions and the weekday
        // headers.
        Label Label(string text, int left, int top, int width, Font font) => new()
        {
            Text = text, Left = left, Top = top, Width = width, Height = 22, Font = font
        };

        Panel calendarCard = new BufferedDashboardPanel { Bounds = new Rectangle(12, 12, 268, 396), BackColor = Color.White };
        calendarCard.Paint += (_, e) => RoundPanel(calendarCard, e.Graphics, Color.White, 16);
        var monthHeader = new Panel { Left = 16, Top = 35, Width = 236, Height = 34, BackColor = Color.White };
        var previousMonth = UiHelper.Button("‹", Color.White, Color.Transparent);
        previousMonth.FlatAppearance.BorderColor = Color.FromArgb(206, 219, 236);
        previousMonth.ForeColor = Color.FromArgb(55, 98, 142);
        previousMonth.Location = new Point(0, 0);
        previousMonth.Size = new Size(36, 32);
        var todayButton = UiHelper.Button(L("오늘", "Today"), Color.White, Color.Transparent);
        todayButton.FlatAppearance.BorderColor = Color.FromArgb(206, 219, 236);
        todayButton.ForeColor = Color.FromArgb(55, 98, 142);
        todayButton.Location = new Point(42, 0);
        todayButton.Size = new Size(56, 32);
        var nextMonth = UiHelper.Button("›", Color.White, Color.Transparent);
        nextMonth.FlatAppearance.BorderColor = Color.FromArgb(206, 219, 236);
        nextMonth.ForeColor = Color.FromArgb(55, 98, 142);
        nextMonth.Location = new Point(98, 0);
        nextMonth.Size = new Size(36, 32);
        monthHeader.Controls.Add(previousMonth);
        monthHeader.Controls.Add(todayButton);
        monthHeader.Controls.Add(nextMonth);
        // Keeps the three header buttons right-aligned. For the 236 px header, next goes to 198,
        // today to 138 and previous to 98, with 4 px gaps.
        monthHeader.Resize += (_, _) =>
        {
            nextMonth.Left = monthHeader.ClientSize.Width - nextMonth.Width - 2;
            todayButton.Left = nextMonth.Left - todayButton.Width - 4;
            previousMonth.Left = todayButton.Left - previousMonth.Width - 4;
        };
        var monthLabel = Label("", 16, 13, 236, UiHelper.Font(11f, FontStyle.Bold));
        monthLabel.TextAlign = ContentAlignment.MiddleCenter;
        var calendarGrid = new TableLayoutPanel
        {
            Left = 16, Top = 94, Width = 236, Height = 186, BackColor = Color.White,
            RowCount = 7, ColumnCount = 7
        };
        // Seven absolute rows of 26 px give 182 px, which fits the 186 px grid: one weekday header
        // row plus six week rows.
        for (int i = 0; i < 7; i++)
        {
            calendarGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
            calendarGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 14.29f));
        }
        calendarCard.Controls.Add(monthHeader);
        calendarCard.Controls.Add(monthLabel);
        calendarCard.Controls.Add(calendarGrid);
        var dateButtons = new List<Button>();
        // data starts from the page's _calendar. MoveMonth and SaveSchedule replace this local
        // with newly loaded results for the month shown.
        var data = _calendar;
        // While this is null, Save creates a new schedule. Choosing an item sets it, and a
        // successful save clears it again.
        DashboardSchedule? editingSchedule = null;

        Panel selectedCard = new BufferedDashboardPanel { Bounds = new Rectangle(292, 12, 256, 156), BackColor = Color.FromArgb(241, 247, 255) };
        selectedCard.Paint += (_, e) => RoundPanel(selectedCard, e.Graphics, Color.FromArgb(241, 247, 255), 16);
        var selectedLabel = Label("", 16, 14, 224, UiHelper.Font(9.5f, FontStyle.Bold));
        var items = new FlowLayoutPanel
        {
            Left = 16, Top = 40, Width = 224, Height = 108, AutoScroll = true, FlowDirection = FlowDirection.TopDown
        };
        selectedCard.Controls.Add(selectedLabel);
        selectedCard.Controls.Add(items);

        Panel itemsCard = new BufferedDashboardPanel { Bounds = new Rectangle(292, 180, 256, 228), BackColor = Color.White };
        itemsCard.Paint += (_, e) => RoundPanel(itemsCard, e.Graphics, Color.White, 16);
        // The day is cut to midnight so date comparisons match. month always holds the first day
        // of the displayed month.
        DateTime selectedDay = (day ?? DateTime.Today).Date;
        DateTime month = new(selectedDay.Year, selectedDay.Month, 1);
        // Makes nextDay current and derives its month. It then rebuilds the calendar grid so the
        // highlight moves, and lists that day's schedules from data in time order. It leaves
        // editingSchedule as it is.
        void SelectDay(DateTime nextDay)
        {
            selectedDay = nextDay.Date;
            month = new DateTime(selectedDay.Year, selectedDay.Month, 1);
            UpdateMonthData();
            monthLabel.Text = $"{selectedDay.Year}-{selectedDay.Month:00}";
            selectedLabel.Text = selectedDay.ToString("yyyy-MM-dd");
            items.SuspendLayout();
            items.Controls.Clear();
            var daySchedules = data.Schedules
                .Where(item => item.ScheduleDate.Date == selectedDay)
                .OrderBy(item => item.ScheduleDate);
            foreach (var schedule in daySchedules)
            {
                var editButton = UiHelper.Button($"{schedule.ScheduleDate}\n{schedule.Title}",
                    Color.FromArgb(210, 224, 246), Color.Transparent);
                editButton.Click += (_, _) => SelectScheduleForEdit(schedule);
                var completeButton = UiHelper.Button(L("완료", "Done"), Color.FromArgb(220, 247, 236), Color.Transparent);
                // The handler is async void, so it catches failures itself and shows them. On
                // success it redraws both the page's week strip and this dialog's day list.
                async void CompleteSchedule(object? sender, EventArgs args)
                {
                    try
                    {
                        await ChangeScheduleStatusAsync(schedule);
                        RenderWeekDays();
                        SelectDay(selectedDay);
                    }
                    catch (Exception ex)
                    {
                        MainForm.ShowInfo(L("일정 상태 변경", "Update schedule status"), ex.Message);
                    }
                }
                completeButton.Click += CompleteSchedule;
                // Each listed item is a 58 px cell split 68/32: the edit button, showing time and
                // title, on top, and the Done button below.
                var row = new TableLayoutPanel { Height = 58, Width = 136, ColumnCount = 1, RowCount = 2, Margin = new Padding(0, 4, 0, 4) };
                row.RowStyles.Add(new RowStyle(SizeType.Percent, 68));
                row.RowStyles.Add(new RowStyle(SizeType.Percent, 32));
                row.Controls.Add(editButton, 0, 0);
                row.Controls.Add(completeButton, 0, 1);
                items.Controls.Add(row);
            }
            items.ResumeLayout();
            selectedCard.Invalidate(true);
        }
        // Moves the calendar by delta months and loads that month. If loading fails, a message is
        // shown, but the grid is still redrawn for the new month with the old data. Day 1 of the
        // new month is then selected.
        async void MoveMonth(int delta)
        {
            month = month.AddMonths(delta);
            try
            {
                data = await LoadMonthScheduleCalendarAsync(data, month);
            }
            catch (Exception ex)
            {
                MainForm.ShowInfo(L("일정 변경", "Edit schedule"), ex.Message);
            }
            UpdateMonthData();
            SelectDay(new DateTime(month.Year, month.Month, 1));
        }
        // Rebuilds the grid: weekday names in row 0, then 42 day buttons covering six weeks from
        // the Sunday on or before the 1st. If the 1st is a Wednesday, cell 0 is the Sunday three
        // days earlier; cell 10 goes to row 2, column 3. The colours follow a fixed priority:
        // selected first, then today, then in-month, then outside the month.
        void UpdateMonthData()
        {
            calendarGrid.SuspendLayout();
            calendarGrid.Controls.Clear();
            dateButtons.Clear();
            string[] weekdays = { L("일", "Sun"), L("월", "Mon"), L("화", "Tue"), L("수", "Wed"), L("목", "Thu"), L("금", "Fri"), L("토", "Sat") };
            for (int i = 0; i < 7; i++)
                calendarGrid.Controls.Add(Label(weekdays[i], 16 + i * 32, 68, 31, UiHelper.Font(7.8f, FontStyle.Bold)), i, 0);
            DateTime current = new(month.Year, month.Month, 1);
            while (current.DayOfWeek != DayOfWeek.Sunday) current = current.AddDays(-1);
            for (int cell = 0; cell < 42; cell++)
            {
                var currentDay = current;
                var dateButton = UiHelper.Button($"{currentDay.Day}", Color.Transparent, Color.Transparent);
                dateButton.FlatStyle = FlatStyle.Flat;
                dateButton.FlatAppearance.BorderSize = 0;
                bool isCurrentPeriod = currentDay.Month == month.Month;
                bool isSelected = currentDay.Date == selectedDay.Date;
                bool isToday = currentDay.Date == DateTime.Today;
                dateButton.BackColor = isSelected ? Color.FromArgb(48, 113, 244) : isToday ? Color.FromArgb(231, 241, 251) : Color.White;
                dateButton.ForeColor = isSelected ? Color.White : isToday ? Color.FromArgb(49, 122, 205) : isCurrentPeriod ? Color.FromArgb(48, 60, 84) : Color.FromArgb(146, 155, 178);
                dateButton.Tag = currentDay;
                dateButton.Click += (_, _) => SelectDay(currentDay);
                dateButtons.Add(dateButton);
                int rowIndex = cell / 7 + 1;
                int columnIndex = cell % 7;
                calendarGrid.Controls.Add(dateButton, columnIndex, rowIndex);
                current = current.AddDays(1);
            }
            calendarGrid.ResumeLayout();
            calendarGrid.Invalidate();
        }
        // Jumps to the schedule's day, then marks that schedule so the next save updates it rather
        // than creating a new one.
        void SelectScheduleForEdit(DashboardSchedule schedule)
        {
            SelectDay(schedule.ScheduleDate.Date);
            editingSchedule = schedule;
        }

        var editor = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        editor.Paint += (_, e) => RoundPanel(editor, e.Graphics, Color.White, 16);
        var titleInput = new TextBox { Left = 18, Top = 54, Width = 218, Font = UiHelper.Font(9) };
        var descriptionInput = new TextBox { Left = 18, Top = 104, Width = 218, Font = UiHelper.Font(9) };
        var startTime = new ComboBox { Left = 18, Top = 138, Width = 92, Height = 30, DropDownStyle = ComboBoxStyle.DropDownList, Font = UiHelper.Font(9) };
        var endTime = new ComboBox { Left = 144, Top = 138, Width = 92, Height = 30, DropDownStyle = ComboBoxStyle.DropDownList, Font = UiHelper.Font(9) };
        // Fills the start list with 33 half-hour entries beginning at 08:00.
        for (TimeSpan time = TimeSpan.FromMinutes(8 * 60); time <= TimeSpan.FromMinutes(24 * 60); time += TimeSpan.FromMinutes(30))
        {
            startTime.Items.Add(time.ToString(@"hh\:mm"));
        }
        // Rebuilds the end list whenever the start changes. It offers the 32 half-hour marks from
        // 08:00 to 23:30 that are at or after the start, so a 09:00 start leaves 30 entries, 09:00
        // through 23:30. The previous end stays selected if it is still at or after the start;
        // otherwise the selection is cleared.
        startTime.SelectedIndexChanged += (_, _) =>
        {
            string? previousEnd = endTime.SelectedItem?.ToString();
            // With no start selected, or text that cannot be parsed, the minimum falls to zero and
            // all 32 end times appear.
            TimeSpan minimum = TimeSpan.TryParse(startTime.SelectedItem?.ToString(), out var startValue) ? startValue : TimeSpan.Zero;
            endTime.BeginUpdate();
            endTime.Items.Clear();
            foreach (var time in Enumerable.Range(0, 32)
                .Select(index => TimeSpan.FromMinutes(8 * 60 + index * 30))
                .Where(time => time >= minimum))
            {
                endTime.Items.Add(time.ToString(@"hh\:mm"));
            }
            endTime.EndUpdate();
            endTime.SelectedItem = previousEnd != null && TimeSpan.TryParse(previousEnd, out TimeSpan selectedEnd) && selectedEnd >= minimum
                ? previousEnd
                : null;
            endTime.Invalidate();
        };
        // Setting 09:00 raises SelectedIndexChanged, which fills the end list before the dialog is
        // shown; no end time is selected yet.
        startTime.SelectedItem = TimeSpan.FromMinutes(9 * 60).ToString(@"hh\:mm");
        endTime.Left = 144;
        var save = UiHelper.Button(L("일정 저장", "Save schedule"), Color.White, Color.FromArgb(40, 126, 241));
        save.FlatAppearance.BorderColor = Color.FromArgb(40, 126, 241);
        save.Left = 18;
        save.Height = 32;
        save.Tag = true;
        // Stretches both text boxes to the editor width minus 36, with a floor of 160. The end
        // combo is right-aligned 18 px from the edge but never overlaps the start combo, and Save
        // stays 14 px above the bottom.
        editor.Resize += (_, _) =>
        {
            titleInput.Width = Math.Max(160, editor.ClientSize.Width - 36);
            descriptionInput.Width = Math.Max(160, editor.ClientSize.Width - 36);
            endTime.Left = Math.Max(startTime.Right + 8, editor.ClientSize.Width - endTime.Width - 18);
            save.Top = editor.ClientSize.Height - save.Height - 14;
            save.Width = Math.Max(160, editor.ClientSize.Width - 36);
        };
        // Checks, in order, that the grid has dates, that the title and description are both
        // non-blank, that end times exist, and that the end is after the start. A missing start
        // counts as 09:00 and a missing end as 10:00, so 09:00 with no end passes, while 10:30
        // with no end fails the end-after-start check.
        async void SaveSchedule(object? sender, EventArgs e)
        {
            if (dateButtons.Count == 0)
            {
                MainForm.ShowInfo(L("일정 등록", "Schedule registration"), L("선택할 날짜가 없습니다.", "There is no date available."));
                return;
            }
            string scheduleTitle = titleInput.Text.Trim();
            string description = descriptionInput.Text.Trim();
            if (string.IsNullOrWhiteSpace(scheduleTitle) || string.IsNullOrWhiteSpace(description))
            {
                MainForm.ShowInfo(L("일정을 입력하세요.", "Fill in the schedule form."),
                    L("제목과 설명을 모두 입력해 주세요.", "Enter both title and description."));
                return;
            }
            if (endTime.Items.Count == 0)
            {
                MainForm.ShowInfo(L("종료 시각 선택", "Select end time"),
                    L("올바른 종료 시각을 선택하세요.", "Please select a valid end time."));
                return;
            }
            TimeSpan startOn = startTime.SelectedItem is string startText && TimeSpan.TryParse(startText, out TimeSpan parsedStartOn)
                ? parsedStartOn
                : new TimeSpan(9, 0, 0);
            TimeSpan endOn = endTime.SelectedItem is string end && TimeSpan.TryParse(end, out TimeSpan parsedEndOn)
                ? parsedEndOn
                : new TimeSpan(10, 0, 0);
            if (endOn <= startOn)
            {
                MainForm.ShowInfo(L("종료 시각을 확인하세요.", "Check end time."),
                    L("종료 시각은 시작 시각보다 늦어야 합니다.", "End time must be later than start time."));
                return;
            }
            TimeSpan startValue = startOn;
            TimeSpan endValue = endOn;
            // Both timestamps are the selected day at midnight plus the chosen time, written in
            // the round-trip "o" format, so 09:30 becomes that day's 09:30 with its offset or kind
            // marker.
            string workDate = selectedDay.Add(startValue).ToString("o");
            string workLogEnd = selectedDay.Add(endValue).ToString("o");
            string type = "SCHEDULE";
            var existing = editingSchedule;
            bool saved;
            try
            {
                if (existing?.TodoId is long todoId)
                    saved = (await _api.UpdateTodoAsync(todoId, workDate, workLogEnd, type, scheduleTitle, description)) != null;
                else
                    saved = (await _api.CreateScheduleAsync(workDate, workLogEnd, type, scheduleTitle, description)) != null;
                if (!saved) return;
                editingSchedule = null;
                // The month is reloaded inside the try block, so a failed reload is reported the
                // same way as a failed save and the form is not reset.
                data = await LoadMonthScheduleCalendarAsync(data, month);
            }
            catch (Exception ex)
            {
                MainForm.ShowInfo(L("일정 등록", "Schedule registration"), ex.Message);
                return;
            }
            // After a successful save, the grid and the day list are redrawn and the inputs are
            // cleared. The start resets to 09:00 (index 2); Math.Max turns a missing item's -1
            // into 0. The dashboard reload runs last.
            UpdateMonthData();
            SelectDay(selectedDay);
            titleInput.Clear();
            descriptionInput.Clear();
            startTime.SelectedIndex = Math.Max(0, startTime.Items.IndexOf(new TimeSpan(9, 0, 0).ToString(@"hh\:mm")));
            await LoadDataAsync();
        }
        Label editorLabel = Label(L("추가 또는 변경", "Add/Edit"), 16, 12, 144, UiHelper.Font(9.4f, FontStyle.Bold));
        Label titleLabel = Label(L("제목", "Title"), 16, 32, 64, UiHelper.Font(8.2f, FontStyle.Bold));
        Label descriptionLabel = Label(L("설명", "Description"), 16, 82, 64, UiHelper.Font(8.2f, FontStyle.Bold));
        save.Click += SaveSchedule;
        editor.Controls.Add(editorLabel);
        editor.Controls.Add(titleLabel);
        editor.Controls.Add(titleInput);
        editor.Controls.Add(descriptionLabel);
        editor.Controls.Add(descriptionInput);
        editor.Controls.Add(startTime);
        editor.Controls.Add(endTime);
        editor.Controls.Add(save);
        previousMonth.Click += (_, _) => MoveMonth(-1);
        // Returns the calendar to the current month and selects today, using the data already held
        // in data.
        todayButton.Click += (_, _) =>
        {
            month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            UpdateMonthData();
            SelectDay(DateTime.Today);
        };
        nextMonth.Click += (_, _) => MoveMonth(1);
        dialog.Controls.Add(calendarCard);
        dialog.Controls.Add(selectedCard);
        dialog.Controls.Add(itemsCard);
        itemsCard.Controls.Add(editor);
        // The grid is drawn before selection so the dialog opens with its month, label and day
        // list filled; SelectDay repeats the grid and label update for the same day.
        UpdateMonthData();
        monthLabel.Text = $"{month.Year}-{month.Month:00}";
        SelectDay(selectedDay);
        dialog.TopLevel = true;
        // ShowDialog blocks until the editor closes; the refresh lines after it run only then.
        dialog.ShowDialog(this);
        RenderWeekDays();
        await LoadDataAsync();
    }
}
