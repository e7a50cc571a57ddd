/*
 * Runs a login dialog that signs the user in to the cabinet API in one of several ways. These are
 * a pairing session shown as two QR codes (a site page and a Telegram bot start link) that is
 * polled until confirmed elsewhere, a six-digit pair code typed in or picked up from the
 * clipboard, email and password, an emailed one-time code, and registration with a captcha and
 * email verification. Each success path passes the server's auth response to HandleAuthResponse,
 * directly or inside a code-window callback, then sets LoggedIn and DialogResult and closes the
 * window. A shared _busy flag, set through SetBusy around requests, disables the inputs and makes
 * polling and clipboard pickup skip their work. The pairing session renews itself on expiry a
 * limited number of times before asking for a manual refresh, and the Closed handler stops all
 * timers. ShowState keeps one of five panels visible at a time.
 */
using ServiceLib.Common;
using ServiceLib.Services.FastConnectCabinet;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using WpfMessageBox = System.Windows.MessageBox;

namespace v2rayN.Views;

/// <summary>
/// Окно входа: QR-пара (опрос, авто-вход, продление до 6 раз, кнопка «Обновить»),
/// код из 6 цифр, Telegram-ссылка, вход по почте и регистрация.
/// </summary>
public partial class LoginWindow : Window
{
    /// <summary>
    /// Drives the number of code cells, the digit count that triggers auto-redeem, and the exact
    /// length a clipboard code must have.
    /// </summary>
    private const int CodeLength = 6;
    private readonly CabinetApi _api;
    /// <summary>
    /// Parallel to _cells: index i holds the digit text shown inside cell i.
    /// </summary>
    private readonly TextBlock[] _cellDigits = new TextBlock[CodeLength];
    private readonly Border[] _cells = new Border[CodeLength];

    /// <summary>
    /// Fires once, two minutes after Loaded, to reveal the main help label; its tick handler stops
    /// it.
    /// </summary>
    private DispatcherTimer? _helpTimer;
    /// <summary>
    /// Set by OnGetCodeInTelegramClick and cleared only when OnWindowActivated accepts a clipboard
    /// code.
    /// </summary>
    private bool _awaitingCodeFromTelegram; // ждём код от бота — активация окна проверит буфер

    // --- мгновенный вход ---
    private const string BotUsername = "example_login_bot"; // для tg:// — быстрый путь в Telegram Desktop
    private const string SupportBotUrl = "https://t.me/example_help_bot";
    /// <summary>
    /// Counts silent restarts after expiry: the first session plus six renewals means seven
    /// sessions run before the Refresh button appears; a manual refresh resets the count.
    /// </summary>
    private const int MaxSilentRenewals = 6;

    /// <summary>
    /// True while a request runs; PollQrAsync and OnWindowActivated return early while it is set.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Belong to the current pairing session only; StopQrTimers stops and nulls both before a new
    /// session or after login.
    /// </summary>
    private DispatcherTimer? _qrPoll, _qrExpire;
    private int _renewals;
    private DispatcherTimer? _tgHelpTimer;
    /// <summary>
    /// Null until the first session is created; stays set from the last successful session even
    /// after expiry or a failed restart, so SiteUrl and TelegramWebUrl keep returning the old
    /// links.
    /// </summary>
    private string? _qrSessionId;
    /// <summary>
    /// Set in the Closed handler and checked after the session request returns, so a late response
    /// does not start timers on a closed window.
    /// </summary>
    private bool _closed;
    private bool _syncingPassword; // чтобы не зациклиться между PasswordBox и TextBox

    public LoginWindow(CabinetApi api)
    {
        _api = api;
        InitializeComponent();
        Common.DarkTitleBar.Apply(this);
        Common.DarkTitleBar.RoundCorners(this);
        BuildCodeCells();

        // Kept enabled for the window's lifetime; the Closed handler disables it and stops it.
        LoginTunnel.Enabled = true;

        Loaded += (_, _) =>
        {
            // Not awaited; StartQrSessionAsync catches its own failures and shows them in the QR
            // status label.
            _ = StartQrSessionAsync();
            _helpTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
            _helpTimer.Tick += (_, _) =>
            {
                _helpTimer?.Stop();
                lblHelpMain.Visibility = Visibility.Visible;
            };
            _helpTimer.Start();
        };
        // Вернулись в окно — пробуем взять код из буфера (бот прислал, пользователь нажал)
        Activated += OnWindowActivated;
        // _closed is set first so a session request still in flight sees it when it returns.
        // LoginTunnel.Stop runs on the thread pool so the UI thread does not wait for it.
        Closed += (_, _) =>
        {
            _closed = true;
            LoginTunnel.Enabled = false;
            Task.Run(LoginTunnel.Stop);
            StopQrTimers();
            _helpTimer?.Stop();
            _tgHelpTimer?.Stop();
        };
    }

