namespace IntegratedManagement.Client;

/// <summary>
/// Runs a long operation for a page: the page shows the busy text (and the progress
/// the operation reports) while it runs, then the success message or the failure is shown in a
/// message box. The result is returned; a failure returns default after it was shown.
/// </summary>
internal static class OperationFeedback
{
    internal static async Task<T?> RunAsync<T>(
        Control hostControl,
        IWin32Window? form,
        Func<IProgress<string>, Task<T>> run,
        Func<T, string> successMessage,
        string successTitle,
        string busyText,
        string busyDetail,
        string failureTitle)
    {
        var busy = new Label
        {
            Text = busyText + Environment.NewLine + busyDetail,
            AutoSize = false,
            Dock = DockStyle.Top,
            Height = 44,
            TextAlign = ContentAlignment.MiddleCenter,
            BackColor = Color.FromArgb(255, 251, 235),
            ForeColor = Color.FromArgb(146, 64, 14)
        };
        var progress = new Progress<string>(text => busy.Text = busyText + Environment.NewLine + text);
        hostControl.Controls.Add(busy);
        busy.BringToFront();
        hostControl.UseWaitCursor = true;
        try
        {
            var result = await run(progress);
            MessageBox.Show(form, successMessage(result), successTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            return result;
        }
        catch (Exception ex)
        {
            MessageBox.Show(form, ex.Message, failureTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return default;
        }
        finally
        {
            hostControl.UseWaitCursor = false;
            hostControl.Controls.Remove(busy);
            busy.Dispose();
        }
    }
}
