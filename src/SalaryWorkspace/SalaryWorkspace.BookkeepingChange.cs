namespace SalaryWorkspace;

/// <summary>
/// Omitted arguments default to ManagerId 0 and null dates and reason.
/// </summary>
public sealed record BookkeepingChange(long Id, string Action, long ManagerId = 0, string StartDate = null, string EndDate = null, string Reason = null);
