/*
 * Opens a modal preview of an attachment file on disk, choosing a viewer by its extension. PDFs
 * are handed to TicketAttachmentPdfPreview, images are shown scaled to fit, .docx files show only
 * their paragraph text, and Excel workbooks show each sheet as a read-only grid on its own tab.
 * Every non-PDF viewer builds its window with CreateForm, blocks in ShowDialog and then returns an
 * already completed task. Any other extension throws NotSupportedException.
 */
using System.Text;

namespace IntegratedManagement.Client;

internal static class TicketCompletionFilePreview
{
    internal static Task ShowAsync(IWin32Window owner, string filePath)
    {
        // The extension is lowercased so ".PDF" and ".pdf" are routed the same way. A path with no
        // extension gives an empty string and ends at the throw.
        var extension = Path.GetExtension(filePath).ToLowerInvariant();
        if (extension == ".pdf")
        {
            // Only this branch is truly asynchronous, and the PDF viewer's task is returned as is.
            return TicketAttachmentPdfPreview.ShowAsync(owner, filePath, Path.GetFileName(filePath));
        }
        if (extension is ".jpg" or ".jpeg" or ".png" or ".webp" or ".gif" or ".bmp")
        {
            ShowImage(owner, filePath);
            return Task.CompletedTask;
        }
        if (extension == ".docx")
        {
            ShowDocument(owner, filePath);
            return Task.CompletedTask;
        }
        if (extension is ".xlsx" or ".xls")
        {
            ShowWorkbook(owner, filePath);
            return Task.CompletedTask;
        }
        throw new NotSupportedException("当前文件格式暂不支持预览。");
    }

    /// <summary>
    /// Each viewer gets a new window titled with the file name. It is 960x700, can shrink to no
    /// less than 600x420, and is centred on its owner.
    /// </summary>
    private static Form CreateForm(string filePath) => new()
    {
        Text = "回复附件 - " + Path.GetFileName(filePath),
        ClientSize = new Size(960, 700),
        MinimumSize = new Size(600, 420),
        StartPosition = FormStartPosition.CenterParent,
        BackColor = Color.White
    };

