/*
 * Immutable records that carry customer-management data: manager and agent choices, import tallies
 * with error messages, the count of transferred customers, the outcome of a merge, and rows of
 * claimable customers.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Drawing.Imaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using ExcelDataReader;

namespace IntegratedManagement.Client;

internal sealed record CustomerManagerOption(
    long Id,
    string Name)
{
    public string DisplayName => Name;

    /// <summary>
    /// Formatting an option as text yields only Name, without the Id.
    /// </summary>
    public override string ToString() => Name;
}

internal sealed record CustomerImportResult(
    int SuccessCount,
    int FailedCount,
    List<string> Errors)
{
    /// <summary>
    /// Starts both counts at zero with an empty, non-null Errors list, so messages can be added
    /// without a null check.
    /// </summary>
    public CustomerImportResult() : this(0, 0, new List<string>())
    {
    }
}

internal sealed record CustomerTransferEnvelope(int Transferred);

internal sealed record CustomerAgentOption(long Id, string Username, string RealName, string CompanyName);

internal sealed record CustomerMergeEnvelope(long PrimaryCustomerId, List<long> MergedCustomerIds)
{
    /// <summary>
    /// Defaults to primary id 0 and an empty merged-id list rather than null.
    /// </summary>
    public CustomerMergeEnvelope() : this(0L, new List<long>())
    {
    }
}

internal sealed record ClaimableCustomersEnvelope(
    List<ClaimableCustomerRow> List);

internal sealed record ClaimableCustomerRow(
    long Id,
    string Name,
    string ContactName,
    string Contact,
    string CreatedAt,
    long ManagerId,
    string ManagerName);
