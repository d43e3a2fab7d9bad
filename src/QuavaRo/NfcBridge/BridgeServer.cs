/*
 * Serves NFC events to browser pages over local WebSockets. Start opens an HttpListener on the
 * configured port and runs an accept loop. That loop rejects non-WebSocket requests with 400 and
 * origins outside the allowed list with 403, and hands each accepted socket to its own handler
 * task. A handler keeps its socket in the shared client list until the connection ends. The
 * Broadcast methods serialize a small typed JSON message and send it to a snapshot of that list.
 * Dispose cancels the loops, stops the listener and disposes the open sockets.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace QuavaRo.NfcBridge;

/// <summary>
/// WebSocket server offering NFC events to the Portal. Only origins listed in the settings
/// (Allowed Portal URLs) may connect, so the local port is not usable by foreign web pages.
/// </summary>
public sealed class BridgeServer : IDisposable
{
    private readonly BridgeSettings _settings;
    private readonly HttpListener _listener;
    private readonly string _version;
    /// <summary>
    /// Live sockets; every access goes through _clientsLock because handlers, broadcasts and
    /// Dispose can run concurrently.
    /// </summary>
    private readonly List<WebSocket> _clients = new();
    private readonly object _clientsLock = new();
    /// <summary>
    /// A single gate for all clients, so sends to different sockets are serialized too, not only
    /// sends to the same socket.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    /// <summary>
    /// Null until Start; its token ends the accept loop and every receive loop.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>Fires whenever a Portal tab connects or disconnects.</summary>
    public event Action<int>? ClientCountChanged;

    public int ClientCount
    {
        get { lock (_clientsLock) return _clients.Count; }
    }

    public BridgeServer(BridgeSettings settings, string version)
    {
        _settings = settings;
        _version = version;
        _listener = new HttpListener();
        // Both host spellings are registered so a page connecting through either name matches a
        // prefix.
        _listener.Prefixes.Add($"http://127.0.0.1:{settings.WebSocketPort}/");
        _listener.Prefixes.Add($"http://localhost:{settings.WebSocketPort}/");
    }

    public void Start()
    {
        _cts = new CancellationTokenSource();
        _listener.Start();
        // Not awaited: the accept loop runs on until cancelled or until the listener fails or is
        // stopped.
        _ = AcceptLoopAsync(_cts.Token);
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (HttpListenerException)
            {
                // A listener failure, such as the one caused by Stop in Dispose, ends the loop.
                break;
            }

            if (!context.Request.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                context.Response.Close();
                continue;
            }

            string? origin = context.Request.Headers["Origin"];
            // The Origin header must be present and contained in AllowedOrigins; a request that
            // sends no Origin is refused as well.
            if (string.IsNullOrEmpty(origin) || !_settings.AllowedOrigins.Contains(origin))
            {
                context.Response.StatusCode = 403;
                context.Response.Close();
                continue;
            }

            // Not awaited, so a long-lived client never holds up the next accept.
            _ = HandleWebSocketAsync(context, ct);
        }
    }

    private async Task HandleWebSocketAsync(HttpListenerContext context, CancellationToken ct)
    {
        WebSocket ws;
        try
        {
            // A failed handshake closes the HTTP response, and the socket never enters the client
            // list.
            HttpListenerWebSocketContext wsContext = await context.AcceptWebSocketAsync(null);
            ws = wsContext.WebSocket;
        }
        catch
        {
            context.Response.Close();
            return;
        }

        lock (_clientsLock) _clients.Add(ws);
        // Raised outside the lock, so a handler can read ClientCount without blocking on it.
        ClientCountChanged?.Invoke(ClientCount);
        try
        {
            // Each new client first receives a hello message carrying the version passed to the
            // constructor.
            await SendAsync(ws, new { type = "hello", version = _version });

            // Incoming frames are read only to notice a close; their contents are discarded and
            // the 1024-byte buffer is reused.
            byte[] buffer = new byte[1024];
            while (ws.State == WebSocketState.Open && !ct.IsCancellationRequested)
            {
                WebSocketReceiveResult result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", ct);
                    break;
                }
            }
        }
        catch
        {
            // connection dropped; cleanup below
        }
        finally
        {
            // Runs after a normal close, a dropped connection or cancellation, so a dead socket
            // does not stay in the list or the count.
            lock (_clientsLock) _clients.Remove(ws);
            ClientCountChanged?.Invoke(ClientCount);
            ws.Dispose();
        }
    }

    public Task BroadcastReaderStatusAsync(bool connected) =>
        BroadcastAsync(new { type = "reader-status", connected });

    public Task BroadcastCardInsertedAsync(string uid) =>
        BroadcastAsync(new { type = "card-inserted", uid });

    public Task BroadcastCardRemovedAsync() =>
        BroadcastAsync(new { type = "card-removed" });

    private async Task BroadcastAsync(object payload)
    {
        WebSocket[] targets;
        // The snapshot keeps the lock from being held across awaits and lets clients join or leave
        // during a broadcast.
        lock (_clientsLock) targets = _clients.ToArray();
        foreach (WebSocket ws in targets)
        {
            try
            {
                // Clients are served one after another; a failing client is skipped without
                // affecting the rest.
                await SendAsync(ws, payload);
            }
            catch
            {
                // client may have closed mid-send; ignore
            }
        }
    }

    /// <summary>Sends one at a time, as a WebSocket allows only one outstanding send.</summary>
    private async Task SendAsync(WebSocket ws, object payload)
    {
        // Closing or closed sockets are skipped silently.
        if (ws.State != WebSocketState.Open)
            return;
        string json = JsonSerializer.Serialize(payload);
        byte[] data = Encoding.UTF8.GetBytes(json);
        await _sendLock.WaitAsync();
        try
        {
            // With CancellationToken.None, a send that has started is not cut short by the
            // cancellation in Dispose.
            await ws.SendAsync(new ArraySegment<byte>(data), WebSocketMessageType.Text, endOfMessage: true, CancellationToken.None);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    public void Dispose()
    {
        // Cancelling first lets the receive loops end; stopping the listener then ends the accept
        // loop.
        _cts?.Cancel();
        try { _listener.Stop(); } catch { /* ignore */ }
        _listener.Close();
        WebSocket[] clients;
        lock (_clientsLock) clients = _clients.ToArray();
        // Sockets are disposed from a snapshot; their handler tasks still run their own finally
        // blocks.
        foreach (WebSocket ws in clients)
            ws.Dispose();
    }
}
