/*
 * Lists invoicing tasks a page at a time, filtered by a keyword and by a status taken from a fixed
 * table. Search loads page 1, the pager loads the page it moves to, and the public LoadDataAsync
 * reloads the pager's current page. Double-clicking a row fetches that task again and shows it in
 * a modal detail, where any task not marked done can be retried; a successful retry closes the
 * detail and reloads the list. The new-task dialog sends the lines' text to the server for a
 * preview of lines and total, creates the task only from non-blank text, and reloads the list once
 * the dialog closes.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

/// <summary>
/// Invoice management: the invoicing tasks with their keyword and status filters, a task's detail
/// (where it is retried), and a new task from the invoice lines' text, previewed before it is made.
/// </summary>
internal sealed class InvoiceManagementPage : UserControl
{
    /// <summary>
    /// The combo lists these labels in this order, so its SelectedIndex indexes this array; the
    /// first entry's empty value stands for no status filter.
    /// </summary>
    private static readonly (string Label, string Value)[] Statuses =
        [(MoneyTexts.AllStatuses, ""), (MoneyTexts.Pending, "pending"), (MoneyTexts.InvoiceDone, "done"), (MoneyTexts.InvoiceFailed, "failed")];

    private readonly ClientApi _api;
    private readonly TextBox _keyword = new() { Width = 220, PlaceholderText = MoneyTexts.InvoiceKeyword };
    private readonly ComboBox _status = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
    private readonly DataGridView _grid = new();
    private readonly ReferencePager _pager = new();
    private InvoiceTaskPage _data = new();

    public InvoiceManagementPage(ClientApi api)
    {
        _api = api;
        BackColor = Color.FromArgb(245, 247, 251);
        // Items are added in the order of Statuses so that the index read back in LoadDataAsync
        // maps to the matching value.
        _status.Items.AddRange(Statuses.Select(item => (object)item.Label).ToArray());
        _status.SelectedIndex = 0;
        var search = ReferenceUi.Button(MoneyTexts.Search, true, 77);
        // A search always restarts at page 1, because a narrower filter may have fewer pages than
        // the page now shown.
        search.Click += async (_, _) => await LoadDataAsync(1);
        var create = ReferenceUi.Button(MoneyTexts.NewInvoice, false, 100);
        create.Click += async (_, _) => await CreateAsync();
        var filters = ReferenceUi.Flow(45);
        filters.Controls.AddRange([_keyword, _status, search, create]);
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        // With generation off, only the seven columns added below appear, each bound to a task
        // property by name.
        _grid.AutoGenerateColumns = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.BackgroundColor = Color.White;
        foreach (var (property, header) in new[] { (nameof(InvoiceTask.BuyerName), MoneyTexts.Customer), (nameof(InvoiceTask.OrderNo), MoneyTexts.Order), (nameof(InvoiceTask.TotalAmount), MoneyTexts.Amount), (nameof(InvoiceTask.Status), MoneyTexts.Status), (nameof(InvoiceTask.InvoiceNumber), MoneyTexts.InvoiceNumber), (nameof(InvoiceTask.InvoiceDate), MoneyTexts.InvoiceDate), (nameof(InvoiceTask.CreatedAt), MoneyTexts.CreatedAt) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = property, HeaderText = header, SortMode = DataGridViewColumnSortMode.NotSortable });
        // RowIndex is -1 for a header double-click, which opens nothing.
        _grid.CellDoubleClick += async (_, e) => { if (e.RowIndex >= 0 && _grid.Rows[e.RowIndex].DataBoundItem is InvoiceTask task) await OpenTaskAsync(task.Id); };
        _pager.Changed += async (page, _) => await LoadDataAsync(page);
        Controls.Add(_grid);
        Controls.Add(_pager);
        Controls.Add(filters);
    }

    /// <summary>
    /// Keeps the pager's current page, so a reload after a retry or a new task stays where the user
    /// was.
    /// </summary>
    public Task LoadDataAsync() => LoadDataAsync(_pager.Page);

    private async Task LoadDataAsync(int page)
    {
        try
        {
            // Math.Max maps an index of -1 (nothing selected) to the first entry; its empty value
            // is then sent as null, so the server gets no status filter.
            var status = Statuses[Math.Max(0, _status.SelectedIndex)].Value;
            _data = await _api.GetInvoiceTasksAsync(page, _pager.Limit, status.Length == 0 ? null : status, _keyword.Text.Trim());
            // Clearing the binding first makes the grid rebind to the new list.
            _grid.DataSource = null;
            _grid.DataSource = _data.Items;
            // On a failed load this line is not reached, so the grid and pager keep showing the
            // previous page.
            _pager.Update(_data.Total, page, _pager.Limit);
        }
        catch (Exception ex)
        {
            MainForm.Message(MoneyTexts.InvoiceManagement, ex.Message);
        }
    }

    /// <summary>A task's detail with its invoice lines' text; a task not yet done can be retried.</summary>
    private async Task OpenTaskAsync(long id)
    {
        InvoiceTask? task;
        // The task is fetched again rather than taken from the grid row, so the detail shows the
        // server's current state.
        try { task = await _api.GetInvoiceTaskAsync(id); }
        catch (Exception ex) { MainForm.Message(MoneyTexts.InvoiceDetail, ex.Message); return; }
        if (task is null)
        {
            MainForm.Message(MoneyTexts.InvoiceDetail, MoneyTexts.NotFound);
            return;
        }
        using var form = new Form { Text = MoneyTexts.InvoiceDetail, Width = 640, Height = 480, StartPosition = FormStartPosition.CenterParent, BackColor = Color.White };
        // Four columns hold the label and value pairs two to a row, filled left to right in the
        // order below.
        var fields = new TableLayoutPanel { Dock = DockStyle.Top, Height = 130, ColumnCount = 4, Padding = new Padding(12) };
        foreach (var (label, value) in new[] { (MoneyTexts.Customer, task.BuyerName), (MoneyTexts.Order, task.OrderNo), (MoneyTexts.Amount, task.TotalAmount.ToString("N2")), (MoneyTexts.Status, task.Status), (MoneyTexts.InvoiceNumber, task.InvoiceNumber), (MoneyTexts.InvoiceDate, task.InvoiceDate), (MoneyTexts.CreatedAt, task.CreatedAt) })
        {
            fields.Controls.Add(ReferenceUi.Text(label, 9f, false, ReferenceUi.Muted));
            fields.Controls.Add(ReferenceUi.Text(value ?? "", 9f, true));
        }
        var text = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Text = task.RawText };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        // Any status other than "done", including pending and failed, gets the retry button.
        if (task.Status != "done")
        {
            var retry = ReferenceUi.Button(MoneyTexts.Retry, true, 90);
            retry.Click += async (_, _) =>
            {
                try { await _api.RetryInvoiceTaskAsync(task.Id); }
                catch (Exception ex) { MainForm.Message(MoneyTexts.Retry, ex.Message); return; }
                // The detail closes only after a successful retry; a failure leaves it open so the
                // user can try again.
                form.Close();
                await LoadDataAsync();
            };
            actions.Controls.Add(retry);
        }
        // Docking runs from the last added: the fields take the top, the actions the bottom, and
        // the raw text fills what remains.
        form.Controls.Add(text);
        form.Controls.Add(actions);
        form.Controls.Add(fields);
        form.ShowDialog(FindForm());
    }

    /// <summary>A new task: the buyer, the order and the lines' text ("name quantity price" a line), previewed, then made.</summary>
    private async Task CreateAsync()
    {
        using var form = new Form { Text = MoneyTexts.NewInvoice, Width = 720, Height = 560, StartPosition = FormStartPosition.CenterParent, BackColor = Color.White };
        var company = new TextBox { Width = 240, PlaceholderText = MoneyTexts.Customer };
        var order = new TextBox { Width = 160, PlaceholderText = MoneyTexts.Order };
        var top = ReferenceUi.Flow(42);
        top.Controls.AddRange([company, order]);
        var raw = new TextBox { Dock = DockStyle.Top, Height = 160, Multiline = true, ScrollBars = ScrollBars.Vertical };
        var lines = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White };
        var total = ReferenceUi.Text("", 10f, true);
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var create = ReferenceUi.Button(MoneyTexts.CreateInvoice, true, 90);
        var preview = ReferenceUi.Button(MoneyTexts.Preview, false, 90);
        actions.Controls.AddRange([create, preview, total]);
        preview.Click += async (_, _) =>
        {
            try
            {
                // Only the text and the buyer go to the preview, not the order; a null result
                // clears the lines and shows a total of 0.00.
                var result = await _api.PreviewInvoiceAsync(raw.Text, company.Text);
                lines.DataSource = result?.Items;
                total.Text = $"{MoneyTexts.Amount} {result?.TotalAmount ?? 0:N2}";
            }
            catch (Exception ex) { MainForm.Message(MoneyTexts.Preview, ex.Message); }
        };
        create.Click += async (_, _) =>
        {
            // Only the text is required; a blank buyer or order is sent as it stands.
            if (string.IsNullOrWhiteSpace(raw.Text))
            {
                MessageBox.Show(form, MoneyTexts.InvoiceTextMissing, MoneyTexts.NewInvoice);
                return;
            }
            try { await _api.CreateInvoiceTaskAsync(raw.Text, company.Text, order.Text); }
            catch (Exception ex) { MainForm.Message(MoneyTexts.CreateInvoice, ex.Message); return; }
            // The form closes only on success; on failure it stays open with the input kept.
            form.Close();
        };
        form.Controls.Add(lines);
        form.Controls.Add(raw);
        form.Controls.Add(top);
        form.Controls.Add(actions);
        form.ShowDialog(FindForm());
        // The reload runs after the dialog closes, whether or not a task was created.
        await LoadDataAsync();
    }
}
