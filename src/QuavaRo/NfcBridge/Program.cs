/*
 * Entry point that allows a single instance: a named mutex detects a running one and shows a
 * notice, otherwise WinForms is configured and the tray application runs until its message loop
 * ends.
 */
namespace QuavaRo.NfcBridge;

static class Program
{
    [STAThread]
    static void Main()
    {
        using Mutex gate = new(initiallyOwned: true, "QuavaRo.NfcBridge.SingleInstance", out bool createdNew);
        // createdNew is false when another process already created the named mutex; the using
        // keeps it held until Application.Run returns.
        if (!createdNew)
        {
            MessageBox.Show(
                "Die CYVETO NFC Bridge laeuft bereits (siehe Tray-Icon).",
                "CYVETO NFC Bridge",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
            return;
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new TrayApp());
    }
}
