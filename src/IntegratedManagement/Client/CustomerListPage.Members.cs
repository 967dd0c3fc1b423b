using System.Globalization;

namespace IntegratedManagement.Client;

/// <summary>
/// The members the other parts of the customer list use: the grid query with its filters, the
/// statistics cards, the layout, the grid helpers and the callbacks of the detail dialog.
/// </summary>
internal sealed partial class CustomerListPage : UserControl
{
    /// <summary>The menu path whose manage right allows creating and importing customers.</summary>
    private const string AreaCode = "/customer/list";
    /// <summary>The menu paths whose manage right allows batch transfer and merge.</summary>
    private static readonly string[] CustomerBatchTransferButtonPermissions = [AreaCode, "/customer/transfer"];
    private static readonly Font CustomerFilterFont = new(AppUi.FontName, 9F);
    private static readonly Font CustomerNameFont = new(AppUi.FontName, 9.5F, FontStyle.Bold);
    /// <summary>The page knows no signed-in user of its own, so no row counts as managed by it.</summary>
    private static readonly (string Email, string StaffId) User = (string.Empty, string.Empty);

    private static ComboBox FilterComboBox() => new() { DropDownStyle = ComboBoxStyle.DropDownList };

    /// <summary>The filters as they stand, for the grid query and the export.</summary>
    private CustomerListQuery BuildQuery() => new(
        _keyword.Text.Trim(),
        // The level combo lists the levels A to D in order; the customer form stores the letter.
        _level.SelectedIndex > 0 ? "ABCD"[_level.SelectedIndex - 1].ToString() : string.Empty,
        _bookkeeping.SelectedIndex switch { 1 => true, 2 => false, _ => null },
        _taxLevel.SelectedIndex > 0 ? _taxLevel.Text : null,
        _createdStart.Checked ? _createdStart.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null,
        _createdEnd.Checked ? _createdEnd.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null,
        (_manager.SelectedItem as CustomerManagerOption)?.Id is > 0 and var manager ? manager : null,
        (_industry.SelectedItem as IndustryItem)?.Id is > 0 and var industry ? industry : null,
        (_accountant.SelectedItem as CustomerManagerOption)?.Id is > 0 and var accountant ? accountant : null,
        _filterNewThisMonth ? true : null,
        _filterDeal ? true : null,
        _filterActive ? true : null,
        _filterInactive ? true : null);

    /// <summary>A new query starts again from page one.</summary>
    private async Task QueryCustomersAsync()
    {
        _page = 1;
        await LoadCustomersAsync();
    }

    /// <summary>Loads the current page of the grid with the current filters.</summary>
    private async Task LoadCustomersAsync()
    {
        try
        {
            await LoadFilterOptionsAsync();
            var response = await _api.GetCustomersAsync(BuildQuery(), _page, _pageSize);
            var rows = response.Data ?? [];
            _totalCount = response.Pagination?.Total ?? rows.Count;
            _grid.DataSource = rows;
            var pages = Math.Max(1, (_totalCount + _pageSize - 1) / _pageSize);
            _total.Text = $"{UiText.TotalRecords} {_totalCount}";
            _pageInfo.Text = $"{_page} / {pages}";
            _previous.Enabled = _page > 1;
            _next.Enabled = _page * _pageSize < _totalCount;
        }
        catch (Exception ex)
        {
            MainForm.Message(CS74.s51(), ex.Message);
        }
    }

    /// <summary>The manager, accountant and industry filters are filled once, on the first load.</summary>
    private async Task LoadFilterOptionsAsync()
    {
        if (_managerOptionsLoaded)
            return;
        _managerOptionsLoaded = true;
        _manager.Items.AddRange((await _api.GetCustomerManagerOptionsAsync()).Cast<object>().ToArray());
        _accountant.Items.AddRange((await _api.GetCustomerAccountantOptionsAsync()).Cast<object>().ToArray());
        _industry.Items.AddRange((await _api.GetIndustriesAsync()).Cast<object>().ToArray());
    }

