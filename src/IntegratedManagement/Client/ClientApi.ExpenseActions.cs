namespace IntegratedManagement.Client;

/// <summary>
/// The action permission the expense request page asks for its new-request button: a key the
/// signed-in user manages, read from the loaded menus as the other permission checks do.
/// </summary>
internal sealed partial class ClientApi
{
    internal bool GetActionPolicy(string action) => CanManage(action);
}
