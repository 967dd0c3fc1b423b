/*
 * Runs the receivables statement workflow on the finance page: finding customers, loading one
 * customer's open records and statement history into grids, and creating, confirming, settling,
 * opening and applying settlements through page._api. selectedCustomer is set only by
 * LoadCustomerAsync, and the create, settle and apply actions reload with it, so a customer must
 * be chosen before those actions refresh correctly. activeStatement is the statement that confirm
 * and settle act on. It is replaced by whatever the server returns after each statement action or
 * history click. Every server call is wrapped in try/catch, and failures are shown through
 * MainForm.Message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

sealed partial class FinanceReceivablesPage : UserControl
{
    private sealed partial class StatementStepsContext
    {
        internal async Task LoadCustomerAsync(ReceivableCustomer customer)
        {
            selectedCustomer = customer;
            // Records whose Status is exactly "issued" are dropped, so the pending grid lists only
            // records not yet on an issued statement. A null CustomerId is sent as 0.
            pendingGrid.DataSource = (await page._api.GetReceivableCustomerRecordsAsync(customer.CustomerId ?? 0)).Where(item => item.Record.Status != "issued").ToList();
            historyGrid.DataSource = (await page._api.GetReceivableCustomerHistoryAsync(customer.CustomerId ?? 0)).ToList();
            // Columns are hidden after binding, so the Id columns are hidden again on each reload.
            pendingGrid.Columns["Id"].Visible = false;
            historyGrid.Columns["Id"].Visible = false;
        }

        /// <summary>
        /// This is an async void event handler, so the catch block is the only place errors from
        /// the search call are handled.
        /// </summary>
        internal async void OnSearch(object et, EventArgs es)
        {
            try
            {
                customerGrid.DataSource = (await page._api.GetReceivableCustomersAsync(search.Text)).ToList();

                // The Contains check keeps the indexer from running when binding produced no such
                // column.
                if (customerGrid.Columns.Contains(baa.dvb.aVH()))
                    customerGrid.Columns[baa.dvb.aVH()].Visible = false;
            }
            catch (Exception error)
            {
                MainForm.Message("查询客户失败。", error.Message);
            }
        }

        internal async void OnCustomerSelected(object et, EventArgs es)
        {
            // CurrentRow is null when the grid has no current row. The cast yields null for rows
            // not bound to a ReceivableCustomer, and in either case nothing is loaded.
            ReceivableCustomer? customer = customerGrid.CurrentRow?.DataBoundItem as ReceivableCustomer;

            try
            {
                if (customer != null)
                    await LoadCustomerAsync(customer);
            }
            catch (Exception error)
            {
                MainForm.Message("加载客户往来账失败。", error.Message);
            }
        }

        internal async Task SettleStatementAsync()
        {
            if (activeStatement == null)
                return;

            // Settling happens only when a statement is active and the user answers Yes.
            if (MessageBox.Show(form, baa.dvb.BFi(), baa.dvb.BFJ(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            try
            {
                // The server's returned statement replaces the local one, so the status line shows
                // the settled statement.
                activeStatement = await page._api.SettleReceivableStatementAsync(activeStatement.Statement.Id);
                statusLine.Text = baa.dvb.BFj() + activeStatement.Statement.StatementNo + baa.dvb.BFK();
                // Assumes a customer was loaded; a null here throws inside the try and is reported
                // through MainForm.Message.
                await LoadCustomerAsync(selectedCustomer!);
            }
            catch (Exception error)
            {
                MainForm.Message(baa.dvb.BFk(), error.Message);
            }
        }

        internal async Task CreateStatementAsync()
        {
            List<long> ids = GetSelectedEntryIds();

            if (ids.Count == 0)
            {
                MessageBox.Show(form, baa.dvb.BFm(), baa.dvb.wq(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                activeStatement = await page._api.CreateReceivableStatementAsync(ids);

                // LoadCustomerAsync does not touch activeStatement, and preview holds the new
                // statement across the reload. After the reload, the current grid shows its
                // entries.
                ReceivableStatementDetail preview = activeStatement;

                await LoadCustomerAsync(selectedCustomer!);
                activeStatement = preview;
                statusLine.Text = baa.dvb.BFj() + activeStatement.Statement.StatementNo + baa.dvb.BFN();
                currentMeta.Text = baa.dvb.BFn() + activeStatement.Statement.StatementNo + baa.dvb.BFO();
                currentGrid.DataSource = activeStatement.Entries;

                MessageBox.Show(form, baa.dvb.BFo() + activeStatement.Statement.StatementNo + baa.dvb.BFP() + activeStatement.Statement.TotalOutstandingAmount.ToString(baa.dvb.Gr()), baa.dvb.BFp(), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception error)
            {
                MainForm.Message(baa.dvb.BFQ(), error.Message);
            }
        }

        internal async Task ApplySettlementsAsync()
        {
            List<long> ids = GetSelectedEntryIds();

            if (ids.Count == 0)
            {
                MessageBox.Show(form, baa.dvb.BFq(), baa.dvb.wq(), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Only the total shown in the prompt comes from here. It is the sum of Balance over
            // rows whose first cell holds true. Null or non-bool cells count as unchecked, and
            // rows not bound to a ReceivableRow add 0. For example, two checked rows with balances
            // 120.50 and 79.50 give 200.00.
            decimal amount = entryGrid.Rows.Cast<DataGridViewRow>().Where(rw =>
            {
                object? value = rw.Cells[0].Value;
                return value is bool b && b;
            }).Sum(rw => (rw.DataBoundItem as ReceivableRow)?.Balance ?? 0m);

            if (MessageBox.Show(form, baa.dvb.BFR() + ids.Count + baa.dvb.BFr() + amount.ToString(baa.dvb.Gr()) + baa.dvb.BFS(), baa.dvb.BFs(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;

            try
            {
                ReceivableSettlementApplicationResult result = await page._api.CreateReceivableSettlementApplicationsAsync(ids);
                string message = baa.dvb.BFT() + result.CreatedCount + baa.dvb.BFt() + result.SkippedCount + baa.dvb.BFU();

                // The message lists at most the first 8 skipped entries, whatever SkippedCount
                // reports.
                if (result.Skipped.Count > 0)
                    message += baa.dvb.BFu() + string.Join(baa.dvb.eH(), result.Skipped.Take(8));

                // The icon becomes a warning when nothing was created, even if the call succeeded.
                MessageBox.Show(form, message, baa.dvb.BFV(), MessageBoxButtons.OK, result.CreatedCount > 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                await LoadCustomerAsync(selectedCustomer!);
            }
            catch (Exception error)
            {
                MainForm.Message(baa.dvb.BFv(), error.Message);
            }
        }

        internal async Task ConfirmStatementAsync()
        {
            if (activeStatement == null)
                return;

            if (MessageBox.Show(form, baa.dvb.BFL(), baa.dvb.aVR(), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            try
            {
                // Unlike create, settle and apply, confirming does not reload the customer, so the
                // pending and history grids keep their old contents.
                activeStatement = await page._api.ConfirmReceivableStatementAsync(activeStatement.Statement.Id);
                statusLine.Text = baa.dvb.BFj() + activeStatement.Statement.StatementNo + baa.dvb.BFl();
            }
            catch (Exception error)
            {
                MainForm.Message(baa.dvb.BFM(), error.Message);
            }
        }

        internal async void OnHistoryCellClick(object et, DataGridViewCellEventArgs e)
        {
            // RowIndex is -1 for header clicks, which have no bound item.
            if (e.RowIndex < 0)
                return;

            if (historyGrid.Rows[e.RowIndex].DataBoundItem is not ReceivableStatement item)
                return;

            try
            {
                activeStatement = await page._api.GetReceivableStatementAsync(item.Id);

                // A null result leaves activeStatement null, so confirm and settle do nothing
                // until another statement is loaded. The grids keep their previous contents.
                if (activeStatement == null)
                    return;

                statusLine.Text = baa.dvb.BFj() + activeStatement.Statement.StatementNo + baa.dvb.IZ() + StatementStatusText(activeStatement.Statement.Status);
                currentMeta.Text = baa.dvb.BFn() + activeStatement.Statement.StatementNo + baa.dvb.BFW() + StatementStatusText(activeStatement.Statement.Status);
                // Clearing DataSource first forces the grid to rebind even when the new entries
                // list is the same object.
                currentGrid.DataSource = null;
                currentGrid.DataSource = activeStatement.Entries;
                entryGrid.DataSource = null;
                // This hides the first column, the one ApplySettlementsAsync reads as a checkbox,
                // while the entry grid shows a statement's entries.
                entryGrid.Columns[0].Visible = false;
                entryGrid.DataSource = activeStatement.Entries;
            }
            catch (Exception error)
            {
                MainForm.Message(baa.dvb.BFw(), error.Message);
            }
        }
    }
}
