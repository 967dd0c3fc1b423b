namespace IntegratedManagement.Client;

/// <summary>
/// The permission checks pages ask of ClientApi. Each reads the signed-in user's menus (loaded by
/// GetMenusAsync into _moduleMenus), as CanManage and CanApprove do.
/// </summary>
internal sealed partial class ClientApi
{
    /// <summary>Loads the menus once when none are known yet, then asks whether any of the keys may be managed.</summary>
    private async Task<bool> CanManageAsync(string path, string route, string key, CancellationToken token)
    {
        if (_moduleMenus.Count == 0)
            await GetMenusAsync(token);
        return CanManage(path) || CanManage(route) || CanManage(key);
    }
}
