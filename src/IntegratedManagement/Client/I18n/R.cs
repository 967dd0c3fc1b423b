namespace IntegratedManagement.Client.I18n;

/// <summary>Text holder of the workspace settings; each text is its own name.</summary>
internal static class R
{
    internal static class Strings
    {
        internal static string PortalApiKeyHint => nameof(PortalApiKeyHint);
        internal static string PortalBaseUrlHint => nameof(PortalBaseUrlHint);
        internal static string PortalModelHint => nameof(PortalModelHint);
        internal static string StatusActive => nameof(StatusActive);
        internal static string StatusDisabled => nameof(StatusDisabled);
        internal static string WorkspaceAutoApproveHint => nameof(WorkspaceAutoApproveHint);
        internal static string WorkspaceAutoSampleHint => nameof(WorkspaceAutoSampleHint);
        internal static string WorkspaceCatalog => nameof(WorkspaceCatalog);
        internal static string WorkspaceCategorizationMaxTokensHint => nameof(WorkspaceCategorizationMaxTokensHint);
        internal static string WorkspaceCleanupHint => nameof(WorkspaceCleanupHint);
        internal static string WorkspaceDefaultPageSizeHint => nameof(WorkspaceDefaultPageSizeHint);
        internal static string WorkspaceEmbedding => nameof(WorkspaceEmbedding);
        internal static string WorkspaceMaxExportRowsHint => nameof(WorkspaceMaxExportRowsHint);
        internal static string WorkspaceNeighborWindowHint => nameof(WorkspaceNeighborWindowHint);
        internal static string WorkspaceOperation => nameof(WorkspaceOperation);
        internal static string WorkspacePolicies => nameof(WorkspacePolicies);
        internal static string WorkspaceProxy => nameof(WorkspaceProxy);
        internal static string WorkspaceReranker => nameof(WorkspaceReranker);
        internal static string WorkspaceS3BucketCategoriesHint => nameof(WorkspaceS3BucketCategoriesHint);
        internal static string WorkspaceS3BucketMainHint => nameof(WorkspaceS3BucketMainHint);
        internal static string WorkspaceSearchModeHint => nameof(WorkspaceSearchModeHint);
        internal static string WorkspaceSoftwareExecuteHint => nameof(WorkspaceSoftwareExecuteHint);
        internal static string WorkspaceSoftwareHardResetHint => nameof(WorkspaceSoftwareHardResetHint);
        internal static string WorkspaceSoftwareResetHint => nameof(WorkspaceSoftwareResetHint);
        internal static string WorkspaceSoftwareRulesHint => nameof(WorkspaceSoftwareRulesHint);
        internal static string WorkspaceSoftwareRunHint => nameof(WorkspaceSoftwareRunHint);
        internal static string WorkspaceSource => nameof(WorkspaceSource);
        internal static string WorkspaceSourceHint => nameof(WorkspaceSourceHint);
        internal static string WorkspaceSyncIntervalMinutesHint => nameof(WorkspaceSyncIntervalMinutesHint);
        internal static string WorkspaceSyncMaxRetriesHint => nameof(WorkspaceSyncMaxRetriesHint);
        internal static string WorkspaceSyncRunLogRetentionDaysHint => nameof(WorkspaceSyncRunLogRetentionDaysHint);
        internal static string WorkspaceTranslateEnabledHint => nameof(WorkspaceTranslateEnabledHint);
        internal static string WorkspaceVectorThresholdHint => nameof(WorkspaceVectorThresholdHint);
    }
}
