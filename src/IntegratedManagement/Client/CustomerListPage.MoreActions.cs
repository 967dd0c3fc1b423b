/*
 * Holds the customer page's extra actions, each a modal dialog or message box that calls back into
 * the page's paging and loading. Batch upload and company lookup build their forms in code and
 * dispose of them in finally blocks. Lookup passes its controls to a CompanyLookupContext so its
 * event handlers can reach them. Search, batch upload and status sync end by reloading the grid
 * through LoadDataAsync, with search and upload first resetting _page to 1.
 */
using System.Text.Json;

namespace IntegratedManagement.Client;

internal sealed partial class CustomerListPage : UserControl
{
    private async System.Threading.Tasks.Task ShowBatchUploadDialogAsync(List<CustomerRow> rows)
    {
        // The dialog is created before the try so that the finally block can always dispose of it,
        // including when the user cancels.
        var dialog = new Form { Text = "批量上传公司成员", Width = 520, Height = 230, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Color.White };
        try
        {
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(22), ColumnCount = 2, RowCount = 2 };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
            // The combo is bound directly to the passed rows, so its choices are exactly the
            // loaded customer rows, shown by company name.
            var primary = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = nameof(CustomerRow.公司名称), DataSource = rows };
            root.Controls.Add(new Label { Text = "主列目标", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0);
            root.Controls.Add(primary, 1, 0);
            root.Controls.Add(new Label { Text = $"公司名称按首行指定列匹配；系统已加载 {rows.Count} 行公司现有客户信息并自动更正来源人员。", AutoSize = true, MaximumSize = new Size(340, 60), ForeColor = Color.FromArgb(180, 83, 9) }, 1, 1);
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
            var save = new Button { Text = "开始上传", Width = 96, Height = 32, BackColor = Color.FromArgb(185, 28, 28), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            var cancel = new Button { Text = "取消", Width = 76, Height = 32, DialogResult = DialogResult.Cancel };
            // The save button sets no DialogResult, so clicking it does not close the dialog by
            // itself. The upload is started without being awaited, and it receives the dialog and
            // the selected row. SelectedItem is cast with as, so it can arrive as null.
            save.Click += delegate
            {
                var picker = new OpenFileDialog { Filter = "Excel 工作簿|*.xlsx", Title = "选择批量公司成员文件" };
                if (picker.ShowDialog(dialog) != DialogResult.OK) return;
                _ = UploadCompanyMembersAsync(dialog, primary.SelectedItem as CustomerRow, picker.FileName);
            };
            bottom.Controls.AddRange([save, cancel]);
            dialog.Controls.Add(root);
            // WinForms docks the last-added control first, so bottom claims the bottom strip and
            // the Fill panel takes what remains.
            dialog.Controls.Add(bottom);
            // Paging is reset and data reloaded only when the dialog closes with OK, which neither
            // button here sets. Cancel or closing the window skips the reload.
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            _page = 1;
            await LoadDataAsync();
        }
        finally
        {
            dialog.Dispose();
        }
    }

    private async System.Threading.Tasks.Task MergeSelectedRowsAsync()
    {
        // Only selected grid rows whose bound item is a CustomerRow are kept; any other bound
        // items are dropped by OfType.
        var rows = _grid.SelectedRows.Cast<DataGridViewRow>().Select(row => row.DataBoundItem).OfType<CustomerRow>().ToList();
        if (rows.Count < 2)
        {
            MessageBox.Show(this, "请至少选择两行客户信息；第一行作为目标数据，其余行只用于补齐联系人。");
            return;
        }
        await ShowMergeDialogAsync(rows);
    }

    /// <summary>
    /// Resetting to page 1 keeps new search results from opening on a page number left over from an
    /// earlier result set.
    /// </summary>
    private async System.Threading.Tasks.Task SearchAsync()
    {
        _page = 1;
        await LoadDataAsync();
    }

