/*
 * Builds the ticket detail screen and sizes the list screen. RenderDetail disposes whatever
 * _detailView holds, then rebuilds it from one TicketDetail: a back button over a scrollable
 * two-column table. The left column stacks cards for the summary, open sub-tickets, completed
 * sub-tickets, the remark and the parties; the right column holds a timeline of metrics and the
 * audit log. The completed section lays out its own cards through a local function, run on Resize
 * and on each card's callback. SizeListView sets _mainSplit's height to whichever is taller, the
 * list content or the sidebar content.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

internal sealed partial class TicketManagementPage : UserControl
{
    private void RenderDetail(TicketDetail ticket)
    {
        // The children are copied with ToArray first, because disposing a control removes it from
        // its parent's collection while the loop runs. Disposing before rebuilding keeps repeated
        // renders from stacking controls.
        foreach (var c in _detailView.Controls.Cast<Control>().ToArray()) c.Dispose();
        _shownTicket = ticket;
        _referenceSelectedSub = null;
        _detailView.Padding = new(14, 4, 14, 14);
        _detailView.BackColor = ReferenceUi.Background;
        var back = ReferenceUi.Button("返回列表", false, 125);
        back.FlatAppearance.BorderSize = 0;
        back.BackColor = ReferenceUi.Background;
        back.Dock = DockStyle.Top;
        back.Height = 44;
        back.TextAlign = ContentAlignment.MiddleLeft;
        // Going back only swaps visibility. The detail controls stay until the next render
        // disposes them.
        back.Click += (_, _) =>
        {
            _detailView.Visible = false;
            _listView.Visible = true;
        };
        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = ReferenceUi.Background };
        var columns = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = Color.Transparent
        };
        // The left column gets 76% of the width and the right column gets 24%.
        columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 76));
        columns.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 24));

        var left = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 0, Margin = new(0, 0, 20, 0) };
        left.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var right = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, RowCount = 0, Margin = Padding.Empty };
        right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var summary = ReferenceUi.Card(344, 18);
        var summaryHeading = ReferenceUi.Text("订单摘要", 12, true, null);
        summaryHeading.Location = new(20, 20);
        summary.Controls.Add(summaryHeading);
        var edit = CreateToolbarButton("编辑", () => EditClassificationAsync(ticket), false, 92);
        edit.Visible = ticket.CanEditClassification;
        var del = CreateToolbarButton("删除", DeleteTicketAsync, false, 92);
        del.Visible = ticket.CanDelete;
        del.ForeColor = Color.FromArgb(224, 100, 100);
        var addSub = CreateToolbarButton("新建子工单", CreateSubTicketAsync, false, 110);
        ReferenceUi.Right(summary, new Control[] { addSub, edit, del });
        // When OrderName is blank or whitespace, SubjectName is used as the title.
        var summaryTitle = ReferenceUi.Text(string.IsNullOrWhiteSpace(ticket.OrderName) ? ticket.SubjectName : ticket.OrderName, 15, true, null);
        summaryTitle.AutoSize = false;
        summaryTitle.AutoEllipsis = true;
        summaryTitle.SetBounds(82, 74, 560, 35);
        var summaryIcon = ReferenceUi.Icon("order", ReferenceUi.Blue, 46);
        summaryIcon.Location = new(20, 70);
        summary.Controls.AddRange(new Control[] { summaryIcon, summaryTitle });
        // The first sub-ticket supplies the type name. With no sub-tickets, first is null and the
        // classification reads " / " followed by SubjectName.
        var first = ticket.SubTickets.FirstOrDefault();
        // Handler names skip blank entries and repeats and are joined with "、". The total is
        // formatted to two decimals.
        var fields = ReferenceUi.InfoGrid(new[]
        {
            ("工单分类", first?.TypeName + " / " + ticket.SubjectName),
            ("客户", ticket.CustomerName),
            ("工单编号", OrderNo(ticket)),
            ("处理人", string.Join("、", ticket.SubTickets.Select(x => x.AssigneeName).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct())),
            ("航司订单号", ticket.OrderName),
            ("创建日期", ticket.CreatedAt),
            ("销售人员", ticket.SalesName),
            ("当前状态", TranslateCode(ticket.Status)),
            ("合计", $"￥{ticket.TotalCost:F2}")
        }, 3, 60);
        fields.Dock = DockStyle.Bottom;
        summary.Controls.Add(fields);
        AddRoundedSelectionCard(left, summary);

        var activeSubs = ticket.SubTickets.Where(IsSubItemOpen).ToList();
        // Except returns the sub-tickets that are not in activeSubs, and it also drops repeated
        // elements.
        var doneSubs = ticket.SubTickets.Except(activeSubs).ToList();
        // The height allows 74 plus 362 for each open sub-ticket, counting at least one slot. For
        // example, 2 open sub-tickets give 798. The empty branch overrides this to 125.
        var active = ReferenceUi.Card(74 + Math.Max(1, activeSubs.Count) * 362, 18);
        active.Padding = new(20);
        // Row 0 holds the count label at 42 px, and each open sub-ticket gets its own 362 px row
        // after it.
        var activeTable = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = activeSubs.Count + 1 };
        activeTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        activeTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
        var activeLabel = ReferenceUi.Text($"未完成子工单：{activeSubs.Count}", 12, true, null);
        activeTable.Controls.Add(activeLabel, 0, 0);
        if (activeSubs.Count == 0)
        {
            var empty = ReferenceUi.Text("该分类下暂无子工单", 10, false, ReferenceUi.Muted);
            empty.Dock = DockStyle.Top;
            activeTable.Controls.Add(empty, 0, 1);
            active.Height = 125;
        }
        else
        {
            for (var r = 0; r < activeSubs.Count; r++)
            {
                activeTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 362));
                activeTable.Controls.Add(BuildSubCard(activeSubs[r], false, null), 0, r + 1);
            }
        }
        active.Controls.Add(activeTable);
        AddRoundedSelectionCard(left, active);
        var complete = ReferenceUi.Card(80 + Math.Max(1, doneSubs.Count) * 116, 18);
        var doneLabel = ReferenceUi.Text($"已完成子工单：{doneSubs.Count}", 12, true, null);
        doneLabel.Location = new(20, 18);
        complete.Controls.Add(doneLabel);
        var doneCards = new List<Control>();
        // left.RowCount is read before the completed card is added. ArrangeCompletedCards uses it
        // as that card's row index when it resizes the row.
        var completeRow = left.RowCount;
        if (doneSubs.Count == 0)
        {
            var empty = ReferenceUi.Text("暂无已完成子工单", 10, false, ReferenceUi.Muted);
            empty.Location = new(20, 62);
            complete.Controls.Add(empty);
            complete.Height = 125;
        }
        else foreach (var sub in doneSubs)
        {
            // The callback reflows the section when a card changes; its argument is ignored.
            var card = BuildSubCard(sub, true, _ => ArrangeCompletedCards());
            // Docking is switched off so that ArrangeCompletedCards can place each card with
            // SetBounds.
            card.Dock = DockStyle.None;
            card.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            doneCards.Add(card);
            complete.Controls.Add(card);
        }
        AddRoundedSelectionCard(left, complete);
        // This first arrangement runs after the card is in left, so the row style at completeRow
        // can be set.
        if (doneCards.Count > 0) ArrangeCompletedCards();
        complete.Resize += (_, _) => ArrangeCompletedCards();

        var remark = ReferenceUi.Card(148, 18);
        var remarkHeading = ReferenceUi.Text("订单备注", 12, true, null);
        remarkHeading.Location = new(20, 18);
        var remarkText = ReferenceUi.Text(string.IsNullOrWhiteSpace(ticket.Remark) ? "暂无订单备注" : ticket.Remark, 10, false, ReferenceUi.Muted);
        remarkText.AutoSize = false;
        remarkText.SetBounds(20, 60, 600, 64);
        remarkText.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        // The remark's edit button runs SaveDetailAsync and shows only when ticket.CanEdit is
        // true.
        var remarkEdit = CreateToolbarButton("编辑", SaveDetailAsync, false, 92);
        remarkEdit.Visible = ticket.CanEdit;
        ReferenceUi.Right(remark, new Control[] { remarkEdit });
        remark.Controls.AddRange(new Control[] { remarkHeading, remarkText });
        AddRoundedSelectionCard(left, remark);

        // Lays out completed cards in one column, or two once the usable width reaches 768, each
        // card at its own height and each row as high as its highest card. For example, width 1000
        // gives cardWidth (1000 - 12) / 2 = 494, and 3 rows of 180 px give height = 62 + 540 + 24
        // + 18 = 644. The section's row in left follows that height. Setting Height raises Resize
        // again, but the width is unchanged, so the second pass yields the same height and stops.
        void ArrangeCompletedCards()
        {
            if (doneCards.Count == 0) return;
            // Usable width is the client width less 20 px on each side and a scaled 8, clamped to
            // at least 1.
            var width = Math.Max(1, complete.ClientSize.Width - 40 - ReferenceUi.Scaled(8));
            var columns = width >= 768 ? 2 : 1;
            const int gap = 12;
            var cardWidth = (width - (columns - 1) * gap) / columns;
            var top = 62;
            for (var i = 0; i < doneCards.Count; i++)
            {
                var col = i % columns;
                doneCards[i].SetBounds(20 + col * (cardWidth + gap), top, cardWidth, doneCards[i].Height);
                // A row is closed at its last column or at the final card, and top then advances
                // by the tallest card in that row plus the gap. With 3 cards in 2 columns, i=1
                // measures cards 0–1 and i=2 measures card 2 alone.
                if (col == columns - 1 || i == doneCards.Count - 1) top += doneCards.Skip(i - col).Take(col + 1).Max(card => card.Height) + gap;
            }
            // The trailing gap is removed and 18 px of bottom padding is added.
            complete.Height = top - gap + 18;
            left.RowStyles[completeRow].Height = complete.Height + 18;
        }

        var parties = ReferenceUi.Card(126, 18);
        var partiesHeading = ReferenceUi.Text("当事人", 12, true, null);
        partiesHeading.Location = new(20, 18);
        parties.Controls.Add(partiesHeading);
        var buttons = ReferenceUi.Flow(50);
        buttons.Location = new(20, 56);
        buttons.Dock = DockStyle.Bottom;
        foreach (var sub in ticket.SubTickets)
        {
            // The button text falls back to "子工单" when the name is empty. Each lambda captures its
            // own loop variable, so every button opens its own sub-ticket's attachments, keeping
            // the detail visible and hiding the sidebar.
            var party = CreateToolbarButton(sub.Name.Length > 0 ? sub.Name : "子工单", async () =>
            {
                _detailView.Visible = true;
                if (_sidebar is not null) _sidebar.Visible = false;
                await ShowAttachmentsAsync(sub.Id);
            }, false, 160);
            buttons.Controls.Add(party);
        }
        parties.Controls.Add(buttons);
        AddRoundedSelectionCard(left, parties);

        var processing = ReferenceUi.Card(470, 18);
        var processingHeading = ReferenceUi.Text("工单处理时间线", 12, true, null);
        processingHeading.Location = new(18, 18);
        processing.Controls.Add(processingHeading);
        // When UpdatedAt is blank, the last-update field shows CreatedAt.
        var end = string.IsNullOrWhiteSpace(ticket.UpdatedAt) ? ticket.CreatedAt : ticket.UpdatedAt;
        // Min and Max over nullable values skip nulls and give null on an empty sequence, which is
        // shown as "-".
        var earliest = ticket.SubTickets.Select(x => x.CreatedAt).Min();
        var latest = ticket.SubTickets.Select(x => x.ActualCompletionTime).Max();
        var metrics = new[]
        {
            ("订单总价格", $"￥{ticket.TotalCost:F2}", "￥"),
            ("提交日期", earliest?.ToString("yyyy-MM-dd") ?? "-", "date"),
            ("完成日期", latest?.ToString("yyyy-MM-dd") ?? "-", "check"),
            ("工单状态", activeSubs.Count == 0 ? "已完成" : "处理中", "clock"),
            ("处理人", string.Join("、", ticket.SubTickets.Select(x => x.AssigneeName).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct()), "user"),
            ("外部单号", "系统审计记录", "order"),
            ("最后更新", end, "clock")
        };
        // colors is indexed by metric position, so it must have at least as many entries as
        // metrics.
        var colors = new[]
        {
            Color.FromArgb(145, 128, 223), Color.FromArgb(149, 137, 234), Color.FromArgb(65, 185, 147), Color.FromArgb(230, 182, 78), Color.FromArgb(80, 166, 222), Color.FromArgb(112, 153, 211), Color.FromArgb(73, 176, 178)
        };
        for (var i = 0; i < metrics.Length; i++)
        {
            var (label, value, icon) = metrics[i];
            var mark = ReferenceUi.Icon(icon, colors[i], 36);
            // Rows are 56 px apart starting at 58; the seventh row (i=6) sits at 394, within the
            // 470 px card.
            mark.Location = new(18, 58 + i * 56);
            var title = ReferenceUi.Text(label, 8, false, ReferenceUi.Muted);
            title.Location = new(62, 65 + i * 56);
            var amount = ReferenceUi.Text(string.IsNullOrWhiteSpace(value) ? "-" : value, 9, true, null);
            amount.AutoSize = false;
            amount.AutoEllipsis = true;
            // The value is at least 70 px wide, and the right anchor stretches it with the card.
            amount.SetBounds(136, 60 + i * 56, Math.Max(70, processing.Width - 154), 42);
            amount.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            processing.Controls.Add(mark); processing.Controls.Add(title); processing.Controls.Add(amount);
        }
        AddRoundedSelectionCard(right, processing);

        // The height allows 70 plus 100 per audit entry, counting at least one slot, which matches
        // the 100 px row spacing below.
        var history = ReferenceUi.Card(70 + Math.Max(1, ticket.AuditLogs.Count) * 100, 18);
        var historyHeading = ReferenceUi.Text("操作记录", 12, true, null);
        historyHeading.Location = new(18, 18);
        history.Controls.Add(historyHeading);
        for (var i = 0; i < ticket.AuditLogs.Count; i++)
        {
            var item = ticket.AuditLogs[i];
            // Action translates the action code; only CREATED is mapped, and other codes pass
            // through unchanged.
            var row = ReferenceUi.Text($"{item.OperatorName} 执行 {Action(item.Action)}  {item.Comment}  {item.CreatedAt}", 9, false, ReferenceUi.Muted);
            row.AutoSize = false;
            row.SetBounds(18, 60 + i * 100, history.Width - 36, 96);
            row.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            history.Controls.Add(row);
        }
        AddRoundedSelectionCard(right, history);

        columns.Controls.Add(left, 0, 0);
        columns.Controls.Add(right, 1, 0);
        scroll.Controls.Add(columns);
        // The Fill panel is added before the Top-docked back button. WinForms docks later-added
        // controls first, so back takes the top strip and scroll fills what remains.
        _detailView.Controls.Add(scroll);
        _detailView.Controls.Add(back);
    }

    private static string OrderNo(TicketDetail ticket)
    {
        // If CreatedAt does not parse, the date part and its dash are left out. Id 42 then gives
        // OD00042; otherwise yyyyMMdd and "-" come before the zero-padded number.
        var day = DateTime.TryParse(ticket.CreatedAt, out var value) ? value.ToString("yyyyMMdd") + "-" : "";
        return $"OD{day}{ticket.Id:D5}";
    }

    private static string Action(string action) => action switch
    {
        "CREATED" => "创建",
        _ => action
    };

    private void SizeListView()
    {
        // The method returns early while a sizing pass is under way or before the split, host and
        // pagination exist. The finally block always clears the flag.
        if (_sizingList || _mainSplit is null || _listHost is null || _pagination is null) return;
        _sizingList = true;
        try
        {
            _grid.ScrollBars = ScrollBars.Vertical;
            var activeGrid = _categoryGrid.Visible ? _categoryGrid : _grid;
            if (_categoryGrid.Visible) _categoryGrid.ScrollBars = ScrollBars.Vertical;
            var rows = activeGrid.Rows.Cast<DataGridViewRow>().Where(r => r.Visible).Sum(r => r.Height);
            // Table height is the header plus the visible rows (at least one template row), a
            // horizontal scrollbar and 4 px. For example, a 40 px header with 5 rows of 30 and a
            // 17 px bar gives 211.
            var tableHeight = activeGrid.ColumnHeadersHeight + Math.Max(activeGrid.RowTemplate.Height, rows) + SystemInformation.HorizontalScrollBarHeight + 4;
            if (_cards.Visible)
            {
                // In card mode, each 312 px of usable width is one column (at least one), and each
                // card row is 168 px. For example, 980 px fits 3 columns, so 7 items make 3 rows,
                // or 504; zero items still get 168.
                var columns = Math.Max(1, (_listHost.ClientSize.Width - _listHost.Padding.Horizontal) / 312);
                tableHeight = Math.Max(168, (int)Math.Ceiling(_items.Count / (double)columns) * 168);
            }
            var middle = _heading.Height + _stats.Height + _filters.Height + _pagination.Height + _listHost.Padding.Vertical + tableHeight;
            // The sidebar counts as zero when Panel2 is collapsed or there is no sidebar.
            // Otherwise it adds each child's height and vertical margin plus the sidebar's
            // padding.
            var sidebar = _mainSplit.Panel2Collapsed || _sidebar is null
                ? 0
                : _sidebar.Controls.Cast<Control>().Sum(c => c.Height + c.Margin.Vertical) + _sidebar.Padding.Vertical;
            var wanted = Math.Max(middle, sidebar);
            // The height is assigned only when it changes, which avoids an extra layout pass.
            // AutoScrollMinSize then lets _listView scroll to the full height.
            if (_mainSplit.Height != wanted) _mainSplit.Height = wanted;
            _listView.AutoScrollMinSize = new(0, wanted + _listView.Padding.Vertical);
        }
        finally { _sizingList = false; }
    }
}
