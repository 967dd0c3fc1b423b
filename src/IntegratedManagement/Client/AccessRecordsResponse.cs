/*
 * Bundles online sessions with one page of access logs, plus paging totals and storage status.
 */
namespace IntegratedManagement.Client;

internal sealed record AccessRecordsResponse(
    bool Success,
    List<AccessOnlineRow> Online,
    List<AccessLogRow> Logs,
    long Total,
    int Page,
    int PageSize,
    long DroppedLogs,
    string? StorageError)
{
    /// <summary>
    /// Defaults to an unsuccessful result with empty lists and page 1 of 100.
    /// </summary>
    public AccessRecordsResponse()
        : this(false, new List<AccessOnlineRow>(), new List<AccessLogRow>(), 0, 1, 100, 0, null)
    {
    }
}
