// Stand-in for the Fleck WebSocket server library, which NuGet does not serve here. It holds only
// the members MainWindow calls and hands the protocol work to HttpListener's own WebSocket support.
using System.Net;
using System.Net.WebSockets;
using System.Text;

namespace Fleck;

public interface IWebSocketConnection
{
    Action OnOpen { get; set; }
    Action OnClose { get; set; }
    Action<string> OnMessage { get; set; }
    Task Send(string message);
}

public class WebSocketServer : IDisposable
{
    private readonly HttpListener _listener = new();

    /// <summary>location is ws://host:port; the listener takes the same host and port.</summary>
    public WebSocketServer(string location)
    {
        var uri = new Uri(location);
        _listener.Prefixes.Add($"http://{uri.Host}:{uri.Port}/");
    }

    /// <summary>config is called once for every new connection, before its OnOpen.</summary>
    public void Start(Action<IWebSocketConnection> config)
    {
        _listener.Start();
        _ = AcceptLoop(config);
    }

    private async Task AcceptLoop(Action<IWebSocketConnection> config)
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception ex) when (ex is HttpListenerException or ObjectDisposedException) { return; }

            if (!context.Request.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                context.Response.Close();
                continue;
            }

            var connection = new WebSocketConnection();
            config(connection);
            _ = connection.Run(context);
        }
    }

    public void Dispose() => _listener.Close();
}

internal sealed class WebSocketConnection : IWebSocketConnection
{
    private WebSocket? _socket;
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    public Action OnOpen { get; set; } = () => { };
    public Action OnClose { get; set; } = () => { };
    public Action<string> OnMessage { get; set; } = _ => { };

    internal async Task Run(HttpListenerContext context)
    {
        try { _socket = (await context.AcceptWebSocketAsync(null)).WebSocket; }
        catch (WebSocketException) { return; }

        OnOpen();
        var buffer = new byte[4096];
        var message = new MemoryStream();
        try
        {
            while (_socket.State == WebSocketState.Open)
            {
                var result = await _socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    break;
                }

                // A message may come in several frames; it is handed on only when whole.
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                if (result.MessageType == WebSocketMessageType.Text)
                    OnMessage(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                message.SetLength(0);
            }
        }
        catch (WebSocketException) { }
        finally
        {
            OnClose();
            _socket.Dispose();
        }
    }

    /// <summary>A message to a connection that is not open is dropped.</summary>
    public async Task Send(string message)
    {
        await _sendLock.WaitAsync();
        try
        {
            if (_socket is { State: WebSocketState.Open })
                await _socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        catch (WebSocketException) { }
        finally { _sendLock.Release(); }
    }
}
