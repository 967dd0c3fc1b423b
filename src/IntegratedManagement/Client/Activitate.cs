namespace IntegratedManagement.Client;

/// <summary>
/// Keys of the trademark completion fields that TicketCompletionDialog treats specially, and the
/// date format of its date fields; each text is its own name, the format its plainest form.
/// </summary>
internal static class Activitate
{
    internal const string DateFormat = "yyyy-MM-dd";
    internal const string TrademarkClassField = nameof(TrademarkClassField);
    internal const string TrademarkClassNumberField = nameof(TrademarkClassNumberField);
    internal const string TrademarkClientReferenceField = nameof(TrademarkClientReferenceField);
    internal const string TrademarkFilingDateField = nameof(TrademarkFilingDateField);
    internal const string TrademarkFilingNumberField = nameof(TrademarkFilingNumberField);
    internal const string TrademarkNameField = nameof(TrademarkNameField);
    internal const string TrademarkNiceClassField = nameof(TrademarkNiceClassField);
    internal const string TrademarkReferenceField = nameof(TrademarkReferenceField);
    internal const string TrademarkReferenceNumberField = nameof(TrademarkReferenceNumberField);
}
