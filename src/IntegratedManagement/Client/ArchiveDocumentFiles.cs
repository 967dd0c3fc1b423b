/*
 * Previews and saves the file behind a received-document row. Both paths resolve the address
 * through ResolveFileUrl, which may rebuild it from a numeric id held in the row's Id and
 * otherwise returns the stored FileUrl unchanged.
 */
using System.Net.Http;
using IntegratedManagement.Shared;

namespace IntegratedManagement.Client;

internal static class ArchiveDocumentFiles
{
    /// <summary>
    /// The preview title is the document type, or the file name when the type is blank.
    /// </summary>
    internal static Task PreviewAsync(IWin32Window? owner, ClientApi api, ReceivedDocumentRow row) => PdfDocumentPreview.PreviewAsync(owner, api, ResolveFileUrl(row), string.IsNullOrWhiteSpace(row.DocumentType) ? row.FileName : row.DocumentType);

    private static string ResolveFileUrl(ReceivedDocumentRow row)
    {
        if (row.Id.StartsWith(ei.rb, StringComparison.OrdinalIgnoreCase))
        {
            var rowId = row.Id;
            // The text after the first nine characters of the Id must parse as a long and the
            // stored URL must carry the expected prefix; if either check fails, the stored FileUrl
            // is returned.
            if (long.TryParse(rowId[9..], out var id) && row.FileUrl.StartsWith(ei.dI, StringComparison.OrdinalIgnoreCase))
                return $"{ei.BN}{id}{ei.dJ}";
        }
        return row.FileUrl;
    }

    internal static async Task DownloadAsync(IWin32Window? owner, ClientApi api, ReceivedDocumentRow row)
    {
        // Only the stored FileUrl is checked for blankness; when it is blank, no save dialog is
        // shown.
        if (string.IsNullOrWhiteSpace(row.FileUrl))
        {
            MessageBox.Show(owner, ei.BO);
            return;
        }
        // A blank FileName gives a default name built around the row Id; otherwise
        // Path.GetFileName drops any directory part of the stored name.
        using var dialog = new SaveFileDialog { FileName = string.IsNullOrWhiteSpace(row.FileName) ? ei.cV + row.Id + ei.Ql : Path.GetFileName(row.FileName), Filter = ei.BP };
        if (dialog.ShowDialog(owner) != DialogResult.OK)
            return;
        try
        {
            var filePath = dialog.FileName;
            await File.WriteAllBytesAsync(filePath, await api.DownloadArchiveFileAsync(ResolveFileUrl(row)));
        }
        catch (Exception ex) { MessageBox.Show(owner, ex.Message, ei.BQ, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }
}
