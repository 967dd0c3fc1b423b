using System.Text.Json;

namespace IntegratedManagement.Client;

internal sealed partial class ClientApi : IDisposable
{
    /// <summary>
    /// Where RotateLocalAiKeyAsync writes the AI settings: beside the client's own settings file.
    /// </summary>
    internal static readonly string LocalAiSettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IntegratedManagement", "Client", "ai-settings.json");

    /// <summary>
    /// Asks the server for the AI settings of this client, with a new API key when rotate is set,
    /// and writes them to the local settings file, replacing what it held.
    /// </summary>
    internal async Task RotateLocalAiKeyAsync(bool rotate)
    {
        var settings = await GetAiRechargeSettingsAsync(rotate);
        Directory.CreateDirectory(Path.GetDirectoryName(LocalAiSettingsPath)!);
        File.WriteAllText(LocalAiSettingsPath, JsonSerializer.Serialize(settings, _json));
    }
}
