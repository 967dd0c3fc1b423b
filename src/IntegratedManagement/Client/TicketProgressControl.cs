using System.Drawing.Drawing2D;

namespace IntegratedManagement.Client;

/// <summary>
/// The steps of one sub-ticket as a horizontal timeline: created, accepted, started, reviewed,
/// finished, confirmed and closed, each with its time once reached.
/// </summary>
internal sealed class TicketProgressControl : Control
{
    private readonly (string Label, DateTime? Time)[] _steps;

    public TicketProgressControl(TicketSubItem sub)
    {
        _steps = new (string, DateTime?)[]
        {
            ("创建", sub.CreatedAt),
            ("接收", sub.AcceptTime),
            ("开始", sub.StartTime),
            (baa.dvb.aFI(), sub.ReviewTime),
            ("完成", sub.ActualCompletionTime ?? sub.FinishTime),
            ("确认", sub.ConfirmTime),
            (baa.dvb.zs(), sub.CloseTime)
        };
        DoubleBuffered = true;
        BackColor = Color.FromArgb(248, 250, 253);
        Font = ReferenceUi.Font(8);
    }

    /// <summary>How many of the steps are reached, in order: a step counts once it and all before it have a time.</summary>
    public int ReachedSteps => _steps.TakeWhile(step => step.Time.HasValue).Count();

    public int PreferredHeight() => 103;

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        var reached = ReachedSteps;
        var gap = Math.Max(1, (Width - 40) / Math.Max(1, _steps.Length - 1));
        using var done = new SolidBrush(Color.FromArgb(47, 115, 246));
        using var open = new SolidBrush(Color.FromArgb(210, 218, 232));
        using var line = new Pen(Color.FromArgb(210, 218, 232), 2);
        for (var i = 0; i < _steps.Length; i++)
        {
            var x = 20 + i * gap;
            if (i > 0) e.Graphics.DrawLine(line, x - gap + 8, 24, x - 8, 24);
            e.Graphics.FillEllipse(i < reached ? done : open, x - 7, 17, 14, 14);
            var text = new Rectangle(x - gap / 2, 38, gap, 18);
            TextRenderer.DrawText(e.Graphics, _steps[i].Label, Font, text, ReferenceUi.Ink, TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
            TextRenderer.DrawText(e.Graphics, _steps[i].Time?.ToString("MM-dd HH:mm") ?? "-", Font, new Rectangle(text.X, 60, gap, 18), ReferenceUi.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.EndEllipsis);
        }
    }
}
