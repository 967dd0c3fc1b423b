namespace IntegratedManagement.Client;

/// <summary>
/// One row of the ticket page's category table: the category it belongs to, when and for whom the
/// ticket was made, and six columns whose meaning depends on the category.
/// </summary>
internal sealed record CategoryTableRow(
    string Category,
    string CreatedAt,
    string CustomerName,
    string Name,
    string Subject,
    string Handler,
    string Progress,
    string Assignee,
    string Remark,
    long TicketId)
{
    /// <summary>The eight cells the category grid shows; the category comes from the mode box.</summary>
    public CategoryTableValues ToValues(int mode) => new(CreatedAt, CustomerName, Name, Subject, Handler, Progress, Assignee, Remark, TicketId);
}
