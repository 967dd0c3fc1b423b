/*
 * Immutable records for software update data: a release with an optional package list, a pair of
 * optional client and server releases, and a flat list of published items.
 */
using System.Collections.Generic;

namespace IntegratedManagement.Shared;

/// <summary>
/// PackageType defaults to "full" and FromVersion to empty; Packages defaults to null rather than
/// an empty list.
/// </summary>
public sealed record SoftwareUpdateRelease(
    string Product,
    string Version,
    string Notes,
    string Sha256,
    long Size,
    string UploadedAt,
    string CurrentVersion,
    bool UpdateAvailable,
    string PackageType = "full",
    string FromVersion = "",
    IReadOnlyList<SoftwareUpdatePackage>? Packages = null);

public sealed record SoftwareUpdatePackage(
    string Version,
    string Type,
    string FromVersion,
    string Sha256,
    long Size);

public sealed record SoftwareUpdateList(
    SoftwareUpdateRelease? Client,
    SoftwareUpdateRelease? Server)
{
    /// <summary>Every published package, which the client's own download picks from.</summary>
    public IReadOnlyList<SoftwareUpdateItem> List { get; init; } = [];
}

/// <summary>
/// Unlike the release records, it carries a download URL and a DateTime release date instead of a
/// string timestamp.
/// </summary>
public sealed record SoftwareUpdateItem(string SoftwareCode, string Platform, string Architecture, string VersionNo, string VersionCode, string ReleaseNotes, string DownloadUrl, string FileName, long FileSize, DateTime ReleaseDate);