    /// <summary>Fills the five statistics cards in the order of their titles and of the quick filters.</summary>
    private void ShowStatistics(CustomerStatisticsResult? statistics)
    {
        long[] values = statistics is null ? [0, 0, 0, 0, 0] : [statistics.TotalCustomers, statistics.NewThisMonth, statistics.ActiveCustomers, statistics.DealCustomers, statistics.InactiveCustomers];
        for (var i = 0; i < _statValues.Length; i++)
            _statValues[i].Text = values[i].ToString(UiText.InvariantIntegerFormat, CultureInfo.InvariantCulture);
    }

    /// <summary>Opens the merge of the detail dialog's customer with the other selected rows.</summary>
    private async Task OnCustomerSavedAsync(CustomerDetail customer)
    {
        var rows = _grid.SelectedRows.Cast<DataGridViewRow>().Select(row => row.DataBoundItem).OfType<CustomerRow>();
        var sources = new[] { new CustomerMergeSourceItem(customer.Id, customer.Id.ToString(CultureInfo.InvariantCulture), customer.Name) }
            .Concat(OtherCustomers(rows, customer).Select(row => new CustomerMergeSourceItem(row.Id, row.ServiceNo, row.Name)))
            .ToList();
        using var dialog = new CustomerMergeDialog(_api, sources);
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
            await LoadCustomersAsync();
    }

    private Task OnCustomerRemovedAsync(long customerId) => LoadCustomersAsync();

