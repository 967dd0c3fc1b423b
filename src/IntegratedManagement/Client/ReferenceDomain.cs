namespace IntegratedManagement.Client;

/// <summary>
/// The salary domain's named values (PayrollPage): the statement tab the page opens on, the first
/// of its role tabs.
/// </summary>
internal static class ReferenceDomain
{
    internal static string YearSalary => baa.dvb.aXb();
}
