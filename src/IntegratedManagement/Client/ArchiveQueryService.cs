/*
 * Immutable record types describe archive data. ArchiveRow takes its core fields through its
 * constructor. Its optional extras are init-only properties with defaults. ArchiveStats carries
 * five counts, one per named bucket.
 */
using System.Collections.Generic;
using System.Text.Json;

namespace IntegratedManagement.Client;

internal sealed record ArchiveRow(
    long Id,
    string ArchiveNumber,
    string Name,
    string CustomerName,
    string Category,
    long CategoryId,
    string Number,
    string Type,
    string Status,
    string CreateDate,
    string ServiceEndTime,
    string ManagerName,
    long? ManagerId,
    string Salesman,
    string Remarks,
    decimal ActualPrice,
    decimal CostPrice,
    long? OrderId)
{
    public long? CustomerId { get; init; }
    public string ContactPerson { get; init; } = "";
    /// <summary>
    /// Defaults to 1 when an object initializer leaves it unset.
    /// </summary>
    public int RemindMonths { get; init; } = 1;
    /// <summary>
    /// Starts as an empty dictionary unless an initializer replaces it.
    /// </summary>
    public Dictionary<string, string> ListFieldValues { get; init; } = new();
}

internal sealed record ArchiveStats(
    long All,
    long Normal,
    long Expiring,
    long Expired,
    long Stopped);
