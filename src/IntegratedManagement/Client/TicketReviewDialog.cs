/*
 * Ticket review dialog on TicketModalDialog, holding assignee, deadline date, deadline time and
 * comment inputs and exposing the chosen assignee id, deadline and comment.
 */
namespace IntegratedManagement.Client;

internal sealed partial class TicketReviewDialog : TicketModalDialog
{
    private readonly ExpenseFormCombo _assignee;
    private readonly DateTimePicker _deadlineDate;
    private readonly DateTimePicker _deadlineTime;
    private readonly TextBox _comment;
    public long? AssigneeId { get; private set; }
    public string? Deadline { get; private set; }
    public string? Comment { get; private set; }

    private sealed record EmployeeChoice(long? Id, string Name)
    {
        /// <summary>
        /// Returns the name so list controls display the employee by name.
        /// </summary>
        public override string ToString() => Name;
    }
}
