/*
 * Defines the data records a Workspace settings screen and its catalog views exchange, plus a
 * static table that lists which setting keys exist and how they are grouped into sections.
 * SettingValue and SettingChanges carry current values and edits keyed by the same strings that
 * the SettingField entries declare. WorkspaceSettingFields builds its API and Software section
 * arrays once, during static initialization. Get then flattens a chosen group's sections, in
 * declaration order, into one field sequence for a form. For "api" it puts DefaultModel ahead of
 * every section field, "software" returns the policy fields alone, and any other group string
 * throws ArgumentException. WorkspaceOption, WorkspaceCatalogEntry and KnowledgeItem are plain
 * value records; the catalog entry derives its displayed status text from its Enabled flag.
 */
using IntegratedManagement.Client.I18n;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace SystemWorkspace;
/// <summary>Сущность: значение одной настройки (ключ, значение, признак, что настройка задана).</summary>
public sealed record class SettingValue(string Key, string Value, bool Configured);
/// <summary>Сущность: пакет изменений настроек — пары «ключ → значение».</summary>
public sealed record class SettingChanges(Dictionary<string, string> Values);
/// <summary>Описание полей настроек Workspace, сгруппированных по секциям.</summary>
public static class WorkspaceSettingFields
{
    /// <summary>Секции настроек раздела API.</summary>
    public static readonly SettingSection[] Api = new SettingSection[]
    {
        new(R.Strings.WorkspaceSource, Group("workspace")),
        new(R.Strings.WorkspaceEmbedding, Group("embedding")),
        new(R.Strings.WorkspaceReranker, Group("reranker")),
        new(R.Strings.WorkspaceProxy, new SettingField[] { new SettingField("Workspace:ProxyUrl", R.Strings.PortalApiKeyHint, true, false, false, false) }),
        new(R.Strings.WorkspaceCatalog, new SettingField[] { new SettingField("Workspace:CleanupAfterRuns", R.Strings.WorkspaceCleanupHint, true, false, false, false) }),
        new(R.Strings.WorkspaceOperation, new SettingField[]
        {
            new SettingField("Workspace:DefaultPageSize", R.Strings.WorkspaceDefaultPageSizeHint, false, false, false, false),
            new SettingField("Workspace:MaxExportRows", R.Strings.WorkspaceMaxExportRowsHint, true, false, false, false),
            new SettingField("Workspace:AutoSampleCategorize", R.Strings.WorkspaceAutoSampleHint, false, false, false, false),
            new SettingField("Workspace:AutoApproveSplitPlan", R.Strings.WorkspaceAutoApproveHint, false, false, false, false),
            new SettingField("Workspace:TranslateEnabled", R.Strings.WorkspaceTranslateEnabledHint, true, false, false, false),
            new SettingField("Workspace:SearchMode", R.Strings.WorkspaceSearchModeHint, false, false, false, false),
            new SettingField("Workspace:VectorRetrievalThreshold", R.Strings.WorkspaceVectorThresholdHint, false, false, false, false),
            new SettingField("Workspace:NeighborWindow", R.Strings.WorkspaceNeighborWindowHint, false, false, false, false),
            new SettingField("Workspace:CategorizationMaxTokens", R.Strings.WorkspaceCategorizationMaxTokensHint, false, false, false, false),
            new SettingField("Workspace:S3BucketMain", R.Strings.WorkspaceS3BucketMainHint, true, false, false, false),
            new SettingField("Workspace:S3BucketCategories", R.Strings.WorkspaceS3BucketCategoriesHint, true, false, false, false),
            new SettingField("Workspace:SyncIntervalMinutes", R.Strings.WorkspaceSyncIntervalMinutesHint, false, false, false, false),
            new SettingField("Workspace:SyncMaxRetries", R.Strings.WorkspaceSyncMaxRetriesHint, false, false, false, false),
            new SettingField("Workspace:SyncRunLogRetentionDays", R.Strings.WorkspaceSyncRunLogRetentionDaysHint, false, false, true, false),
        }),
    };

