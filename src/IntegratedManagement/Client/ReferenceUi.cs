/*
 * ReferenceUi builds Windows Forms controls in one shared colour and font scheme. Its factory
 * methods return new labels, buttons, cards, headings, flows and icons. Its other helpers restyle
 * an existing grid, date picker or panel in place. Several helpers attach handlers that capture
 * the passed controls and rerun layout on resize, font, DPI, binding or visibility changes.
 * WrappedFlowHeight and ObserveWrappedFlow are used together: the observer posts a caller-supplied
 * fit callback, which can use the measured height. ReferenceGradientPanel and ReferenceIcon paint
 * their own rounded shapes through CustomerRoundedPanel.RoundedPath.
 */
using System.Drawing.Drawing2D;

namespace IntegratedManagement.Client;

/// <summary>与参考界面视觉方案一致的 Windows Forms 基础控件。</summary>
internal static partial class ReferenceUi
{
    public const string Marker = "原生参考界面";
    public static readonly Color Background = Color.FromArgb(245, 247, 251);
    public static readonly Color Ink = Color.FromArgb(30, 41, 59);
    public static readonly Color Muted = Color.FromArgb(102, 117, 143);
    public static readonly Color Blue = Color.FromArgb(47, 109, 246);
    public static readonly Color Border = Color.FromArgb(228, 236, 248);

    /// <summary>
    /// Returns a new Font on every call, in the family given by baa.dvb.kB(), at the given point
    /// size, bold or regular.
    /// </summary>
    public static Font Font(float size = 10, bool bold = false) => new(baa.dvb.kB(), size, bold ? FontStyle.Bold : FontStyle.Regular);

    public static Label Text(string text, float size = 10, bool bold = false, Color? color = null) => new()
    {
        Text = text,
        AutoSize = true,
        Font = Font(size, bold),
        ForeColor = color ?? Ink,
        BackColor = Color.Transparent,
    };

    public static Label DateRangeSeparator()
    {
        // 日期分隔符随表单字体、系统放大比例调整的同时，保持与日期选择器的垂直中线一致。
        var label = Text(baa.dvb.rP(), 9);
        // AutoSize is turned off so the size set by SyncHeight is kept. The width still follows
        // the preferred text width, and only the height is forced.
        label.AutoSize = false;
        label.TextAlign = ContentAlignment.MiddleCenter;
        void SyncHeight()
        {
            label.Size = new Size(label.GetPreferredSize(Size.Empty).Width, InputFieldHeight.Pixels(label));
        }
        SyncHeight();
        label.FontChanged += delegate { SyncHeight(); };
        // Mono's Control has no DpiChangedAfterParent, so the event is joined where it exists.
        typeof(Control).GetEvent("DpiChangedAfterParent")?.AddEventHandler(label, new EventHandler(delegate { SyncHeight(); }));
        return label;
    }

    /// <summary>
    /// A primary button has a blue fill with white text and a blue border. Otherwise it is white
    /// with muted text and a light border. The 10px right margin spaces buttons placed side by
    /// side.
    /// </summary>
    public static Button Button(string text, bool primary = false, int width = 88) => new ReferenceButton
    {
        Text = text,
        Size = new Size(width, 34),
        FlatStyle = FlatStyle.Flat,
        BackColor = primary ? Blue : Color.White,
        ForeColor = primary ? Color.White : Muted,
        Font = Font(9),
        Cursor = Cursors.Hand,
        FlatAppearance = { BorderColor = primary ? Blue : Border, BorderSize = 1 },
        Margin = new Padding(0, 0, 10, 0),
    };

    /// <summary>
    /// A white rounded card docked to the top, with 20px inner padding and an 18px gap below it.
    /// </summary>
    public static CustomerRoundedPanel Card(int height = 100, int radius = 18) => new()
    {
        Height = height,
        CornerRadius = radius,
        BackColor = Color.White,
        Padding = new Padding(20),
        Margin = new Padding(0, 0, 0, 18),
        Dock = DockStyle.Top,
    };

    /// <summary>
    /// The title sits at y=5 in 18pt bold. A subtitle label is added at (1,42) only when subtitle
    /// is non-null, so an empty string still adds an empty label.
    /// </summary>
    public static Panel Heading(string title, string? subtitle = null, int height = 78)
    {
        var panel = new Panel { Height = height, Dock = DockStyle.Top, BackColor = Color.Transparent };
        var titleLabel = Text(title, 18, true);
        titleLabel.Location = new Point(0, 5);
        panel.Controls.Add(titleLabel);
        if (subtitle is not null)
        {
            var sub = Text(subtitle, 9, false, Muted);
            sub.Location = new Point(1, 42);
            panel.Controls.Add(sub);
        }
        return panel;
    }

