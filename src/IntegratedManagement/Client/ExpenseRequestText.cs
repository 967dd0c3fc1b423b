namespace IntegratedManagement.Client;

/// <summary>
/// The hidden texts of ExpenseRequestsPage, each read as <c>Key.Text()</c>. A text is its own key
/// name, except the technical forms (formats, filter, culture, font, schemes, CSV pieces, statuses) and the
/// grid's bound member names, which carry the plainest valid value of their form.
/// </summary>
internal enum ExpenseRequestText
{
    AccountFunding, ActionSeparator, ActionsColumnHeader, ActionsProperty, AllRequests,
    AmountCaption, AmountColumnHeader, AmountIcon, AmountProperty, ApplicantColumnHeader,
    ApplicantHeader, ApplicantLabel, ApplicantNameProperty, ApprovalActions, ApprovalEntryBreak,
    ApprovalEntryPrefix, ApprovalPeriodLabel, ApprovalRecord, ApprovalSubtitle, ApprovalTitle,
    ApprovalViewAction, ApproveCommentHint, ApproveLabel, ApprovedCaption, ApprovedIcon,
    ApprovedLabel, AttachmentsTitle, BackLabel, BudgetInfo, ChooseEndTime, ChooseStartTime,
    CommentTitle, ConfirmAction, ConfirmTitle, CountFormat, CreateExpenseAction, CreatedAtHeader,
    CreatedAtProperty, CsvEscapedQuote, CsvFilter, CsvPreamble, CsvQuote, CustomerColumnHeader,
    CustomerFilterLabel, CustomerNameLabel, CustomerNameProperty, DateFormat, DateUnitTitle,
    DeleteLabel, DeleteOnlyAction, DeleteQuestionPrefix, DeleteQuestionSuffix, DetailLoadErrorTitle,
    DetailOperationErrorTitle, DetailPageName, DetailUnavailable, DiscountAmount, DownloadPrefix,
    EditDeleteActions, EditLabel, EditorErrorTitle, EmptyAttachments, EmptyPlaceholder, EmptyText,
    ExpenseRequestsTag, ExportAmountFormat, ExportFilePrefix, ExportFileSuffix, FileNameProperty,
    FreightAmount, HttpScheme, HttpsScheme, IdColumnHeader, IdLabel, IdProperty, InlineQuote,
    InventoryDetail, ItemName, KeywordLabel, LineTotalProperty, ListCountInitial, LoadErrorTitle,
    MainFontFamily, MarkPaid, MoneyDetailFormat, MoneyFormat, NameMember, NewRequestLabel,
    NextPageLabel, NoData, NoRemark, OperationErrorTitle, OrderNameLabel, PaidLabel, PathProperty,
    PaymentAccountHeader, PaymentAccountProperty, PaymentActions, PaymentDateLabel,
    PaymentDateProperty, PaymentDialogTitle, PaymentErrorTitle, PaymentInfoTitle,
    PaymentReceiptHint, PaymentReceiptsTitle, PaymentTimeTitle, PaymentViewActions, PendingHandling,
    PendingIcon, PendingLabel, PreviousPageLabel, PurposeExportLabel, PurposeLabel, PurposeProperty,
    QuantityFormat, QuantityProperty, QueryLabel, RejectCommentHint, RejectLabel, RejectReasonHint,
    RejectedLabel, RequestList, RequestNumberPrefix, RequestTableTitle, RequestedAmount,
    RequestedQuantityLabel, RequestsIcon, ResetFilters, ReviewTitle, RowSeparator, SalesOrderLabel,
    SavePaymentLabel, SearchButton, SearchKeywordHint, SelectAccountMessage, SortCultureName,
    StatusAll, StatusApproved, StatusClosed, StatusColumnHeader, StatusPaid, StatusPending,
    StatusProperty, StatusRejected, StatusSubmitted, SubjectLabel, SubjectNameProperty, SubmittedAt,
    SubtotalAmount, TabCountSeparator, ToolbarAll, TotalAmountLabel, TotalItemsCount, TotalPrefix,
    TotalSuffix, UnitPriceProperty, UrlProperty, ValueSeparator, WorkbenchHint, WorkbenchTitle,
    WorkbenchValue, Yuan
}

internal static class ExpenseRequestTextExtensions
{
    public static string Text(this ExpenseRequestText key) => key switch
    {
        // .NET format strings: money and counts with group separators, quantities as written.
        ExpenseRequestText.MoneyFormat or ExpenseRequestText.MoneyDetailFormat => "N2",
        ExpenseRequestText.CountFormat => "N0",
        ExpenseRequestText.QuantityFormat => "0.##",
        ExpenseRequestText.ExportAmountFormat => "0.00",
        // The date form the filters send and the stand-in compares.
        ExpenseRequestText.DateFormat => "yyyy-MM-dd",
        // A file-dialog filter.
        ExpenseRequestText.CsvFilter => "*.csv|*.csv",
        // The invariant culture.
        ExpenseRequestText.SortCultureName => "",
        // A font family every system has.
        ExpenseRequestText.MainFontFamily => "Microsoft Sans Serif",
        // Compared with Uri.Scheme.
        ExpenseRequestText.HttpScheme => "http",
        ExpenseRequestText.HttpsScheme => "https",
        // CSV pieces; the encoding writes the byte-order mark, so the preamble adds nothing.
        ExpenseRequestText.CsvQuote => "\"",
        ExpenseRequestText.CsvEscapedQuote => "\"\"",
        ExpenseRequestText.CsvPreamble => "",
        ExpenseRequestText.RowSeparator => "\r\n",
        ExpenseRequestText.ValueSeparator => ",",
        // The statuses the page sends (filters, approve, reject) and compares with the rows': the server's words.
        ExpenseRequestText.StatusPending => "pending",
        ExpenseRequestText.StatusSubmitted => "submitted",
        ExpenseRequestText.StatusApproved => "approved",
        ExpenseRequestText.StatusRejected => "rejected",
        ExpenseRequestText.StatusPaid => "paid",
        ExpenseRequestText.StatusClosed => "closed",
        // An empty filter text, as Normalized and QuoteCsv need it.
        ExpenseRequestText.EmptyText => "",
        // Bound member names of the grids (ExpenseRequestRow, FinanceSubjectRow, InventoryLine).
        ExpenseRequestText.NameMember => "Name",
        ExpenseRequestText.IdProperty => "Id",
        ExpenseRequestText.AmountProperty => "Amount",
        ExpenseRequestText.StatusProperty => "Status",
        ExpenseRequestText.PurposeProperty => "Purpose",
        ExpenseRequestText.SubjectNameProperty => "SubjectName",
        ExpenseRequestText.ApplicantNameProperty => "ApplicantName",
        ExpenseRequestText.CustomerNameProperty => "CustomerName",
        ExpenseRequestText.CreatedAtProperty => "CreatedAt",
        ExpenseRequestText.PaymentAccountProperty => "PaymentAccountName",
        ExpenseRequestText.PaymentDateProperty => "PaymentDate",
        ExpenseRequestText.QuantityProperty => "Quantity",
        ExpenseRequestText.UnitPriceProperty => "UnitPrice",
        ExpenseRequestText.LineTotalProperty => "Total",
        _ => key.ToString()
    };
}
