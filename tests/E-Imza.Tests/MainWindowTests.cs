using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media;
using EImza;
using EImza.Models;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(EImza.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EImza.Tests;

/// <summary>
/// Supplies the app that the AvaloniaTestApplication attribute runs: the real App, on the headless
/// platform instead of a desktop one.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

/// <summary>
/// MainWindow as Program creates it; a ClientWebSocket and an HttpClient play the web page, and
/// the fixture's SoftHSM2 token the dongle.
/// </summary>
public class MainWindowTests(WorkerFixture token) : IClassFixture<WorkerFixture>
{
    /// <summary>
    /// Expected replies are compared as exact strings, so property order and camelCase naming are
    /// part of the check: Invalid answers a sign request with an empty hash, and Cancelled answers
    /// a request the user dismisses.
    /// </summary>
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
            // If the dots text changes within the polling window, the waiting animation is
            // running.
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

            // Closing one of two connections must leave the status connected; the 300 ms pause
            // gives the server time to handle that close before the status is read.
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
            // Neither invalid JSON nor an unknown event gets a reply: the first message Receive
            // reads is the one answering the empty-hash request.
            await Send(ws, "not json");
            await Send(ws, "{\"event\":\"other\",\"data\":{\"hash\":\"abc\"}}");
            await Send(ws, "{\"event\":\"sign\",\"data\":{\"hash\":\"\"}}");
            Assert.Equal(Invalid, await Receive(ws));

            // A 20-character hash is listed by its number and its first 16 characters plus an
            // ellipsis: 0123456789abcdef0123 becomes "#1  0123456789abcdef...".
            await Send(ws, "{\"event\":\"sign\",\"data\":{\"hash\":\"0123456789abcdef0123\"}}");
            await Until(() => list.Items.Count == 1);
            Assert.Equal("#1  0123456789abcdef...", list.Items[0]);
            // The button text carries the count of pending requests, here 1.
            Assert.Equal("İsteği İmzala (1 bekleyen)", Find<Button>(window, "SignRequestButton").Content);
            Assert.True(Find<DockPanel>(window, "RequestPanel").IsVisible);
            Assert.False(Find<StackPanel>(window, "WaitingPanel").IsVisible);

            // Closing the socket that sent the request removes the request from the list and
            // brings back the waiting panel.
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
            // The version body is the assembly version cut to three parts, for example 1.2.3 from
            // 1.2.3.0.
            var expected = typeof(MainWindow).Assembly.GetName().Version!.ToString(3);
            Assert.Equal("{\"version\":\"" + expected + "\"}", await version.Content.ReadAsStringAsync());

            var other = await http.GetAsync("http://localhost:6076/other");
            Assert.Equal(HttpStatusCode.NotFound, other.StatusCode);
            Assert.Equal("{\"error\":\"Not found\"}", await other.Content.ReadAsStringAsync());

            // Clients that leave before their answer is written do not stop the API.
            for (var i = 0; i < 10; i++)
            {
                // With linger on and a zero timeout, Dispose resets the connection, so each client
                // writes a request and aborts without reading the answer; the final GET shows that
                // the listener still serves.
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
            using var ws = await Connect();
            var dialog = await OpenDialog(window, ws, "abc");
            // The dialog shows the request number and the raw hash it was opened for.
            Assert.Equal("#1 Numaralı İstek", Find<TextBlock>(dialog, "RequestIdText").Text);
            Assert.Equal("Hash: abc", Find<TextBlock>(dialog, "HashText").Text);
            // No driver lies beside the test assembly, so the dialog waits for a token.
            await Until(() => Find<TextBlock>(dialog, "CertStatus").Text == "Dongle bekleniyor...");
            // With no certificate, the combo box holds a single placeholder entry.
            Assert.Equal("Sertifika bulunamadı", Find<ComboBox>(dialog, "CertCombo").Items[0]);

            // Cancel answers the waiting client with the 403 reply and drops the request from the
            // main list.
            Click(Find<Button>(dialog, "CancelButton"));
            Assert.Equal(Cancelled, await Receive(ws));
            await Until(() => Find<ListBox>(window, "RequestList").Items.Count == 0);
        }
        finally { window.Close(); }
    }

    [AvaloniaFact]
    public async Task SignDialog_WithToken_WrongPinKeepsSignOffWhileChecked_ThenAnswersCms()
    {
        // The driver is linked before the window opens, so the dialog can find the SoftHSM2 token;
        // UnlinkDriver in finally removes the link for later tests.
        token.LinkDriver();
        var window = Open();
        try
        {
            using var ws = await Connect();
            var dialog = await OpenDialog(window, ws, "a1b2c3");
            var combo = Find<ComboBox>(dialog, "CertCombo");
            await Until(() => combo.IsEnabled);
            // Items read "common name (issuer)"; sorting makes the check independent of the order
            // in which the token lists them.
            Assert.Equal(["Test Kullanici EC (E-Imza Test CA)", "Test Kullanici RSA (E-Imza Test CA)"], combo.Items.Cast<string>().Order());
            var pin = Find<TextBox>(dialog, "PinInput");
            var sign = Find<Button>(dialog, "SignButton");

            // 0000 is a wrong PIN. While the status shows that the check is running, typing a new
            // PIN must not re-enable the sign button; after the failure the PIN box is cleared and
            // an error notification is listed.
            pin.Text = "0000";
            Click(sign);
            await Until(() => Find<TextBlock>(dialog, "CertStatus").Text == "Doğrulanıyor...");
            pin.Text = "1";
            await Task.Delay(100);
            Assert.False(sign.IsEnabled);
            await Until(() => pin.Text == "");
            Assert.Contains(new NotificationItem("PIN hatalı.", Brushes.Tomato), Find<ItemsControl>(dialog, "NotificationList").Items);

            // 1234 is the token's PIN. The reply's data.data.sign field is base64 CMS SignedData
            // whose content is the hash text as UTF-8; only the signature itself is verified, not
            // a chain to the test CA.
            pin.Text = "1234";
            Click(sign);
            var reply = JsonNode.Parse(await Receive(ws))!;
            var cms = new SignedCms();
            cms.Decode(Convert.FromBase64String(reply["data"]!["data"]!["sign"]!.GetValue<string>()));
            Assert.Equal("a1b2c3", Encoding.UTF8.GetString(cms.ContentInfo.Content));
            cms.CheckSignature(verifySignatureOnly: true);
        }
        finally { window.Close(); WorkerFixture.UnlinkDriver(); }
    }

    [AvaloniaFact]
    public async Task SignDialog_CancelledWhileSigning_StopsPolling()
    {
        token.LinkDriver();
        var window = Open();
        // Console.Error is saved so that finally can restore it even if an assertion fails.
        var errors = Console.Error;
        try
        {
            using var ws = await Connect();
            var dialog = await OpenDialog(window, ws, "a1b2c3");
            await Until(() => Find<ComboBox>(dialog, "CertCombo").IsEnabled);
            Find<TextBox>(dialog, "PinInput").Text = "0000";
            // Cancel is clicked straight after Sign, so it comes while the signing that Sign
            // started may still be running.
            Click(Find<Button>(dialog, "SignButton"));
            Click(Find<Button>(dialog, "CancelButton"));
            Assert.Equal(Cancelled, await Receive(ws));

            // Standard error is captured for three seconds after the cancel. Log writes there, and
            // no line containing "Drivers dizini" may appear, which the test takes as polling
            // having stopped.
            var log = new StringWriter();
            Console.SetError(log);
            await Task.Delay(3000);
            Assert.DoesNotContain("Drivers dizini", log.ToString());
        }
        finally { Console.SetError(errors); window.Close(); WorkerFixture.UnlinkDriver(); }
    }

    /// <summary>
    /// Each test opens a fresh window and closes it in finally before the next test runs.
    /// </summary>
    private static MainWindow Open()
    {
        var window = new MainWindow();
        window.Show();
        return window;
    }

    /// <summary>
    /// The hash goes into the JSON unescaped, so it must hold no quote or backslash. The method
    /// waits for the request to be listed, clicks the sign button, then expects exactly one owned
    /// window, a SignDialog.
    /// </summary>
    private static async Task<SignDialog> OpenDialog(MainWindow window, ClientWebSocket ws, string hash)
    {
        await Send(ws, "{\"event\":\"sign\",\"data\":{\"hash\":\"" + hash + "\"}}");
        await Until(() => Find<ListBox>(window, "RequestList").Items.Count == 1);
        Click(Find<Button>(window, "SignRequestButton"));
        await Until(() => window.OwnedWindows.Count == 1);
        return Assert.IsType<SignDialog>(window.OwnedWindows[0]);
    }

    /// <summary>
    /// Raises Click directly on the button rather than through pointer input.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// A missing control fails with its name instead of returning null.
    /// </summary>
    private static T Find<T>(Control root, string name) where T : Control =>
        root.FindControl<T>(name) ?? throw new InvalidOperationException(name);

    private static string? Status(Window window) => Find<TextBlock>(window, "StatusText").Text;

    private static void AssertStatus(Window window, string text, string color)
    {
        Assert.Equal(text, Status(window));
        // The dot's Fill must be a solid colour brush; its colour is compared with the parsed hex
        // value.
        Assert.Equal(Color.Parse(color), Assert.IsAssignableFrom<ISolidColorBrush>(Find<Ellipse>(window, "StatusDot").Fill).Color);
    }

    /// <summary>
    /// Polls at most 250 times at 20 ms, about five seconds, then asserts once more so that a
    /// condition that never holds fails the test.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var i = 0; i < 250 && !condition(); i++)
            await Task.Delay(20);
        Assert.True(condition());
    }

    /// <summary>
    /// Each call opens a separate connection, and the window counts these connections for its
    /// status.
    /// </summary>
    private static async Task<ClientWebSocket> Connect()
    {
        var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri("ws://127.0.0.1:6075"), CancellationToken.None);
        return ws;
    }

    private static Task Send(ClientWebSocket ws, string text) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>
    /// Reads one receive of up to 4096 bytes, so each reply is expected to come in a single frame;
    /// after five seconds the token cancels and the wait throws.
    /// </summary>
    private static async Task<string> Receive(ClientWebSocket ws)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        var buffer = new byte[4096];
        var result = await ws.ReceiveAsync(buffer, timeout.Token);
        return Encoding.UTF8.GetString(buffer, 0, result.Count);
    }
}
