// Part of the stand-in for the NuGet package PCSC (see PCSC.cs): the card monitor over libpcsclite.
namespace PCSC.Monitoring;

public sealed class CardStatusEventArgs : EventArgs
{
    public CardStatusEventArgs(string readerName) => ReaderName = readerName;

    public string ReaderName { get; }
}

public interface ISCardMonitor : IDisposable
{
    event EventHandler<CardStatusEventArgs>? CardInserted;
    event EventHandler<CardStatusEventArgs>? CardRemoved;
    void Start(string[] readerNames);
    void Cancel();
}

public sealed class MonitorFactory
{
    public static MonitorFactory Instance { get; } = new();

    public ISCardMonitor Create(SCardScope scope) => new SCardMonitor(scope);
}

/// <summary>
/// Waits on SCardGetStatusChange in a thread of its own and raises CardInserted when a card comes to a
/// reader (also one that lies there at Start) and CardRemoved when it goes. Cancel ends the wait with SCardCancel.
/// </summary>
internal sealed class SCardMonitor : ISCardMonitor
{
    private const long StatePresent = 0x20, Timeout = 0x8010000A;
    private readonly SCardContext _context;
    private Thread? _thread;
    private volatile bool _cancelled;

    public event EventHandler<CardStatusEventArgs>? CardInserted;
    public event EventHandler<CardStatusEventArgs>? CardRemoved;

    internal SCardMonitor(SCardScope scope) => _context = new SCardContext(scope);

    public void Start(string[] readerNames)
    {
        ReaderState[] states = readerNames.Select(name => new ReaderState { Reader = name, Atr = new byte[33] }).ToArray();
        _thread = new Thread(() => Watch(states)) { IsBackground = true };
        _thread.Start();
    }

    private void Watch(ReaderState[] states)
    {
        while (!_cancelled)
        {
            long rc = Native.SCardGetStatusChange(_context.Handle, 1000, states, states.Length);
            if (rc == Timeout)
                continue;
            if (rc != 0)
                return;
            for (int i = 0; i < states.Length; i++)
            {
                bool was = (states[i].CurrentState & StatePresent) != 0, now = (states[i].EventState & StatePresent) != 0;
                states[i].CurrentState = states[i].EventState;
                if (now && !was)
                    CardInserted?.Invoke(this, new CardStatusEventArgs(states[i].Reader));
                else if (was && !now)
                    CardRemoved?.Invoke(this, new CardStatusEventArgs(states[i].Reader));
            }
        }
    }

    public void Cancel()
    {
        _cancelled = true;
        Native.SCardCancel(_context.Handle);
    }

    public void Dispose()
    {
        _thread?.Join();
        _context.Dispose();
    }
}
