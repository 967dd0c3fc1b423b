/*
 * Runs the customer list's commands: creating a customer, applying a quick filter, and moving
 * selected customers to another owner in one batch. Each command calls the shared _api client, and
 * on success sets _page to 1 and calls LoadDataAsync so the grid reloads from its first page. The
 * transfer dialog is built in code, and the list reloads only when its save handler closes the
 * dialog with OK.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

sealed partial class CustomerListPage : UserControl
{
    /// <summary>
    /// Nothing is sent unless the dialog returns OK; any exception is shown as a message, and
    /// finally disposes the dialog even on the early return.
    /// </summary>
    async Task AddCustomerAsync()
    {
        var dialog = new CustomerCreateDialog(_api);
        try
        {
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            var id = await _api.CreateCustomerAsync(dialog.Value);
            // Files are uploaded only for a positive id; otherwise the list still reloads.
            if (id > 0) await dialog.UploadPendingFilesAsync(id);
            _page = 1;
            await LoadDataAsync();
        }
        catch (Exception ex) { MainForm.Message(baa.dvb.asH(), ex.Message); }
        finally { dialog.Dispose(); }
    }

    /// <summary>
    /// Index 0 clears every filter and sets no flag; 1 through 4 each set exactly one flag, e.g. 2
    /// leaves only _filterActive true.
    /// </summary>
    async Task ApplyQuickFilterAsync(int index)
    {
        // Resetting everything first keeps quick filters exclusive of each other and of earlier
        // input.
        _keyword.Clear(); _level.SelectedIndex = _bookkeeping.SelectedIndex = _taxLevel.SelectedIndex = _manager.SelectedIndex = _industry.SelectedIndex = _accountant.SelectedIndex = 0; _createdStart.Checked = _createdEnd.Checked = false; _filterNewThisMonth = _filterDeal = _filterActive = _filterInactive = false;
        if (index == 1) _filterNewThisMonth = true; else if (index == 2) _filterActive = true; else if (index == 3) _filterDeal = true; else if (index == 4) _filterInactive = true;
        _page = 1;
        await LoadDataAsync();
    }

    async Task TransferSelectedCustomersAsync()
    {
        // Rows not bound to a CustomerRow are dropped and Distinct keeps one id per customer, so
        // the count checked against 500 is of unique customers.
        var rows = _grid.SelectedRows.Cast<DataGridViewRow>().Select(row => row.DataBoundItem).OfType<CustomerRow>().ToList();
        var ids = rows.Select(row => row.Id).Distinct().ToList();
        if (ids.Count == 0) { MessageBox.Show(this, baa.dvb.ash()); return; }
        if (ids.Count > 500) { MessageBox.Show(this, baa.dvb.asI()); return; }
        var managers = (await _api.GetCustomerTransferManagerOptionsAsync()).ToList();
        if (managers.Count == 0) { MessageBox.Show(this, baa.dvb.asi()); return; }
        using var dialog = new Form { Text = baa.dvb.asJ(), Width = 480, Height = 235, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Color.White };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(20), ColumnCount = 2, RowCount = 3 };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100)); layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); for (int i = 0; i < 3; i++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        var mode = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList }; mode.Items.AddRange(new object[] { baa.dvb.asj(), baa.dvb.asK() }); mode.SelectedIndex = 0;
        var target = new ComboBox { Dock = DockStyle.Fill, DropDownStyle = ComboBoxStyle.DropDownList, DisplayMember = baa.dvb.RX(), DataSource = managers };
        layout.Controls.Add(new Label { Text = baa.dvb.ask(), AutoSize = true, Anchor = AnchorStyles.Left }, 0, 0); layout.Controls.Add(new Label { Text = ids.Count.ToString(), AutoSize = true, Anchor = AnchorStyles.Left }, 1, 0);
        layout.Controls.Add(new Label { Text = $"{baa.dvb.asL()}", AutoSize = true, Anchor = AnchorStyles.Left }, 0, 1); layout.Controls.Add(mode, 1, 1);
        layout.Controls.Add(new Label { Text = baa.dvb.asl(), AutoSize = true, Anchor = AnchorStyles.Left }, 0, 2); layout.Controls.Add(target, 1, 2);
        // Any index other than 0 loads agents, labelled by company name, else real name, else
        // username. The check after the await stops a late reply from replacing the list once the
        // user has switched back to 0. On failure, setting index 0 reruns this handler and
        // restores the managers.
        mode.SelectedIndexChanged += async (_, _) => { try { if (mode.SelectedIndex == 0) { target.DisplayMember = baa.dvb.RX(); target.DataSource = managers; } else { var users = await _api.GetCustomerAgentOptionsAsync(); if (mode.SelectedIndex == 0) return; target.DisplayMember = baa.dvb.RX(); target.DataSource = users.Select(x => new CustomerManagerOption(x.Id, string.IsNullOrWhiteSpace(x.CompanyName) ? string.IsNullOrWhiteSpace(x.RealName) ? x.Username : x.RealName : x.CompanyName)).ToList(); } } catch (Exception ex) { MainForm.Message(baa.dvb.BeP(), ex.Message); mode.SelectedIndex = 0; } };
        var actions = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 50, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var save = new Button { Text = baa.dvb.asM(), Width = 96, Height = 32, BackColor = Color.FromArgb(37, 99, 235), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
        var cancel = new Button { Text = baa.dvb.hr(), Width = 76, Height = 32, DialogResult = DialogResult.Cancel };
        // Mode 0 sends the chosen id second and null last; other modes send 0 second and the
        // chosen id last. Only success sets OK; save is re-enabled either way.
        save.Click += async (_, _) => { if (target.SelectedItem is not CustomerManagerOption selected) return; try { save.Enabled = false; await _api.BatchTransferCustomersAsync(ids, mode.SelectedIndex == 0 ? selected.Id : 0, mode.SelectedIndex == 0 ? baa.dvb.BdS() : baa.dvb.BeO(), mode.SelectedIndex != 0 ? selected.Id : null); dialog.DialogResult = DialogResult.OK; dialog.Close(); } catch (Exception ex) { MainForm.Message(baa.dvb.Beo(), ex.Message); } finally { save.Enabled = true; } };
        actions.Controls.AddRange(new Control[] { save, cancel }); dialog.Controls.Add(layout); dialog.Controls.Add(actions);
        // Cancel or closing the window gives a result other than OK, so the list is not reloaded.
        if (dialog.ShowDialog(this) == DialogResult.OK) { _page = 1; await LoadDataAsync(); }
    }
}
