/*
 * Shows a yearly or monthly sales summary with four grids: per-person payroll, per-person profit,
 * cost subjects and net profit, plus a row of metric cards. LoadDataAsync fetches one
 * SalesSummaryReport for the chosen year and month, stores it in _report, refreshes the period and
 * metric texts, then rebinds every grid from that report. Editing a month cell in the payroll or
 * profit grid saves one adjustment through ClientApi and reloads the whole page. CSV export and
 * print preview both read the profit rows and totals from the same _report. The _binding flag
 * stops edit events from acting while a grid is being rebuilt.
 */
using System.Data;
using System.Drawing.Printing;
using Baa;

namespace IntegratedManagement.Client {
    /// <summary>
    /// The grids are built by field initializers, so BuildLayout can place them and the constructor
    /// can attach handlers before any data is loaded.
    /// </summary>
    internal sealed class SalesSummaryPage : UserControl {
        /// <summary>
        /// A null Value is the whole-year entry; the ComboBox shows Label because ToString returns
        /// it.
        /// </summary>
        private sealed record MonthOption(int? Value, string Label) {
            public override string ToString() => Label;
        }

        private readonly ClientApi _api;
        /// <summary>
        /// May be null; the two navigation buttons then do nothing when clicked.
        /// </summary>
        private readonly Func<string, Task>? _openRoute;
        private readonly ComboBox _year = new(), _month = new();
        /// <summary>
        /// Text holders: RenderStats reads _profit, _people and _average into new metric cards, and
        /// _period also feeds the filter row and the section period labels.
        /// </summary>
        private readonly Label _period = new(), _profit = new(), _people = new(), _average = new();
        private readonly DataGridView _payroll = CreateGrid(), _sales = CreateGrid(), _cost = CreateGrid(), _net = CreateGrid();
        /// <summary>
        /// Period labels of the four grid sections, gathered by CreateSection so LoadDataAsync can
        /// set them all at once.
        /// </summary>
        private readonly List<Label> _sectionPeriods = [];
        /// <summary>
        /// Ids of cost parent rows whose children are hidden; it persists across reloads, so a
        /// collapsed group stays collapsed after the next search.
        /// </summary>
        private readonly HashSet<long> _collapsedCosts = [];
        /// <summary>
        /// Metric card grid with three slots, filled by RenderStats at indexes 0 to 2.
        /// </summary>
        private readonly TableLayoutPanel _stats = FinanceReportView.MetricGrid(3, 105, 1);
        /// <summary>
        /// True only while BindPersonGrid is rebuilding a grid, so OnAmountCellEndEdit ignores the
        /// edit events that binding raises.
        /// </summary>
        private bool _binding;
        /// <summary>
        /// Starts empty so the grid builders and exports can read it before the first load
        /// completes.
        /// </summary>
        private SalesSummaryReport _report = new();

        /// <summary>
        /// Builds the layout first, because the handlers below refer to columns and rows that only
        /// exist once the grids are in place and bound.
        /// </summary>
        public SalesSummaryPage(ClientApi api, Func<string, Task>? openRoute = null) {
            _api = api;
            _openRoute = openRoute;
            Tag = R.S("f3a77fd6-0629-4122-b8cc-6fd98c2d8288");
            BuildLayout();
            _payroll.CellEndEdit += OnAmountCellEndEdit;
            _sales.CellEndEdit += OnAmountCellEndEdit;
            // A click counts only on the name column of a row tagged with a cost row that has
            // children. Only parent rows receive a Tag in BindCostGrid, so clicks on child and
            // total rows fall through.
            _cost.CellMouseClick += (_, e) => {
                if (e.RowIndex < 0 || e.ColumnIndex != _cost.Columns[R.S("5ef0385b-36f3-4ab6-9c87-f5e55be8c6c2")].Index || _cost.Rows[e.RowIndex].Tag is not SalesSummaryCostRow row || row.Children?.Count is not > 0) return;
                // HashSet.Add returns false when the id is already present, so one click collapses
                // a group and the next click expands it.
                if (!_collapsedCosts.Add(row.Id)) _collapsedCosts.Remove(row.Id);
                BindCostGrid();
            };
        }

