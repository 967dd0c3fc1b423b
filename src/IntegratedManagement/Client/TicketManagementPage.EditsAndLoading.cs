/*
 * Runs the ticket page's edit actions and its data loading, reporting most failures through
 * MainForm.Message. Edit actions call the API and then refresh the view, either by reopening the
 * ticket or by reloading the list. LoadUsersAndTypesAsync fills the three filter combo boxes
 * before loading tickets, because the ticket query reads their selections. It then checks route
 * parameters to open the type manager, a ticket, or the parent of a sub-ticket. LoadDataAsync
 * pages through the ticket list and fetches each ticket's detail to build category rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

internal sealed partial class TicketManagementPage : UserControl
{
    private async Task DeleteTicketAsync()
    {
        // The selected id is copied into a local, so the request uses the id that was selected
        // when the action started.
        if (_selectedId is not { } deleteId) return;
        if (MessageBox.Show(this, baa.dvb.BDq(), baa.dvb.ali(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try
        {
            await _api.DeleteTicketAsync(deleteId);
            // The selection is cleared before returning to the list, since the ticket it pointed
            // to is gone.
            _selectedId = null;
            ShowListView();
            await LoadTicketsAsync();
        }
        catch (Exception ex) { MainForm.Message(baa.dvb.BDR(), ex.Message); }
    }
    private async Task EditClassificationAsync(TicketDetail ticket)
    {
        if (!ticket.CanEditClassification) return;
        try
        {
            var types = await _api.GetTicketTypesAsync();
            // The subject comes from the ticket, else from its first sub-ticket. With neither, no
            // type is filtered out.
            var subject = ticket.SubjectId ?? ticket.SubTickets.FirstOrDefault()?.SubjectId;
            var filtered = types.Where(type => !subject.HasValue || type.SubjectId == subject.Value).ToList();
            // If no type matches the subject, the full list is offered instead of an empty one.
            var choices = filtered.Count == 0 ? types : filtered;
            var selectedTypes = ticket.SubTickets.Select(s => s.TicketTypeId).Where(id => id.HasValue).Distinct().ToList();
            // A type is preselected only when all sub-tickets share one type id: ids {3,3}
            // preselect 3, while {3,5} preselect nothing. The callback saves the change and
            // reopens the ticket.
            using var dialog = new TicketClassificationDialog(choices, selectedTypes.Count == 1 ? selectedTypes[0] : null, async typeId =>
            {
                await _api.UpdateTicketClassificationAsync(ticket.Id, typeId);
                await OpenTicketAsync(ticket.Id);
            });
            // After OK the list is reloaded too, then the ticket is reopened.
            if (dialog.ShowModal(FindForm()) == DialogResult.OK)
            {
                await LoadTicketsAsync();
                await OpenTicketAsync(ticket.Id);
            }
        }
        catch (Exception ex) { MainForm.Message(baa.dvb.BDr(), ex.Message); }
    }
    private async Task SaveDetailAsync()
    {
        // Returns without saving when nothing is selected or the prompt yields null.
        if (_selectedId is not { } id || PromptForText(baa.dvb.BDS(), baa.dvb.BDs()) is not { } description) return;
        try
        {
            await _api.UpdateTicketAsync(id, description);
            await OpenTicketAsync(id);
        }
        catch (Exception ex) { MainForm.Message(baa.dvb.BDT(), ex.Message); }
    }
    private async Task UploadAttachmentAsync()
    {
        var sub = GetSelectedSub();
        if (sub is null) return;
        // Nothing is sent when there is no selected sub-ticket or the prompt yields null. The text
        // is stored as that sub-ticket's tracking value.
        if (PromptForText(baa.dvb.BDt(), baa.dvb.BDm()) is not { } tracking) return;
        await RunActionAsync(() => _api.UpdateSubTicketTrackingAsync(sub.Id, tracking));
    }
    private async Task LoadDataAsync()
    {
        try
        {
            var rows = new List<TicketListItem>();
            var page = 1;
            while (true)
            {
                var result = await _api.GetTicketsAsync(
                    baa.dvb.wB(),
                    null,
                    null,
                    _keyword.Text,
                    null,
                    (_handlerFilter.SelectedItem as UserOption)?.Value,
                    (_creatorFilter.SelectedItem as UserOption)?.Value,
                    (_ticketTypeFilter.SelectedItem as TypeOption)?.Value,
                    _startDate.Checked ? _startDate.Value.ToString(baa.dvb.gV()) : null,
                    _endDate.Checked ? _endDate.Value.ToString(baa.dvb.gV()) : null,
                    (_sort.SelectedItem as SortOption)?.Value ?? baa.dvb.YG(),
                    page,
                    100);
                rows.AddRange(result.Items);
                page++;
                // Stops on an empty page, once the reported total is reached, or when the page
                // counter hits 100. Because the counter is incremented before this check, at most
                // 99 pages of 100 rows are fetched.
                if (result.Items.Count == 0 || rows.Count >= result.Total || page >= 100) break;
            }
            // Detail requests run concurrently, one per row. If any request throws, the catch runs
            // and _categoryRows keeps its previous value.
            var details = await Task.WhenAll(rows.Select(async item => (item, await _api.GetTicketAsync(item.Id))));
            _categoryRows = details.SelectMany<(TicketListItem, TicketDetail), CategoryTableRow>(x => BuildCategoryRows(x)).ToList();
            RenderCategoryRows();
        }
        catch (Exception ex) { MainForm.Message(baa.dvb.BDU(), ex.Message); }
    }
    private async Task LoadUsersAndTypesAsync(Func<Task>? detailOpened = null)
    {
        var types = await _api.GetTicketTypesAsync();
        var users = await _api.GetEmployeeOptionsAsync();
        var activeUsers = users.Data.Where(u => u.Status == baa.dvb.Da() || u.Status == baa.dvb.HV() || u.Status == baa.dvb.wD()).ToList();
        _handlerFilter.Items.Clear();
        _creatorFilter.Items.Clear();
        // An entry with a null value means no filter. Selecting index 0 below resets both filters.
        _handlerFilter.Items.Add(new UserOption(null, baa.dvb.aLG()));
        _creatorFilter.Items.Add(new UserOption(null, baa.dvb.aLg()));
        foreach (var user in activeUsers)
        {
            // The same option object goes into both lists. Its label falls back to the username
            // when the real name is blank.
            var option = new UserOption(user.Id, string.IsNullOrWhiteSpace(user.RealName) ? user.Username : user.RealName);
            _handlerFilter.Items.Add(option);
            _creatorFilter.Items.Add(option);
        }
        _handlerFilter.SelectedIndex = 0;
        _creatorFilter.SelectedIndex = 0;
        // The current type choice is saved before the items are rebuilt, so it can be restored
        // afterwards.
        var selectedType = (_ticketTypeFilter.SelectedItem as TypeOption)?.Value;
        _ticketTypeFilter.Items.Clear();
        _ticketTypeFilter.Items.Add(new TypeOption(null, baa.dvb.aaV()));
        foreach (var type in types) _ticketTypeFilter.Items.Add(new TypeOption(type.Id, type.Name));
        // The saved type is reselected by index. If it no longer exists, FirstOrDefault yields 0,
        // which selects the null entry.
        _ticketTypeFilter.SelectedIndex = Math.Max(0, Enumerable.Range(0, _ticketTypeFilter.Items.Count).FirstOrDefault(i => ((TypeOption)_ticketTypeFilter.Items[i]).Value == selectedType));
        await LoadTicketsAsync();
        // Only the first matching route parameter acts. For a sub-ticket id, its parent ticket
        // opens only when the API returns a parent.
        if (GetRouteParameter(baa.dvb.alT()) == baa.dvb.aHR())
            await ShowTicketTypeManagerAsync();
        else if (long.TryParse(GetRouteParameter(baa.dvb.aeF()), out var requestedId))
            await OpenTicketAsync(requestedId, detailOpened);
        else if (long.TryParse(GetRouteParameter(baa.dvb.BDu()), out var subId) && await _api.GetParentTicketIdAsync(subId) is { } parentId)
            await OpenTicketAsync(parentId, detailOpened);
    }
}
