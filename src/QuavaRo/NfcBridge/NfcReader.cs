/*
 * Reports NFC card UIDs and reader presence through PC/SC. Start enumerates readers once and then
 * runs a watchdog that re-enumerates every five seconds. Whenever the ordered reader list changes,
 * the card monitor is torn down and, if any reader remains, rebuilt for the new list, and
 * ReaderStatusChanged reports whether one exists. On insertion the card is queried with GET DATA
 * and its UID is raised as hex through CardInserted; removals pass through CardRemoved.
 * Enumeration and UID reads share one PC/SC context, which is re-established after an enumeration
 * failure.
 */
using PCSC;
using PCSC.Monitoring;

namespace QuavaRo.NfcBridge;

/// <summary>
/// Wraps PC/SC: enumerates readers, watches card insert/remove events and
/// extracts the ISO 14443 UID via a PC/SC pseudo APDU. Readers plugged in later are picked up automatically.
/// </summary>
public sealed class NfcReader : IDisposable
{
    private ISCardContext? _context;
    private ISCardMonitor? _monitor;
    /// <summary>
    /// The last enumerated readers; the array is replaced whole under _lock and not changed in
    /// place.
    /// </summary>
    private string[] _readerNames = Array.Empty<string>();
    private readonly object _lock = new();
    /// <summary>
    /// Message from the last context or enumeration failure; cleared when a context is established.
    /// </summary>
    private string? _lastError;
    /// <summary>
    /// Volatile because the watchdog thread reads it after Dispose sets it.
    /// </summary>
    private volatile bool _disposed;

    public event Action<string>? CardInserted;
    public event Action? CardRemoved;
    public event Action<bool>? ReaderStatusChanged;

    public bool HasReader => _readerNames.Length > 0;
    public string? LastError => _lastError;

    /// <summary>Starts initial reader detection and a background watchdog for later (re)plug events.</summary>
    public void Start()
    {
        // The first refresh runs synchronously, so HasReader is settled when Start returns; if no
        // reader is found, no event fires, since the list equals the initial empty one.
        Refresh();
        _ = Task.Run(WatchdogAsync);
    }

    /// <summary>
    /// Reuses an existing context; on failure it records the message and returns false, and Refresh
    /// then treats the reader list as empty.
    /// </summary>
    private bool EnsureContext()
    {
        if (_context != null)
            return true;
        try
        {
            _context = ContextFactory.Instance.Establish(SCardScope.System);
            _lastError = null;
            return true;
        }
        catch (Exception ex)
        {
            _lastError = ex.Message;
            _context = null;
            return false;
        }
    }

    /// <summary>
    /// Re-enumerates PC/SC readers. Rebuilds the card monitor when the reader list has changed.
    /// </summary>
    private void Refresh()
    {
        string[] readers;
        if (!EnsureContext())
        {
            readers = Array.Empty<string>();
        }
        else
        {
            try
            {
                readers = _context!.GetReaders() ?? Array.Empty<string>();
            }
            catch (Exception ex)
            {
                _lastError = ex.Message;
                // A failed enumeration discards the context so the next Refresh establishes a new
                // one.
                try { _context?.Dispose(); } catch { /* ignore */ }
                _context = null;
                readers = Array.Empty<string>();
            }
        }

        lock (_lock)
        {
            // Order-sensitive, so the same readers in a different order also count as a change.
            // Example: unplugging the only reader gives an empty array, the monitor is disposed
            // and ReaderStatusChanged(false) fires.
            bool changed = !readers.SequenceEqual(_readerNames);
            _readerNames = readers;

            if (changed)
            {
                // The old monitor is stopped and disposed before a replacement is created, so only
                // one monitor watches the readers at a time.
                _monitor?.Cancel();
                _monitor?.Dispose();
                _monitor = null;

                if (readers.Length > 0)
                {
                    _monitor = MonitorFactory.Instance.Create(SCardScope.System);
                    _monitor.CardInserted += OnCardInserted;
                    _monitor.CardRemoved += (_, _) => CardRemoved?.Invoke();
                    _monitor.Start(readers);
                }

                // Raised only on a change and while _lock is held.
                ReaderStatusChanged?.Invoke(readers.Length > 0);
            }
        }
    }

    private async Task WatchdogAsync()
    {
        while (true)
        {
            // Five-second poll; the disposed check follows the delay, so Dispose is noticed at the
            // next wake-up.
            await Task.Delay(TimeSpan.FromSeconds(5));
            if (_disposed)
                return;
            try { Refresh(); } catch { /* keep watching */ }
        }
    }

    /// <summary>
    /// Runs on the monitor's event thread; a failed read or an empty UID raises nothing.
    /// </summary>
    private void OnCardInserted(object? sender, CardStatusEventArgs args)
    {
        try
        {
            string uid = ReadUid(args.ReaderName);
            if (!string.IsNullOrEmpty(uid))
                CardInserted?.Invoke(uid);
        }
        catch
        {
            // card vanished between event and read; ignore
        }
    }

    /// <summary>Reads the card UID with the standard GET DATA pseudo APDU.</summary>
    private string ReadUid(string readerName)
    {
        if (_context == null)
            return string.Empty;

        using ICardReader reader = _context.ConnectReader(readerName, SCardShareMode.Shared, SCardProtocol.Any);
        byte[] cmd = { 0xFF, 0xCA, 0x00, 0x00, 0x00 };
        byte[] response = new byte[64];
        // The protocol control structure must match the protocol negotiated on connect.
        nint ioSend = reader.Protocol == SCardProtocol.T1 ? SCardPCI.T1 : SCardPCI.T0;
        int received = reader.Transmit(ioSend, cmd, response);
        // The last two response bytes are the status word; fewer than two means no usable reply.
        if (received < 2)
            return string.Empty;

        byte sw1 = response[received - 2];
        byte sw2 = response[received - 1];
        // Only 90 00 is accepted; any other status yields an empty UID.
        if (sw1 != 0x90 || sw2 != 0x00)
            return string.Empty;

        int len = received - 2;
        if (len <= 0)
            return string.Empty;

        byte[] uid = new byte[len];
        // Example: 6 bytes received leave a 4-byte UID, and bytes 04 A1 B2 C3 come out as
        // "C3B2A104".
        Array.Copy(response, 0, uid, 0, len);
        // Hex string with the received byte order reversed
        Array.Reverse(uid);
        return Convert.ToHexString(uid);
    }

    public void Dispose()
    {
        // The flag is set first so the watchdog stops at its next wake-up; the monitor is stopped
        // before the context is disposed.
        _disposed = true;
        _monitor?.Cancel();
        _monitor?.Dispose();
        _context?.Dispose();
    }
}
