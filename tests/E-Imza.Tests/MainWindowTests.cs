using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media;
using EImza;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(EImza.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EImza.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// MainWindow as Program creates it; a ClientWebSocket and an HttpClient play the web page.
/// </summary>
public class MainWindowTests
{
    private const string Invalid = "{\"event\":\"sign-result\",\"data\":{\"err\":{\"status\":400,\"code\":\"ERR_INVALID_REQUEST\",\"message\":\"hash is required.\"},\"data\":null}}";
    private const string Cancelled = "{\"event\":\"sign-result\",\"data\":{\"err\":{\"status\":403,\"code\":\"ERR_USER_CANCELLED\",\"message\":\"User cancelled the signing request.\"},\"data\":null}}";

    [AvaloniaFact]
    public async Task Start_ShowsWaitingScreenAndNotConnected()
    {
        var window = Open();
        try
        {
            Assert.Equal("E-Imza", window.Title);
            Assert.True(Find<StackPanel>(window, "WaitingPanel").IsVisible);
            Assert.False(Find<DockPanel>(window, "RequestPanel").IsVisible);
            AssertStatus(window, "Bağlı Değil", "#E53E3E");
            var dots = Find<TextBlock>(window, "DotsText");
            var first = dots.Text;
            await Until(() => dots.Text != first);
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task WebSocket_StatusFollowsOpenConnections()
    {
        var window = Open();
        try
        {
            using var a = await Connect();
            using var b = await Connect();
            await Until(() => Status(window) == "Bağlı");
            AssertStatus(window, "Bağlı", "#00E676");

            await a.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            await Task.Delay(300);
            Assert.Equal("Bağlı", Status(window));

            await b.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            await Until(() => Status(window) == "Bağlı Değil");
            AssertStatus(window, "Bağlı Değil", "#E53E3E");
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task SignRequest_QueuedRejectedOrIgnored_AndLeavesWithItsClient()
    {
        var window = Open();
        try
        {
            var list = Find<ListBox>(window, "RequestList");
            using var ws = await Connect();
            await Send(ws, "not json");
            await Send(ws, "{\"event\":\"other\",\"data\":{\"hash\":\"abc\"}}");
            await Send(ws, "{\"event\":\"sign\",\"data\":{\"hash\":\"\"}}");
            Assert.Equal(Invalid, await Receive(ws));

            await Send(ws, "{\"event\":\"sign\",\"data\":{\"hash\":\"0123456789abcdef0123\"}}");
            await Until(() => list.Items.Count == 1);
            Assert.Equal("#1  0123456789abcdef...", list.Items[0]);
            Assert.Equal("İsteği İmzala (1 bekleyen)", Find<Button>(window, "SignRequestButton").Content);
            Assert.True(Find<DockPanel>(window, "RequestPanel").IsVisible);
            Assert.False(Find<StackPanel>(window, "WaitingPanel").IsVisible);

            await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            await Until(() => list.Items.Count == 0);
            Assert.True(Find<StackPanel>(window, "WaitingPanel").IsVisible);
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task HttpApi_AnswersVersionAndNotFound()
    {
        var window = Open();
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            var version = await http.GetAsync("http://localhost:6076/version");
            Assert.Equal(HttpStatusCode.OK, version.StatusCode);
            var expected = typeof(MainWindow).Assembly.GetName().Version!.ToString(3);
            Assert.Equal("{\"version\":\"" + expected + "\"}", await version.Content.ReadAsStringAsync());

            var other = await http.GetAsync("http://localhost:6076/other");
            Assert.Equal(HttpStatusCode.NotFound, other.StatusCode);
            Assert.Equal("{\"error\":\"Not found\"}", await other.Content.ReadAsStringAsync());

            // Clients that leave before their answer is written do not stop the API.
            for (var i = 0; i < 10; i++)
            {
                using var client = new TcpClient("127.0.0.1", 6076) { LingerState = new LingerOption(true, 0) };
                client.GetStream().Write("GET /version HTTP/1.1\r\nHost: localhost\r\n\r\n"u8);
            }
            Assert.Equal(HttpStatusCode.OK, (await http.GetAsync("http://localhost:6076/version")).StatusCode);
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task SignDialog_OpensForFirstRequest_AndCancelAnswers403()
    {
        var window = Open();
        try
        {
            var list = Find<ListBox>(window, "RequestList");
            using var ws = await Connect();
            await Send(ws, "{\"event\":\"sign\",\"data\":{\"hash\":\"abc\"}}");
            await Until(() => list.Items.Count == 1);

            Find<Button>(window, "SignRequestButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await Until(() => window.OwnedWindows.Count == 1);
            var dialog = Assert.IsType<SignDialog>(window.OwnedWindows[0]);
            Assert.Equal("#1 Numaralı İstek", Find<TextBlock>(dialog, "RequestIdText").Text);
            Assert.Equal("Hash: abc", Find<TextBlock>(dialog, "HashText").Text);
            // No driver lies beside the test assembly, so the dialog waits for a token.
            await Until(() => Find<TextBlock>(dialog, "CertStatus").Text == "Dongle bekleniyor...");
            Assert.Equal("Sertifika bulunamadı", Find<ComboBox>(dialog, "CertCombo").Items[0]);

            Find<Button>(dialog, "CancelButton").RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            Assert.Equal(Cancelled, await Receive(ws));
            await Until(() => list.Items.Count == 0);
        }
        finally { window.Close(); }
    }

    private static MainWindow Open()
    {
        var window = new MainWindow();
        window.Show();
        return window;
    }

    private static T Find<T>(Control root, string name) where T : Control =>
        root.FindControl<T>(name) ?? throw new InvalidOperationException(name);

    private static string? Status(Window window) => Find<TextBlock>(window, "StatusText").Text;

    private static void AssertStatus(Window window, string text, string color)
    {
        Assert.Equal(text, Status(window));
        Assert.Equal(Color.Parse(color), Assert.IsAssignableFrom<ISolidColorBrush>(Find<Ellipse>(window, "StatusDot").Fill).Color);
    }

    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 250 && !condition(); i++)
            await Task.Delay(20);
        Assert.True(condition());
    }

    private static async Task<ClientWebSocket> Connect()
    {
        var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri("ws://127.0.0.1:6075"), CancellationToken.None);
        return ws;
    }

    private static Task Send(ClientWebSocket ws, string text) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

    private static async Task<string> Receive(ClientWebSocket ws)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var buffer = new byte[4096];
        var result = await ws.ReceiveAsync(buffer, timeout.Token);
        return Encoding.UTF8.GetString(buffer, 0, result.Count);
    }
}
