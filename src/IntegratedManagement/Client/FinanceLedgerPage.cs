/*
 * Shows a yearly finance ledger from ClientApi as summary cards, twelve monthly cards and
 * month-by-month grids, each with a side grid of annual sums. The cost flag picks between an
 * income-and-expense layout and a cost-only one. The constructor builds every control and calls
 * Apply once with no report, so the cards start at zero. LoadDataAsync then fetches the selected
 * year, stores it in _report and calls Apply and LoadTable to refill cards and grids. A month
 * change only reruns Apply on the stored report. Print builds its preview from the same _report.
 */
using FinanceReports;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

internal sealed class FinanceLedgerPage : UserControl
{
    private readonly ClientApi _api;
    /// <summary>
    /// When true, the income table is left out, a second year box and the expense-structure section
    /// are added, and the cards show cost figures and an expense-to-income ratio.
    /// </summary>
    private readonly bool _cost;
    private readonly Func<string, Task> _navigate;
    private readonly ComboBox _year;
    private readonly ComboBox _month;
    /// <summary>
    /// Holds the same year list as _year; SyncYear keeps both boxes on the same index.
    /// </summary>
    private readonly ComboBox _heroYear;
    private readonly Label _period;
    private readonly Label _incomePeriod;
    private readonly Label _expensePeriod;
    private readonly TableLayoutPanel _stats;
    private readonly TableLayoutPanel _months;
    private readonly DataGridView _incomeGrid;
    private readonly DataGridView _expenseGrid;
    private readonly DataGridView _incomeAnnual;
    private readonly DataGridView _expenseAnnual;
    private readonly Font _boldRows;
    /// <summary>
    /// Assigned only in cost mode through Section's out parameter; when null, Apply stops before
    /// the structure section.
    /// </summary>
    private readonly TableLayoutPanel? _structure;
    /// <summary>
    /// Keys are a group key plus the income flag as text, so the key "A" is stored as "ATrue" or
    /// "AFalse" and collapses separately in each table.
    /// </summary>
    private readonly HashSet<string> _collapsed = new();
    private static readonly int[] Months = Enumerable.Range(1, 12).ToArray();
    private LedgerReport? _report;
    /// <summary>
    /// Blocks overlapping loads; a click during a fetch is dropped, not queued.
    /// </summary>
    private bool _loading;
    private bool _syncingYear;

    /// <summary>
    /// Item 0 is the whole-year entry, so index 3 maps to month 3 and index 0 gives null, meaning
    /// the whole year.
    /// </summary>
    private int? SelectedMonth => _month.SelectedIndex <= 0 ? null : _month.SelectedIndex;
    /// <summary>
    /// Items run from the current year downward, so in 2025 index 2 gives 2023; with nothing
    /// selected it falls back to the current year.
    /// </summary>
    private int Year => _year.SelectedIndex < 0 ? DateTime.Today.Year : DateTime.Today.Year - _year.SelectedIndex;
    private string Title => _cost ? baa.dvb.XK() : baa.dvb.Xj();
    /// <summary>
    /// Prefers the loaded report's year, so picking another year without reloading leaves the
    /// period text on the loaded year.
    /// </summary>
    private string Period => $"{_report?.Year ?? Year}{baa.dvb.Xk()}{(SelectedMonth is { } month ? month.ToString(baa.dvb.Uu()) + baa.dvb.Xl() : baa.dvb.XL())}";

