/*
 * Immutable records that hold rows of expiring services, a paged result with summary counts, and
 * follow-up entries.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;

namespace IntegratedManagement.Client;

/// <summary>
/// Every date is carried as a string, so these records do no parsing or format checks.
/// </summary>
internal sealed record ExpiryServiceRow(long ArchiveId, long CustomerId, string Name, string ApplicationNumber, string Applicant,
    string ApplicationDate, string ExpiryDate, string CompanyName, string RegistrationDate, string AbnormalDate, string AbnormalReason,
    string TaxpayerType, string ServiceStartDate, string ServiceStatus, string ManagerName, string ContactName, string Contact, int DaysUntilExpiry, bool IsFollowing);

internal sealed record ExpiryServiceResult(List<ExpiryServiceRow> Items, long Total, long Year, long Month, long Overdue, int Page, int PageSize)
{
    /// <summary>
    /// Gives an empty result: no rows, all counts zero, page 1, page size 20.
    /// </summary>
    public ExpiryServiceResult()
        : this(new List<ExpiryServiceRow>(), 0, 0, 0, 0, 1, 20)
    {
    }
}

internal sealed record ExpiryServiceFollow(string Date, string Content, string OperatorName);
