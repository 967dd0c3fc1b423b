/*
 * Holds the business-report keys in BusinessIds and the report category editor's texts in
 * BusinessStrings. BusinessIds members are const so that switch and is patterns can use them as
 * cases, and since every value differs from every other, no two such cases collide. Name and Key
 * are plain literals because they must equal property names of the field-type choices; the key
 * constant's own name differs from its text, so nameof would not give "Key". A key cut from a "N"
 * Guid, e.g. 3f2504e04f8911d39a0c0305e82c3301, keeps its first ten digits: 3f2504e04f.
 */
namespace IntegratedManagement.Client;

/// <summary>
/// Keys of the business-report pages: category codes, field keys, kinds and grid column names. Each
/// is its own name (constants, since patterns match on some), except where a use needs a real
/// member name or a format.
/// </summary>
internal static class BusinessIds
{
    /// <summary>
    /// A pattern case on this constant matches only the exact text "CsReportCategory", since string
    /// constant patterns compare ordinally and case-sensitively.
    /// </summary>
    internal const string CsReportCategory = nameof(CsReportCategory);
    // The display member of the field-type choices: the name of their text property.
    internal const string Name = "Name";
    internal const string ProblemReportCategory = nameof(ProblemReportCategory);
    internal const string ReceptionReportCategory = nameof(ReceptionReportCategory);
    internal const string ReportAmountField = nameof(ReportAmountField);
    internal const string ReportCategoryEditorDialog = nameof(ReportCategoryEditorDialog);
    internal const string ReportCategoryNode = nameof(ReportCategoryNode);
    internal const string ReportDeleteButtonColumn = nameof(ReportDeleteButtonColumn);
    internal const string ReportDetailsField = nameof(ReportDetailsField);
    // A Guid format: 32 digits without hyphens, of which a new field key takes the first ten.
    internal const string ReportFieldGuidFormat = "N";
    // Also the value member of the field-type choices: the name of their key property.
    internal const string ReportFieldKeyColumn = "Key";
    /// <summary>
    /// The four field kinds yield four different texts, so a switch over a field's kind can list
    /// each of them as its own case.
    /// </summary>
    internal const string ReportFieldKindCurrency = nameof(ReportFieldKindCurrency);
    internal const string ReportFieldKindDateTime = nameof(ReportFieldKindDateTime);
    internal const string ReportFieldKindNumber = nameof(ReportFieldKindNumber);
    internal const string ReportFieldKindText = nameof(ReportFieldKindText);
    /// <summary>
    /// As a column name this is also the key by which a DataGridView's Columns collection can find
    /// the column, e.g. Columns["ReportFieldLabelColumn"].
    /// </summary>
    internal const string ReportFieldLabelColumn = nameof(ReportFieldLabelColumn);
    internal const string ReportFieldPrefix = nameof(ReportFieldPrefix);
    internal const string ReportFieldTypeColumn = nameof(ReportFieldTypeColumn);
    internal const string ReportHandlerField = nameof(ReportHandlerField);
    internal const string ReportMoveDownButtonColumn = nameof(ReportMoveDownButtonColumn);
    internal const string ReportMoveUpButtonColumn = nameof(ReportMoveUpButtonColumn);
    internal const string ReportOrganizationField = nameof(ReportOrganizationField);
    internal const string ReportReceivedAtField = nameof(ReportReceivedAtField);
    internal const string ReportRequiredColumn = nameof(ReportRequiredColumn);
    internal const string ReportRowField = nameof(ReportRowField);
    internal const string ReportShowInListColumn = nameof(ReportShowInListColumn);
    internal const string ReportSourceColumn = nameof(ReportSourceColumn);
    internal const string ReportSourceRowNumber = nameof(ReportSourceRowNumber);
    /// <summary>
    /// Field keys end in Field and grid column names end in Column, so a key and a column that
    /// sound alike still hold different texts, e.g. "ReportTitleField" and "ReportSourceColumn".
    /// </summary>
    internal const string ReportTitleField = nameof(ReportTitleField);
}

