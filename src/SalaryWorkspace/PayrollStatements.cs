namespace SalaryWorkspace;

/// <summary>
/// 本人联合工资单入口使用的岗位工资记录。
/// 正式记录需要保存用户ID，供“我的工资单”按当前用户精确读取。
/// </summary>
public sealed record PayrollRow(
    long Id,
    long UserId,
    string Employee,
    decimal AttendanceDays,
    decimal BaseSalary,
    decimal PositionSubsidy,
    decimal TransportSubsidy,
    decimal OtherDeduction,
    decimal Bonus,
    decimal SettlementCommission,
    decimal ReverseCommission,
    decimal CurrentCommission,
    decimal DeferredCommission,
    decimal SocialSecurity,
    decimal IncomeTax,
    decimal Gross,
    decimal Net,
    string Note,
    bool Visible,
    string Status,
    string PaymentStatus,
    string Objection);

/// <summary>
/// 本人联合工资单入口使用的员工工资单目录项，保持轻量展示模型。
/// </summary>
public sealed record PayrollStatement(
    long Id,
    string Month,
    string Kind,
    long UserId,
    string Employee,
    string Status,
    decimal Amount,
    int Count,
    string Reason,
    string ReleasedAt = "",
    string ConfirmedAt = "",
    List<PayrollStatementLine>? Lines = null);
