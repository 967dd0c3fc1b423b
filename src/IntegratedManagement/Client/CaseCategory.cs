namespace IntegratedManagement.Client;

/// <summary>
/// Cases are growing, categorize them to help find
/// </summary>
/// <param name="Id">Primary key of the entity</param>
/// <param name="Name">The caption</param>
/// <param name="Description">The full description for category</param>
/// <param name="Sort">The display order</param>
/// <param name="Status">The status of the category</param>
/// <param name="ExampleCount">Number of cases assigned to the category</param>
internal sealed record CaseCategory(long Id, string Name, string Description, int Sort, int Status, long ExampleCount);
