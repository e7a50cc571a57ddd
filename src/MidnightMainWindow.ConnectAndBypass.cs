/*
 * Runs the main window's connect, mode-switch and bypass controls. A dial click goes to
 * ConnectAsync or DisconnectAsync. ConnectAsync queues repeat attempts behind _connectInProgress
 * and hands off to ConnectCoreAsync, which picks a server, stops competing VPNs and builds the
 * core config. It then either passes that config to the tunnel path, or starts the core, waits for
 * its local port and only then switches the system proxy. The bypass handlers share the
 * _zapretBusy flag so that each skips its ZapretController work while another holds it. Other
 * helpers reconnect after a mode switch, kill leftover core processes and clear a stale system
 * proxy that points at the local port.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Handler.Builder;
using ServiceLib.Handler.SysProxy;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.Models.CoreConfigs;
using ServiceLib.Models.Configs;
using ServiceLib.Services.ZalbeLorCabinet;

namespace v2rayN.Views;

/// <summary>
/// Главное окно ZalbeLor.
/// </summary>
public partial class MidnightMainWindow : Window
{
    /// <summary>
    /// Gives press feedback by snapping the element to 88% scale and springing back to full size
    /// over 220 ms with a slight BackEase overshoot. A null element is ignored. The element's
    /// RenderTransform is replaced by a fresh ScaleTransform centred on it, so any transform
    /// assigned earlier is discarded.
    /// </summary>
    private static void PressBounce(FrameworkElement? el)
    {
        if (el is null)
        {
            return;
        }

        var scale = new ScaleTransform(1.0, 1.0);
        el.RenderTransformOrigin = new Point(0.5, 0.5);
        el.RenderTransform = scale;
        var anim = new DoubleAnimationUsingKeyFrames();
        anim.KeyFrames.Add(new EasingDoubleKeyFrame(0.88, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        anim.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(220)),
            new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.7 }));
        scale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        // Y gets a clone so the two properties run on separate timelines with identical key
        // frames.
        scale.BeginAnimation(ScaleTransform.ScaleYProperty, anim.Clone());
    }

    /// <summary>
    /// Замер связи до сервера.
    /// </summary>
    private static Task<long> PingTcpAsync(string host, int port)
    {
        return FailoverMonitor.DisplayPingAsync(host, port, 3000);
    }

    /// <summary>
    /// The dial decides on _isConnected alone. If connected it disconnects. In every other case,
    /// including an attempt already running, it calls ConnectAsync, which then waits for the
    /// running attempt.
    /// </summary>
    private async void OnDialClick(object sender, MouseButtonEventArgs e)
    {
        FdMotion.Press(dialCircle, 0.94);
        if (_isConnected)
        {
            VpnModeSettings.WasConnected = false; // человек сам отключил — запоминаем
            await DisconnectAsync();
        }
        else
        {
            await ConnectAsync();
        }
    }

    // ---------------------------------------------------------------- подключ.

    private async Task ConnectAsync(bool exactServer = false)
    {
        // Сессия уже протухла — ничего дальше.
        if (_sessionExpiredShown)
            return;

        // Второе нажатие во время подключения не запускает второе подключение,
        // а ждёт окончания первого.
        if (_connectInProgress)
        {
            Logging.SaveLog("Midnight.Connect: подключение уже идёт — ждём его окончания");
            // Polls every 200 ms for up to 90 seconds. If the first attempt is still running after
            // that, or the session expired meanwhile, this call gives up instead of starting a
            // parallel connect.
            var waited = Stopwatch.StartNew();
            while (_connectInProgress && waited.Elapsed < TimeSpan.FromSeconds(90))
                await Task.Delay(200);

            if (_connectInProgress || _sessionExpiredShown)
                return;

            // Первое подключение состоялось и смотрит ровно на тот сервер, что
            // человек выбрал сейчас, — повторять нечего.
            if (_isConnected && _connectedIndexId == _selectedIndexId)
            {
                Logging.SaveLog("Midnight.Connect: нужный сервер уже подключён — повтор не нужен");
                return;
            }
        }

        // The flag is set before ConnectCoreAsync and cleared in finally, so an exception or early
        // return still lets later calls connect.
        _connectInProgress = true;
        try
        {
            await ConnectCoreAsync(exactServer);
        }
        finally
        {
            _connectInProgress = false;
        }
    }

    /// <summary>
    /// Steps run in a fixed order: choose the server and any fallback, stop rival VPNs, load the
    /// profile, build the config, then start the tunnel or the core, and switch the system proxy
    /// last. Failures after the connecting state is shown reset the UI through SetDisconnected,
    /// FailConnectAsync or SetError. Any exception reaches FailConnectAsync with the exception type
    /// name as the reason.
    /// </summary>
    private async Task ConnectCoreAsync(bool exactServer)
    {
        try
        {
            // «Быстрый» берёт сервер самопрозвоном, а не статической меткой.
            if (!exactServer
                && VpnModeSettings.AutoSelect
                && _allProfiles.Count > 0)
            {
                // The connecting state is shown before the pick because PickBestServerIdAsync
                // probes servers. It is shown again further down for the paths that skip
                // auto-select.
                SetConnecting();
                var pick = await PickBestServerIdAsync();
                // An empty pick keeps whatever server was selected before.
                if (!string.IsNullOrEmpty(pick))
                {
                    _selectedIndexId = pick;
                    AppManager.Instance.Config.IndexId = pick;
                    await RefreshCurrentServer();
                }
            }

            // With no selection at all, the first profile in the list is used.
            if (string.IsNullOrEmpty(_selectedIndexId))
            {
                if (_allProfiles.Count == 0)
                {
                    System.Windows.MessageBox.Show(
                        "Список серверов пуст — проверьте подписку и обновите список",
                        "ZalbeLor", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                _selectedIndexId = _allProfiles[0].IndexId;
                AppManager.Instance.Config.IndexId = _selectedIndexId;
                await RefreshCurrentServer();
            }
            else if (_allProfiles.Count > 0
                     && !_allProfiles.Any(p => p.IndexId == _selectedIndexId))
            {
                // Сервер, который был выбран в прошлый раз, в подписку больше не входит.
                var fallback = await PickBestServerIdAsync();
                // If probing returns nothing, the first profile is taken so the connect can still
                // proceed.
                _selectedIndexId = string.IsNullOrEmpty(fallback) ? _allProfiles[0].IndexId : fallback;
                AppManager.Instance.Config.IndexId = _selectedIndexId;
                await RefreshCurrentServer();
            }

            SetConnecting();

            // Мешающие VPN останавливаем; не вышло — не подключаемся.
            if (!StopRivalVpns(warnIfBlocked: true))
            {
                SetDisconnected();
                return;
            }

            var config = AppManager.Instance.Config;
            // The chosen server is saved as the default before its profile is loaded. A null
            // profile aborts with the reason "profile_missing".
            await ConfigHandler.SetDefaultServerIndex(config, _selectedIndexId);
            var profile = await AppManager.Instance.GetProfileItem(_selectedIndexId);
            if (profile == null)
            {
                await FailConnectAsync("profile_missing");
                return;
            }

            var useTunnel = VpnModeSettings.IsFullTunnel;
            // If the tunnel service can't be made available, the connect continues in system-proxy
            // mode instead of failing. QueryState only decides which toast wording is shown.
            if (useTunnel && !await TunServiceClient.Instance.EnsureAvailableAsync(ShowToast))
            {
                var state = TunServiceClient.QueryState();
                var installed = state != TunServiceClient.ServiceState.NotInstalled;
                Logging.SaveLog($"Midnight.Connect: служба туннеля недоступна (установлена: {installed}), идём через системный прокси");
                ShowToast(installed
                    ? "Полный туннель пока не готов — подключаемся обычным режимом"
                    : "Полный туннель недоступен — переустановите приложение. Подключаемся обычным режимом");
                useTunnel = false;
            }

            // Встроенный TUN ядра не используем.
            config.TunModeItem.EnableTun = false;
            // These flags are written into the shared config object, so they stay off for every
            // later build as well.
            config.TunModeItem.EnableLegacyProtect = false;
            var build = await CoreConfigContextBuilder.BuildAll(config, profile);
            // A failed build or a missing main context aborts before anything has started, so
            // there is no core or proxy to undo here.
            if (!build.Success || build.MainResult?.Context == null)
            {
                await FailConnectAsync("config_build_failed");
                return;
            }

            if (useTunnel)
            {
                // The tunnel path gets the built context, config and profile, and this method
                // returns without touching the system proxy.
                await ConnectViaTunnelAsync(build.MainResult.Context, config, profile);
                return;
            }

            // The pre-socks context is passed only when the build produced one, otherwise null.
            await CoreManager.Instance.LoadCore(build.MainResult.Context, build.PreSocksResult?.Context);

            // Ядро запускается фоном — ждём, пока оно встанет на порт.
            await Task.Delay(700);
            // Checks the first inbound's local port. The callback shows a toast saying address
            // databases are being prepared while the check waits.
            var alive = await CoreListeningAsync(
                config.Inbound[0].LocalPort, () => ShowToast("Готовим базы адресов — ещё несколько секунд…"));
            if (!alive)
            {
                // Ядро не слушает — говорить «готово» нельзя.
                Logging.SaveLog("Midnight.Connect: ядро не слушает порт — считаем подключение неудачным");
                // Stopping the core and clearing the proxy return the machine to its state before
                // the attempt. The message goes through SetError rather than FailConnectAsync.
                await CoreManager.Instance.CoreStop();
                await ClearSystemProxyAsync();
                SetError("Не удалось запустить ядро. Попробуйте ещё раз.");
                return;
            }

            // xray уже встал на порт и ждёт трафика; только теперь переводим системный прокси.
            config.SystemProxyItem.SysProxyType = ESysProxyType.ForcedChange;
            await SysProxyHandler.UpdateSysProxy(config, false);
            // _connectedIndexId is recorded only on success. ConnectAsync compares it with
            // _selectedIndexId to skip a redundant second connect.
            _connectedIndexId = profile.IndexId;
            SetConnected();
            // Failover watching starts only once the connected state is set.
            StartFailoverWatch(config);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Midnight.Connect", ex);
            await FailConnectAsync("exception:" + ex.GetType().Name);
        }
    }

    /// <summary>
    /// Добить осиротевшие ядра из папки приложения.
    /// Только наши пути — чужие процессы не трогаются.
    /// </summary>
    private static async Task KillOrphanCoreAsync()
    {
        try
        {
            // Process names are matched against xray, sing-box and mihomo. A process is killed
            // together with its process tree only when its executable path starts with the startup
            // folder, compared case-insensitively. For example, the root C:\App matches
            // C:\App\bin\xray.exe.
            var root = Utils.StartupPath().TrimEnd('\\', '/');
            if (Extension.IsNullOrEmpty(root))
                return;

            string[] cores = ["xray", "sing-box", "mihomo"];
            foreach (var name in cores)
            {
                foreach (var process in Process.GetProcessesByName(name))
                {
                    try
                    {
                        // Reading MainModule can throw for processes this app can't open. The
                        // per-process catch logs the error and moves on to the next process.
                        var path = process.MainModule?.FileName;
                        if (path == null || !path.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                            continue;

                        process.Kill(true);
                        // Waits up to 3 seconds for each killed process to exit.
                        process.WaitForExit(3000);
                        Logging.SaveLog($"Midnight.KillOrphanCore: добито ядро {name} (pid {process.Id})");
                    }
                    catch (Exception e)
                    {
                        Logging.SaveLog($"Midnight.KillOrphanCore: {name} — {e.Message}");
                    }
                    finally
                    {
                        // Each Process object from GetProcessesByName is disposed, whether it was
                        // skipped, killed or failed.
                        process.Dispose();
                    }
                }
            }
        }
        catch (Exception e)
        {
            Logging.SaveLog("Midnight.KillOrphanCore", e);
        }

        // All the work above is synchronous. This await only satisfies the async signature.
        await Task.CompletedTask;
    }

    /// <summary>
    /// Спрашиваем службу туннеля, жив ли он. Если он умер,
    /// а нас это не известило, — выключаемся сами и показываем отключение.
    /// </summary>
    private async Task CheckTunnelAliveAsync()
    {
        try
        {
            // Returns early unless connected through the tunnel, so the service is queried only in
            // tunnel mode.
            if (!_connectedViaTunnel || await TunServiceClient.Instance.IsTunnelRunningAsync())
                return;

            Logging.SaveLog("Midnight.Tunnel: туннель пропал, показываем отключение");
            FcErrorReporter.Report("tunnel", "died", "туннель оборвался во время работы",
                _allProfiles.FirstOrDefault(p => p.IndexId == _selectedIndexId)?.Remarks);
            // Clears the tunnel flag first, then stops failover watching, the core and any
            // leftover core processes before showing the disconnected state.
            _connectedViaTunnel = false;
            FailoverMonitor.Stop();
            await CoreManager.Instance.CoreStop();
            await KillOrphanCoreAsync();
            SetDisconnected();
            ShowToast("Туннель оборвался — подключитесь заново");
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Midnight.CheckTunnelAlive", ex);
        }
    }

    // ------------------------------------------------------------------- режим

    private async void OnModeProxyClick(object sender, System.Windows.RoutedEventArgs e)
    {
        await SwitchModeAsync(EVpnMode.Proxy);
    }

    private async void OnModeTunnelClick(object sender, System.Windows.RoutedEventArgs e)
    {
        await SwitchModeAsync(EVpnMode.Tunnel);
    }

    private async Task SwitchModeAsync(EVpnMode mode)
    {
        // A request for the current mode, or one made while a switch is running, is ignored.
        // _switchingMode is released in finally, even after the tunnel-unavailable dialog returns
        // early.
        if (VpnModeSettings.Mode == mode || _switchingMode)
            return;

        _switchingMode = true;
        try
        {
            // Only a switch to Tunnel checks the service. Switching to Proxy is always accepted.
            if (mode == EVpnMode.Tunnel && !await TunServiceClient.Instance.IsAvailableAsync())
            {
                System.Windows.MessageBox.Show(this,
                    "Служба полного туннеля не установлена.\n\n" +
                    "Она ставится вместе с приложением. Переустановите ZalbeLor последней версии — и режим появится.",
                    "ZalbeLor", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The mode is saved before any reconnect, so ConnectAsync reads the new value through
            // VpnModeSettings.IsFullTunnel.
            VpnModeSettings.Mode = mode;
            UpdateModeCards();

            // Не подключены — смена запомнилась, подключение случится в выбранном режиме.
            if (!_isConnected)
            {
                ShowToast(mode == EVpnMode.Tunnel
                    ? "Режим полного туннеля включён"
                    : "Обычный режим включён");
                return;
            }

            ShowToast("Переключаем режим…");
            // The reconnect runs the full ConnectAsync path. If the tunnel service fails at that
            // point, ConnectCoreAsync falls back to proxy mode while the saved mode stays Tunnel.
            await DisconnectAsync();
            // Маленькая пауза: службе освободить порт и снять трафик с интерфейса.
            await Task.Delay(400);
            await ConnectAsync();
        }
        finally
        {
            _switchingMode = false;
        }
    }

    /// <summary>Подсветка карточек: выбранный режим заметен с первого взгляда.</summary>
    private void UpdateModeCards()
    {
        // The active card gets the accent wash background and accent border. The other card gets
        // the raised background and the plain stroke.
        var tunnel = VpnModeSettings.IsFullTunnel;

        btnModeProxy.Background = tunnel ? Tok("FdBgRaiseBrush") : Tok("FdAccentWashBrush");
        btnModeProxy.BorderBrush = tunnel ? Tok("FdStrokeBrush") : Tok("FdAccentBrush");
        btnModeTunnel.Background = tunnel ? Tok("FdAccentWashBrush") : Tok("FdBgRaiseBrush");
        btnModeTunnel.BorderBrush = tunnel ? Tok("FdAccentBrush") : Tok("FdStrokeBrush");

        lblModeNote.Text = tunnel
            ? "Через сервер идёт весь трафик компьютера — игры, мессенджеры, программы без настроек прокси. Требуется служба ZalbeLor, она ставится вместе с приложением."
            : "Через сервер идут браузеры и программы, которые умеют работать через прокси. Игры и часть программ пойдут напрямую, мимо VPN.";
    }

    // ----------------------------------------------------- обход блокировок

    /// <summary>Выключить/включить обход блокировок.</summary>
    private async void OnZapretToggleClick(object sender, System.Windows.RoutedEventArgs e)
    {
        // _zapretBusy turns repeated clicks into no-ops while another bypass operation holds the
        // flag. The button is also disabled until the work finishes.
        if (_zapretBusy)
            return;

        _zapretBusy = true;
        btnZapretToggle.IsEnabled = false;
        try
        {
            if (ZapretStrategy.Enabled)
            {
                await ZapretController.DisableAsync();
                SetZapretUi(false);
                ShowToast("Обход выключен");
            }
            else
            {
                FdMotion.SwapText(lblZapretNote, "Подбираем рабочий способ…");
                // The strategy refresh from the server is capped at 6 seconds. If it is slower,
                // EnableAsync runs with what is already there, and the refresh keeps running
                // unawaited.
                await Task.WhenAny(
                    ZapretController.RefreshFromServerAsync(_api),
                    Task.Delay(6000));

                var result = await ZapretController.EnableAsync();
                // An empty result means success. Any other text is the failure message, and it is
                // shown in the note.
                if (result.Length == 0)
                {
                    SetZapretUi(true);
                    ShowToast("Игры и Discord — включено");
                }
                else
                {
                    SetZapretUi(false);
                    FdMotion.SwapText(lblZapretNote, "Не удалось включить: " + result);
                }
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Midnight.ZapretToggle", ex);
            // An exception leaves the UI in the off state.
            SetZapretUi(false);
        }
        finally
        {
            btnZapretToggle.IsEnabled = true;
            _zapretBusy = false;
        }
    }

    /// <summary>Не заработало — взять следующий способ по списку.</summary>
    private async void OnZapretNextClick(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_zapretBusy)
            return;

        _zapretBusy = true;
        btnZapretNext.IsEnabled = false;
        try
        {
            FdMotion.SwapText(lblZapretNote, "Пробуем другой способ…");
            // The same convention applies: an empty result means success. On failure the returned
            // text replaces the note and the on/off UI is left as it was.
            var result = await ZapretController.TryNextAsync();
            if (result.Length == 0)
            {
                SetZapretUi(true);
                ShowToast("Переключили способ обхода");
            }
            else
            {
                FdMotion.SwapText(lblZapretNote, result);
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Midnight.ZapretNext", ex);
        }
        finally
        {
            btnZapretNext.IsEnabled = true;
            _zapretBusy = false;
        }
    }

    /// <summary>Claude Code через VPN — отдельный прокси, не правит настройки пользователя.</summary>
    private async void OnClaudeToggleClick(object sender, System.Windows.RoutedEventArgs e)
    {
        btnClaudeToggle.IsEnabled = false;
        try
        {
            // The new state is the opposite of what ClaudeCodeProxy reports now. The port is the
            // first inbound's local port, or 10808 when there is no inbound.
            var turnOn = !ClaudeCodeProxy.IsEnabled();
            int port = AppManager.Instance.Config.Inbound?.FirstOrDefault()?.LocalPort ?? 10808;

            // Вне UI-потока, чтобы окно не замирало.
            var message = await Task.Run(() => turnOn
                ? ClaudeCodeProxy.Enable(port)
                : ClaudeCodeProxy.Disable());

            // The UI shows the state read back after the call, not the one requested, so an enable
            // that did not take shows as off.
            SetClaudeUi(ClaudeCodeProxy.IsEnabled());
            // A null message falls back to the restart hint for the direction that was requested.
            ShowToast(message ?? (turnOn
                ? "Claude Code пойдёт через VPN — перезапустите VS Code"
                : "Claude Code больше не идёт через VPN — перезапустите VS Code"));
        }
        finally
        {
            btnClaudeToggle.IsEnabled = true;
        }
    }

    private void SetClaudeUi(bool on)
    {
        btnClaudeToggle.Content = on ? "Выключить" : "Включить";
        lblClaudeNote.Text = on
            ? "Включено • Claude Code работает и в обычном режиме"
            : "Чтобы Claude Code работал в обычном режиме";
    }

    private void SetZapretUi(bool running)
    {
        btnZapretToggle.Content = running ? "Выключить" : "Включить";
        // The next-strategy button is visible only while the bypass is running.
        btnZapretNext.Visibility = running ? Visibility.Visible : Visibility.Collapsed;

        var strategy = ZapretController.Current;
        // For example, running with a strategy named X and an empty Note gives "Включено • X".
        // With no current strategy, the placeholder "способ подобран" takes the name's place.
        var state = running
            ? "Включено • " + (strategy?.Name ?? "способ подобран") +
              (ZapretController.Note.Length > 0 ? " — " + ZapretController.Note : "")
            : "Discord и игры без блокировок — с VPN и без";
        FdMotion.SwapText(lblZapretNote, state);

        // Running starts the periodic watch. Off stops the timer if one exists.
        if (running)
            StartZapretWatch();
        else
            _zapretWatch?.Stop();
    }

    /// <summary>Раз в 45 секунд проверяем, что обход работает.</summary>
    private void StartZapretWatch()
    {
        // The timer is created once and reused, so repeated calls only restart it and never attach
        // a second Tick handler.
        if (_zapretWatch is null)
        {
            _zapretWatch = new DispatcherTimer { Interval = TimeSpan.FromSeconds(45) };
            _zapretWatch.Tick += async (_, _) =>
            {
                // A tick is skipped while another operation holds _zapretBusy or the bypass is
                // disabled. The tick does not take the flag itself.
                if (_zapretBusy || !ZapretStrategy.Enabled)
                    return;

                try
                {
                    // Only a false result changes the note. A true result leaves it as it is.
                    if (!await ZapretController.EnsureRunningAsync())
                        FdMotion.SwapText(lblZapretNote, "Обход не запускается — нажмите «Выключить» и «Включить» ещё раз");
                }
                catch (Exception ex)
                {
                    Logging.SaveLog("Midnight.ZapretWatch", ex);
                }
            };
        }

        _zapretWatch.Start();
    }

    /// <summary>
    /// Вернуть обход, если он включён и сейчас ничем не занят.
    /// </summary>
    private async Task RestoreZapretAsync()
    {
        // Runs only when the bypass is enabled and idle. Unlike the toggle, it does not disable
        // any button.
        if (!ZapretStrategy.Enabled || _zapretBusy)
            return;

        _zapretBusy = true;
        try
        {
            FdMotion.SwapText(lblZapretNote, "Восстанавливаем «Игры и Discord»…");
            // Сначала — свежий способ с сервера, ждём не дольше 6 секунд.
            await Task.WhenAny(
                ZapretController.RefreshFromServerAsync(_api),
                Task.Delay(6000));
            var result = await ZapretController.EnableAsync();
            // On failure, SetZapretUi(false) writes the off note first, and the failure text then
            // overwrites it.
            SetZapretUi(result.Length == 0);
            if (result.Length > 0)
                FdMotion.SwapText(lblZapretNote, "Не удалось включить: " + result);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Midnight.ZapretRestore", ex);
        }
        finally
        {
            _zapretBusy = false;
        }
    }

    /// <summary>
    /// После туннеля ждём, пока сеть устоится, и только тогда будим обход.
    /// </summary>
    private async Task ResumeZapretAfterTunnelAsync()
    {
        if (!ZapretStrategy.Enabled)
            return;

        // Waits a fixed 12 seconds and then checks again. A bypass operation that started
        // meanwhile, or a reconnected tunnel, cancels the resume.
        await Task.Delay(TimeSpan.FromSeconds(12));
        if (_zapretBusy || _connectedViaTunnel)
            return;

        try
        {
            // This path checks _zapretBusy but does not take it during the call.
            if (await ZapretController.EnsureRunningAsync())
                SetZapretUi(true);
            else
                FdMotion.SwapText(lblZapretNote, "Обход не запускается — нажмите «Выключить» и «Включить» ещё раз");
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Midnight.ZapretResume", ex);
        }
    }

    private void OnNetworkChangedForZapret(object? sender, EventArgs e)
    {
        // A network change schedules a recheck after 8 seconds, and a resume from sleep after 15
        // seconds, both through the same debounce.
        ScheduleZapretRecheck(TimeSpan.FromSeconds(8));
    }

    /// <summary>После сна проверяем обход заново.</summary>
    private void OnPowerChangedForZapret(object? sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        if (e.Mode == Microsoft.Win32.PowerModes.Resume)
            ScheduleZapretRecheck(TimeSpan.FromSeconds(15));
    }

    /// <summary>Дебаунс: серия смен связи — одна проверка.</summary>
    private void ScheduleZapretRecheck(TimeSpan delay)
    {
        if (!ZapretStrategy.Enabled)
            return;

        // Each call cancels the pending delay and replaces the token source. For example, three
        // network events 2 seconds apart give one recheck, 8 seconds after the last event.
        _zapretNetCts?.Cancel();
        var cts = _zapretNetCts = new CancellationTokenSource();

        // Runs on the dispatcher, so the busy flag and the UI are touched on the UI thread.
        _ = Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                // Cancelling the token makes Task.Delay throw, and the catch returns, so only the
                // newest scheduled delay reaches the recheck.
                await Task.Delay(delay, cts.Token);
            }
            catch
            {
                return;
            }

            if (_zapretBusy)
                return;

            _zapretBusy = true;
            try
            {
                await ZapretController.RecheckAsync();
                // The UI follows ZapretStrategy.Enabled as read after the recheck.
                SetZapretUi(ZapretStrategy.Enabled);
            }
            catch (Exception ex)
            {
                Logging.SaveLog("Midnight.ZapretRecheck", ex);
            }
            finally
            {
                _zapretBusy = false;
            }
        });
    }

    // -------------------------------------------------- полный туннель

    /// <summary>
    /// Долгая проверка туннеля: подключаемся в режиме полного туннеля и раз в минуту
    /// проверяем связь, отчёт пишем в файл.
    /// </summary>
    private async Task RunTunnelSoakTestAsync(int minutes)
    {
        // The report is rewritten in full after each step, so the file always holds the lines
        // written so far.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalbeLor", "soak-tun.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var report = new StringBuilder();
        report.AppendLine($"Долгая проверка туннеля, {minutes} мин, старт {DateTime.Now:HH:mm:ss}");

        async Task SaveReportAsync() => await File.WriteAllTextAsync(path, report.ToString());

        try
        {
            // Ждём список серверов не дольше минуты.
            for (var wait = 0; wait < 60 && _allProfiles.Count == 0; wait++)
                await Task.Delay(1000);

            // Forces tunnel mode and saves it to VpnModeSettings, so the mode stays Tunnel after
            // the test ends.
            VpnModeSettings.Mode = EVpnMode.Tunnel;
            UpdateModeCards();
            var clock = Stopwatch.StartNew();
            await ConnectAsync();
            report.AppendLine($"подключение: {(_isConnected ? "есть" : "НЕТ")} за {clock.ElapsedMilliseconds} мс");
            await SaveReportAsync();
            // A failed connect ends the test. The report with the failed result has already been
            // saved.
            if (!_isConnected)
                return;

            var failures = 0;
            for (var minute = 1; minute <= minutes; minute++)
            {
                await Task.Delay(TimeSpan.FromMinutes(1));
                var ok = 0;
                var line = new List<string>();
                // Each minute tries three sites, each with a fresh HttpClient and a 12-second
                // timeout. Only the response headers are awaited.
                foreach (var url in new[] { "https://www.youtube.com", "https://ya.ru", "https://web.telegram.org" })
                {
                    var watch = Stopwatch.StartNew();
                    try
                    {
                        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
                        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                        ok++;
                        line.Add($"{new Uri(url).Host} {watch.ElapsedMilliseconds} мс");
                    }
                    catch
                    {
                        line.Add(new Uri(url).Host + " НЕТ");
                    }
                }

                // A minute counts as failed when any of the three requests fails. For example, 2
                // of 3 sites reachable still counts as a failed minute.
                if (ok < 3)
                    failures++;

                report.AppendLine($"{minute} мин: связь {(_isConnected ? "есть" : "ПОТЕРЯНА")}, туннель {_connectedViaTunnel}, {string.Join(", ", line)}");
                await SaveReportAsync();
            }

            report.AppendLine($"итог: неудачных минут {failures} из {minutes}");
            await DisconnectAsync();
            // Allow 2 s for adapter removal. An adapter counts as left when its name contains
            // "zalbelor".
            await Task.Delay(2000);
            var adapterLeft = NetworkInterface.GetAllNetworkInterfaces()
                .Any(n => n.Name.Contains("zalbelor", StringComparison.OrdinalIgnoreCase));
            report.AppendLine($"после отключения адаптер: {(adapterLeft ? "ОСТАЛСЯ" : "снят")}");
        }
        catch (Exception ex)
        {
            // Exceptions go into the report instead of propagating. The final save below writes
            // them to the file.
            report.AppendLine($"сорвалось: {ex}");
        }

        await SaveReportAsync();
    }

    /// <summary>Маршрутизация полного туннеля: локальная сеть напрямую, всё остальное через сервер.</summary>
    private static CoreConfigContext WholeTrafficThroughServer(CoreConfigContext context)
    {
        // Returns a copy of the context through a with-expression that changes only the tun flag
        // and the routing. The rules send geoip:private to direct and every port from 0 to 65535
        // to proxy. The original domain strategy is kept, or an empty string when the context has
        // no routing.
        return context with
        {
            IsTunEnabled = false,
            RoutingItem = new RoutingItem
            {
                Remarks = "ZalbeLor — полный туннель",
                RuleSet = "[\n  {\n    \"remarks\": \"Локальная сеть — напрямую\",\n    \"outboundTag\": \"direct\",\n    \"ip\": [\"geoip:private\"]\n  },\n  {\n    \"remarks\": \"Всё остальное — через сервер\",\n    \"outboundTag\": \"proxy\",\n    \"port\": \"0-65535\"\n  }\n]",
                DomainStrategy = context.RoutingItem?.DomainStrategy ?? ""
            }
        };
    }

    // ------------------------------------------------------------------ прочее

    /// <summary>
    /// Снимает системный прокси, оставшийся от прошлого запуска, — только если
    /// он смотрит на наш порт: чужой прокси не трогаем.
    /// </summary>
    private async Task ClearStaleSysProxyAsync()
    {
        try
        {
            // Skipped while connected, because the proxy then belongs to the live connection.
            if (_isConnected)
                return;

            using var key = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings");
            // Only an integer ProxyEnable equal to 1 counts. A missing key, a missing value or
            // another type returns.
            if (key?.GetValue("ProxyEnable") is not int proxyEnable || proxyEnable != 1)
                return;

            var server = key.GetValue("ProxyServer") as string ?? "";
            var config = AppManager.Instance.Config;
            var port = config.Inbound?.FirstOrDefault()?.LocalPort ?? 0;
            if (!server.Contains("127.0.0.1:10808") && !(port > 0 && server.Contains($"127.0.0.1:{port}")))
                return;

            // VPN не поднят, а прокси смотрит на наш порт — остался от прошлого запуска.
            config.SystemProxyItem.SysProxyType = ESysProxyType.ForcedClear;
            await SysProxyHandler.UpdateSysProxy(config, false);
            Logging.SaveLog($"Midnight.Startup: снят зависший системный прокси {server} (VPN не подключён)");
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Midnight.ClearStaleSysProxy", ex);
        }
    }
}
