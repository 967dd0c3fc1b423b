/*
 * Holds the shared records for setting up business reports and the defaults that fill them.
 * ReportConfiguration bundles categories, ticket types, source options and manager choices, and
 * ReportCellInput carries one keyed cell value. BusinessReportDefaults builds the field list for a
 * category code and works out which source strings a list of ticket types makes available. Every
 * non-null string passed fifth to a field definition in Fields also appears in the set
 * AvailableSources can return, so the two methods share keys such as "month-report".
 */
namespace IntegratedManagement.Shared;

public sealed record ReportTicketOption(long Id, string Name, string SubjectName, long? CategoryId);

public sealed record ReportSourceOption(string Key, string Label, string ValueType);

public sealed record ReportConfiguration(
    IReadOnlyList<ReportCategoryDefinition> Categories,
    IReadOnlyList<ReportTicketOption> TicketTypes,
    IReadOnlyList<ReportSourceOption> Sources,
    bool CanManage)
{
    /// <summary>
    /// Defaults to an empty array, so a configuration built without managers can still be
    /// enumerated without a null check.
    /// </summary>
    public IReadOnlyList<ReportManagerOption> Managers { get; init; } = Array.Empty<ReportManagerOption>();
    public bool CanReview { get; init; }
    public ReportManagerOption? CurrentUser { get; init; }
}

public sealed record ReportManagerOption(long Id, string Name)
{
    /// <summary>
    /// String conversion yields only the name, so interpolating or displaying the option shows the
    /// manager's name rather than the record dump.
    /// </summary>
    public override string ToString() => Name;
}

public sealed record ReportCellInput(string Key, string Value)
{
    /// <summary>
    /// Optional and set by initializer; stays null when a cell is not linked to an employee.
    /// </summary>
    public long? EmployeeId { get; init; }
}

public static class BusinessReportDefaults
{
    /// <summary>
    /// Same keys in the same order that Fields produces for the transfer category, whose list is
    /// the longest at 11 entries; other categories yield a subset in the same order.
    /// </summary>
    public static readonly string[] CoreKeys =
    [
        ReportFieldKeys.ReportDate,
        ReportFieldKeys.ReportWeekRange,
        ReportFieldKeys.ReportMonthRange,
        ReportFieldKeys.ChangeType,
        ReportFieldKeys.TransferGroup,
        ReportFieldKeys.SourceDetails,
        ReportFieldKeys.RequestNumber,
        ReportFieldKeys.BusinessArea,
        ReportFieldKeys.ReportDescription,
        ReportFieldKeys.FinalResult,
        ReportFieldKeys.Notes,
    ];

    /// <summary>
    /// The code only switches labels and source strings and adds two optional fields. Order is
    /// kept: date, week, month, change type, grouping, then source details and request number, then
    /// four closing fields. Worked counts: an unmatched code gives 5+4=9 fields, MyWork gives 10,
    /// Transfer gives 11. All are shown in the list and only the first three are required.
    /// </summary>
    public static IReadOnlyList<ReportFieldDefinition> Fields(string code)
    {
        var isTransfer = code == ReportCategoryCodes.Transfer;
        var isMyWork = code == ReportCategoryCodes.MyWork;
        var fields = new List<ReportFieldDefinition>
        {
            new(ReportFieldKeys.ReportDate, isTransfer ? "تاريخ الإرسال" : "التاريخ", ReportFieldTypes.DateOnly, "report-date", Required: true, ShowInList: true),
            new(ReportFieldKeys.ReportWeekRange, "نطاق الأسبوع الكامل", ReportFieldTypes.Text, "week-report", Required: true, ShowInList: true),
            new(
                ReportFieldKeys.ReportMonthRange,
                isTransfer ? "الفترة المعتمدة" : isMyWork ? "نطاق الأشهر" : "نطاق الشهر الكامل",
                ReportFieldTypes.Text,
                isTransfer ? "approved-period" : isMyWork ? "my-work-report" : "month-report",
                Required: true,
                ShowInList: true),
            new(
                ReportFieldKeys.ChangeType,
                isTransfer ? "نوع الخدمة" : isMyWork ? "نوع العمل" : "النوع",
                ReportFieldTypes.Text,
                isTransfer ? "server-change" : isMyWork ? "my-work-service-type" : "change-type",
                Required: false,
                ShowInList: true),
            new(
                ReportFieldKeys.TransferGroup,
                isTransfer ? "جهة الإرسال" : isMyWork ? "نوع البلاغ" : "التجميع",
                ReportFieldTypes.Text,
                isTransfer ? "transfer-target" : isMyWork ? "my-work-ticket-type" : "aggregate-group",
                Required: false,
                ShowInList: true),
        };
        if (isTransfer)
        {
            // Only the transfer category gets this field, placed right after the grouping field.
            fields.Add(new ReportFieldDefinition(ReportFieldKeys.SourceDetails, "اسم الجهة المرسل إليها", ReportFieldTypes.Text, "source", Required: false, ShowInList: true));
        }
        if (isTransfer || isMyWork)
        {
            // Both transfer and MyWork get this field; the label differs but the source string
            // stays the same.
            fields.Add(new ReportFieldDefinition(ReportFieldKeys.RequestNumber, isTransfer ? "رقم الطلب" : "رقم الطلب / الكتاب الوارد", ReportFieldTypes.Text, "my-work-incoming", Required: false, ShowInList: true));
        }

        fields.AddRange(
        [
            new(ReportFieldKeys.BusinessArea, isTransfer ? "المحتوى المرسل" : "نوع العمل / البند", ReportFieldTypes.Text, "content", Required: false, ShowInList: true),
            new(ReportFieldKeys.ReportDescription, "الوصف", ReportFieldTypes.Text, "openai", Required: false, ShowInList: true),
            new(ReportFieldKeys.FinalResult, "النتيجة", ReportFieldTypes.Select, null, Required: false, ShowInList: true),
            new(ReportFieldKeys.Notes, "ملاحظات", ReportFieldTypes.Multiline, null, Required: false, ShowInList: true),
        ]);
        return fields;
    }

