using System.Text.Json;

namespace IntegratedManagement.Client;

/// <summary>
/// UploadedAt is kept as a string and never parsed here.
/// </summary>
internal sealed record TicketAttachment(
    long Id,
    long SubTicketId,
    string FileName,
    string FileUrl,
    long FileSize,
    string MimeType,
    long UploadedBy,
    string UploadedAt)
{
    /// <summary>Direct download paths on the server, when it gives one.</summary>
    public string? AdminFileUrl { get; init; }
    public string? MediaUrl { get; init; }
}
