/*
 * Builds the controls and exports for a receivables page: grid column helpers, styled text boxes,
 * combo boxes and buttons, a modal filter dialog, and CSV and HTML output. Rows in _data.List are
 * turned into CSV files, and OverdueAmount supplies each row's overdue figure. Combo boxes hold
 * Option records. FillCombo rebuilds them and keeps the chosen value, and SelectedStatus and
 * SelectedId read the chosen values back. The filter dialog copies the items of _agent and _sort
 * and writes the chosen indices back only when OK is clicked.
 */
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

internal sealed partial class FinanceReceivablesPage : UserControl
{
    /// <summary>
    /// Appends a data-bound text column to _grid. FillWeight sets its share of the width when
    /// columns fill the grid, MinimumWidth stops it shrinking below 64 pixels, and sorting by
    /// header click is turned off.
    /// </summary>
    private void AddTextColumn(string dataPropertyName, string headerText, float fillWeight)
    {
        this._grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = dataPropertyName,
            HeaderText = headerText,
            FillWeight = fillWeight,
            MinimumWidth = 64,
            SortMode = DataGridViewColumnSortMode.NotSortable
        });
    }

    /// <summary>
    /// The link column is unbound and found by its Name rather than a data property, with an empty
    /// header and a fixed 48-pixel minimum width.
    /// </summary>
    private void AddLinkColumn(string name, string text)
    {
        var column = new DataGridViewLinkColumn
        {
            Name = name,
            HeaderText = "",
            FillWeight = 48f,
            MinimumWidth = 48,
            SortMode = DataGridViewColumnSortMode.NotSortable
        };
        this._grid.Columns.Add(column);
        // The link settings reach into the grid under Mono, so they are set once the column is in it.
        column.Text = text;
        // Every cell then shows the column's Text instead of a per-cell value.
        column.UseColumnTextForLinkValue = true;
        // With visited tracking off and the visited colour equal to the normal colour, a link
        // looks the same after it is clicked.
        column.TrackVisitedState = false;
        column.LinkColor = Color.FromArgb(49, 104, 228);
        column.ActiveLinkColor = Color.FromArgb(37, 99, 235);
        column.VisitedLinkColor = Color.FromArgb(49, 104, 228);
    }

    /// <summary>
    /// Returns the whole balance only when it is positive, the due date parses and that date is
    /// strictly before today. Otherwise it returns zero. For example, a balance of 150000 due
    /// yesterday gives 150000, the same balance due today gives 0, and an unparseable date gives 0.
    /// </summary>
    private static decimal OverdueAmount(ReceivableRow row)
    {
        if (row.Balance > 0
            && DateOnly.TryParse(row.DueDate, out var dueDate)
            && dueDate < DateOnly.FromDateTime(DateTime.Today))
        {
            return row.Balance;
        }
        return 0.0m;
    }

    private static void StyleTextBox(TextBox box, string placeholder, int width)
    {
        box.PlaceholderText = placeholder;
        box.Width = width;
        box.Height = 30;
        box.Margin = new Padding(4, 4, 4, 5);
    }

    /// <summary>
    /// DropDownList stops free typing. The options must contain at least one item, because setting
    /// SelectedIndex to 0 on an empty list throws.
    /// </summary>
    private static void StyleCombo(ComboBox box, int width, FinanceReceivablesPage.Option[] options)
    {
        box.DropDownStyle = ComboBoxStyle.DropDownList;
        box.Width = width;
        box.Height = 30;
        box.Items.AddRange(options);
        box.SelectedIndex = 0;
        box.Margin = new Padding(4, 4, 4, 5);
    }

    /// <summary>
    /// Shows a blocking dialog whose message depends on BusinessType: two known values get a suffix
    /// appended, and any other value is shown alone.
    /// </summary>
    private async Task ConfirmAsync(ReceivableRow item)
    {
        FinanceBlockDialog.Show(FindForm(), "매출 확인", item.BusinessType switch
        {
            "인보이스완료" => item.BusinessType + " 되었습니다.",
            "인보이스요청" =>
                item.BusinessType + " 되었습니다.",
            _ => item.BusinessType,
        });
    }

    /// <summary>
    /// Returns an unattached button. The primary flag picks the filled or the white colour scheme,
    /// and the Click handler awaits the supplied action, so the UI thread keeps running while the
    /// action is pending.
    /// </summary>
    private static Button ActionButton(string text, bool primary, Func<Task> action)
    {
        var b = new Button
        {
            Text = text,
            AutoSize = true,
            Height = 32,
            MinimumSize = new Size(74, 32),
            FlatStyle = FlatStyle.Flat,
            BackColor = primary ? Color.FromArgb(49, 104, 228) : Color.White,
            ForeColor = primary ? Color.White : Color.FromArgb(55, 65, 81),
            Font = new Font("", 9f),
            Margin = new Padding(5, 2, 5, 0),
            Padding = new Padding(10, 0, 10, 0)
        };
        // The border colour takes effect because FlatStyle is Flat.
        b.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
        b.Click += async (_, _) => await action();
        return b;
    }

    /// <summary>
    /// Highlights the tab button whose Tag equals _activeTab and resets every other non-null
    /// button, so it has to be called after _activeTab changes. object.Equals also handles a null
    /// Tag.
    /// </summary>
    private void UpdateTabStyles()
    {
        foreach (var b in _tabs.Where(x => x != null))
        {
            bool s = object.Equals(b.Tag, _activeTab);
            b.BackColor = (s
                ? Color.FromArgb(239, 246, 255)
                : Color.White);
            b.ForeColor = ((s
                ? Color.FromArgb(37, 99, 235)
                : Color.FromArgb(75, 85, 99)));
            b.FlatAppearance.BorderColor = ((s
                ? Color.FromArgb(147, 197, 253)
                : Color.FromArgb(226, 232, 240)));
        }
    }

    /// <summary>
    /// Resolves the status filter by precedence: a non-empty _status value, then a non-empty
    /// _receiptStatus value, then _activeTab if it is one of three status tab names, otherwise
    /// null. For example, with both combos on their "all" option (Value "") and the active tab
    /// "정상", the result is "정상".
    /// </summary>
    private string SelectedStatus()
    {
        return ((_status.SelectedItem as FinanceReceivablesPage.Option)?.Value) switch
        {
            var t1 when !string.IsNullOrEmpty(t1) => t1,
            _ => ((_receiptStatus.SelectedItem as FinanceReceivablesPage.Option)?.Value) switch
            {
                var t2 when !string.IsNullOrEmpty(t2) => t2,
                _ => _activeTab switch
                {
                    "정상" => "정상",
                    "여신한도 근접" => "여신한도 근접",
                    "여신한도 초과" => "여신한도 초과",
                    _ => null,
                },
            },
        };
    }

    /// <summary>
    /// Rebuilds the items with a leading "all" option whose Value is empty and then reselects the
    /// previous value. If that value no longer exists, FirstOrDefault yields 0 and the "all" option
    /// is selected. BeginUpdate and EndUpdate hold off repainting while the list changes.
    /// </summary>
    private static void FillCombo(ComboBox box, string allLabel, IEnumerable<string> values)
    {
        var selected = (box.SelectedItem as FinanceReceivablesPage.Option)?.Value ?? "";
        box.BeginUpdate();
        box.Items.Clear();
        box.Items.Add(new FinanceReceivablesPage.Option(allLabel, ""));
        box.Items.AddRange(values.Select(x => (object)new FinanceReceivablesPage.Option(x, x)).ToArray());
        box.SelectedIndex = Enumerable.Range(0, box.Items.Count).FirstOrDefault(i => (box.Items[i] as FinanceReceivablesPage.Option)?.Value == selected);
        box.EndUpdate();
    }

    /// <summary>
    /// Same as the string overload, except the caller supplies ready-made Option objects, whose
    /// Labels may differ from their Values.
    /// </summary>
    private static void FillCombo(ComboBox box, string allLabel, IEnumerable<FinanceReceivablesPage.Option> values)
    {
        var selected = (box.SelectedItem as FinanceReceivablesPage.Option)?.Value ?? "";
        box.BeginUpdate();
        box.Items.Clear();
        box.Items.Add(new FinanceReceivablesPage.Option(allLabel, ""));
        box.Items.AddRange(values.Cast<object>().ToArray());
        box.SelectedIndex = Enumerable.Range(0, box.Items.Count).FirstOrDefault(i => (box.Items[i] as FinanceReceivablesPage.Option)?.Value == selected);
        box.EndUpdate();
    }

    /// <summary>
    /// Opens a modal dialog over the page's form. Changes reach _agent and _sort only through the
    /// OK handler, and Cancel just closes the dialog.
    /// </summary>
    private void ShowFilterDialog()
    {
        using var form = new Form
        {
            Text = "",
            Width = 320,
            Height = 188,
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = false,
            BackColor = Color.White
        };
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16, 12, 16, 8) };
        var agentLabel = new Label { Text = "", AutoSize = true, Location = new Point(0, 10), ForeColor = Color.FromArgb(71, 85, 105) };
        var agent = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(78, 4), Width = 206, Height = 30, Font = new Font("", 9f) };
        foreach (var option in _agent.Items.Cast<FinanceReceivablesPage.Option>())
        {
            agent.Items.Add(option);
        }
        // Option is a record, so Equals compares Label and Value. If nothing matches, index 0 is
        // used.
        agent.SelectedIndex = Enumerable.Range(0, agent.Items.Count).FirstOrDefault(i => Equals(agent.Items[i], _agent.SelectedItem));
        var sortLabel = new Label { Text = "", AutoSize = true, Location = new Point(0, 53), ForeColor = Color.FromArgb(71, 85, 105) };
        var sort = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(78, 47), Width = 206, Height = 30, Font = new Font("", 9f) };
        foreach (var option in _sort.Items.Cast<FinanceReceivablesPage.Option>())
        {
            sort.Items.Add(option);
        }
        sort.SelectedIndex = _sort.SelectedIndex;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 42, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 5, 0, 0) };
        var ok = new Button { Text = "", Width = 72, Height = 30, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(48, 111, 242), ForeColor = Color.White };
        ok.FlatAppearance.BorderSize = 0;
        ok.Click += (_, _) =>
        {
            // Setting these indices raises any SelectedIndexChanged handlers attached to the
            // page's combo boxes.
            _agent.SelectedIndex = agent.SelectedIndex;
            _sort.SelectedIndex = sort.SelectedIndex;
            // Assigning DialogResult on a modal form closes it.
            form.DialogResult = DialogResult.OK;
        };
        var cancel = new Button { Text = "", Width = 72, Height = 30, FlatStyle = FlatStyle.Flat };
        cancel.Click += (_, _) => form.Close();
        buttons.Controls.AddRange(new Control[] { ok, cancel });
        body.Controls.AddRange(new Control[] { agentLabel, agent, sortLabel, sort, buttons });
        form.Controls.Add(body);
        form.ShowDialog(FindForm());
    }

    /// <summary>
    /// Stops with a warning when there are no rows. Otherwise it asks for a path whose default name
    /// includes the selected month and writes a header line plus one line per row.
    /// </summary>
    private async Task ExportInvoiceListAsync()
    {
        if (_data.List.Count == 0) { MessageBox.Show(FindForm(), "내보낼 미수금 데이터가 없습니다.", "주의", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
        using var dialog = new SaveFileDialog { Filter = "CSV|*.csv|모든 파일|*.*", FileName = "매출계산서 리스트" + _month.Value.ToString("yyyy년 M월") + ".csv" };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
        var rows = new List<string> { "발행종료날짜,거래처명,주문번호,건수,주문명,주문금액,잔액,연체금액,상태,수금납기일" };
        foreach (var t in _data.List)
        {
            // The status column shows the two known BusinessType values in place of Status, and
            // Status for any other type.
            string status = t.BusinessType switch
            {
                "인보이스완료" => "인보이스완료",
                "인보이스요청" => "인보이스요청",
                _ => t.Status,
            };
            // N0 formatting inserts group separators, which are commas in many cultures, so the
            // amounts are quoted to stay in one field. For example, 1234567 becomes "1,234,567".
            rows.Add(string.Join(',',
                t.RecordDate,
                t.CompanyName,
                "\"" + t.Id + "\"",
                t.BusinessType,
                t.OrderName,
                Quote(t.TotalAmount.ToString("N0")),
                Quote(t.Balance.ToString("N0")),
                Quote(OverdueAmount(t).ToString("N0")),
                status,
                t.DueDate
            ));
        }
        // Rows are joined with the platform newline and written with a UTF-8 encoding that emits a
        // byte order mark.
        File.WriteAllText(dialog.FileName, "\uFEFF" + string.Join(Environment.NewLine, rows), new UTF8Encoding(true));
        MessageBox.Show(FindForm(), "엑셀 파일이 생성되었습니다.\r\n\r\n" + dialog.FileName, "완료", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    /// <summary>
    /// Replaces each character the platform forbids in file names with an underscore. For example,
    /// "A/B" becomes "A_B".
    /// </summary>
    private static string SafeFileName(string value) => new(value.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch).ToArray());

    /// <summary>
    /// Builds a standalone HTML page for one customer's bills. The company name and text cells are
    /// HTML-encoded and numbers use N0. An empty bill list gets a single placeholder row, and the
    /// footer shows bills.TotalBalance rather than a sum of the rows. The print stylesheet hides
    /// links.
    /// </summary>
    private static string BuildCustomerBillsHtml(ReceivableCustomerBills bills)
    {
        var sb = new StringBuilder("<!doctype html><html lang=\"ko\"><head><meta charset=\"utf-8\"><style>body{font-family:'Malgun Gothic',sans-serif;margin:24px;color:#111}h1{font-size:18px;margin:0 0 14px}table{width:100%;border-collapse:collapse}th,td{border:1px solid #111;text-align:center;padding:7px;font-size:12px}.num{text-align:right}tfoot td{font-weight:bold;background:#f4f4f5}@media print{a{display:none}}</style></head><body><h1>[" + System.Net.WebUtility.HtmlEncode(bills.CompanyName) + "]</h1><table><thead><tr><th style=\"width:34%\">항목명</th><th style=\"width:18%\">금액</th><th style=\"width:18%\">수금</th><th style=\"width:16%\">잔액</th><th>수금예정일/결제형태</th></tr></thead><tbody>");
        foreach (var t in bills.Bills)
            sb.Append("<tr><td>" + System.Net.WebUtility.HtmlEncode(t.Date) + " | " + System.Net.WebUtility.HtmlEncode(t.OrderName) + "</td><td class=\"num\">" + t.OrderAmount.ToString("N0") + "</td><td>" + System.Net.WebUtility.HtmlEncode(t.PaymentTerms.ToString()) + "</td><td class=\"num\">" + t.ReceivedAmount.ToString("N0") + "</td><td class=\"num\">" + t.Balance.ToString("N0") + " 원</td></tr>");
        if (bills.Bills.Count == 0) sb.Append("<tr><td colspan=\"5\">미수금 내역이 없습니다.</td></tr>");
        sb.Append("</tbody><tfoot><tr><td colspan=\"3\">총합계</td><td>" + bills.TotalBalance.ToString("N0") + "</td><td></td></tr></tfoot></table></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// Works like AddTextColumn but on any grid and with no minimum width.
    /// </summary>
    private static void AddColumn(DataGridView grid, string dataPropertyName, string headerText, float fillWeight) => grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = dataPropertyName, HeaderText = headerText, FillWeight = fillWeight, SortMode = DataGridViewColumnSortMode.NotSortable });

    private static string MapValue(string value) => value == "" ? "" : value == "" ? "" : value == "" ? "" : value;

    /// <summary>
    /// Every field passes through Quote. No message is shown after the file is written.
    /// </summary>
    private void ExportCsv()
    {
        if (_data.List.Count == 0) { MessageBox.Show(FindForm(), "불러올 CSV 데이터가 없습니다.", "알림", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        using var dialog = new SaveFileDialog { Filter = "CSV|*.csv|모든 파일|*.*", FileName = _month.Value.ToString("yyyy.MM") + "월 매출현황.csv" };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;

        var rows = new List<string> { "발행일,법인명,고유번호,매출구분,발주업체,발주금액(합계),수금금액,잔액,연체금액,상태" };
        foreach (var r in _data.List)
        {
            // Three status names and the empty string map to an empty cell, and any other status
            // is written unchanged.
            var status = r.Status switch { "정상" => "", "여신한도 근접" => "", "여신한도 초과" => "", "" => "", _ => r.Status };
            rows.Add(string.Join(',', new[] { r.RecordDate, r.CompanyName, $"\"{r.Id}", r.BusinessType, r.OrderName, r.TotalAmount.ToString("N0"), r.ReceivedAmount.ToString("N0"), r.Balance.ToString("N0"), OverdueAmount(r).ToString("N0"), status, r.DueDate }.Select(Quote)));
        }
        File.WriteAllText(dialog.FileName, "\uFEFF" + string.Join(Environment.NewLine, rows), new UTF8Encoding(true));
    }

    /// <summary>
    /// Wraps the value in double quotes and doubles any quotes inside, as CSV requires. For
    /// example, a"b becomes "a""b".
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Returns null when no Option is selected, when the value is empty (the "all" entry) or when
    /// it is not a valid long.
    /// </summary>
    internal static long? SelectedId(ComboBox box)
    {
        if (!long.TryParse((box.SelectedItem as FinanceReceivablesPage.Option)?.Value, out var id))
        {
            return null;
        }
        return id;
    }

    /// <summary>
    /// Combo boxes display ToString, so users see Label while code reads Value.
    /// </summary>
    private sealed record Option(string Label, string Value)
    {
        public override string ToString() => Label;
    }
}