    /// <summary>The more-actions menu: sync the company status of the page, claim customers, upload company members.</summary>
    private void ShowMoreActions(Control anchor)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("客户资格状态同步", null, async (_, _) => await SyncCompanyStatusAsync());
        menu.Items.Add(baa.dvb.BeK(), null, async (_, _) => await ShowCompanyLookupAsync());
        menu.Items.Add("批量上传公司成员", null, async (_, _) => await ShowBatchUploadDialogAsync((_grid.DataSource as IEnumerable<CustomerRow> ?? Array.Empty<CustomerRow>()).ToList()));
        menu.Show(anchor, new Point(0, anchor.Height));
    }

    /// <summary>Creates the customer the editor returned, uploads its chosen files, and reloads from page one.</summary>
    private async Task SaveCustomerDraftAsync(CustomerDraft draft)
    {
        try
        {
            var id = await _api.CreateCustomerAsync(draft.Request);
            if (id > 0)
                await draft.UploadPendingFilesAsync(id);
            await QueryCustomersAsync();
        }
        catch (Exception ex)
        {
            MainForm.Message(baa.dvb.asH(), ex.Message);
        }
    }

    private static string BuildCustomerImportResultMessage(CustomerImportResult? result)
    {
        if (result is null)
            return string.Empty;
        var message = $"{result.SuccessCount} / {result.SuccessCount + result.FailedCount}";
        var errors = result.Errors ?? [];
        return errors.Count == 0 ? message : message + Environment.NewLine + string.Join(Environment.NewLine, errors.Take(10));
    }

    /// <summary>Saves an empty import workbook whose header row names the fields of a customer.</summary>
    private async Task DownloadATemplateAsync()
    {
        using var dialog = new SaveFileDialog { Filter = "Excel 工作簿|*.xlsx", FileName = "客户导入模板.xlsx" };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK)
            return;
        try
        {
            await Task.Run(() => CustomerWorkbook.Write(dialog.FileName, CustomerWorkbook.ImportColumns, []));
        }
        catch (Exception ex)
        {
            MainForm.Message(CS74.s51(), ex.Message);
        }
    }

    /// <summary>
    /// Sizes the page to its content: the advanced filter row opens and closes with its panel, and
    /// the body fills the visible height.
    /// </summary>
    private void FitCustomerLayout()
    {
        if (_advancedFilters.Parent is not TableLayoutPanel filtersLayout)
            return;
        var advanced = _advancedFilters.Visible ? 42F : 0F;
        filtersLayout.RowStyles[1].Height = advanced;
        if (filtersLayout.Parent?.Parent is not TableLayoutPanel leftColumn)
            return;
        leftColumn.RowStyles[1].Height = 68F + advanced;
        if (leftColumn.Parent is TableLayoutPanel body && body.Parent is Panel viewport)
            body.Height = Math.Max(viewport.ClientSize.Height, 126 + 68 + (int)advanced + 48 + _grid.ColumnHeadersHeight + _grid.RowTemplate.Height * Math.Max(5, _grid.Rows.Count) + 24);
        _actions.Height = _grid.Height;
    }

    private void AddGridColumn(string property, string header, int width) =>
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = property, DataPropertyName = property, HeaderText = header, Width = width, SortMode = DataGridViewColumnSortMode.NotSortable });

    /// <summary>A value of the row's item by member name (any case), else of the cell in that column, else the fallback.</summary>
    private static string ReadGridString(DataGridViewRow row, string key, string fallback)
    {
        var value = row.DataBoundItem?.GetType().GetProperties().FirstOrDefault(property => string.Equals(property.Name, key, StringComparison.OrdinalIgnoreCase))?.GetValue(row.DataBoundItem)
            ?? (row.DataGridView?.Columns.Contains(key) == true ? row.Cells[key].Value : null);
        var text = Convert.ToString(value, CultureInfo.InvariantCulture);
        return string.IsNullOrWhiteSpace(text) ? fallback : text!;
    }

    private static long ReadGridLong(DataGridViewRow row, string key, long fallback) =>
        long.TryParse(ReadGridString(row, key, string.Empty), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    private static void FillRoundedRect(Graphics graphics, Rectangle bounds, Color color)
    {
        using var brush = new SolidBrush(color);
        using var path = CustomerRoundedPanel.RoundedPath(bounds, bounds.Height / 2);
        graphics.FillPath(brush, path);
    }

    private static Panel CreateRailSection(string title, int height)
    {
        var section = new CustomerRoundedPanel { Width = 250, Height = height, BackColor = Color.White, Margin = new Padding(0, 0, 0, 10), CornerRadius = 4 };
        section.Controls.Add(new Label { Text = title, AutoSize = true, Location = new Point(12, 12), Font = new Font(AppUi.FontName, 10F, FontStyle.Bold), ForeColor = Color.FromArgb(39, 49, 68) });
        return section;
    }

    /// <summary>Uploads a company-member workbook for the chosen target customer, then closes the dialog.</summary>
    private async Task UploadCompanyMembersAsync(Form dialog, CustomerRow? target, string fileName)
    {
        if (target is null)
            return;
        try
        {
            await _api.UploadCustomerFileAsync(target.Id, CS74.s93(), fileName);
            dialog.DialogResult = DialogResult.OK;
        }
        catch (Exception ex)
        {
            MainForm.Message(CS74.s51(), ex.Message);
        }
    }

    /// <summary>Merges the selected rows: the first row is the target.</summary>
    private async Task ShowMergeDialogAsync(List<CustomerRow> rows)
    {
        using var dialog = new CustomerMergeDialog(_api, rows.Select(row => new CustomerMergeSourceItem(row.Id, row.ServiceNo, row.Name)).ToList());
        if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
            await QueryCustomersAsync();
    }

    /// <summary>The customers that can be claimed, searched by keyword, each claimed from its row.</summary>
    private sealed partial class CompanyLookupContext
    {
        public async Task LoadAsync()
        {
            try
            {
                Grid.DataSource = (await Page._api.GetClaimableCustomersAsync(Keyword.Text)).ToList();
            }
            catch (Exception ex)
            {
                MainForm.Message(baa.dvb.BeL(), ex.Message);
            }
        }

        public async void OnSearchClick(object? sender, EventArgs e) => await LoadAsync();

        public async void OnKeywordKeyDown(object? sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
                await LoadAsync();
        }

        public async void OnGridCellContentClick(object? sender, DataGridViewCellEventArgs e)
        {
            if (e.RowIndex < 0 || Grid.Columns[e.ColumnIndex] is not DataGridViewButtonColumn || Grid.Rows[e.RowIndex].DataBoundItem is not ClaimableCustomerRow row)
                return;
            if (MessageBox.Show(Dialog, baa.dvb.Bej() + row.Name + baa.dvb.atT(), baa.dvb.BeK(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;
            try
            {
                await Page._api.ClaimCustomerAsync(row.Id);
                await LoadAsync();
                await Page.QueryCustomersAsync();
            }
            catch (Exception ex)
            {
                MainForm.Message(baa.dvb.Bek(), ex.Message);
            }
        }
    }
}
