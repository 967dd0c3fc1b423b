/*
 * A WinForms page that lists customer contracts in a read-only grid, filtered by keyword and
 * status and fetched fifty rows per page. The search, reset, next and previous buttons change the
 * shared page counter, and the filters where needed, before calling LoadDataAsync. LoadDataAsync
 * sends the current filters and page to the API and binds the returned rows. OpenCustomerAsync
 * looks up one contract by id, shows its fields in an inline detail view, then runs an optional
 * callback.
 */
namespace IntegratedManagement.Client;

internal sealed class CustomerContractMonitorPage : UserControl
{
    private readonly ClientApi _api;
    private readonly DataGridView _grid = new() { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, AutoGenerateColumns = false, RowHeadersVisible = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, BackgroundColor = Color.White, BorderStyle = BorderStyle.None, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill };
    private readonly TextBox _keyword = new() { Width = 240, PlaceholderText = "고객, 계약번호, 계약명" };
    private readonly ComboBox _status = new() { Width = 140, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Label _count = new() { AutoSize = true, ForeColor = Color.DimGray, Padding = new Padding(8) };
    /// <summary>
    /// One-based page number sent on every load; search and reset set it back to 1 so a changed
    /// filter starts from the first page.
    /// </summary>
    private int _page = 1;

    public CustomerContractMonitorPage(ClientApi api)
    {
        _api = api;
        BackColor = Color.FromArgb(244, 246, 249);
        Padding = new Padding(18);
        var title = new Label { Text = "고객별 계약 조회", Dock = DockStyle.Top, Height = 46, Font = new Font("맑은 고딕", 16, FontStyle.Bold), ForeColor = Color.FromArgb(35, 48, 68) };
        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 48, WrapContents = true, AutoScroll = false, BackColor = Color.White, Padding = new Padding(8) };
        // Sets the filter bar's height to the value ReferenceUi computes for its wrapped contents,
        // so filters that wrap onto a second row stay visible.
        void FitBar() => bar.Height = ReferenceUi.WrappedFlowHeight(bar, 38);
        // The first option has an empty value, and index 0 is the default that reset returns to.
        _status.Items.AddRange(new object[] { new ContractStatusOption("전체", ""), new ContractStatusOption("진행중", "진행중"), new ContractStatusOption("종료", "종료"), new ContractStatusOption("예정", "예정") });
        _status.DisplayMember = "Name";
        _status.SelectedIndex = 0;
        var search = new Button { Text = "진행중", Width = 76, Height = 30 }; search.Click += async (_, _) => { _page = 1; await LoadDataAsync(); };
        var reset = new Button { Text = "진행중", Width = 76, Height = 30 }; reset.Click += async (_, _) => { _keyword.Clear(); _status.SelectedIndex = 0; _page = 1; await LoadDataAsync(); };
        bar.Controls.AddRange([_keyword, _status, search, reset]);
        bar.Resize += (_, _) => FitBar();
        ReferenceUi.ObserveWrappedFlow(bar, FitBar);
        // Sizes the bar once before the first resize or wrap notification arrives.
        FitBar();
        AddColumn("contractNumber", "전체", 130);
        AddColumn("contractName", "전체", 180);
        AddColumn("customerName", "전체", 190);
        AddColumn("contractAmount", "전체", 110);
        AddColumn("startDate", "전체", 110);
        AddColumn("endDate", "전체", 100);
        AddColumn("salesName", "전체", 100);
        AddColumn("orderNumber", "진행중", 80);
        AddColumn("status", "예정", 90);
        AddColumn("invoiceNumbers", "전체", 130);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 42, FlowDirection = FlowDirection.RightToLeft, BackColor = Color.White, Padding = new Padding(8) };
        var next = new Button { Text = "예정", Width = 86, Height = 28 }; next.Click += async (_, _) => { _page++; await LoadDataAsync(); };
        var prev = new Button { Text = "예정", Width = 86, Height = 28 }; prev.Click += async (_, _) => { if (_page > 1) _page--; await LoadDataAsync(); };
        buttons.Controls.AddRange([next, prev, _count]);
        // WinForms docks the last-added control first, so the title sits at the very top, the bar
        // sits below it, the buttons sit at the bottom, and the grid fills the space left over.
        Controls.Add(_grid); Controls.Add(buttons); Controls.Add(bar); Controls.Add(title);
    }

    public async Task LoadDataAsync()
    {
        // A failed API call shows a message, and the grid and count keep their previous contents.
        try
        {
            var selected = _status.SelectedItem as ContractStatusOption;
            var rows = await _api.GetCustomerContractsAsync(_keyword.Text, selected?.Value, _page, 50);
            _grid.DataSource = rows.ToList();
            // The count is the number of rows on this page, not a total across all pages.
            _count.Text = $"업무명 {_page}페이지 / 업무명 {rows.Count}건";
        }
        catch (Exception ex) { MainForm.Message("조회 실패", ex.Message); }
    }

    internal async Task OpenCustomerAsync(long id, Func<Task>? detailOpened)
    {
        var contracts = await _api.GetCustomerContractsAsync(string.Empty, string.Empty, page: 1, limit: 10, contractId: id);
        // More than one match also throws, and neither exception is caught here, so the callback
        // below does not run.
        var contract = contracts.SingleOrDefault() ?? throw new InvalidOperationException("상세 계약을 찾을 수 없습니다.");
        InlineRecordDetail.Show(this, "계약 상세", new[] { ("contractNumber", contract.ContractNumber), ("contractName", contract.ContractName), ("customerName", contract.CustomerName), ("contractAmount", contract.ContractAmount), ("startDate", contract.StartDate), ("endDate", contract.EndDate), ("salesName", contract.SalesName), ("orderNumber", contract.OrderNumber) });
        if (detailOpened != null) await detailOpened();
    }

    /// <summary>
    /// With Fill sizing, width is shared by weight: the weights add up to 1220, so a column
    /// weighted 130 gets about 10.7% of the width, but never less than 70 pixels.
    /// </summary>
    private void AddColumn(string property, string header, int weight) => _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = property, HeaderText = header, MinimumWidth = 70, FillWeight = weight });
    /// <summary>
    /// The combo box displays Name, while Value is what gets sent as the status filter.
    /// </summary>
    private sealed record ContractStatusOption(string Name, string Value);
}
