/*
 * Bundles seven per-customer record lists, one per business area, into a single immutable record.
 */
using System.Collections.Generic;

namespace IntegratedManagement.Client
{
    /// <summary>
    /// Equality compares list references, not their contents, and the lists themselves stay
    /// mutable.
    /// </summary>
    internal sealed record CustomerBusinessRecords(
        List<CustomerOrderRecord> Orders,
        List<CustomerContractRecord> Contracts,
        List<CustomerTicketRecord> Tickets,
        List<CustomerPaymentRecord> Payments,
        List<CustomerReportBusinessRecord> ReportBusinesses,
        List<CustomerArchiveRecord> Archives,
        List<CustomerReceivedDocumentRecord> ReceivedDocuments);
}
