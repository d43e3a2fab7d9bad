#if NET
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Xunit;

namespace QuavaRo.NfcBridge.Tests;

public class BridgeServerTests
{
    private const string Portal = "https://portal.example";
    private static readonly Uri Url = new("ws://127.0.0.1:47391/");

    private static BridgeServer StartServer()
    {
        BridgeServer server = new(new BridgeSettings { WebSocketPort = 47391, AllowedOrigins = { Portal } }, "1.0.0");
        server.Start();
        return server;
    }

    private static async Task<string> ReceiveAsync(WebSocket ws)
    {
        byte[] buffer = new byte[1024];
        WebSocketReceiveResult result = await ws.ReceiveAsync(buffer, new CancellationTokenSource(5000).Token);
        return Encoding.UTF8.GetString(buffer, 0, result.Count);
    }

    [Fact]
    public async Task AllowedPortalGetsHelloThenTheCardUid()
    {
        using BridgeServer server = StartServer();
        using ClientWebSocket ws = new();
        ws.Options.SetRequestHeader("Origin", Portal);
        await ws.ConnectAsync(Url, default);

        Assert.Equal("{\"type\":\"hello\",\"version\":\"1.0.0\"}", await ReceiveAsync(ws));
        await server.BroadcastCardInsertedAsync("C3B2A104");
        Assert.Equal("{\"type\":\"card-inserted\",\"uid\":\"C3B2A104\"}", await ReceiveAsync(ws));
    }

    [Fact]
    public async Task OtherOriginsAndPlainRequestsAreRefused()
    {
        using BridgeServer server = StartServer();
        using ClientWebSocket ws = new();
        ws.Options.CollectHttpResponseDetails = true;
        ws.Options.SetRequestHeader("Origin", "https://other.example");
        await Assert.ThrowsAsync<WebSocketException>(() => ws.ConnectAsync(Url, default));
        Assert.Equal(HttpStatusCode.Forbidden, ws.HttpStatusCode);

        using HttpClient http = new();
        Assert.Equal(HttpStatusCode.BadRequest, (await http.GetAsync("http://127.0.0.1:47391/")).StatusCode);
    }
}
#endif
