// Stand-in for the NuGet package PCSC, which is not served here: only the members that NfcReader calls,
// doing the real work over Debian's libpcsclite.so.1 (pcscd). On 64-bit Linux pcsclite's DWORD and LONG
// are pointer-sized, so they are nint here.
using System.Runtime.InteropServices;
using System.Text;

namespace PCSC;

public enum SCardScope { User = 0, Terminal = 1, System = 2 }

public enum SCardShareMode { Exclusive = 1, Shared = 2, Direct = 3 }

[Flags]
public enum SCardProtocol { Unset = 0, T0 = 1, T1 = 2, Raw = 4, Any = T0 | T1 }

public interface ISCardContext : IDisposable
{
    string[] GetReaders();
    ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocols);
}

public interface ICardReader : IDisposable
{
    SCardProtocol Protocol { get; }
    int Transmit(nint sendPci, byte[] sendBuffer, byte[] receiveBuffer);
}

public sealed class ContextFactory
{
    public static ContextFactory Instance { get; } = new();

    public ISCardContext Establish(SCardScope scope) => new SCardContext(scope);
}

/// <summary>Protocol control information (pcsclite's SCARD_IO_REQUEST) for T=0 and T=1.</summary>
public static class SCardPCI
{
    public static nint T0 { get; } = Pci(SCardProtocol.T0);
    public static nint T1 { get; } = Pci(SCardProtocol.T1);

    private static nint Pci(SCardProtocol protocol)
    {
        nint pci = Marshal.AllocHGlobal(2 * IntPtr.Size);
        Marshal.WriteIntPtr(pci, (nint)protocol);
        Marshal.WriteIntPtr(pci, IntPtr.Size, (nint)(2 * IntPtr.Size));
        return pci;
    }
}

internal sealed class SCardContext : ISCardContext
{
    internal readonly nint Handle;

    internal SCardContext(SCardScope scope) => Native.Check(Native.SCardEstablishContext((nint)scope, 0, 0, out Handle));

    public string[] GetReaders()
    {
        nint length = 0;
        Native.Check(Native.SCardListReaders(Handle, null, null, ref length));
        byte[] names = new byte[length];
        Native.Check(Native.SCardListReaders(Handle, null, names, ref length));
        return Encoding.UTF8.GetString(names, 0, (int)length).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
    }

    public ICardReader ConnectReader(string readerName, SCardShareMode mode, SCardProtocol preferredProtocols)
    {
        Native.Check(Native.SCardConnect(Handle, readerName, (nint)mode, (nint)preferredProtocols, out nint card, out nint active));
        return new CardReader(card, (SCardProtocol)(int)active);
    }

    public void Dispose() => Native.SCardReleaseContext(Handle);
}

internal sealed class CardReader : ICardReader
{
    private readonly nint _card;

    internal CardReader(nint card, SCardProtocol protocol)
    {
        _card = card;
        Protocol = protocol;
    }

    public SCardProtocol Protocol { get; }

    public int Transmit(nint sendPci, byte[] sendBuffer, byte[] receiveBuffer)
    {
        nint received = receiveBuffer.Length;
        Native.Check(Native.SCardTransmit(_card, sendPci, sendBuffer, sendBuffer.Length, 0, receiveBuffer, ref received));
        return (int)received;
    }

    public void Dispose() => Native.SCardDisconnect(_card, 0); // SCARD_LEAVE_CARD
}

/// <summary>pcsclite's SCARD_READERSTATE.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct ReaderState
{
    [MarshalAs(UnmanagedType.LPStr)] public string Reader;
    public nint UserData, CurrentState, EventState, AtrLength;
    [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)] public byte[] Atr;
}

internal static class Native
{
    private const string Lib = "libpcsclite.so.1";

    [DllImport(Lib)] internal static extern nint SCardEstablishContext(nint scope, nint reserved1, nint reserved2, out nint context);
    [DllImport(Lib)] internal static extern nint SCardReleaseContext(nint context);
    [DllImport(Lib)] internal static extern nint SCardListReaders(nint context, string? groups, byte[]? readers, ref nint length);
    [DllImport(Lib)] internal static extern nint SCardConnect(nint context, string reader, nint shareMode, nint protocols, out nint card, out nint activeProtocol);
    [DllImport(Lib)] internal static extern nint SCardDisconnect(nint card, nint disposition);
    [DllImport(Lib)] internal static extern nint SCardTransmit(nint card, nint sendPci, byte[] send, nint sendLength, nint recvPci, byte[] recv, ref nint recvLength);
    [DllImport(Lib)] internal static extern nint SCardGetStatusChange(nint context, nint timeout, [In, Out] ReaderState[] states, nint count);
    [DllImport(Lib)] internal static extern nint SCardCancel(nint context);
    [DllImport(Lib)] private static extern nint pcsc_stringify_error(nint error);

    /// <summary>Throws with pcsclite's error text when a call did not succeed.</summary>
    internal static void Check(nint rc)
    {
        // In this stub any failure throws InvalidOperationException with pcsclite's text. The PCSC
        // package throws its own PCSCException types instead.
        if (rc != 0)
            throw new InvalidOperationException(Marshal.PtrToStringAnsi(pcsc_stringify_error(rc)));
    }
}