        /// <summary>
        /// Lays out the header, metric row, filter section and the four grid sections in a single
        /// stack, then wraps the stack as the page.
        /// </summary>
        private void BuildLayout() {
            var root = FinanceReportView.CreateStack();
            var filter = ReferenceUi.Flow(45);
            _year.DropDownStyle = ComboBoxStyle.DropDownList;
            _year.Width = 105;
            // Fills the list with the current year and the four years before it, newest first, so
            // index 0 is always the current year.
            for (var y = DateTime.Today.Year; y >= DateTime.Today.Year - 4; y--) _year.Items.Add(y);
            _year.SelectedItem = DateTime.Today.Year;
            _month.DropDownStyle = ComboBoxStyle.DropDownList;
            _month.Width = 100;
            // The null-valued option comes first, so SelectedIndex 0 means the whole year.
            _month.Items.Add(new MonthOption(null, R.S("abb01218-30fe-42c5-8d3c-58b13500e500")));
            for (var m = 1; m <= 12; m++) _month.Items.Add(new MonthOption(m, $"{m:00}{R.S("d1ccdf25-df83-43b3-b1e6-86128dd5c32c")}"));
            _month.SelectedIndex = 0;
            Button search = ReferenceUi.Button(R.S("fc2311bb-53c6-43dd-b54e-0d44df4d9ba0"), true, 77), reset = ReferenceUi.Button(R.S("973a3b0f-e178-448b-8566-1c9d594b0279"), false, 77), excel = ReferenceUi.Button(R.S("6bd88c92-6a51-460d-88e3-62dee29b70dd"), false, 90), print = ReferenceUi.Button(R.S("015a2de0-70b8-42e9-8f95-4e0d06ac0db3"), true, 100), openPayroll = ReferenceUi.Button(R.S("30cb7a23-18d2-496a-aca9-31cdd01b1902"), false, 90), openDispatch = ReferenceUi.Button(R.S("4fc7113c-6414-4be2-85cd-007037e521dd"), false, 90);
            search.Click += async (_, _) => await LoadDataAsync();
            // Reset relies on the ordering above: index 0 in both boxes gives the current year and
            // the whole year.
            reset.Click += async (_, _) => { _year.SelectedIndex = 0; _month.SelectedIndex = 0; await LoadDataAsync(); };
            excel.Click += (_, _) => ExportCsv();
            print.Click += (_, _) => ShowPrintPreview();
            // Each navigation button passes its own fixed route string to the callback.
            openPayroll.Click += async (_, _) => { if (_openRoute is not null) await _openRoute.Invoke(R.S("e2ab46bc-ee31-4ef6-99dc-60ec739e06c7")); };
            openDispatch.Click += async (_, _) => { if (_openRoute is not null) await _openRoute.Invoke(R.S("44a98197-b6ea-4c7d-ab54-8e13b104fb76")); };
            FinanceReportView.AddRow(root, FinanceReportView.PageHeader(R.S("68e251c2-dcce-4ee4-a310-17e74073947d"), R.S("82905f9c-5d11-4c20-8b65-2cce9e64386e"), openDispatch, openPayroll, excel, print), 18);
            FinanceReportView.AddRow(root, _stats, 9);
            RenderStats();
            var period2 = FinanceReportView.Section(R.S("016178ff-8ac9-4a07-8d7c-f868c359d398"), "", out TableLayoutPanel body, null);
            var period = ReferenceUi.Text("", 9f, false, FinanceReportView.Muted); period.Margin = new Padding(10, 8, 0, 0);
            // Keeps the filter-row period text in step with _period, so LoadDataAsync only has to
            // set _period.
            _period.TextChanged += (_, _) => period.Text = $"{R.S("1d4ab5be-a04a-44b4-b43f-c0dd82e7d3e6")}{_period.Text}";
            filter.Controls.AddRange(new Control[] { CreateFilterLabel(R.S("1121b26c-5df9-49c3-9e88-ee368367eb85")), _year, CreateFilterLabel("월"), _month, search, reset, period });
            FinanceReportView.AddRow(body, filter, 0);
            FinanceReportView.AddRow(root, period2, 18);
            FinanceReportView.AddRow(root, CreateSection(R.S("fee7578b-7508-4baa-99ae-fab95f8179a6"), R.S("f577e8a2-5670-4ea0-8263-cf8004fab888"), _payroll), 18);
            FinanceReportView.AddRow(root, CreateSection(R.S("97587c40-d1f1-4c72-b98f-497137c82133"), R.S("b7574c3b-dafa-4bf0-81a8-9538353c892a"), _sales), 18);
            FinanceReportView.AddRow(root, CreateSection(R.S("4c1d0f56-ae2f-41b1-928f-8e9869160a49"), R.S("a3a38d9d-d21a-48ac-9c65-9ecf1b141b93"), _cost), 18);
            FinanceReportView.AddRow(root, CreateSection(R.S("21979b17-4f7c-4772-980b-5f37d0a6368f"), R.S("9f013ef6-bc57-40b6-883c-85cac517abe0"), _net), 18);
            Controls.Add(FinanceReportView.WrapPage(root));
        }

        private static Label CreateFilterLabel(string text) => new() {
            Text = text,
            AutoSize = true,
            ForeColor = FinanceReportView.Text,
            Margin = new Padding(0, 8, 6, 0)
        };

