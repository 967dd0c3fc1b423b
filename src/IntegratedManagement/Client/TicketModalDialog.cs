/*
 * Base for borderless ticket dialogs, with a header holding the title and a close button, a Body
 * panel for content, a hidden error line, and a footer with save and cancel buttons. SaveAsync
 * runs a caller-supplied action with the save button disabled. It closes with OK on success and
 * otherwise shows the exception message. ShowModal dims the owner's client area with a
 * semi-transparent black form and shows the dialog owned by that form.
 */
namespace IntegratedManagement.Client;

internal abstract class TicketModalDialog : Form
{
    /// <summary>
    /// Derived dialogs place their content here. It fills whatever space the header, error line and
    /// footer leave.
    /// </summary>
    protected readonly Panel Body = new() { Dock = DockStyle.Fill, BackColor = Color.White };
    protected readonly Button SaveButton;
    protected readonly FlowLayoutPanel Footer;
    private readonly Label _error = new()
    {
        Dock = DockStyle.Top,
        Height = 22,
        ForeColor = Color.FromArgb(245, 108, 108),
        TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(16, 0, 16, 0),
        Visible = false
    };

    /// <summary>
    /// size becomes the client size and save is the text of the primary button.
    /// </summary>
    protected TicketModalDialog(string title, Size size, string save)
    {
        Text = title;
        Tag = "ModalHost";
        ClientSize = size;
        Font = ReferenceUi.Font(10F, false);
        AutoScaleMode = AutoScaleMode.Dpi;
        BackColor = Color.White;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = true;
        Panel header = new() { Dock = DockStyle.Top, Height = 52, BackColor = Color.White };
        Label titleLabel = ReferenceUi.Text(title, 13F, false, Color.FromArgb(48, 49, 51));
        titleLabel.Location = new Point(16, 16);
        header.Controls.Add(titleLabel);
        Button close = ReferenceUi.Button("×", false, 28);
        close.FlatAppearance.BorderSize = 0;
        close.BackColor = Color.White;
        close.ForeColor = Color.FromArgb(144, 147, 153);
        close.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        // The close button sits 40 px from the right edge. The header's Resize handler keeps it
        // there when the width changes.
        close.Location = new Point(size.Width - 40, 9);
        close.Click += (_, _) => Close();
        header.Controls.Add(close);
        header.Resize += (_, _) => close.Location = new Point(header.ClientSize.Width - 40, 9);
        Footer = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 64, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(16, 16, 6, 10), BackColor = Color.White };
        SaveButton = ReferenceUi.Button(save, true, 88);
        SaveButton.BackColor = Color.FromArgb(64, 158, 255);
        SaveButton.FlatAppearance.BorderColor = SaveButton.BackColor;
        Button cancel = ReferenceUi.Button("取消", false, 60);
        // Because cancel is also the form's CancelButton, Esc closes the dialog with a Cancel
        // result.
        cancel.DialogResult = DialogResult.Cancel;
        cancel.Click += (_, _) => Close();
        CancelButton = cancel;
        Footer.Controls.AddRange(new Control[] { SaveButton, cancel });
        // Add order matters for docking, because controls added later are docked first. So the
        // header takes the top edge, the error label sits under it, the footer takes the bottom,
        // and Body fills the rest.
        Controls.Add(Body);
        Controls.Add(_error);
        Controls.Add(Footer);
        Controls.Add(header);
    }

    protected async Task SaveAsync(Func<Task> action)
    {
        // Any earlier error is hidden, and the button is disabled so the action cannot start
        // twice.
        _error.Visible = false;
        SaveButton.Enabled = false;
        try
        {
            await action();
            // The OK result is set before Close so the caller of ShowDialog sees success.
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (Exception exception)
        {
            _error.Text = exception.Message;
            _error.Visible = true;
        }
        finally
        {
            // The form may already be disposed when the awaited action resumes. In that case its
            // controls are not touched.
            if (!IsDisposed)
            {
                SaveButton.Enabled = true;
            }
        }
    }

    public DialogResult ShowModal(Form owner)
    {
        // The scrim covers only the owner's client area, in screen coordinates.
        Rectangle parentBounds = owner.RectangleToScreen(owner.ClientRectangle);
        using Form scrim = new()
        {
            Tag = "ModalHost",
            FormBorderStyle = FormBorderStyle.None,
            StartPosition = FormStartPosition.Manual,
            Bounds = parentBounds,
            BackColor = Color.Black,
            Opacity = .45D,
            ShowInTaskbar = false
        };
        try
        {
            scrim.Show(owner);
            // The dialog is owned by the scrim, so it stays above the dimmed layer and centres
            // over the same area as the owner.
            return ShowDialog(scrim);
        }
        finally
        {
            // The scrim is closed even if ShowDialog throws, and the using declaration then
            // disposes it.
            scrim.Close();
        }
    }
}
