/*
 * Checks both branches of BridgeSettings.Load. With settings.json deleted, it returns the defaults
 * and writes them indented, which gives the "AllowedOrigins": [] text. With a written file, it
 * reads the values back. The file is deleted at the end.
 */
using Xunit;

namespace QuavaRo.NfcBridge.Tests;

public class BridgeSettingsTests
{
    [Fact]
    public void LoadWritesTheDefaultsWhenMissingAndReadsTheFile()
    {
        string path = Path.Combine(BridgeSettings.AppDataDir, "settings.json");
        if (File.Exists(path))
            File.Delete(path);

        Assert.Empty(BridgeSettings.Load().AllowedOrigins);
        Assert.Contains("\"AllowedOrigins\": []", File.ReadAllText(path));

        File.WriteAllText(path, "{\"WebSocketPort\": 40001, \"AllowedOrigins\": [\"https://portal.example\"], \"AutoUpdateEnabled\": false}");
        try
        {
            BridgeSettings read = BridgeSettings.Load();
            Assert.Equal(40001, read.WebSocketPort);
            Assert.Equal(new[] { "https://portal.example" }, read.AllowedOrigins);
            Assert.False(read.AutoUpdateEnabled);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