    public FinanceLedgerPage(ClientApi api, bool cost, Func<string, Task> navigate)
    {
        _api = api;
        _cost = cost;
        _navigate = navigate;
        Tag = baa.dvb.HM();
        // Both year boxes come from CreateYears and hold identical items, which SyncYear relies on
        // when it copies an index.
        _year = CreateYears();
        _month = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
        _heroYear = CreateYears();
        _period = ReferenceUi.Text(baa.dvb.fH(), 9F, color: FinanceReportView.Muted);
        _incomePeriod = ReferenceUi.Text(baa.dvb.fH(), 9F, color: FinanceReportView.Green);
        _expensePeriod = ReferenceUi.Text(baa.dvb.fH(), 9F, color: FinanceReportView.Orange);
        _stats = FinanceReportView.MetricGrid(4, 105, 1);
        _months = FinanceReportView.MetricGrid(6, 100, 2);
        _incomeGrid = new DataGridView();
        _expenseGrid = new DataGridView();
        _incomeAnnual = new DataGridView();
        _expenseAnnual = new DataGridView();
        _boldRows = ReferenceUi.Font(9F, true);
        var page = FinanceReportView.CreateStack();
        var print = Button(baa.dvb.XM(), baa.dvb.Xm());
        var excel = Button(cost ? baa.dvb.Xj() : baa.dvb.XK(), cost ? baa.dvb.Xn() : baa.dvb.XN());
        var query = ReferenceUi.Button(baa.dvb.XO(), primary: true, width: 108);
        // Opens the print preview, which does nothing until a report has loaded.
        query.Click += (_, _) => Print();
        FinanceReportView.AddRow(page, FinanceReportView.PageHeader(Title, cost ? baa.dvb.XP() : baa.dvb.Xo(), cost ? [_heroYear, print, excel, query] : [print, excel, query]), 18);
        FinanceReportView.AddRow(page, _stats, 9);
        var date = FinanceReportView.Section(baa.dvb.Xp(), baa.dvb.fH(), out var dateLayout);
        var filter = ReferenceUi.Flow(47);
        // The whole-year item comes first and is followed by months 1 to 12, matching the index
        // mapping in SelectedMonth.
        _month.Items.AddRange([baa.dvb.XL(), .. Months.Select(month => month.ToString(baa.dvb.Uu()) + baa.dvb.Xl())]);
        _month.SelectedIndex = 0;
        var monthly = ReferenceUi.Button(baa.dvb.su(), primary: true, width: 77);
        var reset = ReferenceUi.Button(baa.dvb.jw(), width: 77);
        monthly.Click += async (_, _) => await LoadDataAsync();
        reset.Click += async (_, _) =>
        {
            // Setting index 0 raises the year and month handlers, which sync the boxes and rerun
            // Apply on the old report, before the reload replaces it.
            _year.SelectedIndex = 0;
            _month.SelectedIndex = 0;
            await LoadDataAsync();
        };
        filter.Controls.AddRange([Label(baa.dvb.XQ()), _year, Label(baa.dvb.Xq()), _month, monthly, reset, _period]);
        FinanceReportView.AddRow(dateLayout, filter, 0);
        FinanceReportView.AddRow(page, date, 18);
        var months = FinanceReportView.Section(cost ? baa.dvb.Xr() : baa.dvb.XR(), cost ? baa.dvb.Xs() : baa.dvb.XS(), out var monthLayout);
        FinanceReportView.AddRow(monthLayout, _months, 0);
        FinanceReportView.AddRow(page, months, 18);
        if (!cost)
            FinanceReportView.AddRow(page, CreateTable(baa.dvb.XT(), baa.dvb.Xt(), baa.dvb.XU(), _incomeGrid, _incomePeriod, income: true), 18);
        FinanceReportView.AddRow(page, CreateTable(cost ? baa.dvb.XV() : baa.dvb.Xu(), cost ? baa.dvb.XW() : baa.dvb.Xv(), cost ? baa.dvb.XX() : baa.dvb.Xw(), _expenseGrid, _expensePeriod, income: false), 18);
        if (cost)
        {
            FinanceReportView.AddRow(page, FinanceReportView.Section(baa.dvb.Xx(), baa.dvb.XY(), out _structure), 18);
        }
        Controls.Add(FinanceReportView.WrapPage(page));
        // Copying the selection between year boxes does not fetch data; only the load buttons do.
        _year.SelectedIndexChanged += (_, _) => SyncYear(_year, _heroYear);
        _heroYear.SelectedIndexChanged += (_, _) => SyncYear(_heroYear, _year);
        // Rerenders from the stored report without a server call; ignored until the first load
        // succeeds.
        _month.SelectedIndexChanged += (_, _) => { if (_report is not null) Apply(); };
        Apply();
    }

    private static Label Label(string value)
    {
        var label = ReferenceUi.Text(value, 9F, color: FinanceReportView.Text);
        label.Margin = new Padding(0, 8, 6, 0);
        return label;
    }

