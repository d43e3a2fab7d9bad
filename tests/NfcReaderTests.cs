#if NET
using System.Diagnostics;
using Xunit;

namespace QuavaRo.NfcBridge.Tests;

/// <summary>Needs pcscd with vsmartcard-vpcd running, as .ci/run starts it.</summary>
public class NfcReaderTests
{
    [Fact]
    public void CardOnTheReaderGivesItsUidAndLeaving()
    {
        using NfcReader reader = new();
        string? uid = null;
        bool removed = false;
        reader.CardInserted += inserted => uid = inserted;
        reader.CardRemoved += () => removed = true;
        reader.Start();
        Assert.True(reader.HasReader);

        Process card = Helpers.StartCard("04A1B2C3");
        try
        {
            Helpers.WaitFor(() => uid is not null, "card inserted");
            Assert.Equal("C3B2A104", uid);
        }
        finally
        {
            card.Kill();
        }
        Helpers.WaitFor(() => removed, "card removed");
    }

    [Fact]
    public void ReaderGoesWithPcscdAndComesBackWithIt()
    {
        using NfcReader reader = new();
        List<bool> status = new();
        reader.ReaderStatusChanged += status.Add;
        reader.Start();

        Process.Start("pkill", "-x pcscd")!.WaitForExit();
        Helpers.WaitFor(() => status.Contains(false), "reader gone");
        Process.Start("pcscd")!.WaitForExit(); // without -f it goes to the background
        Helpers.WaitFor(() => status.Count == 3, "reader back");
        Assert.Equal(new[] { true, false, true }, status);
    }
}
#endif
