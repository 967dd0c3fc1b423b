/*
 * Positional records carrying receivable statement data: summary rows, a creation preview that
 * pairs a customer's entries and totals with earlier statements, per-customer bill lists with a
 * balance total, and a detail view joining one summary to its entries. They only hold values and
 * compute nothing.
 */
using System.Collections.Generic;

namespace IntegratedManagement.Client;

/// <summary>
/// 수금명세서 조회 결과 항목
/// </summary>
internal sealed record ReceivableStatement(
    long Id, string StatementNo, string CustomerName, string StatementDate,
    decimal TotalOrderAmount, decimal TotalReceivedAmount, decimal TotalOutstandingAmount,
    string Status, int EntryCount
);

/// <summary>
/// 수금명세서 생성 미리보기 데이터
/// </summary>
internal sealed record ReceivableStatementPreview(
    ReceivableCustomer Customer,
    List<ReceivableRow> Entries,
    decimal TotalAmount, decimal ReceivedAmount, decimal OutstandingAmount,
    List<ReceivableStatement> History
);

/// <summary>
/// One bill line for a customer; Balance is stored as given, not derived here from OrderAmount and
/// ReceivedAmount.
/// </summary>
internal sealed record ReceivableCustomerBill(
    string Date,
    string OrderName,
    decimal OrderAmount,
    int PaymentTerms,
    decimal ReceivedAmount,
    decimal Balance
);

/// <summary>
/// TotalBalance is supplied by whoever builds the record and is not checked against the Bills list.
/// </summary>
internal sealed record ReceivableCustomerBills(
    string CompanyName,
    List<ReceivableCustomerBill> Bills,
    decimal TotalBalance
);

/// <summary>
/// EntryCount on Statement is a separate stored value, so it can differ from Entries.Count.
/// </summary>
internal sealed record ReceivableStatementDetail(
    ReceivableStatement Statement,
    List<ReceivableRow> Entries
);
