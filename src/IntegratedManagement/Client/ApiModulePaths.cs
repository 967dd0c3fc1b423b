namespace IntegratedManagement.Client.Api;

/// <summary>Module keys of the system pages, looked up like <see cref="PermissionCodes"/>.</summary>
internal static class ApiModulePaths
{
    internal static string System => nameof(System);
}
