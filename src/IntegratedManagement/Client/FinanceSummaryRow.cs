/*
 * Holds one labelled line of income, expense and net amounts.
 */
namespace IntegratedManagement.Client;

internal sealed record FinanceSummaryRow(
    string Label,
    decimal Income,
    decimal Expense,
    decimal Net);
