/*
 * Loads ticket data into the ticket management page and opens a modal dialog for managing ticket
 * types. The data shown covers the filtered ticket list with its counters and cards, and one
 * ticket's detail view with its sub-ticket and audit grids. Each method awaits the page's API
 * client, writes the results into the page's controls and fields, and reports exceptions through
 * MainForm.Message instead of letting them escape. OpenTicketAsync stores the opened ticket's id
 * in _selectedId, and LoadTicketsAsync uses it to reselect that row after rebuilding the list.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

internal sealed partial class TicketManagementPage : UserControl
{
    /// <summary>
    /// Errors here are absorbed: on failure the summary is applied with null data and a fallback
    /// text, so LoadTicketsAsync, which awaits this last, never fails because of the summary.
    /// </summary>
    private async Task LoadHandlingSummaryAsync()
    {
        try
        {
            var response = await this._api.GetTicketHandlingSummaryAsync();
            this.ApplyHandlingSummary(response, null);
        }
        catch (System.Exception)
        {
            // The request may finish after the page is closed, and updating a disposed control
            // would throw, so the fallback is skipped then.
            if (!this.IsDisposed)
            {
                this.ApplyHandlingSummary(null, baa.dvb.BdB());
            }
        }
    }

    private async Task ShowTicketTypeManagerAsync()
    {
        try
        {
            // The three lookups run one after another before any UI is built, so a failure in any
            // of them reaches the outer catch and no dialog appears. Page 1 with size 200 means at
            // most the first 200 types and roles are loaded.
            var response = await this._api.GetTicketTypeAdminListAsync(null, 1, 200);
            IReadOnlyList<FinanceSubjectOption> subjects = await this._api.GetIncomeSubjectsAsync();
            var managedRolesResponse = await this._api.GetManagedRolesAsync(null, 1, 200);
            // The subjects and roles are captured by the local functions below and passed to the
            // add and edit helpers.
            List<ManagedRole> roles = managedRolesResponse.Data;
            var form = new Form
            {
                Text = baa.dvb.Bdc(),
                StartPosition = FormStartPosition.CenterParent,
                Size = new Size(900, 560),
                MinimumSize = new Size(760, 440),
                BackColor = Color.FromArgb(244, 247, 252)
            };
            try
            {
                // AutoGenerateColumns is off, so only the five columns added below appear. The
                // grid is read-only with full-row selection, so edit and delete act on the
                // selected row rather than on cell edits.
                var view = new DataGridView
                {
                    Dock = DockStyle.Fill,
                    AutoGenerateColumns = false,
                    AllowUserToAddRows = false,
                    ReadOnly = true,
                    RowHeadersVisible = false,
                    SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                    BackgroundColor = Color.White,
                    BorderStyle = BorderStyle.None,
                    AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
                };
                view.Columns.Add(new DataGridViewTextBoxColumn
                {
                    HeaderText = baa.dvb.aLT(),
                    DataPropertyName = baa.dvb.RX(),
                    FillWeight = 130f
                });
                view.Columns.Add(new DataGridViewTextBoxColumn
                {
                    HeaderText = baa.dvb.aLt(),
                    DataPropertyName = baa.dvb.vx(),
                    FillWeight = 120f
                });
                view.Columns.Add(new DataGridViewTextBoxColumn
                {
                    HeaderText = baa.dvb.aLU(),
                    DataPropertyName = baa.dvb.amf(),
                    FillWeight = 110f
                });
                view.Columns.Add(new DataGridViewTextBoxColumn
                {
                    HeaderText = baa.dvb.aLu(),
                    DataPropertyName = baa.dvb.BdD(),
                    FillWeight = 70f
                });
                // Fill weights are relative. With 130, 120, 110, 70 and 80, which sum to 510, the
                // first column gets about 130/510, roughly 25% of the width.
                view.Columns.Add(new DataGridViewTextBoxColumn
                {
                    HeaderText = baa.dvb.aCI(),
                    DataPropertyName = baa.dvb.aBa(),
                    FillWeight = 80f,
                    DefaultCellStyle = new DataGridViewCellStyle
                    {
                        Format = baa.dvb.aaC()
                    }
                });
                view.DataSource = response.List;
                // RightToLeft flow puts the first control added at the right edge, so cancel sits
                // rightmost and delete leftmost.
                var footer = new FlowLayoutPanel
                {
                    Dock = DockStyle.Bottom,
                    Height = 54,
                    FlowDirection = FlowDirection.RightToLeft,
                    Padding = new Padding(10),
                    WrapContents = false
                };
                Button cancelButton = TicketManagementPage.CreateSecondaryButton(baa.dvb.zs());
                // With DialogResult set and the button registered as the form's CancelButton, both
                // a click and the Escape key close the modal dialog.
                cancelButton.DialogResult = DialogResult.Cancel;
                Button newTypeButton = TicketManagementPage.CreateSecondaryButton(baa.dvb.It());
                Button editButton = TicketManagementPage.CreateSecondaryButton(baa.dvb.SJ());
                Button deleteButton = TicketManagementPage.CreatePrimaryButton(baa.dvb.Bdd());
                footer.Controls.AddRange(new Control[]
                {
                    cancelButton,
                    newTypeButton,
                    editButton,
                    deleteButton
                });
                form.Controls.Add(view);
                form.Controls.Add(footer);
                form.CancelButton = cancelButton;
                // New, edit and delete work on the grid in place; the editor is EditTypeAsync.
                Task CreateTypeAsync() => AddTypeAsync(view, subjects, roles, form);
                Task EditTypeAsync() => EditSelectedTypeAsync(view, subjects, roles, form);
                Task DeleteTypeAsync() => DeleteSelectedTypeAsync(view, form);

                // Async delegate handlers return void, so each one catches its own exceptions and
                // shows them under an action-specific title instead of letting them reach the
                // message loop.
                newTypeButton.Click += async delegate
                {
                    try
                    {
                        await CreateTypeAsync();
                    }
                    catch (System.Exception ex)
                    {
                        MainForm.Message(baa.dvb.BDD(), ex.Message);
                    }
                };
                editButton.Click += async delegate
                {
                    try
                    {
                        await EditTypeAsync();
                    }
                    catch (System.Exception ex)
                    {
                        MainForm.Message(baa.dvb.BDc(), ex.Message);
                    }
                };
                deleteButton.Click += async delegate
                {
                    try
                    {
                        await DeleteTypeAsync();
                    }
                    catch (System.Exception ex)
                    {
                        MainForm.Message(baa.dvb.BDd(), ex.Message);
                    }
                };
                // ShowDialog blocks until the dialog closes, and a modal form is not disposed on
                // close, so the finally block below releases it.
                form.ShowDialog(this);
            }
            finally
            {
                if (form != null)
                {
                    form.Dispose();
                }
            }
        }
        catch (System.Exception ex)
        {
            MainForm.Message(baa.dvb.BdE(), ex.Message);
        }
    }

    /// <summary>
    /// Nothing happens without a selected sub-ticket, or if the prompt returns null, empty or
    /// whitespace.
    /// </summary>
    private async Task UpdateSelectedSubTicketWithReasonAsync()
    {
        TicketSubItem sub = this.GetSelectedSub();
        if (!(sub == null))
        {
            string reason = TicketManagementPage.PromptForText(baa.dvb.Bde(), baa.dvb.BDj());
            if (!string.IsNullOrWhiteSpace(reason))
            {
                await this.RunActionAsync(async () =>
                {
                    // The update sends two fields: a fixed status literal and the entered reason.
                    await this._api.UpdateTicketSubValueAsync(sub.Id, new Dictionary<string, object?>
                    {
                        [baa.dvb.KP()] = "\u5728\u529e",
                        [baa.dvb.KC()] = reason
                    });
                    // RefreshPageAsync runs first, then the parent ticket is reopened by
                    // sub.TicketId so the detail view shows the updated sub-ticket.
                    await this.RefreshPageAsync();
                    await this.OpenTicketAsync(sub.TicketId);
                });
            }
        }
    }

    /// <summary>
    /// The optional detailOpened callback runs only after the detail has been fully rendered. Its
    /// exceptions are caught and reported like load errors.
    /// </summary>
    private async Task OpenTicketAsync(long id, Func<Task>? detailOpened = null)
    {
        try
        {
            TicketDetail ticketDetail = await this._api.GetTicketAsync(id);
            // A null result is turned into an exception so the catch reports it, and the view is
            // not switched.
            if (ticketDetail == null)
            {
                throw new InvalidOperationException(baa.dvb.BDV());
            }
            // This is set before the views switch, and LoadTicketsAsync later reads it to reselect
            // this ticket in the list grid.
            this._selectedId = id;
            this._listView.Visible = false;
            this._detailView.Visible = true;
            // The heading uses OrderName and falls back to SubjectName when OrderName is blank.
            this._detail.Text = $"{(string.IsNullOrWhiteSpace(ticketDetail.OrderName) ? ticketDetail.SubjectName : ticketDetail.OrderName)}{baa.dvb.BDv()}{ticketDetail.Id}{baa.dvb.BDW()}{TicketManagementPage.TranslateCode(ticketDetail.Status)}{baa.dvb.BDw()}{ticketDetail.CustomerName}{baa.dvb.BDX()}{ticketDetail.CustomerId}{baa.dvb.BDx()}{ticketDetail.SubjectName}{baa.dvb.BDY()}{ticketDetail.OrderName}{baa.dvb.BDy()}{ticketDetail.SalesName}{baa.dvb.BDZ()}{ticketDetail.CreatedAt}{baa.dvb.BDz()}{ticketDetail.TotalCost.ToString(baa.dvb.Gr())}{baa.dvb.BdA()}{ticketDetail.Remark}";
            List<TicketSubItem> completed = ticketDetail.SubTickets.Where(IsSubItemFinished).ToList();
            // Except uses set semantics, so besides removing the finished items it also drops
            // duplicate entries among the remaining ones.
            List<TicketSubItem> active = ticketDetail.SubTickets.Except(completed).ToList();
            // The grid is reset to null before the new list is assigned, which clears the old
            // binding so its rows are rebuilt from the new data.
            this._subGrid.DataSource = null;
            this._subGrid.DataSource = active;
            this._completedGrid.DataSource = null;
            this._completedGrid.DataSource = completed;
            this._auditGrid.DataSource = null;
            this._auditGrid.DataSource = ticketDetail.AuditLogs;
            this.RenderDetail(ticketDetail);
            // Only a route parameter that parses to a positive number triggers preselection. That
            // sub-ticket is then selected in whichever grid holds it, and the break stops at the
            // first match in each grid.
            if (long.TryParse(this.GetRouteParameter(baa.dvb.BDu()), out long prefSubId) && prefSubId > 0L)
            {
                foreach (DataGridView grid in new DataGridView[]
                {
                    this._subGrid,
                    this._completedGrid
                })
                {
                    foreach (DataGridViewRow row in grid.Rows)
                    {
                        if (row.DataBoundItem is TicketSubItem item && item.Id == prefSubId)
                        {
                            row.Selected = true;
                            grid.CurrentCell = row.Cells[0];
                            break;
                        }
                    }
                }
            }
            if (detailOpened != null)
            {
                await detailOpened();
            }
        }
        catch (System.Exception ex)
        {
            MainForm.Message(baa.dvb.Bda(), ex.Message);
        }
    }

    private async Task LoadTicketsAsync()
    {
        try
        {
            // A filter with nothing selected passes null to the query.
            string text = (this._status.SelectedItem as TicketManagementPage.StatusOption)?.Value;
            string text2 = (this._statusGroup.SelectedItem as TicketManagementPage.StatusOption)?.Value;
            long? num = (this._ticketTypeFilter.SelectedItem as TicketManagementPage.TypeOption)?.Value;
            // Dates are sent only when their picker is checked. The sort falls back to a default
            // value when no sort option is selected.
            TicketListResult response = await this._api.GetTicketsAsync(baa.dvb.wB(), text, text2, this._keyword.Text, null, (this._handlerFilter.SelectedItem as TicketManagementPage.UserOption)?.Value, (this._creatorFilter.SelectedItem as TicketManagementPage.UserOption)?.Value, num, this._startDate.Checked ? this._startDate.Value.ToString(baa.dvb.gV()) : null, this._endDate.Checked ? this._endDate.Value.ToString(baa.dvb.gV()) : null, (this._sort.SelectedItem as TicketManagementPage.SortOption)?.Value ?? baa.dvb.YG(), this._page, this.PageSize());
            this._items = response.Items;
            this._total = response.Total;
            this._statValues[0].Text = response.AllCount.ToString(baa.dvb.Kk());
            this._statValues[1].Text = response.PendingCount.ToString(baa.dvb.Kk());
            this._statValues[2].Text = response.InProgressCount.ToString(baa.dvb.Kk());
            this._statValues[3].Text = response.CompletedCount.ToString(baa.dvb.Kk());
            this._statValues[4].Text = response.PendingCount.ToString(baa.dvb.Kk());
            string displayName = (string.IsNullOrWhiteSpace(this._user.RealName) ? this._user.Username : this._user.RealName);
            // The count covers only the items on the current page whose HandlerNames exactly
            // equals the user's RealName, or Username if RealName is blank. If 3 items match, the
            // sidebar shows 3; if none match, it shows the server's PendingCount.
            var num2 = Enumerable.Count(this._items, item => item.HandlerNames == displayName);
            this._sidebarPending.Text = ((num2 > 0) ? num2 : response.PendingCount).ToString(baa.dvb.Kk());
            this._sidebarCreated.Text = Enumerable.Count(this._items, item => item.CreatorName == displayName).ToString(baa.dvb.Kk());
            this.UpdateGroupTabs(response);
            this._pageSummary.Text = baa.dvb.Km() + this._total.ToString(baa.dvb.Kk()) + baa.dvb.Bdb() + this._page.ToString() + baa.dvb.aSe();
            this._grid.DataSource = null;
            this._grid.DataSource = this._items;
            // The ToArray snapshot is needed because disposing a card removes it from
            // _cards.Controls, which would otherwise change the collection during enumeration.
            foreach (Control item in this._cards.Controls.Cast<Control>().ToArray())
            {
                item.Dispose();
            }

            foreach (TicketListItem item2 in this._items)
            {
                this._cards.Controls.Add(this.BuildTicketCard(item2));
            }

            this.SizeListView();
            // The summary loads after the list is shown, and its own failures are absorbed inside
            // LoadHandlingSummaryAsync.
            await this.LoadHandlingSummaryAsync();
            // The last opened ticket is reselected if it appears on the reloaded page. If it does
            // not, no row is selected.
            if (this._selectedId is long selectedId)
            {
                foreach (DataGridViewRow row in this._grid.Rows)
                {
                    if (row.DataBoundItem is TicketListItem item3 && item3.Id == selectedId)
                    {
                        row.Selected = true;
                        this._grid.CurrentCell = row.Cells[0];
                        break;
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            MainForm.Message(baa.dvb.BdC(), ex.Message);
        }
    }

    /// <summary>
    /// Does nothing when no sub-ticket is selected. Otherwise it shows the attachments for that
    /// sub-ticket's Id.
    /// </summary>
    private async Task OpenSelectedSubTicketAsync()
    {
        TicketSubItem sub = this.GetSelectedSub();
        if (sub == null)
        {
            return;
        }
        await this.ShowAttachmentsAsync(sub.Id);
    }
}
