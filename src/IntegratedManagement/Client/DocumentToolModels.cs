/*
 * Immutable records describe a document tool, a file it produced, and a result bundling text, a
 * note, table rows and files.
 */
using System.Drawing;

namespace IntegratedManagement.Client;

internal sealed record DocumentTool(
    string Id,
    string Title,
    string Glyph,
    Color Soft,
    bool IsPdf = false,
    bool Multiple = false,
    (string Value, string Title)[]? Options = default);

internal sealed record DocumentToolFile(string Name, string ContentType, int Size, string Path)
{
    /// <summary>
    /// Divides by 1024.0 and formats with no decimals, so 3072 bytes shows as 3.
    /// </summary>
    public override string ToString() => $"{Name} · {Size / 1024.0:0} كيلوبايت";
}

internal sealed record DocumentToolResult(string Text, string Note, string[][] Rows, DocumentToolFile[] Files);