/// <summary>Texts of the report category editor; each returns its own name.</summary>
internal static class BusinessStrings
{
    internal static string AddColumn => nameof(AddColumn);
    internal static string Amount => nameof(Amount);
    internal static string AvailableTicketTypes => nameof(AvailableTicketTypes);
    internal static string Cancel => nameof(Cancel);
    internal static string CategoryManagement => nameof(CategoryManagement);
    internal static string CategoryName => nameof(CategoryName);
    internal static string ConnectFormFieldsToColumns => nameof(ConnectFormFieldsToColumns);
    internal static string ConnectTicketTypesToCategory => nameof(ConnectTicketTypesToCategory);
    internal static string ConnectedToCategory => nameof(ConnectedToCategory);
    internal static string CopyMissing => nameof(CopyMissing);
    internal static string CsCenter => nameof(CsCenter);
    internal static string CurrencyAmount => nameof(CurrencyAmount);
    internal static string CurrentCategoryPrefix => nameof(CurrentCategoryPrefix);
    /// <summary>
    /// Inside BusinessStrings this property hides the System.DateTime type. Code added to this
    /// class that writes DateTime.Now finds this string instead and fails to compile unless it
    /// names System.DateTime.
    /// </summary>
    internal static string DateTime => nameof(DateTime);
    internal static string Delete => nameof(Delete);
    internal static string DeleteCategory => nameof(DeleteCategory);
    internal static string Details => nameof(Details);
    internal static string Down => nameof(Down);
    internal static string EditCategory => nameof(EditCategory);
    internal static string ExecutiveDepartment => nameof(ExecutiveDepartment);
    internal static string FormFieldConnected => nameof(FormFieldConnected);
    internal static string HandlerPerson => nameof(HandlerPerson);
    internal static string HandlingTeam => nameof(HandlingTeam);
    internal static string NewCategory => nameof(NewCategory);
    internal static string NewColumn => nameof(NewColumn);
    internal static string NotConnected => nameof(NotConnected);
    internal static string NotSuppliedByCurrentTicketType => nameof(NotSuppliedByCurrentTicketType);
    internal static string Number => nameof(Number);
    internal static string ReceivedAtTicketField => nameof(ReceivedAtTicketField);
    internal static string ReplaceExistingFormFields => nameof(ReplaceExistingFormFields);
    internal static string ReportCategoryDeletePrompt => nameof(ReportCategoryDeletePrompt);
    internal static string ReportColumnName => nameof(ReportColumnName);
    internal static string ReportColumns => nameof(ReportColumns);
    internal static string ReportContentTicketField => nameof(ReportContentTicketField);
    internal static string ReportFieldKey => nameof(ReportFieldKey);
    internal static string ReportFormFields => nameof(ReportFormFields);
    internal static string ReportMappingHelp => nameof(ReportMappingHelp);
    internal static string ReportMappingSummaryMiddle => nameof(ReportMappingSummaryMiddle);
    internal static string ReportMappingSummaryPrefix => nameof(ReportMappingSummaryPrefix);
    internal static string ReportMappingSummaryReview => nameof(ReportMappingSummaryReview);
    internal static string ReportMappingSummaryReviewEnd => nameof(ReportMappingSummaryReviewEnd);
    internal static string ReportMappingSummarySuffix => nameof(ReportMappingSummarySuffix);
    internal static string ReportMappingSummaryValid => nameof(ReportMappingSummaryValid);
    internal static string ReportOrganizationTicketField => nameof(ReportOrganizationTicketField);
    internal static string ReportPersonTicketField => nameof(ReportPersonTicketField);
    internal static string ReportTable => nameof(ReportTable);
    internal static string ReportTitleTicketField => nameof(ReportTitleTicketField);
    internal static string Required => nameof(Required);
    internal static string Row => nameof(Row);
    internal static string RowNumber => nameof(RowNumber);
    internal static string Save => nameof(Save);
    internal static string SaveFailed => nameof(SaveFailed);
    internal static string ShowOnList => nameof(ShowOnList);
    internal static string ShowOnReportColumns => nameof(ShowOnReportColumns);
    internal static string Text => nameof(Text);
    internal static string TitleSingular => nameof(TitleSingular);
    /// <summary>
    /// Like DateTime above, Type hides System.Type within this class, so a bare Type in code added
    /// here means this string.
    /// </summary>
    internal static string Type => nameof(Type);
    /// <summary>
    /// Up and Down are separate from the move-button column keys in BusinessIds: Up yields "Up",
    /// while ReportMoveUpButtonColumn yields "ReportMoveUpButtonColumn".
    /// </summary>
    internal static string Up => nameof(Up);
}
