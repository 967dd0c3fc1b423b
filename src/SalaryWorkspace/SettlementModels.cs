/*
 * Immutable records hold settlement orders, the viewer's permission flags and submitted batch
 * actions.
 */
using System;
using System.Collections.Generic;

namespace SalaryWorkspace;

/// <summary>
/// The last four members default to zero or an empty string, so callers may omit them.
/// </summary>
public sealed record SettlementOrder(long Id, long UserId, string Employee, string Customer, string Name, string Category, string Date, decimal Income, decimal SystemCost, decimal OtherCost, decimal Amount, string Status, string Month, string Remark, string AuditComment, long ManagerId = 0, string Manager = "", long ArchiveId = 0, string StartDate = "");

public sealed record SettlementPageData(long UserId, bool CanAudit, bool CanManage, List<SettlementOrder> Orders, bool CanEditPeriod = false);

/// <summary>
/// All members except Id are nullable, so a line can carry only some of the values.
/// </summary>
public sealed record SettlementLine(long Id, decimal? Amount, decimal? SystemCost, decimal? OtherCost, string? Remark);

public sealed record SettlementAction(string Kind, string Action, string Month, List<SettlementLine>? Rows, string Reason);
