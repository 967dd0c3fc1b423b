namespace IntegratedManagement.Shared;

/// <summary>Codes of the report categories that carry their own fields. Each value is its own name.</summary>
public static class ReportCategoryCodes
{
    public const string MyWork = nameof(MyWork);
    public const string Transfer = nameof(Transfer);
}

/// <summary>Keys of the core report fields. Each value is its own name.</summary>
public static class ReportFieldKeys
{
    public const string BusinessArea = nameof(BusinessArea);
    public const string ChangeType = nameof(ChangeType);
    public const string FinalResult = nameof(FinalResult);
    public const string Notes = nameof(Notes);
    public const string ReportDate = nameof(ReportDate);
    public const string ReportDescription = nameof(ReportDescription);
    public const string ReportMonthRange = nameof(ReportMonthRange);
    public const string ReportWeekRange = nameof(ReportWeekRange);
    public const string RequestNumber = nameof(RequestNumber);
    public const string SourceDetails = nameof(SourceDetails);
    public const string TransferGroup = nameof(TransferGroup);
}

/// <summary>Value types of the report fields. Each value is its own name.</summary>
public static class ReportFieldTypes
{
    public const string DateOnly = nameof(DateOnly);
    public const string Multiline = nameof(Multiline);
    public const string Select = nameof(Select);
    public const string Text = nameof(Text);
}

/// <summary>Ticket type names that open extra report sources. Each value is its own name.</summary>
public static class ReportTicketTypeNames
{
    public const string Channels = nameof(Channels);
    public const string PersonnelChange = nameof(PersonnelChange);
    public const string Vpn = nameof(Vpn);
    public const string VsatInternet = nameof(VsatInternet);
    public const string VsatOverInternet = nameof(VsatOverInternet);
}