    /// <summary>
    /// Set to true only right before DialogResult = true and Close on a successful path, so callers
    /// can read it after ShowDialog.
    /// </summary>
    public bool LoggedIn { get; private set; }

    /// <summary>
    /// FindResource throws if the key is missing, so every brush key used here must exist in the
    /// window's resources.
    /// </summary>
    private Brush Tok(string key) => (Brush)FindResource(key);
    private void OnCloseClick(object sender, MouseButtonEventArgs e) => Close();


    // ========================================================= код из 6 цифр

    private void BuildCodeCells()
    {
        // Each cell is a fixed 44 by 52 border with an 8-unit gap on the left, except the first,
        // and holds one monospaced digit.
        for (var i = 0; i < CodeLength; i++)
        {
            var digit = new TextBlock
            {
                FontFamily = (FontFamily)FindResource("FdMono"),
                FontSize = 22,
                Foreground = Tok("FdTextPrimaryBrush"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            var cell = new Border
            {
                Width = 44,
                Height = 52,
                Margin = new Thickness(i == 0 ? 0 : 8, 0, 0, 0),
                Background = Tok("FdBgCardBrush"),
                BorderBrush = Tok("FdStrokeBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Child = digit
            };
            _cells[i] = cell;
            _cellDigits[i] = digit;
            codeCells.Children.Add(cell);
        }

        // An empty string leaves all cells blank and marks cell 0 as the active one.
        UpdateCells("");
    }

    /// <summary>
    /// Fills cell i with digits[i] and marks as active only the cell at index digits.Length. For
    /// "123" cell 3 gets the accent border and glow. For six digits no cell is active, because the
    /// index would be past the end. Callers must pass at most CodeLength digits.
    /// </summary>
    private void UpdateCells(string digits)
    {
        for (var i = 0; i < CodeLength; i++)
        {
            _cellDigits[i].Text = i < digits.Length ? digits[i].ToString() : "";
            var active = i == digits.Length && digits.Length < CodeLength;
            _cells[i].BorderBrush = active ? Tok("FdAccentBrush") : Tok("FdStrokeBrush");
            _cells[i].Effect = active
                ? new DropShadowEffect
                {
                    Color = ((SolidColorBrush)Tok("FdAccentBrush")).Color,
                    BlurRadius = 8,
                    ShadowDepth = 0,
                    Opacity = 0.35
                }
                : null;
        }
    }

    /// <summary>
    /// Keeps only digits, cut to six, then updates the cells and the button. A full code is
    /// submitted at once. For example, pasting "12-34 567" becomes "1234567" and then "123456",
    /// which triggers RedeemAsync.
    /// </summary>
    private void OnCodeTextChanged(object sender, TextChangedEventArgs e)
    {
        var digits = new string((txtCode.Text ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length > CodeLength)
        {
            digits = digits[..CodeLength];
        }

        if (txtCode.Text != digits)
        {
            // вставили слипшийся текст с цифрами вперемешку — оставляем только цифры
            txtCode.TextChanged -= OnCodeTextChanged;
            txtCode.Text = digits;
            txtCode.CaretIndex = digits.Length;
            txtCode.TextChanged += OnCodeTextChanged;
        }

        UpdateCells(digits);
        btnRedeem.IsEnabled = !_busy && digits.Length == CodeLength;
        // Any edit clears the previous redeem error or hint.
        lblCodeError.Text = "";

        // Also reached when OnWindowActivated writes a clipboard code into the box, which is how
        // that path logs in without a click.
        if (digits.Length == CodeLength)
        {
            _ = RedeemAsync(digits);
        }
    }

    private async void OnRedeemClick(object sender, RoutedEventArgs e)
    {
        // Re-reads the box instead of trusting the button state; anything other than exactly six
        // digits is ignored.
        var digits = new string((txtCode.Text ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length != CodeLength)
        {
            return;
        }

        await RedeemAsync(digits);
    }

    /// <summary>
    /// Disables the inputs, exchanges the code for an auth response, stores it, and closes the
    /// dialog as logged in. Failures are shown under the code cells, and the inputs are re-enabled
    /// in finally.
    /// </summary>
    private async Task RedeemAsync(string code)
    {
        SetBusy(true);
        try
        {
            var auth = await _api.RedeemPairCodeAsync(code);
            _api.HandleAuthResponse(auth);
            LoggedIn = true;
            DialogResult = true;
            Close();
        }
        catch (CabinetException ex)
        {
            lblCodeError.Foreground = Tok("FdErrorBrush");
            // 404 is treated as a wrong or stale code, 403 as a deactivated account and 429 as
            // rate limiting; other statuses show their number.
            lblCodeError.Text = ex.StatusCode switch
            {
                404 => "Код неверный или устарел — получите новый в Telegram",
                403 => "Аккаунт деактивирован",
                429 => "Слишком много попыток. Попробуйте через минуту.",
                _ => $"Ошибка {ex.StatusCode}"
            };
        }
        catch (Exception ex)
        {
            lblCodeError.Text = "Сетевая ошибка: " + ex.Message;
        }
        finally
        {
            // Runs on success too, after Close; SetBusy only touches controls and fields, so the
            // closed window is still safe to update.
            SetBusy(false);
        }
    }

    /// <summary>Ссылка на страницу подтверждения входа в кабинете для текущей сессии.</summary>
    private string? SiteUrl => _qrSessionId == null
        ? null
        : $"https://cabinet.example/tv?s={_qrSessionId}";

    /// <summary>Ссылка для бота — та же сессия, что и в QR-коде, поэтому подтверждение из
    /// Telegram входит в то же окно.</summary>
    private string? TelegramWebUrl => _qrSessionId == null
        ? null
        : $"https://t.me/{BotUsername}?start=pc_{_qrSessionId}";

    /// <summary>
    /// Returns to the QR panel without creating a new session; the current one keeps polling.
    /// </summary>
    private void OnShowQrClick(object sender, MouseButtonEventArgs e) => ShowState(panelQr);
    private void OnQrRefreshClick(object sender, RoutedEventArgs e)
    {
        // A manual refresh gives the new session the full silent-renewal budget again.
        _renewals = 0;
        _ = StartQrSessionAsync();
    }

    /// <summary>Новая сессия + два кода (для сайта и для бота) + опрос + авто-продление.
    /// Готовит сразу оба пути, чтобы переключение было мгновенным.</summary>
    private async Task StartQrSessionAsync()
    {
        // Old timers are stopped first so an old poll or expiry tick cannot act while the session
        // is being replaced.
        StopQrTimers();
        // Undoes what MarkQrExpired or an earlier failure left behind: the dimmed plate, the
        // warning colours and the visible Refresh button.
        btnQrRefresh.Visibility = Visibility.Collapsed;
        qrPlate.Opacity = 1;
        qrDot.Fill = Tok("FdAccentBrush");
        lblQrStatus.Foreground = Tok("FdTextTertiaryBrush");
        lblQrStatus.Text = "СОЗДАЁМ СЕССИЮ…";
        try
        {
            var session = await _api.CreatePairSessionAsync();
            // A window closed while the request was pending starts no new timers.
            if (_closed)
            {
                return;
            }

            // Stored before the images are built because SiteUrl and TelegramWebUrl read it; both
            // QR codes carry the same session.
            _qrSessionId = session.SessionId;
            imgQr.Source = Common.QRCodeWindowsUtils.GetQRCode(SiteUrl);
            imgTgQr.Source = Common.QRCodeWindowsUtils.GetQRCode(TelegramWebUrl);
            lblQrStatus.Text = "ЖДЁМ ПОДТВЕРЖДЕНИЯ · ВОЙДЁМ САМИ";
            StartDotPulse();

            // Polls every 2.5 seconds until a poll returns auth, the session expires, or
            // StopQrTimers runs.
            _qrPoll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
            _qrPoll.Tick += async (_, _) => await PollQrAsync();
            _qrPoll.Start();

            // Renews 15 seconds before the server's stated expiry, never sooner than 60 seconds.
            // ExpiresIn 300 gives 285 s; ExpiresIn 40 gives max(60, 25) = 60 s.
            var lifeSeconds = Math.Max(60, session.ExpiresIn - 15);
            _qrExpire = new DispatcherTimer { Interval = TimeSpan.FromSeconds(lifeSeconds) };
            _qrExpire.Tick += (_, _) => OnSessionExpired();
            _qrExpire.Start();
        }
        catch (Exception ex)
        {
            // On failure no timers are started, so nothing retries until the user presses Refresh
            // or one of the Telegram or browser buttons.
            Logging.SaveLog("Login.StartQr", ex);
            lblQrStatus.Foreground = Tok("FdErrorBrush");
            lblQrStatus.Text = "НЕТ СВЯЗИ С СЕРВЕРОМ";
            btnQrRefresh.Visibility = Visibility.Visible;
        }
    }

    /// <summary>Код истёк: продлеваем сами до лимита, потом — ручное «Обновить».</summary>
    private void OnSessionExpired()
    {
        // Reached from the expiry timer and from a 404 while polling. While under the limit it
        // counts a renewal and starts a fresh session; after the limit it marks the QR as expired
        // and waits for the user.
        if (_renewals < MaxSilentRenewals)
        {
            _renewals++;
            _ = StartQrSessionAsync();
            return;
        }

        MarkQrExpired();
    }

    /// <summary>Пульсация точек ожидания на обеих панелях.</summary>
    private void StartDotPulse()
    {
        // Both dots fade from full opacity to 0.28 over 1.4 s and back, forever, until
        // MarkQrExpired removes the animation on qrDot.
        foreach (var dot in new[] { qrDot, tgDot })
        {
            dot.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0.28, new Duration(TimeSpan.FromMilliseconds(1400)))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            });
        }
    }

    private async Task PollQrAsync()
    {
        // Skipped before the first session exists and while another request runs, so a redeem or
        // email login is not raced by a poll.
        if (_qrSessionId == null || _busy)
        {
            return;
        }

        try
        {
            var auth = await _api.PollPairSessionAsync(_qrSessionId);
            // Null means the session is not confirmed yet; the next timer tick asks again.
            if (auth == null)
            {
                return;
            }

            // Timers stop before the auth is handled so no further tick polls a session that is
            // already used.
            StopQrTimers();
            _api.HandleAuthResponse(auth);
            LoggedIn = true;
            DialogResult = true;
            Close();
        }
        catch (CabinetException ex) when (ex.StatusCode == 404)
        {
            OnSessionExpired(); // сессия сгорела — продлеваем или показываем «Обновить»
        }
        catch (Exception ex)
        {
            // Other errors are only logged; the poll timer keeps running and tries again on the
            // next tick.
            Logging.SaveLog("Login.PollQr", ex);
        }
    }

    /// <summary>
    /// Stops the timers, dims the QR plate to 0.35 and turns the status to a warning. It also marks
    /// the Telegram link as stale, since both share the expired session.
    /// </summary>
    private void MarkQrExpired()
    {
        StopQrTimers();
        qrPlate.Opacity = 0.35;
        // Passing null removes the pulse animation so the Opacity value set next takes effect.
        qrDot.BeginAnimation(OpacityProperty, null);
        qrDot.Opacity = 1;
        qrDot.Fill = Tok("FdWarnBrush");
        lblQrStatus.Foreground = Tok("FdWarnBrush");
        lblQrStatus.Text = "КОД УСТАРЕЛ — НАЖМИТЕ «ОБНОВИТЬ»";
        lblTgStatus.Text = "ССЫЛКА УСТАРЕЛА";
        btnQrRefresh.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Safe to call repeatedly: a null timer is skipped and both fields end up null.
    /// </summary>
    private void StopQrTimers()
    {
        _qrPoll?.Stop();
        _qrPoll = null;
        _qrExpire?.Stop();
        _qrExpire = null;
    }

    /// <summary>Открывает бота с подтверждением входа. Если зарегистрирован протокол tg://
    /// (Telegram Desktop), пробуем его; иначе — ссылка t.me, которую подхватит Telegram
    /// или откроет браузер.</summary>
    private static void OpenTelegram(string startParam)
    {
        // Both forms carry the same start parameter; the tg: form goes straight to a registered
        // Telegram client.
        var tgUri = $"tg://resolve?domain={BotUsername}&start={startParam}";
        var httpsUri = $"https://t.me/{BotUsername}?start={startParam}";
        // The tg: link is tried only when a protocol handler is registered and opening it
        // succeeds; otherwise the https link is used.
        if (IsTelegramDesktopRegistered() && TryOpen(tgUri))
        {
            return;
        }

        TryOpen(httpsUri);
    }

    /// <summary>
    /// Checks the default value of the tg protocol's open command in HKEY_CLASSES_ROOT. A missing
    /// key, a missing or blank value, or any registry exception all count as not registered.
    /// </summary>
    private static bool IsTelegramDesktopRegistered()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"tg\shell\open\command");
            var value = key?.GetValue(null) as string;
            return value != null && !string.IsNullOrWhiteSpace(value);
        }
        catch
        {
            return false;
        }
    }


