using System.Globalization;

namespace IntegratedManagement.Client;

/// <summary>
/// The schedule members the other dashboard parts call and no part declares: this week's days and
/// preview on the page, the calendar dialog's time lists, card painting and save, and the state of
/// the calendar panel (DashboardPage.CalendarPanel) that the dialog (DashboardPage.CalendarDialog)
/// hands over.
/// </summary>
internal sealed partial class DashboardPage
{
    /// <summary>The half-hour slots of a day that the schedule editor offers.</summary>
    static readonly string[] times = Enumerable.Range(0, 48).Select(slot => $"{slot / 2:00}:{slot % 2 * 30:00}").ToArray();

    private static ComboBox Times(string selected)
    {
        var combo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 180 };
        combo.Items.AddRange(times);
        combo.SelectedItem = selected;
        return combo;
    }

    private static int TimeToMinutes(string time) =>
        TimeSpan.TryParse(time, CultureInfo.InvariantCulture, out var value) ? (int)value.TotalMinutes : 0;

    private void CalendarGridPanel_Paint(object? sender, PaintEventArgs e) => PaintCard(sender, e);

    private void SelectedCardPanel_Paint(object? sender, PaintEventArgs e) => PaintCard(sender, e);

    private void ItemsCardPanel_Paint(object? sender, PaintEventArgs e) => PaintCard(sender, e);

    private void EditorPanel_Paint(object? sender, PaintEventArgs e) => PaintCard(sender, e);

    private static void PaintCard(object? sender, PaintEventArgs e)
    {
        if (sender is Control card) PaintRoundedSurface(card, e.Graphics, card.BackColor, 12);
    }

    /// <summary>Saves a schedule on the day, then reloads the page; a blank title is refused before any request.</summary>
    private async Task RegisterScheduleAsync(DateTime day, string start, string end, string title, string description)
    {
        if (string.IsNullOrWhiteSpace(title)) throw new InvalidOperationException(Wt.Cp.cs(1746));
        await _api.CreateScheduleAsync(new DashboardScheduleInput(day.ToString(Wt.Cp.cs(90)), title.Trim(), (description ?? string.Empty).Trim(), start, end));
        await LoadDataAsync();
    }

    /// <summary>
    /// This week (Sunday first, as the calendar) as day buttons with their schedule counts, each
    /// opening the calendar on its day, and the week's schedules in time order; a load failure
    /// shows its message above them.
    /// </summary>
    private void SetSchedules(string? warning)
    {
        var weekStart = DateTime.Today.AddDays(-(int)DateTime.Today.DayOfWeek);
        foreach (var old in _scheduleDays.Controls.Cast<Control>().Concat(_schedulePreview.Controls.Cast<Control>()).ToList()) old.Dispose();
        for (int i = 0; i < 7; i++)
        {
            var day = weekStart.AddDays(i);
            int count = _schedules.Count(schedule => schedule.ScheduleDate.Date == day);
            var button = new Button { Text = count > 0 ? $"{day.Day}{Environment.NewLine}{count}" : day.Day.ToString(), Tag = day, Size = new Size(33, 72), Margin = new Padding(1), FlatStyle = FlatStyle.Flat, BackColor = day == DateTime.Today ? Color.FromArgb(221, 236, 255) : Color.White, ForeColor = Color.FromArgb(32, 42, 59) };
            button.FlatAppearance.BorderColor = count > 0 ? Color.FromArgb(48, 113, 244) : Color.FromArgb(230, 235, 244);
            button.Click += async (_, _) => await ShowCalendarAsync(day);
            _scheduleDays.Controls.Add(button);
        }
        if (warning is not null) _schedulePreview.Controls.Add(new Label { Text = warning, Width = 226, Height = 34, ForeColor = Color.FromArgb(220, 75, 75) });
        foreach (var schedule in _schedules.Where(item => item.ScheduleDate.Date >= weekStart && item.ScheduleDate.Date < weekStart.AddDays(7)).OrderBy(item => item.ScheduleDate).ThenBy(item => item.StartTime, StringComparer.Ordinal))
            _schedulePreview.Controls.Add(new Label { Text = $"{schedule.ScheduleDate:MM-dd} {DashboardCalendarPanel.FormatTime(schedule)} {schedule.Title}", Width = 226, Height = 22, AutoEllipsis = true, ForeColor = Color.FromArgb(81, 99, 127) });
    }

    /// <summary>The controls and state of the calendar dialog, which ShowCalendarAsync builds and hands over.</summary>
    private sealed partial class DashboardCalendarPanel
    {
        public DashboardPage page;
        public Form dialog;
        public Label monthLabel, selectedLabel;
        public TableLayoutPanel calendarGrid;
        public List<Button> dateButtons;
        public FlowLayoutPanel items;
        public TextBox titleInput, descriptionInput;
        public ComboBox startTime, endTime;
        public DateTime month, selectedDay;
        public DashboardScheduleCalendar? data;

        /// <summary>The day of the grid's first cell: the Sunday on or before the 1st, where Render starts.</summary>
        public DateTime GridStart => month.AddDays(-(int)month.DayOfWeek);

        public static string FormatTime(DashboardSchedule schedule) => $"{schedule.StartTime} - {schedule.EndTime}";
    }
}

/// <summary>The month the calendar dialog shows: the day of its first cell and the loaded schedules.</summary>
internal sealed record DashboardData(DateTime Current, DashboardScheduleCalendar? Calendar);