    private async System.Threading.Tasks.Task ShowCompanyLookupAsync()
    {
        // One context object shares the dialog and its controls with the handlers wired below.
        // Keyword and Grid are assigned before any handler is attached.
        var lookup = new CompanyLookupContext { Page = this, Dialog = new Form { Text = "", Width = 760, Height = 520, StartPosition = FormStartPosition.CenterParent, BackColor = Color.White } };
        try
        {
            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 50, Padding = new Padding(10), WrapContents = false };
            lookup.Keyword = new TextBox { Width = 280, PlaceholderText = "" };
            var search = new Button { Text = "", Width = 78, Height = 30 };
            top.Controls.AddRange([lookup.Keyword, search]);
            lookup.Grid = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoGenerateColumns = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect, BackgroundColor = Color.White, BorderStyle = BorderStyle.None };
            lookup.Grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(ClaimableCustomerRow.Name), HeaderText = "", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
            lookup.Grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(ClaimableCustomerRow.ContactName), HeaderText = "", Width = 110 });
            lookup.Grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(ClaimableCustomerRow.Contact), HeaderText = "", Width = 130 });
            lookup.Grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = nameof(ClaimableCustomerRow.CreatedAt), HeaderText = "", Width = 120 });
            lookup.Grid.Columns.Add(new DataGridViewButtonColumn { Name = "", HeaderText = "", Text = "", UseColumnTextForButtonValue = true, Width = 75 });
            search.Click += lookup.OnSearchClick;
            lookup.Keyword.KeyDown += lookup.OnKeywordKeyDown;
            lookup.Grid.CellContentClick += lookup.OnGridCellContentClick;
            lookup.Dialog.Controls.Add(lookup.Grid);
            // top is added after the grid so it docks first at the top, leaving the grid to fill
            // the rest.
            lookup.Dialog.Controls.Add(top);
            // The first load runs before ShowDialog, so the grid already has data when the modal
            // window appears.
            await lookup.LoadAsync();
            lookup.Dialog.ShowDialog(this);
        }
        finally
        {
            lookup.Dialog.Dispose();
        }
    }

    private async System.Threading.Tasks.Task SyncCompanyStatusAsync()
    {
        // If DataSource is not an IEnumerable of CustomerRow, this falls back to an empty list and
        // the user gets the "nothing to sync" message. Ids of zero or less are skipped.
        var ids = (_grid.DataSource as IEnumerable<CustomerRow> ?? Array.Empty<CustomerRow>())
            .Select(item => item.Id)
            .Where(id => id > 0)
            .ToArray();
        if (ids.Length == 0)
        {
            MessageBox.Show(this, "当前页没有可同步的客户。", "客户资格状态同步", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        var confirm = MessageBox.Show(
            this,
            $"将同步当前页 {ids.Length} 家公司是否有展会参与资格，结果会同步到公司信息表：\n\n• 是：A16 有展会参与资格\n• 否：A16 没有展会参与资格\n\n公众号链接资格保持不变。是否继续？",
            "客户资格状态同步",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        try
        {
            var items = await _api.SyncCustomerCompanyStatusBatchAsync(ids);
            var success = items.Count(item => item.Success);
            // At most five failures are listed, which keeps the message box short. For example, 10
            // results with 7 successes report 3 failures and list all 3.
            var errors = items
                .Where(item => !item.Success)
                .Take(5)
                .Select(item => $"#{item.Id}：{item.Message}")
                .ToArray();
            var summary = $"资格状态同步完成：{success} 家成功，失败 {items.Count - success} 家。";
            if (errors.Length > 0)
            {
                summary += Environment.NewLine + string.Join(Environment.NewLine, errors);
            }
            // A warning icon appears whenever any item failed. An empty result list counts as all
            // succeeded.
            MessageBox.Show(this, summary, "客户资格状态同步", MessageBoxButtons.OK, success == items.Count ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            await LoadDataAsync();
        }
        catch (Exception ex)
        {
            // Any exception from the sync call or the reload is shown as a message rather than
            // thrown out of the handler.
            MainForm.Message("客户资格状态同步", ex.Message);
        }
    }

    private sealed partial class CompanyLookupContext
    {
        /// <summary>
        /// Each field is set in ShowCompanyLookupAsync before the dialog is shown; null! only
        /// silences nullable warnings until then.
        /// </summary>
        public CustomerListPage Page = null!;
        public Form Dialog = null!;
        public TextBox Keyword = null!;
        public DataGridView Grid = null!;
    }
}
