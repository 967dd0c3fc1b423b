/*
 * Carries one expense request for the client: applicant, subject, amount, status, optional
 * customer and order links, and payment details.
 */
namespace IntegratedManagement.Client;

internal sealed record ExpenseRequestRow(long Id, long ApplicantId, string ApplicantName, long SubjectId, string SubjectName,
    decimal Amount, string Purpose, string Status, string RequestDate, string CustomerName, string OrderName,
    long? CustomerId, long? OrderId, string Attachments, string PaymentAccountName, string PaymentDate,
    string CreatedAt = "")
{
    /// <summary>
    /// The action flags sit outside the positional constructor, so they stay false unless set in an
    /// initializer.
    /// </summary>
    public bool CanEdit { get; init; }
    public bool CanDelete { get; init; }
    public bool CanApprove { get; init; }
    public bool CanPay { get; init; }
}
