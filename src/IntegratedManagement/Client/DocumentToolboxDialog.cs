/*
 * Lets the user pick local files for one document tool, sends them to the server through
 * ClientApi, lists the returned output files with a text preview, and saves chosen outputs to
 * disk. Select stores the picked paths after a size check, RunAsync passes them with the chosen
 * option to the API, and the save handlers download outputs through DownloadOutputAsync. Every
 * long operation goes through RunWorkAsync, which sets the shared _busy flag, refreshes the
 * buttons through UpdateActions, and passes a token from _lifetime, which is cancelled when the
 * form closes.
 */
using System.Drawing;

namespace IntegratedManagement.Client;

sealed class DocumentToolboxDialog : Form
{
    private readonly ClientApi _api;
    private readonly DocumentTool _tool;
    /// <summary>
    /// Cancelled on FormClosed and disposed on Disposed, so closing the dialog aborts whatever
    /// request is still awaiting its token.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Label _status = new() { Dock = DockStyle.Fill, ForeColor = ReferenceUi.Muted, AutoEllipsis = true, TextAlign = ContentAlignment.MiddleLeft };
    private readonly ListBox _files = new() { Dock = DockStyle.Fill };
    private readonly TextBox _preview = new()
    {
        Dock = DockStyle.Fill,
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Both,
        WordWrap = false,
        BackColor = Color.White
    };
    private readonly ComboBox _options = new() { Width = 215, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Button _select = ReferenceUi.Button(Texts.SelectFiles, false, 100);
    private readonly Button _run = ReferenceUi.Button(Texts.ExecuteProcess, true, 106);
    private readonly Button _save = ReferenceUi.Button(Texts.SaveFile, false, 100);
    private readonly Button _saveAll = ReferenceUi.Button(Texts.SaveAll, false, 100);
    /// <summary>
    /// Empty until a selection passes the limits in Select; each new selection replaces the whole
    /// array.
    /// </summary>
    private string[] _paths = [];
    /// <summary>
    /// While set, RunAsync and the save handlers return at once, so only one operation runs at a
    /// time.
    /// </summary>
    private bool _busy;

    /// <summary>
    /// Each option is a (label, value) pair: the label is shown in the combo box and the value is
    /// sent to the server. A tool with no options gets no combo box.
    /// </summary>
    public static readonly DocumentTool[] Tools =
    [
        new(Texts.DocMergeTitle, Texts.DocMergeDescription, Texts.DocMergeAction, Color.FromArgb(232, 241, 255), false, true, []),
        new(Texts.DocConvertTitle, Texts.DocConvertDescription, Texts.DocConvertAction, Color.FromArgb(236, 233, 255), true, false,
        [
            (Texts.Target, Texts.WordDocx),
            (Texts.PdfA, Texts.PdfA)
        ]),
        new(Texts.DocExtractTitle, Texts.DocExtractDescription, Texts.DocExtractAction, Color.FromArgb(226, 247, 235), false, false, []),
        new(Texts.DocPdfImageTitle, Texts.DocPdfImageDescription, Texts.DocPdfImageAction, Color.FromArgb(230, 241, 255), false, false, []),
        new(Texts.DocWatermarkTitle, Texts.DocWatermarkDescription, Texts.DocWatermarkAction, Color.FromArgb(255, 237, 230), true, false,
        [
            (Texts.ExcludeLastPage, bool.TrueString),
            (Texts.IncludeAllPages, bool.FalseString)
        ]),
        new(Texts.DocToolset, Texts.DocInfo, Texts.DocReadText, Color.FromArgb(255, 242, 222), false, true,
        [
            (Texts.Info, "info"),
            (Texts.Images, "images"),
            (Texts.PageText, "text")
        ])
    ];

    public DocumentToolboxDialog(ClientApi api, DocumentTool tool)
    {
        _api = api;
        _tool = tool;
        Text = tool.Title;
        Font = new Font(Texts.Font, 9F);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        ClientSize = new Size(680, 450);
        MinimumSize = new Size(578, 370);
        BackColor = Color.White;

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(20),
            ColumnCount = 1,
            RowCount = 6
        };
        // A size of 0 marks the one row, the preview, that takes all remaining height; the other
        // rows have fixed pixel heights.
        foreach (var size in new[] { 32, 42, 36, 92, 0, 44 })
        {
            root.RowStyles.Add(size == 0 ? new RowStyle(SizeType.Percent, 100F) : new RowStyle(SizeType.Absolute, size));
        }

        root.Controls.Add(
            new Label { Text = tool.Title, Font = new Font(Font.FontFamily, 15F, FontStyle.Bold), AutoSize = true },
            0, 0);
        var toolActions = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        toolActions.Controls.AddRange([_select, _run]);
        if (tool.Options.Length > 0)
        {
            // Only labels are listed. RunAsync maps SelectedIndex back into tool.Options, so the
            // two lists must keep the same order.
            _options.Items.AddRange(tool.Options.Select(option => (object)option.Item1).ToArray());
            _options.SelectedIndex = 0;
            toolActions.Controls.Add(_options);
        }
        root.Controls.Add(toolActions, 0, 1);
        root.Controls.Add(_status, 0, 2);
        root.Controls.Add(_files, 0, 3);
        root.Controls.Add(_preview, 0, 4);
        var footer = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(0, 8, 0, 0)
        };
        footer.Controls.AddRange([_saveAll, _save]);
        root.Controls.Add(footer, 0, 5);
        Controls.Add(root);

