/*
 * Shows either a ticket board or a task board in one control, chosen by the view string passed to
 * the constructor. The constructor builds a header with a create button, four stat cards, a list
 * title with either a create button or a status filter, and a grid whose columns depend on the
 * view. LoadDataAsync fetches the board from the API into _data, and Display then fills the stat
 * labels and binds the grid. Changing the filter calls Display again over the stored data without
 * refetching. Grid events format cells, paint them and turn clicks into calls to the optional
 * route callback.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IntegratedManagement.Client;

sealed class TicketBoardPage : UserControl
{
    readonly ClientApi _api;
    readonly string _view;
    /// <summary>
    /// Optional route callback. When null, the create buttons await a completed task and action
    /// clicks return early.
    /// </summary>
    readonly Func<string, Task>? _navigate;
    /// <summary>
    /// Four value labels created before the cards, so Display can write them by index 0 to 3 in
    /// card order.
    /// </summary>
    readonly Label[] _stats;
    readonly DataGridView _grid = new();
    readonly ComboBox _filter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 176 };
    /// <summary>
    /// Last successfully loaded board. It stays null until the first load succeeds, and a failed
    /// load keeps the previous value.
    /// </summary>
    TicketBoardResult? _data;

    public TicketBoardPage(ClientApi api, ClientUser user, string view, string title, Func<string, Task>? navigateRoute = null)
    {
        _api=api;_view=view;_navigate=navigateRoute;Tag="TicketBoard";Padding=new Padding(0);BackColor=ReferenceUi.Background;
        _stats=Enumerable.Range(0,4).Select(_=>ReferenceUi.Text("0",20,true)).ToArray();
        var header=new Panel{Dock=DockStyle.Top,Height=104,BackColor=Color.White,Padding=new Padding(20)};
        var heading=ReferenceUi.Text(title,18,true);heading.Location=new Point(20,14);
        var newButton=ReferenceUi.Button(view==ClientText.TicketBoardView?ClientText.CreateTicket:ClientText.CreateAdjustmentTask,true,102);
        newButton.Location=new Point(20,52);newButton.Click+=async(_,_)=>await (_navigate?.Invoke(view==ClientText.TicketBoardView?ClientText.RouteCreateTicket:ClientText.RouteCreateAdjustmentTask) ?? Task.CompletedTask);
        header.Controls.AddRange(new Control[]{heading,newButton});
        var metrics=new TableLayoutPanel{Dock=DockStyle.Top,Height=212,ColumnCount=4,Padding=new Padding(20,20,20,40),BackColor=Color.White};
        // Caption order must match the order in which Display fills _stats: the three counts, then
        // cost or overdue.
        string[] titles=view==ClientText.TicketBoardView?new[]{ClientText.StatPending,ClientText.StatProcessing,ClientText.StatCompleted,ClientText.StatTotalWorkCost}:new[]{ClientText.StatPendingAcceptance,ClientText.StatInProgress,ClientText.StatTaskCompleted,ClientText.StatOverdue};
        Color[] accents={Color.FromArgb(97,151,24),Color.FromArgb(47,158,240),Color.FromArgb(135,66,204),Color.FromArgb(233,56,150)};
        Color[] fills={Color.FromArgb(247,255,237),Color.FromArgb(232,247,255),Color.FromArgb(249,241,255),Color.FromArgb(255,241,243)};
        // Each card draws a 4-pixel accent bar on its left edge. The accent is copied into a local
        // each iteration because the for-loop variable i is one variable shared by all the
        // lambdas, and it would be 4 when they run.
        for(var i=0;i<4;i++){metrics.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,25));var card=ReferenceUi.Card(100,18);card.Dock=DockStyle.Fill;card.Margin=new Padding(0,0,18,0);card.BackColor=fills[i];var captionLabel=ReferenceUi.Text(titles[i],11,false,Color.FromArgb(90,90,90));captionLabel.AutoSize=false;captionLabel.Dock=DockStyle.Top;captionLabel.Height=58;captionLabel.TextAlign=ContentAlignment.BottomCenter;_stats[i].AutoSize=false;_stats[i].Dock=DockStyle.Fill;_stats[i].TextAlign=ContentAlignment.TopCenter;_stats[i].ForeColor=accents[i];card.Controls.Add(_stats[i]);card.Controls.Add(captionLabel);var color=accents[i];card.Paint+=(_,e)=>{using var pen=new Pen(color,4);e.Graphics.DrawLine(pen,2,4,2,card.Height-4);};metrics.Controls.Add(card,i,0);}
        var panel=new Panel{Dock=DockStyle.Fill,BackColor=Color.White,Padding=new Padding(20,18,20,18)};
        var filters=new Panel{Dock=DockStyle.Top,Height=92};
        var listTitle=ReferenceUi.Text(view==ClientText.TicketBoardView?ClientText.TicketListTitle:ClientText.TaskBoardListTitle,13,true);listTitle.Location=new Point(0,5);filters.Controls.Add(listTitle);
        // The ticket view gets a second create button. The task view instead gets the status
        // filter, whose item order must match the index cases in Display.
        if(view==ClientText.TicketBoardView){var create=ReferenceUi.Button(ClientText.Create,false,88);create.Location=new Point(0,38);create.Click+=async(_,_)=>await (_navigate?.Invoke(ClientText.RouteCreateTicket) ?? Task.CompletedTask);filters.Controls.Add(create);}
        else {_filter.Items.AddRange(new object[]{ClientText.All,ClientText.PendingAcceptance,ClientText.Pending,ClientText.InProgress,ClientText.Completed,ClientText.StatOverdue});_filter.SelectedIndex=0;_filter.Location=new Point(0,38);_filter.SelectedIndexChanged+=(_,_)=>ApplyTaskFilter();filters.Controls.Add(_filter);}
        ReferenceUi.Grid(_grid);
        if(view==ClientText.TicketBoardView)foreach(var c in new[]{(ClientText.Id,ClientText.DtoTicketId,70),(ClientText.Title,ClientText.DtoTicketTitle,150),(ClientText.ServiceType,ClientText.DtoTicketServiceType,120),(ClientText.Customer,ClientText.DtoTicketCustomer,170),(ClientText.WorkCost,ClientText.DtoTicketWorkCost,90),(ClientText.Status,ClientText.DtoTicketStatus,90),(ClientText.AssignedStaff,ClientText.DtoTicketAssignedStaffSummary,140)})ReferenceUi.Column(_grid,c.Item1,c.Item2,c.Item3);
        else foreach(var c in new[]{(ClientText.Status,ClientText.DtoTicketStatus,90),(ClientText.Id,ClientText.DtoTaskId,75),(ClientText.Customer,ClientText.DtoTicketCustomer,180),(ClientText.ServiceType,ClientText.DtoTicketServiceType,150),(ClientText.TaskCompanyCosts,ClientText.DtoTaskJoinCost,90),(ClientText.TaskCosts,ClientText.DtoTaskCost,160)})ReferenceUi.Column(_grid,c.Item1,c.Item2,c.Item3);
        // The Actions column binds to a placeholder property; its visible content comes from
        // CellPainting.
        ReferenceUi.Column(_grid,ClientText.Actions,ClientText.DtoActionPlaceholder,140,120);ReferenceUi.Empty(_grid,ClientText.NoTickets);
        // Formatting keys on each column's DataPropertyName. Status text goes through Translate,
        // and cost values get the currency symbol and two decimals, so 1234.5 becomes the symbol
        // plus 1234.50. DateTime values use the main form's date format.
        _grid.CellFormatting+=(_,e)=>{if(e.RowIndex<0||e.ColumnIndex<0)return;string p=_grid.Columns[e.ColumnIndex].DataPropertyName!;if(p==ClientText.Status)e.Value=Translate(Convert.ToString(e.Value)??ClientText.DisplayNotAvailable);if(p==ClientText.TaskCompanyCosts||p==ClientText.WorkCost)e.Value=$"{ClientText.CurrencyYuanSymbol}{Convert.ToDecimal(e.Value):0.00}";if(p==ClientText.Actions)e.Value=view==ClientText.TicketBoardView?ClientText.TicketPlaceholderActions:ClientText.TaskPlaceholderActions;if(p==ClientText.TaskCosts){if(e.Value is DateTime c)e.Value=c.ToString(MainForm.DateTimeFormat);}};
        // Action cells paint placeholder text centered in blue and set Handled to skip default
        // drawing. Status cells draw a green badge from FormattedValue, that is, after
        // CellFormatting has translated it.
        _grid.CellPainting+=(_,e)=>{if(e.RowIndex<0||e.ColumnIndex<0)return;var p=_grid.Columns[e.ColumnIndex].DataPropertyName;if(p==ClientText.Actions){e.PaintBackground(e.CellBounds,true);TextRenderer.DrawText(e.Graphics,view==ClientText.TicketBoardView?ClientText.TicketPlaceholderActions:ClientText.TaskPlaceholderActions,ReferenceUi.Font(9),e.CellBounds,ReferenceUi.Blue,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);e.Handled=true;return;}if(p==ClientText.Status)ReferenceUi.Badge(e,Convert.ToString(e.FormattedValue)??ClientText.DisplayNotAvailable,Color.FromArgb(94,178,70));};
        // Negative indexes are header clicks. Only the Actions column navigates, and the route
        // depends on the bound row's type.
        _grid.CellClick+=async(_,e)=>{if(e.RowIndex<0||e.ColumnIndex<0||_grid.Columns[e.ColumnIndex].DataPropertyName!=ClientText.Actions||_navigate==null)return;var row=_grid.Rows[e.RowIndex].DataBoundItem;if(row is TicketListItem ticket)await _navigate($"ticket-detail/{ticket.Id}");if(row is TicketBoardTask task)await _navigate($"{ClientText.RouteTaskDetailPrefix}{task.Id}");};
        // WinForms docks the last-added control first, so header is added last to sit topmost,
        // then metrics, with panel filling the rest. Inside panel, filters sits above the filling
        // grid for the same reason.
        panel.Controls.Add(_grid);panel.Controls.Add(filters);Controls.Add(panel);Controls.Add(metrics);Controls.Add(header);
    }

    /// <summary>
    /// Errors are shown rather than thrown. _data is replaced only on success, so a failed reload
    /// leaves the earlier rows bound.
    /// </summary>
    public async Task LoadDataAsync()
    {
        try { _data = await _api.GetTicketBoardAsync(_view); Display(); }
        catch (Exception error) { MainForm.ShowError(ClientText.BoardLoadFailed, error.Message); }
    }

    void Display()
    {
        // There is nothing to show before the first successful load, so filter changes made before
        // then do nothing.
        if (_data == null) return;
        _stats[0].Text = $"{_data.Pending}{ClientText.CountSuffix}";
        _stats[1].Text = $"{_data.Processing}{ClientText.CountSuffix}";
        _stats[2].Text = $"{_data.Completed}{ClientText.CountSuffix}";
        // The fourth card shows total work cost with two decimals on the ticket view and the
        // overdue count on the task view.
        _stats[3].Text = _view == ClientText.TicketBoardView ? $"{ClientText.CurrencyYuanSymbol}{_data.TotalCost:0.00}" : $"{_data.Overdue}{ClientText.CountSuffix}";
        // Clearing first makes the grid rebind even when the same list object is assigned again.
        _grid.DataSource = null;
        if (_view == ClientText.TicketBoardView) _grid.DataSource = _data.Tickets;
        else
        {
            // Index 1 keeps tasks with AcceptStatus 0, and indexes 2 to 4 each match one status.
            // Index 5 keeps tasks planned to finish before now that are not completed, and any
            // other index keeps all. A processing task planned for yesterday appears under both 3
            // and 5.
            var tasks = _data.Tasks.Where(x => _filter.SelectedIndex switch { 1 => x.AcceptStatus == 0, 2 => x.Status == ClientText.DtoStatusPending, 3 => x.Status == ClientText.DtoStatusProcessing, 4 => x.Status == ClientText.DtoStatusCompleted, 5 => x.PlannedCompletionTime < DateTime.Now && x.Status != ClientText.DtoStatusCompleted, _ => true }).ToList();
            _grid.DataSource = tasks;
        }
        // Removes the row selection left after rebinding.
        _grid.ClearSelection();
    }

    /// <summary>
    /// Refilters the stored tasks without calling the API again.
    /// </summary>
    void ApplyTaskFilter() => Display();
    /// <summary>
    /// Maps status codes to display text. An unrecognised code is returned unchanged.
    /// </summary>
    static string Translate(string? value) => value switch { ClientText.DtoStatusPending => ClientText.Pending, ClientText.DtoStatusPendingReview => ClientText.PendingReview, ClientText.DtoStatusDispatching => ClientText.Dispatching, ClientText.DtoStatusProcessing => ClientText.InProgress, ClientText.DtoStatusCompleted => ClientText.Completed, ClientText.DtoStatusCancelled => ClientText.Cancelled, ClientText.DtoStatusClosed => ClientText.Closed, ClientText.DtoStatusAccepted => ClientText.Accepted, _ => value! };
}
