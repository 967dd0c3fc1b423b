/*
 * Lists payment applications a page at a time, filtered by keyword and status, with a totals line,
 * and lets the user batch approve the chosen rows or open one record in a modal detail form. The
 * constructor wires the search button, the pager and a row double-click to LoadDataAsync and
 * OpenRecordAsync. Each detail action returns a bool through RunAsync, which shows any exception
 * as a message and reports false. A true result closes the detail form and reloads the current
 * page. _data keeps the page last loaded.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

/// <summary>
/// Payment management (fund flow): the payment applications with their keyword and status
/// filters and totals, batch approval of the chosen rows, and a record's detail with its history
/// and attachments, where it is edited, cancelled, deleted, approved, rejected or paid as its
/// flags allow.
/// </summary>
internal sealed class PaymentManagementPage : UserControl
{
    /// <summary>
    /// The status combo is filled from these labels in this order, so its selected index picks the
    /// value sent. The first value is empty, and NullIfEmpty turns it into null, so "all statuses"
    /// sends no status filter.
    /// </summary>
    private static readonly (string Label, string Value)[] Statuses =
        [(MoneyTexts.AllStatuses, ""), (MoneyTexts.Pending, "pending"), (MoneyTexts.Approved, "approved"), (MoneyTexts.Rejected, "rejected"), (MoneyTexts.Cancelled, "cancelled"), (MoneyTexts.Paid, "paid")];

    private readonly ClientApi _api;
    private readonly TextBox _keyword = new() { Width = 220, PlaceholderText = MoneyTexts.PaymentKeyword };
    private readonly ComboBox _status = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
    private readonly DataGridView _grid = new();
    private readonly Label _summary = ReferenceUi.Text("", 9f, false, ReferenceUi.Muted);
    private readonly ReferencePager _pager = new();
    /// <summary>
    /// Replaced on each successful load; when a load fails the grid keeps showing the previous
    /// page.
    /// </summary>
    private PaymentApplicationPage _data = new();

    public PaymentManagementPage(ClientApi api)
    {
        _api = api;
        BackColor = Color.FromArgb(245, 247, 251);
        _status.Items.AddRange(Statuses.Select(item => (object)item.Label).ToArray());
        // Starting at index 0 makes the first load ask for all statuses; LoadDataAsync also clamps
        // an index of -1 to 0.
        _status.SelectedIndex = 0;
        var search = ReferenceUi.Button(MoneyTexts.Search, true, 77);
        // A new search restarts at page 1 so a narrower filter does not ask for a page past its
        // end.
        search.Click += async (_, _) => await LoadDataAsync(1);
        var batch = ReferenceUi.Button(MoneyTexts.BatchApprove, false, 100);
        batch.Click += async (_, _) => await BatchApproveAsync();
        var filters = ReferenceUi.Flow(45);
        filters.Controls.AddRange([_keyword, _status, search, batch, _summary]);
        _summary.Margin = new Padding(12, 8, 0, 0);
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // Full-row multi-select is what BatchApproveAsync reads through SelectedRows.
        _grid.MultiSelect = true;
        // With column generation off, only the nine columns added below appear, each bound by
        // property name and none sortable.
        _grid.AutoGenerateColumns = false;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.BackgroundColor = Color.White;
        foreach (var (property, header) in new[] { (nameof(PaymentApplicationRow.OrderName), MoneyTexts.Order), (nameof(PaymentApplicationRow.CustomerName), MoneyTexts.Customer), (nameof(PaymentApplicationRow.Amount), MoneyTexts.Amount), (nameof(PaymentApplicationRow.PaymentTerm), MoneyTexts.PaymentTerm), (nameof(PaymentApplicationRow.AccountName), MoneyTexts.Account), (nameof(PaymentApplicationRow.Status), MoneyTexts.Status), (nameof(PaymentApplicationRow.PayDate), MoneyTexts.PayDate), (nameof(PaymentApplicationRow.ApplicantName), MoneyTexts.Applicant), (nameof(PaymentApplicationRow.CreatedAt), MoneyTexts.CreatedAt) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { DataPropertyName = property, HeaderText = header, SortMode = DataGridViewColumnSortMode.NotSortable });
        // RowIndex is -1 for the header row, which opens nothing.
        _grid.CellDoubleClick += async (_, e) => { if (e.RowIndex >= 0 && _grid.Rows[e.RowIndex].DataBoundItem is PaymentApplicationRow row) await OpenRecordAsync(row.Id); };
        // The pager's second argument is ignored; loads use _pager.Limit as the page size.
        _pager.Changed += async (page, _) => await LoadDataAsync(page);
        // The grid fills whatever space the pager and filters added after it leave.
        Controls.Add(_grid);
        Controls.Add(_pager);
        Controls.Add(filters);
    }

    /// <summary>
    /// Reloads the pager's current page; used after an action or a batch approval changes the data.
    /// </summary>
    public Task LoadDataAsync() => LoadDataAsync(_pager.Page);

    private async Task LoadDataAsync(int page)
    {
        try
        {
            // For example, status index 2 sends "approved", and index 0 sends null. The keyword is
            // trimmed, and the last four arguments are left null.
            _data = await _api.GetPaymentApplicationsAsync(page, _pager.Limit, _keyword.Text.Trim(), NullIfEmpty(Statuses[Math.Max(0, _status.SelectedIndex)].Value), null, null, null, null);
            // Clearing the source first makes the grid rebind even if the same list instance comes
            // back.
            _grid.DataSource = null;
            _grid.DataSource = _data.List;
            _pager.Update(_data.Total, page, _pager.Limit);
            // N2 prints amounts with two decimals and group separators; the pending part shows its
            // count and then its amount.
            _summary.Text = $"{MoneyTexts.Total} {_data.Total}  {MoneyTexts.Amount} {_data.TotalAmount:N2}  {MoneyTexts.Pending} {_data.PendingCount} / {_data.PendingAmount:N2}  {MoneyTexts.Approved} {_data.ApprovedCount}  {MoneyTexts.Rejected} {_data.RejectedCount}  {MoneyTexts.Cancelled} {_data.CancelledCount}";
        }
        catch (Exception ex)
        {
            // A failed load only shows the message; the pager and summary keep their old state.
            MainForm.Message(MoneyTexts.PaymentManagement, ex.Message);
        }
    }

    /// <summary>Opens a record's detail (from the list or a route); detailOpened runs once it shows.</summary>
    public async Task OpenRecordAsync(long id, Func<Task>? detailOpened = null)
    {
        PaymentApplicationDetail? detail;
        try { detail = await _api.GetPaymentApplicationAsync(id); }
        catch (Exception ex) { MainForm.Message(MoneyTexts.PaymentDetail, ex.Message); return; }
        // A missing record and a failed fetch both end with a message, and no form opens.
        if (detail is null)
        {
            MainForm.Message(MoneyTexts.PaymentDetail, MoneyTexts.NotFound);
            return;
        }
        var row = detail.Application;
        using var form = new Form { Text = MoneyTexts.PaymentDetail, Width = 860, Height = 620, StartPosition = FormStartPosition.CenterParent, BackColor = Color.White };
        // Four columns hold two label/value pairs per row, so the twelve pairs below fill six
        // rows.
        var fields = new TableLayoutPanel { Dock = DockStyle.Top, Height = 150, ColumnCount = 4, Padding = new Padding(12) };
        foreach (var (label, value) in new[] { (MoneyTexts.Order, row.OrderName), (MoneyTexts.Customer, row.CustomerName), (MoneyTexts.OrderAmount, row.OrderAmount.ToString("N2")), (MoneyTexts.Amount, row.Amount.ToString("N2")), (MoneyTexts.PaymentTerm, row.PaymentTerm.ToString()), (MoneyTexts.Account, row.AccountName), (MoneyTexts.Status, row.Status), (MoneyTexts.PayDate, row.PayDate), (MoneyTexts.Applicant, row.ApplicantName), (MoneyTexts.Remark, row.Remark), (MoneyTexts.ApprovedAt, row.ApprovedAt), (MoneyTexts.PaidAt, row.PaidAt) })
        {
            fields.Controls.Add(ReferenceUi.Text(label, 9f, false, ReferenceUi.Muted));
            // A null value shows as an empty label.
            fields.Controls.Add(ReferenceUi.Text(value ?? "", 9f, true));
        }
        var history = new DataGridView { Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor = Color.White, DataSource = detail.History };
        var attachments = new ListBox { Dock = DockStyle.Right, Width = 300, DisplayMember = nameof(PaymentAttachmentRow.DisplayText) };
        attachments.Items.AddRange(detail.Attachments.Cast<object>().ToArray());
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        // A button appears only when its flag is true. A true result closes the form and reloads
        // the list; false, from a declined prompt or a failure, leaves the form open.
        void Add(string text, bool shown, Func<Task<bool>> act)
        {
            if (!shown) return;
            var button = ReferenceUi.Button(text, false, 90);
            button.Click += async (_, _) => { if (await act()) { form.Close(); await LoadDataAsync(); } };
            actions.Controls.Add(button);
        }
        Add(MoneyTexts.Edit, row.CanEdit, () => EditAsync(row));
        Add(MoneyTexts.Cancel, row.CanCancel, () => ConfirmedAsync(MoneyTexts.Cancel, () => _api.CancelPaymentApplicationAsync(row.Id)));
        Add(MoneyTexts.Delete, row.CanDelete, () => ConfirmedAsync(MoneyTexts.Delete, () => _api.DeletePaymentApplicationAsync(row.Id)));
        Add(MoneyTexts.Approve, row.CanApprove, () => WithRemarksAsync(MoneyTexts.Approve, remarks => _api.ApprovePaymentApplicationAsync(row.Id, remarks)));
        // Reject is gated by the same CanApprove flag as Approve.
        Add(MoneyTexts.Reject, row.CanApprove, () => WithRemarksAsync(MoneyTexts.Reject, remarks => _api.RejectPaymentApplicationAsync(row.Id, remarks)));
        Add(MoneyTexts.Pay, row.CanPay, () => PayAsync(row));
        var upload = ReferenceUi.Button(MoneyTexts.Upload, false, 90);
        // After a successful upload the record is fetched again and the attachment list is rebuilt
        // from it; if that fetch returns null, the old list stays.
        upload.Click += async (_, _) =>
        {
            using var dialog = new OpenFileDialog();
            if (dialog.ShowDialog(form) != DialogResult.OK) return;
            if (await RunAsync(MoneyTexts.Upload, () => _api.UploadPaymentAttachmentAsync(row.Id, dialog.FileName)) && await _api.GetPaymentApplicationAsync(row.Id) is { } fresh)
            {
                attachments.Items.Clear();
                attachments.Items.AddRange(fresh.Attachments.Cast<object>().ToArray());
            }
        };
        var download = ReferenceUi.Button(MoneyTexts.Download, false, 90);
        download.Click += async (_, _) =>
        {
            if (attachments.SelectedItem is not PaymentAttachmentRow file) return;
            string? folder = null;
            // The folder is captured from inside the lambda; the message shows the returned path,
            // or the not-found text when it is null.
            if (await RunAsync(MoneyTexts.Download, async () => folder = await _api.DownloadPaymentAttachmentAsync(row.Id, file.Id, file.FileName, file.Url, file.IsLocal)))
                MessageBox.Show(form, folder ?? MoneyTexts.NotFound, MoneyTexts.Download);
        };
        actions.Controls.AddRange([download, upload]);
        form.Controls.Add(history);
        form.Controls.Add(attachments);
        form.Controls.Add(actions);
        form.Controls.Add(fields);
        // Runs the caller's follow-up once the form is first shown, for example when it was opened
        // from a route.
        if (detailOpened is not null) form.Shown += async (_, _) => await detailOpened();
        // Blocks until the form closes; the using declaration then disposes it.
        form.ShowDialog(FindForm());
    }

    private async Task BatchApproveAsync()
    {
        // Only rows bound to a PaymentApplicationRow give ids; with none selected the user is told
        // and nothing is sent.
        var ids = _grid.SelectedRows.Cast<DataGridViewRow>().Select(row => row.DataBoundItem).OfType<PaymentApplicationRow>().Select(row => row.Id).ToList();
        if (ids.Count == 0)
        {
            MessageBox.Show(FindForm(), MoneyTexts.NothingChosen, MoneyTexts.BatchApprove);
            return;
        }
        PaymentBatchApprovalResult? result = null;
        // A true result from RunAsync means the lambda finished and assigned result, hence the
        // null-forgiving use below.
        if (!await RunAsync(MoneyTexts.BatchApprove, async () => result = await _api.BatchApprovePaymentApplicationsAsync(ids, null))) return;
        // Reports how many were approved and how many ids the server skipped, then reloads the
        // current page.
        MessageBox.Show(FindForm(), $"{MoneyTexts.Approved} {result!.ApprovedCount}  {MoneyTexts.Skipped} {result.SkippedIds.Count}", MoneyTexts.BatchApprove);
        await LoadDataAsync();
    }

    private async Task<bool> EditAsync(PaymentApplicationRow row)
    {
        // The amount must lie between 0, the default Minimum, and one billion; setting Value
        // outside that range throws.
        var amount = new NumericUpDown { Maximum = 1_000_000_000, DecimalPlaces = 2, Value = row.Amount, Width = 160 };
        var date = new TextBox { Text = row.PayDate, Width = 160 };
        var remark = new TextBox { Text = row.Remark, Width = 300 };
        if (!Ask(MoneyTexts.Edit, (MoneyTexts.Amount, amount), (MoneyTexts.PayDate, date), (MoneyTexts.Remark, remark))) return false;
        // The order, the payment term and the account are carried over unchanged; the date is sent
        // as the text typed.
        return await RunAsync(MoneyTexts.Edit, () => _api.UpdatePaymentApplicationAsync(row.Id, new PaymentApplicationInput(row.OrderId, row.PaymentTerm, amount.Value, row.AccountId, remark.Text, date.Text)));
    }

    private async Task<bool> PayAsync(PaymentApplicationRow row)
    {
        var accounts = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220, DisplayMember = nameof(PaymentAccountOption.Name) };
        accounts.Items.AddRange((await _api.GetPaymentAccountsAsync()).Cast<object>().ToArray());
        // Preselects the record's account; when no option has that id, nothing is selected.
        accounts.SelectedItem = accounts.Items.OfType<PaymentAccountOption>().FirstOrDefault(item => item.Id == row.AccountId);
        // The default pay date is today as yyyy-MM-dd text; it is sent as entered, unparsed.
        var date = new TextBox { Text = DateTime.Today.ToString("yyyy-MM-dd"), Width = 160 };
        var remark = new TextBox { Width = 300 };
        if (!Ask(MoneyTexts.Pay, (MoneyTexts.Account, accounts), (MoneyTexts.PayDate, date), (MoneyTexts.Remark, remark))) return false;
        if (accounts.SelectedItem is not PaymentAccountOption account)
        {
            MessageBox.Show(FindForm(), MoneyTexts.NothingChosen, MoneyTexts.Pay);
            return false;
        }
        return await RunAsync(MoneyTexts.Pay, () => _api.PayPaymentApplicationAsync(row.Id, account.Id, date.Text, remark.Text));
    }

    /// <summary>
    /// Because &amp;&amp; short-circuits, the action runs only after a Yes answer.
    /// </summary>
    private async Task<bool> ConfirmedAsync(string title, Func<Task> action) =>
        MessageBox.Show(FindForm(), title, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes && await RunAsync(title, action);

    private async Task<bool> WithRemarksAsync(string title, Func<string, Task> action)
    {
        using var input = new InputForm(title);
        // The text entered in InputForm is passed to the action as the remarks.
        return input.ShowDialog(FindForm()) == DialogResult.OK && await RunAsync(title, () => action(input.Value));
    }

    /// <summary>A small form of labelled fields with OK and Cancel; true when it is answered OK.</summary>
    private bool Ask(string title, params (string Label, Control Field)[] fields)
    {
        // The height grows by 40 pixels per field: three fields give 230.
        using var form = new Form { Text = title, Width = 480, Height = 110 + fields.Length * 40, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12) };
        foreach (var (label, field) in fields)
        {
            layout.Controls.Add(ReferenceUi.Text(label, 9f));
            layout.Controls.Add(field);
        }
        // Each button's DialogResult closes the form with that result, and AcceptButton and
        // CancelButton map Enter and Esc to them.
        var ok = new Button { Text = MoneyTexts.Ok, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = MoneyTexts.Cancel, DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40, FlowDirection = FlowDirection.RightToLeft };
        buttons.Controls.AddRange([cancel, ok]);
        form.Controls.Add(layout);
        form.Controls.Add(buttons);
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        return form.ShowDialog(FindForm()) == DialogResult.OK;
    }

    /// <summary>
    /// Catches every exception type, shows its message under the given title and returns false;
    /// callers use the bool to decide whether to close or reload.
    /// </summary>
    private static async Task<bool> RunAsync(string title, Func<Task> action)
    {
        try
        {
            await action();
            return true;
        }
        catch (Exception ex)
        {
            MainForm.Message(title, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Turns the all-status empty value into null so that no status filter is sent.
    /// </summary>
    private static string? NullIfEmpty(string value) => value.Length == 0 ? null : value;
}
