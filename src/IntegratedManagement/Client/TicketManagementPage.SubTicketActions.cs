/*
 * Sub-ticket actions for the ticket management page. Each handler reads the selected sub-ticket,
 * collects any input through a modal dialog, and calls the API. It then reloads the ticket list
 * and reopens the selected ticket, either through RunActionAsync or, after a split, directly.
 * Errors are shown as message boxes instead of propagating.
 */
namespace IntegratedManagement.Client;

internal sealed partial class TicketManagementPage : UserControl
{
    /// <summary>
    /// Runs only when a sub-ticket is selected, a ticket is open and the sub-ticket allows
    /// splitting. The split call happens inside the dialog through the callback, so the page
    /// refreshes only when the dialog returns OK.
    /// </summary>
    private async Task SplitTicketAsync()
    {
        var sub = GetSelectedSub();
        if (sub is not null && _selectedId is { } ticketId && sub.CanSplit)
        {
            using var dialog = new TicketSplitDialog(ticketId, sub, _user.Id, async names => await _api.SplitSubTicketAsync(sub.Id, names));
            if (dialog.ShowModal(FindForm()) == DialogResult.OK)
            {
                await LoadTicketsAsync();
                await OpenTicketAsync(ticketId, null);
            }
        }
    }

    private async Task ReceiveOrWithdrawAsync(string action)
    {
        var sub = GetSelectedSub();
        if (sub is null) return;
        // A reason is requested only when the action matches the value that selects withdrawal;
        // any other action value is handled as receive.
        var reason = action == baa.dvb.Bdg() ? PromptForText(baa.dvb.BdH(), baa.dvb.BDi()) : string.Empty;
        // If PromptForText returns null, either action is cancelled. For withdrawal a blank reason
        // also cancels, while receive goes ahead with an empty reason.
        if (reason is null || action == baa.dvb.Bdg() && string.IsNullOrWhiteSpace(reason)) return;
        await RunActionAsync(async () =>
        {
            if (action == baa.dvb.Bdg())
                await _api.WithdrawTicketAsync(sub.Id, _user.Id, reason);
            else
                await _api.ReceiveTicketAsync(sub.Id, _user.Id);
        });
    }

    private async Task UpdateStatusAsync(string status)
    {
        var sub = GetSelectedSub();
        var text = string.Empty;
        if (sub is null) return;

        Dictionary<string, string>? completionValues = null;
        var completionFiles = new List<string>();
        List<TicketTrademarkItem>? trademarkItems = null;
        // Only this status collects completion data, and the sub-ticket must have a ticket type
        // whose completion fields drive the dialog. Other statuses send empty text, null values,
        // no files and no trademark items.
        if (status == baa.dvb.dJ())
        {
            if (!(sub.TicketTypeId is { } ticketTypeId))
            {
                MainForm.Message(baa.dvb.Bdh(), baa.dvb.BdI());
                return;
            }

            try
            {
                var fields = await _api.GetTicketCompletionFieldsAsync(ticketTypeId);
                using var dialog = new TicketCompletionDialog(fields);
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;

                text = dialog.Description;
                completionValues = dialog.Values;
                completionFiles = dialog.Files;
                trademarkItems = dialog.TrademarkItems;
                // Trademark items not given by name and class in the completion form are entered item by item.
                if (trademarkItems is null && fields.Any(field => field.Key == Activitate.TrademarkClassField))
                {
                    using var items = new TrademarkItemsDialog();
                    if (items.ShowDialog(this) == DialogResult.OK) trademarkItems = items.Items.ToList();
                }
            }
            catch (Exception ex)
            {
                // Errors while loading the fields or showing the dialogs stop the method, so no
                // status update is sent.
                MainForm.Message(baa.dvb.Bdi(), ex.Message);
                return;
            }
        }
        await RunActionAsync(async () => await _api.UpdateSubTicketStatusAsync(sub.Id, _user.Id, status, text, completionValues, completionFiles, trademarkItems));
    }

    private async Task ShowAttachmentsAsync(long subTicketId)
    {
        try
        {
            var sub = GetSelectedSub();
            // Uploads are enabled only if the requested sub-ticket is still the selected one and
            // it permits uploads; otherwise the dialog opens without upload rights.
            var ownerCanUpload = sub is not null && sub.Id == subTicketId && sub.CanUploadAttachment;
            using var dialog = new TicketAttachmentDialog(_api, subTicketId, _user.Id, ownerCanUpload);
            dialog.ShowDialog((IWin32Window?)FindForm() ?? this);
        }
        catch (Exception ex)
        {
            MainForm.Message(baa.dvb.BcK(), ex.Message);
        }
        await Task.CompletedTask;
    }

    private async Task ReviewStartApprovalAsync(bool approve)
    {
        if (_selectedId is not { } id) return;
        try
        {
            var ticket = await _api.GetTicketAsync(id);
            var selected = GetSelectedSub();
            // The ticket is fetched again, and the selected sub-ticket must be in the compared
            // status and be assigned to, approvable by, or handleable by the current user.
            // Otherwise the exception is reported by the catch below.
            if (ticket is null || selected is null
                                || !ticket.SubTickets.Any(st => st.Id == selected.Id
                                                                && st.Status == baa.dvb.aFI()
                                                                && (st.AssigneeId == _user.Id
                                                                    || st.CanHandle
                                                                    || st.ApproverId == _user.Id)))
                throw new InvalidOperationException(baa.dvb.BdF());
            var users = await _api.GetEmployeeOptionsAsync();
            // Only employees whose status matches one of the four compared values are offered as
            // candidates.
            var candidates = users.Data
                .Where(u => u.Status == baa.dvb.Da() || u.Status == baa.dvb.HV() || u.Status == baa.dvb.BAW() || u.Status == baa.dvb.wD())
                .ToList();
            using var dialog = new TicketReviewDialog(ticket, candidates, selected, approve);
            var result = dialog.ShowModal(FindForm());
            // Yes means approve and No means reject; any other dialog result ends the method
            // without an API call.
            if (result != DialogResult.Yes && result != DialogResult.No)
                return;

            var isApproval = result == DialogResult.Yes;

            await RunActionAsync(async () =>
            {
                if (isApproval)
                    await _api.ApproveStartApprovalAsync(selected.Id, dialog.AssigneeId, dialog.Comment, dialog.Deadline);
                else
                    await _api.RejectStartApprovalAsync(selected.Id, dialog.Comment);
            });
        }
        catch (Exception ex)
        {
            MainForm.Message(baa.dvb.Bdf(), ex.Message);
        }
    }

    /// <summary>
    /// Runs the API call, then reloads the list and reopens the open ticket. If the call throws,
    /// the refresh is skipped and only a message is shown.
    /// </summary>
    private async Task RunActionAsync(Func<Task> action)
    {
        try
        {
            await action();
            await LoadTicketsAsync();
            if (_selectedId is { } id)
                await OpenTicketAsync(id, null);
        }
        catch (Exception ex)
        {
            MainForm.Message(baa.dvb.BdG(), ex.Message);
        }
    }
}