        /// <summary>
        /// Wraps a grid in a titled section and registers its period label. The label is orange for
        /// the cost grid and green for the others.
        /// </summary>
        private Control CreateSection(string title, string subtitle, DataGridView grid) {
            var sectionPeriod = ReferenceUi.Text("", 9f, false, grid == _cost ? FinanceReportView.Orange : FinanceReportView.Green);
            _sectionPeriods.Add(sectionPeriod);
            var panel = FinanceReportView.Section(title, subtitle, out var body, sectionPeriod);
            FinanceReportView.AddRow(body, grid, 0);
            FinanceReportView.FitGridHeight(grid);
            return panel;
        }

        /// <summary>
        /// Disposes the existing cards and rebuilds all three from the current label texts, so each
        /// call fully replaces the card contents.
        /// </summary>
        private void RenderStats() {
            // ToArray takes a snapshot first, because disposing a control removes it from the
            // collection being enumerated.
            foreach (var control in _stats.Controls.Cast<Control>().ToArray()) control.Dispose();
            FinanceReportView.AddMetric(_stats, 0, R.S("aadfbc38-fc20-4f4f-819e-02ed87958cf7"), _profit.Text, _period.Text, FinanceReportView.Blue, R.S("9e01b1dd-ac18-43e2-9b73-e1e40063e26d"));
            FinanceReportView.AddMetric(_stats, 1, R.S("1e8c5b53-8323-4b06-81f4-ac8e3629664c"), _people.Text, _period.Text, FinanceReportView.Purple, R.S("8dc755dd-ac42-47ed-9cde-05a8ec0a4363"));
            FinanceReportView.AddMetric(_stats, 2, R.S("387740b8-72be-45ff-9926-fff7e587ce56"), _average.Text, _period.Text, FinanceReportView.Green, R.S("dc721362-a7cc-4a27-97b3-1d99aa0d29b3"));
        }

        /// <summary>
        /// Shared setup for all four grids. Columns are generated from each bound DataTable, and
        /// cells are left editable so the per-column read-only flags decide what can change.
        /// </summary>
        private static DataGridView CreateGrid() {
            var grid = new DataGridView();
            FinanceReportView.StyleGrid(grid);
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            grid.AutoGenerateColumns = true;
            grid.ReadOnly = false;
            // Shows a zero decimal as a blank cell, except in the column named by the total key.
            // For example, a month with 0 appears empty while a total of 0 still shows.
            grid.CellFormatting += (_, e) => {
                if (e.RowIndex >= 0 && e.Value is decimal n && grid.Columns[e.ColumnIndex].Name != R.S("e5a6b487-7503-447a-9e44-538438557c83") && n == 0) {
                    e.Value = "";
                    e.FormattingApplied = true;
                }
            };
            return grid;
        }

        /// <summary>
        /// Any failure in fetching or binding is shown in a message box, and the previous grids
        /// stay as they were.
        /// </summary>
        public async Task LoadDataAsync() {
            try {
                // Falls back to the current year when nothing is selected.
                var year = Convert.ToInt32(_year.SelectedItem ?? DateTime.Today.Year);
                var option = _month.SelectedItem as MonthOption;
                _report = await _api.GetSalesSummaryAsync(year, option?.Value);
                // The period text uses one pattern when a month is chosen and another for the
                // whole year; the same text also goes into file names and print titles.
                _period.Text = option?.Value is { } month ? $"{year}{R.S("72d3b598-8821-4c3d-9741-da9f638677d2")}{month:00}{R.S("d1ccdf25-df83-43b3-b1e6-86128dd5c32c")}" : $"{year}{R.S("c09d667a-b7cd-40c3-8c38-55fe7055fb20")}";
                foreach (var label in _sectionPeriods) label.Text = _period.Text;
                _profit.Text = FormatAmount(_report.ProfitTotals.Values.Sum());
                _people.Text = $"{_report.ProfitRows.Count}{R.S("92bd1bc9-6306-4b4a-ba07-7a10cfddc841")}";
                // The sum is divided by 12 when the report covers the whole year and by 1
                // otherwise. For example, a yearly profit of 1,200,000 averages 100,000, while a
                // single month shows its own total.
                _average.Text = FormatAmount(_report.ProfitTotals.Values.Sum() / (_report.SelectedMonth is null ? 12 : 1));
                RenderStats();
                BindPersonGrid(_payroll, _report.PayrollRows, _report.PayrollTotals, _report.CanEditPayroll, true);
                BindPersonGrid(_sales, _report.ProfitRows, _report.ProfitTotals, _report.CanEditProfit, false);
                BindCostGrid(); BindNetGrid();
            } catch (Exception e) { MainForm.Message(R.S("2618f4d0-b190-4f9e-899e-21f01e5d5592"), e.Message); }
        }

