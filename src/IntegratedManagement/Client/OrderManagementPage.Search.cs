/*
 * Holds part of the order management page: a contract editor that keeps a locked-down WebView2
 * preview in step with the contract text, a layout helper for metric cards, and factories that
 * build filter, tab, loading, search and approval handlers. Filter and tab handlers end in Search,
 * while SearchRows compares a version number so that only the newest query writes to the grid and
 * pager. The _binding flag is raised whenever code itself changes controls, so their change
 * handlers return early instead of starting extra searches. LoadOptions fills the filter lists and
 * permission-driven buttons, then runs the first query.
 */
using System.Drawing;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using OrderManagement;

namespace IntegratedManagement.Client;

internal sealed partial class OrderManagementPage : UserControl
{
    #region 合同生成
    sealed class ContractEditor
    {
        public string? html;
        public TextBox content = null!;
        public bool previewReady;
        public WebView2? preview;
        public ComboBox template = null!;
        public OrderActionDialog dialog = null!;
        public ExpenseDateFilter day = null!;
        public OrderManagementPage page = null!;
        public OrderItem order = null!;
        public TextBox remark = null!;

        internal void UpdatePreview()
        {
            html = content.Text;
            // The text is stored even before the preview is ready; once InitializePreview sets
            // previewReady it calls UpdatePreview again, so edits made while WebView2 was loading
            // still show.
            if (!previewReady || preview == null || preview.IsDisposed) return;
            preview.NavigateToString(texts.BrandMark + html);
        }

        internal void TemplateChanged(object? _, EventArgs __)
        {
            if (template.SelectedItem is not OrderTemplate item) return;
            content.Text = item.Content;
            UpdatePreview();
        }

        internal void ContentChanged(object? _, EventArgs __) => UpdatePreview();

        internal async void InitializePreview(object? _, EventArgs __)
        {
            try
            {
                if (preview == null) return;
                await preview.EnsureCoreWebView2Async(null, null);
                // The dialog may be closed while initialization is awaited, so stop before
                // touching CoreWebView2 on a disposed control.
                if (preview.IsDisposed) return;
                preview.CoreWebView2.Settings.IsScriptEnabled = false;
                preview.CoreWebView2.NewWindowRequested += (_, args) => args.Handled = true;
                // Navigation is cancelled unless the URI starts with the preview address (ignoring
                // case) or equals the blank address, so links inside contract HTML cannot move the
                // preview elsewhere.
                preview.CoreWebView2.NavigationStarting += (_, args) =>
                    args.Cancel = !args.Uri.StartsWith(texts.PreviewAddress, StringComparison.OrdinalIgnoreCase) && args.Uri != texts.PreviewBlankAddress;
                previewReady = true;
                UpdatePreview();
            }
            catch (Exception)
            {
                // On any initialization failure the preview field is hidden and the text box keeps
                // working.
                if (preview != null && !preview.IsDisposed) dialog.FieldVisible(preview, false);
            }
        }

        internal async Task<bool> GenerateContract()
        {
            var selected = template.SelectedItem as OrderTemplate;
            // Returns true only after the API call completes; a failed call propagates its
            // exception.
            if (selected == null || !day.Checked || string.IsNullOrWhiteSpace(content.Text)) throw new ArgumentException(texts.ContractIncomplete);
            await page._api.GenerateOrderContractAsync(order.Id, new(selected.Id, content.Text, DateOnly.FromDateTime(day.Value), remark.Text.Trim()));
            return true;
        }
    }
    #endregion

    #region 统计卡片
    sealed class MetricCardLayout
    {
        public Control icon = null!;
        public CustomerRoundedPanel card = null!;
        public Label value = null!;

        internal void Arrange()
        {
            icon.Visible = card.ClientSize.Width >= 155;
            // Example: card width 200, icon width 32 gives icon x = 152 and value width 200 - 32 -
            // 42 = 126; below 155 px the icon is hidden.
            icon.Location = new Point(Math.Max(12, card.ClientSize.Width - icon.Width - 16), 14);
            value.Width = Math.Max(0, card.ClientSize.Width - icon.Width - 42);
        }

