/*
 * Shows the attachments of one sub-ticket as rows in a vertical scrolling panel. The rows are
 * fetched through ClientApi once the form is shown, and the whole list is rebuilt after each
 * upload or delete. Thumbnails, preview and save all get their file from EnsureDownloadedAsync.
 * That method keeps one temp-file path per attachment id in _downloads, so an attachment is not
 * fetched again while its file still exists. Dispose deletes those temp files. LayoutRows fits
 * each row to the panel width whenever the panel resizes.
 */
namespace IntegratedManagement.Client;

internal sealed class TicketAttachmentDialog : Form
{
    /// <summary>
    /// Checked against Path.GetExtension results, ignoring case. A match gets an inline thumbnail
    /// and a taller row.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(new[] { baa.dvb.abf(), baa.dvb.abG(), baa.dvb.abg(), baa.dvb.abH(), baa.dvb.abh(), baa.dvb.abF() }, StringComparer.OrdinalIgnoreCase);
    private readonly ClientApi _api;
    private readonly long _subTicketId;
    private readonly long _userId;
    private readonly bool _canUpload;
    private readonly FlowLayoutPanel _files = new() { Dock = DockStyle.Fill, AutoScroll = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(16) };
    /// <summary>
    /// Maps attachment id to a downloaded temp path. Entries are written by EnsureDownloadedAsync
    /// and their files are deleted in Dispose.
    /// </summary>
    private readonly Dictionary<long, string> _downloads = new();
    private readonly Button _upload = ReferenceUi.Button(baa.dvb.aKQ(), true, 112);

    internal TicketAttachmentDialog(ClientApi api, long subTicketId, long userId, bool canUpload)
    {
        _api = api; _subTicketId = subTicketId; _userId = userId; _canUpload = canUpload;
        Text = baa.dvb.aKq(); StartPosition = FormStartPosition.CenterParent; ClientSize = new Size(760, 620); MinimumSize = new Size(540, 360); BackColor = Color.White;
        Panel toolbar = new() { Dock = DockStyle.Top, Height = 58, BackColor = Color.White };
        Label title = new() { Text = baa.dvb.aKq(), Font = ReferenceUi.Font(13, true), ForeColor = ReferenceUi.Ink, AutoSize = true, Location = new Point(20, 17) };
        toolbar.Controls.Add(title);
        if (canUpload)
        {
            _upload.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            // The starting left edge of 628 (760 - 132) matches the resize rule below: 760 - 112 -
            // 20 = 628. That rule keeps a 20-pixel right margin.
            _upload.Location = new Point(ClientSize.Width - 132, 12);
            toolbar.Resize += (_, _) => _upload.Left = toolbar.Width - _upload.Width - 20;
            _upload.Click += async (_, _) => await AddAttachmentsAsync();
            toolbar.Controls.Add(_upload);
        }
        Controls.Add(_files);
        // The toolbar is added after the Fill panel so that docking gives it the top strip first.
        // The Fill panel then takes only what is left instead of running under the toolbar.
        Controls.Add(toolbar);
        _files.Resize += (_, _) => LayoutRows();
        // Loading waits for Shown, so the form exists before rows are added and before any error
        // message is shown over it.
        Shown += async (_, _) => await LoadAttachmentsAsync();
    }

    private async Task LoadAttachmentsAsync()
    {
        try
        {
            var attachments = await _api.GetTicketAttachmentsAsync(_subTicketId);
            // The dialog may have closed while the request was awaited.
            if (IsDisposed) return;
            // Clear alone only detaches controls, so the old rows are disposed first.
            foreach (var old in _files.Controls.Cast<Control>().ToArray()) old.Dispose();
            _files.Controls.Clear();
            // An empty list gets a placeholder label instead of rows, and LayoutRows is skipped.
            if (attachments.Count == 0)
            {
                _files.Controls.Add(new Label { Text = baa.dvb.atB(), AutoSize = true, Font = ReferenceUi.Font(10), ForeColor = ReferenceUi.Muted, Margin = new Padding(8, 20, 0, 0) });
                return;
            }
            foreach (var item in attachments) AddRow(item);
            // Gives the new rows the current panel width.
            LayoutRows();
        }
        catch (Exception ex) { MainForm.Message(baa.dvb.BcK(), ex.Message); }
    }

