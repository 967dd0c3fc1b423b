namespace IntegratedManagement.Client;

/// <summary>
/// All modifiable attributes of <see cref="CaseCategory"/>
/// </summary>
internal sealed record CaseCategoryInput(string Name, string Description, int Sort, int Status);
