/*
 * Draws a month calendar grid and the schedule list for the selected day, and handles month
 * navigation, day selection, schedule creation and deletion. State lives in the panel's month,
 * selectedDay and data fields; LoadMonthAsync fetches data for month and then calls Render, which
 * rebuilds the grid buttons and the item rows from those fields. The helper classes hold the
 * colours, glyphs and controls that their paint handlers draw with.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

internal sealed partial class DashboardPage : UserControl
{
    private sealed partial class DashboardCalendarPanel
    {
        /// <summary>
        /// Rebuilds the visible calendar from month, selectedDay and data; data may be null, in
        /// which case every count is zero and the item list is empty.
        /// </summary>
        public void Render()
        {
            selectedLabel.Text = selectedDay.ToString(Wt.Cp.cs(1264));
            monthLabel.Text = month.ToString(Wt.Cp.cs(1301));
            DateTime firstDay = new(month.Year, month.Month, 1);
            int firstDayOffset = (int)firstDay.DayOfWeek;
            int daysInMonth = DateTime.DaysInMonth(month.Year, month.Month);
            // Ceiling of cells needed divided by seven: a month starting on Saturday (offset 6)
            // with 31 days gives (6+31+6)/7 = 6 rows, while a 28-day month starting on Sunday
            // gives (0+28+6)/7 = 4.
            int rowCount = (firstDayOffset + daysInMonth + 6) / 7;
            // Row 0 is skipped; rows past rowCount collapse to absolute height 0 so the used rows
            // share 100 percent evenly.
            for (int row = 1; row < 7; row++)
            {
                calendarGrid.RowStyles[row].SizeType = row <= rowCount ? SizeType.Percent : SizeType.Absolute;
                calendarGrid.RowStyles[row].Height = row <= rowCount ? 100f / rowCount : 0;
            }
            for (int i = 0; i < dateButtons.Count; i++)
            {
                // Index firstDayOffset maps to month itself, so earlier indexes show trailing days
                // of the previous month; this relies on month holding the first of the month, as
                // SelectDay sets it. With offset 3, index 0 is three days before month.
                DateTime day = month.AddDays(i - firstDayOffset).Date;
                Button button = dateButtons[i];
                button.Visible = i < rowCount * 7;
                // Counts is keyed by the day formatted as a string, so this format must match the
                // one the calendar data uses.
                int count = data?.Counts.GetValueOrDefault(day.ToString(Wt.Cp.cs(90))) ?? 0;
                button.Text = count > 0 ? $"{day.Day}{Environment.NewLine}{count}{Wt.Cp.cs(1722)}" : day.Day.ToString();
                button.ForeColor = day.Month == month.Month ? Color.FromArgb(32, 42, 59) : Color.FromArgb(170, 178, 190);
                // The selected day takes priority over the highlight for days that have schedules.
                button.BackColor = day.Date == selectedDay.Date ? Color.FromArgb(221, 236, 255) : count > 0 ? Color.FromArgb(241, 247, 255) : Color.White;
                button.FlatAppearance.BorderColor = day.Date == selectedDay.Date ? Color.FromArgb(48, 113, 244) : Color.FromArgb(230, 235, 244);
            }
            // The rows are copied out before Clear so the loop does not walk a collection that is
            // being emptied.
            Control[] previousRows = items.Controls.Cast<Control>().ToArray();
            items.Controls.Clear();
            foreach (Control previous in previousRows)
            {
                DisposeRowTree(previous);
            }
            // Only items on the selected date are shown, in start-time order.
            DashboardSchedule[] selectedItems = data?.Items.Where(item => item.ScheduleDate.Date == selectedDay.Date).OrderBy(item => item.StartTime).ToArray() ?? Array.Empty<DashboardSchedule>();
            if (selectedItems.Length == 0)
            {
                items.Controls.Add(new Label { Text = $"{selectedDay:d}{Wt.Cp.cs(1555)}", Width = Math.Max(280, items.ClientSize.Width - 30), Height = Math.Max(90, items.ClientSize.Height - 30), TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(144, 152, 166), Font = new Font(Wt.Cp.cs(1314), 10) });
                return;
            }
            foreach (DashboardSchedule schedule in selectedItems)
            {
                // Rows with a description are taller so the description label at y 53, 30 high,
                // fits inside the 90-pixel row.
                Panel row = new()
                {
                    Width = Math.Max(300, items.ClientSize.Width - 28),
                    Height = string.IsNullOrWhiteSpace(schedule.Description) ? 68 : 90,
                    Margin = new(0, 0, 0, 8),
                    BackColor = Color.FromArgb(249, 251, 254),
                    Padding = new(10)
                };
                row.Controls.Add(new Label { Text = schedule.Title, Location = new(10, 7), Size = new(row.Width - 110, 22), AutoEllipsis = true, Font = new Font(Wt.Cp.cs(1314), 9, FontStyle.Bold), ForeColor = Color.FromArgb(43, 56, 80) });
                Button delete = new()
                {
                    Text = Wt.Cp.cs(1740),
                    Location = new(row.Width - 82, 5),
                    Size = new(68, 26),
                    Anchor = AnchorStyles.Top | AnchorStyles.Right,
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.White,
                    ForeColor = Color.FromArgb(220, 75, 75),
                    Font = new Font(Wt.Cp.cs(1314), 9),
                    Cursor = Cursors.Hand,
                    AccessibleName = Wt.Cp.cs(1739)
                };
                delete.FlatAppearance.BorderColor = Color.FromArgb(248, 205, 205);
                // The handler captures this row's schedule and reloads the month only when the
                // page reports a successful delete.
                delete.Click += async (_, _) =>
                {
                    if (await page.DeleteScheduleAsync(schedule))
                    {
                        await LoadMonthAsync();
                    }
                };
                row.Controls.Add(delete);
                row.Controls.Add(new Label { Text = FormatTime(schedule), Location = new(10, 32), Size = new(row.Width - 20, 18), Font = new Font(Wt.Cp.cs(1314), 8, FontStyle.Bold), ForeColor = Color.FromArgb(48, 113, 244) });
                if (!string.IsNullOrWhiteSpace(schedule.Description))
                {
                    row.Controls.Add(new Label { Text = schedule.Description, Location = new(10, 53), Size = new(row.Width - 20, 30), AutoEllipsis = true, ForeColor = Color.FromArgb(119, 135, 160) });
                }
                items.Controls.Add(row);
            }
        }
        /// <summary>
        /// Disposes children first, while each child's Parent is still set, so the font check below
        /// can compare against the parent. A font that is the default or is the same instance as
        /// the parent's counts as inherited and is left alone; any other font is disposed after its
        /// control.
        /// </summary>
        private static void DisposeRowTree(Control control)
        {
            foreach (Control child in control.Controls.Cast<Control>().ToArray())
            {
                DisposeRowTree(child);
            }
            // The font is read before Dispose so it can still be released afterwards.
            Font font = control.Font;
            bool ownsFont = !ReferenceEquals(font, Control.DefaultFont) && (control.Parent == null || !ReferenceEquals(font, control.Parent.Font));
            control.Dispose();
            if (ownsFont)
            {
                font.Dispose();
            }
        }
        /// <summary>
        /// True when the item falls on the currently selected day, ignoring time of day.
        /// </summary>
        public bool SelectionExists(DashboardSchedule item)
        {
            return item.ScheduleDate.Date == selectedDay.Date;
        }
        /// <summary>
        /// Fetches the calendar data for month and re-renders; any failure is shown as a message
        /// and the previous data and display are kept.
        /// </summary>
        public async Task LoadMonthAsync()
        {
            try
            {
                data = await page._api.GetScheduleCalendarAsync(month.ToString(Wt.Cp.cs(1302)));
                Render();
            }
            catch (Exception ex)
            {
                MainForm.Message(Wt.Cp.cs(1748), ex.Message);
            }
        }
        /// <summary>
        /// Moving to a day in another month switches month and loads it, and that load renders;
        /// otherwise only a render is needed. LoadMonthAsync reports its own errors, so its task is
        /// discarded.
        /// </summary>
        public void SelectDay(DateTime value)
        {
            selectedDay = value.Date;
            if (selectedDay.Year != month.Year || selectedDay.Month != month.Month)
            {
                month = new DateTime(selectedDay.Year, selectedDay.Month, 1);
                _ = LoadMonthAsync();
                return;
            }
            Render();
        }
        /// <summary>
        /// AddMonths keeps selectedDay unchanged, so the selection can lie outside the displayed
        /// month.
        /// </summary>
        public async void Previous_Click(object e, EventArgs f)
        {
            month = month.AddMonths(-1);
            await LoadMonthAsync();
        }
        public async void Next_Click(object e, EventArgs f)
        {
            month = month.AddMonths(1);
            await LoadMonthAsync();
        }
        public void Today_Click(object e, EventArgs f)
        {
            SelectDay(DateTime.Today);
        }
        /// <summary>
        /// Rejects a blank title before any request. If creation fails, the inputs are not cleared,
        /// so the user can retry.
        /// </summary>
        public async void Save_Click(object e, EventArgs f)
        {
            if (string.IsNullOrWhiteSpace(titleInput.Text))
            {
                MessageBox.Show(dialog, Wt.Cp.cs(1746), Wt.Cp.cs(1744), MessageBoxButtons.OK, MessageBoxIcon.Information);
                titleInput.Focus();
                return;
            }
            try
            {
                // A fallback string is used when no time is selected.
                string start = startTime.SelectedItem?.ToString() ?? Wt.Cp.cs(1568);
                string end = endTime.SelectedItem?.ToString() ?? Wt.Cp.cs(1568);
                await page._api.CreateScheduleAsync(new DashboardScheduleInput(selectedDay.ToString(Wt.Cp.cs(90)), titleInput.Text.Trim(), descriptionInput.Text.Trim(), start, end));
                titleInput.Clear();
                descriptionInput.Clear();
                // Resetting to index 0 assumes both time lists contain at least one entry.
                startTime.SelectedIndex = 0;
                endTime.SelectedIndex = 0;
                // The month reload catches its own errors, so the page-wide reload after it still
                // runs.
                await LoadMonthAsync();
                await page.LoadDataAsync();
            }
            catch (Exception ex)
            {
                MainForm.Message(Wt.Cp.cs(1747), ex.Message);
            }
        }
    }

    private sealed class DateComboBoxHelper
    {
        public ComboBox combo;
        public string placeholder;
        /// <summary>
        /// Index -1 is the empty edit area, which shows the placeholder in grey; a null item falls
        /// back to a fixed string.
        /// </summary>
        public void DrawItem(object f, DrawItemEventArgs e)
        {
            e.DrawBackground();
            string text = e.Index >= 0 ? combo.Items[e.Index]?.ToString() ?? Wt.Cp.cs(1568) : placeholder;
            Color color = e.Index >= 0 ? SystemColors.ControlText : Color.FromArgb(148, 163, 184);
            TextRenderer.DrawText(e.Graphics, text, combo.Font, e.Bounds, color, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            e.DrawFocusRectangle();
        }
    }

    private sealed class StatCardHelper
    {
        public Panel card;
        public Color softColor;
        public string glyph;
        public Label icon;
        public Color glyphColor;
        public void Paint(object f, PaintEventArgs e)
        {
            // Fills the card with a white rounded surface using radius 16.
            PaintRoundedSurface(card, e.Graphics, Color.White, 16);
        }
        /// <summary>
        /// Fills a 41 by 41 circle at the label's origin in the soft colour, then centres the glyph
        /// over the label's client area.
        /// </summary>
        public void PaintIcon(object f, PaintEventArgs e)
        {
            using SolidBrush soft = new(softColor);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.FillEllipse(soft, 0, 0, 41, 41);
            TextRenderer.DrawText(e.Graphics, glyph, icon.Font, icon.ClientRectangle, glyphColor, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
    }

    private sealed class DashboardActionButtonHelper
    {
        public Button button;
        public Color softColor;
        public string glyph;
        public string title;
        public void Paint(object f, PaintEventArgs e)
        {
            // A 26-pixel circle at x 7, vertically centred: for a 40-pixel-high button its top is
            // at (40 - 26) / 2 = 7.
            Rectangle circle = new(7, (button.Height - 26) / 2, 26, 26);
            using SolidBrush soft = new(softColor);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.FillEllipse(soft, circle);
            using Font fluentFont = new(Wt.Cp.cs(1461), 10);
            TextRenderer.DrawText(e.Graphics, glyph, fluentFont, circle, Color.FromArgb(62, 119, 233), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            // The title starts at x 37, four pixels past the circle's right edge at 33, and its
            // width leaves a 4-pixel right margin.
            TextRenderer.DrawText(e.Graphics, title, button.Font, new Rectangle(37, 2, button.Width - 41, button.Height - 4), button.ForeColor, TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
        }
    }

    private sealed class PanelRoundHelper
    {
        public Panel panel;
        public void Paint(object f, PaintEventArgs e)
        {
            // Fills the panel with a white rounded surface using radius 14.
            PaintRoundedSurface(panel, e.Graphics, Color.White, 14);
        }
    }
}
