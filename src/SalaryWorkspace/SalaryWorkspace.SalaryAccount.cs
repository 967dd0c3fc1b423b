/*
 * Immutable account record whose string conversion yields only its Name.
 */
namespace SalaryWorkspace;

public sealed record SalaryAccount(long Id, string Name)
{
    public override string ToString() => Name;
}
