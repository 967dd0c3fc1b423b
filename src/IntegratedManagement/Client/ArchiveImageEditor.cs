namespace IntegratedManagement.Client;

/// <summary>
/// The file of a ledger record (a PDF the server helps to read): shows the stored file, lets the user
/// pick another one, and hands the picked file's content over for upload. Source is the stored
/// address, or the picked file's name once one is picked; UploadBase64 is null until then.
/// </summary>
internal sealed class ArchiveImageEditor : UserControl
{
    private const long MaximumBytes = 10 * 1024 * 1024;
    private readonly Label _file = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, ForeColor = ReferenceUi.Ink };

    public ArchiveImageEditor(ClientApi api, string source)
    {
        Source = source;
        BackColor = Color.White;
        var choose = ReferenceUi.Button("选择 PDF", false, 100);
        choose.Dock = DockStyle.Right;
        choose.Click += (_, _) =>
        {
            using var dialog = new OpenFileDialog { Filter = AppText.PdfFilter, CheckFileExists = true };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            try { Pick(dialog.FileName); }
            catch (Exception error) { MessageBox.Show(this, error.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Information); }
        };
        Controls.Add(_file);
        Controls.Add(choose);
        Show();
    }

    public string Source { get; private set; }

    public string? UploadBase64 { get; private set; }

    /// <summary>Takes the file for upload; only a PDF of at most 10 MB is accepted.</summary>
    internal void Pick(string path)
    {
        var file = new FileInfo(path);
        if (file.Length is 0 or > MaximumBytes) throw new ArgumentException("文件为空或超过 10MB。");
        var bytes = File.ReadAllBytes(path);
        if (!bytes.AsSpan().StartsWith("%PDF-"u8)) throw new ArgumentException("仅支持 PDF 文件。");
        UploadBase64 = Convert.ToBase64String(bytes);
        Source = file.Name;
        Show();
    }

    private new void Show() => _file.Text = string.IsNullOrWhiteSpace(Source) ? Locales.Current.Common.None : Path.GetFileName(Source);
}
