/*
 * Runs a WinForms page that lists receivable bills with filters, tabs, paging, a wide grid, and
 * dialogs for detail, reconciliation, unbinding and export. The constructor builds every control
 * first, then the Load handler fills the lookup lists and fetches the first page. Page number,
 * page size, active tab key and the current row list are shared by every handler; any action that
 * changes what is shown resets or adjusts them and then calls LoadDataAsync. Grid events map row
 * indexes straight into the loaded row list to open dialogs or navigate, and checked rows feed the
 * selection set used for unbinding.
 */
using System.Diagnostics;
using System.Runtime.Versioning;

namespace IntegratedManagement.Client;

internal sealed partial class FinanceReceivablesPage : UserControl
{
    /// <summary>
    /// Tab captions, paired by position with the keys array in BuildUi: the first caption goes with
    /// "customer" and the second with "bills".
    /// </summary>
    private readonly string[] _tabs = {
        "客户账单新增", "客户账单修改"
    };
    private readonly string _title;
    private readonly WorkApiClient _api;
    private readonly bool _readOnly;
    private readonly Func<string, Task> _navigate;
    private readonly string _activeTabKey;
    private readonly List<ReceivableTab> _tabList = new();
    private readonly Dictionary<string, ReceivableTab> _tabsByKey = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Key of the tab shown now; it is looked up in _tabsByKey when querying and resolving the
    /// business type, and the tab buttons overwrite it.
    /// </summary>
    private string _activeTab = "customer";
    private int _page = 1, _limit = 20, _rowCount = 0;
    private bool _hasNext = false;
    private List<ReceivableRow> _rows = new();
    /// <summary>
    /// Business ids of the checked grid rows. It is rebuilt on every selection pass and is the set
    /// sent when reconciliation is unbound.
    /// </summary>
    private readonly HashSet<long> _selectedIds = new();
    private List<string> _companyList = new();
    private List<string> _businessTypeList = new();
    private List<Option> _employeeList = new();
    private List<Option> _agentList = new();

    private Label _total = null!, _pageText = null!;
    private Button _allCheck = null!, _reconcileClear = null!, _search = null!, _reset = null!, _prev = null!, _next = null!, _setting = null!;
    private ComboBox _company = null!, _type = null!, _status = null!, _employee = null!, _agent = null!, _module = null!;
    private DateTimePicker _start = null!, _end = null!;
    private DataGridView _grid = null!;

