/*
 * Immutable records that carry a month's payroll data: page contents with rows and statements, a
 * save payload of rows, and an action request with user, action and reason.
 */
using System.Collections.Generic;

namespace SalaryWorkspace
{
    public sealed record PayrollStatementLine(long Id, string Name, string Customer, string Category, decimal SystemCost, decimal OtherCost, decimal Amount, string Remarks, bool IsManual = false, decimal Income = 0, string PaymentDate = "", string OrderDate = "", string CompletedDate = "", string SalesName = "", int BookkeepingCount = 0);
    public sealed record PayrollPageData(string Month, string Status, bool CanAudit, bool CanPay, List<PayrollRow> Rows, List<PayrollStatement> Statements, List<string> History, string PaymentStatus = "");
    public sealed record PayrollSave(string Month, List<PayrollRow> Rows);
    /// <summary>
    /// PaymentDate and UserIds default to null, so consumers must check for absence rather than
    /// assume an empty value.
    /// </summary>
    public sealed record PayrollAction(string Month, long UserId, string Action, string Reason, long AccountId = 0, string? PaymentDate = null, List<long>? UserIds = null);
}
