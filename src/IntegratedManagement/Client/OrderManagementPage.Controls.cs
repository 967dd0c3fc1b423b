/*
 * Handles the page's user actions and draws its custom controls. The actions are resetting
 * filters, searching, running batch work, paging, grid clicks and the Enter key, and the inventory
 * dialog, and each hands off to the class's async helpers. The `_binding` flag is raised while
 * filter controls are reset in code, so the page-change handler skips reloading until the single
 * load at the end. The nested controls are painted by hand: a filter pill button, a four-segment
 * status ring with a legend, a text-sized badge, a tab button with an underline, and a five-step
 * order progress bar.
 */
using System.Drawing.Drawing2D;

/*
 * 订单管理页面
 */

namespace IntegratedManagement.Client;
internal sealed partial class OrderManagementPage : UserControl
{
    /// <summary>重置筛选条件并加载订单。</summary>
    public async void OnShown()
    {
        // While `_binding` is true, `ChangePageAsync` returns without reloading, so resetting the
        // controls below cannot start extra loads before the `LoadAsync` call at the end.
        _binding = true;
        // Index 0 is used as the default entry, so each of these combo boxes must hold at least
        // one item.
        _keyword.Clear(); foreach (var box in new[] { _status, _sales, _agents, _parent }) box.SelectedIndex = 0;
        _from.Checked = _to.Checked = false; _activeTab = ApexText.Unset();
        _binding = false;
        await LoadAsync();
    }

    /// <summary>按当前筛选值加载订单。</summary>
    private async Task Search() => await LoadAsync();

    /// <summary>对选中订单执行当前批量操作。</summary>
    private async void RunBatch() => await ApplyBatchAsync(_selection.ToList(), _batch == ApexText.BatchApprove());

    /// <summary>执行当前页面操作。</summary>
    private async void Execute() => await ExecuteAsync();

    /// <summary>清理当日数据。</summary>
    private async void ClearToday() => await ClearTodayAsync();

    /// <summary>切换分页大小或页码后重新加载。</summary>
    private async Task ChangePageAsync(int size, int page)
    {
        if (_binding) return;
        // A new page size always restarts at page 1. For example, going from size 20 on page 5 to
        // size 50 gives page 1, while keeping size 20 and asking for page 3 gives page 3.
        _page = size != _size ? 1 : page;
        _size = size;
        await ReloadAsync();
    }

    /// <summary>处理表格单元格点击。</summary>
    private async void GridCellClicked(DataGridViewCellMouseEventArgs e) => await HandleCellClickAsync(e);

    /// <summary>回车打开当前行订单或处理当前行。</summary>
    private async void GridKeyDown(KeyEventArgs e)
    {
        // Only Enter on a row bound to an `OrderItem` is handled; other keys and unbound rows fall
        // through untouched.
        if (e.KeyCode != Keys.Enter || _grid.CurrentRow?.DataBoundItem is not OrderManagement.OrderItem order) return;
        // This stops the grid's default Enter behaviour of moving to the next row.
        e.SuppressKeyPress = true;
        // With no batch operation chosen, Enter opens the order; otherwise the row goes to batch
        // handling instead.
        if (_batch == ApexText.Unset()) await OpenOrderAsync(order.Id, 0, null);
        else HandleRow(order);
    }

    /// <summary>打开库存操作对话框，确认后回到第一页重新加载。</summary>
    private async Task OpenInventoryAsync()
    {
        // The catalog is fetched first because the dialog takes it in its constructor.
        var catalog = await _api.GetInventoryCatalogAsync(true);
        using InventoryOperationDialog dialog = new(_api, catalog, ApexText.InventoryOperationTitle(), true);
        await dialog.LoadOptionsAsync();
        // A cancelled dialog leaves the page as it was; only OK resets to page 1 and reloads.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        _page = 1;
        await ReloadAsync();
    }

