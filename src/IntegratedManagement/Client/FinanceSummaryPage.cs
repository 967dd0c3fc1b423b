/*
 * Builds a finance statistics page whose title, column set and four summary cards depend on the
 * mode string passed in: "revenues", "categories", or any other value for the yearly view. The
 * constructor lays out a header, a year filter, the cards and a read-only grid. LoadDataAsync
 * fetches rows for the chosen year and binds them to the grid. It also fills the card labels held
 * in _stats. In every mode except "revenues" the rows are first padded into a fixed twelve-month
 * list. The print and CSV actions reuse the grid and the last loaded rows, so they show nothing
 * useful before a load has succeeded.
 */
using System.Globalization;
using System.Text;

namespace IntegratedManagement.Client;

internal sealed class FinanceSummaryPage : UserControl
{
    /// <summary>The whole company's monthly figures of a year: the yearly view.</summary>
    internal const string CompanyScope = "company";
    private readonly ClientApi _api;
    private readonly string _mode;
    private readonly ComboBox _year = new();
    private readonly DataGridView _grid = new();
    /// <summary>
    /// The four value labels shown inside the summary cards; Card styles them and LoadDataAsync
    /// overwrites their text after each load, in the order of the mode's card captions.
    /// </summary>
    private readonly Label[] _stats = new[] { new Label(), new Label(), new Label(), new Label() };
    /// <summary>
    /// Rows from the last successful load; starts empty so ExportCsv writes only its header line
    /// before any data arrives.
    /// </summary>
    private IReadOnlyList<FinanceSummaryRow> _rows = Array.Empty<FinanceSummaryRow>();

    public FinanceSummaryPage(ClientApi api, string mode)
    {
        _api = api;
        // _mode must be assigned before Build, because Title, the card captions and the grid
        // columns all branch on it.
        _mode = mode;
        BackColor = Color.FromArgb(245, 248, 252);
        Build();
    }

    private string Title => _mode == "revenues" ? "수지 통계" : _mode == "categories" ? "월간 통계" : "연간 통계";

