/*
 * Records for one managed expense and the four yes/no permissions held over an expense request.
 */
namespace IntegratedManagement.Client;

internal sealed record ExpenseRequestPermissions(bool CanApprove, bool CanEdit, bool CanDelete, bool CanPay);
internal sealed partial record ManagedExpense(long Id, long OrderId, string CustomerName, string Type, decimal Amount, string ExpenseDate, string Description, string CreatedAt)
{
    /// <summary>
    /// Fills every field with zero or an empty string, so a default instance holds no null strings.
    /// </summary>
    public ManagedExpense() : this(0L, 0L, string.Empty, string.Empty, 0m, string.Empty, string.Empty, string.Empty) { }
}
