using System;
using System.Collections.Generic;

namespace IntegratedManagement.Client;

/// <summary>
/// File extensions for downloaded files, so a saved copy opens with the right program. Null means
/// unknown, and the caller falls back to the next source.
/// </summary>
internal static class MimeMappings
{
    private static readonly Dictionary<string, string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ["application/pdf"] = ".pdf",
        ["image/png"] = ".png",
        ["image/jpeg"] = ".jpg",
        ["image/gif"] = ".gif",
        ["image/bmp"] = ".bmp",
        ["image/webp"] = ".webp",
        ["text/plain"] = ".txt",
        ["text/csv"] = ".csv",
        ["application/zip"] = ".zip",
        ["application/msword"] = ".doc",
        ["application/vnd.openxmlformats-officedocument.wordprocessingml.document"] = ".docx",
        ["application/vnd.ms-excel"] = ".xls",
        ["application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"] = ".xlsx"
    };

    public static string? GetExtensionFromContentType(string? contentType) =>
        contentType is not null && Extensions.TryGetValue(contentType.Trim(), out var extension) ? extension : null;

    /// <summary>The extension of the URL's last path segment (query and fragment left out), or null.</summary>
    public static string? GetExtensionFromUrl(string? url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        var path = url!.Split('?', '#')[0];
        var name = path.Substring(path.LastIndexOf('/') + 1);
        var dot = name.LastIndexOf('.');
        return dot >= 0 && dot < name.Length - 1 ? name.Substring(dot) : null;
    }
}
