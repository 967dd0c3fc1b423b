/*
 * Builds the order detail cards: a basic-info grid, a product inventory table, a status heading
 * with a stepper, a payment summary with a painted progress bar, and a related-work list. Each
 * Build method starts a container with Section(), adds blocks with AddBlock and returns it wrapped
 * by Section(child), which adds a 16px bottom margin. Width-dependent layout runs in Resize or
 * SizeChanged handlers. Several of these placements are also run once at build time, so controls
 * are positioned before any resize happens. Small shared helpers (Text, Date, AgentText) replace
 * blank values with a fallback string so that no card shows an empty slot.
 */
using System.Drawing.Drawing2D;
using System.Text.Json;
using OrderManagement;

namespace IntegratedManagement.Client;

internal sealed partial class OrderManagementPage : UserControl
{
    private static readonly Color Ink = Color.FromArgb(18, 43, 73);
    private static readonly Color Muted = Color.FromArgb(107, 128, 160);
    private static readonly Color Blue = Color.FromArgb(47, 112, 251);
    private static readonly Color Line = Color.FromArgb(229, 235, 245);
    private static readonly Color Surface = Color.FromArgb(238, 244, 253);
    /// <summary>
    /// Key and display-name pairs for the status tabs; the first tab has an empty key and the "all"
    /// label, and every other key matches a status string.
    /// </summary>
    private static readonly (string Key, string Name)[] StatusTabs =
    [
        ("", "全部"),
        ("UnderReview", "待审批"),
        ("HasActiveContract", "已签约"),
        ("Verifying", "审核中"),
        ("Approved", "已审批"),
        ("Rejected", "已拒绝")
    ];
    private static readonly Font CellFont = ReferenceUi.Font(9F);
    private static readonly Font StrongCellFont = ReferenceUi.Font(9F, true);
    private static readonly Color DetailCaption = Color.FromArgb(116, 136, 167);
    private static readonly Color DetailText = Color.FromArgb(66, 84, 102);
    private static readonly Color DetailRed = Color.FromArgb(239, 68, 68);
    private static readonly Color StepBlue = Color.FromArgb(59, 126, 242);
    private static readonly Font DetailSmallFont = ReferenceUi.Font(8.5F);

