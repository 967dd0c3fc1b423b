namespace IntegratedManagement.Client;

/// <summary>
/// Text holder of the receivables page; each text is its own name, except where its use needs a
/// technical form.
/// </summary>
internal static class WebText
{
    internal static string AmountFormat() => "0.00"; // number format: the amounts
    internal static string ApplicationScope() => nameof(ApplicationScope);
    internal static string Arab() => nameof(Arab);
    internal static string ArrivalOff() => nameof(ArrivalOff);
    internal static string ArrivedField() => "ReceivedAmount"; // bound member: ReceivableRow.ReceivedAmount (the arrived amount column)
    internal static string ArrivingAmount() => nameof(ArrivingAmount);
    internal static string Brgs() => nameof(Brgs);
    internal static string Bsnt() => nameof(Bsnt);
    internal static string BsntDescription() => nameof(BsntDescription);
    internal static string Burh() => nameof(Burh);
    internal static string CommitmentAmount() => nameof(CommitmentAmount);
    internal static string CustomerCommonPhrasesQuery() => nameof(CustomerCommonPhrasesQuery);
    internal static string CustomerName() => nameof(CustomerName);
    internal static string CustomerReceivableSingleDetail() => nameof(CustomerReceivableSingleDetail);
    internal static string CustomersCellReceivableNotPushSales() => nameof(CustomersCellReceivableNotPushSales);
    internal static string Db() => "CompanyName"; // bound member: ReceivableRow.CompanyName (the company column, the value the customer filter lists)
    internal static string Dfafx() => "Id"; // bound member: ReceivableRow.Id (the receivable number column, shown as a prefix and the row's Id)
    internal static string DueDate() => nameof(DueDate);
    internal static string Dueaj() => "DueDate"; // bound member: ReceivableRow.DueDate (the due date column)
    internal static string Dxfb() => nameof(Dxfb);
    internal static string Efhw() => nameof(Efhw);
    internal static string Efp() => nameof(Efp);
    internal static string Ehtq() => nameof(Ehtq);
    // The value of every filter's "all" option, which the list sends as no filter (the options
    // the page fills after a load hold an empty value for it too).
    internal static string Empty() => "";
    internal static string Exojz() => "BusinessType"; // bound member: ReceivableRow.BusinessType (the business column, the value the business filter lists)
    internal static string Export() => nameof(Export);
    internal static string Faa() => nameof(Faa);
    internal static string Ganm() => nameof(Ganm);
    internal static string Hnxe() => nameof(Hnxe);
    internal static string Hvd() => nameof(Hvd);
    internal static string IncomeStatus() => nameof(IncomeStatus);
    internal static string Iuns() => nameof(Iuns);
    internal static string Jada() => nameof(Jada);
    internal static string Jcwk() => "TotalAmount"; // bound member: ReceivableRow.TotalAmount (the amount column under the summary's total title)
    internal static string Last() => "yyyy-MM"; // date format: the month picker
    internal static string Last5() => "yyyy-MM-dd"; // date format: the date pickers and the grid's dates
    internal static string MatchingReceipt() => nameof(MatchingReceipt);
    internal static string NotOverdueValue() => "未逾期"; // the not-overdue key the list compares its filter and tab with
    internal static string Opeh() => nameof(Opeh);
    internal static string OutstandingReceivable() => nameof(OutstandingReceivable);
    internal static string Overdue() => nameof(Overdue);
    internal static string OverdueDays() => nameof(OverdueDays);
    internal static string OverdueNot() => nameof(OverdueNot);
    internal static string OverdueRate() => nameof(OverdueRate);
    internal static string OverdueRemark() => nameof(OverdueRemark);
    internal static string OverdueUnreceived() => nameof(OverdueUnreceived);
    internal static string OverdueValue() => "已逾期"; // the overdue key the list compares its filter and tab with
    internal static string Owner() => nameof(Owner);
    internal static string PaymentReceived() => nameof(PaymentReceived);
    internal static string Rate() => nameof(Rate);
    internal static string ReceiptPlan() => nameof(ReceiptPlan);
    internal static string ReceivableDetail() => nameof(ReceivableDetail);
    internal static string ReceivableNo() => nameof(ReceivableNo);
    internal static string ReceivablePlaceholder() => nameof(ReceivablePlaceholder);
    internal static string ReceivableStatus() => nameof(ReceivableStatus);
    internal static string RemainingReceivable() => nameof(RemainingReceivable);
    internal static string Reminder() => nameof(Reminder);
    internal static string Reset() => nameof(Reset);
    internal static string SortDefault() => nameof(SortDefault);
    internal static string Status() => nameof(Status);
    internal static string StatusArrived() => nameof(StatusArrived);
    internal static string StatusReceived() => nameof(StatusReceived);
    internal static string StatusTitle() => nameof(StatusTitle);
    internal static string StatusUnpaid() => nameof(StatusUnpaid);
    internal static string Sync() => nameof(Sync);
    internal static string TextPartPayment() => nameof(TextPartPayment);
    internal static string Unpaid() => nameof(Unpaid);
    internal static string UnreadyOverdue() => "全部"; // the first tab's key, the one the reset sets
    internal static string Xc() => nameof(Xc);
    internal static string Xuhw() => nameof(Xuhw);
    internal static string Ydhub() => "SettledAmount"; // bound member: ReceivableRow.SettledAmount (the receipt plan column)
    internal static string Yheph() => "Remarks"; // bound member: ReceivableRow.Remarks (the remark column)
    internal static string Yhffa() => nameof(Yhffa);
    internal static string Yjf() => nameof(Yjf);
    internal static string Yjhkq() => nameof(Yjhkq);
    internal static string Yjhyhkjh() => nameof(Yjhyhkjh);
    internal static string Yjj() => nameof(Yjj);
    internal static string Yswkeg() => nameof(Yswkeg);
    internal static string Yswkxe() => nameof(Yswkxe);
    internal static string Yuan() => nameof(Yuan);
    internal static string Ywqxr() => "RecordDate"; // bound member: ReceivableRow.RecordDate (the date column after the status)
    internal static string Yywpw() => nameof(Yywpw);
    internal static string Zxgxsj() => nameof(Zxgxsj);
}
