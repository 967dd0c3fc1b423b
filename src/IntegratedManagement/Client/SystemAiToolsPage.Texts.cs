namespace IntegratedManagement.Client;

/// <summary>The page's text lookups: t by text key, tr by common word; each text is its key.</summary>
internal sealed partial class SystemAiToolsPage
{
    static string t(string key) => key;
    static string tr(string key) => key;
}
