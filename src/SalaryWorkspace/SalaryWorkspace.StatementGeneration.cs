/*
 * Immutable record of a month string, with user id and kind defaulting to null.
 */
namespace SalaryWorkspace;

public sealed record StatementGeneration(string Month, long? UserId = null, string Kind = null);
