using System;
using System.IO;
using System.Text.Json;
using VPN.API;

namespace VPN.Core;

/// <summary>
/// The user's settings, kept in one JSON file in the user's application-data folder, under the
/// settings folder name that VPNApp.Start got.
/// </summary>
public class SettingsManager
{
    string path;

    public string LanguageCode { get; set; }
    public int LocalSOCKS5Port { get; set; } = 1080;
    public int LocalSOCKS4Port { get; set; } = 1081;
    public string SessionToken { get; set; }

    /// <summary>
    /// The signed-in account as the server last sent it, so that the next start is signed in.
    /// </summary>
    public Account Account { get; set; }

    internal static SettingsManager Load(string settingsFolderName)
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), settingsFolderName, "settings.json");
        var settings = File.Exists(path) ? JsonSerializer.Deserialize<SettingsManager>(File.ReadAllText(path)) : new SettingsManager();
        settings.path = path;
        return settings;
    }

    internal void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, JsonSerializer.Serialize(this));
    }
}
