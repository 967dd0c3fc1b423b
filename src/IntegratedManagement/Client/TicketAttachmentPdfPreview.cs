/*
 * Shows a local file in a modal window through an embedded WebView2 browser, with a label covering
 * the viewer until loading finishes or an error appears. Browser setup runs in the form's Shown
 * handler, so the dialog is already visible when it starts.
 */
using Microsoft.Web.WebView2.Core;
namespace IntegratedManagement.Client;

internal static class TicketAttachmentPdfPreview
{
    internal static Task ShowAsync(IWin32Window owner, string path, string name)
    {
        using var form = new Form { Text = baa.dvb.aKT() + name, ClientSize = new Size(1000, 740), MinimumSize = new Size(640, 440), StartPosition = FormStartPosition.CenterParent };
        using var viewer = new Microsoft.Web.WebView2.WinForms.WebView2 { Dock = DockStyle.Fill };
        var status = new Label { Dock = DockStyle.Fill, Text = baa.dvb.aKt(), TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.White };
        form.Controls.Add(viewer); form.Controls.Add(status); status.BringToFront();
        form.Shown += async (_, _) =>
        {
            try
            {
                var environment = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                    null,
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), baa.dvb.fS(), baa.dvb.Bga()),
                    null);
                // The form may have been closed and disposed while awaiting, so stop before
                // touching its controls.
                if (form.IsDisposed) return;
                await viewer.EnsureCoreWebView2Async(environment);
                if (form.IsDisposed) return;
                viewer.CoreWebView2.Settings.AreDevToolsEnabled = false;
                viewer.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                viewer.CoreWebView2.Settings.IsScriptEnabled = false;
                viewer.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
                var uri = new Uri(path).AbsoluteUri;
                viewer.CoreWebView2.NavigationStarting += (_, e) => e.Cancel = e.Uri.Split('#')[0] != uri;
                viewer.CoreWebView2.Navigate(uri);
                status.Visible = false;
            }
            catch (Exception ex)
            {
                if (!form.IsDisposed)
                {
                    // The label stays visible and shows the exception message.
                    status.Text = baa.dvb.BhB() + ex.Message;
                }
            }
        };
        // Blocks until closed, so form and viewer are disposed only afterwards.
        form.ShowDialog(owner);
        return Task.CompletedTask;
    }
}