    /// <summary>Открывает ссылку через <see cref="ServiceLib.Common.SafeUrl"/>.</summary>
    private static bool TryOpen(string uri) => ServiceLib.Common.SafeUrl.Open(uri);

    // ============================== Telegram ==============================

    private void OnTelegramClick(object sender, RoutedEventArgs e)
    {
        // Without a session there is no link to open, so this only starts one and the user has to
        // press the button again.
        if (_qrSessionId == null)
        {
            _ = StartQrSessionAsync();
            return;
        }

        ShowState(panelTg);
        // открываем Telegram сразу; если не откроется — через 20 секунд покажем подсказку
        OpenTelegram($"pc_{_qrSessionId}");
        // Each click hides the hint and restarts the 20-second countdown, so repeated clicks do
        // not show it early.
        lblHelpTg.Visibility = Visibility.Collapsed;
        _tgHelpTimer?.Stop();
        _tgHelpTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        _tgHelpTimer.Tick += (_, _) =>
        {
            _tgHelpTimer?.Stop();
            lblHelpTg.Visibility = Visibility.Visible;
        };
        _tgHelpTimer.Start();
    }

    /// <summary>
    /// Copies the bot link for the current session. Clipboard access can throw when another process
    /// holds it; that failure is only logged and the button text stays unchanged.
    /// </summary>
    private void OnCopyTgLinkClick(object sender, MouseButtonEventArgs e)
    {
        if (TelegramWebUrl == null)
        {
            return;
        }

        try
        {
            Clipboard.SetText(TelegramWebUrl);
            btnCopyTgLink.Text = "Ссылка скопирована ✓";
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Login.CopyLink", ex);
        }
    }

