namespace IntegratedManagement.Client;

/// <summary>The hints the expense request editor gives its order and subject combos (hidden texts: each is its own name).</summary>
internal sealed partial class ExpenseFormCombo
{
    internal static string Prompt => nameof(Prompt);
    internal static string Subject => nameof(Subject);
    internal static string Order => nameof(Order);
}