        internal void Resized(object? _, EventArgs __) => Arrange();
    }
    #endregion

    #region 筛选事件
    EventHandler FilterChanged(ComboBox input) => async (_, _) =>
    {
        if (_binding) return;
        // Picking a status resets the tab to All so the tab and the status box do not both filter.
        if (input == _status)
        {
            _activeTab = texts.All;
            DrawTabs();
        }
        await Search();
    };

    EventHandler TabClick((string key, string text) tab) => async (_, _) =>
    {
        // The status box is reset under _binding so FilterChanged does not search; the tab is then
        // set and one search runs.
        _binding = true;
        _status.SelectedIndex = 0;
        _binding = false;
        _activeTab = tab.key;
        await Search();
    };

    /// <summary>
    /// Adds the cell box origin to the cell-relative mouse position before testing it against each
    /// item's bounds.
    /// </summary>
    static Func<(string key, Rectangle bounds), bool> HitTest(Rectangle box, DataGridViewCellMouseEventArgs e) =>
        item => item.bounds.Contains(box.Left + e.X, box.Top + e.Y);

    static Func<OrderOption, bool> HasId(long? id) => x => x.Id == id;

    static Func<OrderOption, bool> ChildOf(long? parent) => x => parent.HasValue && x.ParentId == parent;
    #endregion

    #region 生命周期
    Func<Task> LoadOptions(Func<Task>? detailOpened) => async () =>
    {
        _options = await _api.GetOrderOptionsAsync();
        if (IsDisposed) return;
        _binding = true;
        Fill(_sales, texts.AllSales, _options.Sales);
        Fill(_agents, texts.AllAgents, _options.Agents);
        // Subjects with no parent or parent 0 count as top-level.
        Fill(_parent, texts.SubjectCategory, _options.Subjects.Where(x => !x.ParentId.HasValue || x.ParentId == 0));
        BuildChildRows();
        _agents.Parent!.Visible = _options.Agents.Count > 0; _add.Visible = _import.Visible = _options.CanManage; _review.Visible = _options.CanApprove;
        _binding = false;
        UpdateFilterLayout();
        UpdateToolbar();
        await Query();
        // An initial order code above zero opens that order's detail after the first query.
        if (_initialOrder is { } code && code > 0 && !IsDisposed) await ShowDetail(_initialOrder.Value, 0, detailOpened);
    };
    #endregion

    #region 方法区
    Func<Task> SearchRows(int version) => async () =>
    {
        if (_from.Checked && _to.Checked && _from.Value > _to.Value) throw new ArgumentException(texts.InvalidDateRange);
        // A non-empty active tab overrides the status box; otherwise the selected status key is
        // used, falling back to All.
        var result = await _api.SearchOrdersAsync(_page, _size, _keyword.Text, _activeTab.Length > 0 ? _activeTab : (_status.SelectedItem as StatusOption)?.Key ?? texts.All, Fill(_sales), Fill(_agents), Fill(_parent), Fill(_subject), Fill(_from), Fill(_to));
        // If a newer query raised _queryVersion during the await, this result is discarded.
        if (IsDisposed || version != _queryVersion) return;
        _page = result.Page;
        _rows = result.Rows;
        _selection.Clear();
        _grid.DataSource = _rows;
        // Example: header 30, row height 25, 5 rows gives 30 + 125 + 18 = 173; fewer than 2 rows
        // still reserve 2.
        _grid.Height = _grid.ColumnHeadersHeight + Math.Max(2, _rows.Count) * _grid.RowTemplate.Height + 18;
        _grid.ClearSelection();
        _binding = true;
        _pager.Update(result.Total, _page, _size);
        _binding = false;
        Metrics(result.Metrics);
        RefreshView();
    };

    Func<Task> ChangeOrders(List<long> ids, bool approve) => async () =>
    {
        await _api.ChangeOrdersAsync(ids, approve);
        // After approving one order whose detail is open, that detail is reloaded; otherwise the
        // detail is closed before requerying.
        if (approve && _detailHost.Visible && ids.Count == 1) await ShowDetail(ids[0], 0, null);
        else CloseDetail();
        await Query();
    };
    #endregion
}