        /// <summary>
        /// Builds a DataTable with one row per person plus a final totals row, binds it, and sets
        /// each month column's read-only flag from editable. The hidden user-id column lets the
        /// edit handler find the person to save.
        /// </summary>
        private void BindPersonGrid(DataGridView grid, IReadOnlyList<SalesSummaryPersonRow> rows, Dictionary<int, decimal> totals, bool editable, bool payroll) {
            // Set before the grid is touched and cleared at the very end, so cell events raised
            // during rebinding are ignored.
            _binding = true;
            var t = CreateTable();
            foreach (var row in rows) {
                var d = t.NewRow();
                d[R.S("e05e1964-53b1-41df-80f4-2cf5b8ab6a7f")] = row.UserId; d[R.S("5ef0385b-36f3-4ab6-9c87-f5e55be8c6c2")] = row.EmployeeName;
                foreach (var m in _report.Months) d[$"{m:00}{R.S("d1ccdf25-df83-43b3-b1e6-86128dd5c32c")}"] = row.Amounts.GetValueOrDefault(m);
                d[R.S("e5a6b487-7503-447a-9e44-538438557c83")] = row.Total; t.Rows.Add(d);
            }
            // The totals row gets user id 0. The edit handler also returns early for ids of 0 or
            // less.
            var total = t.NewRow();
            total[R.S("e05e1964-53b1-41df-80f4-2cf5b8ab6a7f")] = 0L; total[R.S("5ef0385b-36f3-4ab6-9c87-f5e55be8c6c2")] = R.S("e5a6b487-7503-447a-9e44-538438557c83");
            foreach (var m in _report.Months) total[$"{m:00}{R.S("d1ccdf25-df83-43b3-b1e6-86128dd5c32c")}"] = totals.GetValueOrDefault(m);
            // The grand total is the sum of all per-month totals in the dictionary, not of the
            // person rows.
            total[R.S("e5a6b487-7503-447a-9e44-538438557c83")] = totals.Values.Sum();
            t.Rows.Add(total);
            ResetGrid(grid); grid.DataSource = t;
            if (grid.Columns.Contains(R.S("e05e1964-53b1-41df-80f4-2cf5b8ab6a7f"))) grid.Columns[R.S("e05e1964-53b1-41df-80f4-2cf5b8ab6a7f")].Visible = false;
            if (grid.Columns.Contains(R.S("5ef0385b-36f3-4ab6-9c87-f5e55be8c6c2"))) { grid.Columns[R.S("5ef0385b-36f3-4ab6-9c87-f5e55be8c6c2")].Frozen = true; grid.Columns[R.S("5ef0385b-36f3-4ab6-9c87-f5e55be8c6c2")].ReadOnly = true; grid.Columns[R.S("5ef0385b-36f3-4ab6-9c87-f5e55be8c6c2")].MinimumWidth = 130; }
            if (grid.Columns.Contains(R.S("e5a6b487-7503-447a-9e44-538438557c83"))) { grid.Columns[R.S("e5a6b487-7503-447a-9e44-538438557c83")].ReadOnly = true; grid.Columns[R.S("e5a6b487-7503-447a-9e44-538438557c83")].DefaultCellStyle.Font = new Font(grid.Font, FontStyle.Bold); }
            // Month columns are editable only when the report allows editing for this grid and the
            // grid has rows.
            foreach (var m in _report.Months) if (grid.Columns.Contains($"{m:00}{R.S("d1ccdf25-df83-43b3-b1e6-86128dd5c32c")}")) { var c = grid.Columns[$"{m:00}{R.S("d1ccdf25-df83-43b3-b1e6-86128dd5c32c")}"]!; c.ReadOnly = !editable || grid.Rows.Count == 0; c.DefaultCellStyle.Format = R.S("b106d1bf-2389-4cb2-af4d-bd40b10f71c7"); c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight; }
            // The last row is always the totals row added above; it is styled and locked cell by
            // cell so it can't be edited.
            if (grid.Rows.Count > 0) { grid.Rows[^1].DefaultCellStyle.BackColor = Color.FromArgb(236, 253, 245); grid.Rows[^1].DefaultCellStyle.Font = new Font(grid.Font, FontStyle.Bold); foreach (DataGridViewCell cell in grid.Rows[^1].Cells) cell.ReadOnly = true; }
            ApplyColumnLayout(grid);
            _binding = false;
        }

