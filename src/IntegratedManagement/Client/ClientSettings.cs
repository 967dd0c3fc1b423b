/*
 * Persists the client's server address and remembered username as indented JSON under the user's
 * local application data folder. Load returns defaults when the file is missing, unreadable or
 * holds a JSON null. Save creates the folder first and overwrites any existing file.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using ExcelDataReader;
using Microsoft.Web.WebView2.WinForms;
using SkiaSharp;

namespace IntegratedManagement.Client;
internal sealed class ClientSettings
{
    /// <summary>
    /// LocalApplicationData is per user, so each account keeps its own settings file.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "IntegratedManagement", "Client", "settings.json");
    public string ServerUrl { get; set; } = "https://server.example/crm";
    public string RememberedUsername { get; set; } = string.Empty;
    public static ClientSettings Load()
    {
        try
        {
            if (File.Exists(SettingsPath))
            {
                // Properties absent from the JSON keep their initializer defaults, and a literal
                // null document falls back to a fresh instance.
                return JsonSerializer.Deserialize<ClientSettings>(File.ReadAllText(SettingsPath)) ?? new ClientSettings();
            }
        }
        catch
        {
        }

        return new ClientSettings();
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }
}
