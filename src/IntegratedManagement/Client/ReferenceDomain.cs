namespace IntegratedManagement.Client;

/// <summary>The salary domain's named values (PayrollPage): the statement tab the page opens on.</summary>
internal static class ReferenceDomain
{
    internal static string YearSalary => nameof(YearSalary);
}
