/*
 * Builds one sub-ticket card in one of two layouts. A completed card is compact and can expand to
 * show the progress control and the result text. An open card is taller and shows progress steps,
 * a row of status-dependent action buttons, cost information and shortcut buttons. Right-aligned
 * and full-width children are placed again in card Resize handlers instead of at fixed positions.
 * Every button handler first stores the ticket in _referenceSelectedSub and then calls a page
 * method that takes no ticket argument.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using static IntegratedManagement.Client.ReferenceUi;
namespace IntegratedManagement.Client;

internal sealed partial class TicketManagementPage : UserControl
{
    /// <summary>
    /// heightChanged is only invoked from the completed card's expand toggle, so the caller must
    /// read the first height from the returned control itself.
    /// </summary>
    private Control BuildSubCard(TicketSubItem ticket, bool completed, Action<int>? heightChanged = null)
    {
        var card = Card(completed ? 108 : 350, 16);
        card.Padding = new Padding(18);
        card.BackColor = Color.FromArgb(253, 254, 255);
        // Uses the shown ticket's OrderName when the sub-ticket's name is blank; if _shownTicket
        // is also null, only the separator prefix is left.
        var name = ReferenceUi.Text(baa.dvb.BDF() + (string.IsNullOrWhiteSpace(ticket.Name) ? _shownTicket?.OrderName : ticket.Name), 12f, true);
        name.AutoSize = false;
        name.AutoEllipsis = true;
        name.SetBounds(18, 16, 580, 28);
        name.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        var tag = ReferenceUi.Text(TranslateCode(ticket.Status), 9f, true, completed ? Color.FromArgb(66, 178, 129) : Color.FromArgb(225, 165, 58)); tag.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // Resize handlers run on later size changes and keep the tag 20 pixels from the right edge
        // as the card width changes.
        card.Resize += delegate { tag.Location = new Point(card.Width - tag.Width - 20, 18); };
        // The name narrows with the card but never below 120 pixels, and leaves 130 pixels for the
        // status tag.
        card.Controls.AddRange(new Control[] { name, tag }); card.Resize += delegate { name.Width = Math.Max(120, card.Width - 130); }; var meta = ReferenceUi.Text(baa.dvb.BDf() + ticket.TypeName, 9f, false, Muted); meta.Location = new Point(18, 53); card.Controls.Add(meta);
        if (completed)
        {
            var exec = ReferenceUi.Text(baa.dvb.BDG() + ticket.AssigneeName + baa.dvb.BDg() + ticket.ActualCompletionTime?.ToString(baa.dvb.alo()), 9f, false, Muted); exec.Location = new Point(110, 82); card.Controls.Add(exec);
            var upload = CreateToolbarButton(baa.dvb.BDH(), async delegate
            {
                _referenceSelectedSub = ticket;
                await ShowAttachmentsAsync(ticket.Id);
            }, false, 82); upload.Location = new Point(18, 76); card.Controls.Add(upload);
            var expand = ReferenceUi.Button(baa.dvb.BDh(), false, 92); expand.Anchor = AnchorStyles.Top | AnchorStyles.Right; card.Controls.Add(expand); card.Resize += delegate { expand.Location = new Point(card.Width - expand.Width - 18, 82); };
            var progress = new TicketProgressControl(ticket) { Location = new Point(18, 112), Size = new Size(620, 112), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Visible = false }; card.Controls.Add(progress); card.Resize += delegate { progress.Width = card.Width - 36; };
            var result = ReferenceUi.Text(baa.dvb.BDI() + ticket.ProgressDescription, 9f, false, Muted); result.AutoSize = false; result.SetBounds(18, 225, 620, 44); result.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right; result.Visible = false; card.Controls.Add(result);
            var confirmActions = Flow(38);
            confirmActions.Dock = DockStyle.None;
            confirmActions.FlowDirection = FlowDirection.RightToLeft;
            confirmActions.WrapContents = false;
            confirmActions.SetBounds(18, 112, 320, 38);
            card.Controls.Add(confirmActions);
            // Confirm needs the status from dJ as well as CanConfirmCompletion. Reject also needs
            // CanRejectCompletion and sits inside this branch, so it never appears without
            // confirm.
            if (ticket.Status == baa.dvb.dJ() && ticket.CanConfirmCompletion)
            {
                confirmActions.Controls.Add(CreateToolbarButton(baa.dvb.alZ(), async delegate
                {
                    _referenceSelectedSub = ticket;
                    await ReceiveOrWithdrawAsync(baa.dvb.Bhe());
                }, true, 98));
                if (ticket.CanRejectCompletion) confirmActions.Controls.Add(CreateToolbarButton(baa.dvb.BDi(), async delegate { _referenceSelectedSub = ticket; await ReceiveOrWithdrawAsync(baa.dvb.Bdg()); }, false, 98));
            }
            if (ticket.CanClose) confirmActions.Controls.Add(CreateToolbarButton(baa.dvb.zs(), async delegate { _referenceSelectedSub = ticket; await UpdateStatusAsync(baa.dvb.aFH()); }, false, 80));
            // The action row is hidden when no button qualified, so layoutCompleted reserves no
            // space for it.
            var hasActions = confirmActions.Controls.Count > 0;
            card.Resize += delegate { confirmActions.Location = new Point(card.Width - confirmActions.Width - 18, 112); };
            card.Height = hasActions ? 158 : 108;
            confirmActions.Visible = hasActions;
            // Left unassigned here and set just before the first layoutCompleted call, because C#
            // requires a captured local to be definitely assigned before a local function that
            // reads it is called.
            bool expanded;
            // Stacks the action row, the progress control and the result text from a fixed top of
            // 112, then sums the visible parts into the card height. For example, collapsed with a
            // 38-pixel action row gives 112 + 50 + 18 = 180, and with no actions gives 112 + 18 =
            // 130.
            void layoutCompleted()
            {
                var bodyTop = 112 + (confirmActions.Visible ? confirmActions.Height + 12 : 0);
                var bodyHeight = expanded ? progress.PreferredHeight() : 0;
                progress.SetBounds(18, bodyTop, card.Width - 36, bodyHeight);
                progress.Visible = expanded;
                var resultTop = progress.Bottom + (expanded ? 8 : 0);
                result.SetBounds(18, resultTop, card.Width - 36, 44);
                result.Visible = expanded;
                // The 52 reserved for the result is its 44-pixel height plus 8 pixels of spacing;
                // result.Visible always equals expanded at this point.
                card.Height = 112 + (confirmActions.Visible ? confirmActions.Height + 12 : 0) + (expanded ? bodyHeight + 8 : 0) + (result.Visible ? 52 : 0) + 18;
            }
            expanded = false;
            layoutCompleted();
            // Each toggle flips the flag, lays out the card again, and only then reports the new
            // height through heightChanged.
            expand.Click += delegate
            {
                expanded = !expanded;
                expand.Text = expanded ? baa.dvb.BDh() : baa.dvb.BDf();
                layoutCompleted();
                heightChanged?.Invoke(card.Height);
            };
            void openDetail()
            {
                _referenceSelectedSub = ticket;
                // The detail task is discarded instead of awaited, so the click handler returns at
                // once.
                _ = OpenSelectedSubTicketAsync();
            }
            // The title, type line and status tag get their own click handlers, because a click on
            // a child control is not raised on the card itself.
            card.Cursor = Cursors.Hand; card.Click += (_, _) => openDetail();
            name.Cursor = Cursors.Hand; name.Click += (_, _) => openDetail();
            meta.Cursor = Cursors.Hand; meta.Click += (_, _) => openDetail();
            tag.Cursor = Cursors.Hand; tag.Click += (_, _) => openDetail();
        }
        else
        {
            // Open cards always show the progress steps at a fixed 103-pixel height and are never
            // laid out again by height.
            var steps = new TicketProgressControl(ticket) { Location = new Point(18, 91), Size = new Size(620, 103), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right }; card.Controls.Add(steps); card.Resize += delegate { steps.Width = card.Width - 36; };
            var actions = Flow(45);
            actions.Dock = DockStyle.None;
            actions.SetBounds(18, 204, 650, 45);
            actions.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
            // Approve and return need both the review status and CanReview; the bool passed to
            // ReviewStartApprovalAsync picks approve (true) or return (false).
            if (ticket.Status == baa.dvb.aFI() && ticket.CanReview)
            {
                AddAction(baa.dvb.aey(), () => ReviewStartApprovalAsync(true), true);
                AddAction(baa.dvb.alz(), () => ReviewStartApprovalAsync(false));
            }
            if (ticket.CanAccept)
            {
                AddAction(baa.dvb.BDJ(), () => ReceiveOrWithdrawAsync(baa.dvb.alt()), true);
                AddAction(baa.dvb.BDj(), UpdateSelectedSubTicketWithReasonAsync);
            }
            if (ticket.CanComplete) AddAction(baa.dvb.akK(), () => UpdateStatusAsync(baa.dvb.dJ()), true);
            if (ticket.CanSplit) AddAction(baa.dvb.BDK(), SplitTicketAsync);
            // This pricing action is added with no condition, so the open card's action row always
            // holds at least one button.
            AddAction(baa.dvb.BDk(), () => ReceiveOrWithdrawAsync(baa.dvb.BDN()));
            if (ticket.CanClose) AddAction(baa.dvb.zs(), () => UpdateStatusAsync(baa.dvb.aFH()));
            if (ticket.CanDelete) AddAction(baa.dvb.It(), DeleteSubTicketAsync);
            card.Controls.Add(actions);
            card.Resize += delegate { actions.Width = card.Width - 36; };
            // Declared after the calls that use it, which C# local functions allow. It captures
            // actions and ticket and sets the selection before awaiting the given action.
            void AddAction(string label, Func<Task> action, bool primary = false)
            {
                var button = CreateToolbarButton(label, async delegate
                {
                    _referenceSelectedSub = ticket;
                    await action();
                }, primary, 92);
                actions.Controls.Add(button);
            }
            // CostPrice uses the two-decimal format from Gr, after the cost prefix.
            var meta2 = ReferenceUi.Text(baa.dvb.BDG() + ticket.AssigneeName + baa.dvb.BDL() + ticket.CostPrice.ToString(baa.dvb.Gr()), 9f, false, Muted); meta2.Location = new Point(18, 258); card.Controls.Add(meta2);
            // This button and the right-anchored one below both open the selected sub-ticket's
            // detail.
            var flow = CreateToolbarButton(baa.dvb.BDl(), async delegate
            {
                _referenceSelectedSub = ticket;
                await OpenSelectedSubTicketAsync();
            }, false, 92); flow.Location = new Point(18, 292); card.Controls.Add(flow);
            var addFiles = CreateToolbarButton(baa.dvb.BDM(), async delegate
            {
                _referenceSelectedSub = ticket;
                await OpenSelectedSubTicketAsync();
            }, false, 110); addFiles.Anchor = AnchorStyles.Top | AnchorStyles.Right; card.Controls.Add(addFiles); card.Resize += delegate { addFiles.Location = new Point(card.Width - addFiles.Width - 18, 292); };
            // The mailing button sits at x 120, between the left shortcut and the right-anchored
            // one, and is added only when NeedMailing is set.
            if (ticket.NeedMailing)
            {
                var mail = CreateToolbarButton(baa.dvb.BDm(), async delegate
                {
                    _referenceSelectedSub = ticket;
                    await ReceiveOrWithdrawAsync(baa.dvb.Bhe());
                }, false, 92);
                mail.Location = new Point(120, 292);
                card.Controls.Add(mail);
            }
        }
        return card;
    }
}
