#if NETFRAMEWORK
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace QuavaRo.NfcBridge.Tests;

/// <summary>The start under Mono; needs a display (xvfb-run), the HKCU Run key and pcscd with vpcd.</summary>
public class TrayAppTests
{
    [Fact]
    public async Task StartListensOnTheSettingsPortAndWritesTheRunEntry()
    {
        Autostart.Disable();
        TrayApp app = new();
        try
        {
            using HttpClient http = new();
            Task<HttpResponseMessage> get = http.GetAsync($"http://127.0.0.1:{BridgeSettings.Load().WebSocketPort}/");
            // the server's accept loop goes on in the UI thread's messages, which Application.Run pumps in the program
            Helpers.WaitFor(() => { Application.DoEvents(); return get.IsCompleted; }, "answer");
            Assert.Equal(HttpStatusCode.BadRequest, (await get).StatusCode);
            using RegistryKey run = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run")!;
            Assert.Equal($"\"{Application.ExecutablePath}\"", run.GetValue("QuavaRo.NfcBridge"));
        }
        finally
        {
            app.ExitThread();
        }
    }

    [Fact]
    public void AutostartMenuTurnsTheEntryOffAndOn()
    {
        TrayApp app = new();
        try
        {
            var item = (ToolStripMenuItem)typeof(TrayApp).GetField("_autostartItem", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(app);
            item.PerformClick();
            Assert.False(Autostart.IsEnabled);
            Assert.False(item.Checked);
            item.PerformClick();
            Assert.True(Autostart.IsEnabled);
            Assert.True(item.Checked);
        }
        finally
        {
            app.ExitThread();
        }
    }

    [Fact]
    public void InsertedCardIsHandedOnAndLogged()
    {
        TrayApp app = new();
        Process card = Helpers.StartCard("04A1B2C3");
        try
        {
            string log = Path.Combine(Log.Dir, $"bridge-{DateTime.Now:yyyyMMdd}.log");
            Helpers.WaitFor(() => File.ReadAllText(log).Contains("Card inserted: C3B2A104"), "card in the log");
        }
        finally
        {
            card.Kill();
            app.ExitThread();
        }
    }
}
#endif
