/*
 * Loads one page of receivables from the API using the current filter controls, then rebuilds the
 * grid, the filter dropdowns, the metric and summary labels and the paging buttons from that
 * response. SearchAsync resets the filters to their first entries, the current month and page 1
 * before reloading. ShowStatementAsync waits for the shared customer list task, matches the chosen
 * row's company to a customer or builds one from the row, and loads that customer's statement
 * preview into the entry and history grids. Errors are caught and shown through MainForm.Message.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Text.Json;
using System.Net.Http.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

internal sealed partial class FinanceReceivablesPage : UserControl
{
    public async Task LoadDataAsync()
    {
        try
        {
            // Without a checked start date, the month is sent as "yyyy-MM" and the end defaults to
            // the month's last day, so a February in a leap year ends on day 29. Each overdue flag
            // is true when either the dropdown or the active tab selects it.
            ReceivablePage data = await _api.GetReceivablesAsync(_page, _limit, _keyword.Text, (_customer.SelectedItem as Option)?.Value, (_business.SelectedItem as Option)?.Value,
                OptionalId(_responsible), _data.CanFilterEmployee ? OptionalId(_agent) : null, Status(), (_overdueStatus.SelectedItem as Option)?.Value == "已逾期" || _activeTab == "已逾期", (_overdueStatus.SelectedItem as Option)?.Value == "未逾期" || _activeTab == "未逾期",
                _startDate.Checked ? _startDate.Value.ToString("yyyy-MM-dd") : _month.Value.ToString("yyyy-MM"),
                _endDate.Checked ? _endDate.Value.ToString("yyyy-MM-dd") : new DateTime(_month.Value.Year, _month.Value.Month, DateTime.DaysInMonth(_month.Value.Year, _month.Value.Month)).ToString("yyyy-MM-dd"),
                (_sort.SelectedItem as Option)?.Value ?? "updated_at");
            _data = data;
            _rowCount = _data.Total;
            // The grid is unbound first so it binds the new list from scratch.
            _grid.DataSource = null;
            _grid.DataSource = _data.List;
            // Customer and business choices come only from the rows on this page, deduplicated
            // ignoring case and sorted by current culture.
            Fill(_customer, "全部客户", _data.List.Select(x => x.CompanyName).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(x => x, StringComparer.CurrentCulture));
            Fill(_business, "全部业务", _data.List.Select(x => x.BusinessType).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(x => x, StringComparer.CurrentCulture));
            Fill(_responsible, "全部负责人", _data.EmployeeOptions.Select(x => new Option(x.Name, x.Id.ToString())));
            Fill(_agent, "全部经办人", _data.AgentOptions.Select(x => new Option(x.Name, x.Id.ToString())));
            // The responsible filter is hidden when the server returns no employees, and the extra
            // filters need both permission and agent options.
            _responsible.Visible = _data.EmployeeOptions.Count > 0;
            _moreFilters.Visible = _data.CanFilterEmployee && _data.AgentOptions.Count > 0;
            _metricLabels[0].Text = $"¥{_data.TotalAmount:N2}";
            _metricLabels[1].Text = $"¥{_data.OutstandingAmount:N2}";
            _metricLabels[2].Text = $"¥{_data.OverdueAmount:N2}";
            _metricLabels[3].Text = $"¥{_data.ReceivedAmount:N2}";
            _metricLabels[4].Text = $"{_data.ReceiptRate:N2}%";
            _summaryLabels[0].Text = $"{_rowCount:N0} 条";
            _summaryLabels[1].Text = $"¥{_data.TotalAmount:N2}";
            _summaryLabels[2].Text = $"¥{_data.ReceivedAmount:N2}";
            _summaryLabels[3].Text = $"¥{_data.OutstandingAmount:N2}";
            _summaryLabels[4].Text = $"¥{_data.OverdueAmount:N2}";
            _total.Text = $"共 {_rowCount:N0} 条";
            _pageText.Text = $"第 {_page} 页";
            _prev.Enabled = _page > 1;
            // Next stays enabled while rows remain beyond this page: page 2 with limit 20 and
            // total 45 gives 40 < 45, but total 40 disables it.
            _next.Enabled = _page * _limit < _rowCount;
            _grid.ClearSelection();
        }
        catch (Exception ex)
        {
            MainForm.Message("加载失败", ex.Message);
        }
    }

    private async Task SearchAsync()
    {
        // All filters go back to their first item and the date range to the current month, so this
        // acts as a full reset before loading page 1.
        _keyword.Clear();
        _customer.SelectedIndex = 0;
        _business.SelectedIndex = 0;
        _responsible.SelectedIndex = 0;
        _agent.SelectedIndex = 0;
        _status.SelectedIndex = 0;
        _overdueStatus.SelectedIndex = 0;
        _receiptStatus.SelectedIndex = 0;
        _startDate.Checked = false;
        _endDate.Checked = false;
        _sort.SelectedIndex = 0;
        _month.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        _activeTab = "全部";
        _page = 1;
        ReloadRecentCustomers();
        await LoadDataAsync();
    }

    private async Task ShowStatementAsync(ReceivableRow target)
    {
        IReadOnlyList<ReceivableCustomer>? customers = null;
        try
        {
            // If the shared customer task faulted, the error is shown and customers stays null, so
            // the lookup below falls back to the row.
            customers = await _customersTask;
        }
        catch (Exception ex)
        {
            MainForm.Message("操作失败", ex.Message.Length > 0 ? ex.Message : MainForm.RequestMessage);
        }
        // The match is an exact, culture-sensitive name comparison. Without a match, a customer is
        // built from the row with empty contact and phone and the row's balance.
        ReceivableCustomer? customer = customers?.FirstOrDefault(x => string.Equals(x.CustomerName, target.CompanyName, StringComparison.CurrentCulture))
            ?? new ReceivableCustomer(target.CompanyName, target.CustomerId, "", "", target.Balance);
        // The third export item is relabelled with the chosen balance only when the menu has at
        // least three items.
        if (_exportMenu.Items.Count > 2)
        {
            _exportMenu.Items[2].Text = $"导出选中款项（¥{target.Balance:N2}）。";
        }
        try
        {
            await LoadStatementAsync(customer);
        }
        catch (Exception ex)
        {
            MainForm.Message("操作失败", ex.Message.Length > 0 ? ex.Message : MainForm.RequestMessage);
        }

        async Task LoadStatementAsync(ReceivableCustomer? customer)
        {
            // Previous statement state is cleared before any request so an old statement is not
            // shown while loading or after an early return.
            _selectedCustomer = customer;
            _activeStatement = null;
            _entryGrid.Columns[0].Visible = true;
            _currentGrid.DataSource = null;
            _currentMeta.Text = "";
            _statusLine.Text = "正在加载往来记录。";
            // Without a customer id there is nothing to request, so the view shows a placeholder
            // and empty grids.
            if (customer?.CustomerId is not long customerId)
            {
                _heading.Text = "选择客户后加载往来";
                _entryGrid.DataSource = null;
                _historyGrid.DataSource = null;
                _summary.Text = $"生成 {DateTime.Today:yyyy-MM-dd}";
                SelectRelatedTab();
                return;
            }
            ReceivableStatementPreview? preview = await _api.GetReceivableStatementPreviewAsync(customerId);
            // A null preview leaves the cleared state in place.
            if (preview is not null)
            {
                _heading.Text = preview.Customer.CustomerName;
                _summary.Text = $"生成 {DateTime.Today:yyyy-MM-dd}  应收 ¥{preview.TotalAmount:N2}  实收 ¥{preview.ReceivedAmount:N2}  余额 ¥{preview.OutstandingAmount:N2}\r\n联系 {preview.Customer.ContactName}  电话 {preview.Customer.Phone}";
                _entryGrid.DataSource = null;
                _entryGrid.DataSource = preview.Entries;
                // Every entry row starts with its first-column checkbox ticked, so all entries
                // begin selected.
                foreach (DataGridViewRow row in _entryGrid.Rows)
                {
                    row.Cells[0].Value = true;
                }
                _historyGrid.DataSource = null;
                _historyGrid.DataSource = preview.History;
                SelectRelatedTab();
            }
        }
    }
}