        /// <summary>
        /// Saves one edited month amount and then reloads. On a bad value or a failed save it also
        /// reloads, which puts the cell back to the value from the server.
        /// </summary>
        private async void OnAmountCellEndEdit(object? sender, DataGridViewCellEventArgs e) {
            // The month number is taken from the column header with the month suffix removed, so
            // it depends on the header text staying as the generated "{m:00}" plus that suffix.
            // The last row is skipped because it is the totals row.
            if (_binding || e.RowIndex < 0 || e.ColumnIndex < 0 || sender is not DataGridView grid || !int.TryParse(grid.Columns[e.ColumnIndex].HeaderText.Replace(R.S("d1ccdf25-df83-43b3-b1e6-86128dd5c32c"), ""), out var month) || e.RowIndex >= grid.Rows.Count - 1) return;
            // Rows without a positive user id, including any totals row, are not saved.
            var isPayroll = grid == _payroll; var row = grid.Rows[e.RowIndex]; var userId = Convert.ToInt64(row.Cells[R.S("e05e1964-53b1-41df-80f4-2cf5b8ab6a7f")].Value); if (userId <= 0) return;
            // Parses the edited value using the current culture. Payroll amounts must not be
            // negative, while profit amounts may be.
            if (!decimal.TryParse(Convert.ToString(row.Cells[e.ColumnIndex].Value, System.Globalization.CultureInfo.CurrentCulture), System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out var amount) || isPayroll && amount < 0) { MessageBox.Show(this, isPayroll ? R.S("f4d50ab1-04de-4bcb-92e8-1c52c112b2c2") : R.S("b3eaa97a-4a85-44ed-a729-188e5644d080"), R.S("705aa9a3-5123-489e-baa4-00bf13882f72"), MessageBoxButtons.OK, MessageBoxIcon.Warning); await LoadDataAsync(); return; }
            try {
                // The period is the report year and the two-digit month joined by a dash, for
                // example year Y and month 3 give "Y-03".
                var period = $"{_report.Year}-{month:00}";
                if (isPayroll) await _api.SaveSalesPayrollAdjustmentAsync(userId, period, amount);
                else await _api.SaveSalesProfitAdjustmentAsync(userId, period, amount);
                // Reloading rebuilds every grid, so totals, net profit and metric cards all
                // reflect the saved value.
                await LoadDataAsync();
            } catch (Exception ex) { MainForm.Message(R.S("e2ab780e-1f56-40b8-a364-7f1657c52292"), ex.Message); await LoadDataAsync(); }
        }

        /// <summary>
        /// Column order is name, one decimal column per report month, total, then the long user-id
        /// column. All three builders depend on these names matching.
        /// </summary>
        private DataTable CreateTable() {
            var t = new DataTable { Columns = { { R.S("5ef0385b-36f3-4ab6-9c87-f5e55be8c6c2"), typeof(string) } } };
            foreach (var m in _report.Months) t.Columns.Add($"{m:00}{R.S("d1ccdf25-df83-43b3-b1e6-86128dd5c32c")}", typeof(decimal));
            t.Columns.Add(R.S("e5a6b487-7503-447a-9e44-538438557c83"), typeof(decimal)); t.Columns.Add(R.S("e05e1964-53b1-41df-80f4-2cf5b8ab6a7f"), typeof(long)); return t;
        }

        /// <summary>
        /// Binds cost parents with their children below them, unless the parent's id is in
        /// _collapsedCosts, and ends with a totals row from CostTotals.
        /// </summary>
        private void BindCostGrid() {
            ResetGrid(_cost);
            var t = CreateTable(); var rows = new List<(int Index, SalesSummaryCostRow Row)>();
            // Each parent's index is recorded before the row is added, so it equals the grid row
            // index once bound. Child rows are added only for expanded parents.
            foreach (var item in _report.CostRows) { rows.Add((t.Rows.Count, item)); AddCostRow(t, item, false); if (_collapsedCosts.Contains(item.Id)) continue; foreach (var child in item.Children) AddCostRow(t, child, true); }
            var total = t.NewRow(); total[R.S("e05e1964-53b1-41df-80f4-2cf5b8ab6a7f")] = 0L; total[R.S("5ef0385b-36f3-4ab6-9c87-f5e55be8c6c2")] = R.S("e5a6b487-7503-447a-9e44-538438557c83");
            foreach (var m in _report.Months) total[$"{m:00}{R.S("d1ccdf25-df83-43b3-b1e6-86128dd5c32c")}"] = _report.CostTotals.GetValueOrDefault(m);
            total[R.S("e5a6b487-7503-447a-9e44-538438557c83")] = _report.CostTotals.Values.Sum(); t.Rows.Add(total);
            // The whole grid is read-only, so cost figures can't be edited here.
            _cost.DataSource = t; _cost.ReadOnly = true; _cost.Columns[R.S("e05e1964-53b1-41df-80f4-2cf5b8ab6a7f")].Visible = false; _cost.Columns[R.S("5ef0385b-36f3-4ab6-9c87-f5e55be8c6c2")].HeaderText = R.S("3b21d054-7c38-4b08-9b44-2d665f4fe3fb"); _cost.Columns[R.S("5ef0385b-36f3-4ab6-9c87-f5e55be8c6c2")].Frozen = true; _cost.Columns[R.S("5ef0385b-36f3-4ab6-9c87-f5e55be8c6c2")].MinimumWidth = 180;
            foreach (var m in _report.Months) _cost.Columns[$"{m:00}{R.S("d1ccdf25-df83-43b3-b1e6-86128dd5c32c")}"]!.DefaultCellStyle.Format = R.S("b106d1bf-2389-4cb2-af4d-bd40b10f71c7"); _cost.Columns[R.S("e5a6b487-7503-447a-9e44-538438557c83")]!.DefaultCellStyle.Format = R.S("b106d1bf-2389-4cb2-af4d-bd40b10f71c7");
            _cost.Rows[^1].DefaultCellStyle.BackColor = Color.FromArgb(255, 251, 235); _cost.Rows[^1].DefaultCellStyle.Font = new Font(_cost.Font, FontStyle.Bold);
            // Tags only parent rows with their cost row, which the click handler uses to toggle
            // collapsing.
            foreach (var item in rows) { _cost.Rows[item.Index].Tag = item.Row; _cost.Rows[item.Index].DefaultCellStyle.BackColor = FinanceReportView.Group; }
            ApplyColumnLayout(_cost);
        }