    private static ComboBox CreateYears()
    {
        var years = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 104, Font = ReferenceUi.Font() };
        // Lists five years, from the current year back to four years earlier.
        for (var year = DateTime.Today.Year; year >= DateTime.Today.Year - 4; year--)
            years.Items.Add(year + baa.dvb.Xk());
        years.SelectedIndex = 0;
        return years;
    }

    private void SyncYear(ComboBox source, ComboBox target)
    {
        // Setting target.SelectedIndex raises target's handler, which calls back here; the flag
        // makes that nested call return at once.
        if (_syncingYear)
            return;
        _syncingYear = true;
        target.SelectedIndex = source.SelectedIndex;
        _syncingYear = false;
    }

    private Button Button(string text, string path)
    {
        var button = ReferenceUi.Button(text, width: 97);
        // Navigates to a fixed prefix followed by the given path.
        button.Click += async (_, _) => await _navigate(baa.dvb.BFe() + path);
        return button;
    }

    /// <summary>
    /// Builds a 13-column grid with a frozen caption column and a one-column annual grid docked
    /// right in the same host panel; LoadTable later sets the panel's height.
    /// </summary>
    private Control CreateTable(string title, string summary, string hint, DataGridView grid, Label range, bool income)
    {
        var panel = FinanceReportView.Section(title, hint, out var layout, range);
        FinanceReportView.StyleGrid(grid);
        AddColumn(baa.dvb.Xy(), summary, 220, true);
        for (var month = 1; month <= 12; month++)
            AddColumn(baa.dvb.XZ() + month, month.ToString(baa.dvb.Uu()) + baa.dvb.Xl(), 104);
        var annual = income ? _incomeAnnual : _expenseAnnual;
        FinanceReportView.StyleGrid(annual);
        // The annual grid cannot scroll, so it lines up with the main grid only because LoadTable
        // adds exactly one annual row per main row.
        annual.ScrollBars = ScrollBars.None;
        annual.Dock = DockStyle.Right;
        annual.Width = 128;
        annual.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        annual.DefaultCellStyle.ForeColor = income ? FinanceReportView.Blue : FinanceReportView.Orange;
        annual.DefaultCellStyle.Font = _boldRows;
        annual.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        annual.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = baa.dvb.Xz(),
            HeaderText = baa.dvb.xA(),
            SortMode = DataGridViewColumnSortMode.NotSortable
        });
        annual.TabStop = false;
        var hostControl = new Panel { BackColor = Color.White, Height = 96 };
        hostControl.Controls.AddRange([grid, annual]);
        grid.CellMouseClick += (_, e) =>
        {
            // Only a click on the caption cell of a group row reaches the toggle. Such rows get a
            // LedgerSubject tag in LoadTable and must have children; header, child and total rows
            // have no such tag.
            if (e.RowIndex < 0 || e.ColumnIndex != 0 || grid.Rows[e.RowIndex].Tag is not LedgerSubject row || row.Children is not { Count: > 0 })
                return;
            // HashSet.Add returns false when the key is already there, so a second click removes
            // it and the group toggles.
            if (!_collapsed.Add(row.Key + income))
                _collapsed.Remove(row.Key + income);
            // Rebuilding the rows resets scrolling, so both offsets are saved and restored. The
            // row index is clamped because collapsing removes rows: a first shown row of 20 in a
            // grid now holding 15 rows becomes 14.
            var horizontal = grid.HorizontalScrollingOffset;
            var vertical = grid.FirstDisplayedScrollingRowIndex;
            LoadTable(grid, income);
            grid.HorizontalScrollingOffset = horizontal;
            if (vertical >= 0 && grid.Rows.Count > 0)
                grid.FirstDisplayedScrollingRowIndex = Math.Min(vertical, grid.Rows.Count - 1);
        };
        FinanceReportView.AddRow(layout, hostControl, 0);
        void AddColumn(string name, string header, int width, bool first = false)
        {
            // The caption column keeps a fixed width. Month columns fill the rest with a weight
            // equal to their width, so they share the space evenly.
            var column = new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                Frozen = first,
                MinimumWidth = width,
                Width = width,
                AutoSizeMode = first ? DataGridViewAutoSizeColumnMode.None : DataGridViewAutoSizeColumnMode.Fill,
                FillWeight = width,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
            column.HeaderCell.Style.Alignment = first ? DataGridViewContentAlignment.MiddleLeft : DataGridViewContentAlignment.MiddleRight;
            column.DefaultCellStyle.Alignment = first ? DataGridViewContentAlignment.MiddleLeft : DataGridViewContentAlignment.MiddleRight;
            grid.Columns.Add(column);
        }
        return panel;
    }

    public async Task LoadDataAsync()
    {
        if (_loading)
            return;
        _loading = true;
        try
        {
            // Reads the year box at call time; the month filter is applied later, locally, by
            // Apply.
            var report = await _api.GetFinanceLedgerAsync(Year);
            // The page may have been closed while the request was pending.
            if (IsDisposed)
                return;
            // Collapse state is kept only across reloads of the same year.
            if (_report?.Year != report.Year)
                _collapsed.Clear();
            _report = report;
            Apply();
            // The income grid is built in both modes but is filled only when it is on the page.
            if (!_cost)
                LoadTable(_incomeGrid, true);
            LoadTable(_expenseGrid, false);
        }
        catch (Exception error)
        {
            // On failure the previous report and grids stay as they were and a warning is shown.
            if (!IsDisposed)
                MainForm.ShowWarning(baa.dvb.auZ() + Title + baa.dvb.auz(), error.Message);
        }
        finally
        {
            // Reset in finally, so a failed load does not block later loads.
            _loading = false;
        }
    }

    private void Apply()
    {
        _period.Text = baa.dvb.xa() + Period;
        _incomePeriod.Text = _expensePeriod.Text = Period;
        // Zero arrays keep the 12-month indexing below valid before any load; report totals must
        // also hold 12 entries.
        var incomeValues = _report?.Income.Totals ?? new decimal[12];
        var expenseValues = _report?.Expense.Totals ?? new decimal[12];
        var income = Selected(incomeValues);
        var expense = Selected(expenseValues);
        var net = income - expense;
        // Cost mode divides expense by income, otherwise net by income: with income 200 and
        // expense 50 the rate is 25 or 75. Zero income gives 0.
        var rate = income == 0 ? 0 : 100 * (_cost ? expense : net) / income;
        // Old cards are disposed before new ones are added at the same indexes.
        Clear(_stats);
        Clear(_months);

        if (_cost)
        {
            // Finds the child subject with the largest amount for the selected period across all
            // expense groups; it is null with no report or no children.
            var subject = _report?.Expense.Rows
                .SelectMany(row => row.Children)
                .OrderByDescending(row => Selected(row.Amounts))
                .FirstOrDefault();
            // The second card shows a monthly average (the year total divided by 12) for the whole
            // year, or the month's own total when a month is chosen.
            FinanceReportView.AddMetric(_stats, 0, baa.dvb.xB(), FinanceReportView.Money(expense), Period + baa.dvb.xb(), FinanceReportView.Orange, baa.dvb.vX()); FinanceReportView.AddMetric(_stats, 1, baa.dvb.xC(), FinanceReportView.Money(SelectedMonth is null ? expense / 12 : expense), SelectedMonth is null ? baa.dvb.xc() : baa.dvb.xD(), FinanceReportView.Blue, baa.dvb.xd());
            FinanceReportView.AddMetric(_stats, 2, baa.dvb.xE(), FinanceReportView.Percent(rate), baa.dvb.xe(), FinanceReportView.Purple, baa.dvb.xF());
            FinanceReportView.AddMetric(_stats, 3, baa.dvb.xf(), FinanceReportView.Money(income), baa.dvb.xG() + (subject?.Name ?? baa.dvb.xg()), FinanceReportView.Green, baa.dvb.vX());
        }
        else
        {
            FinanceReportView.AddMetric(_stats, 0, baa.dvb.xH(), FinanceReportView.Money(income), Period + baa.dvb.xh(), FinanceReportView.Blue, baa.dvb.xd());
            FinanceReportView.AddMetric(_stats, 1, baa.dvb.xI(), FinanceReportView.Money(expense), Period + baa.dvb.xi(), FinanceReportView.Orange, baa.dvb.vX());
            FinanceReportView.AddMetric(_stats, 2, baa.dvb.xJ(), FinanceReportView.SignedMoney(net), baa.dvb.xj(), FinanceReportView.Green, baa.dvb.vX());
            FinanceReportView.AddMetric(_stats, 3, baa.dvb.xK(), FinanceReportView.Percent(rate), baa.dvb.xk(), FinanceReportView.Purple, baa.dvb.xF());
        }

        for (var month = 0; month < 12; month++)
        {
            var monthlyNet = incomeValues[month] - expenseValues[month];
            var summary = _cost
                ? baa.dvb.xL() + Money(incomeValues[month]) + baa.dvb.xM() + FinanceReportView.Percent(incomeValues[month] == 0 ? 0 : 100 * expenseValues[month] / incomeValues[month])
                : baa.dvb.xL() + Money(incomeValues[month]) + baa.dvb.xl() + Money(expenseValues[month]);
            FinanceReportView.AddMetric(_months, month, (month + 1).ToString(baa.dvb.Uu()) + baa.dvb.Xl(), _cost ? FinanceReportView.Money(expenseValues[month]) : FinanceReportView.SignedMoney(monthlyNet), summary, _cost ? FinanceReportView.Orange : monthlyNet < 0 ? FinanceReportView.Red : FinanceReportView.Green, null);
        }

        if (_structure is null)
            return;
        // Keeps row 0 and removes every later row. RowCount is decremented first, so it equals the
        // index of the row whose control and style are removed.
        while (_structure.RowCount > 1)
        {
            _structure.RowCount--;
            _structure.GetControlFromPosition(0, _structure.RowCount)?.Dispose();
            _structure.RowStyles.RemoveAt(_structure.RowCount);
        }

        // Only groups with a positive amount for the selected period are listed, largest first;
        // with no report the list is empty.
        var ranked = _report?.Expense.Rows.Where(row => Selected(row.Amounts) > 0).OrderByDescending(row => Selected(row.Amounts)).ToArray() ?? [];
        foreach (var row in ranked)
        {
            var amount = Selected(row.Amounts);
            // An amount of 30 against a total expense of 120 gives a share of 25.
            var share = expense == 0 ? 0 : amount / expense * 100;
            var box = new Panel { Height = 54 };
            var name = ReferenceUi.Text(row.Name + baa.dvb.Oz() + FinanceReportView.Percent(share) + baa.dvb.Oz() + FinanceReportView.Money(amount), 9F, bold: true, color: FinanceReportView.Text);
            var bar = new Panel { Height = 8, Top = 30, BackColor = Color.FromArgb(240, 244, 249), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            var fill = new Panel { Dock = DockStyle.Left, BackColor = FinanceReportView.Orange };
            bar.Controls.Add(fill);
            // Share is clamped to 0 through 100, so a 400-pixel bar at 25 percent gets a 100-pixel
            // fill.
            bar.Resize += (_, _) => fill.Width = (int)(bar.Width * Math.Clamp(share, 0, 100) / 100M);
            // Widening the box resizes the bar, which in turn recomputes the fill width.
            box.Resize += (_, _) => bar.Width = box.Width;
            box.Controls.AddRange([name, bar]);
            FinanceReportView.AddRow(_structure, box, 8);
        }
        if (ranked.Length == 0)
            FinanceReportView.AddRow(_structure, ReferenceUi.Text(baa.dvb.xm(), 9F, color: FinanceReportView.Muted), 0);
    }

    /// <summary>
    /// Month n reads index n - 1, so March reads values[2]; with no month selected all 12 entries
    /// are summed.
    /// </summary>
    private decimal Selected(decimal[] values)
        => SelectedMonth is { } month ? values[month - 1] : values.Sum();

    private static void Clear(Control parent)
    {
        // Copied to an array first because disposing a control removes it from the collection
        // being enumerated.
        foreach (Control control in parent.Controls.Cast<Control>().ToArray())
            control.Dispose();
    }

    private static string Money(decimal value)
        => value >= 10000 ? (value / 10000).ToString(baa.dvb.xO()) + baa.dvb.xo() : value.ToString(baa.dvb.xN()) + baa.dvb.xn();

    private void LoadTable(DataGridView grid, bool income)
    {
        // Null before the first load, which leads to the placeholder branch.
        var category = income ? _report?.Income : _report?.Expense;
        var annual = income ? _incomeAnnual : _expenseAnnual;
        grid.SuspendLayout();
        annual.SuspendLayout();
        try
        {
            grid.Rows.Clear();
            annual.Rows.Clear();
            if (category is null || category.Rows.Count == 0)
            {
                // The placeholder row goes into both grids so their rows stay aligned.
                grid.Rows.Add(income ? baa.dvb.xp() : baa.dvb.xP());
                annual.Rows.Add(baa.dvb.fH());
            }
            else
            {
                foreach (var group in category.Rows)
                {
                    // A collapsed group shows a different caption prefix and skips its child rows.
                    var collapsed = _collapsed.Contains(group.Key + income);
                    var row = AddRow((collapsed ? baa.dvb.xq() : baa.dvb.xQ()) + group.Name, group.Amounts, FinanceReportView.Group);
                    // The tag lets the click handler recognise group rows and reach their children
                    // and key.
                    row.Tag = group;
                    row.DefaultCellStyle.Font = _boldRows;
                    if (collapsed)
                        continue;
                    foreach (var subject in group.Children)
                        AddRow(baa.dvb.xR() + subject.Name, subject.Amounts);
                }
                // The total row uses the category's totals, not a sum of the visible rows, so
                // collapsing groups does not change it.
                var total = AddRow(income ? baa.dvb.xH() : baa.dvb.xI(), category.Totals, income ? Color.FromArgb(230, 248, 237) : Color.FromArgb(255, 240, 226));
                total.DefaultCellStyle.Font = _boldRows;
            }
            grid.ClearSelection();
            annual.ClearSelection();
            // Sizes the host panel to fit every row so the grid never scrolls vertically. A
            // 30-pixel header, 10 rows of 28 and a 17-pixel scroll bar give 30 + 280 + 17 + 2 =
            // 329.
            grid.Parent!.Height = grid.ColumnHeadersHeight + grid.Rows.Count * grid.RowTemplate.Height + SystemInformation.HorizontalScrollBarHeight + 2;
        }
        finally
        {
            annual.ResumeLayout();
            grid.ResumeLayout();
        }

        DataGridViewRow AddRow(string caption, decimal[] values, Color color = default)
        {
            // Each grid row is the caption plus 12 formatted amounts, and its paired annual row is
            // the formatted sum.
            var row = grid.Rows[grid.Rows.Add([caption, .. values.Select(FinanceReportView.Amount)])];
            var annualRow = annual.Rows[annual.Rows.Add(FinanceReportView.Money(values.Sum()))];
            // The default (empty) color leaves both rows with the grid's own style.
            if (!color.IsEmpty) row.DefaultCellStyle.BackColor = annualRow.DefaultCellStyle.BackColor = color;
            return row;
        }
    }
    /// <summary>
    /// The bold font is created by this page and shared by both annual grids and the bold rows, so
    /// the page disposes it itself.
    /// </summary>
    protected override void Dispose(bool disposing) { base.Dispose(disposing); if (disposing) _boldRows.Dispose(); }

    private void Print()
    {
        if (_report is null) return;
        // A caption column, 12 month columns and a total column: 14 entries, matching the layout
        // that Values returns.
        string[] columns = [baa.dvb.xr(), .. Months.Select(month => month.ToString(baa.dvb.Uu()) + baa.dvb.Xl()), baa.dvb.xA()];
        var sections = new List<FinanceReportView.PrintSection>();
        if (!_cost) sections.Add(Section(baa.dvb.XT(), baa.dvb.xH(), _report.Income));
        sections.Add(Section(_cost ? baa.dvb.XV() : baa.dvb.Xu(), baa.dvb.xI(), _report.Expense));
        FinanceReportView.PrintPreview(this, Title, Period, sections);

        FinanceReportView.PrintSection Section(string title, string summary, LedgerCategory category)
        {
            // Each group is followed by its children whatever their collapse state, and a summary
            // row of category totals comes last.
            var rows = category.Rows.SelectMany(group => new[] { Values(group.Name, group.Amounts) }.Concat(group.Children.Select(child => Values(baa.dvb.auy() + child.Name, child.Amounts)))).Append(Values(summary, category.Totals)).ToArray();
            return new(title, columns, rows);
        }
    }

    /// <summary>
    /// Returns the label, each formatted amount and the formatted annual sum, so 12 amounts make 14
    /// cells.
    /// </summary>
    internal static string[] Values(string label, decimal[] amounts) => [label, .. amounts.Select(FinanceReportView.Amount), FinanceReportView.Money(amounts.Sum())];
}
