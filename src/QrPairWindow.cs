/*
 * Builds a fixed-size sign-in window in code, creates a pairing session when it loads, shows that
 * session id as a QR code and polls every 2.5 seconds until the server returns auth data.
 * StartSessionAsync requests the session, renders the QR and starts the timer. Each tick runs
 * PollAsync, which hands a non-null response to the API object, sets Paired and closes with a true
 * dialog result. A 404 while polling creates a fresh session and QR. The session id, the polling
 * flag and the closed flag are shared between these steps.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ServiceLib.Common;
using ServiceLib.Services.ZalbeLorCabinet;

namespace v2rayN.Views;

/// <summary>
/// QR-pair window. Generates a QR encoding "fcpair:&lt;sessionId&gt;". When the user
/// scans and confirms on the mobile app, we receive the auth tokens and close.
/// </summary>
public class QrPairWindow : Window
{
    private readonly CabinetApi _api;
    private readonly Image _qrImage;
    private readonly TextBlock _status;
    private readonly DispatcherTimer _pollTimer;
    /// <summary>
    /// Null until the first session is created; PollAsync returns immediately while it is null.
    /// </summary>
    private string? _sessionId;
    /// <summary>
    /// Set for the length of one poll request, so a tick that arrives while a slow request is still
    /// awaited returns early instead of starting an overlapping request.
    /// </summary>
    private bool _polling;
    private bool _closed;

    /// <summary>
    /// True only after a poll returned auth data and it was passed to HandleAuthResponse; callers
    /// read it after the window closes.
    /// </summary>
    public bool Paired { get; private set; }

    public string? EnteredCode => null;

    public QrPairWindow(CabinetApi api)
    {
        _api = api;
        Title = "Вход по QR-коду";
        Width = 420;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        // Brushes and fonts are looked up by key in application resources; FindResource throws
        // when a key is missing, so these keys must exist before the window is constructed.
        Background = (Brush)Application.Current.FindResource("FdBgWindowBrush");

        var stack = new StackPanel { Margin = new Thickness(28) };
        stack.Children.Add(new TextBlock
        {
            Text = "Сканируйте QR",
            FontSize = 26,
            FontWeight = System.Windows.FontWeights.Light,
            FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("FdDisplay"),
            Foreground = (Brush)Application.Current.FindResource("FdTextPrimaryBrush"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        });
        stack.Children.Add(new TextBlock
        {
            Text = "ZALBELOR НА ТЕЛЕФОНЕ → АККАУНТ → «ПРИВЯЗАТЬ ТВ»",
            FontSize = 10,
            FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("FdMono"),
            Foreground = (Brush)Application.Current.FindResource("FdTextTertiaryBrush"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 8, 0, 18)
        });

        _qrImage = new Image
        {
            Width = 250,
            Height = 250,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center
        };
        // Nearest-neighbour scaling keeps module edges sharp when the 8-pixels-per-module bitmap
        // is resized to 250 px; smooth filtering would blur them.
        RenderOptions.SetBitmapScalingMode(_qrImage, BitmapScalingMode.NearestNeighbor);
        // The white padded border gives the code a light margin around it even on a dark window
        // background.
        var qrBorder = new Border
        {
            Background = System.Windows.Media.Brushes.White,
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(14),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Child = _qrImage
        };
        stack.Children.Add(qrBorder);

        _status = new TextBlock
        {
            Text = "● СОЗДАЁМ СЕССИЮ…",
            FontSize = 11,
            FontFamily = (System.Windows.Media.FontFamily)Application.Current.FindResource("FdMono"),
            Foreground = (Brush)Application.Current.FindResource("FdTextTertiaryBrush"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            Margin = new Thickness(0, 16, 0, 0)
        };
        stack.Children.Add(_status);

        stack.Children.Add(new TextBlock
        {
            Text = "После подтверждения на телефоне вход произойдёт автоматически.\n" +
                   "Если камера недоступна — закройте окно и введите 6-значный код.",
            FontSize = 11,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            TextAlignment = System.Windows.TextAlignment.Center,
            Foreground = (Brush)Application.Current.FindResource("FdTextTertiaryBrush"),
            Margin = new Thickness(0, 18, 0, 0)
        });

        Content = stack;

        _pollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        _pollTimer.Tick += async (_, _) => await PollAsync();

        Loaded += async (_, _) => await StartSessionAsync();
        // Stopping the timer on close, and the flag that keeps a pending creation from starting
        // it again, prevent polling and session recreation after the window is gone.
        Closed += (_, _) => { _closed = true; _pollTimer.Stop(); };
    }

    private async Task StartSessionAsync()
    {
        try
        {
            var session = await _api.CreatePairSessionAsync(default);
            // If the window closed while creation was pending, it must not show a QR or restart
            // the timer.
            if (_closed) return;
            _sessionId = session.SessionId;
            _qrImage.Source = GenerateQr($"fcpair:{session.SessionId}");
            _status.Text = "● ОЖИДАЕТ СКАНИРОВАНИЯ";
            _status.Foreground = (Brush)Application.Current.FindResource("FdOkBrush");
            // Polling begins only after a session exists, so the first tick comes about 2.5
            // seconds after the QR appears.
            _pollTimer.Start();
        }
        catch (Exception ex)
        {
            Logging.SaveLog("QrPair.Create", ex);
            _status.Text = "● СЕРВЕР НЕДОСТУПЕН — ВВЕДИТЕ КОД ВРУЧНУЮ";
            // On failure the timer is left stopped and nothing retries, so the user falls back to
            // manual entry.
            _status.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0xEF, 0x53, 0x50));
        }
    }

    private async Task PollAsync()
    {
        if (_polling || _sessionId == null) return;
        _polling = true;
        try
        {
            var auth = await _api.PollPairSessionAsync(_sessionId, default);
            if (auth != null)
            {
                // The timer stops before any further await so no later tick polls a session whose
                // tokens were already received.
                _pollTimer.Stop();
                _api.HandleAuthResponse(auth);
                Paired = true;
                _status.Text = "● ПОДТВЕРЖДЕНО ✓";
                _status.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x5E, 0xE0, 0xA4));
                // The short pause lets the confirmed status be seen before the window closes.
                await Task.Delay(500);
                DialogResult = true;
                Close();
            }
        }
        catch (CabinetException ex) when (ex.StatusCode == 404)
        {
            // Session expired — recreate.
            _pollTimer.Stop();
            // The id is replaced only if creation succeeds; if it fails, the timer stays stopped
            // and polling ends.
            await StartSessionAsync();
        }
        catch (Exception ex)
        {
            // Other errors are logged and ignored; the timer keeps running, so the next tick
            // retries the same session.
            Logging.SaveLog("QrPair.Poll", ex);
        }
        finally
        {
            // Cleared in every outcome so a failed or thrown poll does not block all later ticks.
            _polling = false;
        }
    }

    private static BitmapSource? GenerateQr(string content)
    {
        try
        {
            // Encodes at error-correction level M and renders a PNG at 8 pixels per module; any
            // exception returns null, which leaves the image empty.
            using var qrGen = new QRCoder.QRCodeGenerator();
            using var data = qrGen.CreateQrCode(content, QRCoder.QRCodeGenerator.ECCLevel.M);
            var png = new QRCoder.PngByteQRCode(data).GetGraphic(8);
            var img = new BitmapImage();
            using var ms = new System.IO.MemoryStream(png);
            img.BeginInit();
            img.StreamSource = ms;
            // OnLoad decodes the whole stream during EndInit, so disposing the MemoryStream when
            // the method returns does not lose the image; Freeze makes the bitmap read-only.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch
        {
            return null;
        }
    }
}
