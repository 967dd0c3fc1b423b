/*
 * Immutable records carry payment data on the client: orders with amounts and terms, accounts with
 * balances, and a detail record bundling an application with its history and attachment lists.
 */
using System.Collections.Generic;

namespace IntegratedManagement.Client;

internal sealed record PaymentOrderOption(
    long Id,
    string Name,
    long? CustomerId,
    string CustomerName,
    decimal TotalAmount,
    decimal PaidAmount,
    int PaymentTerms,
    int PaidPeriods)
{
    /// <summary>
    /// Defaults to an empty list, so callers can read it without a null check unless an initializer
    /// sets it.
    /// </summary>
    public List<int> UsedTerms { get; init; } = new();
    public decimal ReservedAmount { get; init; }
}

internal sealed record PaymentAccountOption(
    long Id,
    string Name,
    string Type,
    decimal Balance);

internal sealed record PaymentApplicationDetail(
    PaymentApplicationRow Application,
    List<PaymentHistoryRow> History,
    List<PaymentAttachmentRow> Attachments);

internal sealed record PaymentAttachmentRow(
    long Id,
    string FileName,
    long FileSize,
    string Uploader,
    string UploadedAt,
    string Url,
    bool IsLocal)
{
    /// <summary>
    /// Computed on each read by joining file name, uploader and upload time with " / ".
    /// </summary>
    public string DisplayText => $"{FileName} / {Uploader} / {UploadedAt}";
}

internal sealed record PaymentHistoryRow(
    long Id,
    string Action,
    decimal Amount,
    string Remarks,
    string OperatorName,
    string OperatorRole,
    string CreatedAt);
