/*
 * Immutable pair of a numeric id and a name, compared by value.
 */
namespace IntegratedManagement.Client {
    internal sealed record FinanceOperatorOption(
        long Id,
        string Name);
}
