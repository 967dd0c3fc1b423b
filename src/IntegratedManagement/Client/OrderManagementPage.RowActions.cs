/*
 * Handles row-level order actions for the order grid. Clicks are routed by column, and by the
 * action button under the cursor, to viewing, editing or a context menu; header clicks on the
 * selection column toggle select-all. RowActions computes the button rectangles the click handler
 * hit-tests against. Approval and contract generation collect input in a dialog whose Submit
 * callback validates before calling _api, and they reload the order only when the dialog returns
 * OK. Batch review asks for confirmation before sending every selected id in one call.
 */
#nullable enable
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using ExcelDataReader;
using Microsoft.Web.WebView2.WinForms;

namespace IntegratedManagement.Client;

internal sealed partial class OrderManagementPage : UserControl
{
    /// <summary>
    /// Action labels (view, edit, approve, more) serve both as button captions in RowActions and as
    /// the values matched after a click.
    /// </summary>
    private const string ActionView = "查看";
    private const string ActionEdit = "编辑";
    private const string ActionApprove = "审核";
    private const string ActionMore = "更多";

    private async Task ApproveAsync(OrderManagement.OrderItem order)
    {
        using OrderActionDialog dialog = new("审批订单", "审批", 520, null);
        TextBox text = new()
        {
            Multiline = true,
            Height = 112,
            MaxLength = 248,
            ScrollBars = ScrollBars.Vertical
        };
        dialog.Field("审核备注", text, false, true);
        dialog.Submit = async () =>
        {
            // A trimmed remark over 240 characters returns false and shows a status message
            // without calling the API; otherwise the approval is sent and true is returned.
            string remark = text.Text.Trim();
            if (remark.Length > 240)
            {
                dialog.ReportStatus("审核备注不能超过 240 个汉字");
                return false;
            }
            await _api.ApproveOrderAsync(order.Id, comment: remark);
            return true;
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            await LoadPage(order.Id, 6);
    }

    private async Task ReloadFirstPageAsync()
    {
        // The page is reset before querying so the reload starts at page 1.
        _page = 1;
        await Query();
    }

    private async Task BatchReviewAsync(List<long> ids, bool approve)
    {
        // An empty selection returns without asking for confirmation or calling the API.
        if (ids.Count == 0)
            return;
        string action = approve ? ActionApprove : "驳回";
        if (MessageBox.Show(this, $"确认{action}已选中的 {ids.Count} 个订单么？", $"{action}确认", MessageBoxButtons.YesNo, approve ? MessageBoxIcon.Question : MessageBoxIcon.Warning) == DialogResult.Yes)
            await TryRunAsync(async () => await _api.BatchOrderAsync(ids, approve, comment: "管理员批量" + (approve ? "审核" : "驳回")));
    }

    private async Task OnGridCellMouseClickAsync(DataGridViewCellMouseEventArgs e)
    {
        if (e.Button != MouseButtons.Left || e.ColumnIndex < 0)
            return;
        // A header click on the "selected" column toggles select-all over selectable rows. For
        // example, with selectable ids {1,2,3} and selection {1,2}, the ids are added; clicking
        // again clears the whole selection.
        if (e.RowIndex < 0)
        {
            if (_grid.Columns[e.ColumnIndex].Name == "selected")
            {
                long[] ids = _rows.Where(CanSelect).Select(row => row.Id).ToArray();
                if (ids.All(_selection.Contains)) _selection.Clear();
                else _selection.UnionWith(ids);
                RefreshBatchState();
            }
            return;
        }
        if (_grid.Rows[e.RowIndex].DataBoundItem is not OrderManagement.OrderItem order)
            return;
        // When _batch does not match the value from baa.dvb.fH(), any row click only toggles that
        // row's selection.
        if (_batch != baa.dvb.fH())
        {
            ToggleSelection(order);
            return;
        }
        if (_grid.Columns[e.ColumnIndex].Name != "actions")
        {
            await LoadPage(order.Id, 0);
            return;
        }
        // Adding box.Left to e.X turns the cell-relative click into grid coordinates. Both
        // rectangle edges are inclusive, so a shared edge matches the earlier button. A click
        // outside every button yields a default tuple with a null Action, and nothing happens.
        Rectangle box = _grid.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, false);
        string? action = RowActions(order, box).FirstOrDefault(button => box.Left + e.X is var x && x >= button.Rect.Left && x <= button.Rect.Right).Action;
        if (action is ActionView or ActionApprove)
        {
            await LoadPage(order.Id, 0);
            return;
        }
        if (action == ActionEdit)
        {
            await EditOrderAsync(order);
            return;
        }
        if (action == ActionMore)
            Context(order, _grid, new Point(box.Left + e.X, box.Bottom), true);
    }

