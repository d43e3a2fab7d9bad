// Stand-in for a physical NFC card: a virtual card for vsmartcard's vpcd reader in pcscd. It stays on the
// reader until it ends and answers GET DATA (FF CA 00 00 00) with the UID given on the command line.
// Usage: VirtualCard UID-HEX [vpcd-port]
using System.Net.Sockets;

byte[] uid = Convert.FromHexString(args[0]);
int port = args.Length > 1 ? int.Parse(args[1]) : 35963;
byte[] atr = { 0x3B, 0x80, 0x80, 0x01, 0x01 }; // ISO 14443-4 card without historical bytes

using TcpClient client = new("127.0.0.1", port);
NetworkStream stream = client.GetStream();
byte[] header = new byte[2];
while (stream.ReadAtLeast(header, 2, throwOnEndOfStream: false) == 2)
{
    byte[] message = new byte[header[0] << 8 | header[1]];
    stream.ReadExactly(message);
    byte[]? answer = message.Length == 1
        ? message[0] == 4 ? atr : null // 0 power off, 1 power on, 2 reset: no answer
        : message.AsSpan(0, 4).SequenceEqual(new byte[] { 0xFF, 0xCA, 0x00, 0x00 }) ? [.. uid, 0x90, 0x00] : [0x6D, 0x00];
    if (answer is null)
        continue;
    stream.Write([(byte)(answer.Length >> 8), (byte)answer.Length]);
    stream.Write(answer);
}
