/*
 * Builds two modal dialogs for the receivables page. One reloads a single receivable and shows its
 * fields in a two-column grid, with an editable remarks box that can be saved back through the
 * API. The other loads a per-customer ranking into a read-only grid that formats amounts as
 * currency and colours them. Both dialogs are owned by the page's parent form and are disposed
 * when they close.
 */
using System.Globalization;

namespace IntegratedManagement.Client;

internal sealed partial class FinanceReceivablesPage : UserControl
{
    private async Task ShowReceivableDetailAsync(ReceivableRow item)
    {
        // If the API returns null, the row passed in is used instead, so the dialog still opens
        // with the values already in the list.
        var latest = await _api.GetReceivableAsync(item.Id) ?? item;
        using var form = new Form { Text = "外收账详情", Width = 650, Height = 720, StartPosition = FormStartPosition.CenterParent, BackColor = Color.White, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(24, 20, 24, 16), ColumnCount = 2, RowCount = 9 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        // The value from Rem decides the red highlight and the overdue wording below. The day
        // count itself checks latest.Balance.
        var balance = Rem(latest);
        // For example, a due date ten days before today with a positive balance gives "10天". An
        // unparsable date, a date not yet passed or a zero balance gives "-".
        var overdueDays = DateOnly.TryParse(latest.DueDate, out var dueDate) && dueDate < DateOnly.FromDateTime(DateTime.Today) && latest.Balance > 0 ? (DateOnly.FromDateTime(DateTime.Today).DayNumber - dueDate.DayNumber) + "天" : "-";
        // There are sixteen label/value pairs. Any record type other than INVOICE shows as 发货, and
        // an unrecognised status code is shown as it stands.
        var rows = new[,] { { "日期", latest.RecordDate }, { "类型", latest.RecordType == "INVOICE" ? "开票" : "发货" }, { "客户", latest.CompanyName }, { "产品", latest.OrderName }, { "账期", latest.ContractPeriod }, { "归属", string.IsNullOrWhiteSpace(latest.ResponsibleName) ? "未分配" : latest.ResponsibleName }, { "发货数量", latest.Quantity > 0 ? $"{latest.Quantity:N2}{latest.Unit}" : "-" }, { "单价", $"¥{latest.UnitPrice:N2}" }, { "总金额", $"¥{latest.TotalAmount:N2}" }, { "已收", $"¥{latest.SettledAmount:N2}" }, { "待收", $"¥{latest.Balance:N2}" }, { "账期/天数", Convert.ToString(latest.CreditDays) + "天" }, { "到期日期", latest.DueDate }, { "超期状态", balance > 0 ? "待收" + overdueDays : "已收" }, { "超期天数", balance > 0 ? overdueDays : "-" }, { "状态", latest.Status == "RECEIVED" ? "已收" : latest.Status == "PARTIAL" ? "部分收款" : latest.Status == "PENDING" ? "待收" : latest.Status == "OVERDUE" ? "超期" : latest.Status } };
        for (var i = 0; i < rows.GetLength(0); i++)
        {
            var panel = new Panel { Dock = DockStyle.Fill, Height = 48 };
            panel.Controls.Add(new Label { Text = rows[i, 0], AutoSize = true, Location = new Point(0, 5), ForeColor = Color.FromArgb(100, 116, 139) });
            // A null or empty value shows "-". Only the 超期状态 value turns red, and only while the
            // Rem balance is positive.
            panel.Controls.Add(new Label { Text = string.IsNullOrEmpty(rows[i, 1]) ? "-" : rows[i, 1], AutoSize = true, Location = new Point(0, 26), Font = new Font("Microsoft YaHei UI", 9, FontStyle.Bold), ForeColor = rows[i, 0] == "超期状态" && balance > 0 ? Color.FromArgb(220, 74, 74) : Color.FromArgb(45, 55, 72) });
            // Pair i goes to column i % 2 and row i / 2. For example, pair 13 lands in column 1,
            // row 6. The sixteen pairs fill rows 0–7, which leaves row 8 for the remarks.
            layout.Controls.Add(panel, i % 2, i / 2);
        }
        var remarks = new TextBox { Text = latest.Remarks, Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, MaxLength = 2000 };
        // The eight fixed 52-pixel rows hold the field pairs, and the ninth row stretches to give
        // the remarks box the remaining height.
        for (var i = 0; i < 8; i++)
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        var remarkLabel = new Label { Text = "备注", AutoSize = true, Anchor = AnchorStyles.Top, ForeColor = Color.FromArgb(100, 116, 139) };
        layout.Controls.Add(remarkLabel, 0, 8);
        layout.Controls.Add(remarks, 1, 8);
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft };
        // The save button passes through RolePermissionUi.Apply together with the result of the
        // finance:received:update permission check.
        var save = RolePermissionUi.Apply(ActionButton("保存", true, async () =>
        {
            // The record is copied with only Remarks changed and reassigned to latest, so a later
            // save starts from the edited copy. The dialog stays open after saving.
            latest = latest with { Remarks = remarks.Text };
            await _api.UpdateReceivableAsync(latest);
        }), _api.CanManage("finance:received:update"));
        // The button's own action does nothing; closing is done by the Click handler added next.
        var close = ActionButton("关闭", false, () => Task.CompletedTask);
        close.Click += (_, _) => form.Close();
        bottom.Controls.Add(save);
        bottom.Controls.Add(close);
        form.Controls.Add(layout);
        form.Controls.Add(bottom);
        // This blocks until the dialog closes. The using declaration then disposes the form.
        form.ShowDialog(FindForm());
    }