    /// <summary>
    /// Adds the controls to the panel and lines them up from right to left along y=16, with 10px
    /// between them and 6px kept clear at the right edge. For example, with a panel width of 500
    /// and control widths 88 then 120, the second control lands at x=374 and the first at x=276.
    /// </summary>
    public static void Right(Panel p, params Control[] controls)
    {
        foreach (var c in controls)
        {
            c.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            p.Controls.Add(c);
        }

        var arrange = new Action(() =>
        {
            var x = p.ClientSize.Width - 6;
            // Walking the controls in reverse puts the last argument against the right edge, so
            // the controls read left to right in argument order.
            foreach (var c in controls.Reverse()) { x -= c.Width; c.Location = new(x, 16); x -= 10; }
        });
        p.Resize += delegate { arrange(); };
        // Rearranges whenever any control changes size, so a wider button pushes its neighbours
        // left without a panel resize.
        foreach (var c in controls) c.SizeChanged += delegate { arrange(); };
        arrange();
    }

    public static void Grid(DataGridView g, int rowHeight = 46)
    {
        g.AutoGenerateColumns = false;
        g.AllowUserToAddRows = false;
        g.AllowUserToDeleteRows = false;
        g.RowHeadersVisible = false;
        g.ReadOnly = true;
        g.MultiSelect = false;
        g.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        g.BackgroundColor = Color.White;
        g.BorderStyle = BorderStyle.None;
        g.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        g.RowTemplate.Height = rowHeight;
        g.EnableHeadersVisualStyles = false;
        g.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;
        g.ColumnHeadersHeight = 42;
        g.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        g.ColumnHeadersDefaultCellStyle = new()
        {
            BackColor = Color.FromArgb(247, 249, 252),
            ForeColor = Muted,
            Font = Font(9, true),
            WrapMode = DataGridViewTriState.False,
            Padding = new(8, 0, 8, 0),
        };
        g.DefaultCellStyle = new()
        {
            Font = Font(10),
            ForeColor = Ink,
            SelectionBackColor = Color.FromArgb(239, 246, 255),
            SelectionForeColor = Ink,
            Padding = new(8, 0, 8, 0),
        };
        g.GridColor = Color.FromArgb(239, 242, 247);
        g.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        g.Dock = DockStyle.Fill;
    }

    /// <summary>
    /// Simulates the flow's wrapping at its current width and returns the total height, padding
    /// included. Hidden controls are skipped. An empty flow still returns rowHeight plus vertical
    /// padding. Example: content width 300, three visible items each 130 wide with margins,
    /// rowHeight 40 and item heights of 30. Two items fit on the first line (260); the third would
    /// make 390, so it wraps. The result is 40 + 40 + padding.
    /// </summary>
    public static int WrappedFlowHeight(FlowLayoutPanel flow, int rowHeight)
    {
        // TableLayoutPanel 的可见行高可能大于两排标签的实际高度。先按当前宽度折行测量，
        // Dock=Top 的详情布局才能紧贴最后一组字段，不在两者之间留下空白。
        var contentWidth = Math.Max(1, flow.ClientSize.Width - flow.Padding.Horizontal);
        var height = 0;
        var lineWidth = 0;
        var lineHeight = rowHeight;
        foreach (Control control in flow.Controls)
        {
            if (!control.Visible) continue;
            var itemWidth = control.Width + control.Margin.Horizontal;
            // The lineWidth > 0 check means the first item on a line never wraps, even when it is
            // wider than the content width.
            if (lineWidth > 0 && lineWidth + itemWidth > contentWidth)
            {
                height += lineHeight;
                lineWidth = 0;
                lineHeight = rowHeight;
            }
            lineWidth += itemWidth;
            // Each line is as tall as its tallest item including margins, but never shorter than
            // rowHeight, except after a flow break.
            lineHeight = Math.Max(lineHeight, control.Height + control.Margin.Vertical);
            // A flow break closes the line after this control. lineHeight resets to 0, so a break
            // on the last control adds only the padding, and the next line has no rowHeight
            // minimum.
            if (flow.GetFlowBreak(control))
            {
                height += lineHeight;
                lineWidth = 0;
                lineHeight = 0;
            }
        }

        return height + lineHeight + flow.Padding.Vertical;
    }

