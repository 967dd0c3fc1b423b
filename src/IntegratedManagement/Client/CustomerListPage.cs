/*
 * Declares the controls and state behind a customer list page: a keyword search box, six filter
 * combo boxes from one shared factory, a created-date range, a list grid and an actions grid,
 * paging controls, summary labels, side-rail panels, and the counters and flags for paging and
 * quick filters.
 */
using System.Text.Json;
using ExcelDataReader;

namespace IntegratedManagement.Client;

internal sealed partial class CustomerListPage : UserControl
{
    private readonly ClientApi _api;
    /// <summary>
    /// Rounded search box with a search icon, sized for the toolbar; its placeholder names what a
    /// keyword search covers.
    /// </summary>
    private readonly CustomerRoundedTextBox _keyword = new()
    {
        PlaceholderText = "搜索文案、ID、电话或备注",
        Width = 280,
        Height = 38,
        Padding = new Padding(16, 0, 16, 0),
        Radius = 12,
        Iconography = CustomerFieldIcon.Search
    };
    /// <summary>
    /// All six filter boxes come from the same FilterComboBox factory, so they share one style.
    /// </summary>
    private readonly ComboBox _level = FilterComboBox();
    private readonly ComboBox _bookkeeping = FilterComboBox();
    private readonly ComboBox _taxLevel = FilterComboBox();
    private readonly ComboBox _manager = FilterComboBox();
    private readonly ComboBox _industry = FilterComboBox();
    private readonly ComboBox _accountant = FilterComboBox();
    private readonly DateTimePicker _createdStart = new() { Width = 140, Format = DateTimePickerFormat.Short };
    private readonly DateTimePicker _createdEnd = new() { Width = 140, Format = DateTimePickerFormat.Short };
    private readonly DataGridView _grid = DataGridTheme.List();
    private readonly DataGridView _actions = DataGridTheme.List();
    private readonly ComboBox _pageSizeSelector;
    /// <summary>
    /// Nullable and not readonly, so it stays null until some later code assigns it.
    /// </summary>
    private Action? _fitCustomerLayout;
    private readonly Label _total = AppTheme.FormLabel("客户 0");
    private readonly Label[] _statValues;
    /// <summary>
    /// Starts as page 1 of 1, matching the initial _page of 1 below.
    /// </summary>
    private readonly Label _pageInfo = AppTheme.FormLabel("第 1 / 1 页");
    private readonly Button _previous;
    private readonly Button _next;
    private readonly CustomerStatusSummaryControl _railStatus = new();
    private readonly FlowLayoutPanel _railSources = new();
    private readonly Button _advancedFiltersButton;
    private readonly FlowLayoutPanel _advancedFilters;
    private readonly FlowLayoutPanel _railReminders = new();
    /// <summary>
    /// Page numbers start at 1 and each page holds 50 rows by default.
    /// </summary>
    private int _page = 1;
    private int _pageSize = 50;
    private long _totalCount;
    private bool _managerOptionsLoaded;
    private bool _filterNewThisMonth;
    private bool _filterDeal;
    private bool _filterActive;
    private bool _filterInactive;

    /// <summary>
    /// Readonly with no initializer, so only a constructor can set it; null means no customer was
    /// given.
    /// </summary>
    private readonly long? _initialCustomerId;
    private bool _initialCustomerOpened;
}
