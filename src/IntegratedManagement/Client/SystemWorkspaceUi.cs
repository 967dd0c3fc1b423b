/*
 * Builds a WinForms workspace page: Mount stacks a hero banner, a row of stat cards and a body
 * into a three-row table, optionally inside a scrolling panel whose height follows the body. Hero,
 * Stats, Section, Action, Command and Grid build or style the pieces passed to Mount. Hero and
 * Stats place their children in Resize handlers, so nothing is positioned until the control is
 * first sized. Two private controls paint the rounded gradient hero background and the rounded
 * buttons. When Mount is given a body height, the action it returns re-runs the height calculation
 * and should be called whenever contentHeight's result changes.
 */
using System.Drawing.Drawing2D;
using System.Windows.Forms.Layout;

namespace IntegratedManagement.Client;

internal static class SystemWorkspaceUi
{
    private static readonly Color Ink = Color.FromArgb(15, 23, 42);
    private static readonly Color Muted = Color.FromArgb(100, 116, 139);
    /// <summary>
    /// Accents and Icons are both indexed by the card index modulo 4, so a fifth card reuses the
    /// first card's icon and colour.
    /// </summary>
    private static readonly Color[] Accents =
    [
        Color.FromArgb(45, 134, 243),
        Color.FromArgb(26, 165, 133),
        Color.FromArgb(240, 147, 12),
        Color.FromArgb(153, 85, 240)
    ];
    private static readonly string[] Icons = ["card", "users", "revenue", "chart"];

    /// <summary>
    /// Returns a callback that recomputes the table height; it is a no-op when neither
    /// minimumBodyHeight nor contentHeight is supplied.
    /// </summary>
    public static Action Mount(UserControl page, Control body, Control hero, Control stats, int minimumBodyHeight = 0, Func<int>? contentHeight = null)
    {
        page.Tag = AcceptanceMarkers.UsesNeutralWorkspace;
        page.BackColor = Color.FromArgb(237, 243, 253);
        page.Padding = new Padding(24, 12, 20, 14);
        page.Font = ReferenceUi.Font(10f);
        page.AutoScroll = true;
        page.AutoScrollMinSize = new Size(720, 610);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty };
        // The two fixed rows, 167 and 128, add up to the 295 used as the fixed allowance in
        // updateLayoutHeight.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 167f));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 128f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        hero.Dock = stats.Dock = body.Dock = DockStyle.Fill;
        hero.Margin = stats.Margin = new Padding(0, 0, 0, 18);
        body.Margin = Padding.Empty;
        layout.Controls.Add(hero, 0, 0);
        layout.Controls.Add(stats, 0, 1);
        layout.Controls.Add(body, 0, 2);

        // Without any body sizing, the table fills the page and the page's own AutoScroll, with
        // its 720x610 minimum, handles overflow.
        if (minimumBodyHeight <= 0 && contentHeight is null)
        {
            page.Controls.Add(layout);
            return () => { };
        }

        Panel? scroll = new() { Dock = DockStyle.Fill, AutoScroll = true, BackColor = page.BackColor };

        // Example: a viewport of 500, minimumBodyHeight 300 and contentHeight 420 give max(500,
        // 295 + 420) = 715, so the scroll panel shows a scrollbar. With contentHeight 100, the
        // result is max(500, 595) = 595.
        void updateLayoutHeight()
            => layout.Height = Math.Max(scroll!.ClientSize.Height, 295 + Math.Max(minimumBodyHeight, contentHeight?.Invoke() ?? 0));

        // Docking to Top rather than Fill lets the explicit Height take effect, which is what
        // makes the outer panel scroll.
        layout.Dock = DockStyle.Top;
        scroll.Resize += (_, _) => updateLayoutHeight();
        scroll.Controls.Add(layout);
        page.Controls.Add(scroll);
        // Sizes the table once up front, before any Resize event has fired.
        updateLayoutHeight();

