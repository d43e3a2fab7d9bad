using Microsoft.Win32;

namespace QuavaRo.NfcBridge;

/// <summary>
/// Windows autostart via HKCU Run registry key (no admin rights needed).
/// </summary>
internal static class Autostart
{
    /// <summary>
    /// The key is under HKCU, so it applies to the current user only.
    /// </summary>
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "QuavaRo.NfcBridge";

    public static bool IsEnabled
    {
        get
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
            string? value = key?.GetValue(ValueName) as string;
            // An empty string value counts as disabled.
            return value is not null && value.Length > 0;
        }
    }

    /// <summary>Current autostart command line, or null when not set.</summary>
    private static string? CurrentValue
    {
        get
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
            return key?.GetValue(ValueName) as string;
        }
    }

    public static void Enable(string exePath)
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        // The path is quoted so one containing spaces is read as a single program path at logon. A
        // missing Run key makes this a silent no-op.
        key?.SetValue(ValueName, $"\"{exePath}\"", RegistryValueKind.String);
    }

    /// <summary>
    /// Enables autostart or repairs the entry when it is missing or points to an older exe path.
    /// Returns true when the registry entry was written.
    /// </summary>
    public static bool EnsureEnabled(string exePath)
    {
        string wanted = $"\"{exePath}\"";
        // The comparison ignores case like Windows paths do. An identical entry is left untouched
        // and returns false.
        if (string.Equals(CurrentValue, wanted, StringComparison.OrdinalIgnoreCase))
            return false;

        Enable(exePath);
        return true;
    }

    public static void Disable()
    {
        using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
        // Nothing happens when the value or the key is missing.
        if (key?.GetValue(ValueName) != null)
            key.DeleteValue(ValueName, throwOnMissingValue: false);
    }

    public static void Toggle(string exePath)
    {
        // The state is read from the registry on each call; nothing is cached.
        if (IsEnabled)
            Disable();
        else
            Enable(exePath);
    }
}
