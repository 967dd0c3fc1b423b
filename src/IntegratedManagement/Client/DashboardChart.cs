/*
 * Draws a line chart of one metric chosen from Points onto a panel, and shows a tooltip for the
 * point nearest the mouse. OnPaint picks each point's value by MetricIndex, scales the values into
 * a plot rectangle and draws gridlines, the filled area, the line, dots, x labels and staggered
 * value labels. It then caches the pixel positions and values in _renderedPoints and
 * _renderedValues. OnMouseMove hit-tests against that cache, so hovering reflects the last paint.
 * The Points and MetricIndex setters do not repaint the panel.
 */
namespace IntegratedManagement.Client;

internal sealed class DashboardChart : Panel
{
    private readonly ToolTip _pointTooltip = new() { InitialDelay = 250, ReshowDelay = 100, AutoPopDelay = 6000 };
    /// <summary>
    /// Pixel positions from the last paint, in the same order as _renderedValues; both are emptied
    /// when there is no data.
    /// </summary>
    private PointF[] _renderedPoints = Array.Empty<PointF>();
    private decimal[] _renderedValues = Array.Empty<decimal>();
    /// <summary>
    /// -1 means no point is hovered; OnMouseMove compares against it so the tooltip text is not
    /// reset on every move.
    /// </summary>
    private int _hoverIndex = -1;
    public IReadOnlyList<DashboardPoint> Points { get; set; } = Array.Empty<DashboardPoint>();
    /// <summary>
    /// 1 selects customers, 2 orders and 3 the completion rate (shown as a percentage); any other
    /// value selects revenue.
    /// </summary>
    public int MetricIndex { get; set; }

