using System.IO;
using System.Text.Json;

namespace QuavaRo.NfcBridge;

/// <summary>
/// Bridge settings, kept as settings.json in the bridge's app data directory so that a user can edit them.
/// </summary>
public sealed class BridgeSettings
{
    public static string AppDataDir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuavaRo", "NfcBridge");

    public int WebSocketPort { get; set; } = 47321;
    public List<string> AllowedOrigins { get; set; } = new();
    public bool AutoUpdateEnabled { get; set; } = true;
    public string AutoUpdateUrl { get; set; } = "";

    /// <summary>Reads settings.json; where it is missing, writes the defaults there.</summary>
    public static BridgeSettings Load()
    {
        string path = Path.Combine(AppDataDir, "settings.json");
        if (File.Exists(path))
            return JsonSerializer.Deserialize<BridgeSettings>(File.ReadAllText(path)) ?? new BridgeSettings();

        BridgeSettings defaults = new();
        Directory.CreateDirectory(AppDataDir);
        File.WriteAllText(path, JsonSerializer.Serialize(defaults, new JsonSerializerOptions { WriteIndented = true }));
        return defaults;
    }
}
