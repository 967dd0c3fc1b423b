namespace IntegratedManagement.Client;

/// <summary>
/// The captured state of the list-fitting and detail-action handlers of
/// ServiceArchivePage.Handlers/.DetailScopes: the page and the layout panels they read.
/// </summary>
internal sealed partial class ServiceArchivePage : UserControl
{
    private sealed partial class ListScope
    {
        internal ServiceArchivePage page;
        internal bool fitting;
        internal Control sidebar;
        internal Panel side, main, content, body, header, tabHost, filters;
        internal ScrollableControl viewport;
    }

    private sealed partial class ActionBarScope
    {
        internal ActionOwner actionOwner;
    }

    /// <summary>The page whose detail actions (edit, renew, delete) the action bar runs.</summary>
    private sealed class ActionOwner
    {
        internal ServiceArchivePage page;
    }
}