    private sealed partial class OrderFilterPill : Button
    {
        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.White);
            // The 1-pixel inset with a 3-pixel size reduction keeps the anti-aliased border stroke
            // inside the client area.
            Rectangle bounds = new(1, 1, Width - 3, Height - 3);
            OrderManagementPage.FillRounded(e.Graphics, bounds, 14, Active ? Blue : Color.White);
            using GraphicsPath path = CustomerRoundedPanel.RoundedPath(bounds, 14);
            using Pen border = new(Active ? Blue : Color.FromArgb(216, 229, 249));
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.DrawPath(border, path);
            OrderManagementPage.DrawLabel(e.Graphics, Text, bounds, Active ? Color.White : Muted, true, true);
            // The focus rectangle is drawn only when the button has focus and Windows is showing
            // focus cues, inset so it sits inside the pill.
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(bounds, -6, -5));
        }
    }

    private sealed class OrderStatusRing : Control
    {
        /// <summary>
        /// The colour order matches the `values` array: completed, pending, in progress, cancelled.
        /// </summary>
        private static readonly Color[] Colors = { Color.FromArgb(59, 130, 246), Color.FromArgb(245, 182, 111), Color.FromArgb(127, 212, 199), Color.FromArgb(212, 175, 175) };
        private static readonly Font RingFont = ReferenceUi.Font(8f, false);

        public OrderManagement.OrderMetrics? Metrics { get; set; }

        public OrderStatusRing()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Color.White;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle ring = new(8, 10, 72, 72);
            using Pen track = new(Color.FromArgb(219, 234, 254), 13f);
            g.DrawEllipse(track, ring);
            // When `Metrics` is null, every value and the total read as zero, so no arcs are drawn
            // and every share is 0.
            long total = Metrics?.Total ?? 0L;
            long[] values = { Metrics?.Completed ?? 0L, Metrics?.Pending ?? 0L, Metrics?.InProgress ?? 0L, Metrics?.Cancelled ?? 0L };
            // Starting at -90 degrees puts the first arc at twelve o'clock, and each segment then
            // continues clockwise from where the last ended.
            float start = -90f;
            for (int index = 0; index < values.Length; index++)
            {
                // A zero total gives zero sweep and avoids dividing by zero. For example, with a
                // total of 200 and 50 completed, the sweep is 90 degrees and the share below is
                // 0.25.
                float sweep = total > 0L ? 360f * values[index] / total : 0f;
                using Pen arc = new(Colors[index], 13f);
                if (sweep > 0f) g.DrawArc(arc, ring, start, sweep);
                start += sweep;
                // Legend rows are 21 pixels apart, at y = 6, 27, 48 and 69.
                int y = 6 + index * 21;
                using SolidBrush dot = new(Colors[index]);
                g.FillEllipse(dot, 99, y + 6, 8, 8);
                DrawLabel(g, new[] { ApexText.Completed(), ApexText.Pending(), ApexText.InProgress(), ApexText.Cancelled() }[index], new Rectangle(111, y, 46, 18), Ink, false, false);
                double share = total > 0L ? (double)values[index] / total : 0d;
                // The count and percentage are right-aligned from x = 155 to the right edge;
                // `Math.Max` keeps the width from going negative on a narrow control.
                TextRenderer.DrawText(g, values[index] + ApexText.RingCountSeparator() + share.ToString(ApexText.RingPercentFormat()) + ApexText.RingSuffix(), RingFont,
                    new Rectangle(155, y, Math.Max(0, Width - 155), 18), Muted,
                    TextFormatFlags.Right | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            }
            // The total and its caption are centred inside the 72-pixel ring.
            DrawLabel(g, total.ToString(), new Rectangle(10, 28, 69, 20), Ink, true, true);
            DrawLabel(g, ApexText.RingTotalCaption(), new Rectangle(10, 49, 69, 18), Muted, false, true);
        }
    }

    private sealed class DetailPill : Control
    {
        private readonly Color _tint;
        internal bool suppressLayout;

        public DetailPill(string text, Color accent, Color tint, int minimumWidth = 0)
        {
            Text = text;
            AccessibleName = text;
            ForeColor = accent;
            _tint = tint;
            // The width is the text width plus 16, clamped between `max(40, minimumWidth)` and
            // 132. A 30-pixel text gives 46, and a 200-pixel text gives 132. A `minimumWidth`
            // above 132 makes `Math.Clamp` throw, because its minimum would exceed its maximum.
            Size = new Size(Math.Clamp(TextRenderer.MeasureText(text, StrongCellFont).Width + 16, Math.Max(40, minimumWidth), 132), 24);
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            FillRounded(e.Graphics, ClientRectangle, 12, _tint);
            DrawLabel(e.Graphics, Text, ClientRectangle, ForeColor, true, true);
        }
    }

    private sealed class DetailTabButton : Button
    {
        public DetailTabButton(string text)
        {
            Text = text;
            Font = StrongCellFont;
            Size = new Size(TextRenderer.MeasureText(text, Font).Width + 19, 51);
            Margin = Padding.Empty;
            BackColor = Color.White;
            ForeColor = DetailCaption;
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Cursor = Cursors.Hand;
        }

        public void SetActive(bool active)
        {
            // `ForeColor` doubles as the active flag: `OnPaint` draws the underline only when it
            // equals `Blue`.
            ForeColor = active ? Blue : DetailCaption;
            AccessibleDescription = active ? ApexText.SelectedTab() : ApexText.Unset();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.White);
            DrawLabel(e.Graphics, Text, ClientRectangle, ForeColor, true, true);
            // The active underline is 3 pixels tall at the bottom, inset 7 pixels on each side.
            if (ForeColor == Blue) FillRounded(e.Graphics, new Rectangle(7, Height - 3, Width - 14, 3), 1, Blue);
            if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, Rectangle.Inflate(ClientRectangle, -4, -5));
        }
    }

    private sealed class DetailStepper : Control
    {
        private static readonly string[] Steps = { ApexText.OrderStep1(), ApexText.OrderStep2(), ApexText.OrderStep3(), ApexText.OrderStep4(), ApexText.OrderStep5() };
        private readonly OrderManagement.OrderItem _order;
        private readonly bool _fullWidth;

        public DetailStepper(OrderManagement.OrderItem order, bool fullWidth)
        {
            _order = order;
            _fullWidth = fullWidth;
            Height = fullWidth ? 117 : 97;
            Dock = DockStyle.Top;
            Margin = Padding.Empty;
            BackColor = Color.White;
            AccessibleName = ApexText.OrderStatusPrefix() + order.StatusText;
            SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Picks the current step. A finished status, or a positive amount fully paid, gives 4,
            // the last step. Otherwise any payment gives 2, and a shipped status gives 3. The
            // payment test comes first, so a shipped order with a partial payment shows step 2.
            int current = _order.Status == ApexText.FinishedStatus() || (_order.Amount > decimal.Zero && _order.Paid >= _order.Amount) ? 4
                : _order.Paid > decimal.Zero ? 2
                : _order.Status == ApexText.ShippedStatus() ? 3 : 0;
            // Integer division splits the width into five equal slots; leftover pixels stay on the
            // right.
            int slot = Width / Steps.Length;
            // For example, a width of 250 gives a slot of 50 and 44 before clamping, so the circle
            // is 32 in compact mode and 40 at full width. It never goes below 20.
            int diameter = Math.Clamp(slot - 6, 20, _fullWidth ? 40 : 32);
            int top = 7;
            using SolidBrush done = new(StepBlue);
            using SolidBrush pending = new(Color.FromArgb(234, 240, 249));
            using Pen line = new(StepBlue, 2f);
            for (int index = 0; index < Steps.Length; index++)
            {
                // Centres the circle horizontally within its slot.
                int x = index * slot + (slot - diameter) / 2;
                // Draws a connector from the circle's right edge to the end of its slot, except
                // after the last step or when the slot is barely wider than the circle.
                if (index < Steps.Length - 1 && slot > diameter + 3) g.DrawLine(line, x + diameter + 2, top + diameter / 2, x + slot - 2, top + diameter / 2);
                g.FillEllipse(index <= current ? done : pending, x, top, diameter, diameter);
                // Steps before the current one show the done mark; the current and later steps
                // show their 1-based number.
                DrawLabel(g, index < current ? ApexText.StepDoneMark() : (index + 1).ToString(), new Rectangle(x, top, diameter, diameter), index <= current ? Color.White : DetailCaption, true, true);
                DrawLabel(g, Steps[index], new Rectangle(index * slot, top + diameter + 5, slot, 20), DetailText, true, true);
            }
            string date = FormatDate(_order.OrderDate, ApexText.DateFormat());
            // In compact mode, a 10-character date is split after its eighth character so it fits
            // on two lines.
            if (!_fullWidth && date.Length == 10) date = date.Substring(0, 8) + ApexText.DateLineBreak() + date.Substring(8);
            // The date sits only under the first step, in a box at least 46 pixels wide.
            TextRenderer.DrawText(g, date, DetailSmallFont, new Rectangle(0, top + diameter + 29, Math.Max(slot, 46), 32), DetailCaption, TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding);
        }
    }
}
