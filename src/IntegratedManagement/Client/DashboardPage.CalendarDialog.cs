/*
 * Builds and runs the dashboard's modal schedule dialog. On the left is a six-week month grid; on
 * the right are the selected day's heading, its item list and a form for adding a schedule. The
 * dialog creates its controls and hands them to a DashboardCalendarPanel, which loads the month
 * and fills them. The local month and selectedDay values, captured by the event handlers, decide
 * what is shown, and every reload here goes through Render. Two helpers follow: one opens a to-do
 * item with a guard against opening it twice, and one shows a pending announcement, then marks it
 * read and reloads the dashboard.
 */
namespace IntegratedManagement.Client;

internal sealed partial class DashboardPage : UserControl
{
    /// <summary>
    /// Returns only after the dialog closes. The first month is loaded and drawn before ShowDialog,
    /// which then blocks until the window is closed, and the using disposes the form and its
    /// controls afterwards. A null selectedDate starts on today.
    /// </summary>
    private async Task ShowCalendarAsync(DateTime? selectedDate)
    {
        using var dialog = new Form
        {
            Text = "업무 일정",
            Size = new Size(1060, 740),
            MinimumSize = new Size(980, 680),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.Sizable,
            MaximizeBox = true,
            MinimizeBox = false,
            BackColor = Color.FromArgb(244, 247, 251),
            Font = new Font("Segoe UI", 9F)
        };

        // The time part is dropped so this value compares equal to the grid's days, which are also
        // taken with .Date.
        var selectedDay = (selectedDate ?? DateTime.Today).Date;
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Padding = new Padding(14),
            BackColor = dialog.BackColor
        };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));

        var calendarCard = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Padding = new Padding(12)
        };
        calendarCard.Paint += CalendarGridPanel_Paint;

        var monthHeader = new Panel
        {
            Dock = DockStyle.Top,
            Height = 42,
            BackColor = Color.White
        };
        var monthLabel = new Label
        {
            Text = new DateTime(selectedDay.Year, selectedDay.Month, 1).ToString("yyyy.MM"),
            Location = new Point(12, 10),
            AutoSize = true,
            Font = new Font("Segoe UI", 11F, FontStyle.Bold),
            ForeColor = Color.FromArgb(51, 63, 83)
        };
        var previousMonth = new Button { Text = "<", Size = new Size(58, 28), Anchor = AnchorStyles.Top | AnchorStyles.Right, FlatStyle = FlatStyle.Flat, BackColor = Color.White };
        var todayButton = new Button { Text = "오늘", Size = new Size(46, 28), Anchor = AnchorStyles.Top | AnchorStyles.Right, FlatStyle = FlatStyle.Flat, BackColor = Color.White };
        var nextMonth = new Button { Text = ">", Size = new Size(58, 28), Anchor = AnchorStyles.Top | AnchorStyles.Right, FlatStyle = FlatStyle.Flat, BackColor = Color.White };
        // These positions are only a start; the Resize handler below moves the buttons to the
        // right edge as soon as the header gets its width.
        previousMonth.Location = new Point(0, 6);
        todayButton.Location = new Point(60, 6);
        nextMonth.Location = new Point(108, 6);
        monthHeader.Controls.AddRange(new Control[] { monthLabel, previousMonth, todayButton, nextMonth });
        // Keeps the three buttons right-aligned. For a 400 px wide header, next goes to x 342,
        // today to 294 (48 left of next) and previous to 240 (54 left of today).
        monthHeader.Resize += (_, _) =>
        {
            nextMonth.Location = new Point(monthHeader.Width - nextMonth.Width, 6);
            todayButton.Location = new Point(nextMonth.Left - 48, 6);
            previousMonth.Location = new Point(todayButton.Left - 54, 6);
        };

        // month always holds the first day of a month, and every handler below keeps it that way,
        // so SelectRender can compare only Year and Month.
        var month = new DateTime(selectedDay.Year, selectedDay.Month, 1);
        var calendarGrid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 7,
            RowCount = 7,
            BackColor = Color.White,
            Padding = new Padding(8, 2, 8, 8)
        };
        for (var column = 0; column < 7; column += 1)
        {
            calendarGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 14.285714F));
        }
        // The header row is a fixed 42 px and the six week rows share the rest equally. Six weeks
        // of seven cells cover any month, since a 31-day month starting on a Saturday spans six
        // weeks.
        calendarGrid.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        for (var row = 1; row < 7; row += 1)
        {
            calendarGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 16.666666F));
        }
        string[] headers = { "일", "월", "화", "수", "목", "금", "토" };
        for (var column = 0; column < headers.Length; column += 1)
        {
            calendarGrid.Controls.Add(new Label
            {
                Text = headers[column],
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(101, 111, 127),
                Font = new Font("Segoe UI", 9F)
            }, column, 0);
        }
        // The list order matches the grid order, and each button's Tag is its day offset from the
        // grid start, which the click handlers below read.
        var dateButtons = new List<Button>();
        for (var index = 0; index < 42; index += 1)
        {
            var button = new Button
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                FlatStyle = FlatStyle.Flat,
                TextAlign = ContentAlignment.TopLeft,
                Padding = new Padding(12, 10, 4, 4),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                BackColor = Color.White,
                ForeColor = Color.FromArgb(32, 42, 59),
                UseVisualStyleBackColor = false,
                Tag = index
            };
            button.FlatAppearance.BorderColor = Color.FromArgb(230, 235, 244);
            button.FlatAppearance.BorderSize = 1;
            dateButtons.Add(button);
            // Row 0 holds the weekday headers, so cells start at row 1. For example, index 15 goes
            // to column 1, row 3. Column 0 is Sunday, matching the headers and the day offsets of Render.
            calendarGrid.Controls.Add(button, index % 7, (index / 7) + 1);
        }
        // WinForms docks the last-added control first, so the header, added after the grid, takes
        // the top strip and the grid fills what remains.
        calendarCard.Controls.Add(calendarGrid);
        calendarCard.Controls.Add(monthHeader);

        var rightPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 3,
            BackColor = dialog.BackColor,
            Padding = new Padding(10, 0, 0, 0)
        };
        // The right column gives the selected-day heading a fixed 94 px and splits the rest 36 to
        // 64 between the item list and the editor.
        rightPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 94));
        rightPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 36));
        rightPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 64));

        var selectedCard = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(241, 247, 255),
            Padding = new Padding(16)
        };
        selectedCard.Paint += SelectedCardPanel_Paint;
        var selectedLabel = new Label
        {
            Dock = DockStyle.Fill,
            Font = new Font("Segoe UI", 14F, FontStyle.Bold),
            ForeColor = Color.FromArgb(35, 48, 73)
        };
        var selectedSubtitle = new Label
        {
            Text = "선택한 날짜의 할 일과 일정을 확인하고 저장합니다.",
            Dock = DockStyle.Bottom,
            Height = 30,
            ForeColor = Color.FromArgb(119, 135, 160),
            Font = new Font("Segoe UI", 8F)
        };
        // Same docking order as the calendar card: the Fill label is added first, so the subtitle
        // docked at the bottom keeps its 30 px.
        selectedCard.Controls.AddRange(new Control[] { selectedLabel, selectedSubtitle });

        var itemsCard = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Padding = new Padding(14)
        };
        itemsCard.Paint += ItemsCardPanel_Paint;
        // A top-down flow with no wrapping and AutoScroll stacks the items in one column that
        // scrolls vertically.
        var items = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            BackColor = Color.White,
            Padding = new Padding(2)
        };
        itemsCard.Controls.Add(items);

        var editor = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = Color.White,
            Padding = new Padding(18)
        };
        editor.Paint += EditorPanel_Paint;
        var titleLabel = new Label
        {
            Text = "추가할 일정",
            Location = new Point(18, 14),
            AutoSize = true,
            Font = new Font("Segoe UI", 12F, FontStyle.Bold),
            ForeColor = Color.FromArgb(35, 48, 73)
        };
        var titleInput = new TextBox { PlaceholderText = "제목", MaxLength = 120, Location = new Point(18, 48), Height = 34, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        var startTime = Times("07:00");
        var endTime = Times("10:00");
        startTime.Location = new Point(18, 92);
        startTime.Anchor = AnchorStyles.Top | AnchorStyles.Left;
        endTime.Location = new Point(222, 92);
        endTime.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Rebuilds the end-time choices every time the start changes, so an end can never be at or
        // before the start.
        startTime.SelectedIndexChanged += (_, _) =>
        {
            // Despite the name, this holds the end box's previous index, taken before Clear, so
            // the code can tell afterwards whether an end had been chosen.
            var startIndex = endTime.SelectedIndex;
            endTime.Items.Clear();
            // Keeps only times strictly later than the start; a null start counts as 07:00.
            endTime.Items.AddRange(times.Where(time => TimeToMinutes(time) > TimeToMinutes((string?)startTime.SelectedItem ?? "07:00")).ToArray());
            if (endTime.Items.Count > 0)
            {
                // The start itself is filtered out of the end list, so the exact lookup returns -1
                // and the index comes to 4, the fifth later slot. When four or fewer slots remain,
                // Math.Min(8, count - 1) picks the last one instead.
                endTime.SelectedItem = Math.Max(endTime.FindStringExact((string?)startTime.SelectedItem ?? "09:00") + 5, 0) is var index && index < endTime.Items.Count ? endTime.Items[index] : endTime.Items[Math.Min(8, endTime.Items.Count - 1)];
            }
            // If no end was chosen before the rebuild, the ninth slot (or the last one, if fewer
            // remain) replaces the pick above.
            if (startIndex < 0)
            {
                endTime.SelectedIndex = Math.Min(8, endTime.Items.Count - 1);
            }
        };
        var descriptionInput = new TextBox { PlaceholderText = "할 일 내용", Multiline = true, ScrollBars = ScrollBars.Vertical, MaxLength = 500, Location = new Point(18, 136), Height = 92, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        var save = new Button { Text = "저장", Location = new Point(18, 238), Height = 36, Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(65, 145, 248), ForeColor = Color.White, Font = new Font("Segoe UI", 9F, FontStyle.Bold) };
        save.FlatAppearance.BorderSize = 0;
        editor.Controls.AddRange(new Control[] { titleLabel, titleInput, startTime, endTime, descriptionInput, save });
        // The 36 px matches the 18 px left offset used by every editor control plus the same
        // margin on the right, with 180 px as the minimum width. The end box sits at the right but
        // never closer than 8 px to the start box.
        editor.Resize += (_, _) =>
        {
            foreach (var control in new Control[] { titleInput, descriptionInput, save })
            {
                control.Width = Math.Max(180, editor.Width - 36);
            }
            endTime.Left = Math.Max(startTime.Right + 8, editor.Width - 36 - endTime.Width);
        };

        rightPanel.Controls.Add(selectedCard, 0, 0);
        rightPanel.Controls.Add(itemsCard, 0, 1);
        rightPanel.Controls.Add(editor, 0, 2);
        root.Controls.Add(calendarCard, 0, 0);
        root.Controls.Add(rightPanel, 1, 0);
        dialog.Controls.Add(root);

        // data stays null until the first Render finishes, and date clicks are ignored until then.
        DashboardData? data = null;
        // The calendar panel loads and draws the month; these two hand it the month and day shown here.
        var calendar = new DashboardCalendarPanel { page = this, dialog = dialog, monthLabel = monthLabel, selectedLabel = selectedLabel, calendarGrid = calendarGrid, dateButtons = dateButtons, items = items, titleInput = titleInput, descriptionInput = descriptionInput, startTime = startTime, endTime = endTime };
        // Passes the current month and day to the panel, reloads the month, then snapshots the
        // grid start and the loaded data that the date clicks rely on.
        async Task Render()
        {
            calendar.month = month;
            calendar.selectedDay = selectedDay;
            await calendar.LoadMonthAsync();
            data = new DashboardData(calendar.GridStart, calendar.data);
        }
        // Choosing a day in another month, or asking for a reload, moves to that month and loads
        // it again. A day in the shown month only redraws the selection, and re-choosing the same
        // day does nothing.
        void SelectRender(DateTime previous, DateTime day, bool reload)
        {
            selectedDay = day;
            // A day of another month (the grid's leading and trailing cells) shows that month.
            if (reload || day.Year != month.Year || day.Month != month.Month)
            {
                month = new DateTime(day.Year, day.Month, 1);
                // Not awaited, so the click returns before the month has finished loading.
                _ = Render();
            }
            else if (previous != day)
            {
                calendar.selectedDay = day;
                calendar.Render();
            }
        }
        foreach (var target in dateButtons)
        {
            target.Click += (_, _) =>
            {
                // The day is the snapshot's start plus the cell offset; for example, index 8 is
                // the cell eight days later, the Monday of the second week row.
                if (target.Tag is int index && data is not null)
                {
                    SelectRender(selectedDay, data.Current.AddDays(index).Date, false);
                }
            };
        }
        // Paging changes only the shown month. selectedDay stays as it was and is passed to the
        // panel as is.
        previousMonth.Click += async (_, _) =>
        {
            month = month.AddMonths(-1);
            monthLabel.Text = month.ToString("yyyy.MM");
            await Render();
        };
        nextMonth.Click += async (_, _) =>
        {
            month = month.AddMonths(1);
            monthLabel.Text = month.ToString("yyyy.MM");
            await Render();
        };
        todayButton.Click += async (_, _) =>
        {
            // SelectRender is called with reload set, so the month is loaded again even when today
            // is already shown.
            month = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            SelectRender(selectedDay, DateTime.Today.Date, true);
        };
        save.Click += async (_, _) =>
        {
            try
            {
                // If a combo has no selection, the fixed fallback times are sent instead.
                await RegisterScheduleAsync(
                    selectedDay,
                    (string?)startTime.SelectedItem ?? "09:00",
                    (string?)endTime.SelectedItem ?? "09:30",
                    titleInput.Text,
                    descriptionInput.Text);
                titleInput.Clear();
                descriptionInput.Clear();
                // Start is set before end because changing the start rebuilds the end list, which
                // would discard an end chosen first.
                startTime.SelectedItem = "09:00";
                endTime.SelectedItem = "09:30";
                // Reloads the month so the new schedule shows in the grid and in the item list.
                await Render();
            }
            catch (Exception ex)
            {
                // Clearing is skipped on failure, so the typed title and description stay for
                // another try.
                MessageBox.Show(dialog, ex.Message, "일정", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };

        monthLabel.Text = month.ToString("yyyy.MM");
        // Loading before ShowDialog means the grid is already filled when the window appears.
        await Render();
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// The flag makes clicks that arrive while an item is still opening return at once. It is reset
    /// in finally, so a failed open does not block later ones.
    /// </summary>
    private async Task OpenTodoAsync(DashboardItem item)
    {
        if (_openingTodo)
        {
            return;
        }
        _openingTodo = true;
        try
        {
            await _openTodo(item);
        }
        catch (Exception ex)
        {
            MainForm.ShowError("상세 화면", ex.Message);
        }
        finally
        {
            _openingTodo = false;
        }
    }
    private async Task ShowPendingAnnouncementAsync()
    {
        try
        {
            // Returns quietly when no announcement is pending.
            var announcement = PendingAnnouncement();
            if (announcement is null)
            {
                return;
            }
            MessageBox.Show(this, announcement.Content, announcement.Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The mark-read call and the reload happen only after the message box is closed, and
            // only for an unread announcement. Any failure along the way lands in the catch below.
            if (!announcement.IsRead)
            {
                await _api.MarkDashboardItemReadAsync("Announcement", announcement.Id.ToString());
                // Reloads the dashboard so its data reflects the new read state.
                await LoadDataAsync();
            }
        }
        catch (Exception ex)
        {
            MainForm.ShowError("공지", ex.Message);
        }
    }
}