        /// <summary>
        /// One row holding net profit per month, computed as profit total minus cost total, with no
        /// totals row.
        /// </summary>
        private void BindNetGrid() {
            ResetGrid(_net); var t = CreateTable(); var d = t.NewRow(); d[R.S("e05e1964-53b1-41df-80f4-2cf5b8ab6a7f")] = 0L; d[R.S("5ef0385b-36f3-4ab6-9c87-f5e55be8c6c2")] = R.S("551f3364-368a-44ec-a1da-1c0a1aa3f4f4");
            // For example, a month with profit 500 and cost 200 shows 300. A month missing from
            // either dictionary counts as 0.
            foreach (var m in _report.Months) d[$"{m:00}{R.S("d1ccdf25-df83-43b3-b1e6-86128dd5c32c")}"] = _report.ProfitTotals.GetValueOrDefault(m) - _report.CostTotals.GetValueOrDefault(m);
            // Sums the same differences over the report months only, checking months 1 to 12 in
            // order.
            d[R.S("e5a6b487-7503-447a-9e44-538438557c83")] = Enumerable.Range(1, 12).Where(m => _report.Months.Contains(m)).Sum(m => _report.ProfitTotals.GetValueOrDefault(m) - _report.CostTotals.GetValueOrDefault(m)); t.Rows.Add(d);
            _net.DataSource = t; _net.ReadOnly = true; _net.Columns[R.S("e05e1964-53b1-41df-80f4-2cf5b8ab6a7f")].Visible = false; _net.Columns[R.S("5ef0385b-36f3-4ab6-9c87-f5e55be8c6c2")].HeaderText = R.S("21979b17-4f7c-4772-980b-5f37d0a6368f"); _net.Columns[R.S("5ef0385b-36f3-4ab6-9c87-f5e55be8c6c2")].Frozen = true; _net.Columns[R.S("5ef0385b-36f3-4ab6-9c87-f5e55be8c6c2")].MinimumWidth = 220; foreach (var m in _report.Months) _net.Columns[$"{m:00}{R.S("d1ccdf25-df83-43b3-b1e6-86128dd5c32c")}"]!.DefaultCellStyle.Format = R.S("b106d1bf-2389-4cb2-af4d-bd40b10f71c7"); _net.Columns[R.S("e5a6b487-7503-447a-9e44-538438557c83")]!.DefaultCellStyle.Format = R.S("b106d1bf-2389-4cb2-af4d-bd40b10f71c7"); ApplyColumnLayout(_net);
        }

        /// <summary>
        /// Unfreezes the columns and detaches the data source, so the next DataSource assignment
        /// regenerates columns from the new table.
        /// </summary>
        private static void ResetGrid(DataGridView e) { foreach (DataGridViewColumn c in e.Columns) c.Frozen = false; e.DataSource = null; e.AutoGenerateColumns = true; }
        /// <summary>
        /// Shared final layout: fixed minimum widths, right alignment and fill sizing for the
        /// visible value columns, with sorting turned off.
        /// </summary>
        private static void ApplyColumnLayout(DataGridView grid) {
            grid.Columns[R.S("5ef0385b-36f3-4ab6-9c87-f5e55be8c6c2")].MinimumWidth = 220;
            foreach (DataGridViewColumn column in grid.Columns) if (column.Visible && column.Name != R.S("5ef0385b-36f3-4ab6-9c87-f5e55be8c6c2")) {
                    column.MinimumWidth = column.Name == R.S("e5a6b487-7503-447a-9e44-538438557c83") ? 128 : 104;
                    column.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
                    column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                    column.HeaderCell.Style.Alignment = DataGridViewContentAlignment.MiddleRight;
                    column.SortMode = DataGridViewColumnSortMode.NotSortable;
                }
            // Total-column colour and format are set last, after the per-grid settings.
            grid.Columns[R.S("e5a6b487-7503-447a-9e44-538438557c83")]!.DefaultCellStyle.ForeColor = FinanceReportView.Blue;
            grid.Columns[R.S("e5a6b487-7503-447a-9e44-538438557c83")]!.DefaultCellStyle.Format = R.S("f76afcc4-5a95-46bb-8f05-d7af3b4452ad");
            grid.ClearSelection();
            // Refits the grid height after rebinding, since the row count can change with each
            // load or collapse.
            FinanceReportView.FitGridHeight(grid);
        }

