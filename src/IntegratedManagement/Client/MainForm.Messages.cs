namespace IntegratedManagement.Client;

/// <summary>
/// The message helpers that pages call on MainForm. Each shows the caller's title and text: a
/// message box whose icon follows the helper's name, or, for Dark and Toast, a short-lived dark
/// notice that does not block the page.
/// </summary>
internal sealed partial class MainForm : Form
{
    /// <summary>A date and time format (a format, not a text), as ticket times are shown.</summary>
    internal const string DateTimeFormat = "yyyy-MM-dd HH:mm";

    /// <summary>Stands for a request failure that came with no message of its own.</summary>
    internal const string RequestMessage = nameof(RequestMessage);

    /// <summary>How long a notice of Dark or Toast stays up.</summary>
    internal const int NoticeMilliseconds = 4000;

    internal static void ShowError(string message, string detail)
    {
        // Fields, which MainForm.cs names here, is baa.dvb under another name (strings.md A.1).
        MessageBox.Show(message + baa.dvb.eH() + detail, baa.dvb.adM(), MessageBoxButtons.OK, MessageBoxIcon.Error);
    }

    internal static void Message(string title, string message) => MessageBox.Show(message, title);
    internal static void Error(string title, string message) => Show(title, message, MessageBoxIcon.Error);
    internal static void Err(string title, string message) => Show(title, message, MessageBoxIcon.Error);
    internal static void Warn(string title, string message) => Show(title, message, MessageBoxIcon.Warning);
    internal static void ShowWarning(string title, string message) => Show(title, message, MessageBoxIcon.Warning);
    internal static void Alert(string title, string message) => Show(title, message, MessageBoxIcon.Warning);
    internal static void Info(string title, string message) => Show(title, message, MessageBoxIcon.Information);
    internal static void ShowInfo(string title, string message) => Show(title, message, MessageBoxIcon.Information);

    internal static void Dark(string title, string message) => Notice(title, message);
    internal static void Toast(string title, string message) => Notice(title, message);

    private static void Show(string title, string message, MessageBoxIcon icon) =>
        MessageBox.Show(message, title, MessageBoxButtons.OK, icon);

    /// <summary>
    /// A borderless dark notice at the bottom right of the active window (else of the screen),
    /// closed by a click or after NoticeMilliseconds.
    /// </summary>
    private static void Notice(string title, string message)
    {
        var notice = new Form
        {
            Text = title,
            FormBorderStyle = FormBorderStyle.None,
            ShowInTaskbar = false,
            TopMost = true,
            StartPosition = FormStartPosition.Manual,
            BackColor = ReferenceUi.Ink,
            Size = new Size(340, 88)
        };
        var heading = ReferenceUi.Text(title, 10, true, Color.White);
        heading.Location = new Point(16, 12);
        var body = ReferenceUi.Text(message, 9, false, Color.FromArgb(226, 232, 240));
        body.AutoSize = false;
        body.AutoEllipsis = true;
        body.SetBounds(16, 40, 308, 40);
        notice.Controls.AddRange([heading, body]);
        var area = ActiveForm?.Bounds ?? Screen.PrimaryScreen.WorkingArea;
        notice.Location = new Point(area.Right - notice.Width - 20, area.Bottom - notice.Height - 20);
        var timer = new System.Windows.Forms.Timer { Interval = NoticeMilliseconds };
        timer.Tick += (_, _) => notice.Close();
        notice.FormClosed += (_, _) => { timer.Dispose(); notice.Dispose(); };
        foreach (Control control in new Control[] { notice, heading, body }) control.Click += (_, _) => notice.Close();
        notice.Show();
        timer.Start();
    }
}
