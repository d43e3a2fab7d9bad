using System.Diagnostics;
using Xunit;

// The tests share the settings file, the logs, the ports, pcscd and its reader.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuavaRo.NfcBridge.Tests;

internal static class Helpers
{
    /// <summary>Puts the stand-in card (stubs/VirtualCard) on vpcd's reader; killing the process takes it off.</summary>
    public static Process StartCard(string uid)
    {
        // tests/bin/<Configuration>/<tfm>/ beside stubs/VirtualCard/bin/<Configuration>/net10.0/
        DirectoryInfo dir = new(AppContext.BaseDirectory);
        string root = dir.Parent!.Parent!.Parent!.Parent!.FullName;
        string card = Path.Combine(root, "stubs", "VirtualCard", "bin", dir.Parent.Name, "net10.0", "VirtualCard.dll");
        return Process.Start(new ProcessStartInfo("dotnet", $"\"{card}\" {uid}") { UseShellExecute = false })!;
    }

    public static void WaitFor(Func<bool> condition, string what)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.Elapsed > TimeSpan.FromSeconds(20))
                throw new TimeoutException(what);
            Thread.Sleep(100);
        }
    }
}
