/*
 * Builds the finance report screens and their printed form from shared WinForms pieces: a colour
 * palette, value formatters, stacked page layouts, section cards, metric tiles and styled grids.
 * Screens are assembled by creating a stack, appending rows with AddRow (often section bodies
 * returned by Section) and wrapping it with WrapPage. Print output goes through PrintPreview,
 * which pages through a list of PrintSection tables. PrintPreview hands per-page drawing state to
 * DrawRow in a PageState.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace IntegratedManagement.Client
{
    internal static partial class FinanceReportView
    {
        /// <summary>
        /// The palette is shared by on-screen controls and the printed pages; Text, Header and
        /// GridLine are reused for the print brushes and pen.
        /// </summary>
        internal static readonly Color Text = Color.FromArgb(51, 65, 85);
        internal static readonly Color Heading = Color.FromArgb(18, 43, 73);
        internal static readonly Color Muted = Color.FromArgb(122, 139, 166);
        internal static readonly Color Header = Color.FromArgb(244, 247, 252);
        internal static readonly Color GridLine = Color.FromArgb(230, 235, 244);
        internal static readonly Color Group = Color.FromArgb(240, 244, 247);
        internal static readonly Color Blue = Color.FromArgb(29, 78, 216), Green = Color.FromArgb(17, 133, 106), Orange = Color.FromArgb(234, 88, 12), Red = Color.FromArgb(239, 68, 68), Purple = Color.FromArgb(124, 58, 237);

        /// <summary>
        /// One printed table. DrawRow gives the first cell 18% of the width and splits the rest
        /// evenly by cell count, so each row in Rows needs as many cells as Columns for the lines
        /// to match up.
        /// </summary>
        internal sealed record PrintSection(string Title, string[] Columns, IReadOnlyList<string[]> Rows);

        internal static string Money(decimal value) => baa.dvb.GR() + value.ToString(baa.dvb.Gr());

        /// <summary>
        /// Only values above zero get the first prefix; zero and negative values get the other one.
        /// </summary>
        internal static string SignedMoney(decimal value) => (value > 0m ? baa.dvb.rs() : baa.dvb.fH()) + Money(value);

        internal static string Percent(decimal value) => value.ToString(baa.dvb.xO()) + baa.dvb.UX();

        /// <summary>
        /// Zero is shown as a separate fixed string; any other value uses the same format as Money,
        /// without Money's prefix.
        /// </summary>
        internal static string Amount(decimal value) => value == 0m ? baa.dvb.xg() : value.ToString(baa.dvb.Gr());

        /// <summary>
        /// Starts with no rows; AddRow grows RowCount one row at a time.
        /// </summary>
        internal static TableLayoutPanel CreateStack() => new() { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, ColumnCount = 1, RowCount = 0, Margin = Padding.Empty };

        /// <summary>
        /// The post-increment returns the old count as the new row's index, so on an empty stack
        /// the control lands in row 0 and RowCount becomes 1. Spacing becomes the bottom margin,
        /// separating this row from the next.
        /// </summary>
        internal static void AddRow(TableLayoutPanel stack, Control control, int spacing = 18)
        {
            control.Dock = DockStyle.Top;
            control.Margin = new Padding(0, 0, 0, spacing);
            var index = stack.RowCount++;
            stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            stack.Controls.Add(control, 0, index);
        }

        /// <summary>
        /// The single 100% column makes each row span the full width. The outer panel scrolls
        /// because the auto-sized stack can grow taller than the panel. Call this once per stack,
        /// since each call adds another column style.
        /// </summary>
        internal static Panel WrapPage(TableLayoutPanel stack)
        {
            stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true, Padding = new Padding(20, 16, 20, 20), BackColor = Color.FromArgb(238, 244, 253) };
            panel.Controls.Add(stack);
            return panel;
        }

        /// <summary>
        /// The title column takes the remaining width and the actions column sizes to its buttons,
        /// which stay on one line. The subtitle is re-sized on every resize so long text ends in an
        /// ellipsis instead of overflowing.
        /// </summary>
        internal static Control PageHeader(string titleText, string subtitleText, params Control[] actions)
        {
            var outer = ReferenceUi.Card(80, 18);
            outer.BackColor = Color.FromArgb(246, 250, 255);
            outer.Padding = new Padding(18, 12, 18, 12);
            var row = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
            row.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            row.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            var copy = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
            var title = ReferenceUi.Text(titleText, 15, true, Heading);
            var subtitle = ReferenceUi.Text(subtitleText, 9, color: Muted); subtitle.Location = new Point(0, 32); subtitle.AutoSize = false; subtitle.AutoEllipsis = true; subtitle.Height = 24;
            copy.Resize += (_, _) => subtitle.Width = copy.ClientSize.Width;
            copy.Controls.AddRange(new Control[] { title, subtitle });
            var actionPanel = ReferenceUi.Flow(45);
            actionPanel.Dock = DockStyle.Fill;
            actionPanel.AutoSize = true;
            actionPanel.WrapContents = false;
            actionPanel.Padding = new Padding(0, 10, 0, 0);
            actionPanel.Controls.AddRange(actions);
            row.Controls.Add(copy, 0, 0);
            row.Controls.Add(actionPanel, 1, 0);
            outer.Controls.Add(row);
            return outer;
        }

        /// <summary>
        /// Returns the card and, through body, the stack that callers fill with AddRow; the header
        /// is always row 0 with no spacing. The header is 32 pixels tall without a subtitle and 54
        /// with one. A tag is pinned to the right edge at y 6 and repositioned on both header
        /// resize and tag size change, while the subtitle leaves 145 pixels free for it.
        /// </summary>
        internal static CustomerRoundedPanel Section(string titleText, string subtitleText, out TableLayoutPanel body, Label tag = null)
        {
            var card = ReferenceUi.Card(100, 20);
            card.AutoSize = true; card.AutoSizeMode = AutoSizeMode.GrowAndShrink; card.Padding = new Padding(20, 15, 20, 17);
            body = CreateStack(); body.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            var header = new Panel { Height = subtitleText.Length == 0 ? 32 : 54, Margin = Padding.Empty };
            header.Controls.Add(ReferenceUi.Text(titleText, 12f, true, Heading));
            if (subtitleText.Length > 0) { var sub = ReferenceUi.Text(subtitleText, 9, color: Muted); sub.Location = new Point(0, 25); sub.AutoSize = false; sub.AutoEllipsis = true; sub.Height = 23; header.Resize += (_, _) => sub.Width = Math.Max(0, header.Width - (tag == null ? 0 : 145)); header.Controls.Add(sub); }
            if (tag != null) { header.Controls.Add(tag); header.Resize += (_, _) => tag.Location = new(Math.Max(0, header.Width - tag.Width), 6); tag.SizeChanged += (_, _) => tag.Location = new(Math.Max(0, header.Width - tag.Width), 6); }
            AddRow(body, header, 0);
            card.Controls.Add(body);
            return card;
        }

        /// <summary>
        /// Columns share the width in equal percentages, so 4 columns get 25% each; the height is
        /// fixed at rows × rowHeight.
        /// </summary>
        internal static TableLayoutPanel MetricGrid(int columns, int rowHeight, int rows)
        {
            var table = new TableLayoutPanel { ColumnCount = columns, RowCount = rows, Height = rows * rowHeight, Margin = Padding.Empty };
            for (var i = 0; i < columns; i++) table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / columns));
            for (var i = 0; i < rows; i++) table.RowStyles.Add(new RowStyle(SizeType.Absolute, rowHeight));
            return table;
        }

        /// <summary>
        /// Tiles are placed row-major: with 3 columns, index 4 goes to column 1, row 1. Only the
        /// last column gets no right margin, so the gaps fall between tiles. With an icon, the text
        /// shifts to x 65 to clear the 45-pixel icon and the value moves to the top in the heading
        /// colour. Without one, the value sits in the middle in the accent colour.
        /// </summary>
        internal static void AddMetric(TableLayoutPanel grid, int index, string titleText, string valueText, string hintText, Color accent, string icon = null)
        {
            var tile = ReferenceUi.Card(0, icon == null ? 14 : 19); tile.Dock = DockStyle.Fill; tile.Margin = new(0, 0, index % grid.ColumnCount == grid.ColumnCount - 1 ? 0 : 12, 9); tile.BackColor = icon == null ? Color.FromArgb(248, 251, 255) : Color.White;
            var x = icon == null ? 13 : 65;
            var main = ReferenceUi.Text(valueText, icon == null ? 11 : 14, true, icon == null ? accent : Heading); var title = ReferenceUi.Text(titleText, 10, true, Text); var hint = ReferenceUi.Text(hintText, 8.5f, color: Muted);
            title.Location = new(x, icon == null ? 11 : 38); main.Location = new(x, icon == null ? 33 : 12); hint.Location = new(x, icon == null ? 59 : 63);
            foreach (var item in new[] { main, title, hint }) { item.AutoSize = false; item.AutoEllipsis = true; item.Height = 23; }
            // Labels follow the tile width minus their left offset and 6 pixels, clamped at zero
            // so a collapsed tile does not produce a negative width.
            tile.Resize += delegate { foreach (var item in new[] { main, title, hint }) item.Width = Math.Max(0, tile.Width - x - 6); };
            if (icon != null) { var iconPanel = ReferenceUi.Icon(icon, accent, 45); iconPanel.Location = new(11, 19); tile.Controls.Add(iconPanel); }
            tile.Controls.AddRange(new Control[] { main, title, hint });
            grid.Controls.Add(tile, index % grid.ColumnCount, index / grid.ColumnCount);
        }

        /// <summary>
        /// Only a horizontal scroll bar is allowed, so the grid must be sized to its rows with
        /// FitGridHeight.
        /// </summary>
        internal static void StyleGrid(DataGridView grid)
        {
            ReferenceUi.Grid(grid, 40);
            grid.ColumnHeadersHeight = 40;
            grid.CellBorderStyle = DataGridViewCellBorderStyle.Single;
            grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            grid.GridColor = GridLine;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Header;
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(79, 100, 128);
            grid.DefaultCellStyle.Font = ReferenceUi.Font(9f, false);
            grid.DefaultCellStyle.ForeColor = Text;
            grid.ScrollBars = ScrollBars.Horizontal;
            grid.AllowUserToResizeRows = false;
        }

        internal static void FitGridHeight(DataGridView grid)
        {
            // An empty grid still reserves one row. For example, a 40-pixel header, three 40-pixel
            // template rows and a 17-pixel scroll bar give 40 + 120 + 17 + 2 = 179.
            grid.Height = grid.ColumnHeadersHeight + Math.Max(1, grid.Rows.Count) * grid.RowTemplate.Height + SystemInformation.HorizontalScrollBarHeight + 2;
        }

        /// <summary>
        /// Cells are 21 units tall. For a 1000-unit page with 5 cells, the first is 180 wide and
        /// the other four are 205 each. Text is inset 3 units on each side; the first column is
        /// left-aligned and the rest right-aligned.
        /// </summary>
        private static void DrawRow(string[] cells, bool header, ref PageState c)
        {
            var first = c.bounds.Width * 0.18f; var width = (c.bounds.Width - first) / (cells.Length - 1); float x = c.bounds.Left;
            for (var i = 0; i < cells.Length; i++)
            {
                var rect = new RectangleF(x, c.y, i == 0 ? first : width, 21f);
                if (header) c.graphics.FillRectangle(c.headerBrush, rect);
                c.graphics.DrawRectangle(c.linePen, rect.X, rect.Y, rect.Width, rect.Height); rect.Inflate(-3, 0);
                c.graphics.DrawString(cells[i], c.textFont, c.bodyBrush, rect, i == 0 ? c.left : c.right);
                x += i == 0 ? first : width;
            }
            c.y += 21;
        }

        /// <summary>
        /// section and row are captured by the handlers and carry over between PrintPage calls, so
        /// a long table continues on the next page. BeginPrint resets them, so each new render
        /// starts again from the first section.
        /// </summary>
        internal static void PrintPreview(IWin32Window owner, string title, string period, IReadOnlyList<PrintSection> sections)
        {
            using var document = new System.Drawing.Printing.PrintDocument { DocumentName = title + baa.dvb.IK() + period };
            document.DefaultPageSettings.Landscape = true; document.DefaultPageSettings.Margins = new(36, 36, 36, 36);
            var section = 0; var row = 0;
            document.BeginPrint += (_, _) => { section = 0; row = 0; };
            document.PrintPage += (_, args) =>
            {
                // Guards an empty section list, which would otherwise index past the end.
                if (section >= sections.Count) return;
                var current = sections[section];
                // The drawing objects are created and disposed within each page call.
                using var heading = ReferenceUi.Font(14, true);
                using var textFont = ReferenceUi.Font(8f, false);
                using var linePen = new Pen(GridLine);
                using var headerBrush = new SolidBrush(Header);
                using var bodyBrush = new SolidBrush(Text);
                using var left = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
                using var right = new StringFormat(left) { Alignment = StringAlignment.Far };
                var page = new PageState { bounds = args.MarginBounds, graphics = args.Graphics, textFont = textFont, linePen = linePen, headerBrush = headerBrush, bodyBrush = bodyBrush, left = left, right = right };
                // Every page repeats the heading, period and column headers, including pages that
                // continue a table.
                page.graphics.DrawString(title + baa.dvb.auy() + current.Title, heading, bodyBrush, page.bounds.Left, page.bounds.Top);
                page.graphics.DrawString(period, textFont, bodyBrush, page.bounds.Left, page.bounds.Top + 26);
                page.y = page.bounds.Top + 48;
                DrawRow(current.Columns, true, ref page);
                while (row < current.Rows.Count && page.y + 21f <= page.bounds.Bottom) DrawRow(current.Rows[row++], false, ref page);
                // A finished section moves on to the next, which always starts on a fresh page.
                if (row >= current.Rows.Count) { section++; row = 0; }
                args.HasMorePages = section < sections.Count;
            };
            // The dialog renders the document while it is open; both are disposed when this method
            // returns.
            using var dialog = new PrintPreviewDialog { Document = document, Width = 1100, Height = 760 };
            dialog.ShowDialog(owner);
        }

        /// <summary>
        /// Passed by ref so that DrawRow's advance of y is seen by the page loop; a copy would keep
        /// redrawing at the same height.
        /// </summary>
        private struct PageState
        {
            public Rectangle bounds;
            public float y;
            public Graphics graphics;
            public SolidBrush headerBrush;
            public Pen linePen;
            public Font textFont;
            public SolidBrush bodyBrush;
            public StringFormat left;
            public StringFormat right;
        }
    }
}
