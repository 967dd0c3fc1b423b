/*
 * Shows a modal preview window for an archive document. The document is fetched by address and
 * displayed in an embedded WebView2: PDF bytes are shown as they are, and any other bytes are
 * treated as an image and printed to an A4 PDF. PreviewAsync builds the form, and its Shown
 * handler does the download, file writing and navigation, using LoadAsync to wait for each page
 * load. RenderImageAsync writes its output to the same PDF path, so the viewer and the Save button
 * work the same way for both sources. A token that is cancelled when the form closes stops the
 * pending work, and the per-call temp folder is deleted once the dialog ends.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Drawing.Imaging;

namespace IntegratedManagement.Client;

internal static class PdfDocumentPreview
{
    internal static Task PreviewAsync(IWin32Window owner, ClientApi api, string? address, string title)
    {
        // A blank or null address only shows a message; no form is built and nothing is written to
        // disk.
        if (string.IsNullOrWhiteSpace(address))
        {
            MessageBox.Show(owner, AppText.NoPreview, AppText.Document);
            return Task.CompletedTask;
        }
        using var form = new Form
        {
            Text = AppText.DocumentPreviewPrefix + title, ClientSize = new Size(1080, 760), MinimumSize = new Size(680, 480),
            StartPosition = FormStartPosition.CenterParent, BackColor = Color.White
        };
        using var viewer = new WebView2 { Dock = DockStyle.Fill };
        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(12, 8, 12, 6), BackColor = Color.White
        };
        var save = ReferenceUi.Button(AppText.SaveFile, false, 100);
        save.Enabled = false;
        footer.Controls.Add(save);
        var status = new Label
        {
            Text = AppText.PreviewStatus, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, Font = ReferenceUi.Font(11),
            ForeColor = ReferenceUi.Muted, BackColor = Color.White
        };
        form.Controls.Add(viewer);
        form.Controls.Add(status);
        form.Controls.Add(footer);
        // The status label covers the viewer until loading succeeds, when it is hidden; its text
        // also carries any error message.
        status.BringToFront();
        footer.BringToFront();

        // The folder name is a GUID in "N" format, 32 hex digits with no hyphens, so each preview
        // writes to its own temp folder.
        var directory = Path.Combine(Path.GetTempPath(), AppText.ProductTemp, Guid.NewGuid().ToString("N"));
        var pdf = Path.Combine(directory, AppText.DocumentPdf);
        using var cancel = new CancellationTokenSource();
        // Closing the form cancels the download, the file write and every LoadAsync wait that is
        // still pending.
        form.FormClosing += (_, _) => cancel.Cancel();
        save.Click += (_, _) =>
        {
            // Each character that is invalid in a file name becomes '_'. If the result is blank,
            // the name falls back to the generic document name.
            var safeName = string.Concat(title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
            using var dialog = new SaveFileDialog
            {
                FileName = (string.IsNullOrWhiteSpace(safeName) ? AppText.Document : safeName) + AppText.PdfExtension,
                Filter = AppText.PdfFilter
            };
            if (dialog.ShowDialog(form) != DialogResult.OK)
            {
                return;
            }
            try
            {
                // Save is enabled only after the PDF has loaded, so the temp PDF exists by the
                // time this copy runs. Any existing file at the chosen path is overwritten.
                File.Copy(pdf, dialog.FileName, true);
            }
            catch (Exception exception)
            {
                MainForm.Error(AppText.Failed, exception.Message);
            }
        };
        form.Shown += async (_, _) =>
        {
            try
            {
                var bytes = await api.DownloadArchiveFileAsync(address, cancel.Token);
                cancel.Token.ThrowIfCancellationRequested();
                Directory.CreateDirectory(directory);
                // Only bytes that start with the "%PDF-" header are written directly; all other
                // bytes take the image path below.
                var isPdf = bytes.AsSpan().StartsWith("%PDF-"u8);
                if (isPdf)
                {
                    await File.WriteAllBytesAsync(pdf, bytes, cancel.Token);
                }
                // The browser data folder sits under local application data rather than the
                // per-call temp folder, so CleanupTemp never removes it.
                var environment = await CoreWebView2Environment.CreateAsync(null,
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppText.ProductFolder, AppText.WebViewDataFolder));
                cancel.Token.ThrowIfCancellationRequested();
                await viewer.EnsureCoreWebView2Async(environment);
                cancel.Token.ThrowIfCancellationRequested();
                viewer.CoreWebView2.Settings.AreDevToolsEnabled = false;
                viewer.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                viewer.CoreWebView2.Settings.IsScriptEnabled = false;
                viewer.CoreWebView2.NewWindowRequested += (_, e) => e.Handled = true;
                var pdfUri = new Uri(pdf).AbsoluteUri;
                var imagePageUri = new Uri(Path.Combine(directory, AppText.PrintPageHtml)).AbsoluteUri;
                // Navigation is allowed only to the splash URI, the image page, or the PDF. For
                // the PDF, any fragment is ignored, so pdfUri + "#page=2" still passes.
                viewer.CoreWebView2.NavigationStarting += (_, e) =>
                    e.Cancel = e.Uri != AppText.PreviewSplashUri && e.Uri.Split('#')[0] != pdfUri && e.Uri != imagePageUri;
                if (!isPdf)
                {
                    status.Text = AppText.PreparingImagePreview;
                    // This overwrites the PDF path with the printed output, so the navigation
                    // below is the same for both sources.
                    await RenderImageAsync(viewer, bytes, pdf, cancel.Token);
                }
                cancel.Token.ThrowIfCancellationRequested();
                // A false result means the navigation completed but did not succeed. A timeout
                // arrives instead as an exception from LoadAsync.
                if (!await LoadAsync(viewer, () => viewer.CoreWebView2.Navigate(pdfUri), cancel.Token))
                {
                    throw new IOException(AppText.PreviewReadyTimeout);
                }
                status.Visible = false;
                save.Enabled = true;
            }
            catch (OperationCanceledException) when (cancel.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                // Errors are reported only while the window is still open and was not closed by
                // the user.
                if (!form.IsDisposed && !cancel.IsCancellationRequested)
                {
                    status.Text = AppText.PreviewOpenFailed + exception.Message + AppText.PreviewSaveTail;
                }
            }
            finally
            {
                // If the form closed mid-load, the folder is removed here. Otherwise it stays for
                // Save and is removed after ShowDialog returns.
                if (cancel.IsCancellationRequested)
                {
                    CleanupTemp(directory);
                }
            }
        };
        // This blocks until the window closes; the Shown handler runs inside this modal loop.
        form.ShowDialog(owner);
        // The viewer is disposed before its folder is deleted.
        viewer.Dispose();
        CleanupTemp(directory);
        return Task.CompletedTask;
    }

    private static async Task RenderImageAsync(WebView2 viewer, byte[] bytes, string pdf, CancellationToken token)
    {
        using var source = new MemoryStream(bytes);
        // The last argument validates the image data while decoding, and
        // useEmbeddedColorManagement is false.
        using var original = Image.FromStream(source, false, true);
        // The long cast keeps the product from overflowing int. For example, 6000×4000 is exactly
        // 24,000,000 and is allowed, while 6001×4000 is rejected.
        if ((long)original.Width * original.Height > 24_000_000)
        {
            throw new InvalidDataException(AppText.ImageTooLarge);
        }
        // Copying into a new Bitmap turns any decodable format into one that can be saved as PNG.
        using var bitmap = new Bitmap(original);
        var imageDirectory = Path.GetDirectoryName(pdf)!;
        bitmap.Save(Path.Combine(imageDirectory, AppText.ImagePreviewFile), ImageFormat.Png);
        // A square image counts as portrait.
        var landscape = original.Width > original.Height;
        var html = AppText.CartaPrintHtmlPrefix
                   + (landscape ? AppText.LandscapeCss : AppText.PortraitCss)
                   + AppText.CartaPrintHtmlSuffix + (landscape ? AppText.LandscapeBody : AppText.PortraitBody)
                   + AppText.CartaPrintHtmlTail;
        var imagePage = Path.Combine(imageDirectory, AppText.PrintPageHtml);
        await File.WriteAllTextAsync(imagePage, html, System.Text.Encoding.UTF8, token);
        if (!await LoadAsync(viewer, () => viewer.CoreWebView2.Navigate(new Uri(imagePage).AbsoluteUri), token))
        {
            throw new IOException(AppText.PageLoadFailed);
        }
        var printSettings = viewer.CoreWebView2.Environment.CreatePrintSettings();
        // These are A4 dimensions in inches: 210 mm / 25.4 = 8.2677 and 297 mm / 25.4 = 11.6929.
        printSettings.PageWidth = 8.2677;
        printSettings.PageHeight = 11.6929;
        printSettings.MarginTop = printSettings.MarginBottom = printSettings.MarginLeft = printSettings.MarginRight = 0;
        printSettings.ShouldPrintBackgrounds = true;
        printSettings.ShouldPrintHeaderAndFooter = false;
        printSettings.Orientation = landscape ? CoreWebView2PrintOrientation.Landscape : CoreWebView2PrintOrientation.Portrait;
        if (!await viewer.CoreWebView2.PrintToPdfAsync(pdf, printSettings))
        {
            throw new IOException(AppText.PdfRenderFailed);
        }
        token.ThrowIfCancellationRequested();
    }

    private static async Task<bool> LoadAsync(WebView2 viewer, Action navigate, CancellationToken token)
    {
        // Continuations run asynchronously, so the awaiting code does not run inline inside the
        // NavigationCompleted event.
        var loaded = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        EventHandler<CoreWebView2NavigationCompletedEventArgs> completed = (_, e) => loaded.TrySetResult(e.IsSuccess);
        viewer.CoreWebView2.NavigationCompleted += completed;
        try
        {
            navigate();
            // This returns the navigation's IsSuccess value. It throws TimeoutException after 30
            // seconds, or OperationCanceledException if the token fires first.
            return await loaded.Task.WaitAsync(TimeSpan.FromSeconds(30), token);
        }
        finally
        {
            // The handler is detached only while the viewer and its core still exist.
            if (!viewer.IsDisposed && viewer.CoreWebView2 is not null)
            {
                viewer.CoreWebView2.NavigationCompleted -= completed;
            }
        }
    }

    /// <summary>
    /// IO and access errors are swallowed, so a locked folder is left behind rather than failing
    /// the caller.
    /// </summary>
    private static void CleanupTemp(string directory)
    {
        try
        {
            if (Directory.Exists(directory))
            {
                Directory.Delete(directory, true);
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
