/*
 * Wires event handlers for the customer list page and the dialogs it opens. Clicks on statistic
 * cards apply a quick filter, the filter combo box is custom-drawn, and per-customer menu items
 * open or delete a customer. A claim dialog searches and claims customers, and a merge dialog
 * saves a merge. Handlers that change data call _api, then reload the page through
 * LoadDataAsync(null); any exception is caught and shown through MainForm.Message.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

sealed partial class CustomerListPage : UserControl
{
    /// <summary>
    /// All three controls share one statIndex, so a click on the card, its caption or its value
    /// applies the same quick filter.
    /// </summary>
    void AttachStatisticsHandlers(Control card, Control caption, Control value, int statIndex)
    {
        card.Click += async (_, _) => await ApplyQuickFilterAsync(statIndex);
        caption.Click += async (_, _) => await ApplyQuickFilterAsync(statIndex);
        value.Click += async (_, _) => await ApplyQuickFilterAsync(statIndex);
    }

    static void RunOnClosed(Form form, Action close)
    {
        form.FormClosed += (_, _) => close();
    }

    static void DrawCustomerFilterItems(ComboBox combo)
    {
        combo.DrawItem += (_, e) =>
        {
            e.DrawBackground();
            // e.Index is -1 when the closed box is drawn with no item, so the combo's own Text is
            // drawn instead.
            var text = e.Index >= 0 && e.Index < combo.Items.Count ? combo.GetItemText(combo.Items[e.Index]) : combo.Text;
            // While entry 0 is selected, it is drawn lighter both in the closed box and in the
            // list; every other case uses the darker colour.
            var color = combo.SelectedIndex == 0 && (e.Index < 0 || e.Index == 0) ? Color.FromArgb(148, 163, 184) : Color.FromArgb(71, 85, 105);
            // The text is inset 7 pixels on each side, and its width is clamped at zero, so bounds
            // 10 wide give max(0, -4) = 0.
            TextRenderer.DrawText(e.Graphics, text, CustomerFilterFont, new Rectangle(e.Bounds.X + 7, e.Bounds.Y, Math.Max(0, e.Bounds.Width - 14), e.Bounds.Height), color, TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
            e.DrawFocusRectangle();
        };
    }

    void AttachCustomerActions(ToolStripItem open, ToolStripItem delete, CustomerRow customer)
    {
        open.Click += (_, _) =>
        {
            // The using declaration disposes the dialog once ShowDialog returns.
            using var dialog = CreateDetailDialog(customer.Id, false);
            dialog.ShowDialog(this);
        };
        delete.Click += async (_, _) =>
        {
            // Any answer other than Yes returns before the API is called.
            if (MessageBox.Show(this, baa.dvb.Bei() + customer.Name + baa.dvb.atT(), baa.dvb.awE(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try
            {
                await _api.DeleteCustomerAsync(customer.Id);
                // This reload runs only if the delete succeeded; a thrown exception skips it and
                // shows the message instead.
                await LoadDataAsync(null);
            }
            catch (Exception ex)
            {
                MainForm.Message(baa.dvb.BeJ(), ex.Message);
            }
        };
    }

    void AttachClaimableCustomers(Form dialog, DataGridView grid, TextBox keyword, Button search)
    {
        // The search button, the Enter key and a successful claim all reload the grid through this
        // function.
        async Task LoadClaimableAsync()
        {
            try
            {
                grid.DataSource = (await _api.GetClaimableCustomersAsync(keyword.Text)).ToList();
            }
            catch (Exception ex)
            {
                MainForm.Message(baa.dvb.BeL(), ex.Message);
            }
        }
        search.Click += async (_, _) => await LoadClaimableAsync();
        keyword.KeyDown += async (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) await LoadClaimableAsync();
        };
        grid.CellContentClick += async (_, e) =>
        {
            // Header clicks (row -1) and clicks outside the named column are ignored.
            if (e.RowIndex < 0 || grid.Columns[e.ColumnIndex].Name != baa.dvb.aTd()) return;
            if (grid.Rows[e.RowIndex].DataBoundItem is not ClaimableCustomerRow row) return;
            if (MessageBox.Show(dialog, baa.dvb.Bej() + row.Name + baa.dvb.atT(), baa.dvb.BeK(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try
            {
                await _api.ClaimCustomerAsync(row.Id);
                // Both lists are refreshed, so the claimed customer leaves the claim grid and
                // appears on the page.
                await LoadClaimableAsync();
                await LoadDataAsync(null);
            }
            catch (Exception ex)
            {
                MainForm.Message(baa.dvb.Bek(), ex.Message);
            }
        };
    }

    static IEnumerable<CustomerRow> OtherCustomers(IEnumerable<CustomerRow> rows, CustomerDetail customer) => rows.Where(row => row.Id != customer.Id);

    void AttachMergeSave(Form dialog, ComboBox primary, Button save, List<CustomerRow> rows)
    {
        save.Click += async (_, _) =>
        {
            // Without a selected primary customer, the click does nothing.
            if (primary.SelectedItem is not CustomerRow primaryCustomer) return;
            if (MessageBox.Show(dialog, baa.dvb.Bel(), baa.dvb.BeM(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
            try
            {
                // Disabling the button blocks a second merge while this one is pending; finally
                // re-enables it even after a failure.
                save.Enabled = false;
                var envelope = await _api.MergeCustomersAsync(rows.Select(x => x.Id).ToList(), primaryCustomer.Id);
                // The dialog closes before the result message appears, and that message is owned
                // by the page.
                dialog.DialogResult = DialogResult.OK;
                dialog.Close();
                MessageBox.Show(this, $"{baa.dvb.Bem()}{envelope.MergedCustomerIds.Count}{baa.dvb.BeN()}{primaryCustomer.Name}{baa.dvb.GF()}");
            }
            catch (Exception ex)
            {
                MainForm.Message(baa.dvb.Ben(), ex.Message);
            }
            finally
            {
                save.Enabled = true;
            }
        };
    }
}
