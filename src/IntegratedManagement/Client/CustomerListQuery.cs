namespace IntegratedManagement.Client;

/// <summary>The customer list filters: blank text and null values mean "all".</summary>
internal sealed record CustomerListQuery(
    string Keyword,
    string Level,
    bool? BookkeepingOnly,
    string? TaxLevel,
    string? StartDate,
    string? EndDate,
    long? ManagerId,
    long? IndustryId,
    long? AccountantId,
    bool? NewThisMonth,
    bool? Deal,
    bool? Active,
    bool? Inactive);

/// <summary>A customer the editor returned: the record to create and the upload of its chosen files.</summary>
internal sealed record CustomerDraft(CustomerCreateRequest Request, Func<long, Task> UploadPendingFilesAsync);

/// <summary>A customer offered for a merge.</summary>
internal sealed record CustomerMergeSourceItem(long Id, string ServiceNo, string Name)
{
    public override string ToString() => string.IsNullOrWhiteSpace(ServiceNo) ? Name : $"{Name} ({ServiceNo})";
}

/// <summary>The claim of a customer code, with the keyword the user gave.</summary>
internal sealed record ClaimCustomerRequest(string Keyword);