        _status.Text = tool.IsPdf ? Texts.SelectPdfs : Texts.SelectDocuments;
        _select.Click += (_, _) => Select();
        _run.Click += async (_, _) => await RunAsync();
        _save.Click += async (_, _) => await SaveSelectedOutputAsync(all: false);
        _saveAll.Click += async (_, _) => await SaveSelectedOutputAsync(all: true);
        _files.DoubleClick += async (_, _) => await SaveSelectedOutputAsync(all: false);
        _files.SelectedIndexChanged += (_, _) => UpdateActions();
        FormClosed += (_, _) => _lifetime.Cancel();
        Disposed += (_, _) => _lifetime.Dispose();
        UpdateActions();
    }

    private void Select()
    {
        using var dialog = new OpenFileDialog
        {
            Multiselect = _tool.Multiple,
            CheckFileExists = true,
            Filter = _tool.IsPdf ? Texts.PdfFiles : Texts.WordPdfFiles
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // Rejects more than 9 files or a total above 24 MiB (25,165,824 bytes); for example, three
        // 10 MiB files are refused. The previous selection stays in place.
        if (dialog.FileNames.Length > 9 || dialog.FileNames.Sum(path => new FileInfo(path).Length) > 24 * 1024 * 1024)
        {
            _status.Text = Texts.DocLimits;
            return;
        }

        _paths = dialog.FileNames;
        // Outputs from an earlier run belong to the old selection, so they are cleared; the
        // preview lists the chosen file names until the tool runs.
        _files.Items.Clear();
        _preview.Text = string.Join(Environment.NewLine, _paths.Select(Path.GetFileName));
        _status.Text = $"{Texts.Selected}{_paths.Length}{Texts.SelectedSuffix}";
        UpdateActions();
    }

    private async Task RunAsync()
    {
        if (_busy || _paths.Length == 0)
        {
            return;
        }
        _files.Items.Clear();
        _preview.Clear();
        _status.Text = Texts.Processing;
        await RunWorkAsync(async token =>
        {
            // SelectedIndex is -1 when the tool has no options, and then Texts.DocAll is sent
            // instead.
            var option = _options.SelectedIndex < 0 ? Texts.DocAll : _tool.Options[_options.SelectedIndex].Item2;
            var result = await _api.RunDocumentToolAsync(_tool.Id, _paths, option, token);
            // The form may have closed during the await; this skips writing to controls that have
            // already been disposed.
            if (IsDisposed)
            {
                return;
            }
            _files.Items.AddRange(result.Files.Cast<object>().ToArray());
            if (_files.Items.Count > 0)
            {
                _files.SelectedIndex = 0;
            }
            // The preview prefers plain text, then rows with cells joined by the separator and one
            // row per line, and otherwise shows Texts.DocAll.
            _preview.Text = result.Text?.ReplaceLineEndings(Environment.NewLine)
                ?? (result.Rows is null ? Texts.DocAll : string.Join(Environment.NewLine, result.Rows.Select(row => string.Join(Texts.TabSeparatedText, row))));
            _status.Text = result.Note ?? Texts.Text;
        });
    }

    private async Task SaveSelectedOutputAsync(bool all)
    {
        if (_busy)
        {
            return;
        }
        if (!all)
        {
            // A double-click or Save click with nothing selected does nothing.
            if (_files.SelectedItem is not DocumentToolFile selectedFile)
            {
                return;
            }
            // The filter is the all-files text followed by the selected output's own extension.
            using var dialog = new SaveFileDialog { FileName = selectedFile.Name, Filter = Texts.AllFiles + Path.GetExtension(selectedFile.Name), OverwritePrompt = true };
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            await RunWorkAsync(async token =>
            {
                await DownloadOutputAsync(selectedFile, dialog.FileName, overwrite: true, token);
                if (!IsDisposed)
                {
                    _status.Text = Texts.Downloaded;
                }
            });
            return;
        }

        using var folderDialog = new FolderBrowserDialog { Description = Texts.SaveFile };
        if (folderDialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // The items are copied before the await, so list changes during the download do not affect
        // the loop.
        var batchFiles = _files.Items.Cast<DocumentToolFile>().ToArray();
        await RunWorkAsync(async token =>
        {
            var written = 0;
            foreach (var file in batchFiles)
            {
                var path = Path.Combine(folderDialog.SelectedPath, Path.GetFileName(file.Name));
                // Existing files are skipped, not overwritten. With 5 outputs of which 2 already
                // exist, the status reports 3 saved and 2 skipped.
                if (File.Exists(path))
                {
                    continue;
                }
                await DownloadOutputAsync(file, path, overwrite: false, token);
                written++;
            }
            if (!IsDisposed)
            {
                _status.Text = $"{Texts.Saved}{written}{Texts.Skipped}{batchFiles.Length - written}{Texts.SkippedSuffix}";
            }
        });
    }

    private async Task DownloadOutputAsync(DocumentToolFile file, string path, bool overwrite, CancellationToken token)
    {
        var bytes = await _api.GetDocumentToolFileAsync(file.Path, token);
        // A GUID-based name in the target folder holds the bytes, so a partial download never
        // appears under the final name.
        var temporary = path + ".download-" + Guid.NewGuid().ToString("N") + Texts.Staging;
        try
        {
            await File.WriteAllBytesAsync(temporary, bytes, token);
            // With overwrite false, a file that appears at the target path after the existence
            // check makes Move throw. RunWorkAsync then shows the error message as the status.
            File.Move(temporary, path, overwrite);
        }
        finally
        {
            // Removes the staging file after a failed write, a failed move or a cancellation;
            // after a successful move it no longer exists.
            if (File.Exists(temporary))
            {
                File.Delete(temporary);
            }
        }
    }

    private void UpdateActions()
    {
        // Save All needs more than one output; a single output is saved with Save.
        _select.Enabled = _options.Enabled = !_busy;
        _run.Enabled = !_busy && _paths.Length > 0;
        _save.Enabled = !_busy && _files.SelectedItem is DocumentToolFile;
        _saveAll.Enabled = !_busy && _files.Items.Count > 1;
    }

    private async Task RunWorkAsync(Func<CancellationToken, Task> work)
    {
        _busy = true;
        UpdateActions();
        // The token is read once so the catch filter below checks the same source that the work
        // received.
        var token = _lifetime.Token;
        // Cancellation caused by closing the form is ignored silently. Any other
        // OperationCanceledException is reported as cancelled, and other errors show their
        // message.
        try
        {
            await work(token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (OperationCanceledException)
        {
            if (!IsDisposed)
            {
                _status.Text = Texts.Cancelled;
            }
        }
        catch (Exception exception)
        {
            if (!IsDisposed) _status.Text = exception.Message;
        }
        finally
        {
            // After disposal, neither the flag nor the buttons are touched, since the controls no
            // longer exist.
            if (!IsDisposed)
            {
                _busy = false;
                UpdateActions();
            }
        }
    }
}
