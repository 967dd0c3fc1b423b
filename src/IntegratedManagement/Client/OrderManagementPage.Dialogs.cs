/*
 * Builds and runs three modal dialogs for the order page: editing the current order, applying for
 * a payment against an order, and adding a ticket for the current order. Each method loads options
 * from _api or _options, places input controls into an OrderActionDialog or a fields dialog, and
 * assigns an async Submit delegate. Submit checks the inputs, throws ArgumentException when they
 * are invalid, calls the API, then returns true. After an OK result the page reloads through
 * Query. Ticket creation reloads and shows a toast whatever the dialog result.
 */
#nullable enable
using OrderManagement;

namespace IntegratedManagement.Client;

internal sealed partial class OrderManagementPage : UserControl
{
    private async Task EditCurrentOrderAsync()
    {
        var item = CurrentOrder();
        // With no current order the method shows a toast and returns before any API call.
        if (item == null) { Toast(baa.dvb.AxA()); return; }
        var detail = await _api.GetOrderDetailAsync(item.Id);
        var editing = detail.Order;
        // Editability comes from the server detail, not the list row, and the exception propagates
        // to the caller.
        if (!editing.CanEdit) throw new InvalidOperationException(baa.dvb.Bft());
        using var dialog = new OrderActionDialog(baa.dvb.aEy(), baa.dvb.BfU(), 600, baa.dvb.Bfu());
        var customer = new CustomerLookupBox((keyword, token) => _api.SearchCustomerNamesAsync(keyword, token), baa.dvb.fH())
        {
            FlatStyle = FlatStyle.Flat
        };
        customer.SetCustomer(editing.CustomerId, editing.Customer);
        var parent = Combo(104);
        var subject = Combo(104);
        var subjects = _options.Subjects.ToList();
        // If the order's subject is missing from the options, it is added so the stored value can
        // still be selected.
        if (subjects.All(x => x.Id != editing.SubjectId)) subjects.Add(new(editing.SubjectId, editing.Subject));
        // The parent combo lists only top-level subjects, whose ParentId is null or 0.
        Populate(parent, baa.dvb.vg(), subjects.Where(x => x.ParentId is null or 0));
        var title = new TextBox { Text = editing.Name, PlaceholderText = baa.dvb.aCo(), MaxLength = 255 };
        var remark = new TextBox { Text = editing.Remark, PlaceholderText = baa.dvb.BfV(), Multiline = true, Height = 68 };
        var amount = Money(editing.Amount);
        // Clamp keeps the stored terms inside the control range, so 0 becomes 1 and 48 becomes 36,
        // instead of setting an out-of-range Value.
        var terms = new NumericUpDown { Minimum = 1, Maximum = 36, Value = Math.Clamp(editing.PaymentTerms, 1, 36) };
        // An unparsable stored date falls back to today.
        var day = new ExpenseDateFilter { Checked = true, Value = DateTime.TryParse(editing.OrderDate, out var d) ? d : DateTime.Today, Height = 32 };
        var trademark = Combo(104);
        Populate(trademark, baa.dvb.Bfv(), Enumerable.Range(1, 45).Select(i => new OrderOption(i, $"{baa.dvb.akl()}{i}{baa.dvb.akM()}")));
        // A non-numeric period shows as 0, and numbers are clamped to 0–99999.
        var project = new NumericUpDown { Maximum = 99999, Value = int.TryParse(editing.ProjectPeriod, out var p) ? Math.Clamp(p, 0, 99999) : 0 };
        var sales = Combo(104);
        var sellers = _options.Sales.ToList();
        var salesId = editing.SalesId;
        // Uses the same fallback as the subjects, so the current salesperson stays selectable.
        if (sellers.All(x => x.Id != salesId)) sellers.Add(new(salesId, editing.Sales));
        Populate(sales, baa.dvb.BfW(), sellers);
        Select(sales, salesId);
        // Only users with approval rights can change the salesperson and the order date.
        var sellerEditable = _options.CanApprove;
        sales.Enabled = sellerEditable;
        day.Enabled = sellerEditable;
        dialog.Section(baa.dvb.aFB());
        dialog.Field(baa.dvb.rD(), customer);
        dialog.Section(baa.dvb.aFa());
        dialog.Field(baa.dvb.vg(), parent);
        dialog.Field(baa.dvb.vH(), subject);
        dialog.Field(baa.dvb.sZ(), title);
        dialog.Field(baa.dvb.FN(), sales);
        dialog.Field(baa.dvb.acj(), day);
        dialog.Field(baa.dvb.Fr(), remark, false);
        dialog.Field(baa.dvb.aYV(), trademark, false);
        dialog.Section(baa.dvb.Bfw());
        dialog.Field(baa.dvb.BfX(), amount);
        dialog.Field(baa.dvb.aCQ(), terms);
        dialog.Field(baa.dvb.Bfx(), project, false);
        var old = subjects.FirstOrDefault(x => x.Id == editing.SubjectId);
        bool showTrademark() => ToId(parent) == 14 || ((parent.SelectedItem as OrderOption)?.Name.Contains(baa.dvb.Fx()) ?? false);
        // Also shown when the order already has a period and the parent combo still holds the
        // original parent, or the original subject itself if that subject was top-level.
        bool showProject() => ToId(parent) == 82 || (!string.IsNullOrEmpty(editing.ProjectPeriod) && ToId(parent) == (old?.ParentId ?? old?.Id));
        void refreshVisibility()
        {
            dialog.FieldVisible(trademark, showTrademark());
            dialog.FieldVisible(project, showProject());
        }
        void refreshSubjects()
        {
            // The subject list holds only children of the selected parent. With no parent it is
            // empty and disabled.
            var parentId = ToId(parent); Populate(subject, baa.dvb.vH(), subjects.Where(x => parentId.HasValue && x.ParentId == parentId));
            subject.Enabled = parentId.HasValue;
            refreshVisibility();
        }
        // The handler is attached before the initial Select, and refreshSubjects is also called
        // directly, so the subject list is filled even if Select raises no change event.
        parent.SelectedIndexChanged += (_, _) => refreshSubjects();
        Select(parent, old?.ParentId ?? old?.Id);
        refreshSubjects();
        // The subject is selected only after refreshSubjects has filled the list.
        Select(subject, editing.SubjectId);
        Select(trademark, editing.TrademarkClass);
        dialog.Shown += (_, _) => refreshVisibility();
        dialog.Submit = async () =>
        {
            var customerId = customer.SelectedCustomerId ?? throw new ArgumentException(baa.dvb.BfY());
            // With no child subject chosen, a top-level original subject is accepted while the
            // parent combo still holds it. For example, old subject 5 with no parent and parent
            // combo on 5 gives subjectId 5.
            var subjectId = ToId(subject)
                ?? (old?.ParentId is null && ToId(parent) == old?.Id ? old?.Id : null)
                ?? throw new ArgumentException(baa.dvb.Bfy());
            if (string.IsNullOrWhiteSpace(title.Text)) throw new ArgumentException(baa.dvb.BfZ());
            if (amount.Value <= 0) throw new ArgumentException(baa.dvb.Bfz());
            if (!day.Checked) throw new ArgumentException(baa.dvb.BGA());
            var selectedTrademarkClass = ToId(trademark) is long trademarkCode ? (int?)trademarkCode : null;
            // Hidden trademark and project fields send the stored values instead of the control
            // values. A visible project value of 0 sends null.
            var input = new OrderWriteInputClient(
                customerId,
                subjectId,
                title.Text.Trim(),
                amount.Value,
                (int)terms.Value,
                DateOnly.FromDateTime(day.Value),
                remark.Text.Trim(),
                showTrademark()
                    ? selectedTrademarkClass
                    : editing.TrademarkClass,
                showProject()
                        ? project.Value > 0 ? project.Value
                            .ToString(baa.dvb.ub()) : null
                        : editing.ProjectPeriod,
                ToId(sales));
            await _api.UpdateOrderAsync(editing.Id, input);
            return true;
        };
        // A cancelled dialog reloads nothing.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        if (_detailHost.Visible) await LoadPage(editing.Id, 0);
        await Query();
    }

