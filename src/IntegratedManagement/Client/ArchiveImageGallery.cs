/*
 * Shows up to ten case photos as thumbnails: existing ones are fetched through the API by their
 * source string, and new ones come from local files as PNG data. Locally added files are checked
 * for file size, pixel count and total size, then kept as base64 with a ready preview. Server
 * items show a placeholder until LoadItemAsync replaces it with the downloaded bitmap. GetImages
 * reports the current list in insertion order. Adding and deleting work only when the gallery is
 * editable, and disposing cancels any downloads still running.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Net.Http;

namespace IntegratedManagement.Client;

internal sealed class ArchiveImageGallery : UserControl
{
    private readonly ClientApi _api;
    private readonly bool _editable;
    private readonly FlowLayoutPanel _pictures;
    /// <summary>
    /// Kept in the same order as the thumbnail hosts in _pictures; RemoveItem and the delete
    /// buttons rely on this list for lookups.
    /// </summary>
    private readonly List<Item> _items = new();
    private readonly CancellationTokenSource _cancel = new();
    private bool _disposing;

    public ArchiveImageGallery(ClientApi api, IReadOnlyList<string> sources, bool editable)
    {
        _api = api;
        _editable = editable;
        _pictures = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = true, BackColor = Color.White, Padding = new Padding(8) };
        Name = "archiveImageGallery";
        Height = 224;
        BackColor = Color.White;
        var header = new Panel { Dock = DockStyle.Top, Height = 42, BackColor = Color.FromArgb(248, 251, 255) };
        var title = ReferenceUi.Text("Фотографии дела (до 10)", 9.0f, true);
        title.Location = new Point(12, 12);
        header.Controls.Add(title);
        if (editable)
        {
            var add = ReferenceUi.Button("+ Добавить", primary: true, width: 106);
            add.Name = "addArchiveImageButton";
            add.Location = new Point(88, 5);
            add.Click += (_, _) => ChooseImages();
            header.Controls.Add(add);
            var hint = ReferenceUi.Text("Сжимаются до 4 МБ, хранение до 16 МБ", 8.0f, false, ReferenceUi.Muted);
            hint.Location = new Point(204, 13);
            header.Controls.Add(hint);
        }
        // _pictures is added before the header so the top-docked header takes its strip first and
        // the filled panel gets the rest.
        Controls.Add(_pictures);
        Controls.Add(header);
        // Initial items have no preview and zero stored bytes, so each starts a download and none
        // counts toward the 16 MB total.
        foreach (var source in sources) AddItem(new ArchiveImageInput(source, null), null, 0);
    }

    public IReadOnlyList<ArchiveImageInput> GetImages() => _items.Select(item => item.Value).ToArray();

    private void ChooseImages()
    {
        using var dialog = new OpenFileDialog { Title = "Выберите фотографии дела", Filter = "Изображения|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff", Multiselect = true, CheckFileExists = true };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try { AddFiles(dialog.FileNames); }
        catch (Exception exception) { MainForm.Info("Фотография дела", exception.Message); }
    }

    internal void AddFiles(IReadOnlyList<string> paths)
    {
        if (!_editable) throw new InvalidOperationException("Фотографии дела доступны только в активном деле.");
        // The count is checked before any file is read: with 8 items, choosing 3 files gives 11
        // and rejects the whole selection.
        if (_items.Count + paths.Count > 10) throw new ArgumentException("Допустимо не более 10 фотографий.");
        // Files are converted into this list first and added only after all of them pass, so one
        // bad file leaves the gallery unchanged.
        var converted = new List<(byte[] Bytes, Bitmap Preview)>();
        try
        {
            foreach (var path in paths)
            {
                // The source file size is checked before decoding, which keeps oversized files
                // from being loaded into memory.
                if (new FileInfo(path).Length > 4 * 1024 * 1024) throw new ArgumentException("Исходная фотография слишком велика. Выберите изображение размером до 4 МБ.");
                using var stream = File.OpenRead(path);
                using var original = Image.FromStream(stream, useEmbeddedColorManagement: false, validateImageData: true);
                // The cast to long keeps the product from overflowing int; 5000×4000 passes at
                // exactly 20,000,000, while 5001×4000 is rejected.
                if ((long)original.Width * original.Height > 20_000_000) throw new ArgumentException("Изображение слишком велико по размерам точек. Выберите файл размером до 20 мегапикселей.");
                using var memory = new MemoryStream();
                // Re-drawing into a new Bitmap re-encodes the photo as PNG whatever its source
                // format, and the limit is checked again on the PNG size.
                using var stored = new Bitmap(original);
                stored.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
                if (memory.Length > 4 * 1024 * 1024) throw new ArgumentException("Сжатая фотография всё ещё превышает 4 МБ. Выберите другое изображение.");
                // The preview is a separate copy because stored is disposed when this iteration
                // ends.
                converted.Add((memory.ToArray(), new Bitmap(stored)));
                // This running total covers stored items plus everything converted so far: three
                // stored 4 MB photos plus two new 3 MB ones make 18 MB and reject the batch.
                if (_items.Sum(item => (long)item.Bytes) + converted.Sum(item => (long)item.Bytes.Length) > 16 * 1024 * 1024) throw new ArgumentException("Общий размер фотографий, сжатых до 4 МБ, должен быть не более 16 МБ.");
            }
            foreach (var (bytes, preview) in converted) AddItem(new ArchiveImageInput(null, Convert.ToBase64String(bytes)), preview, bytes.Length);
            // Clearing hands ownership of the previews to the items, so the finally block only
            // disposes previews left behind after an exception.
            converted.Clear();
        }
        finally { foreach (var item in converted) item.Preview.Dispose(); }
    }

    private void AddItem(ArchiveImageInput value, Image? image, int bytes)
    {
        var host = new Panel { Size = new Size(116, 116), Margin = new Padding(4), BackColor = ReferenceUi.Border };
        var picture = new PictureBox { Bounds = new Rectangle(1, 1, 114, 114), SizeMode = PictureBoxSizeMode.Zoom, Image = image, BackColor = Color.FromArgb(248, 251, 255), Cursor = Cursors.Hand };
        var placeholder = new Label { Bounds = picture.Bounds, Text = "Загрузка", TextAlign = ContentAlignment.MiddleCenter, BackColor = picture.BackColor, ForeColor = ReferenceUi.Muted, Visible = image is null };
        var item = new Item(value, host, picture, placeholder, bytes);
        _items.Add(item);
        host.Controls.AddRange(new Control[] { picture, placeholder });
        picture.Click += (_, _) => ShowItem(item);
        // Disposing the host also frees its thumbnail bitmap, which is how RemoveItem releases
        // image memory.
        host.Disposed += (_, _) => picture.Image?.Dispose();
        if (_editable)
        {
            var delete = new Button
            {
                Name = "deleteArchiveImageButton",
                AccessibleName = "Удалить фотографию",
                Bounds = new Rectangle(85, 2, 26, 26),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(218, 70, 68),
                Cursor = Cursors.Hand
            };
            delete.FlatAppearance.BorderColor = ReferenceUi.Border;
            var trash = new Bitmap(20, 20);
            using (var graphics = Graphics.FromImage(trash))
            using (var trashPen = new Pen(Color.FromArgb(218, 70, 68), 1.6f))
            {
                graphics.Clear(Color.White);
                graphics.DrawLine(trashPen, 4, 5, 16, 5);
                graphics.DrawRectangle(trashPen, 7, 2, 6, 3);
                graphics.DrawRectangle(trashPen, 5, 6, 10, 12);
                graphics.DrawLine(trashPen, 8, 8, 8, 15);
                graphics.DrawLine(trashPen, 12, 8, 12, 15);
            }
            delete.Image = trash;
            delete.Disposed += (_, _) => trash.Dispose();
            // The index is looked up at click time because earlier removals shift positions in
            // _items.
            delete.Click += (_, _) => RemoveItem(_items.IndexOf(item));
            picture.Controls.Add(delete);
            delete.BringToFront();
        }
        _pictures.Controls.Add(host);
        // The download is started without awaiting; LoadItemAsync handles its own expected
        // failures.
        if (image is null && value.Source is { Length: > 0 } source) _ = LoadItemAsync(item, source);
    }

    internal void RemoveItem(int index)
    {
        if (!_editable || index < 0 || index >= _items.Count) return;
        var item = _items[index];
        _items.RemoveAt(index);
        _pictures.Controls.Remove(item.Host);
        item.Host.Dispose();
    }

    private async Task LoadItemAsync(Item item, string source)
    {
        try
        {
            var bytes = await _api.DownloadArchiveFileAsync(source, _cancel.Token);
            // Downloads over 12 MB are treated as a failed load and shown through the placeholder
            // text.
            if (bytes.Length > 12 * 1024 * 1024) throw new ArgumentException("Полученное изображение слишком велико для предварительного просмотра.");
            using var memory = new MemoryStream(bytes);
            using var loaded = Image.FromStream(memory, useEmbeddedColorManagement: false, validateImageData: true);
            if ((long)loaded.Width * loaded.Height > 20_000_000) throw new ArgumentException("Полученное изображение слишком велико по размерам точек.");
            // The await may finish after the gallery or this item was disposed, so the result is
            // dropped in that case.
            if (IsDisposed || item.Host.IsDisposed) return;
            item.Picture.Image = new Bitmap(loaded);
            item.Placeholder.Visible = false;
        }
        catch (Exception exception) when (exception is HttpRequestException or IOException or OperationCanceledException or ArgumentException or OutOfMemoryException)
        {
            if (!IsDisposed && !item.Host.IsDisposed) item.Placeholder.Text = "Не удалось загрузить";
        }
    }

    private void ShowItem(Item item)
    {
        // Items still loading or that failed to load have no image and open nothing.
        if (item.Picture.Image is null) return;
        using var dialog = new Form { Text = "Фотография дела", ClientSize = new Size(800, 620), StartPosition = FormStartPosition.CenterParent };
        dialog.Controls.Add(new PictureBox { Image = item.Picture.Image, Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White });
        dialog.ShowDialog(this);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposing)
        {
            // The flag keeps a repeated Dispose from calling Cancel on a source that was already
            // disposed; cancelling stops any pending downloads.
            _disposing = true;
            _cancel.Cancel();
            _cancel.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Bytes is the stored PNG length for added files and 0 for items loaded from a source.
    /// </summary>
    private sealed record Item(ArchiveImageInput Value, Panel Host, PictureBox Picture, Label Placeholder, int Bytes);
}