    /// <summary>
    /// Gathers bursts of Layout, HandleCreated and VisibleChanged events into one posted call. The
    /// pending flag keeps only one callback queued at a time. Requests made before the handle
    /// exists are dropped because BeginInvoke needs a handle; HandleCreated then triggers a new
    /// request.
    /// </summary>
    public static void ObserveWrappedFlow(FlowLayoutPanel flow, Action fit)
    {
        var pending = false;
        string? lastMeasure = null;
        void Request()
        {
            if (pending || !flow.IsHandleCreated || flow.IsDisposed) return;
            pending = true;
            flow.BeginInvoke(() =>
            {
                pending = false;
                if (flow.IsDisposed) return;

                // Layout 会在高度变化后再次触发；若测量结果与上次相同，就没有重新计算的必要。
                var measure = $"{flow.ClientSize.Width}{baa.dvb.UV()}{flow.Padding}{baa.dvb.UV()}{string.Join(baa.dvb.BaL(), flow.Controls.Cast<Control>().Select(control => $"{control.Visible}{baa.dvb.afR()}{control.Width}{baa.dvb.afR()}{control.Height}{baa.dvb.afR()}{control.Margin}{baa.dvb.afR()}{flow.GetFlowBreak(control)}"))}";
                if (measure == lastMeasure) return;
                lastMeasure = measure;
                fit();
            });
        }
        flow.Layout += delegate { Request(); };
        flow.HandleCreated += delegate { Request(); };
        flow.VisibleChanged += delegate { Request(); };
    }

    /// <summary>
    /// The visited set stops a control from being handled twice or subscribing its ControlAdded
    /// handler twice. ControlAdded extends the walk to controls added later. A text box is centred
    /// only if its placeholder is non-blank at the moment it is visited.
    /// </summary>
    public static void CenterSingleLineInputPlaceholders(Control root)
    {
        // 多行输入框保持默认对齐；带占位符的单行输入框文字水平居中。
        var visited = new HashSet<Control>();
        void Visit(Control control)
        {
            if (!visited.Add(control)) return;
            if (control is TextBox textBox && !textBox.Multiline && !string.IsNullOrWhiteSpace(textBox.PlaceholderText))
                textBox.TextAlign = HorizontalAlignment.Center;

            control.ControlAdded += delegate(object? _, ControlEventArgs e) { if (e.Control is not null) Visit(e.Control); };
            foreach (Control child in control.Controls) Visit(child);
        }
        Visit(root);
    }

    /// <summary>
    /// Name is set to the property name, so cells and columns can be looked up by that property.
    /// Sorting is disabled, and FillWeight sets the column's share of the width under the fill mode
    /// chosen in Grid.
    /// </summary>
    public static void Column(DataGridView g, string property, string label, float weight = 100, int min = 65) => g.Columns.Add(new DataGridViewTextBoxColumn
    {
        DataPropertyName = property,
        Name = property,
        HeaderText = label,
        FillWeight = weight,
        MinimumWidth = min,
        SortMode = DataGridViewColumnSortMode.NotSortable,
    });

    /// <summary>
    /// Overlays a grey label inside the grid at y=48, 64px tall and as wide as the client area
    /// minus 4. It is shown only while the grid has no rows and is refit after each data binding
    /// and resize.
    /// </summary>
    public static void Empty(DataGridView g, string text = "暂无数据")
    {
        var label = Text(text, 10, false, Color.FromArgb(148, 153, 163));
        label.AutoSize = false;
        label.TextAlign = ContentAlignment.MiddleCenter;
        label.Dock = DockStyle.None;

        void Fit()
        {
            label.SetBounds(0, 48, Math.Max(0, g.ClientSize.Width - 4), 64);
            label.Visible = g.Rows.Count == 0;
            // Bringing the label to the front keeps it above the grid's own child controls.
            label.BringToFront();
        }

        g.Controls.Add(label);
        g.DataBindingComplete += delegate { Fit(); };
        g.Resize += delegate { Fit(); };
        Fit();
    }

