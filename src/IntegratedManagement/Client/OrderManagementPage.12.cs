/*
 * Order-page operations that load or change data through _api run inside RunSafeAsync, which
 * catches any exception and shows its message as an error unless the control is already disposed.
 * RefreshOrdersAsync and LoadDetailAsync bump a version counter before each load and pass the new
 * value to the loader. The payment and ticket methods build an OrderActionDialog, fill its fields
 * and set Submit. On OK, they reload the detail view at a fixed page index, and the ticket dialog
 * also refreshes the list. RunForSelectedOrderAsync acts on the grid's selected order, or asks for
 * one from _rows through a picker dialog.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using IntegratedManagement.Client.OrderManagement;
namespace IntegratedManagement.Client;
internal sealed partial class OrderManagementPage : UserControl {
async Task RefreshPendingReviewAsync(Func<Task> detailOpened) {
    await RunSafeAsync(async () => {
        // Uses the cached _options when present; otherwise options are fetched again on every
        // call.
        OrderManagement.OrderOptions meta = _options ?? await _api.GetOrderOptionsAsync();
        // Takes the current search filters, clears the three completion flags and forces the
        // review status to Pending.
        OrderManagement.OrderQuery q = _search.Query(meta) with { ProcessingPendingReview=false, ApprovalCompleted=false, PaymentCompleted=false, ReviewStatus =OrderManagement.ReviewAcceptanceStatus.Pending.ToString() };
        OrderManagement.OrderPage page = await _api.QueryOrdersAsync(q);
        _statusSummary.Items.Clear();
        _statusSummary.Items.AddRange(page.Items.Cast<object>().ToArray());
        // The summary list is always refreshed; the detail load is skipped unless the detail panel
        // is visible or the page is in acceptance-handling mode.
        if (!_detailHost.Visible && _mode != OrderManagement.OrderViewMode.AcceptanceHandling) {
            return;
        }
        // An empty result loads detail for id 0 at the default page and drops the detailOpened
        // callback.
        if (page.Items.Count == 0) {
            await LoadDetailAsync(0);
            return;
        }
        // Keeps the grid's selection if it is among the pending orders: with ids 3 and 7 returned,
        // a selected 7 stays 7, while a selected 9 falls back to 3.
        long? selectedId = (_grid.CurrentRow?.DataBoundItem as OrderManagement.OrderItem)?.Id;
        OrderManagement.OrderItem current =
            page.Items.FirstOrDefault(x => x.Id == selectedId)
            ?? page.Items.First();
        await LoadDetailAsync(current.Id, _page, detailOpened);
    });
}
async Task RunSafeAsync(Func<Task> action) {
    try {
        await action();
    } catch (Exception exception) {
        // Exceptions are swallowed here, so callers continue as if the action had succeeded.
        if (!IsDisposed) {
            MainForm.ShowError(common.aeA, exception.Message);
        }
    }
}
async Task RefreshTicketWindowsAsync() {
    await RunSafeAsync(async () => {
        // Ticket mode filters both ticket fields to 0; any other mode leaves them null.
        int? ticketType = _mode == OrderManagement.OrderViewMode.Ticket ? 0 : null;
        int? ticketState = _mode == OrderManagement.OrderViewMode.Ticket ? 0 : null;
        OrderQuery meta = _search.Query(OrderManagement.OrderViewMode.All) with { Ticket = ticketType, TicketState = ticketState };
        // The query is passed as a factory, so _windows decides when it runs.
        await _windows.LoadAsync(() => _api.QueryOrdersAsync(meta), MainForm.ShowError);
    });
}
async Task LoadDetailAsync(long id, int page = 0, Func<Task> detailOpened = null) {
    // Each call gets a distinct version, incremented before the load starts.
    int version = ++_detailVersion;
    await RunSafeAsync(() => ShowDetailAsync(id, page, detailOpened, version));
}
async Task ShowPaymentDialogAsync(OrderManagement.OrderItem order) {
    IReadOnlyList<PaymentOrderOption> paymentOrders = await _api.GetPaymentOrdersAsync();
    // With an order, only payment orders passing IsPaymentForOrder are offered; a null order
    // offers all of them.
    PaymentOrderOption[] candidates = (order != null ? paymentOrders.Where(x => IsPaymentForOrder(x, order)) : paymentOrders).ToArray();
    if (candidates.Length == 0) {
        throw new InvalidOperationException(order == null ? "" : "");
    }
    IReadOnlyList<PaymentAccountOption> accounts = await _api.GetPaymentAccountsAsync();
    using OrderActionDialog dialog = new OrderActionDialog("", "", 550, "");
    ComboBox orders = CreateComboBox(104);
    orders.DisplayMember = "";
    orders.Items.AddRange(candidates.Cast<object>().ToArray());
    ComboBox term = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
    var amount = CreateAmountBox(decimal.Zero);
    ComboBox account = CreateComboBox(104);
    account.DisplayMember = "";
    account.Items.AddRange(accounts.Cast<object>().ToArray());
    var summary = ReferenceUi.Text("", 9f, false, Muted);
    TextBox remark = new TextBox { Multiline = true, Height = 62 };
    // The handler is attached before index 0 is set, so the first candidate's term, amount and
    // summary are filled at once; candidates is non-empty here.
    orders.SelectedIndexChanged += (_, _) => UpdatePaymentFields(orders, term, amount, summary);
    orders.SelectedIndex = 0;
    dialog.Field("", orders, true, true);
    dialog.Field("", summary, false, true);
    dialog.Field("", term, true, true);
    dialog.Field("", amount, true, true);
    dialog.Field("", account, true, true);
    dialog.Field("", remark, false, true);
    dialog.Submit = () => SubmitPaymentAsync(order, orders, term, amount, account, remark);
    // Reloads detail at page 3 only on OK, with the detail panel visible and a specific order.
    if (dialog.ShowDialog(this) == DialogResult.OK && _detailHost.Visible && order != null) {
        await LoadDetailAsync(order.Id, 3, null);
    }
}
async Task RefreshOrdersAsync() {
    int version = ++_queryVersion;
    await RunSafeAsync(() => LoadOrdersAsync(version));
}
async Task RunForSelectedOrderAsync(Func<OrderManagement.OrderItem, Task> action) {
    // Needs both a bound current row and at least one selected row.
    if (_grid.CurrentRow?.DataBoundItem is OrderManagement.OrderItem selected && _grid.SelectedRows.Count > 0) {
        await action(selected);
        return;
    }
    using OrderActionDialog dialog = new OrderActionDialog("", "", 540, null);
    ComboBox options = CreateComboBox(370);
    options.DisplayMember = "";
    options.Items.AddRange(_rows.Cast<object>().ToArray());
    // An empty _rows leaves nothing selected, so the action below is never run.
    if (options.Items.Count > 0) {
        options.SelectedIndex = 0;
    }
    dialog.Field("", options, false, true);
    dialog.Submit = () => ConfirmOrderSelectionAsync(options);
    if (dialog.ShowDialog(this) != DialogResult.OK) {
        return;
    }
    if (options.SelectedItem is OrderManagement.OrderItem order) {
        await action(order);
    }
}
async Task ShowTicketDialogAsync(OrderManagement.OrderItem order) {
    OrderManagement.OrderDetail detail = await _api.GetOrderDetailAsync(order.Id);
    // Detail is fetched fresh; an order with any other review status stops here with an exception.
    if (detail.Order.ReviewStatus != "") {
        throw new InvalidOperationException("");
    }
    IReadOnlyList<TicketTypeItem> types = await _api.GetTicketTypesAsync();
    // Null when _options is not loaded or no subject matches.
    long? parent = _options?.Subjects.FirstOrDefault(x => IsOrderSubject(x, detail))?.ParentId;
    TicketTypeItem[] matching = types.Where(x => IsTicketTypeFor(x, parent)).ToArray();
    using OrderActionDialog dialog = new OrderActionDialog("", "", 420, null);
    ComboBox type = CreateComboBox(104);
    type.DisplayMember = "";
    // Falls back to every ticket type when none match the parent.
    IReadOnlyList<TicketTypeItem> shown = matching.Length == 0 ? types : matching;
    type.Items.AddRange(shown.Cast<object>().ToArray());
    ExpenseDateFilter deadline = new ExpenseDateFilter { Placeholder = "", Height = 32 };
    dialog.Field("", type, true, true);
    dialog.Field("", deadline, false, true);
    dialog.Submit = () => SubmitTicketAsync(order, detail, type, deadline);
    if (dialog.ShowDialog(this) != DialogResult.OK) {
        return;
    }
    // The detail reload at page 5 happens only if the panel is visible; the order list is
    // refreshed either way.
    if (_detailHost.Visible) {
        await LoadDetailAsync(order.Id, 5, null);
    }
    await RefreshOrdersAsync();
}
}