    private async Task ApplyForPaymentAsync()
    {
        var order = CurrentOrder();
        var orders = StyledCombo(NativeInputStyle());
        var term = StyledCombo(NativeInputStyle());
        var account = StyledCombo(NativeInputStyle());
        var amount = Money(0m);
        var summary = new Label { AutoSize = true };
        // Orders are sorted by outstanding amount (total minus paid minus reserved), largest
        // first.
        orders.Items.AddRange([.. (await _api.GetPaymentOrderOptionsAsync()).OrderByDescending(x => x.TotalAmount - x.PaidAmount - x.ReservedAmount)]);
        account.Items.AddRange([.. (await _api.GetPaymentAccountOptionsAsync()).OrderByDescending(x => x.Balance)]);
        // If either list is empty the dialog is never shown.
        if (orders.Items.Count == 0 || account.Items.Count == 0)
            throw new InvalidOperationException(baa.dvb.BGb());
        // Preselects the current order when it appears in the list. Otherwise the selection stays
        // empty until the fallback below.
        if (order is not null) orders.SelectedItem = orders.Items.OfType<PaymentOrderOption>().FirstOrDefault(x => x.Id == order.Id);
        term.Format += (_, e) => e.Value = string.Format(baa.dvb.AYI(), e.Value);
        var remark = new TextBox { PlaceholderText = baa.dvb.Byx(), Multiline = true, Height = 60 };
        using var dialog = new OrderActionDialog(baa.dvb.Kn(), baa.dvb.AEV());
        dialog.Section(baa.dvb.BGc());
        dialog.Field(baa.dvb.Qz(), orders);
        dialog.Field(baa.dvb.aGx(), term);
        dialog.Field(baa.dvb.PS(), amount);
        dialog.Field(baa.dvb.BGd(), summary);
        dialog.Section(baa.dvb.OF());
        dialog.Field(baa.dvb.Fp(), account);
        dialog.Field(baa.dvb.Fr(), remark, false);
        void updateTerms(object? sender, EventArgs e)
        {
            if (orders.SelectedItem is not PaymentOrderOption selected) return;
            term.Items.Clear();
            // Offers terms 1..PaymentTerms, at least 1, minus the used ones. With 3 terms and [1]
            // used, 2 and 3 remain. If all are used no term is selected, and Submit fails.
            var available = Enumerable.Range(1, Math.Max(1, selected.PaymentTerms))
                .Except(selected.UsedTerms).ToArray();
            term.Items.AddRange([.. available.Cast<object>()]);
            if (term.Items.Count > 0) term.SelectedIndex = 0;
            // Maximum is set before Value so the prefilled full outstanding amount stays in range.
            // A negative remainder becomes 0.
            amount.Maximum = Math.Max(0, selected.TotalAmount - selected.PaidAmount - selected.ReservedAmount);
            amount.Value = amount.Maximum;
            summary.Text = $"{baa.dvb.Km()}{selected.PaymentTerms}{baa.dvb.aYw()}{amount.Maximum.ToString(baa.dvb.Gr())}";
        }
        orders.SelectedIndexChanged += updateTerms;
        if (orders.SelectedIndex < 0 && orders.Items.Count > 0) orders.SelectedIndex = 0;
        updateTerms(orders, EventArgs.Empty);
        dialog.Submit = async () =>
        {
            // Requires an order, account and term, and a positive amount.
            if (orders.SelectedItem is not PaymentOrderOption selected
                || account.SelectedItem is not PaymentAccountOption selectedAccount
                || term.SelectedItem is not int selectedTerm
                || amount.Value <= 0)
                throw new ArgumentException(baa.dvb.BGa());
            await _api.CreatePaymentApplicationAsync(new(
                selected.Id,
                selectedTerm,
                amount.Value,
                selectedAccount.Id,
                remark.Text.Trim(),
                DateTime.Today.ToString(baa.dvb.gV())));
            return true;
        };
        if (dialog.ShowDialog(FindForm()) != DialogResult.OK) return;
        await Query();
    }

