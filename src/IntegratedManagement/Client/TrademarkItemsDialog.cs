/*
 * A modal grid collects trademark item rows, each with a class, an amount and goods or services
 * text. On OK, rows are checked and turned into TicketTrademarkItem records that callers read from
 * Items. Items is only replaced when validation passes and the dialog closes with DialogResult.OK.
 * Cancel closes through its DialogResult and leaves Items as it was.
 */
namespace IntegratedManagement.Client;

internal sealed class TrademarkItemsDialog : Form
{
    private readonly DataGridView _grid = new();
    public IReadOnlyList<TicketTrademarkItem> Items { get; private set; } = Array.Empty<TicketTrademarkItem>();

    public TrademarkItemsDialog()
    {
        Text = "商標品目情報";
        StartPosition = FormStartPosition.CenterParent;
        MinimumSize = new Size(760, 380);
        Size = new Size(900, 480);
        Font = new Font("Yu Gothic UI", 9F);
        _grid.Dock = DockStyle.Fill;
        _grid.AllowUserToAddRows = true;
        _grid.AllowUserToDeleteRows = true;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.RowHeadersVisible = false;
        // ApplyAndClose reads the cells by index 0, 1 and 2, so these columns must stay in this
        // order.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ClassNumber", HeaderText = "区分", FillWeight = 36 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Amount", HeaderText = "金額", FillWeight = 18 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "GoodsServices", HeaderText = "指定商品・役務", FillWeight = 32 });
        var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10), BackColor = Color.FromArgb(246, 247, 249) };
        var cancel = new Button { Text = "取消", Width = 90, Height = 30, DialogResult = DialogResult.Cancel };
        var ok = new Button { Text = "OK", Width = 100, Height = 30 };
        ok.Click += (_, _) => ApplyAndClose();
        panel.Controls.AddRange(new Control[] { cancel, ok });
        Controls.Add(_grid);
        Controls.Add(panel);
        AcceptButton = ok;
        CancelButton = cancel;
    }

    private void ApplyAndClose()
    {
        // Commits any cell still being edited so that the last value typed is read.
        _grid.EndEdit();
        var result = new List<TicketTrademarkItem>();
        foreach (DataGridViewRow row in _grid.Rows)
        {
            if (row.IsNewRow) continue;
            var number = Convert.ToString(row.Cells[0].Value)?.Trim() ?? string.Empty;
            var amount = Convert.ToString(row.Cells[1].Value)?.Trim() ?? string.Empty;
            var rest = Convert.ToString(row.Cells[2].Value)?.Trim() ?? string.Empty;
            // Rows left fully blank are skipped rather than rejected.
            if (number.Length == 0 && amount.Length == 0 && rest.Length == 0) continue;
            // A partly filled row shows a warning and returns, so the dialog stays open and
            // nothing is saved. Values are kept as trimmed strings, and amounts are not parsed as
            // numbers.
            if (number.Length == 0 || amount.Length == 0 || rest.Length == 0)
            {
                MessageBox.Show(this, "区分・金額・指定商品・役務を1行分でそれぞれ入力してください。", "商標品目情報", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            result.Add(new TicketTrademarkItem(number, amount, rest));
        }
        // A grid with only blank rows is rejected, so OK needs at least one complete row.
        if (result.Count == 0)
        {
            MessageBox.Show(this, "少なくとも1件の商標品目情報を入力してください。", "商標品目情報", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        Items = result;
        DialogResult = DialogResult.OK;
        Close();
    }
}