    /// <summary>
    /// Starts from 16 fixed keys, so an empty ticket list returns just those. Each ticket can add
    /// group-specific keys, and the set drops duplicates.
    /// </summary>
    public static HashSet<string> AvailableSources(IEnumerable<ReportTicketOption> tickets)
    {
        var sources = new HashSet<string>
        {
            "persons",
            "estimate",
            "result",
            "notes",
            "arrival",
            "my-work-incoming",
            "week-report",
            "source",
            "arrival-number",
            "column-range",
            "content",
            "openai",
            "my-work-status",
            "my-work-note-type",
            "report-date",
            "my-work-service-detail",
        };

        foreach (var ticket in tickets)
        {
            var name = ticket.Name;
            // If the ticket name contains none of the five type names, the subject name is tested
            // instead. A subject that matches more than one of the three counted groups is skipped
            // as ambiguous; PersonnelChange is not counted. Example: a subject containing both the
            // Channels and Vpn names scores 2 and adds nothing. A match on the name itself skips
            // this check, so it can add several groups.
            if (!new[] { ReportTicketTypeNames.Channels, ReportTicketTypeNames.VsatOverInternet, ReportTicketTypeNames.VsatInternet, ReportTicketTypeNames.Vpn, ReportTicketTypeNames.PersonnelChange }.Any(name.Contains))
            {
                name = ticket.SubjectName;
                var matches =
                    (name.Contains(ReportTicketTypeNames.VsatOverInternet) ? 1 : 0) +
                    (name.Contains(ReportTicketTypeNames.VsatInternet) || name.Contains(ReportTicketTypeNames.Vpn) ? 1 : 0) +
                    (name.Contains(ReportTicketTypeNames.Channels) ? 1 : 0);
                if (matches > 1)
                {
                    continue;
                }
            }
            if (name.Contains(ReportTicketTypeNames.Channels))
            {
                sources.UnionWith(["approved-period", "server-change", "transfer-target", "receiving-server"]);
            }
            if (name.Contains(ReportTicketTypeNames.VsatOverInternet))
            {
                sources.UnionWith(["my-work-report", "my-work-service-type", "my-work-ticket-type"]);
            }
            if (name.Contains(ReportTicketTypeNames.VsatInternet) || name.Contains(ReportTicketTypeNames.Vpn))
            {
                sources.UnionWith(["month-report", "change-type", "aggregate-group"]);
            }
            if (name.Contains(ReportTicketTypeNames.PersonnelChange))
            {
                sources.Add("my-work-employee");
            }
        }

        // Returns the mutable set; callers get the fixed keys plus every group key that any ticket
        // added.
        return sources;
    }
}
