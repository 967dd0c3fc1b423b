/*
 * Turns a ticket list item and its optional detail into table rows, and runs the create and delete
 * flows for tickets and sub-tickets. The row shape depends on which of three cases the ticket
 * falls into. Both create methods first fetch the ticket types and stop if there are none. They
 * then show a modal dialog and call the API and refresh only when it returns OK, and any exception
 * is shown through MainForm.Message. The sub-ticket actions do nothing unless a ticket or
 * sub-ticket is selected.
 */
namespace IntegratedManagement.Client;

internal sealed partial class TicketManagementPage : UserControl
{
    private static IEnumerable<CategoryTableRow> BuildCategoryRows((TicketListItem Item, TicketDetail? Detail) value)
    {
        var item = value.Item;
        var detail = value.Detail;
        var summary = $"{item.SubjectName}{baa.dvb.BDe()}{item.OrderName}{baa.dvb.BDe()}{item.Title}";
        var createdAt = item.CreatedAt;
        // A missing detail is treated as having no sub-tickets, so the checks below still run
        // without null tests.
        var subTickets = detail?.SubTickets ?? new List<TicketSubItem>();

        // First case: the summary or any sub-ticket's combined text contains baa.dvb.Fx(),
        // ignoring case. It yields one row per matching sub-ticket and then stops.
        if (summary.Contains(baa.dvb.Fx(), StringComparison.OrdinalIgnoreCase)
            || subTickets.Any(x => $"{x.Name}{baa.dvb.BDe()}{x.SubjectName}{baa.dvb.BDe()}{x.TypeName}".Contains(baa.dvb.Fx(), StringComparison.OrdinalIgnoreCase)))
        {
            var matches = subTickets
                .Where(x => $"{x.Name}{baa.dvb.BDe()}{x.SubjectName}{baa.dvb.BDe()}{x.TypeName}".Contains(baa.dvb.Fx(), StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Reached when only the summary matched. The first sub-ticket is used instead, so with
            // no sub-tickets this case yields no rows. Example: the summary matches and there are
            // two sub-tickets, neither matching, so one row is built for the first.
            if (matches.Count == 0)
            {
                matches.AddRange(subTickets.Take(1));
            }

            foreach (var sub in matches)
            {
                yield return new CategoryTableRow(baa.dvb.aLz(), createdAt, item.CustomerName, sub.Name, item.SubjectName, item.SalesName, DetailStatusText(detail), sub.AssigneeName, detail?.Remark ?? string.Empty, item.Id);
            }

            yield break;
        }

        // Second case, checked only when the first did not match. It yields exactly one row, with
        // the non-blank sub-ticket names joined together.
        if (summary.Contains(baa.dvb.aLn(), StringComparison.OrdinalIgnoreCase) || summary.Contains(baa.dvb.fb(), StringComparison.OrdinalIgnoreCase))
        {
            yield return new CategoryTableRow(
                baa.dvb.fB(),
                createdAt,
                item.CustomerName,
                string.Join(baa.dvb.IZ(), subTickets.Select(x => x.Name).Where(x => !string.IsNullOrWhiteSpace(x))),
                detail?.TaxLevel ?? baa.dvb.fH(),
                detail?.ServiceAccountantName ?? baa.dvb.fH(),
                item.SalesName,
                TranslateCode(item.Status),
                detail?.Remark ?? string.Empty,
                item.Id);
            yield break;
        }

        // Fallback row. It uses the order name, or the title when the order name is blank, and
        // fills two columns with the same SubStatusText result.
        yield return new CategoryTableRow(
            baa.dvb.alA(),
            createdAt,
            item.CustomerName,
            string.IsNullOrWhiteSpace(item.OrderName) ? item.Title : item.OrderName,
            item.SubjectName,
            item.HandlerNames,
            SubStatusText(subTickets),
            SubStatusText(subTickets),
            detail?.Remark ?? string.Empty,
            item.Id);
    }

    internal async Task CreateTicketAsync()
    {
        try
        {
            var types = await _api.GetTicketTypesAsync();
            if (types.Count == 0)
            {
                MessageBox.Show(this, baa.dvb.BDo(), baa.dvb.akT());
                return;
            }

            using var dialog = new TicketCreateDialog(types);
            // Cancelling the dialog returns before any API call.
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            await _api.CreateTicketAsync(dialog.Input);
            // Reloads the list so the new ticket appears.
            await LoadTicketsAsync();
        }
        catch (Exception ex)
        {
            MainForm.Message(baa.dvb.BDP(), ex.Message);
        }
    }

    private async Task CreateSubTicketAsync()
    {
        if (_selectedId is not { } ticketId)
        {
            return;
        }

        try
        {
            var types = await _api.GetTicketTypesAsync();
            if (types.Count == 0)
            {
                MessageBox.Show(this, baa.dvb.BDo(), baa.dvb.aMr());
                return;
            }

            using var dialog = new TicketSubCreateDialog(types);
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }

            await _api.CreateSubTicketAsync(ticketId, dialog.Input);
            // Reopens the parent ticket so its sub-ticket list shows the new entry.
            await OpenTicketAsync(ticketId, null);
        }
        catch (Exception ex)
        {
            MainForm.Message(baa.dvb.BDp(), ex.Message);
        }
    }

    private async Task DeleteSubTicketAsync()
    {
        var sub = GetSelectedSub();
        if (sub is null)
        {
            return;
        }

        // The delete runs only when the user answers Yes to the warning.
        if (MessageBox.Show(this, $"{baa.dvb.BDQ()}{sub.Name}{baa.dvb.atT()}", baa.dvb.aMg(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
        {
            return;
        }

        await RunActionAsync(() => _api.DeleteSubTicketAsync(sub.Id));
    }
}
