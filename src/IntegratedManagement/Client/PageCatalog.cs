namespace IntegratedManagement.Client;

/// <summary>The page keys pages carry in their Tag.</summary>
internal static class PageCatalog
{
    internal const string ExpenseManagement = nameof(ExpenseManagement);
}
