/*
 * Self-updates the running executable. CheckAndApplyAsync reads a JSON descriptor from the
 * configured URL and compares its version with the one given to the constructor. When it is newer,
 * it downloads the binary beside the current executable and checks the SHA-256 hash. On a match it
 * writes a batch script that waits, moves the download over the executable, restarts it and
 * deletes itself, then starts that script and returns true. Every failure, including network and
 * file errors, yields false rather than an exception.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace QuavaRo.NfcBridge;

/// <summary>
/// Checks an update descriptor URL and replaces the EXE via an updater script when a new version is available.
/// </summary>
public sealed class AutoUpdater
{
    private readonly BridgeSettings _settings;
    private readonly string _currentVersion;

    public AutoUpdater(BridgeSettings settings, string currentVersion)
    {
        _settings = settings;
        _currentVersion = currentVersion;
    }

    /// <summary>
    /// Fetches the update descriptor. When a newer version exists, downloads the new EXE next to the
    /// current one and, when its SHA-256 matches the descriptor's, starts an updater script that swaps the files
    /// and relaunches the bridge.
    /// </summary>
    public async Task<bool> CheckAndApplyAsync()
    {
        // Disabled updates or an empty descriptor URL stop here before any network call.
        if (!_settings.AutoUpdateEnabled || string.IsNullOrEmpty(_settings.AutoUpdateUrl))
            return false;

        try
        {
            using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(10) };
            // One client with a 10-second timeout serves both the descriptor and the binary
            // download; a timeout or malformed JSON ends in the catch below.
            UpdateInfo? info = await http.GetFromJsonAsync<UpdateInfo>(_settings.AutoUpdateUrl);
            // A descriptor lacking a version, download URL or hash counts as no update, so no
            // download is attempted without a hash to check.
            if (info is null || string.IsNullOrEmpty(info.Version) || string.IsNullOrEmpty(info.DownloadUrl) || string.IsNullOrEmpty(info.Sha256))
                return false;

            if (!IsNewer(info.Version, _currentVersion))
                return false;

            // The running module's path is both the replacement target and the folder that
            // receives the download and the script.
            string? exePath = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exePath))
                return false;

            // Keeps only letters, digits, '.', '-' and '_' so the version cannot steer the file
            // name; for example "2.0/../x" becomes "2.0..x".
            string safeVersion = string.Concat(info.Version.Where(ch => char.IsLetterOrDigit(ch) || ch == '.' || ch == '-' || ch == '_'));
            string tempPath = Path.Combine(Path.GetDirectoryName(exePath)!, $"update_{safeVersion}.exe");
            byte[] data = await http.GetByteArrayAsync(info.DownloadUrl);
            await File.WriteAllBytesAsync(tempPath, data);

            using SHA256 sha = SHA256.Create();
            // The hash is taken over the downloaded bytes held in memory; ToHexString produces
            // uppercase, hence the case-insensitive compare.
            string actual = Convert.ToHexString(sha.ComputeHash(data));
            if (!actual.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(tempPath);
                return false;
            }

            // The 2-second wait gives this process time to exit so move /Y can overwrite the
            // executable; %~f0 expands to the script's own full path, so the last line removes the
            // script.
            string batPath = Path.Combine(Path.GetDirectoryName(exePath)!, "update.bat");
            string script = string.Join("\r\n",
                "@echo off",
                "timeout /t 2 /nobreak >nul",
                $"move /Y \"{tempPath}\" \"{exePath}\"",
                $"start \"\" \"{exePath}\"",
                "del \"%~f0\"");
            await File.WriteAllTextAsync(batPath, script);

            // Started without a window or shell execution; true only means the script was
            // launched, the file swap happens later inside the script.
            Process.Start(new ProcessStartInfo
            {
                FileName = batPath,
                CreateNoWindow = true,
                UseShellExecute = false
            });
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Compares as System.Version when both strings parse, so "1.10.0" beats "1.9.0"; otherwise
    /// ordinal order applies, where "1.10-beta" against "1.9" compares '1' with '9' and yields
    /// false.
    /// </summary>
    private static bool IsNewer(string remote, string current)
    {
        if (Version.TryParse(remote, out Version? rv) && Version.TryParse(current, out Version? cv))
            return rv > cv;
        return string.CompareOrdinal(remote, current) > 0;
    }

    /// <summary>
    /// JSON shape of the update descriptor, bound through the lowercase keys given in the
    /// attributes.
    /// </summary>
    public sealed class UpdateInfo
    {
        [JsonPropertyName("version")]
        public string Version { get; set; } = "";

        [JsonPropertyName("downloadUrl")]
        public string DownloadUrl { get; set; } = "";

        [JsonPropertyName("sha256")]
        public string? Sha256 { get; set; }
    }
}
