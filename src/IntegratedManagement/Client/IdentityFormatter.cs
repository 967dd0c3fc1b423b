/*
 * Declares four immutable records for customer tickets, payments, report business entries and
 * archives, with every date held as a string.
 */
namespace IntegratedManagement.Client
{
    internal sealed record CustomerTicketRecord(long Id, string Title, string Status, string CreatedAt);
    /// <summary>
    /// Amount is a decimal, so currency values keep exact base-10 digits.
    /// </summary>
    internal sealed record CustomerPaymentRecord(long Id, string Title, string Status, decimal Amount, string PaymentDate, string Method);
    /// <summary>
    /// IsPaid is a bool held beside PaidAt, a string.
    /// </summary>
    internal sealed record CustomerReportBusinessRecord(long Id, string ReportDate, string BusinessCategory, string ApplicantName, string TrademarkName, string RegistrationNumber, string TrademarkClass, string ContactName, string BusinessType, string SalespersonName, string ReporterName, bool IsPaid, string PaidAt);
    internal sealed record CustomerArchiveRecord(long Id, string Name, string ArchiveNumber, string Category, string Status, string CreateDate);
}
