/*
 * Event handlers for the customer list page that turn user actions into data reloads or dialogs.
 * Search, Enter in the keyword box and filter reset all set _page to 1 and then call
 * LoadDataAsync(null), while refresh and initial load call LoadDataAsync() with no argument.
 * Clicks in the _actions grid open a context menu, an edit dialog or a detail dialog for the
 * CustomerRow bound to the clicked row.
 */
using System.Drawing;
using static IntegratedManagement.Client.UiText;

namespace IntegratedManagement.Client;

internal sealed partial class CustomerListPage : UserControl
{
    private async void OnRefreshRequested()
    {
        await LoadDataAsync();
    }

    private async void OnKeywordKeyDown(object? sender, KeyEventArgs e)
    {
        // Only Enter starts a search; every other key leaves the list as it is.
        if (e.KeyCode != Keys.Enter)
        {
            return;
        }
        // The reload starts again from page 1, because the new keyword may give fewer pages than
        // the current page number.
        _page = 1;
        await LoadDataAsync(null);
    }

    private async void OnSearchRequested()
    {
        _page = 1;
        await LoadDataAsync(null);
    }

    private async void OnResetFilters(object? sender, EventArgs e)
    {
        _keyword.Clear();
        _level.SelectedIndex = 0;
        _bookkeeping.SelectedIndex = 0;
        _taxLevel.SelectedIndex = 0;
        _manager.SelectedIndex = 0;
        _industry.SelectedIndex = 0;
        _accountant.SelectedIndex = 0;

        _createdStart.Checked = _createdEnd.Checked = false;
        // The quick-filter flags are cleared as well, so the reload applies no filter left over
        // from before.
        _filterNewThisMonth = _filterDeal = _filterActive = _filterInactive = false;

        _page = 1;
        await LoadDataAsync(null);
    }

    private async void StartSecondaryLoad()
    {
        await LoadCustomersAsync();
    }

    private async void StartInitialLoad()
    {
        await LoadDataAsync();
    }

    private async void OnActionCellClick(object? sender, DataGridViewCellEventArgs e)
    {
        // Header clicks arrive with index -1, and rows not bound to a CustomerRow are ignored.
        if (e.RowIndex < 0 || e.ColumnIndex < 0 || _actions.Rows[e.RowIndex].DataBoundItem is not CustomerRow customer)
        {
            return;
        }

        string? column = _actions.Columns[e.ColumnIndex].Name;

        if (column == ColumnKeys.More)
        {
            var menu = new ContextMenuStrip();
            AttachCustomerActions(menu.Items.Add(UiText.Text(-813)), menu.Items.Add(UiText.Text(-926)), customer);
            // The menu opens at the bottom-left corner of the clicked cell.
            Rectangle rectangle = _actions.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, true);
            menu.Show(_actions, new Point(rectangle.Left, rectangle.Bottom));
            return;
        }

        if (column == ColumnKeys.Edit)
        {
            try
            {
                CustomerDetail detail = await _api.GetCustomerAsync(customer.Id);
                if (detail == null)
                {
                    return;
                }

                using var dlg = new CustomerCreateDialog(_api, detail);
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    // The update is sent first, then the dialog's pending files are uploaded under
                    // the same id, then the list is reloaded.
                    await _api.UpdateCustomerAsync(customer.Id, dlg.Value);
                    await dlg.UploadPendingFilesAsync(customer.Id);
                    await LoadDataAsync(null);
                }
            }
            catch (Exception ex)
            {
                // A failure in the fetch, update, upload or reload is shown as a message and is
                // not rethrown.
                MainForm.Message(UiText.Text(-818), ex.Message);
            }
            return;
        }

        if (column == ColumnKeys.Detail)
        {
            using var dlg = CreateDetailDialog(customer.Id, true);
            dlg.ShowDialog(this);
        }
    }
}