    /// <summary>Поле настройки модели по умолчанию — отображается первым в списке полей раздела API.</summary>
    public static readonly SettingField DefaultModel = new("Workspace:DefaultSource", R.Strings.WorkspaceSourceHint, false, false, false, false);

    /// <summary>
    /// Builds the three-field block shared by the source, embedding and reranker sections, so each
    /// section differs only by key prefix. Group("embedding") yields "embedding:BaseUrl",
    /// "embedding:ApiKey" and "embedding:Model", in that order. These keys carry no "Workspace:"
    /// prefix, unlike the other fields in this class, so code that stores or looks up values must
    /// use them exactly as built here. Among the three, only the ApiKey field passes true as the
    /// third constructor argument. Api's initializer can call this method even though it is
    /// declared later, because a static method needs no field initialization.
    /// </summary>
    private static SettingField[] Group(string name) => new SettingField[]
    {
        new(name + ":BaseUrl", R.Strings.PortalBaseUrlHint, false, false, false, false),
        new(name + ":ApiKey", R.Strings.PortalApiKeyHint, true, false, false, false),
        new(name + ":Model", R.Strings.PortalModelHint, false, false, false, false),
    };

    /// <summary>Секции настроек раздела Software.</summary>
    public static readonly SettingSection[] Software = new SettingSection[]
    {
        new(R.Strings.WorkspacePolicies, new SettingField[]
        {
            new SettingField("Workspace:SoftwarePolicyExecute", R.Strings.WorkspaceSoftwareExecuteHint, false, false, false, false),
            new SettingField("Workspace:SoftwarePolicyReset", R.Strings.WorkspaceSoftwareResetHint, false, false, false, false),
            new SettingField("Workspace:SoftwarePolicyRules", R.Strings.WorkspaceSoftwareRulesHint, false, false, false, false),
            new SettingField("Workspace:SoftwarePolicyRun", R.Strings.WorkspaceSoftwareRunHint, false, false, false, false),
            new SettingField("Workspace:SoftwarePolicyHardReset", R.Strings.WorkspaceSoftwareHardResetHint, false, true, false, false),
        }),
    };

    /// <summary>Получить поля конкретной группы для UI-формы (api — раздел API с моделью по умолчанию в начале; software — раздел Software).</summary>
    public static System.Collections.Generic.IEnumerable<SettingField> Get(string group) => group switch
    {
        "api" => Api.SelectMany(static section => section.Fields).Prepend(DefaultModel),
        "software" => Software.SelectMany(static section => section.Fields),
        _ => throw new ArgumentException("Unknown group"),
    };
}
/// <summary>Сущность: доступный для выбора тип в каталоге Workspace (id и имя).</summary>
public sealed record class WorkspaceOption(long Id, string Name)
{
    /// <summary>
    /// Overrides the record's generated ToString, which would print every member, such as
    /// "WorkspaceOption { Id = 3, Name = ... }". It returns only Name, so a list or combo box that
    /// shows items through ToString displays the option's name. Equality is still the record's
    /// value equality over both Id and Name.
    /// </summary>
    public override string ToString() => Name;
}
/// <summary>Сущность: элемент каталога Workspace.</summary>
public sealed record class WorkspaceCatalogEntry(
    long Id,
    string Name,
    string Address,
    string Category,
    string Subcategory,
    string Notes,
    string Icon,
    int Sort,
    bool Enabled,
    string LastRun = "",
    string LastStatus = "")
{
    /// <summary>Состояние элемента каталога для отображения в UI (зависит от признака Enabled).</summary>
    public string Status => Enabled ? R.Strings.StatusActive : R.Strings.StatusDisabled;
}
/// <summary>Сущность: элемент базы знаний с метаданными для просмотра в UI.</summary>
public sealed record class KnowledgeItem(
    long Id,
    string Title,
    string SourceType,
    string Category,
    string Department,
    string Creator,
    long Chunks,
    string Updated,
    string Summary);
