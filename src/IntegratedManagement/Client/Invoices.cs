/*
 * Immutable records for invoice tasks, paged task lists, invoice previews with their line items,
 * and the id returned when an invoice is created.
 */
using System.Collections.Generic;

namespace IntegratedManagement.Client;

internal sealed record InvoiceTask(
    long Id,
    string BuyerName,
    string OrderNo,
    decimal TotalAmount,
    string Status,
    string CreatedAt,
    string InvoiceNumber,
    string InvoiceDate,
    string RawText);

internal sealed record InvoiceTaskPage(
    List<InvoiceTask> Items,
    long Total,
    int Page,
    int PageSize)
{
    /// <summary>
    /// Builds an empty first page (page 1, size 10, total 0) with a non-null Items list.
    /// </summary>
    public InvoiceTaskPage() : this(new List<InvoiceTask>(), 0, 1, 10) { }
}

internal sealed record InvoiceLine(
    string ProductName,
    decimal Quantity,
    decimal UnitPrice,
    decimal Amount);

internal sealed record InvoicePreview(
    string CompanyName,
    decimal TotalAmount,
    List<InvoiceLine> Items)
{
    /// <summary>
    /// Starts with an empty company name, zero total and an empty, non-null line list.
    /// </summary>
    public InvoicePreview() : this(string.Empty, decimal.Zero, new List<InvoiceLine>()) { }
}

internal sealed record InvoiceCreateResult(long Id);