    /// <summary>
    /// Builds the basic-info card from thirteen caption and value pairs plus a remark note, with
    /// blank source and remark replaced by their fallback texts before InfoPanel is called.
    /// </summary>
    private static Control BuildBasicInfo(OrderItem i)
    {
        // The associated-opportunity field is always shown as "-" because no order value feeds it.
        var fields = new[]
        {
            ("订单名称", i.Name), ("标题", i.Subject), ("订单状态", i.StatusText),
            ("应收金额", "￥" + i.Amount.ToString("N2")), ("关联客户", i.Customer),
            ("关联联系人", i.ContactName), ("手机", i.Contact), ("订单来源", Text(i.Source, "线下创建")),
            ("签订日期", Date(i.OrderDate)), ("项目周期", i.ProjectPeriod),
            ("关联商机", "-"), ("销售人员", i.Sales), ("客户经理", AgentText(i))
        };
        return InfoPanel("基本信息", fields, ("备注", Text(i.Remark, "无备注")));
    }
    /// <summary>
    /// Turns each field and the trailing note into a fixed-height cell holding a caption and a bold
    /// value, then lets ArrangeInfoGrid place the cells in a grid that grows rows as needed.
    /// </summary>
    private static Control InfoPanel(string title, (string Caption, string Value)[] fields, (string Caption, string Value) note)
    {
        var root = Section();
        AddBlock(root, SectionTitle(title));
        var grid = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Dock = DockStyle.Top,
            Margin = Padding.Empty,
            GrowStyle = TableLayoutPanelGrowStyle.AddRows
        };
        // The note is appended last, so it is always the final cell.
        var cells = fields.Append(note).Select(field =>
        {
            var cell = new Panel { Dock = DockStyle.Top, Height = 56, Margin = new Padding(0, 0, 16, 3) };
            var caption = SectionText(field.Caption, 9F, false, DetailCaption);
            caption.SetBounds(0, 0, 140, 20);
            // Blank values show "-". Only the cell whose caption is the receivable-amount caption
            // is drawn in red.
            var value = SectionText(Text(field.Value, "-"), 10F, true, field.Caption == "应收金额" ? DetailRed : Ink);
            value.TextAlign = ContentAlignment.TopLeft;
            cell.Controls.AddRange([caption, value]);
            // Each cell refits its value label whenever the cell's size changes.
            cell.SizeChanged += (_, _) => FitInfoValue(cell, value);
            return cell;
        }).ToArray();
        // currentColumns is captured by the local function and passed by ref, so the column count
        // chosen on one arrange is still known on the next SizeChanged call.
        var currentColumns = 0;
        // fields.Length is passed separately from cells, and it does not count the appended note
        // cell.
        void Arrange() => ArrangeInfoGrid(grid, cells, fields.Length, ref currentColumns);
        grid.SizeChanged += (_, _) => Arrange();
        // Runs once now so the grid is laid out before the first SizeChanged.
        Arrange();
        AddBlock(root, grid);
        return Section(root);
    }
    /// <summary>
    /// Builds the product table. With no inventory details it shows one synthetic row made from the
    /// order's subject, name and amount; otherwise it shows one row per line, optional freight and
    /// discount rows, and a total row.
    /// </summary>
    private static Control BuildInventory(OrderItem i, OrderInventoryDetails? inventory)
    {
        var root = Section();
        AddBlock(root, SectionTitle("产品清单"));
        var table = new TableLayoutPanel { Dock = DockStyle.Top, ColumnCount = 5, RowCount = 0, Margin = Padding.Empty };
        // Both width sets add up to 100 percent. The wider name column is used only for the
        // synthetic single-row layout.
        foreach (var width in inventory == null ? new float[] { 13, 54, 7, 13, 13 } : new float[] { 27, 31, 12, 14, 16 })
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, width));
        AddInventoryRow(["类别", "名称", "数量", "单价", "合计"], false, table);
        if (inventory == null)
        {
            // In the fallback, the unit price, line total and grand total are all the order
            // amount.
            var money = "￥" + i.Amount.ToString("N2");
            AddInventoryRow(
                [Text(i.Subject, "暂无标题"), Text(i.Name, "-"), "-", money, money],
                false, table);
            AddInventoryRow(["实收合计", "", "", "", money], true, table);
        }
        else
        {
            foreach (var line in inventory.Lines)
                AddInventoryRow(
                    [Text(line.Category, "未分类"), line.Name, line.Quantity.ToString("N0"),
                     "￥" + line.UnitPrice.ToString("N2"), "￥" + line.Subtotal.ToString("N2")],
                    false, table);
            // Freight and discount rows appear only when their values are nonzero. Discount is
            // shown with a leading minus sign.
            if (inventory.Freight != 0)
                AddInventoryRow(["运费", "", "", "", "￥" + inventory.Freight.ToString("N2")], false, table);
            if (inventory.Discount != 0)
                AddInventoryRow(["折扣", "", "", "", $"-￥{inventory.Discount:N2}"], false, table);
            // The total row's quantity is the sum of the line quantities, while its amount is
            // taken from inventory.Total rather than recomputed from the lines.
            AddInventoryRow(
                ["实收合计", "", inventory.Lines.Sum(line => line.Quantity).ToString("N0"), "",
                 "￥" + inventory.Total.ToString("N2")],
                true, table);
        }

        // The table does not auto-size, so its height is set from the fixed 45px rows. For
        // example, the fallback layout has a header, one item and a total, which gives 3 × 45 =
        // 135.
        table.Height = 45 * table.RowCount;
        AddBlock(root, table);
        return Section(root);
    }
    private static void AddInventoryRow(string[] cells, bool isTotal, TableLayoutPanel table)
    {
        // The row index is read before RowCount is incremented, so the first call creates row 0,
        // the header.
        var row = table.RowCount++;
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
        for (var column = 0; column < cells.Length; column++)
        {
            // Header cells and total cells are bold. Total cells are also red, and only the header
            // row gets the tinted background.
            var cell = SectionText(cells[column], 9F, row == 0 | isTotal, isTotal ? DetailRed : DetailText);
            cell.Dock = DockStyle.Fill;
            cell.Margin = Padding.Empty;
            cell.Padding = new Padding(11, 0, 6, 0);
            cell.BackColor = row == 0 ? Color.FromArgb(245, 248, 253) : Color.White;
            cell.Paint += (_, e) => PaintInventoryCell(cell, e);
            table.Controls.Add(cell, column, row);
        }
    }
    /// <summary>
    /// Builds the status heading, with a coloured status pill right-aligned beside the title,
    /// followed by a DetailStepper for the order. paidMode switches the title and is passed on to
    /// the stepper.
    /// </summary>
    private static Control BuildProcess(OrderItem i, bool paidMode = false)
    {
        var root = Section();
        var heading = new Panel { Dock = DockStyle.Top, Height = 32, Margin = Padding.Empty };
        var title = SectionTitle(paidMode ? "已付款进度" : "订单状态");
        title.Location = new Point(0, 3);
        // Only the Approved, UnderReview and Rejected keys get their own colours; any other
        // status, including an unknown one, falls back to blue.
        var (color, background) = i.Status switch
        {
            "Approved" => (Color.FromArgb(24, 173, 87), Color.FromArgb(232, 249, 239)),
            "UnderReview" => (Color.FromArgb(180, 108, 28), Color.FromArgb(255, 242, 224)),
            "Rejected" => (Color.FromArgb(183, 78, 81), Color.FromArgb(252, 236, 237)),
            _ => (Blue, Color.FromArgb(232, 241, 255))
        };
        var pill = new DetailPill(Text(i.StatusText, "-"), color, background, 70);
        heading.Controls.AddRange([title, pill]);
        // Keeps the pill at the heading's right edge. Math.Max stops it moving to a negative x
        // when the heading is narrower than the pill.
        heading.Resize += (_, _) => pill.Location = new Point(Math.Max(0, heading.Width - pill.Width), 0);
        pill.Location = new Point(Math.Max(0, heading.Width - pill.Width), 0);
        AddBlock(root, heading);
        AddBlock(root, new DetailStepper(i, paidMode));
        return Section(root);
    }
    /// <summary>
    /// Builds the payment summary: four tiles for payable, paid, unpaid and progress, followed by a
    /// painted progress bar. When wechat is true the tiles sit in two columns instead of four.
    /// </summary>
    private static Control BuildPayment(OrderItem i, bool wechat)
    {
        var root = Section();
        AddBlock(root, SectionTitle(wechat ? "微信支付" : "支付信息"));
        // The rate is a whole percentage. For example, Amount 200 and Paid 150 give 75.
        // Overpayment such as Paid 250 gives 125, which is clamped to 100. An amount of zero or
        // less gives 0 without dividing.
        var rate = i.Amount <= 0 ? 0 : (int)Math.Clamp(Math.Round(i.Paid / i.Amount * 100M, MidpointRounding.AwayFromZero), 0M, 100M);
        // With 4 columns the grid has 4 / 4 = 1 row and is 87px high; with 2 columns it has 2 rows
        // and is 174px high.
        var columns = wechat ? 2 : 4;
        var cards = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            Margin = Padding.Empty,
            ColumnCount = columns,
            RowCount = 4 / columns,
            Height = 87 * (4 / columns)
        };
        for (var column = 0; column < columns; column++)
            cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F / columns));
        for (var row = 0; row < cards.RowCount; row++)
            cards.RowStyles.Add(new RowStyle(SizeType.Absolute, 87));
        var titles = new[] { "应付金额", "已付金额", "未付金额", "支付进度" };
        var values = new[]
        {
            "￥" + i.Amount.ToString("N2"),
            "￥" + i.Paid.ToString("N2"),
            "￥" + Math.Max(i.Amount - i.Paid, 0M).ToString("N2"),
            $"{rate}%"
        };
        Color[] tints =
        [
            Color.FromArgb(237, 243, 253),
            Color.FromArgb(237, 250, 245),
            Color.FromArgb(255, 247, 237),
            Color.FromArgb(237, 246, 254)
        ];
        for (var index = 0; index < titles.Length; index++)
        {
            // Tiles fill rows left to right, at column index % columns and row index / columns.
            // For example, with 2 columns, index 3 goes to column 1, row 1. The last tile in each
            // row gets no right margin.
            var tile = new CustomerRoundedPanel
            {
                Dock = DockStyle.Fill,
                CornerRadius = 14,
                BackColor = tints[index],
                BorderColor = Color.FromArgb(234, 241, 251),
                Margin = new Padding(0, 0, index % columns == columns - 1 ? 0 : 11, 11)
            };
            var caption = SectionText(titles[index], 9F, false, DetailCaption);
            var amount = SectionText(values[index], 11F, true, Ink);
            tile.Controls.AddRange([caption, amount]);
            // Centres the caption and the amount horizontally, with a minimum 16px left inset once
            // the tile is too narrow.
            tile.Resize += (_, _) =>
            {
                caption.Location = new Point(Math.Max(16, (tile.Width - caption.Width) / 2), 20);
                amount.Location = new Point(Math.Max(16, (tile.Width - amount.Width) / 2), 49);
            };
            caption.Location = new Point(Math.Max(16, (tile.Width - caption.Width) / 2), 20);
            amount.Location = new Point(Math.Max(16, (tile.Width - amount.Width) / 2), 49);
            cards.Controls.Add(tile, index % columns, index / columns);
        }
        AddBlock(root, cards);

        var progress = new Panel { Dock = DockStyle.Top, Height = 38, Margin = Padding.Empty, AccessibleName = $"已支付{rate}%" };
        // Paints a rounded track. At 100% or above the whole track is filled. Below that, a fixed
        // 56% segment is filled whatever the exact rate, and when the rate is above 0 a divider
        // line is drawn at the segment's edge.
        progress.Paint += (_, e) =>
        {
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.Clear(Color.White);
            const float x = 1.5F, y = 2.5F, height = 22.5F;
            // The usable width is the panel width less 3px of inset, and never less than 1.
            var width = Math.Max(1, progress.Width - 3F);
            using var border = new Pen(Color.FromArgb(71, 142, 243), 1.8F);
            using var fill = new SolidBrush(Color.FromArgb(26, 142, 243));
            using var roundedLeft = RoundedClipPath(x, y, width * .56F, height, false);
            using var roundedFull = RoundedClipPath(x, y, width, height, false);
            using var roundsOnlyRight = RoundedClipPath(x, y, width * .56F, height, true);
            if (rate >= 100) e.Graphics.FillPath(fill, roundedFull);
            else e.Graphics.FillPath(fill, roundedLeft);
            using var innerBorder = new Pen(Color.FromArgb(91, 142, 243), 1.5F);
            if (rate <= 0) e.Graphics.DrawPath(innerBorder, roundedLeft);
            else if (rate >= 100) e.Graphics.DrawPath(border, roundedFull);
            else
            {
                var split = x + width * .56F;
                e.Graphics.DrawLine(border, split, y, split, y + height);
                e.Graphics.DrawPath(border, roundsOnlyRight);
            }
            var text = $"已支付{rate}%";
            using (var font = ReferenceUi.Font(9F, true))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                var s1 = e.Graphics.MeasureString(text, font);
                var textX = progress.Width / 2F - s1.Width / 2;
                var progressSpace = rate >= 100 ? width : width * .56F;
                const float progressPadding = 10;
                // At 0% the label is drawn once in the muted colour and painting stops.
                if (rate <= 0)
                {
                    using var emptyBrush = new SolidBrush(Color.FromArgb(91, 112, 139));
                    e.Graphics.DrawString(text, font, emptyBrush, RectangleF.FromLTRB(textX, y, textX + s1.Width, y + height), format);
                    return;
                }
                // Defines a 20px band centred on the fill edge, clamped to the track. For example,
                // width 400 at 50% gives a fill edge at 225.5, so the band runs from 215.5 to
                // 235.5. At 100% or above the band ends at the track's right edge, so the third
                // clip is empty.
                var clipLeft = Math.Max(x, x + progressSpace - progressPadding);
                var clipRight = Math.Min(x + width, x + progressSpace + progressPadding);
                using var inkBrush = new SolidBrush(Ink);
                using var infoBrush = new SolidBrush(Color.FromArgb(91, 112, 139));
                // The label is drawn three times under three clips: muted left of the band, ink
                // inside the band, and muted right of it. Save and Restore return the graphics to
                // its unclipped state between passes.
                var state = e.Graphics.Save();
                e.Graphics.SetClip(new RectangleF(x, y, clipLeft - x, height));
                e.Graphics.DrawString(text, font, infoBrush, RectangleF.FromLTRB(textX, y, textX + s1.Width, y + height), format);
                e.Graphics.Restore(state);
                state = e.Graphics.Save();
                e.Graphics.SetClip(new RectangleF(clipLeft, y, clipRight - clipLeft, height));
                e.Graphics.DrawString(text, font, inkBrush, RectangleF.FromLTRB(textX, y, textX + s1.Width, y + height), format);
                e.Graphics.Restore(state);
                state = e.Graphics.Save();
                e.Graphics.SetClip(new RectangleF(clipRight, y, x + width - clipRight, height));
                e.Graphics.DrawString(text, font, infoBrush, RectangleF.FromLTRB(textX, y, textX + s1.Width, y + height), format);
                e.Graphics.Restore(state);
                return;
            }
        };
        // Resizing repaints the bar, because its geometry is computed from the current width.
        progress.Resize += (_, _) => progress.Invalidate();
        AddBlock(root, progress);
        return Section(root);
    }
    /// <summary>
    /// Lists related work items, one row each, with a painted dot, a name, a status and a date. A
    /// "view all" link is added only when a showAll callback is supplied; with no items, only the
    /// title and that optional link remain.
    /// </summary>
    private static Control BuildRelatedWork(IEnumerable<OrderRelated> items, Action? showAll = null)
    {
        var root = Section();
        AddBlock(root, SectionTitle("相关工单"));
        foreach (var item in items)
        {
            var row = new Panel { Dock = DockStyle.Top, Height = 45, Margin = Padding.Empty, BackColor = Color.White };
            // Blank names and statuses get fallback texts, and dates go through Date.
            var action = SectionText(Text(item.Name, "关联工单"), 9F, true, Ink);
            var user = SectionText(Text(item.Status, "已提醒"), 8.5F, false, DetailCaption);
            var time = SectionText(Date(item.Date), 8F, false, DetailCaption);
            time.TextAlign = ContentAlignment.MiddleRight;
            row.Controls.AddRange([action, user, time]);
            row.Resize += (_, _) =>
            {
                // Action and user text are centred and the time sits at the right edge, all kept
                // at least 44px from the left so they clear the 18px dot
                // painted at the row's start.
                action.Location = new Point(Math.Max(44, (row.Width - action.Width) / 2), 11);
                user.Location = new Point(Math.Max(44, (row.Width - user.Width) / 2), 25);
                time.Location = new Point(Math.Max(44, row.Width - time.Width), 13);
            };
            row.Paint += (_, e) =>
            {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The 10px dot at (4,5) shares its centre (9,10) with the 18px halo at (0,1), so
                // it sits in the middle of the halo.
                using var halo = new SolidBrush(Color.FromArgb(226, 237, 252));
                using var dot = new SolidBrush(StepBlue);
                e.Graphics.FillEllipse(halo, 0, 1, 18, 18);
                e.Graphics.FillEllipse(dot, 4, 5, 10, 10);
            };
            // Places the labels once at build time with the same rules as the Resize handler.
            action.Location = new Point(Math.Max(44, (row.Width - action.Width) / 2), 11);
            user.Location = new Point(Math.Max(44, (row.Width - user.Width) / 2), 25);
            time.Location = new Point(Math.Max(44, row.Width - time.Width), 13);
            AddBlock(root, row);
        }
        if (showAll != null)
        {
            var link = new LinkLabel
            {
                Text = "查看全部 >",
                AutoSize = true,
                Font = ReferenceUi.Font(9F,true),
                LinkColor = Blue,
                ActiveLinkColor = Blue,
                LinkBehavior = LinkBehavior.HoverUnderline,
                Margin = new Padding(0, 2, 0, 0)
            };
            link.LinkClicked += (_, _) => showAll();
            AddBlock(root, link);
        }
        return Section(root);
    }

    /// <summary>
    /// Wraps a built section through the two-argument Section overload, passing 19, and gives it a
    /// 16px gap below.
    /// </summary>
    private static Control Section(Control child)
    {
        var wrapper = Section(child, 19);
        wrapper.Margin = new Padding(0, 0, 0, 16);
        return wrapper;
    }

    /// <summary>
    /// A bold 11pt title with 14px of space beneath it.
    /// </summary>
    private static Label SectionTitle(string text)
    {
        var label = ReferenceUi.Text(text, 11F, true, Ink);
        label.Margin = new Padding(0, 0, 0, 14);
        return label;
    }
    /// <summary>
    /// AutoSize is off, so callers must size or dock the label; AutoEllipsis truncates text that
    /// overflows those bounds.
    /// </summary>
    private static Label SectionText(string text, float size, bool bold, Color color) => new()
    {
        Text = text,
        AutoSize = false,
        AutoEllipsis = true,
        Font = ReferenceUi.Font(size, bold),
        ForeColor = color,
        BackColor = Color.Transparent,
        TextAlign = ContentAlignment.MiddleLeft
    };
    /// <summary>
    /// Returns "-" when there is no agent; otherwise the agent's name is prefixed with the
    /// account-manager caption.
    /// </summary>
    private static string AgentText(OrderItem i) => string.IsNullOrWhiteSpace(i.Agent) ? "-" : "客户经理：" + i.Agent;
    /// <summary>
    /// Null, empty or whitespace-only values become the fallback text.
    /// </summary>
    private static string Text(string? value, string empty = "-") => string.IsNullOrWhiteSpace(value) ? empty : value;
    /// <summary>
    /// Parses with the invariant culture and reformats as year, month and day without leading
    /// zeros. Text that is not blank but fails to parse is returned unchanged, and blank text
    /// becomes "-".
    /// </summary>
    private static string Date(string? value) =>
        DateTime.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date)
        ? date.ToString("yyyy年M月d日", System.Globalization.CultureInfo.InvariantCulture) : Text(value, "-");

    /// <summary>
    /// Estimates a wrapping layout's height by packing control widths plus horizontal margins
    /// greedily into rows. For example, width 100 with spans 60, 50 and 30 gives rows [60] and [50,
    /// 30], so 2 × rowHeight. An empty sequence still counts as one row.
    /// </summary>
    internal static int FlowHeight(IEnumerable<Control> controls, int width, int rowHeight)
    {
        var rows = 1;
        var used = 0;
        foreach (var control in controls)
        {
            var span = control.Width + control.Margin.Horizontal;
            // The used > 0 check keeps a control that is wider than the whole row on the current
            // row instead of adding an empty row.
            if (used > 0 && used + span > width)
            {
                rows++;
                used = 0;
            }
            used += span;
        }
        return rows * rowHeight;
    }

    internal static bool IsSpreadsheet(string path)
    {
        // The extension is lower-cased, so the check ignores case: ".XLSX" matches, and a path
        // with no extension does not.
        var extension = Path.GetExtension(path).ToLowerInvariant();
        return extension == ".xlsx" || extension == ".xls";
    }

    private sealed record StatusOption(string Key, string Name)
    {
        /// <summary>
        /// ToString returns the display name, so list controls that show items through ToString
        /// display the name rather than the record text.
        /// </summary>
        public override string ToString() => Name;
    }

    private sealed partial class OrderFilterPill : Button
    {
        public bool Active { get; set; }
        public OrderFilterPill()
        {
            // A flat white button with no border, using the shared bold cell font and a hand
            // cursor.
            Font = StrongCellFont;
            Cursor = Cursors.Hand;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            BackColor = Color.White;
        }
    }
}
