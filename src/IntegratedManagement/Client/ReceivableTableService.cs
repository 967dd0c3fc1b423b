/*
 * Declares immutable positional records for receivable rows and for employee and agent options,
 * each compared by value rather than by reference.
 */
using System.Net.Http;
using System.Net.Http.Json;

namespace IntegratedManagement.Client;

/// <summary>
/// The last four parameters are optional, so a row built from the first twenty-two values gets
/// Quantity 1, UnitPrice 0 and empty strings.
/// </summary>
internal sealed record ReceivableRow(
    long Id,
    long? CustomerId,
    string CustomerName,
    string CompanyName,
    long? OrderId,
    string OrderName,
    string RecordType,
    string SourceType,
    long? SourceId,
    decimal TotalAmount,
    decimal SettledAmount,
    decimal ReceivedAmount,
    decimal Balance,
    string Status,
    int CreditDays,
    string DueDate,
    string RecordDate,
    long? ResponsibleUserId,
    string ResponsibleName,
    string Remarks,
    string BusinessType,
    string StatementStatus,
    string ContractPeriod = "",
    decimal Quantity = 1,
    string Unit = "",
    decimal UnitPrice = 0);

internal sealed record ReceivableEmployeeOption(long Id, string Name);
internal sealed record ReceivableAgentOption(long Id, string Name, string Username, string RealName, string AgentCompanyName);
