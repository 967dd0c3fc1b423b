namespace IntegratedManagement.Client;

/// <summary>
/// The permission checks pages ask of ClientApi. Each reads the signed-in user's menus (loaded by
/// GetMenusAsync into _moduleMenus), as CanManage and CanApprove do.
/// </summary>
internal sealed partial class ClientApi
{
    /// <summary>A page or permission key the user may open: a loaded menu entry that can be viewed or managed.</summary>
    internal bool HasAccess(string key) => _moduleMenus.TryGetValue(key, out var menu) && (menu.CanView || menu.CanManage);

    /// <summary>Write permission on a key: the same as CanManage, under the names the pages use, bare or as the menus' rooted path.</summary>
    internal bool CanWrite(string key) => CanManage(key) || CanManage(Normalize(key));

    internal bool Can(string key) => CanManage(key);

    internal bool HasPermission(string key) => CanManage(key);

    internal bool CanManagePermission(string key) => CanManage(key);

    internal bool CanCreateCustomer(string area) => CanManage(area);

    /// <summary>True when any of the keys may be managed.</summary>
    internal bool HasEffectivePermission(params string[] keys) => keys.Any(CanManage);

    /// <summary>Archive categories may be edited by a user who manages an archive menu.</summary>
    internal bool CanManageArchiveCategories() => ManagesMenuOf("archive");

    /// <summary>Departments may be edited by a user who manages a department menu.</summary>
    internal bool CanEdit => ManagesMenuOf("department");

    private bool ManagesMenuOf(string area) =>
        _moduleMenus.Values.Any(menu => menu.CanManage && (menu.Path ?? "").IndexOf(area, StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>Loads the menus once when none are known yet, then asks whether any of the keys may be managed.</summary>
    private async Task<bool> CanManageAsync(string path, string route, string key, CancellationToken token)
    {
        if (_moduleMenus.Count == 0)
            await GetMenusAsync(token);
        return CanManage(path) || CanManage(route) || CanManage(key);
    }
}
