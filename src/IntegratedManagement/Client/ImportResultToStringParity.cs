/*
 * Holds two immutable customer records: a full customer row with optional init-only fields and
 * alias properties, and a small lookup option.
 */
namespace IntegratedManagement.Client;

/// <summary>
/// Positional record, so equality compares all parameters and init-only properties by value;
/// NextFollowAt defaults to an empty string.
/// </summary>
internal sealed record CustomerRow(
    long Id,
    string Name,
    string Level,
    string ContactName,
    string Contact,
    string ManagerName,
    string AgentCompanyName,
    string CreatedAt,
    bool IsBookkeeping,
    int Status,
    string TaxLevel,
    string FollowStatus,
    string LastContactAt,
    string NextFollowAt = "")
{
    public string ServiceNo { get; init; } = "";
    public string CustomerCode { get; init; } = "";
    public bool IsDelete { get; init; }
    public string? Sales { get; init; }
    public string? ManagerStaffId { get; init; }
    /// <summary>The row's id and name under the keys that the grid readers and pickers ask for.</summary>
    public long InternalId => Id;
    public string CustomerName => Name;
    public string 公司名称 => Name;
}

internal sealed record CustomerLookupOption(long Id, string Name, string ManagerName)
{
    /// <summary>
    /// Shows only Name, replacing the record's default text that lists Id, Name and ManagerName.
    /// </summary>
    public override string ToString()
    {
        return Name;
    }
}
