/*
 * Records carrying one page of received-document rows with its total, per-period and per-category
 * counts, paging values, and the manage/delete rights for that page.
 */
namespace IntegratedManagement.Client;

internal sealed record ReceivedDocumentStats(
    long Total, long Today, long Week, long Month,
    long Trademark = 0, long Patent = 0, long Copyright = 0);

internal sealed record ReceivedDocumentPermissions(bool CanManage, bool CanDelete);

internal sealed record ReceivedDocumentResult(List<ReceivedDocumentRow> List, long Total, ReceivedDocumentStats Stats, int Page, int Limit, ReceivedDocumentPermissions Permissions)
{
    /// <summary>
    /// Gives an empty result to use before data arrives: no rows, every count zero, page 1 with
    /// limit 10, and both permissions false.
    /// </summary>
    public ReceivedDocumentResult()
        : this([], 0, new ReceivedDocumentStats(0, 0, 0, 0), 1, 10, new(false, false)) { }
}
