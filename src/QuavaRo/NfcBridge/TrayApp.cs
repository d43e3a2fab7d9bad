/*
 * Runs the bridge as a WinForms tray context. The constructor loads the settings, builds the menu
 * and the icon, and connects the reader's events to the log and to WebSocket broadcasts. It then
 * starts the server and the reader, writes the autostart entry and starts an update check in the
 * background. Status text changes go through UpdateStatus, which posts them to the captured UI
 * context. Exiting the thread, from the menu or after a downloaded update, disposes the reader,
 * the server and the icon.
 */
namespace QuavaRo.NfcBridge;

/// <summary>
/// The tray program: wires settings, WebSocket server, NFC reader, autostart and auto-update,
/// and shows the reader and Portal connection status in the tray icon and its menu.
/// </summary>
public sealed class TrayApp : ApplicationContext
{
    private readonly NfcReader _reader = new();
    private readonly BridgeServer _server;
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _readerItem = new() { Enabled = false };
    private readonly ToolStripMenuItem _clientsItem = new() { Enabled = false };
    private readonly ToolStripMenuItem _autostartItem = new("Autostart");
    private readonly SynchronizationContext _ui;
    private readonly string _exePath = Application.ExecutablePath;

    public TrayApp()
    {
        Log.Init();
        BridgeSettings settings = BridgeSettings.Load();
        string version = typeof(TrayApp).Assembly.GetName().Version!.ToString(3);
        Log.Info($"NFC Bridge {version} started, port {settings.WebSocketPort}");

        ContextMenuStrip menu = new();
        // This is read after the menu strip is created, because creating the first control
        // installs the WinForms context on this thread. The fallback only covers a thread where no
        // context is current.
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        _autostartItem.Click += (_, _) =>
        {
            Autostart.Toggle(_exePath);
            _autostartItem.Checked = Autostart.IsEnabled;
        };
        menu.Items.AddRange(new ToolStripItem[]
        {
            _readerItem, _clientsItem, new ToolStripSeparator(), _autostartItem,
            new ToolStripMenuItem("Beenden", null, (_, _) => ExitThread())
        });
        _icon = new NotifyIcon { Icon = SystemIcons.Application, ContextMenuStrip = menu, Visible = true };

        _server = new BridgeServer(settings, version);
        _server.ClientCountChanged += count =>
        {
            Log.Info($"Portal clients: {count}");
            UpdateStatus();
        };
        _reader.ReaderStatusChanged += connected =>
        {
            Log.Info(connected ? "Reader connected" : $"No reader: {_reader.LastError}");
            // The task is discarded so that the handler does not wait on the clients' sockets.
            _ = _server.BroadcastReaderStatusAsync(connected);
            UpdateStatus();
        };
        _reader.CardInserted += uid =>
        {
            Log.Info($"Card inserted: {uid}");
            _ = _server.BroadcastCardInsertedAsync(uid);
        };
        _reader.CardRemoved += () =>
        {
            Log.Info("Card removed");
            _ = _server.BroadcastCardRemovedAsync();
        };
        // All handlers are attached before either Start, so events raised while starting, such as
        // the first reader status, reach the log, the tabs and the menu.
        _server.Start();
        _reader.Start();

        if (Autostart.EnsureEnabled(_exePath))
            Log.Info($"Autostart entry written for {_exePath}");
        _autostartItem.Checked = Autostart.IsEnabled;
        UpdateStatus();
        // The check is not awaited, so the constructor returns at once. A successful update later
        // ends the program through UpdateAsync.
        _ = UpdateAsync(new AutoUpdater(settings, version));
    }

    private async Task UpdateAsync(AutoUpdater updater)
    {
        // A false result, for example when updating is disabled, no URL is set or the hash does
        // not match, leaves the bridge running.
        if (!await updater.CheckAndApplyAsync())
            return;
        Log.Info("Update downloaded, exiting for the updater script");
        ExitThread();
    }

    /// <summary>
    /// The reader and server state is read when the posted callback runs, not when UpdateStatus is
    /// called.
    /// </summary>
    private void UpdateStatus() => _ui.Post(_ =>
    {
        _readerItem.Text = _reader.HasReader ? "Leser bereit"
            : _reader.LastError is null ? "Kein Leser gefunden" : $"Kein Leser: {_reader.LastError}";
        _clientsItem.Text = $"Portal-Tabs verbunden: {_server.ClientCount}";
        _icon.Text = $"CYVETO NFC Bridge - {(_reader.HasReader ? "Leser bereit" : "kein Leser")}, {_server.ClientCount} Tab(s)";
    }, null);

    protected override void ExitThreadCore()
    {
        _reader.Dispose();
        _server.Dispose();
        _icon.Dispose();
        // The base call raises ThreadExit, which ends the message loop.
        base.ExitThreadCore();
    }
}
