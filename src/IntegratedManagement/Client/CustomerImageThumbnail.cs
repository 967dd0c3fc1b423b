/*
 * Shows a customer image as a small clickable thumbnail and enlarges it in a hover popup beside
 * it. Image bytes come from a file or a caller-supplied reader, capped in size, then decoded and
 * scaled with SkiaSharp on a pool thread into a GDI+ Bitmap. A version counter discards results
 * from loads that a newer load has overtaken. The thumbnail stays hidden until an image is loaded,
 * and the popup borrows the thumbnail's Bitmap instead of holding its own.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SkiaSharp;

namespace IntegratedManagement.Client;

internal sealed class CustomerImageThumbnail : PictureBox
{
    /// <summary>
    /// Byte limit checked twice: against a declared length before reading, and against the running
    /// total while reading.
    /// </summary>
    private const int MaxImageBytes = 20 * 1024 * 1024;
    /// <summary>
    /// Longest side, in pixels, of the scaled preview.
    /// </summary>
    private const int PreviewSize = 1000;
    private readonly ToolStripDropDown _zoom = new() { AutoClose = false, Padding = new Padding(4) };
    private readonly PictureBox _large = new() { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };
    private readonly ToolStripControlHost _zoomHost;
    /// <summary>
    /// Raised by each load; a load whose stamp no longer matches drops its result.
    /// </summary>
    private int _loadVersion;

    public CustomerImageThumbnail()
    {
        SizeMode = PictureBoxSizeMode.Zoom;
        BackColor = Color.White;
        BorderStyle = BorderStyle.FixedSingle;
        Cursor = Cursors.Hand;
        AccessibleName = "Vorschaubild des Kunden";
        Visible = false;
        _zoomHost = new ToolStripControlHost(_large) { AutoSize = false, Margin = Padding.Empty, Padding = Padding.Empty };
        _zoom.Items.Add(_zoomHost);
        MouseEnter += (_, _) => ShowZoom();
        MouseLeave += (_, _) => HideZoom();
        VisibleChanged += OnVisibleChanged;
    }

    public Task<bool> LoadFileAsync(string path)
    {
        return LoadImageAsync(() => ReadFileAsync(path));

        static async Task<byte[]> ReadFileAsync(string path)
        {
            using var stream = File.OpenRead(path);
            return await ReadCappedAsync(stream, stream.Length);
        }
    }

    public async Task<bool> LoadImageAsync(Func<Task<byte[]>> readBytes)
    {
        var previewSource = _loadVersion + 1;
        _loadVersion = previewSource;
        HideZoom();
        var previous = Image;
        Image = null;
        // The old Bitmap is detached before it is disposed, so the control never paints a disposed
        // image.
        previous?.Dispose();
        Visible = false;
        try
        {
            var bytes = await readBytes();
            // A null result means the size cap was hit; a changed version means a newer load
            // started while this one was awaiting.
            if (bytes == null || IsDisposed || previewSource != _loadVersion) return false;
            // Decoding runs off the UI thread; the version is checked again afterwards because
            // another load may have started meanwhile.
            var image = await Task.Run(() => CreatePreview(bytes));
            if (IsDisposed || previewSource != _loadVersion)
            {
                image?.Dispose();
                return false;
            }
            Image = image;
            Visible = image != null;
            return image != null;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or OutOfMemoryException or HttpRequestException or OperationCanceledException or InvalidOperationException)
        {
            return false;
        }
    }

    internal static async Task<byte[]> ReadCappedAsync(Stream stream, long? length, CancellationToken token = default)
    {
        // A null length skips this early check; for example, a 25 MB file is rejected here without
        // being read.
        if (length is > MaxImageBytes) return null;
        using var buffer = new MemoryStream();
        var chunk = new byte[64 * 1024];
        int read;
        while ((read = await stream.ReadAsync(chunk, token)) > 0)
        {
            // Streams with no known length are stopped here once the total would pass the cap.
            if (buffer.Length + read > MaxImageBytes) return null;
            buffer.Write(chunk, 0, read);
        }
        return buffer.ToArray();
    }

    private static Bitmap CreatePreview(byte[] bytes)
    {
        using var data = SKData.CreateCopy(bytes);
        using var codec = SKCodec.Create(data);
        if (codec == null || codec.Info.Width <= 0 || codec.Info.Height <= 0) return null;
        // For 4000x3000, scale is 1000/4000 = 0.25, giving 1000x750; an 800x600 image keeps scale
        // 1 and is never enlarged.
        var scale = Math.Min(1f, (float)PreviewSize / Math.Max(codec.Info.Width, codec.Info.Height));
        var dimensions = codec.GetScaledDimensions(scale);
        // The codec may choose its own nearby decode size, so its pixel count is checked
        // separately before any decoding.
        if ((long)dimensions.Width * dimensions.Height > 64_000_000) return null;
        using var decoded = SKBitmap.Decode(codec, new SKImageInfo(dimensions.Width, dimensions.Height));
        if (decoded == null) return null;
        // The final size comes from the exact scale and is at least one pixel, so the decoded
        // bitmap is stretched to fit it.
        var width = Math.Max(1, (int)Math.Round((double)(codec.Info.Width * scale)));
        var height = Math.Max(1, (int)Math.Round((double)(codec.Info.Height * scale)));
        using var surface = SKSurface.Create(new SKImageInfo(width, height));
        using var source = SKImage.FromBitmap(decoded);
        surface.Canvas.Clear(SKColors.Transparent);
        surface.Canvas.DrawImage(source, new SKRect(0, 0, width, height), new SKSamplingOptions(SKFilterMode.Linear), null);
        using var snapshot = surface.Snapshot();
        using var encoded = snapshot.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = encoded.AsStream();
        using var raster = new Bitmap(stream);
        // A GDI+ Bitmap built on a stream needs that stream to stay open, so a copy is returned
        // before the stream is disposed.
        return new Bitmap(raster);
    }

    private void ShowZoom()
    {
        if (Image == null || IsDisposed || _zoom.Visible) return;
        var screen = RectangleToScreen(ClientRectangle);
        var bounds = Screen.FromRectangle(screen).WorkingArea;
        // At most 520x400, shrunk to fit smaller working areas.
        var size = new Size(Math.Min(520, bounds.Width - 16), Math.Min(400, bounds.Height - 16));
        _large.Size = size;
        _zoomHost.Size = size;
        _large.Image = Image;
        var left = screen.Left - size.Width - 16;
        var right = screen.Right + 8;
        // Right of the thumbnail is preferred, then left; if the left side falls off screen, the
        // popup goes below, or above when below does not fit.
        var x = right + size.Width + 8 <= bounds.Right ? right : left;
        var y = screen.Top;
        if (x < bounds.Left)
        {
            x = screen.Left;
            y = screen.Bottom + size.Height + 16 <= bounds.Bottom ? screen.Bottom + 8 : screen.Top - size.Height - 16;
        }
        x = Math.Clamp(x, bounds.Left, bounds.Right - size.Width - 8);
        y = Math.Clamp(y, bounds.Top, bounds.Bottom - size.Height - 8);
        _zoom.Show(new Point(x, y));
    }

    private void HideZoom()
    {
        _zoom.Close();
        // The popup only borrows the thumbnail's Bitmap, so it lets go of the reference and never
        // disposes it.
        _large.Image = null;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && !IsDisposed)
        {
            // Unhooked first, so the visibility changes made during disposal do not call back into
            // this control.
            VisibleChanged -= OnVisibleChanged;
            HideZoom();
            _zoom.Dispose();
            var image = Image;
            Image = null;
            image?.Dispose();
        }
        base.Dispose(disposing);
    }

    private void OnVisibleChanged(object sender, EventArgs e) { if (!Visible) HideZoom(); }
}
