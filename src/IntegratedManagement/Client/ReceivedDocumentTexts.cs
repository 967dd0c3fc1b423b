namespace IntegratedManagement.Client;

/// <summary>
/// Texts and formats of the received-documents page; each text returns its own name, each format
/// its plainest form.
/// </summary>
internal static partial class ClientText
{
    internal static string ReceivedEmpty => nameof(ReceivedEmpty);
    internal static string NoDate => nameof(NoDate);
    internal static string Detail => nameof(Detail);
    internal static string Edit => nameof(Edit);
    internal static string Delete => nameof(Delete);
    internal static string Number => "0"; // number format: the counts
    internal static string ShortDateFormat => "yyyy-MM-dd"; // date format: the filter's pickers
    internal static string IsoDateFormat => "yyyy-MM-dd"; // date format: the filter's dates as the server reads them
}

/// <summary>The document categories the received-documents list is filtered by; All means every one.</summary>
internal static class TrademarkDocumentCategory
{
    internal const string All = nameof(All);
    internal const string Trademark = nameof(Trademark);
    internal const string Patent = nameof(Patent);
    internal const string Copyright = nameof(Copyright);
    internal const string Design = nameof(Design);
    internal const string UtilityModel = nameof(UtilityModel);
    internal const string Other = nameof(Other);
}

/// <summary>The orders the received-documents list is sorted in.</summary>
internal static class DocumentSort
{
    internal const string DateDesc = nameof(DateDesc);
    internal const string DateAsc = nameof(DateAsc);
}

/// <summary>Where a received document came from.</summary>
internal static class DocumentSource
{
    internal const string AlertInbox = nameof(AlertInbox);
    internal const string Backup = nameof(Backup);
}

/// <summary>The fields of a received document that can be edited.</summary>
internal static class DocumentEditField
{
    internal const string Remark = nameof(Remark);
    internal const string TrademarkName = nameof(TrademarkName);
    internal const string TrademarkClass = nameof(TrademarkClass);
}

/// <summary>The file type of the received-documents export.</summary>
internal static class ExportFormat
{
    // A file-dialog filter needs a description and a pattern: the plainest valid one.
    internal const string Filter = "*.*|*.*";
}