    [SupportedOSPlatform("windows")]
    public FinanceReceivablesPage(string title, WorkApiClient api, bool readOnly, Func<string, Task> navigate, string activeTabKey = "customer")
    {
        _title = title;
        _api = api;
        _readOnly = readOnly;
        _navigate = navigate;
        _activeTabKey = activeTabKey;
        Dock = DockStyle.Fill;
        BackColor = ReferenceUi.PageBack;
        BuildUi();
        // The lookup load and the data load are separate steps, so a lookup failure is reported
        // and the page still tries to fetch its rows.
        Load += async (_, _) =>
        {
            try
            {
                await EnsureLookupsLoaded();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, "账单", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            await LoadDataAsync();
        };
    }

    [SupportedOSPlatform("windows")]
    private async Task LoadDataAsync()
    {
        // The footer and button state are refreshed together with the rows, so paging controls
        // always match the last successful response.
        try
        {
            var result = await LoadReceivablesAsync(CancellationToken.None);
            _rows = result.Rows;
            _rowCount = result.RowCount;
            _hasNext = result.HasNext;
            _total.Text = $"总数: {result.RowCount}条";
            _pageText.Text = "";
            // Previous is enabled only past page one; Next follows the server's HasNext flag
            // rather than a count computed here.
            _prev.Enabled = _page > 1;
            _next.Enabled = _hasNext;
            RefreshGrid();
        }
        catch (Exception ex)
        {
            // On failure the grid is emptied and the count is shown as zero, so stale rows from an
            // earlier page are not left on screen.
            _rows = new();
            RefreshGrid();
            _total.Text = "总数: 0条";
            _pageText.Text = "";
            MessageBox.Show(this, ex.Message, "账单", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    [SupportedOSPlatform("windows")]
    private async Task<ReceivableQueryResult> LoadReceivablesAsync(CancellationToken cancellationToken)
    {
        // Uses the tab registered under the active key, falling back to the first registered tab.
        // With no tabs, an empty result is returned and no request is made.
        ReceivableTab tab = _tabsByKey.TryGetValue(_activeTab, out var currentTab) ? currentTab : _tabList.FirstOrDefault();
        if (tab is null) return new ReceivableQueryResult(new(), 0, false);

        return await _api.GetReceivablesAsync(_page, _limit, tab.Config, cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    private async Task EnsureLookupsLoaded()
    {
        // Each list is filled only while it is empty, so repeated calls do not fetch again.
        // Companies and business types come from the currently loaded rows: they are distinct,
        // non-blank and sorted.
        if (_companyList.Count == 0)
            _companyList = _rows.Select(x => x.CompanyName).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x).ToList();
        if (_businessTypeList.Count == 0)
            _businessTypeList = _rows.Select(x => x.BusinessType).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x => x).ToList();
        if (_employeeList.Count == 0)
        {
            var employees = await _api.GetReceivableEmployeesAsync();
            _employeeList = employees.Select(x => new Option(x.Name, x.Id.ToString())).ToList();
            FillCombo(_employee, _employeeList, "请选择人员");
        }
        if (_agentList.Count == 0)
        {
            var agents = await _api.GetReceivableAgentsAsync();
            _agentList = agents.Select(x => new Option(x.Name, x.Id.ToString())).ToList();
            FillCombo(_agent, _agentList, "请选择童星登记人");
        }
        // The company and type combos and the active tab are applied only once at least one tab is
        // registered.
        if (_tabList.Count > 0)
        {
            FillCombo(_company, _companyList, "请选择签约公司");
            FillCombo(_type, _businessTypeList, "请选择业务类型");
            SetActiveTab(_activeTab);
        }
    }

    /// <summary>
    /// Event adapter that starts the async work without awaiting it, so exceptions inside
    /// HandleChangeAsync are not observed here.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private void HandleChange(object? sender, EventArgs e) => _ = HandleChangeAsync();

    [SupportedOSPlatform("windows")]
    private async Task HandleChangeAsync()
    {
        // The status choices depend on the module text: one label yields seven codes, and every
        // other label yields three. Paging restarts at page one before the reload.
        string platform = _module.Text == "剧星全剧星" ? "A,B,C,D,R,T,I" : "A,B,C";
        _status.Items.Clear();
        _status.Items.AddRange(platform.Split(',').ToArray());
        _status.SelectedIndex = -1;
        _page = 1;
        await LoadDataAsync();
    }
    private void HandleUpdateTotal(decimal msg, decimal bal, decimal cont)
    {
        // Shows the count of selected ids together with the three amounts, each formatted with two
        // decimals and group separators (for example 1234.5 becomes 1,234.50).
        _total.Text = $"总数: {_selectedIds.Count}条 | 总账单量：￥{msg.ToString("N2")} | 总余额:￥{bal.ToString("N2")} | 总合同:￥{cont.ToString("N2")}";
    }

    [SupportedOSPlatform("windows")]
    private void HandleLink(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex >= 0)
        {
            if (_rows[e.RowIndex] is ReceivableRow row)
            {
                // Builds the detail route by filling the first template from
                // ReferenceUi.FinanceReceivablesInfoPage with the row's AccountId and YwId, then
                // hands it to the navigation callback.
                string path = string.Format(ReferenceUi.FinanceReceivablesInfoPage[0], row.AccountId, row.YwId);
                _navigate(path);
            }
        }
    }

    [SupportedOSPlatform("windows")]
    private void HandleAction(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex >= 0)
        {
            if (_rows[e.RowIndex] is ReceivableRow row)
            {
                // Column index 27 opens the dialog in "extendable-info" mode; any other column
                // opens it in "created-info" mode.
                OpenExtendable(e.ColumnIndex == 27 ? "extendable-info" : "created-info", row);
            }
        }
    }

    [SupportedOSPlatform("windows")]
    private void OpenExtendable(string src, ReceivableRow row)
    {
        // When the source resolves to one of the two account list paths, the dialog receives
        // "account-bill" in place of the raw source. The dialog is modal and is disposed even if
        // ShowDialog throws.
        var dlg = new ReceivablesExtendableDialog(_api, IsReceivableExtendableUrl(src) ? "account-bill" : src, row.YwId.ToString(), row.Id.ToString(), ResolveBusinessTypeKey(), _readOnly);
        try
        {
            dlg.ShowDialog(FindForm());
        }
        finally
        {
            dlg.Dispose();
        }
    }

    /// <summary>
    /// Accepts either a plain URL or path, or one prefixed with "url:base64:" that holds URL-safe
    /// base64 text. Only the path part of an absolute URI is compared, without regard to case.
    /// </summary>
    private static bool IsReceivableExtendableUrl(string? src)
    {
        const string base64Prefix = "url:base64:";
        if (!string.IsNullOrWhiteSpace(src) && src.StartsWith(base64Prefix, StringComparison.OrdinalIgnoreCase))
        {
            // Converts the URL-safe alphabet back to standard base64 ('-' to '+', '_' to '/')
            // before decoding.
            string base64 = src[base64Prefix.Length..].Replace('-', '+').Replace('_', '/');
            // Restores the stripped '=' padding. For example, a length of 10 leaves a remainder of
            // 2, so two '=' are appended to reach 12. Invalid base64 still throws from
            // Convert.FromBase64String.
            int padding = base64.Length % 4;
            if (padding != 0) base64 = base64.PadRight(base64.Length + 4 - padding, '=');
            src = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(base64));
        }

        // A non-absolute source is compared as it is, and a null source becomes an empty string
        // that matches neither path.
        string value = Uri.TryCreate(src, UriKind.Absolute, out var uri) ? uri.AbsolutePath : src ?? "";
        return value.Contains("/jr/yjs/account_pay/list", StringComparison.OrdinalIgnoreCase)
            || value.Contains("/jr/yjs/account/list", StringComparison.OrdinalIgnoreCase);
    }

    private string ResolveBusinessTypeKey()
    {
        string tabKey = _tabsByKey.TryGetValue(_activeTab, out var tab) ? tab.BusinessType : _activeTab;
        string tabTitle = _tabsByKey.TryGetValue(_activeTab, out var activeTab) ? activeTab.Title : "";
        // The settlement check comes first, whether by key prefix or by a title containing the
        // settlement word, and it overrides any business type picked in the combo.
        if (_activeTab.StartsWith("settlement", StringComparison.OrdinalIgnoreCase)
            || tabTitle.Contains("结算", StringComparison.OrdinalIgnoreCase))
        {
            return "settlement";
        }

        // A type picked in the combo wins. A blank or placeholder choice normalizes to empty, and
        // then the active tab's BusinessType is used, or the raw tab key if the tab is not
        // registered.
        string businessType = NormalizeBusinessType(_type.SelectedItem as string);
        return string.IsNullOrWhiteSpace(businessType) ? tabKey : businessType;
    }

    private static string NormalizeBusinessType(string? value)
    {
        string text = value?.Trim() ?? "";
        // Maps known display labels to the codes the dialog expects. Placeholder, "all" and blank
        // entries map to empty, and any other text passes through trimmed.
        return text switch
        {
            "非全短剧" or "全短剧" => "1",
            "星视频" or "星视频（剪辑）" => "5",
            "龙马" => "3",
            "附件" => "locale",
            "" or "全部" or "请选择业务类型" => "",
            _ => text
        };
    }

    [SupportedOSPlatform("windows")]
    private void HandleReconcileAction(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0) return;

        // Column 8 holds the check code. For it, the code is read from the loaded row; for other
        // columns it is read from the row's "checkCode" cell, which must hold a boxed long or the
        // cast throws.
        long id = e.ColumnIndex == 8
            ? _rows[e.RowIndex].ReconCode
            : (long)_grid.Rows[e.RowIndex].Cells["checkCode"].Value!;

        // Runs without being awaited; DownLoadAsync catches and shows its own errors.
        _ = DownLoadAsync(id);
    }

