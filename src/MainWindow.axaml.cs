/*
 * Runs a loopback WebSocket server on port 6075 that queues incoming "sign" events carrying a hash
 * and lets the user sign the oldest one in a modal SignDialog, sending the outcome back as a
 * "sign-result" event to the socket that asked. Fleck callbacks run off the UI thread, so changes
 * to the connection set, the request queue and the list control are posted to the dispatcher. A
 * separate HttpListener on port 6076 answers only /version. A timer animates waiting dots, and
 * closing the window stops the timer, the listener and the server.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Labs.Gif;
using Avalonia.Media;
using Avalonia.Threading;
using EImza.Models;
using Fleck;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;

namespace EImza;

public partial class MainWindow : Window
{
    /// <summary>
    /// Event names used in the JSON envelope {event, data} in both directions.
    /// </summary>
    private const string EventSign = "sign";
    private const string EventSignResult = "sign-result";

    private WebSocketServer? _server;
    private HttpListener? _httpListener;
    /// <summary>
    /// True while a SignDialog is open; it blocks a second dialog and disables the sign button.
    /// </summary>
    private bool _processing;
    private DispatcherTimer? _dotsTimer;
    private int _dotsCount;
    /// <summary>
    /// Last id handed out; it is reset to 0 when the queue empties after a dialog, so numbering
    /// restarts at #1.
    /// </summary>
    private int _nextRequestId;

    private class SignRequest
    {
        public int Id { get; init; }
        public IWebSocketConnection Socket { get; init; } = null!;
        public string Hash { get; init; } = string.Empty;
    }

    private readonly HashSet<IWebSocketConnection> _connections = new();
    /// <summary>
    /// Pending requests in arrival order, with index i matching RequestList.Items[i], so every
    /// removal must hit both lists at the same index.
    /// </summary>
    private readonly List<SignRequest> _requests = new();

    public MainWindow()
    {
        InitializeComponent();
        WaitingGif.Source = GifStreamSource.FromUriString("avares://E-Imza/Assets/rope.gif");

        // Keeps the selection on the first row, the one OnSignRequest handles; choosing another
        // row snaps back.
        RequestList.SelectionChanged += (_, _) =>
        {
            if (RequestList.Items.Count > 0 && RequestList.SelectedIndex != 0)
                RequestList.SelectedIndex = 0;
        };

        StartDotsAnimation();
        StartServer();
        StartHttpApi();
    }

    private void StartDotsAnimation()
    {
        _dotsTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _dotsTimer.Tick += (_, _) =>
        {
            // Cycles 0,1,2,3,0: for example a count of 3 becomes 0 and shows an empty string, then
            // ".", "..", "...".
            _dotsCount = (_dotsCount + 1) % 4;
            DotsText.Text = new string('.', _dotsCount);
        };
        _dotsTimer.Start();
    }

    private void StartServer()
    {
        _server = new WebSocketServer("ws://127.0.0.1:6075");
        _server.Start(socket =>
        {
            socket.OnOpen = () =>
                Dispatcher.UIThread.Post(() =>
                {
                    _connections.Add(socket);
                    UpdateConnectionStatus();
                });

            // Runs on a Fleck thread; malformed JSON is only logged, other events are ignored
            // without reply, and only valid sign requests reach the UI thread.
            socket.OnMessage = message =>
            {
                JObject msg;
                try { msg = JObject.Parse(message); }
                catch
                {
                    Log.Warn($"Geçersiz JSON: {message}");
                    return;
                }

                var eventName = msg["event"]?.ToString();
                if (eventName != EventSign) return;

                var hash = msg["data"]?["hash"]?.ToString();
                if (string.IsNullOrEmpty(hash))
                {
                    Log.Warn("[ws] Sign isteği reddedildi: hash boş.");
                    SendEvent(socket, EventSignResult, SocketResponse.Error(400, "ERR_INVALID_REQUEST", "hash is required."));
                    return;
                }

                // Logs at most the first 16 characters of the hash.
                Log.Info($"[ws] Sign isteği alındı, hash: {hash[..Math.Min(hash.Length, 16)]}...");

                Dispatcher.UIThread.Post(() => AddRequest(socket, hash));
            };

            // Drops the closed socket's pending requests, including one already shown in an open
            // dialog.
            socket.OnClose = () =>
                Dispatcher.UIThread.Post(() =>
                {
                    _connections.Remove(socket);
                    RemoveRequestsForSocket(socket);
                    UpdateConnectionStatus();
                });
        });
    }

    private void UpdateConnectionStatus()
    {
        if (_connections.Count > 0)
        {
            StatusText.Text = "Bağlı";
            StatusDot.Fill = new SolidColorBrush(Color.Parse("#00E676"));
        }
        else
        {
            StatusText.Text = "Bağlı Değil";
            StatusDot.Fill = new SolidColorBrush(Color.Parse("#E53E3E"));
        }
    }

    private void RemoveRequestsForSocket(IWebSocketConnection socket)
    {
        // Iterates backwards so RemoveAt does not shift entries not yet visited.
        for (var i = _requests.Count - 1; i >= 0; i--)
        {
            if (_requests[i].Socket == socket)
            {
                _requests.RemoveAt(i);
                RequestList.Items.RemoveAt(i);
            }
        }

        if (RequestList.Items.Count > 0 && RequestList.SelectedIndex < 0)
            RequestList.SelectedIndex = 0;

        UpdateUI();
    }

    private void AddRequest(IWebSocketConnection socket, string hash)
    {
        // Pre-increment, so the first request after start or a reset gets id 1.
        var id = ++_nextRequestId;
        var request = new SignRequest { Id = id, Socket = socket, Hash = hash };
        _requests.Add(request);

        // A 64-character hash is shown as its first 16 characters plus "...", e.g. "#1
        // 0123456789abcdef...".
        var shortHash = hash.Length > 16 ? hash[..16] + "..." : hash;
        RequestList.Items.Add($"#{id}  {shortHash}");
        if (RequestList.SelectedIndex < 0)
            RequestList.SelectedIndex = 0;

        UpdateUI();

        // Activate plus a Topmost toggle brings the window to the front without leaving it pinned
        // above others.
        Activate();
        Topmost = true;
        Topmost = false;
    }

    private void UpdateUI()
    {
        var hasRequests = _requests.Count > 0;
        WaitingPanel.IsVisible = !hasRequests;
        RequestPanel.IsVisible = hasRequests;
        SignRequestButton.IsEnabled = hasRequests && !_processing;
        SignRequestButton.Content = hasRequests
            ? $"İsteği İmzala ({_requests.Count} bekleyen)"
            : "İsteği İmzala";
    }

    private static void SendEvent(IWebSocketConnection socket, string eventName, object data)
    {
        // The field is written as @event because event is a C# keyword; it serializes as "event".
        var envelope = new { @event = eventName, data };
        socket.Send(JsonHelper.Serialize(envelope));
    }

    private void OnSignRequest(object? sender, RoutedEventArgs e)
    {
        // Only the head of the queue is signed, one request at a time.
        if (_requests.Count == 0 || _processing) return;

        var request = _requests[0];
        _processing = true;
        UpdateUI();

        var dialog = new SignDialog(request.Id, request.Hash);
        // The continuation may run off the UI thread, so its work is posted back to the
        // dispatcher.
        dialog.ShowDialog(this).ContinueWith(_ =>
        {
            Dispatcher.UIThread.Post(() =>
            {
                // A null Result means the dialog ended without a signature and is answered with
                // 403 ERR_USER_CANCELLED.
                if (dialog.Result != null)
                {
                    Log.Info($"[ws] İstek #{request.Id} başarılı, imza döndürülüyor. İmza: {dialog.Result.SignData.Sign}");
                    SendEvent(request.Socket, EventSignResult, SocketResponse.Success(dialog.Result.SignData));
                }
                else
                {
                    Log.Warn($"[ws] İstek #{request.Id} kullanıcı tarafından iptal edildi.");
                    SendEvent(request.Socket, EventSignResult, SocketResponse.Error(403, "ERR_USER_CANCELLED", "User cancelled the signing request."));
                }

                // Looked up by reference rather than index 0: if the socket closed while the
                // dialog was open, the request is already gone, IndexOf returns -1 and nothing is
                // removed.
                var index = _requests.IndexOf(request);
                if (index >= 0)
                {
                    _requests.RemoveAt(index);
                    RequestList.Items.RemoveAt(index);
                }
                if (RequestList.Items.Count > 0)
                    RequestList.SelectedIndex = 0;

                _processing = false;
                if (_requests.Count == 0) _nextRequestId = 0;
                UpdateUI();
            });
        });
    }

    private void StartHttpApi()
    {
        _httpListener = new HttpListener();
        _httpListener.Prefixes.Add("http://localhost:6076/");
        _httpListener.Start();
        Task.Run(() => HttpListenLoop());
        Log.Info("HTTP API başlatıldı: http://localhost:6076");
    }

    private async Task HttpListenLoop()
    {
        // Stopping the listener makes GetContextAsync throw, and the catches below end the loop.
        while (_httpListener?.IsListening ?? false)
        {
            try
            {
                var ctx = await _httpListener.GetContextAsync();
                // A failing handler aborts only that response; the loop keeps serving.
                try { HandleHttpRequest(ctx); }
                catch (Exception) { ctx.Response.Abort(); }
            }
            catch (ObjectDisposedException) { break; }
            catch (HttpListenerException) { break; }
        }
    }

    private static void HandleHttpRequest(HttpListenerContext ctx)
    {
        // The trailing slash is trimmed, so "/version/" also matches and the root becomes "".
        var path = ctx.Request.Url?.AbsolutePath?.TrimEnd('/') ?? "";
        var res = ctx.Response;
        res.ContentType = "application/json";
        // Lets browser pages from any origin read the response.
        res.AddHeader("Access-Control-Allow-Origin", "*");

        string body;
        if (path == "/version")
        {
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
            body = "{\"version\":\"" + version + "\"}";
        }
        else
        {
            res.StatusCode = 404;
            body = "{\"error\":\"Not found\"}";
        }

        var bytes = Encoding.UTF8.GetBytes(body);
        // The length is set before writing the body.
        res.ContentLength64 = bytes.Length;
        res.OutputStream.Write(bytes);
        res.Close();
    }

    protected override void OnClosed(EventArgs e)
    {
        _dotsTimer?.Stop();
        // Stopping the listener also ends HttpListenLoop.
        _httpListener?.Stop();
        _server?.Dispose();
        base.OnClosed(e);
    }
}
