#pragma warning disable CA1416

using System.Collections.Generic;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Web.WebView2.Core;
using SkiaSharp;

namespace IntegratedManagement.Client;

/// <summary>
/// The property target places JsonPropertyName on the generated property, which is where
/// System.Text.Json looks for it.
/// </summary>
internal sealed record CustomerSalesFixedCommissionInput(
    [property: JsonPropertyName("sales_fixed_commission_enabled")] bool SalesFixedCommissionEnabled);

internal sealed record CustomerCompanyStatusSyncBatchInput(
    [property: JsonPropertyName("customer_ids")] IReadOnlyList<long> CustomerIds);

internal sealed record CustomerCompanyStatusSyncResult(
    long Id,
    string Name,
    string RegistrationStatus,
    string CompanyStatusSyncedAt)
{
    /// <summary>
    /// The empty form: id 0 and empty texts, for an answer that carries no data object.
    /// </summary>
    public CustomerCompanyStatusSyncResult() : this(0L, string.Empty, string.Empty, string.Empty)
    {
    }
}

/// <summary>
/// The status and sync time default to empty text, so an item can be built from only the id, the
/// success flag and the message.
/// </summary>
internal sealed record CustomerCompanyStatusSyncItem(
    long Id,
    bool Success,
    string Message,
    string RegistrationStatus = "",
    string CompanyStatusSyncedAt = "");

internal sealed record CustomerDetailStats(
    decimal TotalSales,
    decimal TotalPayment,
    long OrderCount,
    long TicketCount);

internal sealed record CustomerOrderRecord(
    long Id,
    string Name,
    string Status,
    decimal Amount,
    string OrderDate);

internal sealed record CustomerContractRecord(
    long Id,
    string ContractNumber,
    string ContractName,
    decimal Amount,
    string Status,
    string SigningDate);
