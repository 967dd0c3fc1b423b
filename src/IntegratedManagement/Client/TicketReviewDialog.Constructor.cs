/*
 * Builds the approve or reject dialog for one sub-ticket and checks its input on save. Approve
 * mode shows the handler box and the deadline pickers and puts the note below them, while reject
 * mode hides them and moves the note up. Submit fills Comment, and in approve mode also AssigneeId
 * and Deadline, then closes with Yes or No. A failed check shows a message and leaves the dialog
 * open.
 */
namespace IntegratedManagement.Client;

internal sealed partial class TicketReviewDialog : TicketModalDialog
{
    private readonly bool _approve;

    /// <summary>
    /// Reviews the start of a sub-ticket. Approving names the next handler, a deadline and a note and
    /// closes with Yes; rejecting asks for the reason and closes with No.
    /// </summary>
    internal TicketReviewDialog(TicketDetail ticket, IReadOnlyList<ManagedUser> candidates, TicketSubItem selected, bool approve)
        : base(approve ? baa.dvb.aey() : baa.dvb.alz(), new Size(520, approve ? 330 : 250), approve ? baa.dvb.aey() : baa.dvb.alz())
    {
        _approve = approve;
        var caption = ReferenceUi.Text((string.IsNullOrWhiteSpace(ticket.OrderName) ? ticket.SubjectName : ticket.OrderName) + baa.dvb.BDF() + selected.Name, 10, true);
        caption.Location = new Point(20, 12);
        Body.Controls.Add(caption);
        _assignee = new ExpenseFormCombo("处理人") { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(20, 48), Width = 470, Visible = approve };
        foreach (var user in candidates)
            _assignee.Items.Add(new EmployeeChoice(user.Id, string.IsNullOrWhiteSpace(user.RealName) ? user.Username : user.RealName));
        _assignee.SelectedItem = _assignee.Items.Cast<EmployeeChoice>().FirstOrDefault(choice => choice.Id == selected.AssigneeId);
        // Without a deadline the date starts at tomorrow and the time at 18:00. Submit joins the
        // date part of this picker to the time part of the next one.
        _deadlineDate = new DateTimePicker { Format = DateTimePickerFormat.Short, Location = new Point(20, 90), Width = 230, Value = (selected.Deadline ?? DateTime.Today.AddDays(1)).Date, Visible = approve };
        _deadlineTime = new DateTimePicker { Format = DateTimePickerFormat.Time, ShowUpDown = true, Location = new Point(260, 90), Width = 230, Value = selected.Deadline ?? DateTime.Today.AddHours(18), Visible = approve };
        _comment = new TextBox { Multiline = true, Location = new Point(20, approve ? 132 : 48), Size = new Size(470, 90) };
        Body.Controls.AddRange(new Control[] { _assignee, _deadlineDate, _deadlineTime, _comment });
        SaveButton.Click += (_, _) => Submit();
    }

    private void Submit()
    {
        Comment = _comment.Text.Trim();
        if (_approve)
        {
            // This check fails both for an empty box and for a choice whose Id is null.
            if (_assignee.SelectedItem is not EmployeeChoice { Id: { } id })
            {
                MessageBox.Show(this, "请选择处理人");
                return;
            }
            AssigneeId = id;
            Deadline = (_deadlineDate.Value.Date + _deadlineTime.Value.TimeOfDay).ToString("yyyy-MM-dd HH:mm:ss");
        }
        else if (Comment.Length == 0)
        {
            MessageBox.Show(this, "请填写驳回原因");
            return;
        }
        // Yes and No tell the caller which mode produced the result.
        DialogResult = _approve ? DialogResult.Yes : DialogResult.No;
        Close();
    }
}