    private async Task GenerateContractAsync(OrderManagement.OrderItem order)
    {
        var templates = await _api.GetOrderContractTemplatesAsync(order.Id);
        if (!templates.Any()) throw new InvalidOperationException("你没有可用合同模板");
        using OrderActionDialog dialog = new("生成合同", "生成合同", 710, null);
        // Setting SelectedIndex at 141 after TemplateChanged is subscribed fires it, filling
        // content from the first template.
        var template = Combo(104);
        template.Items.AddRange(templates.Cast<object>().ToArray());
        // The expiry defaults to the parsed order date plus one year, or today plus one year when
        // parsing fails.
        var day = new ExpenseDateFilter
        {
            Checked = true,
            Value = DateTime.TryParse(order.OrderDate, out var orderDate)
                ? orderDate.AddYears(1)
                : DateTime.Today.AddYears(1),
            Height = 32
        };
        var content = new TextBox
        {
            Multiline = true,
            Height = 235,
            ScrollBars = ScrollBars.Vertical
        };
        var remark = new TextBox
        {
            Multiline = true,
            Height = 55,
            MaxLength = 500
        };
        WebView2? preview = null;
        if (OperatingSystem.IsWindowsVersionAtLeast(10))
        {
            preview = new WebView2 { Height = 205 };
        }

        string html = string.Empty;
        bool previewReady = false;
        // The editor fills the content from the chosen template and sends the contract.
        var editor = new ContractEditor { page = this, order = order, dialog = dialog, template = template, day = day, content = content, remark = remark, preview = preview };
        template.SelectedIndexChanged += editor.TemplateChanged;
        template.SelectedIndexChanged += (_, _) => dialog.ReportStatus("");
        content.Leave += (_, _) => dialog.Refresh();
        template.SelectedIndex = 0;
        dialog.Field("合同类型", template, true, true);
        dialog.Field("合同有效期至", day, true, true);
        dialog.Field("合同内容", content, true, true);
        if (preview != null) dialog.Field("合同文件", preview, false, true);
        dialog.Field("备注", remark, false, true);
        dialog.Shown += async (_, _) =>
        {
            if (preview == null || previewReady) return;
            await preview.EnsureCoreWebView2Async();
            previewReady = true;
            if (html.Length > 0) preview.NavigateToString(html);
        };
        // The checks short-circuit, so GenerateContract runs only when a template is chosen, the
        // expiry is after today and no later than one year from today, the content is not blank
        // and the trimmed remark is at most 500 characters. An order date more than a year old
        // gives a default expiry that fails this check.
        dialog.Submit = async () =>
            template.SelectedIndex >= 0 && day.Value > DateTime.Today &&
            day.Value <= DateTime.Today.AddYears(1) &&
            !string.IsNullOrWhiteSpace(content.Text) &&
            remark.Text.Trim().Length <= 500 && await editor.GenerateContract();
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        if (_detailHost.Visible) await LoadPage(order.Id, 1);
        else MessageBox.Show(this, "合同已生成。", "生成合同");
    }

    private async Task RefreshManagedAsync()
    {
        // Re-queries only when _options exists and CanManage is true.
        if (_options?.CanManage == true) await TryRunAsync(Query);
    }

    private async Task EditAsync(OrderManagement.OrderItem item)
    {
        if (_options == null || !item.CanEdit) return;
        await TryRunAsync(Query);
    }

    private IEnumerable<(string Action, Rectangle Rect)> RowActions(OrderManagement.OrderItem row, Rectangle box)
    {
        string[] actions = _compactGrid
            ? new[] { ActionView, ActionMore }
            : row.CanEdit
                ? new[] { ActionView, ActionEdit, ActionMore }
                : row.CanApprove
                    ? new[] { ActionView, ActionApprove, ActionMore }
                    : new[] { ActionView, ActionMore };
        // Each button is at most 45 pixels wide and the group is centred. For example, a cell at
        // left 100 and width 200 with three actions gives width 45, start 100 + (200 − 135) / 2 =
        // 132, and buttons at 132, 177 and 222.
        int width = Math.Min(45, box.Width / actions.Length);
        int left = box.Left + (box.Width - width * actions.Length) / 2;
        for (int index = 0; index < actions.Length; index++)
            yield return (actions[index], new Rectangle(left + index * width, box.Top, width, box.Height));
    }
}