    private static void ShowImage(IWin32Window owner, string filePath)
    {
        using Form form = CreateForm(filePath);
        using Bitmap image = LoadImage(filePath);
        using PictureBox picture = new()
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom,
            Image = image,
            BackColor = Color.FromArgb(245, 247, 251)
        };
        form.Controls.Add(picture);
        form.ShowDialog(owner);
        // This clears the PictureBox's reference to the bitmap before the using declarations
        // dispose the picture box, the bitmap and the form.
        picture.Image = null;
    }

    private static Bitmap LoadImage(string filePath)
    {
        // Non-WebP images load through GDI+. The loaded image is copied into a new Bitmap so the
        // Image from FromFile can be disposed, which releases the file lock that GDI+ keeps on it.
        if (!Path.GetExtension(filePath).Equals(".webp", StringComparison.OrdinalIgnoreCase))
        {
            using Image image = Image.FromFile(filePath);
            return new Bitmap(image);
        }
        using SkiaSharp.SKBitmap bitmap = SkiaSharp.SKBitmap.Decode(filePath) ?? throw new InvalidDataException("WebP 图片无法解码。");
        using SkiaSharp.SKImage skImage = SkiaSharp.SKImage.FromBitmap(bitmap);
        using SkiaSharp.SKData png = skImage.Encode(SkiaSharp.SKEncodedImageFormat.Png, 100);
        using MemoryStream stream = new(png.ToArray());
        using Image converted = Image.FromStream(stream);
        // WebP images are decoded by SkiaSharp, re-encoded in memory as PNG at quality 100, and
        // read back by GDI+. The result is copied so the stream and the intermediate objects can
        // all be disposed. If decoding returns null, an InvalidDataException is thrown.
        return new Bitmap(converted);
    }

    private static void ShowDocument(IWin32Window owner, string filePath)
    {
        // The false argument opens the package read-only.
        using var document = DocumentFormat.OpenXml.Packaging.WordprocessingDocument.Open(filePath, false);
        // Descendants walks the whole body, so paragraphs inside tables are included too. Each
        // text is trimmed and blank ones are dropped. A missing main part, document or body gives
        // an empty array.
        var paragraphs = document.MainDocumentPart?.Document?.Body?
            .Descendants<DocumentFormat.OpenXml.Wordprocessing.Paragraph>()
            .Select(paragraph => paragraph.InnerText.Trim())
            .Where(value => value.Length > 0)
            .ToArray() ?? Array.Empty<string>();

        using Form form = CreateForm(filePath);
        // The text box is not in a using. It is disposed with the form because it is one of the
        // form's controls. When no paragraphs are found, a placeholder message is shown instead.
        RichTextBox textBox = new()
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            Font = ReferenceUi.Font(11F, false),
            BackColor = Color.White,
            Text = paragraphs.Length == 0 ? "文档中没有可显示的文字。" : string.Join(Environment.NewLine, paragraphs),
            WordWrap = true,
            ScrollBars = RichTextBoxScrollBars.Vertical,
            Margin = new Padding(20)
        };
        form.Controls.Add(textBox);
        form.ShowDialog(owner);
    }

    private static void ShowWorkbook(IWin32Window owner, string filePath)
    {
        // ExcelDataReader needs the code-page encodings registered to read legacy .xls files. This
        // is done on every call, before the reader is created.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        using FileStream stream = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = ExcelDataReader.ExcelReaderFactory.CreateReader(stream);
        using Form form = CreateForm(filePath);
        TabControl tabs = new()
        {
            Dock = DockStyle.Fill
        };
        // This one-based counter only supplies fallback tab names such as "Sheet2" for sheets with
        // a blank name.
        int sheetIndex = 0;
        // The reader starts on the first sheet and NextResult moves to the next, so a do-while
        // makes one tab for every sheet, including empty ones.
        do
        {
            sheetIndex++;
            string sheetName = string.IsNullOrWhiteSpace(reader.Name) ? $"Sheet{sheetIndex}" : reader.Name;
            TabPage tabPage = new(sheetName);
            DataGridView grid = new()
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                RowHeadersWidth = 55,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.None
            };
            // At most 80 columns are shown. For example, a sheet with a FieldCount of 120 shows
            // columns A through CB.
            int columns = Math.Min(reader.FieldCount, 80);
            for (int column = 0; column < columns; column++)
            {
                grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    HeaderText = ExcelColumnName(column),
                    Width = 130,
                    SortMode = DataGridViewColumnSortMode.NotSortable
                });
            }
            int rows = 0;
            // At most 1000 rows are read per sheet. When columns is 0, no rows are read at all.
            while (columns > 0 && rows < 1000 && reader.Read())
            {
                object?[] values = new object?[columns];
                for (int column = 0; column < columns; column++)
                {
                    // Each cell is shown as a string, and null cells show as empty.
                    values[column] = Convert.ToString(reader.GetValue(column)) ?? string.Empty;
                }
                grid.Rows.Add(values);
                // The row header shows the 1-based row number. The same pre-increment advances the
                // counter that the cap checks.
                grid.Rows[^1].HeaderCell.Value = (++rows).ToString();
            }
            tabPage.Controls.Add(grid);
            // rows is exactly 1000 whenever the cap was reached, and also when a sheet has exactly
            // 1000 rows.
            if (rows == 1000)
            {
                Label notice = new()
                {
                    Text = "预览仅显示前 1000 行，如需处理全部内容请下载文件。",
                    Dock = DockStyle.Bottom,
                    Height = 30,
                    TextAlign = ContentAlignment.MiddleLeft,
                    ForeColor = ReferenceUi.Muted
                };
                tabPage.Controls.Add(notice);
            }
            tabs.TabPages.Add(tabPage);
        } while (reader.NextResult());
        form.Controls.Add(tabs);
        form.ShowDialog(owner);
    }

    /// <summary>
    /// This turns a zero-based index into Excel-style bijective base-26 letters. For example, 0 → 1
    /// → 0 gives "A". For 27: 28 → 27, and 27 % 26 = 1 gives "B"; 27 / 26 = 1 → 0 gives "A", so the
    /// result is "AB".
    /// </summary>
    private static string ExcelColumnName(int index)
    {
        string result = string.Empty;
        index++;
        while (index > 0)
        {
            index--;
            result = (char)('A' + (index % 26)) + result;
            index /= 26;
        }
        return result;
    }
}
