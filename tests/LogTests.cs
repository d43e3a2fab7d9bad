/*
 * Checks that Log.Init deletes logs last written 15 days ago and keeps those written 13 days ago.
 * Both names carry the same old year, so the names alone cannot decide which file goes.
 */
using Xunit;

namespace QuavaRo.NfcBridge.Tests;

public class LogTests
{
    [Fact]
    public void InitRemovesLogsOlderThan14Days()
    {
        Directory.CreateDirectory(Log.Dir);
        string old = Path.Combine(Log.Dir, "bridge-20000101.log"), recent = Path.Combine(Log.Dir, "bridge-20000102.log");
        File.WriteAllText(old, "");
        File.WriteAllText(recent, "");
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-15));
        File.SetLastWriteTime(recent, DateTime.Now.AddDays(-13));

        Log.Init();

        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
        File.Delete(recent);
    }
}