    private async Task CreateOrderTicketAsync()
    {
        var order = CurrentOrder();
        if (order == null) { Toast(baa.dvb.AxA()); return; }
        var detail = await _api.GetOrderDetailAsync(order.Id);
        // The parent of the order's subject, or null when the subject is not among the options.
        var parent = _options.Subjects.FirstOrDefault(x => x.Id == order.SubjectId)?.ParentId;
        // Offers only ticket types tied to the order's subject or its parent.
        var type = TicketTypeField<TicketTypeItem>(baa.dvb.BGB(), x => x.SubjectId == parent || x.SubjectId == order.SubjectId);
        var deadline = DateField(baa.dvb.BGe(), true);
        using var dialog = FieldsDialog(baa.dvb.Bwg(), baa.dvb.BGf());
        dialog.Submit = async () =>
        {
            var selected = type.SelectedItem as TicketTypeItem ?? throw new ArgumentException(baa.dvb.BGB());
            var subTicket = new TicketCreateSubInput(selected.Id, null, null, ToText(deadline), order.Name, false);
            // Looks for the first existing ticket whose status is outside the listed set. If one
            // is found the sub-ticket is attached to it; otherwise a new ticket is created holding
            // just this sub-ticket.
            var source = detail.Tickets.FirstOrDefault(x =>
                !(x.Status == baa.dvb.dJ() || x.Status == baa.dvb.aFH() || x.Status == baa.dvb.YY()
                  || x.Status == baa.dvb.aFG() || x.Status == baa.dvb.dj() || x.Status == baa.dvb.YB()));
            if (source == null)
            {
                var ticket = new TicketCreateInput(order.CustomerId, order.Id, order.SubjectId, [subTicket]);
                await _api.CreateTicketAsync(ticket);
            }
            else await _api.CreateSubTicketAsync(source.Id, subTicket);
            return true;
        };
        // The reload and toast run whether or not the dialog was confirmed. On success the toast
        // names the selected ticket type.
        var created = dialog.ShowDialog(FindForm()) == DialogResult.OK;
        await Query();
        Toast(created ? string.Format(baa.dvb.HfA(), (type.SelectedItem as TicketTypeItem)?.Name) : baa.dvb.Bax(), baa.dvb.aHN());
    }
}
