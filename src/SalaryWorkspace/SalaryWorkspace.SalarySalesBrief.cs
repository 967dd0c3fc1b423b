/*
 * Immutable per-employee summary of order count, ordered amount and paid amount.
 */
namespace SalaryWorkspace;

public sealed record SalarySalesBrief(string Employee, int Orders, decimal OrderAmount, decimal PaidAmount);
