namespace IntegratedManagement.Client;

/// <summary>Material groups of a case-writing task; each key is its own name.</summary>
internal static class CaseMaterialGroups
{
    internal const string Profile = nameof(Profile);
    internal const string PeerCases = nameof(PeerCases);
    internal const string OtherCases = nameof(OtherCases);
    internal const string Trademark = nameof(Trademark);
    internal const string CurrentStatus = nameof(CurrentStatus);
}

/// <summary>Status values of a case category (CaseCategory.Status is a number).</summary>
internal static class CaseCategoryStatus
{
    internal const int Enabled = 1;
}

/// <summary>Permission keys that CaseWritingPage asks ClientApi.Can about; each key is its own name.</summary>
internal static class ClientPermissions
{
    internal const string Operate = nameof(Operate);
}