    public DashboardChart()
    {
        BackColor = Color.Transparent;
        DoubleBuffered = true;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        var g = e.Graphics;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var font = new Font(UiFontPicker.GetDashboardUiFontFamily(), 8);
        using var brush = new SolidBrush(Color.FromArgb(142, 152, 168));
        using var grey = new Pen(Color.FromArgb(235, 238, 243));
        using var blue = new Pen(Color.FromArgb(48, 113, 244), 3);
        // The left margin of 72 leaves room for the 64-pixel-wide y labels; the minimum sizes keep
        // a small panel drawable.
        var plot = new Rectangle(72, 32, Math.Max(100, Width - 100), Math.Max(120, Height - 82));
        var values = Points.Select(point => MetricIndex switch
        {
            1 => (decimal)point.Customers,
            2 => (decimal)point.Orders,
            3 => point.CompletionRate,
            _ => point.Revenue
        }).ToArray();
        if (values.Length == 0)
        {
            _renderedPoints = Array.Empty<PointF>();
            _renderedValues = Array.Empty<decimal>();
            TextRenderer.DrawText(g, "暂无数据", font, ClientRectangle, Color.FromArgb(143, 157, 180), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            return;
        }

        // Flooring max at 1 gives all-zero data a nonzero range. For values 10..50: scaleTop = 50
        // + 8 = 58, scaleBottom = max(0, 10 - 9.6) = 0.4, step = 14.4.
        var max = Math.Max(1, values.Max());
        var min = values.Min();
        var scaleTop = max + Math.Max(1, (max - min) * 0.2m);
        var scaleBottom = Math.Max(0, min - Math.Max(1, (scaleTop - min) * 0.2m));
        var step = (scaleTop - scaleBottom) / 4m;
        // Five gridlines run from scaleTop at the top down to scaleBottom at the plot bottom.
        for (var i = 0; i < 5; i++)
        {
            var y = plot.Top + (i * plot.Height / 4);
            g.DrawLine(grey, plot.Left, y, plot.Right, y);
            var value = scaleTop - (step * i);
            var label = MetricIndex == 3 ? $"{value:#,0}%" : value.ToString("#,0");
            TextRenderer.DrawText(g, label, font, new Rectangle(0, y - 9, 64, 18), brush.Color, TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }

        // X uses integer division to space the points evenly; with a single point the divisor
        // stays 1, so that point sits at plot.Left. Y maps values linearly between scaleBottom and
        // scaleTop.
        var plotted = values.Select((value, index) => new PointF(
            plot.Left + (index * plot.Width / Math.Max(1, values.Length - 1)),
            plot.Bottom - (float)((value - scaleBottom) / Math.Max(1, scaleTop - scaleBottom)) * plot.Height)).ToArray();
        _renderedPoints = plotted;
        _renderedValues = values;
        if (plotted.Length > 1)
        {
            // Two baseline corners are appended so the polygon closes under the line for the
            // gradient fill.
            var fill = new List<PointF>(plotted) { new PointF(plotted[^1].X, plot.Bottom), new PointF(plotted[0].X, plot.Bottom) };
            using var path = new System.Drawing.Drawing2D.GraphicsPath();
            path.AddPolygon(fill.ToArray());
            using var gradient = new System.Drawing.Drawing2D.LinearGradientBrush(new Point(0, plot.Top), new Point(0, plot.Bottom), Color.FromArgb(70, 48, 113, 244), Color.FromArgb(7, 48, 113, 244));
            g.FillPath(gradient, path);
        }
        if (plotted.Length > 1)
        {
            g.DrawLines(blue, plotted);
        }
        using var dot = new SolidBrush(Color.White);
        using var dotBorder = new Pen(Color.FromArgb(71, 117, 222), 2);
        foreach (var point in plotted)
        {
            g.FillEllipse(dot, point.X - 4, point.Y - 4, 8, 8);
            g.DrawEllipse(dotBorder, point.X - 4, point.Y - 4, 8, 8);
        }

        // Keeps about eight x labels at most; for 20 points the step is ceil(2.5) = 3, which
        // labels indices 0, 3, …, 18.
        var labelStep = Math.Max(1, (int)Math.Ceiling(values.Length / 8.0));
        for (var i = 0; i < values.Length; i += labelStep)
        {
            var text = Points[i].Label;
            var x = plot.Left + (i * plot.Width / Math.Max(1, values.Length - 1));
            TextRenderer.DrawText(g, text, font, new Rectangle(x - 28, plot.Bottom + 14, 56, 18), brush.Color, TextFormatFlags.HorizontalCenter | TextFormatFlags.Top);
        }

        using var valueFont = new Font(UiFontPicker.GetDashboardUiFontFamily(), values.Length > 12 ? 7 : 8, FontStyle.Bold);
        for (var i = 0; i < values.Length; i++)
        {
            var text = FormatPointValue(values[i]);
            var size = TextRenderer.MeasureText(text, valueFont, new Size(56, 18), TextFormatFlags.NoPadding);
            var width = Math.Clamp(size.Width + 4, 20, values.Length > 12 ? 34 : 70);
            var x = (int)plotted[i].X;
            // Odd-indexed labels sit 14 pixels higher so that neighbouring labels stagger; y is
            // clamped to at least 1 to stay inside the panel.
            var y = Math.Max(1, (int)plotted[i].Y - 23 - (i % 2 == 0 ? 0 : 14));
            TextRenderer.DrawText(g, text, valueFont, new Rectangle(x - width / 2, y, width, 16), Color.FromArgb(38, 91, 195), TextFormatFlags.HorizontalCenter | TextFormatFlags.Bottom | TextFormatFlags.NoPadding);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var nearestIndex = -1;
        // The hit radius is 12 pixels, compared as a squared distance so no square root is needed.
        var nearestDistance = 12f * 12f;
        for (var i = 0; i < _renderedPoints.Length; i++)
        {
            var dx = _renderedPoints[i].X - e.X;
            var dy = _renderedPoints[i].Y - e.Y;
            var distance = dx * dx + dy * dy;
            if (distance < nearestDistance)
            {
                nearestIndex = i;
                nearestDistance = distance;
            }
        }

        // Points may have been replaced since the last paint, so the index is also checked against
        // Points.Count.
        if (nearestIndex < 0 || nearestIndex >= _renderedValues.Length || nearestIndex >= Points.Count)
        {
            if (_hoverIndex >= 0)
            {
                _pointTooltip.SetToolTip(this, string.Empty);
            }
            _hoverIndex = -1;
            return;
        }

        // The same point is still hovered, so the tooltip is left alone to avoid restarting it.
        if (_hoverIndex == nearestIndex)
        {
            return;
        }

        _hoverIndex = nearestIndex;
        var value = _renderedValues[nearestIndex];
        var valueText = MetricIndex switch
        {
            0 => $"营业额 {value:0.##}",
            3 => $"{value:0.#}%",
            _ => value.ToString("#,0")
        };
        _pointTooltip.SetToolTip(this, $"{Points[nearestIndex].Label}  {valueText}");
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hoverIndex = -1;
        _pointTooltip.SetToolTip(this, string.Empty);
    }

    /// <summary>
    /// Up to 12 points show whole numbers, or percentages with one decimal. With more points the
    /// labels are compacted: 4200 becomes "4k", and percentages drop their decimals.
    /// </summary>
    private string FormatPointValue(decimal value)
    {
        if (Points.Count <= 12)
        {
            return MetricIndex switch
            {
                0 => value.ToString("#,0"),
                3 => $"{value:0.#}%",
                _ => value.ToString("#,0")
            };
        }

        if (MetricIndex == 3)
        {
            return $"{value:0}%";
        }

        if (Math.Abs(value) >= 1000)
        {
            return $"{value / 1000:0}k";
        }

        return MetricIndex == 0 ? $"{value:0}" : $"{value:0.#}";
    }
}