    /// <summary>
    /// Meant for a CellPainting handler. It draws a pill 25px high and 18px wider than the text,
    /// centred in the cell. Example: for a 120×46 cell and text 40 wide, the pill is 58 wide at
    /// X+31, Y+10. The default fill is pale green.
    /// </summary>
    public static void Badge(DataGridViewCellPaintingEventArgs e, string text, Color color, Color? background = null, bool bold = false)
    {
        e.PaintBackground(e.CellBounds, true);
        var size = TextRenderer.MeasureText(text, Font(8, bold));
        var rect = new Rectangle(e.CellBounds.X + (e.CellBounds.Width - size.Width - 18) / 2, e.CellBounds.Y + (e.CellBounds.Height - 25) / 2, size.Width + 18, 25);
        using var path = CustomerRoundedPanel.RoundedPath(rect, 12);
        using var fill = new SolidBrush(background ?? Color.FromArgb(236, 249, 243));
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.FillPath(fill, path);
        TextRenderer.DrawText(e.Graphics, text, Font(8, bold), rect, color, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        // Handled stops the default cell painting, so the cell's own text is not drawn over the
        // badge.
        e.Handled = true;
    }

    /// <summary>
    /// Lays fields out row by row in a table with columns equal-width columns. The row count is the
    /// field count divided by columns, rounded up. For example, 5 fields in 2 columns give 3 rows,
    /// 216px at the default row height, and field 4 goes to column 0 of row 2. An empty array gives
    /// a table with zero rows and zero height.
    /// </summary>
    public static Control InfoGrid((string Label, string Value)[] fields, int columns = 2, int rowHeight = 72)
    {
        var rows = (int)Math.Ceiling(fields.Length / (double)columns);
        var panel = new TableLayoutPanel { Dock = DockStyle.Top, Height = rows * rowHeight, ColumnCount = columns, RowCount = rows, BackColor = Color.Transparent };
        for (var c = 0; c < columns; c++) panel.ColumnStyles.Add(new(SizeType.Percent, 100f / columns));
        for (var r = 0; r < rows; r++) panel.RowStyles.Add(new(SizeType.Absolute, rowHeight));
        for (var i = 0; i < fields.Length; i++)
        {
            var cell = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 18, 6) };
            var label = Text(fields[i].Label, 9, false, Muted);
            label.Location = new Point(0, 2);
            // Blank or whitespace values are shown as the text from baa.dvb.sC() instead.
            var value = Text(string.IsNullOrWhiteSpace(fields[i].Value) ? baa.dvb.sC() : fields[i].Value, 10);
            value.AutoSize = false;
            value.AutoEllipsis = true;
            value.Dock = DockStyle.Bottom;
            // The value label is docked to the bottom of its cell: 32px tall when rows are under
            // 72px, otherwise 46px. It ends with an ellipsis when it is too long.
            value.Height = rowHeight < 72 ? 32 : 46;
            // The field whose label equals baa.dvb.KB() gets its value drawn as an auto-sized tag,
            // blue on light blue, at y=24 or 28, instead of the docked value label.
            if (fields[i].Label == baa.dvb.KB())
            {
                value.Dock = DockStyle.None;
                value.AutoSize = true;
                value.Location = new Point(0, rowHeight < 72 ? 24 : 28);
                value.Padding = new Padding(8, 4, 8, 4);
                value.BackColor = Color.FromArgb(235, 244, 255);
                value.ForeColor = Blue;
            }
            cell.Controls.AddRange(new Control[] { value, label });
            panel.Controls.Add(cell, i % columns, i / columns);
        }
        return panel;
    }

    public static void Date(DateTimePicker picker, string placeholder)
    {
        picker.Format = DateTimePickerFormat.Custom;
        // While the picker is checked it shows the format from baa.dvb.gV(). Otherwise the format
        // shows the placeholder between two copies of baa.dvb.Bal(), so the date digits are
        // hidden.
        void Sync() => picker.CustomFormat = picker.Checked ? baa.dvb.gV() : baa.dvb.Bal() + placeholder + baa.dvb.Bal();
        Sync();
        picker.ValueChanged += delegate { Sync(); };
        // Closing the drop-down marks the picker as checked, so a date picked there is shown
        // instead of the placeholder.
        picker.CloseUp += delegate { picker.Checked = true; Sync(); };
    }

    /// <summary>
    /// Zero padding and margin mean WrappedFlowHeight measures only the children's own sizes and
    /// margins.
    /// </summary>
    public static FlowLayoutPanel Flow(int height = 50) => new()
    {
        Dock = DockStyle.Top,
        Height = height,
        WrapContents = true,
        BackColor = Color.Transparent,
        Padding = new Padding(0),
        Margin = Padding.Empty,
    };

    public static Control Icon(string kind, Color color, int size = 42) => new ReferenceIcon { Kind = kind, Accent = color, Size = new Size(size, size) };
}

