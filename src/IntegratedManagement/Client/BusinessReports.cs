/*
 * Client-side records for a paged business report: rows with fixed columns plus optional ticket
 * links and extra keyed values, summary counts, edit and delete permissions, and the page that
 * carries them with its field definitions.
 */
using IntegratedManagement.Shared;

namespace IntegratedManagement.Client;

internal sealed record BusinessReportRow(long Id, string ReportDate, string Category, string Applicant, string Name, string Number, string Class, string Contact, string BusinessType, string Salesperson, string Reporter, bool IsPaid, string PaidAt, string Remark)
{
    public long? TicketId { get; init; }
    public long? SubTicketId { get; init; }
    public Dictionary<string, string> Values { get; init; } = new();
}
internal sealed record BusinessReportStats(long Total, long Year, long Month, long LastMonth);
internal sealed record BusinessReportPermissions(bool CanEdit, bool CanDelete);
// ---------- 业务报表 ----------
internal sealed record BusinessReportPage(List<BusinessReportRow> List, long Total, BusinessReportStats Stats,int Page,int Limit, BusinessReportPermissions Permissions)
{
    /// <summary>
    /// Gives an empty page: no rows, all counts zero, page 1 with limit 10, and nothing editable or
    /// deletable.
    /// </summary>
    public BusinessReportPage() : this(new(), 0, new BusinessReportStats(0, 0, 0, 0), 1, 10, new BusinessReportPermissions(false,false)) { }
    public List<ReportFieldDefinition> Fields { get; init; } = new();
}
