/*
 * Shows a horizontal strip of thumbnails for the image files in a given file list, with a larger
 * popup while the mouse is over a thumbnail. ShowFiles rebuilds the strip on each call: ordinary
 * images are loaded and shrunk by LoadBitmap, and the extension named by
 * ReferenceResources.DwgExtension gets a shell thumbnail through TryThumbnail. Files that fail to
 * load get a text placeholder and a tooltip instead of the popup. Each thumbnail owns its bitmap,
 * while the popup only borrows it through the shared _large box.
 */
using System.Runtime.InteropServices;

namespace IntegratedManagement.Client;

internal sealed class InventoryAttachmentPreview : FlowLayoutPanel
{
    /// <summary>
    /// Only paths whose extension is in this set get a thumbnail, and the match ignores case, so
    /// ".PNG" also counts.
    /// </summary>
    private static readonly HashSet<string> ImageExtensions = new(new[] { ".png", ".jpg", ".jpeg", ".bmp", ".gif", ReferenceResources.DwgExtension },
        StringComparer.OrdinalIgnoreCase);

    private readonly ToolTip _toolTip = new();
    /// <summary>
    /// With AutoClose off, the popup stays open until HideZoom closes it.
    /// </summary>
    private readonly ToolStripDropDown _zoom = new() { AutoClose = false, Padding = new Padding(4) };
    private readonly PictureBox _large = new() { SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White };

    public InventoryAttachmentPreview()
    {
        // A height of zero keeps the strip collapsed until ShowFiles adds at least one picture.
        Height = 0;
        AutoScroll = true;
        WrapContents = false;
        _zoom.Items.Add(new ToolStripControlHost(_large) { AutoSize = false, Margin = Padding.Empty, Padding = Padding.Empty });
        VisibleChanged += (_, _) => { if (!Visible) HideZoom(); };
    }

    public void ShowFiles(IEnumerable<string> files)
    {
        HideZoom();
        // The old pictures and their bitmaps are disposed before the refill, because each picture
        // owns the bitmap it shows.
        foreach (var old in Controls.OfType<PictureBox>().ToArray()) { Controls.Remove(old); old.Image?.Dispose(); old.Dispose(); }
        foreach (var path in files.Where(path => ImageExtensions.Contains(Path.GetExtension(path))))
        {
            var picture = new PictureBox
            {
                Size = new Size(73, 65),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = ReferenceUi.Background,
                BorderStyle = BorderStyle.FixedSingle,
                Margin = new Padding(0, 0, 8, 0),
                AccessibleName = Path.GetFileName(path)
            };
            // Any of the caught exceptions leaves Image null, so that file falls to the
            // placeholder branch and the loop goes on.
            try
            {
                picture.Image = Path.GetExtension(path).Equals(ReferenceResources.DwgExtension, StringComparison.OrdinalIgnoreCase) ? TryThumbnail(path) : LoadBitmap(path);
            }
            catch (ArgumentException)
            {
            }
            catch (ExternalException)
            {
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            catch (OutOfMemoryException)
            {
            }
            if (picture.Image is null)
            {
                picture.Paint += (_, e) => TextRenderer.DrawText(e.Graphics, "DWG", picture.Font, picture.ClientRectangle, ReferenceUi.Muted, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                _toolTip.SetToolTip(picture, picture.AccessibleName);
            }
            else
            {
                picture.MouseEnter += (_, _) => ShowZoom(picture);
                picture.MouseLeave += (_, _) => HideZoom();
            }
            Controls.Add(picture);
        }
        // The strip collapses again when no file passed the extension filter.
        Height = Controls.Count == 0 ? 0 : 86;
    }

    private static Bitmap LoadBitmap(string path)
    {
        using var loaded = Image.FromFile(path);
        // Image.FromFile keeps the file locked, so a scaled copy is returned. For example,
        // 1680x1050 gives a ratio of 0.25 and a 420x262 copy, while smaller images keep their
        // size.
        var ratio = Math.Min(1.0, 420d / Math.Max(loaded.Width, loaded.Height));
        return new Bitmap(loaded, Math.Max(1, (int)(loaded.Width * ratio)), Math.Max(1, (int)(loaded.Height * ratio)));
    }
    private void ShowZoom(PictureBox picture)
    {
        var image = picture.Image;
        if (image is null) return;
        _large.Image = image;
        // A 420x262 image gets a ratio of about 0.81 and a 340x212 box, and each side is at least
        // 100.
        var ratio = Math.Min(1.0, 340d / Math.Max(image.Width, image.Height));
        _zoom.Items[0].Size = new Size(Math.Max(100, (int)(image.Width * ratio)), Math.Max(100, (int)(image.Height * ratio)));
        var anchor = picture.RectangleToScreen(picture.ClientRectangle);
        var work = Screen.FromRectangle(anchor).WorkingArea;
        // The popup lines up with the thumbnail's left edge but is moved so its right edge stays
        // 12 pixels inside the working area. It goes above the thumbnail, or below it if that
        // would cross the top.
        var x = Math.Clamp(anchor.Left, work.Left, Math.Max(work.Left, work.Right - _zoom.Items[0].Width - 12));
        var y = anchor.Top - _zoom.Items[0].Height - 14;
        if (y < work.Top) y = anchor.Bottom + 8;
        _zoom.Show(new Point(x, y));
    }
    private void HideZoom()
    {
        _zoom.Close();
        // Clearing the borrowed image keeps the popup from holding a bitmap that the thumbnail
        // will dispose.
        _large.Image = null;
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            HideZoom();
            _zoom.Dispose();
            _toolTip.Dispose();
            // Bitmaps are disposed here because disposing a PictureBox doesn't dispose its Image.
            foreach (var picture in Controls.OfType<PictureBox>()) picture.Image?.Dispose();
        }
        base.Dispose(disposing);
    }

    private static Bitmap? TryThumbnail(string path)
    {
        var guid = typeof(IShellItemImageFactory).GUID;
        // A negative HRESULT means failure, and the null result makes the caller draw the
        // placeholder.
        if (SHCreateItemFromParsingName(path, 0, ref guid, out var factory) < 0) return null;
        try
        {
            if (factory.GetImage(new Size(420, 420), SIIGBF_THUMBNAILONLY, out var bitmap) < 0 || bitmap == 0) return null;
            // FromHbitmap makes a managed copy, so the GDI handle is deleted right away.
            try { return Image.FromHbitmap(bitmap); } finally { DeleteObject(bitmap); }
        }
        finally { Marshal.ReleaseComObject(factory); }
    }
    private const uint SIIGBF_THUMBNAILONLY = 0x00000008;
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string pszPath, nint pbc, ref Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory ppv);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint handle);
    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory { [PreserveSig] int GetImage(Size size, uint flags, out nint bitmap); }
}