    /// <summary>
    /// Opens the confirmation page of the same session the QR code shows; polling picks up the
    /// confirmation made in the browser.
    /// </summary>
    private void OnBrowserClick(object sender, RoutedEventArgs e)
    {
        if (SiteUrl == null)
        {
            _ = StartQrSessionAsync();
            return;
        }

        TryOpen(SiteUrl);
        lblQrStatus.Text = "ВОЙДИТЕ В БРАУЗЕРЕ И НАЖМИТЕ «ПОДТВЕРДИТЬ»";
    }

    private void OnGetCodeInTelegramClick(object sender, RoutedEventArgs e)
    {
        // Lets OnWindowActivated accept a clipboard code even though the code panel is not the one
        // shown.
        _awaitingCodeFromTelegram = true;
        OpenTelegram("paircode");
        lblCodeError.Foreground = Tok("FdTextSecondaryBrush");
        lblCodeError.Text = "Код придёт в бот — нажмите на него и вернитесь сюда";
    }

    private void OnSupportClick(object sender, MouseButtonEventArgs e) => TryOpen(SupportBotUrl);

    private void OnBackToMainClick(object sender, MouseButtonEventArgs e) => ShowState(panelQr);

    /// <summary>При возврате в окно берём код из буфера, если открыт экран кода или ждём код
    /// от бота. В буфере должен быть ровно код из 6 цифр, отличный от уже введённого.</summary>
    private void OnWindowActivated(object? sender, EventArgs e)
    {
        // Clipboard pickup runs only when the code panel is visible or a code from the bot is
        // expected, and never during a request.
        if (_busy || (panelPairCode.Visibility != Visibility.Visible && !_awaitingCodeFromTelegram))
        {
            return;
        }

        string clip;
        try
        {
            // Clipboard calls can throw when another process holds it; any failure simply skips
            // this activation.
            if (!Clipboard.ContainsText())
            {
                return;
            }

            clip = Clipboard.GetText() ?? "";
        }
        catch
        {
            return;
        }

        // Accepts text with exactly six digits and exactly six non-whitespace characters. "123
        // 456" passes, while "Code: 123456" has 11 non-whitespace characters and is rejected. A
        // code equal to the current box text is ignored so each activation does not resubmit it.
        var digits = new string(clip.Where(char.IsDigit).ToArray());
        var nonWhitespace = new string(clip.Where(c => !char.IsWhiteSpace(c)).ToArray());
        if (digits.Length != CodeLength || nonWhitespace.Length != CodeLength || digits == (txtCode.Text ?? ""))
        {
            return; // не код: текст вокруг или это то, что уже введено
        }

        // Writing the text runs OnCodeTextChanged, which fills the cells and calls RedeemAsync.
        // The label colour is reset first because the Telegram hint had set it to the secondary
        // brush.
        _awaitingCodeFromTelegram = false;
        ShowState(panelPairCode);
        lblCodeError.Foreground = Tok("FdErrorBrush");
        txtCode.Text = digits;
    }

