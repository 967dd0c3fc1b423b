/*
 * Draws a month of attendance records as a card: a header with the first row's user name and
 * department plus a record count, six summary counters computed from the rows, and a Monday-first
 * calendar grid where each day shows a morning and an afternoon segment. OnPaint both draws and
 * refills the list of segment rectangles and their rows. OnMouseMove searches that list to show a
 * tooltip with the hovered record's details, so hit testing follows the most recent paint. The
 * control owns the tooltip and releases it in Dispose.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

internal sealed class AttendanceCalendarCard : Control
{
    private readonly List<AttendanceManagementRow> _rows;
    private readonly DateTime _month;
    private readonly ToolTip _tip = new() { AutoPopDelay = 20000, InitialDelay = 250, ReshowDelay = 150 };
    /// <summary>
    /// Segment rectangles paired with the row drawn in them; cleared and refilled on every paint
    /// and searched in order by OnMouseMove.
    /// </summary>
    private readonly List<(Rectangle Bounds, AttendanceManagementRow Row)> _hit = [];
    /// <summary>
    /// Row whose tooltip is showing, so moving within the same segment does not hide and reshow it.
    /// </summary>
    private AttendanceManagementRow? _hover;
    public AttendanceCalendarCard(string month, IEnumerable<AttendanceManagementRow> rows)
    {
        _rows = rows.ToList();
        // Expects a year-month string; appending "-01" makes it parse to the first day of that
        // month, which the grid and date lookups start from.
        _month = DateTime.Parse(month + "-01");
        Height = 680;
        BackColor = Color.White;
        Margin = new Padding(0, 0, 14, 14);
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
    }
    private void DrawLabel(Graphics graphics, string text, Rectangle bounds, float size, Color color, bool bold = false, TextFormatFlags flags = TextFormatFlags.VerticalCenter)
    {
        using Font font = ReferenceUi.Font(size, bold);
        TextRenderer.DrawText(graphics, text, font, bounds, color, flags | TextFormatFlags.EndEllipsis);
    }
    private static string StatusText(string status) => status switch { "缺卡" => baa.dvb.Jm(), "迟到" => baa.dvb.JN(), "休息" => baa.dvb.Jn(), _ => baa.dvb.Iz() };
    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        _hit.Clear();
        using Pen p = new(ReferenceUi.Border);
        using var path = CustomerRoundedPanel.RoundedPath(new Rectangle(0, 0, Width - 1, Height - 1), 18);
        g.DrawPath(p, path);
        AttendanceManagementRow first = _rows[0];
        DrawLabel(g, first.UserName, new Rectangle(14, 14, Width - 140, 25), 10, ReferenceUi.Ink, true);
        DrawLabel(g, first.DepartmentName, new Rectangle(14, 39, Width - 70, 20), 8, ReferenceUi.Muted);
        DrawLabel(g, _rows.Count + "条记录", new Rectangle(Width - 115, 14, 100, 25), 8, ReferenceUi.Muted, false, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        // Work days count distinct dates having any non-"休息" row; normal and supplement split
        // those non-"休息" rows by whether PunchMode is "补打卡"; vacation counts only "休息" rows
        // falling Monday to Friday.
        int workDays = _rows.Where(x => x.Status != "休息").Select(x => x.CheckTime.Date).Distinct().Count(), normal = _rows.Count(x => x.Status != "休息" && x.PunchMode != "补打卡"), supplement = _rows.Count(x => x.Status != "休息" && x.PunchMode == "补打卡"), vacation = _rows.Count(x => x.Status == "休息" && x.CheckTime.DayOfWeek is not (DayOfWeek.Sunday or DayOfWeek.Saturday)), absent = _rows.Count(x => x.Status == "缺卡"), late = _rows.Count(x => x.Status == "迟到");
        string[] labels = [baa.dvb.Jo(), baa.dvb.JP(), baa.dvb.Jp(), baa.dvb.JQ(), baa.dvb.Jq(), baa.dvb.JR()];
        int[] values = [workDays, normal, supplement, vacation, absent, late];
        // Six equal boxes span the width minus a 14 px margin on each side; with Width 700 each
        // box is 112 px wide, and the int casts truncate positions.
        float boxW = (Width - 28) / 6f;
        for (int i = 0; i < 6; i++)
        {
            Rectangle box = new(14 + (int)(i * boxW), 72, (int)boxW, 64);
            // By the order of values, boxes 2, 3 and 4 (supplement, vacation, absent) get their
            // own colours; the rest use ink on pale blue.
            Color accent = i switch { 4 => Color.FromArgb(194, 151, 31), 3 => Color.FromArgb(232, 94, 112), 2 => Color.FromArgb(240, 139, 43), _ => ReferenceUi.Ink };
            Color fill = i switch { 4 => Color.FromArgb(255, 250, 233), 3 => Color.FromArgb(255, 242, 244), 2 => Color.FromArgb(255, 247, 234), _ => Color.FromArgb(247, 250, 255) };
            using var fillBrush = new SolidBrush(fill);
            g.FillRectangle(fillBrush, box);
            g.DrawRectangle(p, box);
            DrawLabel(g, labels[i], new Rectangle(box.X, box.Y + 2, box.Width, 28), 7, accent, false, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            DrawLabel(g, values[i].ToString(), new Rectangle(box.X, box.Y + 30, box.Width, 28), 12, accent, true, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        float cellW = (Width - 28) / 7f;
        string[] weekdays = [baa.dvb.Jr(), baa.dvb.JS(), baa.dvb.Js(), baa.dvb.JT(), baa.dvb.Jt(), baa.dvb.JU(), baa.dvb.Ju()];
        for (int i = 0; i < 7; i++)
        {
            DrawLabel(g, weekdays[i], new Rectangle(14 + (int)(i * cellW), 146, (int)cellW, 26), 8, ReferenceUi.Muted, false, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        // Converts DayOfWeek (Sunday is 0) to a Monday-first column: Monday gives 0, Wednesday (3)
        // gives 2, Sunday gives 6.
        int offset = ((int)_month.DayOfWeek + 6) % 7;
        int daysInMonth = DateTime.DaysInMonth(_month.Year, _month.Month);
        for (int d = 1; d <= daysInMonth; d++)
        {
            int cell = offset + d - 1;
            // Column is cell % 7 and week row is cell / 7; with offset 2, day 8 is cell 9, column
            // 2, second week, at y 180 + 80 = 260.
            Rectangle r = new(14 + (int)((cell % 7) * cellW), 180 + (cell / 7) * 80, (int)cellW - 4, 76);
            using var fill = new SolidBrush(Color.FromArgb(248, 250, 254));
            g.FillRectangle(fill, r);
            // Columns 5 and 6 are Saturday and Sunday in Monday-first order, so those day numbers
            // are orange.
            DrawLabel(g, d.ToString(), new Rectangle(r.X + 6, r.Y, r.Width - 8, 24), 8, cell % 7 >= 5 ? Color.FromArgb(239, 148, 66) : ReferenceUi.Ink, true);
            DateTime date = _month.AddDays(d - 1);
            var items = _rows.Where(x => x.CheckTime.Date == date).ToList();
            for (int s = 0; s < 2; s++)
            {
                bool am = s == 0;
                // Rows before noon fill the morning segment and the rest the afternoon one; the
                // afternoon list is reversed so its latest record comes first.
                var src = items.Where(x => (x.CheckTime.Hour < 12) == am).OrderBy(x => x.CheckTime).ToList();
                if (!am) src.Reverse();
                // Prefers a row whose CheckType matches the value expected for this segment,
                // falling back to the earliest morning or latest afternoon row.
                var row = src.FirstOrDefault(x => x.CheckType == (am ? baa.dvb.kf() : baa.dvb.Jv())) ?? src.FirstOrDefault();
                Rectangle seg = new(r.X + 4, r.Y + 26 + s * 23, r.Width - 8, 21);
                // Red for "缺卡" or "迟到", blue for "休息", grey for a null status, green otherwise;
                // the fill below uses the same colour at alpha 22.
                Color color = row?.Status is "缺卡" or "迟到" ? Color.FromArgb(222, 82, 103) : row?.Status == "休息" ? ReferenceUi.Blue : row?.Status is null ? Color.FromArgb(169, 179, 196) : Color.FromArgb(45, 166, 121);
                using var brush = new SolidBrush(row is null ? Color.FromArgb(242, 245, 250) : Color.FromArgb(22, color));
                g.FillRectangle(brush, seg);
                DrawLabel(g, row is null ? baa.dvb.JV() : StatusText(row.Status!), seg, 8, color, false, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                // Only segments that hold a record become hover targets.
                if (row is not null) _hit.Add((seg, row));
            }
        }
    }
    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // When no rectangle contains the point, FirstOrDefault yields a default tuple whose Row is
        // null.
        AttendanceManagementRow? row = _hit.FirstOrDefault(x => x.Bounds.Contains(e.Location)).Row;
        // Returning early when the hovered row is unchanged stops the tooltip from being hidden
        // and reshown on every mouse move.
        if (Equals(_hover, row)) return;
        _hover = row;
        _tip.Hide(this);
        if (row is null) return;
        string type = row.CheckType == baa.dvb.Jv() ? baa.dvb.Jw() : row.CheckType == "休息" ? baa.dvb.Jn() : baa.dvb.JW();
        string mode = row.PunchMode == "补打卡" ? baa.dvb.JY() : row.PunchMode == "休息" ? baa.dvb.Jn() : baa.dvb.Jx();
        _tip.Show($"状态: {StatusText(row.Status!)}\n打卡: {type}\n时间: {row.CheckTime:yyyy-MM-dd HH:mm:ss}\n方式: {mode}\n考勤点: {row.Location}\n地址: {row.Address}\n备注: {row.Remark}", this, e.X + 10, e.Y + 16);
    }
    protected override void OnMouseLeave(EventArgs e)
    {
        // Clearing _hover lets the tooltip show again when the pointer re-enters the same segment.
        _hover = null;
        _tip.Hide(this);
        base.OnMouseLeave(e);
    }

    protected override void Dispose(bool disposing)
    {
        // The tooltip is disposed only on explicit disposal, not on the finalizer path.
        if (disposing) _tip.Dispose();
        base.Dispose(disposing);
    }
}
