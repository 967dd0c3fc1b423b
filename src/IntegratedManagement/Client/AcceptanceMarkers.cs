namespace IntegratedManagement.Client;

/// <summary>Marker texts of the system workspace pages; each holds its own name.</summary>
internal static class AcceptanceMarkers
{
    /// <summary>The Tag of a page mounted by SystemWorkspaceUi.Mount.</summary>
    internal const string UsesNeutralWorkspace = nameof(UsesNeutralWorkspace);

    /// <summary>Shown in a summary card until the page sets its value.</summary>
    internal const string LiveSummaryValue = nameof(LiveSummaryValue);
}