    // ========================= вход по почте/паролю =========================

    private void OnTogglePasswordClick(object sender, MouseButtonEventArgs e)
        => TogglePlain(txtPassword, txtPasswordPlain, eyePasswordSlash, (Border)sender);

    private void OnToggleRegPasswordClick(object sender, MouseButtonEventArgs e)
        => TogglePlain(txtRegPassword, txtRegPasswordPlain, eyeRegSlash, (Border)sender);

    /// <summary>Глаз: показывает или скрывает пароль. Два поля держим в синхроне
    /// под флагом, чтобы обратный ход не зациклился.</summary>
    private void TogglePlain(PasswordBox secret, TextBox plain, System.Windows.Shapes.Path slash, Border eye)
    {
        // Whichever field is about to become visible receives the current value, so the password
        // survives the switch either way. The flag stops OnPasswordPlainChanged from writing the
        // copy back.
        var show = plain.Visibility != Visibility.Visible;
        _syncingPassword = true;
        if (show)
        {
            plain.Text = secret.Password;
        }
        else
        {
            secret.Password = plain.Text;
        }
        _syncingPassword = false;

        plain.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        secret.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        slash.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        eye.ToolTip = show ? "Скрыть пароль" : "Показать пароль";
        if (show)
        {
            plain.Focus();
            plain.CaretIndex = plain.Text.Length;
        }
        else
        {
            secret.Focus();
        }
    }