        return updateLayoutHeight;
    }

    /// <summary>
    /// Only WorkspaceButton instances get hero styling; any other Button is added unchanged.
    /// </summary>
    public static Control Hero(string eyebrow, string title, string description, params Button[] buttons)
    {
        HeroPanel panel = new() { BackColor = Color.FromArgb(217, 234, 251) };
        Label label = ReferenceUi.Text(eyebrow.ToUpperInvariant(), 9f, true, Color.FromArgb(15, 118, 110));
        label.Location = new Point(30, 26);
        Label heading = ReferenceUi.Text(title, 22f, true, Ink);
        heading.Location = new Point(28, 48);
        Label paragraph = ReferenceUi.Text(description, 10f, color: Color.FromArgb(71, 85, 105));
        paragraph.AutoSize = false;
        paragraph.AutoEllipsis = true;
        panel.Controls.AddRange([label, heading, paragraph]);

        FlowLayoutPanel actions = new() { AutoSize = true, WrapContents = false, BackColor = Color.Transparent };
        foreach (WorkspaceButton button in buttons.OfType<WorkspaceButton>())
        {
            button.IsHero = true;
            button.Height = 40;
        }

        actions.Controls.AddRange(buttons);
        panel.Controls.Add(actions);
        // Right-aligns the buttons 21 px from the edge but never closer than 15 px to the left.
        // The paragraph spans the width minus 30 px on each side, with a minimum of 10.
        void layoutActions()
        {
            actions.Location = new Point(Math.Max(15, panel.Width - actions.PreferredSize.Width - 21), 25);
            paragraph.SetBounds(30, 103, Math.Max(10, panel.Width - 60), 37);
        }

        panel.Resize += (_, _) => layoutActions();
        return panel;
    }

    /// <summary>
    /// Builds one equal-percentage column per item. Each Value label belongs to the caller, which
    /// can keep updating its text; an empty value shows a placeholder.
    /// </summary>
    public static Control Stats(params (string Label, string Description, Label Value)[] items)
    {
        TableLayoutPanel table = new() { ColumnCount = items.Length, RowCount = 1, Margin = Padding.Empty };
        for (int index = 0; index < items.Length; index++)
        {
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / items.Length));
            var item = items[index];
            // Each card except the last gets a 14 px right margin, which acts as the gap between
            // cards.
            CustomerRoundedPanel card = new()
            {
                CornerRadius = 24,
                Dock = DockStyle.Fill,
                Margin = new Padding(0, 0, index == items.Length - 1 ? 0 : 14, 0)
            };
            Control icon = ReferenceUi.Icon(Icons[index % 4], Accents[index % 4], 48);
            icon.Location = new Point(20, 30);
            item.Value.AutoSize = false;
            item.Value.AutoEllipsis = true;
            item.Value.Font = ReferenceUi.Font(18f, true);
            item.Value.ForeColor = Ink;
            if (string.IsNullOrEmpty(item.Value.Text))
            {
                item.Value.Text = AcceptanceMarkers.LiveSummaryValue;
            }

            Label caption = ReferenceUi.Text(item.Label, 10f, true, Color.FromArgb(51, 65, 85));
            Label description = ReferenceUi.Text(item.Description, 8.5f, color: Muted);
            foreach (Label text in new[] { caption, description })
            {
                text.AutoSize = false;
                text.AutoEllipsis = true;
            }

            void layoutContent()
            {
                // Below 155 px the icon is hidden and the text moves left. A 140 px card gives
                // text width 140 - 12 - 10 = 118; a 200 px card gives 200 - 82 - 10 = 108.
                int textLeft = card.Width < 155 ? 12 : 82;
                icon.Visible = textLeft == 82;
                int width = Math.Max(10, card.Width - textLeft - 10);
                item.Value.SetBounds(textLeft, 17, width, 32);
                caption.SetBounds(textLeft, 52, width, 22);
                description.SetBounds(textLeft, 75, width, 22);
            }

            card.Resize += (_, _) => layoutContent();
            card.Controls.AddRange([icon, item.Value, caption, description]);
            table.Controls.Add(card, index, 0);
        }

        return table;
    }

    /// <summary>
    /// Creates a styled button with no click handler; Command builds on it.
    /// </summary>
    public static Button Action(string text, bool primary = false, int width = 105)
        => new WorkspaceButton(primary)
        {
            Text = text,
            Size = new Size(width, 34),
            Font = ReferenceUi.Font(9.0f),
            Margin = new Padding(0, 0, 10, 0)
        };

    public static Button Command(string text, Func<Task> action, bool primary = false, int width = 105)
    {
        Button button = Action(text, primary, width);
        // The handler awaits the task, so the click event returns while the work continues on the
        // UI context.
        button.Click += async (_, _) => await action();
        return button;
    }

    /// <summary>
    /// Applies the shared ReferenceUi grid style first, then overrides the colours. Because the
    /// selection foreground equals the normal foreground, selected text keeps its colour.
    /// </summary>
    public static void Grid(DataGridView grid, int rowHeight = 39)
    {
        ReferenceUi.Grid(grid, rowHeight);
        grid.DefaultCellStyle.ForeColor = Color.FromArgb(75, 85, 99);
        grid.DefaultCellStyle.SelectionForeColor = grid.DefaultCellStyle.ForeColor;
        grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(246, 249, 252);
        grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(80, 99, 122);
        grid.GridColor = Color.FromArgb(233, 239, 247);
        grid.AllowUserToResizeRows = false;
    }

    /// <summary>
    /// Lays out a heading on the left, action buttons on the right, a divider row, and then the
    /// content filling the rest of the card.
    /// </summary>
    public static CustomerRoundedPanel Section(string title, Control content, params Button[] actions)
    {
        CustomerRoundedPanel panel = new() { CornerRadius = 25, Padding = new Padding(22), Dock = DockStyle.Fill };
        Panel toolbar = new() { Dock = DockStyle.Fill, Margin = Padding.Empty };
        Label heading = ReferenceUi.Text(title, 16f, true, Color.FromArgb(49, 54, 62));
        heading.Location = new Point(0, 0);
        FlowLayoutPanel flow = new() { AutoSize = true, WrapContents = false, Margin = Padding.Empty, Anchor = AnchorStyles.Top | AnchorStyles.Right };
        // At this point the toolbar has not been sized, so this first position is provisional. The
        // Resize and SizeChanged handlers right-align the flow again once the toolbar is sized or
        // the flow grows as buttons are added.
        flow.Location = new Point(Math.Max(0, toolbar.ClientSize.Width - flow.PreferredSize.Width), 0);
        toolbar.Resize += (_, _) => flow.Location = new Point(Math.Max(0, toolbar.ClientSize.Width - flow.Width), 0);
        flow.SizeChanged += (_, _) => flow.Location = new Point(Math.Max(0, toolbar.ClientSize.Width - flow.Width), 0);
        flow.Controls.AddRange(actions);
        toolbar.Controls.AddRange([heading, flow]);

        TableLayoutPanel layout = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3 };
        // The header row is taller when there are action buttons to fit.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, actions.Length == 0 ? 44 : 52));
        // The 19 px row holds a 1 px divider docked to its top, and the remaining height acts as a
        // gap above the content.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 19f));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        Panel divider = new() { Dock = DockStyle.Top, Height = 1, Margin = Padding.Empty, BackColor = ReferenceUi.Border };
        content.Dock = DockStyle.Fill;
        content.Margin = Padding.Empty;
        layout.Controls.Add(toolbar, 0, 0);
        layout.Controls.Add(divider, 0, 1);
        layout.Controls.Add(content, 0, 2);
        panel.Controls.Add(layout);
        return panel;
    }

    /// <summary>
    /// A panel with a 28 px rounded outline filled with a light diagonal gradient.
    /// </summary>
    private sealed class HeroPanel : Panel
    {
        public HeroPanel()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Sizes below 2 px are skipped, since a rounded path cannot be built for them.
            if (Width < 2 || Height < 2)
            {
                return;
            }

            using GraphicsPath path = CustomerRoundedPanel.RoundedPath(ClientRectangle, 28);
            // The region clips both painting and child controls to the rounded shape.
            Region = new Region(path);
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (Width < 2 || Height < 2)
            {
                return;
            }

            // Clearing with the parent's colour keeps the area outside the rounded corners
            // matching the page.
            e.Graphics.Clear(Parent?.BackColor ?? BackColor);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using LinearGradientBrush brush = new(
                ClientRectangle,
                Color.FromArgb(204, 231, 250),
                Color.FromArgb(250, 252, 255),
                20f);
            using GraphicsPath path = CustomerRoundedPanel.RoundedPath(new Rectangle(0, 0, Width - 1, Height - 1), 28);
            // The path uses Width - 1 and Height - 1 so the right and bottom edges fall inside the
            // client area.
            e.Graphics.FillPath(brush, path);
        }
    }

    /// <summary>
    /// A flat button painted entirely by hand: rounded, with a gradient, a solid fill or white
    /// depending on its primary, hero and enabled state.
    /// </summary>
    private sealed class WorkspaceButton : Button
    {
        private readonly bool _primary;
        public bool IsHero { get; set; }

        public WorkspaceButton(bool primary)
        {
            _primary = primary;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Cursor = Cursors.Hand;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics graphics = e.Graphics;
            // An opaque parent colour fills behind the corners. A null or translucent parent, such
            // as the hero's transparent FlowLayoutPanel, falls back to a fixed light blue.
            graphics.Clear(Parent?.BackColor.A == 255 ? Parent.BackColor : Color.FromArgb(233, 242, 252));
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle rectangle = new(0, 0, Width - 1, Height - 1);
            if (rectangle.Width < 1 || rectangle.Height < 1)
            {
                return;
            }

            using GraphicsPath path = CustomerRoundedPanel.RoundedPath(rectangle, IsHero ? 20 : 5);
            using Brush fill = IsHero && _primary && Enabled
                ? new LinearGradientBrush(rectangle, Color.FromArgb(37, 99, 235), Color.FromArgb(15, 118, 110), 20f)
                : new SolidBrush(_primary && Enabled ? Color.FromArgb(55, 153, 251) : Color.White);
            // Hero buttons use a radius of 20 and others 5. Only enabled primary hero buttons get
            // the gradient; enabled primary buttons are otherwise solid blue, and all others are
            // white.
            e.Graphics.FillPath(fill, path);
            // Only secondary or disabled buttons get a border, so that white fills stay visible
            // against light backgrounds.
            if (!_primary || !Enabled)
            {
                using Pen border = new(Color.FromArgb(216, 223, 234));
                e.Graphics.DrawPath(border, path);
            }

            Color textColor = Enabled
                ? _primary ? Color.White : Ink
                : Color.FromArgb(148, 163, 184);
            TextRenderer.DrawText(e.Graphics, Text, Font, rectangle, textColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
            // The focus rectangle is inset 5 px and drawn only when keyboard focus cues are
            // enabled.
            if (Focused && ShowFocusCues)
            {
                ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(rectangle, -5, -5));
            }
        }
    }
}
