/*
 * Shows a signing dialog for one request and hash, keeps a list of token certificates up to date
 * by polling every two seconds, and signs the hash with the chosen certificate and PIN through a
 * worker client. Loading and signing share the certificate list and the combo box, so polling is
 * stopped while a signature is in progress and restarted only after a failure. Success stores the
 * result and closes the window, where the worker client is disposed. Cancelling closes the window
 * with a null result.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using EImza.Models;
using EImza.Pkcs11;

namespace EImza;

public partial class SignDialog : Window
{
    private DispatcherTimer? _pollTimer;
    /// <summary>
    /// False until the first load finishes, so the first load never raises added or removed
    /// notifications and always fills the combo box.
    /// </summary>
    private bool _initialLoadDone;
    private readonly string _hash;
    /// <summary>
    /// Null unless signing succeeded; Cancel also sets it to null.
    /// </summary>
    public SignDialogResult? Result { get; private set; }

    /// <summary>
    /// Delegates with request id 0 and an empty hash.
    /// </summary>
    public SignDialog() : this(0, "") { }

    public SignDialog(int requestId, string hash)
    {
        InitializeComponent();
        _hash = hash;
        RequestIdText.Text = $"#{requestId} Numaralı İstek";
        HashText.Text = $"Hash: {hash}";

        PinInput.TextChanged += (_, _) => UpdateSignButton();

        NotificationList.ItemsSource = _notifications;

        CertCombo.Items.Add("Sertifikalar yükleniyor...");
        CertCombo.SelectedIndex = 0;
        CertCombo.IsEnabled = false;
        CertStatus.Text = "Aranıyor...";

        // The first load starts at once. Later loads come from timer ticks.
        LoadCertificates();
        StartPolling();
    }

    private List<CertificateInfo> _certificates = new();
    private readonly ObservableCollection<NotificationItem> _notifications = new();
    private readonly Pkcs11WorkerClient _workerClient = new();

    /// <summary>
    /// LoadCertificates is async void and a tick can fire while it awaits, so this flag makes an
    /// overlapping call return at once. The finally block clears it even when the early return is
    /// taken.
    /// </summary>
    private bool _isLoading;

    private async void LoadCertificates()
    {
        if (_isLoading) return;
        _isLoading = true;
        try
        {
            var providers = ProviderDiscovery.Discover();
            // Warnings are posted to the UI thread, so AddNotification changes the bound
            // collection there whatever thread reports them.
            var certs = await CertificateLoader.LoadWithFallback(providers, _workerClient,
                warning => Dispatcher.UIThread.Post(() =>
                    AddNotification(warning, new SolidColorBrush(
                        Color.Parse("#FFA500")))));

            // A certificate is matched by common name plus issuer. SequenceEqual is
            // order-sensitive, so a reordered list is rebuilt but adds no notifications, because
            // both Except results are empty.
            var sigNames = certs.Select(c => c.CommonName + " (" + c.Issuer + ")").ToList();
            var existingSigs = _certificates.Select(c => c.CommonName + " (" + c.Issuer + ")").ToList();

            // An unchanged list leaves the combo box alone, so the user's selection is not reset
            // on every tick.
            if (sigNames.SequenceEqual(existingSigs) && _initialLoadDone)
                return;

            if (_initialLoadDone)
            {
                var added = sigNames.Except(existingSigs).ToList();
                var removed = existingSigs.Except(sigNames).ToList();
                foreach (var name in added)
                    AddNotification($"Yeni dongle algılandı: {name}", Brushes.LimeGreen);
                foreach (var name in removed)
                    AddNotification($"Dongle çıkarıldı: {name}", Brushes.Tomato);
            }

            _initialLoadDone = true;

            // The old selection is read before the combo box is cleared. Example: old [A, B] with
            // B selected and new [C, B]; B stays selected at index 1, C is announced as added and
            // A as removed.
            var selected = CertCombo.SelectedIndex >= 0 && CertCombo.SelectedIndex < existingSigs.Count
                ? existingSigs[CertCombo.SelectedIndex] : null;

            if (certs.Count > 0)
            {
                _certificates = certs;
                CertCombo.Items.Clear();
                foreach (var sig in sigNames)
                    CertCombo.Items.Add(sig);

                var selectedIndex = selected != null ? sigNames.IndexOf(selected) : -1;
                CertCombo.SelectedIndex = selectedIndex >= 0 ? selectedIndex : 0;

                CertCombo.IsEnabled = true;
                CertStatus.Text = "";
                LoadingBar.IsVisible = false;
            }
            else
            {
                // With no certificates the PIN is cleared too, so the button stays disabled until
                // a token is back and a PIN is typed again.
                _certificates = new List<CertificateInfo>();
                CertCombo.Items.Clear();
                CertCombo.Items.Add("Sertifika bulunamadı");
                CertCombo.SelectedIndex = 0;
                CertCombo.IsEnabled = false;
                PinInput.Text = "";
                CertStatus.Text = "Dongle bekleniyor...";
                LoadingBar.IsVisible = true;
            }

            UpdateSignButton();
        }
        finally { _isLoading = false; }
    }

    private void AddNotification(string message, IBrush color)
    {
        var item = new NotificationItem(message, color);
        _notifications.Add(item);
        // Each message gets its own one-shot timer, which stops itself and removes that same item
        // instance after three seconds.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            _notifications.Remove(item);
        };
        timer.Start();
    }

    private void UpdateSignButton()
    {
        // Signing needs at least one certificate, a non-empty PIN and no signature in progress.
        // The Enter key checks this same state.
        SignButton.IsEnabled = _certificates.Count > 0 &&
            !string.IsNullOrEmpty(PinInput.Text) && !_isSigning;
    }

    private void StartPolling()
    {
        // A second timer is never made, and none is made after the window has closed.
        if (_pollTimer != null || _closed) return;
        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _pollTimer.Tick += (_, _) => LoadCertificates();
        _pollTimer.Start();
    }

    private void StopPolling()
    {
        _pollTimer?.Stop();
        _pollTimer = null;
    }

    private bool _isSigning;
    private bool _closed;

    private async void OnSign(object? sender, RoutedEventArgs e)
    {
        // With no certificates the combo box still holds a placeholder at index 0, which this
        // bounds check rejects.
        if (CertCombo.SelectedIndex < 0 || CertCombo.SelectedIndex >= _certificates.Count) return;
        if (_isSigning) return;
        // Certificate and PIN are taken before any await, so later edits do not affect this
        // attempt.
        var cert = _certificates[CertCombo.SelectedIndex];
        var pin = PinInput.Text ?? string.Empty;

        _isSigning = true;
        // A poll during signing could replace the list and the combo box under the selected index.
        StopPolling();
        UpdateSignButton();
        SignButton.Content = "İmzalanıyor...";
        LoadingBar.IsVisible = true;
        CertStatus.Text = "İmzalanıyor...";

        Result<SignResultData> signResult;
        try
        {
            var sign = await _workerClient.SignDataAsync(cert, _hash, pin);
            signResult = Result<SignResultData>.Success(new SignResultData { Sign = sign });
        }
        catch (Exception ex)
        {
            signResult = Result<SignResultData>.Fail(ex);
        }
        finally
        {
            // The flag stays set until the result is handled, PIN check included. The button is
            // re-enabled only by UpdateSignButton at the end.
            SignButton.Content = "İmzala";
        }

        if (signResult.IsSuccess)
        {
            LoadingBar.IsVisible = false;
            CertStatus.Text = "";
            Result = new SignDialogResult(signResult.Data!);
            // Closing runs OnClosed, which disposes the worker client.
            Close();
            return;
        }

        // A PIN error may be caused by the token being removed. After a one-second wait the same
        // provider is listed again, and if the certificate's thumbprint is gone, or the listing
        // throws, the error is replaced by a token-not-present error.
        if (signResult.Error is SigningException se &&
            se.Code is "ERR_PIN_INCORRECT" or "ERR_PIN_LOCKED")
        {
            CertStatus.Text = "Doğrulanıyor...";
            await Task.Delay(1000);
            try
            {
                var newListing = await _workerClient.ListCertificatesAsync(cert.Provider, cert.DllPath, cert.AppType);
                if (!newListing.Any(c => c.X509.Thumbprint == cert.X509.Thumbprint))
                    signResult = Result<SignResultData>.Fail(
                        new SigningException(404, "ERR_TOKEN_NOT_PRESENT", "Dongle imzalama sırasında çıkarılmış."));
            }
            catch
            {
                signResult = Result<SignResultData>.Fail(
                    new SigningException(404, "ERR_TOKEN_NOT_PRESENT", "Dongle imzalama sırasında çıkarılmış."));
            }
        }

        LoadingBar.IsVisible = false;
        CertStatus.Text = "";
        // Signing errors show their own message, and any other exception gets a generic prefix.
        // The log line also carries code and status.
        var msg = signResult.Error is SigningException e2
            ? e2.Message
            : $"Beklenmeyen hata: {signResult.Error!.Message}";
        var detail = signResult.Error is SigningException e3 ? $"{e3.Code} ({e3.Status}): {e3.Message}" : signResult.Error!.GetType().Name + ": " + signResult.Error.Message;
        Log.Error($"[sign] İmzalama hatası: {detail}");
        AddNotification(msg, Brushes.Tomato);
        // The cleared PIN keeps the button disabled after UpdateSignButton until a new PIN is
        // entered.
        PinInput.Text = "";
        PinInput.Focus();
        _isSigning = false;
        StartPolling();
        UpdateSignButton();
    }

    private void OnCancel(object? sender, RoutedEventArgs e)
    {
        StopPolling();
        Result = null;
        Close();
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // Enter signs only when the button is enabled, and marking it handled keeps it from the
        // base handler.
        if (e.Key == Key.Enter && SignButton.IsEnabled)
        {
            OnSign(this, new RoutedEventArgs());
            e.Handled = true;
        }
        else base.OnKeyDown(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Polling stops before the worker client is disposed and cannot start again, so no later
        // tick uses it.
        _closed = true;
        StopPolling();
        _workerClient.Dispose();
        base.OnClosed(e);
    }
}
