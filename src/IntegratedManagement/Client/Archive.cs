/*
 * Data records for a paged archive listing and for one archive's detail view; the page holds rows,
 * a total count, stats and paging values, and the detail bundles a row with extension data, logs,
 * related items and optional cover bytes.
 */
namespace IntegratedManagement.Client;

internal sealed record ArchivePage(List<ArchiveRow> List, long Total, ArchiveStats Stats, int Page, int Limit)
{
    /// <summary>
    /// Gives an empty first page of ten rows with zeroed stats, so a page exists before any data
    /// arrives.
    /// </summary>
    public ArchivePage() : this([], 0, new ArchiveStats(0, 0, 0, 0, 0), 1, 10) { }

    public List<ArchiveFieldDefinition> Fields { get; init; } = [];
}

internal sealed record ArchiveLog(string Date, string Operator, string Action, string Details);

internal sealed record ArchiveTrademarkNotice(string NoticeName, string NoticeDate, string NoticeImageUrl, string IssueNo, string RegistrationNumber, string ApplicationNumber, string ApplicantName, string TrademarkName);

internal sealed record ArchiveDetail(ArchiveRow Archive, Dictionary<string, string> ExtensionData, List<ArchiveLog> OperationLogs)
{
    public List<string> Images { get; init; } = [];

    public List<ArchiveOrderOption> RelatedOrders { get; init; } = [];

    public List<ReceivedDocumentRow> OfficialDocuments { get; init; } = [];

    public List<ArchiveFieldDefinition> Fields { get; init; } = [];

    public List<ArchiveTrademarkNotice> TrademarkNotices { get; init; } = [];

    /// <summary>The cover's address; an absolute one is fetched into ExternalImageBytes when the detail loads.</summary>
    public string CoverFilePath { get; init; } = "";

    /// <summary>
    /// Settable, unlike the init-only members, so bytes can be attached after construction; stays
    /// null until set.
    /// </summary>
    public byte[]? ExternalImageBytes { get; set; }
}
