/*
 * Immutable record pairing an id with an action string and a reason.
 */
namespace SalaryWorkspace;

public sealed record StatementAction(long Id, string Action, string Reason);