        /// <summary>
        /// Writes only the profit grid data (header, one row per person, totals row) to the file
        /// the user picks. Nothing is written if the dialog is cancelled.
        /// </summary>
        private void ExportCsv() {
            using var dialog = new SaveFileDialog { Filter = R.S("ae1398ab-9d33-4d67-9b96-48400b5e2255"), FileName = $"{R.S("f898f320-8ed5-4eec-8576-5ed1f006a63b")}{_period.Text}{R.S("f76653ca-267d-40f7-9c36-0e31212c3015")}", AddExtension = true };
            if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
            // The header uses month numbers without zero padding, unlike the grid column names.
            var lines = new List<string> { ToCsvLine(new[] { R.S("5ef0385b-36f3-4ab6-9c87-f5e55be8c6c2") }.Concat(_report.Months.Select(m => $"{m}{R.S("d1ccdf25-df83-43b3-b1e6-86128dd5c32c")}")).Concat(new[] { R.S("e5a6b487-7503-447a-9e44-538438557c83") })) };
            lines.AddRange(_report.ProfitRows.Select(x => ToCsvLine(new[] { x.EmployeeName }.Concat(_report.Months.Select(m => x.Amounts.GetValueOrDefault(m).ToString(R.S("1f56cb55-5313-4d92-8e68-049cb36e64b3"), System.Globalization.CultureInfo.InvariantCulture))).Concat([x.Total.ToString(R.S("1f56cb55-5313-4d92-8e68-049cb36e64b3"), System.Globalization.CultureInfo.InvariantCulture)]))));
            lines.Add(ToCsvLine(new[] { R.S("e5a6b487-7503-447a-9e44-538438557c83") }.Concat(_report.Months.Select(m => _report.ProfitTotals.GetValueOrDefault(m).ToString(R.S("1f56cb55-5313-4d92-8e68-049cb36e64b3"), System.Globalization.CultureInfo.InvariantCulture))).Concat([_report.ProfitTotals.Values.Sum().ToString(R.S("1f56cb55-5313-4d92-8e68-049cb36e64b3"), System.Globalization.CultureInfo.InvariantCulture)])));
            // The encoder writes no byte-order mark of its own; the text is prefixed with a fixed
            // value instead.
            File.WriteAllText(dialog.FileName, R.S("9bb332bd-e593-4b91-aa73-2e6ae7363930") + string.Join(Environment.NewLine, lines), new System.Text.UTF8Encoding(false));
        }

        /// <summary>
        /// Wraps every value in the same fixed R.S value on both sides and replaces that value
        /// inside the text with another. A null value becomes an empty field.
        /// </summary>
        private static string ToCsvLine(IEnumerable<string> values) => string.Join(",", values.Select(x => R.S("b844227e-dcec-41da-8a91-fd105508be15") + (x ?? "").Replace(R.S("b844227e-dcec-41da-8a91-fd105508be15"), R.S("b9e98be8-5a58-41ff-8ace-66abe2386373")) + R.S("b844227e-dcec-41da-8a91-fd105508be15")));