    /// <summary>
    /// Mirrors the visible plain-text box into the PasswordBox, so login always reads
    /// txtPassword.Password no matter which field is shown. Writes made by TogglePlain are ignored.
    /// </summary>
    private void OnPasswordPlainChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncingPassword)
        {
            return;
        }

        _syncingPassword = true;
        txtPassword.Password = txtPasswordPlain.Text;
        _syncingPassword = false;
    }

    /// <summary>
    /// Same mirroring for the registration password, so OnRegisterClick can read
    /// txtRegPassword.Password.
    /// </summary>
    private void OnRegPasswordPlainChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncingPassword)
        {
            return;
        }

        _syncingPassword = true;
        txtRegPassword.Password = txtRegPasswordPlain.Text;
        _syncingPassword = false;
    }

    private void OnEmailFieldsChanged(object sender, TextChangedEventArgs e) => RefreshEmailButton();
    private void OnPasswordChanged(object sender, RoutedEventArgs e) => RefreshEmailButton();

    private void RefreshEmailButton()
    {
        phEmail.Visibility = string.IsNullOrEmpty(txtEmail.Text) ? Visibility.Visible : Visibility.Collapsed;
        phPassword.Visibility = txtPassword.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        var emailOk = Regex.IsMatch(txtEmail.Text ?? "", @".+@.+\..+");
        var passOk = txtPassword.Password.Length >= 6;
        btnEmailLogin.IsEnabled = !_busy && emailOk && passOk;

        lblEmailError.Text = "";
        boxPassword.BorderBrush = Tok("FdStrokeBrush");
    }

    /// <summary>
    /// The button is enabled only after RefreshEmailButton's checks pass, so the email and password
    /// are sent as typed, with the email trimmed.
    /// </summary>
    private async void OnEmailLoginClick(object sender, RoutedEventArgs e)
    {
        var email = txtEmail.Text?.Trim() ?? "";
        var password = txtPassword.Password ?? "";
        SetBusy(true);
        try
        {
            AuthResponse auth = await _api.EmailLoginAsync(email, password);
            _api.HandleAuthResponse(auth);
            LoggedIn = true;
            DialogResult = true;
            Close();
        }
        catch (CabinetException ex)
        {
            lblEmailError.Text = ex.StatusCode switch
            {
                401 => "Неверная почта или пароль",
                404 => "Аккаунт не найден",
                422 => "Проверьте корректность данных",
                _ => $"Ошибка {ex.StatusCode}"
            };
            // The red border stays until the next edit runs RefreshEmailButton; SetBusy(false)
            // keeps it.
            boxPassword.BorderBrush = Tok("FdErrorBrush");
        }
        catch (Exception ex)
        {
            lblEmailError.Text = "Сетевая ошибка: " + ex.Message;
        }
        finally
        {
            SetBusy(false);
        }
    }

    // ========================== регистрация ==========================

    private void OnRegFieldsChanged(object sender, TextChangedEventArgs e) => RefreshRegisterButton();
    private void OnRegPasswordChanged(object sender, RoutedEventArgs e) => RefreshRegisterButton();

    /// <summary>
    /// Keeps letters and digits only, in upper case: "ab-12 c" becomes "AB12C". The handler is
    /// detached while rewriting to avoid re-entry. The accent border at four or more characters is
    /// only visual and does not affect the register button.
    /// </summary>
    private void OnReferralChanged(object sender, TextChangedEventArgs e)
    {
        // оставляем только буквы и цифры в верхнем регистре
        var referral = new string((txtRegReferral.Text ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (txtRegReferral.Text != referral)
        {
            txtRegReferral.TextChanged -= OnReferralChanged;
            txtRegReferral.Text = referral;
            txtRegReferral.CaretIndex = referral.Length;
            txtRegReferral.TextChanged += OnReferralChanged;
        }

        phRegReferral.Visibility = referral.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        boxReferral.BorderBrush = referral.Length >= 4 ? Tok("FdAccentBrush") : Tok("FdStrokeBrush");
    }

    /// <summary>
    /// Registration needs a valid-looking email, a password of at least eight characters and the
    /// agreement checkbox ticked; the name and referral are optional.
    /// </summary>
    private void RefreshRegisterButton()
    {
        phRegName.Visibility = string.IsNullOrEmpty(txtRegName.Text) ? Visibility.Visible : Visibility.Collapsed;
        phRegEmail.Visibility = string.IsNullOrEmpty(txtRegEmail.Text) ? Visibility.Visible : Visibility.Collapsed;
        phRegPassword.Visibility = txtRegPassword.Password.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

        var emailOk = Regex.IsMatch(txtRegEmail.Text ?? "", @".+@.+\..+");
        var passOk = txtRegPassword.Password.Length >= 8;
        btnRegister.IsEnabled = !_busy && emailOk && passOk && chkRegAgree.IsChecked == true;
        lblRegError.Text = "";
    }

    private void OnRegAgreeChanged(object sender, RoutedEventArgs e) => RefreshRegisterButton();

    /// <summary>Юридические ссылки открываем в браузере, а не внутри окна.</summary>
    private void OnLegalLink(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // A failure to start the browser is ignored, and the event is marked handled either way so
        // the window never navigates itself.
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
        }

        e.Handled = true;
    }

    /// <summary>
    /// Runs in order: captcha, account creation, email confirmation in a code window, trial
    /// activation, then closing as logged in. Each step that fails leaves the window open with a
    /// message in the registration error label.
    /// </summary>
    private async void OnRegisterClick(object sender, RoutedEventArgs e)
    {
        var email = txtRegEmail.Text?.Trim() ?? "";
        var password = txtRegPassword.Password ?? "";
        var name = txtRegName.Text?.Trim();
        var referral = txtRegReferral.Text?.Trim();
        // A blank referral is sent as null rather than as an empty string.
        if (string.IsNullOrWhiteSpace(referral))
        {
            referral = null;
        }

        // проверка «я не робот» перед регистрацией
        var captcha = new FcCaptchaWindow { Owner = this };
        // Modal; the window is not marked busy yet. An empty token means the check was not passed,
        // and Failed tells apart a captcha that could not load from one that was not solved.
        captcha.ShowDialog();
        if (string.IsNullOrEmpty(captcha.Token))
        {
            lblRegError.Text = captcha.Failed
                ? "Не открылась проверка «я не робот». Зарегистрируйтесь на cabinet.example и войдите здесь."
                : "Проверка «я не робот» не пройдена — попробуйте ещё раз";
            return;
        }

        SetBusy(true);
        try
        {
            // The name field is optional; left empty, the account takes a placeholder name.
            await _api.EmailRegisterAsync(string.IsNullOrEmpty(name) ? "Пользователь" : name, email, password, referral, captcha.Token);
        }
        catch (CabinetException ex)
        {
            // 409, 422 and 429 get their own messages; other statuses are described from the code
            // and the response body by CabinetErrorText.
            lblRegError.Text = ex.StatusCode switch
            {
                409 => "Эта почта уже занята — войдите по ней",
                422 => "Проверьте почту и пароль (не короче 8 символов)",
                429 => "Слишком много попыток с этого адреса — попробуйте позже",
                _ => CabinetErrorText.Describe(ex.StatusCode, ex.Body)
            };
            // No finally here, so each failing branch restores the inputs itself before returning;
            // the success path does so below.
            SetBusy(false);
            return;
        }
        catch (Exception ex)
        {
            lblRegError.Text = "Сетевая ошибка: " + ex.Message;
            SetBusy(false);
            return;
        }
        SetBusy(false);

        // подтверждение почты кодом из письма
        var codeWindow = new FcCodeWindow(
            "Подтвердите почту",
            $"Мы отправили письмо на {email}. Введите код из письма — и сразу включим 3 дня бесплатно.",
            async code =>
            {
                // Returns null on success and an error text otherwise. The auth response is stored
                // here, before the code window closes.
                try
                {
                    var auth = await _api.VerifyEmailCodeAsync(email, code);
                    _api.HandleAuthResponse(auth);
                    return null;
                }
                catch (CabinetException ex) when (ex.StatusCode == 429)
                {
                    return "Слишком много попыток — подождите минуту";
                }
                catch (CabinetException)
                {
                    return "Код не подошёл или устарел. Проверьте письмо или пришлите новое";
                }
                catch (Exception ex)
                {
                    return "Сетевая ошибка: " + ex.Message;
                }
            },
            async () =>
            {
                // Returns null when the email was sent again; 429 gets its own wait message.
                try
                {
                    await _api.ResendVerifyCodeAsync(email);
                    return null;
                }
                catch (Exception ex)
                {
                    return ex is CabinetException { StatusCode: 429 }
                        ? "Слишком часто — попробуйте через минуту"
                        : "Не получилось отправить, попробуйте ещё раз";
                }
            })
        { Owner = this };
        // The account already exists at this point, so closing the code window leaves the user
        // with instructions to confirm and log in later.
        if (codeWindow.ShowDialog() != true)
        {
            lblRegError.Text = "Аккаунт создан. Подтвердите почту кодом из письма — или по ссылке в нём — и войдите.";
            return;
        }

        // после подтверждения почты включаем пробный период
        try
        {
            // Any failure to start the trial is ignored; the verified account is logged in
            // regardless.
            await _api.ActivateTrialAsync();
        }
        catch
        {
        }

        LoggedIn = true;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Needs an address that passes the same email pattern as the login button. The code is sent
    /// with the window marked busy, then a code window handles entry and resending.
    /// </summary>
    private async void OnCodeLoginClick(object sender, MouseButtonEventArgs e)
    {
        var email = txtEmail.Text?.Trim() ?? "";
        if (!Regex.IsMatch(email, @".+@.+\..+"))
        {
            lblEmailError.Text = "Сначала впишите почту аккаунта";
            txtEmail.Focus();
            return;
        }

        SetBusy(true);
        try
        {
            await _api.SendLoginCodeAsync(email);
        }
        catch (Exception ex)
        {
            // 429 tells the user to wait; any other failure asks them to try again.
            lblEmailError.Text = ex is CabinetException { StatusCode: 429 }
                ? "Слишком часто — попробуйте через минуту"
                : "Не получилось отправить код, попробуйте ещё раз";
            SetBusy(false);
            return;
        }

        SetBusy(false);

        var codeWindow = new FcCodeWindow(
            "Код из письма",
            $"Если {email} зарегистрирована, на неё пришёл код из 6 цифр.",
            async code =>
            {
                // The auth from the emailed code is stored inside the callback, so a true dialog
                // result means the session is already set.
                try
                {
                    _api.HandleAuthResponse(await _api.LoginByCodeAsync(email, code));
                    return null;
                }
                catch (CabinetException ex) when (ex.StatusCode == 429)
                {
                    return "Слишком много попыток — подождите минуту";
                }
                catch (CabinetException)
                {
                    return "Код не подошёл или устарел — запросите новый";
                }
                catch (Exception ex)
                {
                    return "Сетевая ошибка: " + ex.Message;
                }
            },
            async () =>
            {
                // Any failure to resend gives the same retry message.
                try
                {
                    await _api.SendLoginCodeAsync(email);
                    return null;
                }
                catch
                {
                    return "Не получилось отправить, попробуйте ещё раз";
                }
            })
        { Owner = this };
        // Cancelling the code window keeps the user on the email panel.
        if (codeWindow.ShowDialog() != true)
        {
            return;
        }

        LoggedIn = true;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Shows only the matching one of the five panels; passing any other element hides all five.
    /// </summary>
    private void ShowState(FrameworkElement panel)
    {
        panelQr.Visibility = ReferenceEquals(panel, panelQr) ? Visibility.Visible : Visibility.Collapsed;
        panelTg.Visibility = ReferenceEquals(panel, panelTg) ? Visibility.Visible : Visibility.Collapsed;
        panelPairCode.Visibility = ReferenceEquals(panel, panelPairCode) ? Visibility.Visible : Visibility.Collapsed;
        panelEmail.Visibility = ReferenceEquals(panel, panelEmail) ? Visibility.Visible : Visibility.Collapsed;
        panelRegister.Visibility = ReferenceEquals(panel, panelRegister) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnSwitchToEmailClick(object sender, MouseButtonEventArgs e)
    {
        // Refreshing here makes the button state and placeholders match fields that may have been
        // filled earlier.
        ShowState(panelEmail);
        RefreshEmailButton();
        txtEmail.Focus();
    }

    private void OnSwitchToCodeClick(object sender, MouseButtonEventArgs e)
    {
        ShowState(panelPairCode);
        txtCode.Focus();
    }

    private void OnSwitchToRegisterClick(object sender, MouseButtonEventArgs e)
    {
        ShowState(panelRegister);
        RefreshRegisterButton();
        txtRegName.Focus();
    }

    /// <summary>
    /// Disables every input while a request runs and changes the three button captions. The buttons
    /// are switched off outright while busy and recomputed from their fields afterwards.
    /// </summary>
    private void SetBusy(bool busy)
    {
        _busy = busy;
        txtCode.IsEnabled = !busy;
        txtEmail.IsEnabled = !busy;
        txtPassword.IsEnabled = !busy;
        txtPasswordPlain.IsEnabled = !busy;
        txtRegName.IsEnabled = !busy;
        txtRegEmail.IsEnabled = !busy;
        txtRegPassword.IsEnabled = !busy;
        txtRegPasswordPlain.IsEnabled = !busy;
        txtRegReferral.IsEnabled = !busy;
        btnRedeem.Content = busy ? "Входим…" : "Войти";
        btnEmailLogin.Content = busy ? "Входим…" : "Войти";
        btnRegister.Content = busy ? "Создаём…" : "Создать аккаунт";
        if (busy)
        {
            btnRedeem.IsEnabled = false;
            btnEmailLogin.IsEnabled = false;
            btnRegister.IsEnabled = false;
        }
        else
        {
            // Counts digits in the box rather than its length, matching the redeem check, so a
            // failed six-digit code can be retried with a click.
            btnRedeem.IsEnabled = (txtCode.Text ?? "").Count(char.IsDigit) == CodeLength;
            // The refreshes clear the error labels; the error the request just wrote is kept.
            var (emailError, regError, passwordBorder) = (lblEmailError.Text, lblRegError.Text, boxPassword.BorderBrush);
            RefreshEmailButton();
            RefreshRegisterButton();
            (lblEmailError.Text, lblRegError.Text, boxPassword.BorderBrush) = (emailError, regError, passwordBorder);
        }
    }
}
