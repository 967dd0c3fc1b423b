namespace IntegratedManagement.Client;

/// <summary>
/// The action permissions the expense request page asks for its buttons: a key the signed-in user
/// manages, read from the loaded menus as the other permission checks do.
/// </summary>
internal sealed partial class ClientApi
{
    internal bool GetActionPolicy(string action) => CanManage(action);

    internal bool GetActionAccess(string action) => CanManage(action);
}