    private void AddRow(TicketAttachment item)
    {
        string extension = Path.GetExtension(item.FileName);
        bool isPreviewableImage = ImageExtensions.Contains(extension);
        bool isPdf = extension.Equals(baa.dvb.aKR(), StringComparison.OrdinalIgnoreCase);
        // Besides images and PDF, three more extensions count as previewable. They open in the
        // preview window, not as a thumbnail.
        bool canPreview = isPreviewableImage || isPdf || extension.Equals(baa.dvb.aKr(), StringComparison.OrdinalIgnoreCase) || extension.Equals(baa.dvb.ZJ(), StringComparison.OrdinalIgnoreCase) || extension.Equals(baa.dvb.KX(), StringComparison.OrdinalIgnoreCase);
        Panel row = new() { Height = isPreviewableImage ? 126 : 104, Margin = new Padding(0, 0, 0, 10), BackColor = Color.FromArgb(248, 250, 253) };
        // The width - 1 and height - 1 keep the right and bottom border lines inside the panel.
        row.Paint += (_, e) => { using var border = new Pen(Color.FromArgb(222, 228, 236)); e.Graphics.DrawRectangle(border, 0, 0, row.Width - 1, row.Height - 1); };
        var preview = new InventoryAttachmentPreview { Location = new Point(12, 12), Width = 108 };
        if (isPreviewableImage)
        {
            row.Controls.Add(preview);
            // Not awaited, so rows appear at once. The method swallows its own failures.
            _ = LoadSingleThumbnailAsync(item, preview);
        }
        else
        {
            // GetExtension keeps the leading dot, which is trimmed here for the type label.
            row.Controls.Add(new Label { Text = isPdf ? baa.dvb.aKS() : extension.TrimStart('.').ToUpperInvariant(), TextAlign = ContentAlignment.MiddleCenter, Location = new Point(12, 14), Size = new Size(94, 46), Font = ReferenceUi.Font(11, true), ForeColor = Color.FromArgb(70, 113, 180) });
        }
        LinkLabel name = new() { Text = item.FileName, AutoEllipsis = true, Font = ReferenceUi.Font(10, true), LinkColor = ReferenceUi.Ink, Location = new Point(120, 15), Size = new Size(400, 24), Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top };
        name.LinkClicked += async (_, _) =>
        {
            // Clicking the name previews when possible and otherwise opens the save dialog.
            if (canPreview) await PreviewAttachmentAsync(item); else await DownloadAttachmentAsync(item);
        };
        // The size is rounded up to whole KiB, with a floor of 1. For example, 0 bytes gives 0 and
        // then 1, 1 byte gives 1, and 1025 bytes gives 2048 / 1024 = 2.
        Label meta = new() { Text = $"{Math.Max(1, (item.FileSize + 1023) / 1024).ToString(baa.dvb.Kk())}{baa.dvb.aKs()}{item.UploadedAt}", AutoSize = true, Font = ReferenceUi.Font(9), ForeColor = ReferenceUi.Muted, Location = new Point(120, 46) };
        row.Controls.Add(name); row.Controls.Add(meta);
        // Image rows place the buttons lower to clear the taller thumbnail.
        FlowLayoutPanel actions = new() { Location = new Point(120, isPreviewableImage ? 78 : 67), Height = 34, AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        // Image rows get no Preview button.
        if (canPreview && !isPreviewableImage)
        {
            Button previewButton = ReferenceUi.Button(baa.dvb.ajO(), false, 70);
            previewButton.Click += async (_, _) => await PreviewAttachmentAsync(item);
            actions.Controls.Add(previewButton);
        }
        Button save = ReferenceUi.Button(baa.dvb.aFq(), false, 70);
        save.Click += async (_, _) => await DownloadAttachmentAsync(item);
        actions.Controls.Add(save);
        // Delete appears only when uploads are allowed and the current user is the uploader.
        if (_canUpload && item.UploadedBy == _userId)
        {
            Button delete = ReferenceUi.Button(baa.dvb.It(), false, 70);
            delete.Click += async (_, _) =>
            {
                if (MessageBox.Show(this, baa.dvb.awd() + item.FileName + baa.dvb.atT(), baa.dvb.Bci(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
                // Reloading disposes every row, including this one whose handler is running.
                try { await _api.DeleteTicketAttachmentAsync(_subTicketId, item.Id); await LoadAttachmentsAsync(); }
                catch (Exception ex) { MainForm.Message(baa.dvb.BcJ(), ex.Message); }
            };
            actions.Controls.Add(delete);
        }
        row.Controls.Add(actions);
        _files.Controls.Add(row);
    }

    private void LayoutRows()
    {
        foreach (var row in _files.Controls.Cast<Control>())
        {
            // The row is the client width minus 56, but never under 440. For example, a client
            // width of 744 gives 688.
            row.Width = Math.Max(440, _files.ClientSize.Width - 56);
            // The file name LinkLabel is a Label and the only one with AutoEllipsis set, which is
            // how it is found. A 688-wide row gives it 543.
            if (row is Panel panel && panel.Controls.OfType<Label>().FirstOrDefault(label => label.AutoEllipsis) is { } name) name.Width = Math.Max(160, panel.Width - 145);
        }
    }

    private async Task<string> EnsureDownloadedAsync(TicketAttachment item)
    {
        // A cached path is reused only while its file still exists. Otherwise the file is
        // downloaded again and the entry is replaced.
        if (_downloads.TryGetValue(item.Id, out var path) && File.Exists(path)) return path;
        var downloaded = await _api.DownloadAttachmentToTempFileAsync(_subTicketId, item);
        _downloads[item.Id] = downloaded;
        return downloaded;
    }

    private async Task LoadSingleThumbnailAsync(TicketAttachment item, InventoryAttachmentPreview preview)
    {
        try
        {
            string path = await EnsureDownloadedAsync(item);
            // Either the dialog or this row may have been disposed during the download, for
            // example by a reload.
            if (!IsDisposed && !preview.IsDisposed) preview.ShowFiles(new[] { path });
        }
        catch (Exception) { /* 썸네일 로딩 실패 시 파일명과 저장 버튼은 유지 */ }
    }

    private async Task PreviewAttachmentAsync(TicketAttachment item)
    {
        try
        {
            string path = await EnsureDownloadedAsync(item);
            await TicketCompletionFilePreview.ShowAsync(this, path);
        }
        catch (Exception ex) { MainForm.Message(baa.dvb.Bcj(), ex.Message); }
    }

    private async Task DownloadAttachmentAsync(TicketAttachment item)
    {
        using SaveFileDialog dialog = new() { Title = baa.dvb.Bck(), FileName = Path.GetFileName(item.FileName), Filter = baa.dvb.akO() };
        // Cancelling returns before anything is downloaded.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            string downloaded = await EnsureDownloadedAsync(item);
            // Overwriting is allowed because the save dialog has already chosen the target.
            File.Copy(downloaded, dialog.FileName, true);
        }
        catch (Exception ex) { MainForm.Message(baa.dvb.BcL(), ex.Message); }
    }

    private async Task AddAttachmentsAsync()
    {
        using OpenFileDialog dialog = new() { Title = baa.dvb.Bcl(), Multiselect = true, Filter = baa.dvb.BcM() };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // Blocks a second batch while this one runs. The finally block re-enables the button
        // unless the form was disposed in the meantime.
        _upload.Enabled = false;
        try
        {
            // Files upload one at a time. A failure stops the remaining files and skips the
            // reload, but files already sent stay uploaded.
            foreach (string path in dialog.FileNames) await _api.UploadTicketAttachmentAsync(_subTicketId, path);
            await LoadAttachmentsAsync();
        }
        catch (Exception ex) { MainForm.Message(baa.dvb.Bcm(), ex.Message); }
        finally { if (!IsDisposed) _upload.Enabled = true; }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Runs only for managed disposal. Files that are locked or denied are skipped, so the
            // other files and base disposal still go ahead.
            foreach (string path in _downloads.Values)
            {
                try { File.Delete(path); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        base.Dispose(disposing);
    }
}