    private void Build()
    {
        var root = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18, 12, 18, 16), BackColor = BackColor };
        var header = new Panel { Dock = DockStyle.Top, Height = 76, BackColor = Color.Transparent };
        header.Controls.Add(new Label { Text = Title, AutoSize = true, Font = new Font("Malgun Gothic", 19, FontStyle.Bold), ForeColor = Color.FromArgb(30, 41, 59), Location = new Point(0, 4) });
        string subtitle = _mode == "categories" ? "카테고리별 지출을 비교합니다." : _mode == "revenues" ? "월별 수입/지출 흐름을 확인합니다." : "연도별 수입/지출 흐름을 확인합니다.";
        header.Controls.Add(new Label { Text = subtitle, AutoSize = true, ForeColor = Color.FromArgb(100, 116, 139), Location = new Point(1, 42) });
        var actions = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 360, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 10, 0, 0), BackColor = Color.Transparent };
        var excel = Action("엑셀 다운로드", true); excel.Width = 100; excel.Click += (_, _) => ExportCsv();
        var print = Action("인쇄", false); print.Width = 76; print.Click += (_, _) => FinanceReportDialog.Print(Title + " - " + _year.SelectedItem, _grid);
        actions.Controls.AddRange(new Control[] { excel, print });
        header.Controls.Add(actions);

        var filters = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Color.White, Padding = new Padding(16, 10, 16, 8) };
        _year.DropDownStyle = ComboBoxStyle.DropDownList; _year.Width = 104; _year.Height = 30;
        // Seven years ending one year ahead of today, e.g. in 2025 the list is 2020 to 2026; items
        // are boxed ints, which LoadDataAsync casts back with (int).
        _year.Items.AddRange(Enumerable.Range(DateTime.Today.Year - 5, 7).Cast<object>().ToArray());
        // Selecting by the boxed current year works because the combo matches items with Equals,
        // so the current year is preselected.
        _year.SelectedItem = DateTime.Today.Year;
        filters.Controls.Add(new Label { Text = "기준 연도", AutoSize = true, ForeColor = Color.FromArgb(71, 85, 105), Location = new Point(16, 17) });
        _year.Location = new Point(82, 11); filters.Controls.Add(_year);
        var apply = Action("조회", true); apply.Width = 74; apply.Location = new Point(198, 10); apply.Click += async (_, _) => await LoadDataAsync(); filters.Controls.Add(apply);
        var thisYear = Action("이번 연도", false); thisYear.Width = 74; thisYear.Location = new Point(278, 10); thisYear.Click += async (_, _) => { _year.SelectedItem = DateTime.Today.Year; await LoadDataAsync(); }; filters.Controls.Add(thisYear);
        var period = new Label { Text = $"{DateTime.Today.Year}년 1월 - 12월", AutoSize = true, ForeColor = Color.FromArgb(100, 116, 139), Location = new Point(374, 17) }; filters.Controls.Add(period);
        // The period label starts with today's year and only follows the combo from here on, so it
        // changes when the year changes, not when data loads.
        _year.SelectedIndexChanged += (_, _) => period.Text = $"{_year.SelectedItem}년 1월 - 12월";

        var cards = new TableLayoutPanel { Dock = DockStyle.Top, Height = 106, ColumnCount = 4, Padding = new Padding(0, 10, 0, 12), BackColor = BackColor };
        var labels = _mode == "categories" ? new[] { "전체 지출", "월평균 지출", "최대 항목", "항목" } : _mode == "revenues" ? new[] { "월 수", "총 수입", "총 지출", "순이익" } : new[] { "총 수입", "총 지출", "순이익", "항목" };
        for (int i = 0; i < 4; i++) { cards.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25)); cards.Controls.Add(Card(labels[i], _stats[i]), i, 0); }
        var tableCard = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(16, 12, 16, 12) };
        tableCard.Paint += (_, e) => { using var p = new Pen(Color.FromArgb(226, 232, 240)); e.Graphics.DrawRectangle(p, 0, 0, tableCard.Width - 1, tableCard.Height - 1); };
        var title = new Label { Text = _mode == "revenues" ? "월별 상세" : _mode == "categories" ? "연간 상세" : "카테고리별 상세", AutoSize = true, Font = new Font("Malgun Gothic", 11, FontStyle.Bold), ForeColor = Color.FromArgb(30, 41, 59), Location = new Point(16, 12) };
        Grid();
        tableCard.Controls.Add(_grid); tableCard.Controls.Add(title);
        // WinForms docks from the last-added control first, so header, filters and cards stack
        // from the top and the first-added tableCard fills whatever space is left.
        root.Controls.Add(tableCard); root.Controls.Add(cards); root.Controls.Add(filters); root.Controls.Add(header);
        Controls.Add(root);
    }

    /// <summary>
    /// Places a caption over the shared value label, resetting that label to "-" until data is
    /// loaded.
    /// </summary>
    private static Control Card(string label, Label value)
    {
        var card = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(0, 0, 10, 0) };
        card.Paint += (_, e) => { using var p = new Pen(Color.FromArgb(226, 232, 240)); e.Graphics.DrawRectangle(p, 0, 0, card.Width - 1, card.Height - 1); };
        card.Controls.Add(new Label { Text = label, AutoSize = true, ForeColor = Color.FromArgb(100, 116, 139), Location = new Point(14, 12) });
        value.Text = "-"; value.AutoSize = true; value.Font = new Font("Malgun Gothic", 17, FontStyle.Bold); value.ForeColor = Color.FromArgb(30, 41, 59); value.Location = new Point(14, 42); card.Controls.Add(value);
        return card;
    }

    private void Grid()
    {
        _grid.Dock = DockStyle.Fill;
        _grid.AutoGenerateColumns = false;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.RowHeadersVisible = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.RowTemplate.Height = 42;
        _grid.BackgroundColor = Color.White;
        _grid.BorderStyle = BorderStyle.None;
        _grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        _grid.GridColor = Color.FromArgb(231, 235, 242);
        _grid.ColumnHeadersHeight = 40;
        _grid.EnableHeadersVisualStyles = false;
        _grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(247, 249, 252), ForeColor = Color.FromArgb(71, 85, 105), Font = new Font("Malgun Gothic", 9, FontStyle.Bold) };
        _grid.DefaultCellStyle = new DataGridViewCellStyle { Font = new Font("Malgun Gothic", 9), ForeColor = Color.FromArgb(55, 65, 81), SelectionBackColor = Color.FromArgb(241, 245, 249), SelectionForeColor = Color.FromArgb(30, 41, 59), Padding = new Padding(6, 0, 6, 0) };
        // Only the label column appears in every mode; the other columns depend on the mode.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "label", HeaderText = _mode == "revenues" ? "카테고리" : "항목", FillWeight = 180, SortMode = DataGridViewColumnSortMode.NotSortable });
        if (_mode == "categories")
        {
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Expense", HeaderText = "지출액", FillWeight = 120, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
            // RowIndex >= 0 skips the header row; the bound amount is converted to decimal and
            // shown as whole won with group separators, e.g. 1234567 becomes ₩1,234,567.
            _grid.CellFormatting += (_, e) => { if (e.RowIndex >= 0 && _grid.Columns[e.ColumnIndex].DataPropertyName == "Expense") e.Value = $"₩{Convert.ToDecimal(e.Value):N0}"; };
        }
        else
        {
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Income", HeaderText = "수입", FillWeight = 100, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Expense", HeaderText = "지출", FillWeight = 100, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = "Net", HeaderText = "순이익", FillWeight = 100, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
            // Applies the same won formatting to all three amount columns of the non-category
            // modes.
            _grid.CellFormatting += (_, e) => { if (e.RowIndex >= 0 && (_grid.Columns[e.ColumnIndex].DataPropertyName == "Income" || _grid.Columns[e.ColumnIndex].DataPropertyName == "Expense" || _grid.Columns[e.ColumnIndex].DataPropertyName == "Net")) e.Value = $"₩{Convert.ToDecimal(e.Value):N0}"; };
        }
    }

    public async Task LoadDataAsync()
    {
        try
        {
            // Falls back to the current year if nothing is selected; any failure in the fetch or
            // below ends in the catch and is reported as a toast, leaving the previous rows and
            // cards in place.
            _rows = await _api.GetFinanceSummaryAsync((int)(_year.SelectedItem ?? DateTime.Today.Year), _mode);
            if (_mode != "revenues")
            {
                // Indexes rows by their "yyyy-MM" label; a duplicate label makes ToDictionary
                // throw, which the catch turns into a toast.
                var map = _rows.ToDictionary(x => x.Label, StringComparer.OrdinalIgnoreCase);
                // Rebuilds exactly twelve rows, one per month, dropping any row whose label is not
                // one of these keys. For example, for 2024 with only "2024-03" returned, March
                // keeps its figures and the other eleven months get zero rows.
                _rows = Enumerable.Range(1, 12).Select(m => map.GetValueOrDefault($"{_year.SelectedItem}-{m:00}") ?? new FinanceSummaryRow($"{_year.SelectedItem}-{m:00}", 0, 0, 0)).ToList();
            }
            // Clearing the source first forces the grid to rebind even when the same list type is
            // assigned again; ClearSelection then removes the default highlighted first row.
            _grid.DataSource = null;
            _grid.DataSource = _rows;
            _grid.ClearSelection();
            var income = _rows.Sum(x => x.Income); var expense = _rows.Sum(x => x.Expense); var net = _rows.Sum(x => x.Net);
            if (_mode == "categories")
            {
                var top = _rows.OrderByDescending(x => x.Expense).FirstOrDefault();
                // The average always divides by 12, since this mode always has twelve rows. The
                // top card takes the last two characters of the month label, so "2024-03" shows as
                // "03월". When all expenses tie, OrderByDescending keeps list order and January is
                // shown. The last card counts months with nonzero expense.
                _stats[0].Text = WonCard(expense); _stats[1].Text = WonCard(expense / 12); _stats[2].Text = top is null ? "-" : top.Label[^2..] + "월"; _stats[3].Text = _rows.Count(x => x.Expense != 0).ToString("N0");
            }
            else if (_mode == "revenues")
            {
                // Here the row count is whatever the server returned, since revenue rows are not
                // padded to twelve months.
                _stats[0].Text = _rows.Count.ToString("N0"); _stats[1].Text = WonCard(income); _stats[2].Text = WonCard(expense); _stats[3].Text = WonCard(net);
            }
            else
            {
                // In the yearly view the count card always reads 12 because of the month padding
                // above.
                _stats[0].Text = WonCard(income); _stats[1].Text = WonCard(expense); _stats[2].Text = WonCard(net); _stats[3].Text = _rows.Count.ToString("N0");
            }
        }
        catch (Exception ex) { MainForm.Toast("통계 오류", ex.Message); }
    }

    private void ExportCsv()
    {
        using var dialog = new SaveFileDialog { Filter = "CSV files (*.csv)|*.csv", FileName = Title + "-" + _year.SelectedItem + ".csv", AddExtension = true };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
        // The header always has the four yearly columns, so in "categories" mode the income and
        // net columns are written from the row values as they are.
        var lines = new List<string> { "항목,수입,지출,순이익" };
        // Amounts use invariant culture with no decimals, so output does not depend on the user's
        // locale. Labels are written unquoted.
        lines.AddRange(_rows.Select(x => string.Join(",", x.Label, x.Income.ToString("F0", CultureInfo.InvariantCulture), x.Expense.ToString("F0", CultureInfo.InvariantCulture), x.Net.ToString("F0", CultureInfo.InvariantCulture))));
        // Lines are joined with the platform newline and encoded as UTF-8 without a byte-order
        // mark.
        File.WriteAllText(dialog.FileName, string.Join(Environment.NewLine, lines), new UTF8Encoding(false));
    }

    /// <summary>
    /// Same won format as the grid cells, used for the card values.
    /// </summary>
    private static string WonCard(decimal value) => $"₩{value:N0}";

    /// <summary>
    /// Primary buttons get a blue fill with white text, secondary ones white with dark text; both
    /// share one border color.
    /// </summary>
    private static Button Action(string text, bool primary)
    {
        var button = new Button { Text = text, AutoSize = true, Height = 32, FlatStyle = FlatStyle.Flat, BackColor = primary ? Color.FromArgb(49, 104, 228) : Color.White, ForeColor = primary ? Color.White : Color.FromArgb(55, 65, 81) };
        button.FlatAppearance.BorderColor = Color.FromArgb(203, 213, 225);
        return button;
    }
}