        /// <summary>
        /// Previews the profit rows in landscape, spreading them across pages. The captured index
        /// variable tracks the last row drawn between PrintPage calls.
        /// </summary>
        private void ShowPrintPreview() {
            var document = new PrintDocument { DocumentName = $"{R.S("f898f320-8ed5-4eec-8576-5ed1f006a63b")}{_period.Text}" };
            document.DefaultPageSettings.Landscape = true;
            var index = -1;
            // The preview can render the document more than once, so each run starts again from
            // the first row.
            document.BeginPrint += (_, _) => index = -1;
            // A null is appended as a marker for the totals row, so it is printed after the
            // people, possibly at the top of a new page.
            var rows = _report.ProfitRows.Cast<SalesSummaryPersonRow?>().Append(null).ToList();
            document.PrintPage += (_, e) => {
                var g = e.Graphics!; var b = e.MarginBounds;
                using var title = new Font(R.S("2cefd492-618c-4b4f-8145-a89ef4487b90"), 15, FontStyle.Bold);
                using var head = new Font(R.S("2cefd492-618c-4b4f-8145-a89ef4487b90"), 8, FontStyle.Bold);
                using var body = new Font(R.S("2cefd492-618c-4b4f-8145-a89ef4487b90"), 8);
                float y = b.Top;
                // The title and period line appear only on the first page, before any row has been
                // printed.
                if (index < 0) {
                    var t = R.S("97587c40-d1f1-4c72-b98f-497137c82133"); var size = g.MeasureString(t, title); g.DrawString(t, title, Brushes.Black, b.Left + (b.Width - size.Width) / 2, y); y += 34;
                    g.DrawString($"{R.S("015cbac1-61e8-495d-a9f6-9aa82e7a5b76")}{_period.Text}{R.S("ecfaa734-abc4-42d0-88a7-32e3dd5c8106")}", body, Brushes.DimGray, b.Left, y); y += 24;
                }
                // Every column gets the same width: name, each month, and total. For example, 12
                // months give 14 columns, each one fourteenth of the margin width.
                var widths = Enumerable.Repeat((float)b.Width / (_report.Months.Count + 2), _report.Months.Count + 2).ToArray();
                var headers = new[] { R.S("5ef0385b-36f3-4ab6-9c87-f5e55be8c6c2") }.Concat(_report.Months.Select(m => $"{m:00}{R.S("d1ccdf25-df83-43b3-b1e6-86128dd5c32c")}")).Concat(new[] { R.S("e5a6b487-7503-447a-9e44-538438557c83") }).ToArray();
                float x = b.Left;
                for (var i = 0; i < headers.Length; i++) { var r = new RectangleF(x, y, widths[i], 24); g.FillRectangle(new SolidBrush(Color.FromArgb(241, 245, 249)), r); g.DrawRectangle(Pens.LightGray, r.X, r.Y, r.Width, r.Height); g.DrawString(headers[i], head, Brushes.Black, r); x += widths[i]; }
                y += 24;
                // Adds rows while another one fits above the bottom margin. The column header is
                // repeated on every page.
                while (index + 1 < rows.Count && y + 24 < b.Bottom) {
                    var item = rows[++index]; x = b.Left;
                    var values = (item is null ? new[] { R.S("e5a6b487-7503-447a-9e44-538438557c83") }.Concat(_report.Months.Select(m => FormatAmount(_report.ProfitTotals.GetValueOrDefault(m)))).Concat([FormatAmount(_report.ProfitTotals.Values.Sum())]) : new[] { item.EmployeeName }.Concat(_report.Months.Select(m => FormatAmount(item.Amounts.GetValueOrDefault(m)))).Concat([FormatAmount(item.Total)])).ToArray();
                    for (var i = 0; i < values.Length; i++) { var r = new RectangleF(x, y, widths[i], 23); if (item is null) g.FillRectangle(new SolidBrush(Color.FromArgb(236, 253, 245)), r); g.DrawRectangle(Pens.LightGray, r.X, r.Y, r.Width, r.Height); var format = new StringFormat { Alignment = i == 0 ? StringAlignment.Near : StringAlignment.Far, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter }; g.DrawString(values[i], item is null ? head : body, Brushes.Black, r, format); x += widths[i]; }
                    y += 23;
                }
                // More pages are requested while rows remain after the last one drawn.
                e.HasMorePages = index < rows.Count - 1;
            };
            using var preview = new PrintPreviewDialog { Document = document, Width = 1100, Height = 760 }; preview.ShowDialog(FindForm());
        }

        /// <summary>
        /// Amounts are formatted with a fixed culture, so output doesn't depend on the machine
        /// settings.
        /// </summary>
        private static string FormatAmount(decimal v) => v.ToString(R.S("ad9e74ec-f2e0-4197-b399-6015128e2cbe"), System.Globalization.CultureInfo.GetCultureInfo(R.S("9175dc5d-9f13-407f-a37a-268ca7ee002b")));
        /// <summary>
        /// Adds one cost row. Children are indented, and parents that have children show an arrow
        /// marking their collapsed or expanded state.
        /// </summary>
        private void AddCostRow(System.Data.DataTable target, SalesSummaryCostRow item, bool child) {
            // Cost rows get user id 0, so they are never treated as a person.
            var r = target.NewRow(); r[R.S("e05e1964-53b1-41df-80f4-2cf5b8ab6a7f")] = 0L; r[R.S("5ef0385b-36f3-4ab6-9c87-f5e55be8c6c2")] = child ? "    └ " + item.SubjectName : (item.Children.Count > 0 ? (_collapsedCosts.Contains(item.Id) ? "▶ " : "▼ ") : "") + item.SubjectName;
            foreach (var m in _report.Months) r[$"{m:00}{R.S("d1ccdf25-df83-43b3-b1e6-86128dd5c32c")}"] = item.Amounts.GetValueOrDefault(m); r[R.S("e5a6b487-7503-447a-9e44-538438557c83")] = item.Total; target.Rows.Add(r);
        }
    }
}