    private async Task DownLoadAsync(long id)
    {
        try
        {
            var list = await _api.GetReconciliationAccountsAsync();
            using var dialog = new FinanceReconciliationDialog(_api, list, id);
            ToolStripComboBox account = null!;
            // Reads the dialog's non-public "_account" field by reflection. If the field is absent
            // or is not a ToolStripComboBox, no account is preselected.
            if (dialog.GetType().GetField("_account", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(dialog) is ToolStripComboBox a)
                account = a;
            // For a positive id, the account box is set to the ReconGroup of the first loaded row
            // with that check code, or to null if none matches.
            if (account != null && id > 0)
                account.SelectedItem = _rows.Find(r => r.ReconCode == id)?.ReconGroup;
            // The list is reloaded only when the dialog closes with OK.
            if (dialog.ShowDialog(FindForm()) == DialogResult.OK)
                await LoadDataAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "对账", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    [SupportedOSPlatform("windows")]
    private void OpenProtocol(Control owner)
    {
        var area = Screen.FromControl((Control?)FindForm() ?? this).WorkingArea;
        // Picks the menu anchor by which half of the screen the button sits in. On a screen whose
        // working area starts at 0 and is 1920 wide, a button left of x=960 drops its menu from
        // its left edge, and otherwise from its horizontal middle.
        if (owner.PointToScreen(Point.Empty).X < area.Left + area.Width / 2)
            (owner as Button)?.ContextMenuStrip?.Show(owner, new Point(0, owner.Height));
        else
            (owner as Button)?.ContextMenuStrip?.Show(owner, new Point(owner.Width / 2, owner.Height));
    }

    [SupportedOSPlatform("windows")]
    private void OpenReceivablesExportDialog()
    {
        var dlg = new ReceivablesExportDialog();
        try
        {
            if (dlg.ShowDialog(FindForm()) != DialogResult.OK) return;
            string[] selected = dlg.GetCheckedKeys();
            var filters = CollectFilters();
            // When several keys are checked, the first match wins in this order: reconciliation,
            // customer, payment or income, then the general export. Each build is awaited
            // synchronously on the calling thread.
            DownloadResult result = selected.Contains("reconciliation")
                ? _api.BuildReconciliationExportAsync(filters).GetAwaiter().GetResult()
                : selected.Contains("customer")
                    ? _api.BuildCustomerBillExportAsync(filters).GetAwaiter().GetResult()
                    : (selected.Contains("payment") || selected.Contains("income"))
                        ? _api.BuildReceivablesPaymentExportAsync(filters).GetAwaiter().GetResult()
                        : _api.BuildReceivablesExportAsync(filters).GetAwaiter().GetResult();
            string path = DownloadResultSupport.SavePrepared(result, _title);
            // The saved file is opened through the shell only if the dialog's open-after option
            // was set.
            if (dlg.OpenAfter) Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "导出", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            dlg.Dispose();
        }
    }

    [SupportedOSPlatform("windows")]
    private async Task OnGridSelectionChanged()
    {
        _reconcileClear.Enabled = false;
        _selectedIds.Clear();
        bool allSelected = false;
        foreach (DataGridViewRow row in _grid.Rows)
        {
            // Stops at the first row with no cells and reads column 0 as the row's check box
            // value.
            if (row.Cells.Count <= 0) break;
            if (row.DataBoundItem is ReceivableRow data && row.Cells[0].Value is bool isChecked && isChecked)
            {
                _selectedIds.Add(data.BusinessId);
                // Becomes true as soon as any single row is checked, so the toggle button reads
                // "cancel all" whenever at least one row is checked.
                allSelected = true;
            }
        }
        // Only the balance total is computed, as the sum of Balance over checked rows; the bill
        // and contract totals are passed as zero.
        HandleUpdateTotal(0L,
            _grid.Rows.OfType<DataGridViewRow>().Where(r => r.Cells[0].Value is bool b && b).Sum(r => r.DataBoundItem is ReceivableRow x ? x.Balance : 0m),
             0L);
        _allCheck.Text = allSelected ? "取消全选" : "全选";
        await Task.CompletedTask;
        _reconcileClear.Enabled = true;
    }

    [SupportedOSPlatform("windows")]
    private async Task ReconcileClearAsync()
    {
        _reconcileClear.Enabled = false;
        // This is the same set object as _selectedIds, so clearing it after a successful unbind
        // also empties the page's selection.
        var sel = _selectedIds;
        if (sel.Count == 0)
        {
            MessageBox.Show(this, "请选择需要解绑的数据", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
            _reconcileClear.Enabled = true;
            return;
        }
        try
        {
            // Sends "1" when the active tab is "reco-received" and "0" otherwise, along with the
            // selected ids as strings.
            await _api.UnlockReconciliationAsync(_activeTab == "reco-received" ? "1" : "0", sel.Select(x => x.ToString()));
            sel.Clear();
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "解绑", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _reconcileClear.Enabled = true;
        }
    }

    private void BuildUi()
    {
        // ===== 页面主体(无主标题行) =====
        var body = new Panel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, BackColor = Color.FromArgb(244, 247, 252), Padding = new Padding(8, 8, 8, 8) };
        body.Paint += (_, e) =>
        {
            using var pen = new Pen(Color.FromArgb(231, 235, 242));
            e.Graphics.DrawRectangle(pen, 0, 0, body.Width - 1, body.Height - 1);
        };

        // ===== 筛选区 =====
        var filters = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoScroll = true,
            WrapContents = true,
            FlowDirection = FlowDirection.LeftToRight,
            BackColor = Color.White,
            Padding = new Padding(8, 4, 0, 4)
        };

        var searchInput = new TextBox { Width = 120, BorderStyle = BorderStyle.FixedSingle };
        _company = Combo("请选择签约公司"); _type = Combo("请选择业务类型");
        _status = Combo("审核状态"); _employee = Combo("请选择负责人");
        _agent = Combo("请选择经纪人"); _module = Combo("账单类型");
        _start = Date(); _end = Date();
        _search = Btn("搜索"); _reset = Btn("重置");
        _prev = Btn("上一页"); _next = Btn("下一页");
        _reconcileClear = Button("解除对账对绑", async () => await ReconcileClearAsync());
        _allCheck = Btn("全选");

        var line1 = Row(
            Pair("关键词", searchInput), Pair("签约公司", _company), Pair("业务类型", _type),
            Pair("审核状态", _status), Pair("负责人", _employee), Pair("经纪人", _agent)
        );
        var line2 = new FlowLayoutPanel
        {
            Width = ReferenceUi.ContentMinWidth,
            Height = 38,
            AutoSize = false,
            FlowDirection = FlowDirection.LeftToRight,
            Padding = new Padding(8, 8, 0, 0)
        };
        line2.Controls.AddRange(new Control[] { _start, L("-"), _end, _module, _allCheck, _search, _reset, _prev, _next, _reconcileClear });
        filters.Controls.AddRange(new Control[] { line1, line2 });
        // Recomputes the filter height from its wrapped content using a 38-pixel row height
        // whenever the panel is resized.
        void ResizeFilters() => filters.Height = ReferenceUi.WrappedFlowHeight(filters, 38);
        filters.SizeChanged += (_, _) => ResizeFilters();

        filters.Controls.Add(Button("对账", async () =>
        {
            var accounts = await _api.GetFinanceAccountsAsync();
            using var dialog = new FinanceReconciliationDialog(_api, accounts);
            dialog.ShowDialog(FindForm());
        }));
        filters.Controls.Add(Button("客户账单", async () => await _navigate(ReferenceUi.FinanceReceivablesPage[0])));
        filters.Controls.Add(Button("新增账单", async () => await OpenBillEditorAsync(null)));
        filters.Controls.Add(Button("导出选中", () => Task.CompletedTask));

        string[] keys = { "customer", "bills" };
        var tabBar = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 38, FlowDirection = FlowDirection.LeftToRight, BackColor = Color.White };
        for (int i = 0; i < keys.Length; i++)
        {
            // Copies the loop counter so each click handler keeps its own tab index instead of
            // sharing the final value.
            int index = i;
            var tabButton = Btn(_tabs[index]);
            tabButton.Click += async (_, _) =>
            {
                _activeTab = keys[index];
                _page = 1;
                // Switching tabs resets paging to page one and applies that tab's columns before
                // the reload.
                ApplyActiveTabColumns();
                await LoadDataAsync();
            };
            tabBar.Controls.Add(tabButton);
        }
        body.Controls.Add(tabBar);
        body.Controls.Add(filters);

        // ===== 表格 =====
        var tableCard = Card();
        tableCard.Margin = new Padding(8);

        var titleBar = new Panel { Dock = DockStyle.Top, Height = (int)(ReferenceUi.TableHeadHeight * ReferenceUi.DpiScale), BackColor = Color.FromArgb(248, 250, 253) };
        titleBar.Paint += (_, e) =>
        {
            using var pen = new Pen(Color.FromArgb(231, 235, 242));
            e.Graphics.DrawLine(pen, 0, titleBar.Height - 1, titleBar.Width, titleBar.Height - 1);
        };
        titleBar.AddFlex(Button("导出账单", () => { OpenReceivablesExportDialog(); return Task.CompletedTask; }));
        titleBar.AddFlex(Button("刷新", async () => { _page = 1; await LoadDataAsync(); }));
        _total = new Label { AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, ForeColor = ReferenceUi.Muted };
        titleBar.AddEndFlex(_total, 16, 100);
        // Keeps the total label 100 pixels from the right edge of the title bar as it resizes.
        titleBar.Resize += (_, _) => _total.Left = titleBar.ClientSize.Width - 100;

        _grid = CreateGrid(new DataGridViewColumn[] {
            Column("公司名称", "company", 150), Column("客户姓名", "customer", 140), Column("账单编号", "billNo", 140),
            Column("类型", "billType", 110), Column("业务类型", "businessType", 110), Column("童星名称", "childName", 120),
            Column("账单量", "billAmount", 100), Column("已对账", "reconciled", 100), Column("核对码", "reconCode", 110),
            Column("负责人", "manager", 100), Column("招募人", "recruiter", 100), Column("自带团队人", "teamName", 120),
            Column("合同主体", "contractOrg", 140), Column("公司品牌", "brand", 110), Column("合同类型", "contractType", 110),
            Column("合同时间", "contractTime", 130), Column("合同订单号", "contractNo", 140), Column("合同金额", "contractAmount", 100),
            Column("审核时间", "auditTime", 145), Column("审核人员", "auditor", 120), Column("状态", "status", 100),
            Column("制作单价", "price", 100), Column("单次(秒)", "duration", 90), Column("视频时长", "videoDuration", 90),
            Column("整理费单价", "finishingPrice", 110), Column("整理尾数", "finishingTail", 105), Column("剪辑时长", "cutDuration", 90),
            Column("整理费", "finishingFee", 100), Column("经纪费单价", "agentPrice", 115), Column("经纪费尾数", "agentTail", 110),
            Column("经纪人", "agent", 100), Column("介绍人", "introducer", 100), Column("经纪费", "agentFee", 100),
            Column("普通费单价", "otherPrice", 112), Column("普通费尾数", "otherTail", 108), Column("其他费用", "otherFee", 105),
        });

        _grid.CellFormatting += (f, e) =>
        {
            if (e.RowIndex >= 0 && e.Value is decimal d)
                e.Value = $"￥{d:N2}";
        };

        _grid.CellFormatting += (_, e) =>
        {
            if (e.RowIndex >= 0 && e.Value is decimal d)
                e.Value = $"￥{d:N2}";
        };

        tableCard.Controls.Add(_grid);
        tableCard.Controls.Add(titleBar);

        // ===== 分页栏 =====
        var footer = new Panel { Dock = DockStyle.Bottom, Height = (int)(ReferenceUi.TableFooterHeight * ReferenceUi.DpiScale), BackColor = Color.FromArgb(248, 250, 253), Padding = new Padding(8, 0, 8, 0) };
        footer.Paint += (_, e) =>
        {
            using var pen = new Pen(Color.FromArgb(231, 235, 242));
            e.Graphics.DrawLine(pen, 0, 0, footer.Width, 0);
        };
        _pageText = new Label { AutoSize = true, Dock = DockStyle.Left, TextAlign = ContentAlignment.MiddleLeft, ForeColor = ReferenceUi.Muted, Text = "" };
        _prev.Width = 36; _next.Width = 36;

        var pageSize = new ComboBox
        {
            Width = ReferenceUi.Scale(80),
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            Margin = new Padding(0, 0, 0, 0)
        };
        foreach (var s in new[] { 10, 20, 30, 50, 100 }) pageSize.Items.Add(s);
        // Starts at the default page size of 20. A change reloads only when the size really
        // differs, and always returns to page one.
        pageSize.SelectedItem = _limit;
        pageSize.SelectedIndexChanged += async (_, _) =>
        {
            if (pageSize.SelectedItem is int size && size != _limit)
            {
                _limit = size;
                _page = 1;
                await LoadDataAsync();
            }
        };

        footer.Controls.Add(_pageText);

        // 控件放在右侧(Dock=Right 会反向排列,先加最右边)
        var right = new FlowLayoutPanel
        {
            Dock = DockStyle.Right,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            AutoSize = true,
            BackColor = Color.FromArgb(248, 250, 253),
            Padding = new Padding(0, 0, 0, 0),
            Margin = new Padding(0)
        };
        right.Controls.Add(_next);
        right.Controls.Add(_prev);
        right.Controls.Add(pageSize);
        _pageText.Dock = DockStyle.Left;
        footer.Controls.Add(right);

        // Lays out the paging controls from the right edge with 8-pixel gaps, and places the page
        // text 90 pixels left of the size box.
        footer.Resize += (_, _) =>
        {
            _next.Left = footer.ClientSize.Width - _next.Width;
            _prev.Left = _next.Left - _prev.Width - 8;
            pageSize.Left = _prev.Left - pageSize.Width - 8;
            _pageText.Left = pageSize.Left - 90;
            _pageText.Top = 9;
            pageSize.Top = 4;
        };

        // 事件绑定
        _page = 1; _limit = 20; _rowCount = 0;

        _search.Click += async (_, _) =>
        {
            _page = 1;
            await LoadDataAsync();
        };
        _reset.Click += (_, _) => ResetFilters();
        _prev.Click += async (_, _) =>
        {
            if (_page > 1) { _page--; await LoadDataAsync(); }
        };
        _next.Click += async (_, _) =>
        {
            // Advances only while rows remain past the current page. With a limit of 20 and 45
            // rows, page 2 moves on (40 < 45), but page 3 stops (60 is not below 45).
            if (_page * _limit < _rowCount) { _page++; await LoadDataAsync(); }
        };

        // 组装 Host
        Controls.Add(tableCard);
        // The fill card is added before the docked body and footer, so those take their top and
        // bottom edges and the card fills what is left.
        Controls.Add(body);
        Controls.Add(footer);
    }

    private void ResetFilters()
    {
        // Restores default dates and placeholder texts, sets the module to the normal bill type,
        // then reloads page one without awaiting it.
        SetReceivablesDefaultDates(_start, _end);
        _company.Text = ReferenceUi.Reset;
        _type.Text = ReferenceUi.Reset;
        _status.Text = ReferenceUi.Reset;
        _employee.Text = ReferenceUi.Reset;
        _agent.Text = ReferenceUi.Reset;
        _module.Text = "普通账单";
        _page = 1;
        _ = LoadDataAsync();
    }

    private static Panel Card()
    {
        var card = new Panel { Dock = DockStyle.Fill, BackColor = Color.White };
        card.Paint += (_, e) =>
        {
            using var pen = new Pen(Color.FromArgb(231, 235, 242));
            // Drawing to width and height minus one keeps the right and bottom border lines inside
            // the panel's client area.
            e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
        };
        return card;
    }
}