    private async Task ShowRankingAsync()
    {
        try
        {
            // Any exception from loading or from setting up the grid is caught below and reported
            // instead of escaping.
            var ranking = await _api.GetReceivableRankingAsync();
            using var form = new Form { Text = "客户应收排行", Width = 900, Height = 620, StartPosition = FormStartPosition.CenterParent, BackColor = Color.White };
            var grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
            // The grid makes its columns once it is bound in a form, so it joins the form first.
            form.Controls.Add(grid);
            // Columns are generated from the ReceivableRanking properties, and the headers below
            // look them up by property name.
            grid.DataSource = ranking.ToList();
            grid.Columns[nameof(ReceivableRanking.CompanyId)].HeaderText = "客户ID";
            grid.Columns[nameof(ReceivableRanking.CustomerName)].HeaderText = "客户名称";
            grid.Columns[nameof(ReceivableRanking.OutstandingAmount)].HeaderText = "没有收的款项";
            grid.Columns[nameof(ReceivableRanking.OverdueAmount)].HeaderText = "超期";
            grid.Columns[nameof(ReceivableRanking.ConfirmedCount)].HeaderText = "已对账";
            grid.CellFormatting += (_, e) =>
            {
                // Columns are matched by DataPropertyName, so this formatting does not depend on
                // header text. Amounts use N2 in the current culture, for example 12345.6 →
                // ¥12,345.60 under en-US.
                if (grid.Columns[e.ColumnIndex].DataPropertyName == nameof(ReceivableRanking.OutstandingAmount) && e.Value is decimal amount)
                {
                    e.Value = "¥" + amount.ToString("N2", CultureInfo.CurrentCulture);
                    e.CellStyle.ForeColor = Color.FromArgb(59, 130, 246);
                }
                else if (grid.Columns[e.ColumnIndex].DataPropertyName == nameof(ReceivableRanking.OverdueAmount) && e.Value is decimal overdue)
                {
                    e.Value = "¥" + overdue.ToString("N2", CultureInfo.CurrentCulture);
                    // A positive overdue amount is red, and zero or a negative amount is green.
                    e.CellStyle.ForeColor = overdue > 0 ? Color.FromArgb(220, 74, 74) : Color.FromArgb(16, 185, 129);
                }
                else if (grid.Columns[e.ColumnIndex].DataPropertyName == nameof(ReceivableRanking.ConfirmedCount) && e.Value is int count)
                    e.Value = count > 0 ? count.ToString(CultureInfo.CurrentCulture) : "0";
            };
            form.ShowDialog(FindForm());
        }
        catch (Exception exception)
        {
            // Shows the load failure with the exception's message, and no dialog opens.
            MainForm.Message("加载失败", exception.Message);
        }
    }
}
