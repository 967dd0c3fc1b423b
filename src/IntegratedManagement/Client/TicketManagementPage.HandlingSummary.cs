/*
 * Rebuilds the ticket page's handling-progress table from a per-handler summary, translates action
 * codes in the audit grid into Chinese labels, and provides static builders for grid columns,
 * selection cards and toolbar buttons. ApplyHandlingSummary clears the table and adds a header
 * row. It then adds one row per handler through AddHandlingRow, or a single placeholder row when
 * there are none. Finally it sizes the table and its card from the row heights and calls
 * SizeListView. The option records return their Label from ToString, so list controls show the
 * label while keeping the Value.
 */
namespace IntegratedManagement.Client;
internal sealed partial class TicketManagementPage : UserControl
{
    private void ApplyHandlingSummary(TicketHandlingSummary? summary, string? message = null)
    {
        // Stops here once the page is disposed, for example when a load completes after the page
        // has closed, so no disposed controls are touched.
        if (IsDisposed)
        {
            return;
        }

        // 【区域：处理进度月份】按查询中的工单月份显示，例如“2026年07月”。
        _handlingMonth.Text = summary is not null && DateTime.TryParse(summary.Month + "-01", out var month)
            ? month.ToString("yyyy年MM月")
            : DateTime.Today.ToString("yyyy年MM月");

        // Layout stays suspended until the heights are set further down, so adding each cell does
        // not trigger a relayout.
        _handlingRows.SuspendLayout();
        // ToArray takes a snapshot because disposing a child removes it from Controls, which would
        // otherwise change the collection during the loop.
        foreach (var child in _handlingRows.Controls.Cast<Control>().ToArray()) child.Dispose();
        _handlingRows.RowStyles.Clear();
        // Resetting RowCount makes the RowCount++ indices that follow start again at 0.
        _handlingRows.RowCount = 0;

        // 【动态表格】负责人数量会变化，所以完成/处理数按条追加带边框的普通行。
        AddHandlingRow("负责人姓名", "完成数", "处理数", header: true);
        // A null summary makes this comparison false, so it falls through to the placeholder row.
        if (summary?.Items.Count > 0)
        {
            foreach (var item in summary.Items) AddHandlingRow(item.HandlerName, item.Completed.ToString("0"), item.Processing.ToString("0"));
        }
        else
        {
            // The post-increment returns the old count, which becomes the new row's index.
            var rowIndex = _handlingRows.RowCount++;
            _handlingRows.RowStyles.Add(new RowStyle(SizeType.Absolute, 45));
            // 【查询边界】保留接口错误或正常空态，避免界面只报笼统的“未加载”。
            var empty = ReferenceUi.Text(message ?? "暂无负责人完成数据", 8, false, ReferenceUi.Muted);
            empty.Dock = DockStyle.Fill;
            empty.AutoSize = false;
            empty.TextAlign = ContentAlignment.MiddleCenter;
            _handlingRows.Controls.Add(empty, 0, rowIndex);
            _handlingRows.SetColumnSpan(empty, 3);
        }
        // The table height is the sum of the absolute row heights. For example, a header and two
        // handlers give 32 × 3 = 96, so the card becomes 92 + 96 = 188.
        _handlingRows.Height = _handlingRows.RowStyles.Cast<RowStyle>().Sum(r => (int)r.Height);
        _handlingCard.Height = 92 + _handlingRows.Height;
        _handlingRows.ResumeLayout();
        SizeListView();
    }
    internal static void InitializeAuditGridColumn(DataGridView grid, string property, string label, int width)
    => grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = property, HeaderText = label, Width = width, SortMode = DataGridViewColumnSortMode.NotSortable });
    private void OnAuditGridCellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        // Only data cells bound to "action" that hold a string are translated, and header cells
        // are skipped.
        if (e.RowIndex < 0 || e.ColumnIndex < 0 || _auditGrid.Columns[e.ColumnIndex].DataPropertyName != "action" || e.Value is not string action)
        {
            return;
        }

        e.Value = action switch
        {
            "create" => "创建",
            "update" => "编辑",
            "change_status" => "状态修改",
            "assign" => "接收人修改",
            "add_attachment" => "上传附件",
            "remove_attachment" => "删除附件",
            _ => action
        };
    }

    internal static void AddRoundedSelectionCard(TableLayoutPanel target, Control card)
    {
        card.Dock = DockStyle.Fill;
        card.Margin = new Padding(0, 0, 0, 18);
        var rowIndex = target.RowCount++;
        // Adding 18 to the row height makes room for the bottom margin, so a 120-pixel card takes
        // a 138-pixel row.
        target.RowStyles.Add(new RowStyle(SizeType.Absolute, card.Height + 18));
        target.Controls.Add(card, 0, rowIndex);
    }
    internal static Button CreateToolbarButton(string text, Func<Task> action, bool primary = false, int width = 92)
    {
        var button = ReferenceUi.Button(text, primary, width);
        // 【工具栏动作绑定】async void 只在公共按钮工厂内声明；页面事件保持同步，调用方无需知道该架构细节。
        button.Click += async (_, _) => await action();
        return button;
    }
    private void AddHandlingRow(string name, string complete, string processing, bool header = false)
    {
        // Each call appends one 32-pixel row with three label cells, matching the row height that
        // ApplyHandlingSummary sums.
        var rowIndex = _handlingRows.RowCount++;
        _handlingRows.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        string[] values = new[] { name, complete, processing };
        for (var c = 0; c < 3; c++)
        {
            // 【表格文字】姓名与两个数字都必须留下格线可见的空间，不能由整行大字号文字覆盖边框。
            var cell = new Label { Text = values[c], Dock = DockStyle.Fill, Margin = Padding.Empty, AutoEllipsis = true, TextAlign = c == 0 ? ContentAlignment.MiddleLeft : ContentAlignment.MiddleRight };
            cell.Font = ReferenceUi.Font(8, header);
            // 【完成/处理颜色】完成数统一绿色、处理数统一橙色；表头表达字段含义并保持灰色。
            cell.ForeColor = header ? ReferenceUi.Muted : c == 1 ? Color.FromArgb(16, 185, 129) : c == 2 ? Color.FromArgb(230, 162, 60) : ReferenceUi.Ink;
            cell.BackColor = header ? Color.FromArgb(247, 249, 252) : Color.White;
            _handlingRows.Controls.Add(cell, c, rowIndex);
        }
    }
    private sealed record ViewOption(string Value, string Label)
    {
        public override string ToString() => Label;
    }

    private sealed record StatusOption(string Value, string Label)
    {
        public override string ToString() => Label;
    }

    private sealed record TypeOption(long? Value, string Label)
    {
        public override string ToString() => Label;
    }

    private sealed record SortOption(string Value, string Label)
    {
        public override string ToString() => Label;
    }

    private sealed record UserOption(long? Value, string Label)
    {
        public override string ToString() => Label;
    }
}
