namespace IntegratedManagement.Client;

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
    string NextFollowAt = "");

internal sealed record CustomerLookupOption(long Id, string Name, string ManagerName)
{
    /// <summary>
    /// Windows Forms list controls display ToString, so pickers show only Name; Id and ManagerName
    /// stay hidden.
    /// </summary>
    public override string ToString()
    {
        return Name;
    }
}
