using System.IO;
using System.Text;

namespace QuavaRo.NfcBridge;

/// <summary>
/// Simple daily log file in the "logs" folder of the bridge's app data directory. Files older than 14 days are cleaned up at start.
/// </summary>
public static class Log
{
    private const int RetentionDays = 14;
    private static readonly object Gate = new();
    private static string? _dir;

    /// <summary>
    /// The path is resolved lazily on first use; BridgeSettings.AppDataDir is read only once.
    /// </summary>
    public static string Dir => _dir ??= Path.Combine(BridgeSettings.AppDataDir, "logs");

    public static void Init()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            CleanupOld();
        }
        catch
        {
            // logging must never break the bridge
        }
    }

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);
    public static void Error(string message) => Write("ERROR", message);
    /// <summary>
    /// ex's ToString adds the stack trace and inner exceptions.
    /// </summary>
    public static void Error(string message, Exception ex) => Write("ERROR", $"{message}: {ex}");

    private static void Write(string level, string message)
    {
        try
        {
            DateTime now = DateTime.Now;
            // Local time is used for both the timestamp and the file name, giving one file per
            // local calendar day.
            string line = $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {message}{Environment.NewLine}";
            string path = Path.Combine(Dir, $"bridge-{now:yyyyMMdd}.log");
            // Serializes appends from concurrent threads within this process.
            lock (Gate)
            {
                // The folder is recreated on every write in case it was deleted while running.
                Directory.CreateDirectory(Dir);
                File.AppendAllText(path, line, Encoding.UTF8);
            }
        }
        catch
        {
            // logging must never break the bridge
        }
    }

    private static void CleanupOld()
    {
        try
        {
            // Age is judged by last write time, not the date in the name. A file last written 15
            // days ago is deleted.
            DateTime cutoff = DateTime.Now.AddDays(-RetentionDays);
            foreach (string file in Directory.GetFiles(Dir, "bridge-*.log"))
            {
                try
                {
                    if (File.GetLastWriteTime(file) < cutoff)
                        File.Delete(file);
                }
                catch
                {
                    // ignore per-file errors
                }
            }
        }
        catch
        {
            // ignore
        }
    }
}
