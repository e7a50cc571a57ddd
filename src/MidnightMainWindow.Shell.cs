/*
 * Drives the main window's shell: sidebar navigation highlighting, the tray icon and taskbar
 * badge, hide-to-tray and closing, update checks, automatic reconnection after sleep or network
 * changes, decorative animations and flag badges for server remarks. Most handlers read the shared
 * `_isConnected` flag and go through `ConnectAsync` and `DisconnectAsync` to change the tunnel;
 * `UpdateTrayMenu` and `ApplyStateIcons` mirror that flag into the tray and taskbar. Closing is a
 * two-pass process: `OnClosing` may hide, cancel, or cancel and disconnect first, then post
 * `Close` again. On that second pass `_userRequestedExit` is already set and the connection is
 * down, so the window really closes. Update checks go through `PcUpdateChecker`: automatic checks
 * only raise a banner, while manual checks open dialogs and may download and launch the installer.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using H.NotifyIcon;
using MaterialDesignThemes.Wpf;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using QRCoder;
using ServiceLib;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models;
using ServiceLib.Services;
using ServiceLib.Services.ZalbeLorCabinet;
using v2rayN.Common;

namespace v2rayN.Views;

public partial class MidnightMainWindow : Window
{
    #region Nav

    /// <summary>
    /// Restyles every nav entry in one pass. The entry whose key equals id gets the active styles,
    /// a visible side bar and primary text; every other entry gets the inactive look. The label
    /// colour is animated over 200 ms. An id that matches no key leaves all entries inactive and
    /// passes null to MoveNavIndicator.
    /// </summary>
    private void SetActiveNav(string id)
    {
        var map = new[]
        {
            ("vpn", navVpn, navVpnBar, navVpnIcon, navVpnText),
            ("account", navAccount, navAccountBar, navAccountIcon, navAccountText),
            ("topup", navTopup, navTopupBar, navTopupIcon, navTopupText),
            ("promo", navPromo, navPromoBar, navPromoIcon, navPromoText),
            ("devices", navDevices, navDevicesBar, navDevicesIcon, navDevicesText),
            ("referral", navReferral, navReferralBar, navReferralIcon, navReferralText),
            ("history", navHistory, navHistoryBar, navHistoryIcon, navHistoryText),
            ("support", navSupport, navSupportBar, navSupportIcon, navSupportText),
            ("faq", navFaq, navFaqBar, navFaqIcon, navFaqText),
            ("about", navAbout, navAboutBar, navAboutIcon, navAboutText),
        };

        Border active = null;
        foreach (var (key, btn, bar, icon, label) in map)
        {
            var on = key == id;
            btn.Style = (Style)FindResource(on ? "FdNavItemActive" : "FdNavItem");
            // Removes the local Transparent background that MoveNavIndicator puts on the active
            // item; a local value would otherwise override the background from the new style.
            btn.ClearValue(Border.BackgroundProperty);

            // Drops any locally set stroke so the icon style applied below decides the icon colour
            // again.
            icon.ClearValue(System.Windows.Shapes.Shape.StrokeProperty);
            bar.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            icon.Style = (Style)FindResource(on ? "FdIconActive" : "FdIcon");
            FdMotion.AnimateBrush(label, TextBlock.ForegroundProperty,
                (Brush)FindResource(on ? "FdTextPrimaryBrush" : "FdTextSecondaryBrush"), 200);
            // Only the matching entry is kept; if two keys matched, the last one would win.
            if (on) active = btn;
        }

        MoveNavIndicator(active);
    }

    /// <summary>
    /// Positions the sliding indicator under the active item. It passes the readiness flag as it
    /// stood before this call, so the first call gets false and later calls get true.
    /// </summary>
    private void MoveNavIndicator(Border activeItem)
    {
        // Posted at Render priority rather than run inline, so it executes after the style changes
        // made by SetActiveNav have been queued for processing.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(() =>
        {
            FdMotion.SlideIndicator(navIndicator, navLayer, activeItem, _navIndicatorReady);
            // When the indicator is hidden or no item is active, the per-item bars set by
            // SetActiveNav stay as the visible marker.
            if (navIndicator.Visibility != Visibility.Visible || activeItem == null) return;

            // From here on the sliding indicator marks the selection, so the active item's
            // background and all side bars are suppressed to avoid a double highlight.
            _navIndicatorReady = true;
            activeItem.Background = Brushes.Transparent;

            System.Windows.Shapes.Rectangle[] navBars = new[]
            {
                navVpnBar,
                navAccountBar,
                navTopupBar,
                navPromoBar,
                navDevicesBar,
                navReferralBar,
                navHistoryBar,
                navSupportBar,
                navFaqBar,
                navAboutBar,
            };

            foreach (System.Windows.Shapes.Rectangle bar in navBars)
            {
                bar.Visibility = Visibility.Collapsed;
            }
        }));
    }

    #endregion Nav

    #region Server picker

    private void OnSwitchServer(object sender, RoutedEventArgs e) { /* no-op, card is display only */ }

    #region Tray

    private void OnTrayLeftClick(object sender, RoutedEventArgs e)
    {
        ShowWindowFromTray();
    }

    private void OnTrayShowClick(object sender, RoutedEventArgs e)
    {
        ShowWindowFromTray();
    }

    /// <summary>
    /// Prepares a tray-only start: the window is minimised and kept off the taskbar.
    /// ShowWindowFromTray brings it back.
    /// </summary>
    public void StartInTray()
    {
        _startInTray = true;
        ShowInTaskbar = false;
        WindowState = WindowState.Minimized;
    }

    /// <summary>
    /// Restores the window from the tray. It shows the window, un-minimises it through both WPF and
    /// the native restore call, activates it and gives it focus.
    /// </summary>
    private void ShowWindowFromTray()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        var h = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // Setting WindowState alone may not restore a window hidden while
        // minimized by StartInTray.
        if (h != IntPtr.Zero && IsIconic(h)) ShowWindow(h, SwRestore);
        FitToWorkArea();
        Activate();
        // Switching Topmost on and off again lifts the window above other windows without leaving
        // it pinned on top.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    private async void OnTrayConnectClick(object sender, RoutedEventArgs e)
    {
        // The tray item does nothing while already connected, so a second click cannot start a
        // parallel connect.
        if (!_isConnected)
        {
            await ConnectAsync(false);
        }
    }

    private async void OnTrayDisconnectClick(object sender, RoutedEventArgs e)
    {
        // The persisted WasConnected flag is cleared before the state check, so an explicit tray
        // disconnect is recorded even when the tunnel is already down.
        VpnModeSettings.WasConnected = false;
        if (_isConnected)
        {
            await DisconnectAsync();
        }
    }

    private async void OnTrayExitClick(object sender, RoutedEventArgs e)
    {
        // Set first so that OnClosing, which checks this flag, skips the minimise-to-tray prompt
        // during shutdown.
        _userRequestedExit = true;
        if (_isConnected)
        {
            try { await DisconnectAsync(); } catch { /* best-effort */ }
        }

        // Zapret в сервисном процессе пережил бы наш выход — стопаем его явно с коротким бюджетом.
        try
        {
            // Waits at most three seconds for the zapret stop; if the service answers slower, exit
            // proceeds while that call is still pending.
            await Task.WhenAny(TunServiceClient.Instance.StopZapretAsync(), Task.Delay(3000));
        }
        catch { /* best-effort */ }

        // The tray icon is disposed before shutdown so it does not remain in the notification
        // area.
        trayIcon?.Dispose();
        Application.Current.Shutdown();
    }

    #endregion Tray

    #region TopBar / Dial icon

    /// <summary>
    /// Syncs the tray menu and tooltip with `_isConnected`. Each menu item is null-checked, and the
    /// tooltip is skipped once the tray icon is removed. It ends by applying the non-connecting
    /// state icons.
    /// </summary>
    private void UpdateTrayMenu()
    {
        if (miConnect != null) miConnect.IsEnabled = !_isConnected;
        if (miDisconnect != null) miDisconnect.IsEnabled = _isConnected;
        try
        {
            if (trayIcon != null && !_trayRemoved)
            {
                trayIcon.ToolTipText = _isConnected ? "ZalbeLor — подключено" : "ZalbeLor — отключено";
            }
        }
        catch (Exception ex) { Logging.SaveLog("Midnight.UpdateTrayMenu", ex); }

        ApplyStateIcons(false);
    }

    // Иконки состояния трея и таскбара грузим из ресурсов приложения и замораживаем.
    private static ImageSource LoadStateImage(string file)
    {
        // A frozen bitmap is read-only and can be shared across threads, which lets the state
        // images be loaded once and reused.
        var bi = new BitmapImage(new Uri($"pack://application:,,,/Resources/{file}"));
        bi.Freeze();
        return bi;
    }

    /// <summary>
    /// Chooses icons from three states; connecting takes precedence over `_isConnected`. Example:
    /// connecting=true while `_isConnected` is true still shows the connecting tray icon and badge.
    /// When disconnected, the overlay is set to null, which clears the taskbar badge.
    /// </summary>
    private void ApplyStateIcons(bool connecting)
    {
        try
        {
            // Иконка трея по состоянию: подключаемся / подключено / отключено.
            var icon = connecting
                ? TrayConnectingImg
                : (_isConnected ? TrayOnImg : TrayOffImg);
            if (trayIcon != null && !_trayRemoved) trayIcon.IconSource = icon.Value;
            // Оверлей на кнопке таскбара: при подключении и когда подключено, иначе пусто.
            TaskbarItemInfo ??= new System.Windows.Shell.TaskbarItemInfo();
            TaskbarItemInfo.Overlay = connecting
                ? BadgeConnectingImg.Value
                : (_isConnected ? BadgeOnImg.Value : null);
            TaskbarItemInfo.Description = connecting ? "ZalbeLor — подключаемся" : (_isConnected ? "ZalbeLor — подключено" : "ZalbeLor — отключено");
        }
        catch (Exception ex) { Logging.SaveLog("Midnight.ApplyStateIcons", ex); }
    }

    #endregion TopBar / Dial icon

    /// <summary>
    /// The user chooses between hiding to the tray (Yes), aborting the close (Cancel) and quitting
    /// (No). When connected, the close is cancelled, the tunnel is disconnected, and Close is
    /// posted again.
    /// </summary>
    protected override async void OnClosing(CancelEventArgs e)
    {
        if (!_userRequestedExit)
        {
            var answer = MessageBox.Show(this,
                "Свернуть ZalbeLor в трей?\n\nДа — свернуть в трей (подключение продолжит работать)\nНет — закрыть приложение полностью",
                "ZalbeLor",
                MessageBoxButton.YesNoCancel,
                MessageBoxImage.Question);

            if (answer == MessageBoxResult.Yes)
            {
                // Cancelling and hiding keeps the process and the tunnel running; the window can
                // be reopened from the tray.
                e.Cancel = true;
                Hide();
                UpdateTrayMenu();
                return;
            }
            if (answer == MessageBoxResult.Cancel)
            {
                e.Cancel = true;
                return;
            }

            // Recorded so the second Close, posted after disconnecting, does not ask again.
            _userRequestedExit = true;
        }

        if (_isConnected)
        {
            // Cancel must be set before the first await: the Closing event is finished as soon as
            // this async void method yields, so a later assignment would have no effect.
            e.Cancel = true;
            try { await DisconnectAsync(); } catch (Exception ex) { Logging.SaveLog("Midnight.CloseDisconnect", ex); }
            // Forced to false even if disconnecting threw; otherwise the re-posted Close would
            // enter this branch again and loop.
            _isConnected = false;
            // Posted to the dispatcher so the new Close runs after the current closing pass has
            // returned; an InvalidOperationException from that call is logged and not rethrown.
            Dispatcher.BeginInvoke(new Action(() => { try { Close(); } catch (InvalidOperationException ex) { Logging.SaveLog("Midnight.CloseAfterDisconnect", ex); } }));
        }
        else
        {
            base.OnClosing(e);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        trayIcon?.Dispose();
        base.OnClosed(e);
    }

    #endregion Server picker

    #region Update

    /// <summary>
    /// Fire-and-forget manual check; CheckForUpdatesAsync catches its own exceptions, so the
    /// discarded task does not surface errors here.
    /// </summary>
    private void OnCheckUpdates(object? sender, MouseButtonEventArgs? e) => _ = CheckForUpdatesAsync(manual: true);

    /// <summary>
    /// The button stays disabled for the whole check and is re-enabled in finally. The "checked
    /// just now" text is written only after the check returns.
    /// </summary>
    private async void OnCheckUpdatesClick(object sender, RoutedEventArgs e)
    {
        abCheckUpdate.IsEnabled = false;
        abUpdateState.Text = "Проверяем…";
        try { await CheckForUpdatesAsync(manual: true); abUpdateState.Text = "Проверено только что"; }
        finally { abCheckUpdate.IsEnabled = true; }
    }

    private void OnAppLinkClick(object sender, MouseButtonEventArgs e)
    {
        // Maps the Tag of the clicked element to an external address. A missing or unknown Tag
        // yields null, and nothing is opened.
        var url = ((sender as FrameworkElement)?.Tag as string) switch
        {
            "android" => "https://downloads.example/apk",
            "pc" => "https://downloads.example/pc",
            "cabinet" => "https://cabinet.example/",
            "bot" => "https://t.me/example_support_bot",
            _ => null
        };
        if (url != null) OpenUrl(url);
    }

    /// <summary>
    /// Fetches the legal document for the Tag of the clicked element. Empty HTML shows a warning. A
    /// local sentinel is used as an application resource key whose Window is shown modally. Any
    /// other HTML is shown in a LegalDocWindow. Every exception is logged and reported with a
    /// generic message.
    /// </summary>
    private async void OnLegalDocClick(object sender, MouseButtonEventArgs e)
    {
        try
        {
            var html = await _api.GetLegalHtmlAsync(FdLegal.DocType((sender as FrameworkElement)?.Tag as string));
            if (string.IsNullOrWhiteSpace(html))
            {
                MessageBox.Show(this, "Не удалось загрузить документ. Попробуйте позже.", "ZalbeLor",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (FdLegal.IsLocalSentinel(html))
            {
                // The trimmed sentinel itself is the resource key; FindResource throws for an
                // unknown key, and that exception lands in the catch below.
                var res = Application.Current.FindResource(html.Trim());
                if (res is Window w)
                {
                    w.Owner = this;
                    w.ShowDialog();
                }
                return;
            }
            var win = new LegalDocWindow(FdLegal.DocTitle((sender as FrameworkElement)?.Tag as string), html) { Owner = this };
            win.ShowDialog();
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Midnight.LegalDoc", ex);
            MessageBox.Show(this, "Не удалось открыть документ.", "ZalbeLor",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    // Только при ручной проверке показываем окно «версия актуальна» / ошибку. Автопроверка при старте
    // (manual = false) молчит, если обновлений нет или сервис недоступен.
    private async Task CheckForUpdatesAsync(bool manual = false)
    {
        try
        {
            var current = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0";
            var (outcome, rel) = await PcUpdateChecker.CheckDetailedAsync(current, manual);
            Logging.SaveLog($"Midnight.Update: {outcome} (current={current}, latest={rel?.Version ?? "-"})");

            // Branch order: a network error, then no newer release, then an automatic check, then
            // a manual check with a release. Only the manual path opens dialogs; the automatic
            // path at most shows the banner.
            if (outcome == PcUpdateChecker.CheckOutcome.NetworkError)
            {
                if (manual)
                {
                    await Dispatcher.InvokeAsync(() => MessageBox.Show(this,
                        "Не удалось проверить обновления — сервис обновлений сейчас недоступен.\n\nПопробуйте через несколько минут.",
                        "Обновления", MessageBoxButton.OK, MessageBoxImage.Warning));
                }
                return;
            }

            if (rel == null)
            {
                if (manual)
                    await Dispatcher.InvokeAsync(() => MessageBox.Show(this, $"У вас последняя версия ZalbeLor {current}.",
                        "Обновления", MessageBoxButton.OK, MessageBoxImage.Information));
                return;
            }

            if (!manual)
            {
                await Dispatcher.InvokeAsync(() => ShowUpdateBanner(rel.Version));
                return;
            }

            // обновление есть → сначала окно с деталями и кнопками [Обновить сейчас] / [Напомнить позже]
            await Dispatcher.InvokeAsync(() =>
            {
                // UpdateAvailableWindow runs first. A false UpdateRequested means the user
                // postponed the update, and nothing is downloaded.
                var avail = new UpdateAvailableWindow(rel.Version, rel.Notes) { Owner = this };
                avail.ShowDialog();
                if (!avail.UpdateRequested) return; // напомним позже

                var win = new UpdateProgressWindow(rel.Version) { Owner = this };
                // Built inside the dispatcher callback, so Progress captures the UI
                // synchronization context and each report reaches the window on the UI thread.
                var progress = new Progress<(long Received, long Total)>(p => win.Report(p.Received, p.Total));
                string? setupPath = null;
                // The download starts on the thread pool before ShowDialog blocks. setupPath is
                // written before the window is switched to ready-to-install, so a confirmed
                // install always sees the downloaded path.
                _ = Task.Run(async () =>
                {
                    setupPath = await PcUpdateChecker.DownloadSetupAsync(rel, progress);
                    if (setupPath != null) win.ShowReadyToInstall(rel.Version);
                    else win.AllowCloseAndClose(); // ошибка — можно закрыть
                });
                // Blocks until the progress window is closed, either by the user or by
                // AllowCloseAndClose after a failed download.
                win.ShowDialog();
                if (win.InstallRequested && setupPath != null)
                {
                    if (_isConnected)
                    {
                        try { DisconnectAsync(); } catch { /* best-effort */ }
                    }
                    // A false result from InstallSetup is reported as a failed authenticity check,
                    // and nothing is installed.
                    if (!PcUpdateChecker.InstallSetup(setupPath, rel))
                    {
                        MessageBox.Show(this,
                            "Скачанное обновление не прошло проверку подлинности и не будет установлено. " +
                            "Скачайте ZalbeLor с downloads.example.",
                            "ZalbeLor", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            });
        }
        catch (Exception ex) { Logging.SaveLog("Midnight.Update", ex); }
    }

    /// <summary>
    /// On suspend only the failover monitor is stopped. On resume the handler waits for a network,
    /// then reconnects if the tunnel was up. Any other power mode is ignored.
    /// </summary>
    private async void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        if (e.Mode == PowerModes.Suspend)
        {
            Logging.SaveLog("Midnight.Power: Suspend → останавливаем монитор");
            FailoverMonitor.Stop();
            return;
        }

        if (e.Mode != PowerModes.Resume) return;

        Logging.SaveLog("Midnight.Power: Resume → schedule reconnect");
        var waitTries = 0;
        // Polls every 2 s for at most 12 tries, i.e. up to 24 s. If no network appears, the
        // reconnect is still attempted afterwards.
        while (waitTries < 12 && !NetworkInterface.GetIsNetworkAvailable())
        {
            await Task.Delay(2000);
            waitTries++;
        }

        await ReconnectIfWasConnectedAsync(TimeSpan.FromSeconds(5));
    }

    /// <summary>
    /// Событие смены сетевого адреса приходит часто и без реальной перемены сети.
    /// Поток событий схлопываем в одну проверку и переподключаемся только тогда,
    /// когда туннель реально перестал отвечать.
    /// </summary>
    private async void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        if (!_isConnected) return;

        // Each event overwrites the shared stamp. After the 6 s delay, only the handler whose
        // stamp is still the latest goes on. Example: events at 0 s, 1 s and 3 s lead to a single
        // probe at about 9 s.
        var stamp = DateTime.UtcNow;
        _lastNetworkEventAt = stamp;

        // Дебаунс: поток сетевых событий схлопываем в одну проверку.
        await Task.Delay(TimeSpan.FromSeconds(6));
        if (_lastNetworkEventAt != stamp) return;
        // Rechecked after the delay because the user may have disconnected meanwhile.
        if (!_isConnected) return;

        try
        {
            // A working tunnel ends the handler. A failed probe (false) or a probe exception both
            // fall through to the reconnect.
            if (await FailoverMonitor.TunnelWorksAsync(AppManager.Instance.Config))
            {
                Logging.SaveLog("Midnight.Network: адрес сменился, но туннель работает — не трогаем");
                return;
            }
        }
        catch (Exception ex) { Logging.SaveLog("Midnight.Network.Probe", ex); }

        Logging.SaveLog("Midnight.Network: туннель не отвечает → переподключаемся");
        await ReconnectIfWasConnectedAsync(TimeSpan.FromSeconds(2));
    }

    /// <summary>
    /// Rebuilds the tunnel after sleep or a network change. `_isConnected` is checked before the
    /// delay and again on the dispatcher after it, so a disconnect during the wait cancels the
    /// reconnect.
    /// </summary>
    private async Task ReconnectIfWasConnectedAsync(TimeSpan delay)
    {
        if (!_isConnected) return;
        _lastReconnectAt = DateTime.UtcNow;
        await Task.Delay(delay);
        try
        {
            // InvokeAsync with an async lambda yields an operation that wraps a Task. The outer
            // await gets that Task; the inner await waits for disconnect and connect to finish, so
            // their exceptions reach the catch below.
            await await Dispatcher.InvokeAsync(async () =>
            {
                if (!_isConnected) return;
                Logging.SaveLog("Midnight.Reconnect: auto reconnect after resume/network change");
                await DisconnectAsync();
                // A 500 ms pause separates teardown from the new connect.
                await Task.Delay(500);
                await ConnectAsync(false);
            });
        }
        catch (Exception ex) { Logging.SaveLog("Midnight.Reconnect", ex); }
    }

    #endregion Update

    #region Animations

    /// <summary>
    /// Over 2.4 s the ring grows from 0.95 to 1.5 of its size and fades from 0.6 to 0, then
    /// restarts, forever. One animation object drives both axes, so scaling stays uniform. The
    /// centred origin makes it grow outward from its middle.
    /// </summary>
    private void StartPulse()
    {
        var st = new ScaleTransform(1, 1);
        pulseRing.RenderTransformOrigin = new Point(0.5, 0.5);
        pulseRing.RenderTransform = st;

        var dur = new Duration(TimeSpan.FromSeconds(2.4));

        var scaleAnim = new DoubleAnimation
        {
            From = 0.95,
            To = 1.50,
            Duration = dur,
            RepeatBehavior = RepeatBehavior.Forever,
        };

        var opAnim = new DoubleAnimation
        {
            From = 0.6,
            To = 0.0,
            Duration = dur,
            RepeatBehavior = RepeatBehavior.Forever,
        };

        st.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
        st.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim);
        pulseRing.BeginAnimation(UIElement.OpacityProperty, opAnim);
    }

    private void StartSweep()
    {
        var rt = new RotateTransform(0);
        ellipseOuter.RenderTransformOrigin = new Point(0.5, 0.5);
        ellipseOuter.RenderTransform = rt;

        // One full turn every 18 s, repeated forever, around the ellipse centre.
        var anim = new DoubleAnimation
        {
            From = 0,
            To = 360,
            Duration = TimeSpan.FromSeconds(18),
            RepeatBehavior = RepeatBehavior.Forever,
        };

        rt.BeginAnimation(RotateTransform.AngleProperty, anim);
    }

    // Бесконечное вращение иконки по часовой стрелке.
    private static void StartRotateIcon(System.Windows.Shapes.Path path)
    {
        var rt = new RotateTransform(0);
        path.RenderTransformOrigin = new Point(0.5, 0.5);
        path.RenderTransform = rt;
        // One full turn every 900 ms; it runs until StopRotateIcon removes the animation.
        var anim = new DoubleAnimation { From = 0, To = 360, Duration = TimeSpan.FromMilliseconds(900), RepeatBehavior = RepeatBehavior.Forever };
        rt.BeginAnimation(RotateTransform.AngleProperty, anim);
    }

    private static void StopRotateIcon(System.Windows.Shapes.Path path)
    {
        if (path.RenderTransform is RotateTransform rt)
        {
            // Passing null removes the animation, and the angle falls back to its base value of 0.
            // A path without a RotateTransform is left untouched.
            rt.BeginAnimation(RotateTransform.AngleProperty, null);
        }
    }

    #endregion Animations

    #region FlagEmoji Helpers

    /// <summary>
    /// Круглый бейдж с флагом страны нужного размера. PNG берётся из Resources/flags/{code}.png;
    /// если файла нет — тёмный круг с двухбуквенным кодом.
    /// </summary>
    private FrameworkElement BuildFlagBadge(string code, double size)
    {
        // A corner radius of half the size turns the square into a circle; for example size 24
        // gives radius 12. The initial background is replaced in both branches below.
        var holder = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 2),
            Background = new SolidColorBrush(Color.FromRgb(0x16, 0x33, 0x4F)),
            ClipToBounds = true,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var bmp = LoadFlagBitmap(code);
        if (bmp != null)
        {
            holder.Background = new ImageBrush { ImageSource = bmp, Stretch = Stretch.UniformToFill };
        }
        else
        {
            holder.Background = new SolidColorBrush(Color.FromRgb(0x1F, 0x32, 0x4A));
            // The fallback text is "?" for an empty code, otherwise at most the first two
            // characters in upper case: "de" becomes "DE", and "x" becomes "X".
            holder.Child = new TextBlock
            {
                Text = string.IsNullOrEmpty(code) ? "?" : code.ToUpperInvariant().Substring(0, Math.Min(2, code.Length)),
                Foreground = (Brush)FindResource("FdOkBrush"),
                FontFamily = (FontFamily)FindResource("FdMono"),
                FontWeight = FontWeights.Bold,
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
        }

        return holder;
    }

    /// <summary>
    /// PNG-флаг из ресурсов Resources/flags/{code}.png, загруженный сразу (CacheOption.OnLoad)
    /// и замороженный. Если кода нет или ресурс не загрузился — null.
    /// </summary>
    private static BitmapImage? LoadFlagBitmap(string code)
    {
        if (string.IsNullOrEmpty(code)) return null;
        try
        {
            var uri = new Uri($"pack://application:,,,/Resources/flags/{code}.png", UriKind.Absolute);
            var bi = new BitmapImage();
            bi.BeginInit();
            bi.UriSource = uri;
            // OnLoad decodes the image during EndInit, so a missing resource or a malformed URI
            // throws inside this try and yields null rather than failing later in rendering.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.EndInit();
            bi.Freeze();
            return bi;
        }
        catch { return null; }
    }

    /// <summary>
    /// Strip leading RI or surrogate-pair emoji glyphs from a server remark.
    /// Used to display clean country names like "Германия" instead of "🇩🇪 Германия".
    /// </summary>
    private static string StripLeadingEmoji(string s)
    {
        if (string.IsNullOrEmpty(s)) return s;
        int i = 0;
        // Skips surrogate halves, Unicode symbol characters and spaces; the first letter, digit or
        // punctuation character stops the scan. A leading symbol such as "+" is dropped as well. A
        // string made only of such characters becomes empty.
        while (i < s.Length && (char.IsHighSurrogate(s[i]) || char.IsLowSurrogate(s[i])
                                || char.IsSymbol(s[i]) || s[i] == ' '))
            i++;
        return i > 0 ? s.Substring(i) : s;
    }

    /// <summary>Return the leading surrogate pair of a remark, or null if it does not start with one.</summary>
    private static string ExtractFlag(string s)
    {
        if (string.IsNullOrEmpty(s)) return null;
        // Returns exactly two UTF-16 units when the remark starts with a high surrogate. A
        // one-character string or a non-surrogate start gives null.
        if (char.IsHighSurrogate(s[0]) && s.Length > 1)
            return s.Substring(0, 2);
        return null;
    }

    #endregion FlagEmoji Helpers

    private void OnWindowMinimize(object sender, MouseButtonEventArgs e) => WindowState = WindowState.Minimized;
    private void OnWindowMaximize(object sender, MouseButtonEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
    /// <summary>
    /// Close only hides the window, so the OnClosing prompt is not shown and the process stays
    /// reachable from the tray.
    /// </summary>
    private void OnWindowClose(object sender, MouseButtonEventArgs e) => Hide();

    private void OnToggleTheme(object sender, MouseButtonEventArgs e)
    {
        var isLight = FdTheme.Toggle();
        Logging.SaveLog($"Midnight.Theme: light={isLight}");

        // Rebuild programmatic brushes/theme
        if (_isConnected)
        {
            // SetConnected is reused to rebuild the connected visuals with the new theme brushes.
            // Restoring `_connectedAt` afterwards keeps the original connection start time,
            // whatever SetConnected does with it.
            var prevConnAt = _connectedAt;
            SetConnected();
            _connectedAt = prevConnAt;
        }
        else
        {
            SetDisconnected();
        }

        // Lists, the current server, the active tab, the nav and the mode cards are redrawn so
        // their resource lookups pick up the toggled theme.
        RenderServers();
        RefreshCurrentServer();
        ReloadActiveTab();
        SetActiveNav(_activeTab);
        UpdateModeCards();
    }

    #region Update banner

    private void OnUpdateBannerClick(object sender, RoutedEventArgs e)
    {
        // Runs a manual check, so the user gets the details dialog rather than another banner.
        OnCheckUpdates(sender, null);
    }

    private void OnExpiryBannerClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The tariffs window is modal, so the account refresh below starts only after it has
            // closed.
            var tariffsWin = new TariffsWindow(_api);
            tariffsWin.Owner = this;
            tariffsWin.ShowDialog();
            RefreshAccountAsync(); // refresh balance/plan after payment
        }
        catch (Exception ex) { Logging.SaveLog("Midnight.ExpiryPay", ex); }
    }

    /// <summary>
    /// Shows the "Доступна новая версия X" banner under the topbar and, once per version,
    /// a tray notification.
    /// </summary>
    private void ShowUpdateBanner(string version)
    {
        // The banner text and visibility are set on every call, including repeated checks for the
        // same version.
        lblUpdateText.Text = $"Доступна новая версия {version}";
        updateBanner.Visibility = Visibility.Visible;

        // Tray notification only once per version.
        if (_announcedVersion == version)
        {
            return;
        }

        _announcedVersion = version;
        try
        {
            trayIcon.ShowNotification(
                "ZalbeLor",
                $"Доступна новая версия {version}. Откройте приложение, чтобы обновиться.",
                H.NotifyIcon.Core.NotificationIcon.Info);
        }
        catch (Exception ex) { Logging.SaveLog("Midnight.UpdateToast", ex); }
    }

    #endregion Update banner

    #region Named handlers for XAML Click/Checked/PreviewMouseDown events
    // Named handlers for XAML events that delegate to the shared handlers.

    // TopBar
    private void OnRefreshServersClick(object sender, RoutedEventArgs e) => OnRefreshServers(sender, null);
    /// <summary>
    /// The shared handlers take mouse event args, so these click adapters pass null for them.
    /// </summary>
    private void OnPingAllClick(object sender, RoutedEventArgs e) => OnPingAll(sender, null);

    // Dashboard quick actions
    private void OnOpenTariffsClick(object sender, RoutedEventArgs e) => OnOpenTariffs(sender, null);
    private void OnLogoutClick(object sender, RoutedEventArgs e) => OnLogout(sender, null);
    private void OnNavSupportClick(object sender, RoutedEventArgs e) => OnNavSupport(sender, null);

    /// <summary>
    /// Повторная попытка подключения — тот же хендлер, что и у кнопки подключения.
    /// </summary>
    private void OnDialRetry(object sender, RoutedEventArgs e) => OnDialClick(sender, null);

    #endregion Named handlers for XAML Click/Checked/PreviewMouseDown events
}