/// <summary>
/// Fills a rounded rectangle with a horizontal gradient from StartColor to EndColor on top of the
/// base paint. It skips sizes under 2px, where the shrunken path would be degenerate. The path runs
/// to Width-1 and Height-1 so the curve stays inside the client area.
/// </summary>
internal sealed class ReferenceGradientPanel : Panel
{
    public int CornerRadius { get; set; } = 16;
    public Color StartColor { get; set; } = Color.FromArgb(110, 121, 237);
    public Color EndColor { get; set; } = Color.FromArgb(120, 76, 158);

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (Width < 2 || Height < 2) return;
        using var path = CustomerRoundedPanel.RoundedPath(new Rectangle(0, 0, Width - 1, Height - 1), CornerRadius);
        using var brush = new LinearGradientBrush(ClientRectangle, StartColor, EndColor, 0f);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.FillPath(brush, path);
    }
}

/// <summary>
/// Draws a rounded square in Accent at alpha 235 with a white glyph chosen by matching Kind against
/// baa.dvb strings. Any unmatched Kind gets the last drawing: a rectangle with three lines. The
/// glyph coordinates are designed for a 42px box centred on the origin and are scaled to the real
/// size, so an 84px icon doubles both the shapes and the pen width.
/// </summary>
internal sealed class ReferenceIcon : Control
{
    public string Kind { get; set; } = baa.dvb.jK();
    public Color Accent { get; set; } = ReferenceUi.Blue;

    public ReferenceIcon()
    {
        // These styles give flicker-free, fully custom painting and let the transparent back
        // colour be accepted.
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.SupportsTransparentBackColor, true);
        BackColor = Color.Transparent;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var fill = new SolidBrush(Color.FromArgb(235, Accent));
        using var path = CustomerRoundedPanel.RoundedPath(new Rectangle(0, 0, Width - 1, Height - 1), 12);
        g.FillPath(fill, path);
        g.TranslateTransform(Width / 2f, Height / 2f);
        g.ScaleTransform(Width / 42f, Height / 42f);
        using var pen = new Pen(Color.White, 1.8f) { StartCap = LineCap.Round, EndCap = LineCap.Round };
        var kind = Kind;
        if (kind == baa.dvb.ht())
        {
            g.DrawEllipse(pen, -4, -9, 8, 8);
            g.DrawArc(pen, -8, 1, 16, 13, 180, 180);
        }
        else if (kind == baa.dvb.jl())
        {
            g.DrawEllipse(pen, -9, -9, 18, 18);
            g.DrawLine(pen, 0, -5, 0, 0);
            g.DrawLine(pen, 0, 0, 5, 3);
        }
        else if (kind == baa.dvb.jj())
        {
            g.DrawRectangle(pen, -9, -7, 18, 16);
            g.DrawLine(pen, -9, -2, 9, -2);
            g.DrawLine(pen, -5, -10, -5, -5);
            g.DrawLine(pen, 5, -10, 5, -5);
        }
        else if (kind == baa.dvb.jk())
        {
            g.DrawEllipse(pen, -7, -10, 14, 14);
            g.DrawLine(pen, -6, 1, 0, 10);
            g.DrawLine(pen, 6, 1, 0, 10);
            g.DrawEllipse(pen, -2, -6, 4, 4);
        }
        else if (kind == baa.dvb.abW())
        {
            g.DrawEllipse(pen, -10, -10, 20, 20);
            g.DrawLines(pen, new Point[] { new(-5, 0), new(-1, 4), new(6, -4) });
        }
        else if (kind == baa.dvb.vX())
        {
            g.DrawRectangle(pen, -10, -7, 20, 15);
            g.DrawRectangle(pen, 2, -2, 9, 6);
        }
        else if (kind == baa.dvb.jL())
        {
            g.DrawEllipse(pen, -10, -10, 20, 20);
            g.DrawLine(pen, 0, -6, 0, 2);
            g.DrawEllipse(pen, -.7f, 5, 1.4f, 1.4f);
        }
        else
        {
            g.DrawRectangle(pen, -8, -10, 16, 20);
            g.DrawLine(pen, -4, -4, 4, -4);
            g.DrawLine(pen, -4, 1, 4, 1);
            g.DrawLine(pen, -4, 6, 2, 6);
        }
    }
}
