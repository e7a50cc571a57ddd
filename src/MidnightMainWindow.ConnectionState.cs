/*
 * Runs the window's connection lifecycle and the account-side navigation that sits beside it. A
 * connect either succeeds into SetConnected or falls into FailConnectAsync, which stops the core,
 * clears the system proxy, stops the tunnel when needed and reports the reason. Two probe loops,
 * one for the core's loopback port and one for outbound reachability, return true or false instead
 * of throwing. The failover watch reconnects to another profile through the system proxy. The
 * fields _connectedViaTunnel, _isConnected, _connectedAt and the traffic baselines are shared
 * state: SetConnected sets them and starts _timer, and SetDisconnected resets them (baselines to
 * -1) and stops it. Logout and session expiry disconnect, dispose the tray icon and either open a
 * fresh main window or shut the application down.
 */
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Text.Json;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler.SysProxy;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;
using ServiceLib.Services.ZalbeLorCabinet;

namespace v2rayN.Views
{
    public partial class MidnightMainWindow : Window
    {
        private void StartFailoverWatch(ServiceLib.Models.Configs.Config config)
        {
            try
            {
                // The monitor gets the shared config and a callback taking the index id of the
                // profile to switch to; the whole reconnect runs inside that callback.
                FailoverMonitor.Start(config, async indexId =>
                {
                    // Controls and SelectProfile are touched here, so the work is marshalled to
                    // the UI thread. Awaiting a DispatcherOperation of an async lambda yields the
                    // inner task without awaiting it, so the outer callback returns once the
                    // lambda reaches its first await.
                    await Dispatcher.InvokeAsync(async () =>
                    {
                        SelectProfile(indexId);
                        // A failed save is swallowed so the reconnect still goes ahead with the
                        // in-memory selection.
                        try { await AppManager.Instance.SaveConfig(config); } catch { }
                        try
                        {
                            // The running core is stopped before LoadCore starts one for the
                            // profile just selected by SelectProfile.
                            await CoreManager.Instance.CoreStop();
                            await CoreManager.Instance.LoadCore(config);
                            // After failover, traffic goes through the system proxy, not the
                            // tunnel: the tunnel is stopped and the flag cleared, so Disconnect
                            // takes the proxy branch.
                            if (_connectedViaTunnel)
                                await TunServiceClient.Instance.StopAsync();
                            _connectedViaTunnel = false;
                            // Stores ForcedChange in the config's proxy type and applies it;
                            // errors are only logged inside TrySetSystemProxy.
                            await TrySetSystemProxy(ESysProxyType.ForcedChange);
                            SetConnected();
                            ShowToast("Подключены к запасной точке входа.");
                        }
                        catch (Exception ex)
                        {
                            // If the reconnect fails, the watch stops, the connection is torn
                            // down and the error is shown.
                            Logging.SaveLog("Midnight.Failover.reconnect", ex);
                            // The watch is stopped before the teardown, so no further switch is
                            // attempted once a reconnect has failed.
                            FailoverMonitor.Stop();
                            // The reason reaches the error report as "failover:" plus the
                            // exception type, for example "failover:IOException".
                            await FailConnectAsync("failover:" + ex.GetType().Name);
                            // Order matters: FailConnectAsync ends in SetDisconnected, which
                            // collapses errorBlock, so SetError has to run after it to leave the
                            // error view on screen.
                            SetError("Не удалось переключиться на запасную точку входа. Попробуйте ещё раз.");
                        }
                    });
                });
            }
            catch (Exception ex) { Logging.SaveLog("Midnight.StartFailoverWatch", ex); }
        }

        /// <summary>
        /// Returns true on the first outbound TCP connect to port 443 that completes; otherwise
        /// false after 25 attempts. Each attempt waits up to 1200 ms plus a 200 ms pause, so the
        /// worst case is about 25 × 1.4 = 35 s.
        /// </summary>
        private static async Task<bool> TunnelCarriesTrafficAsync()
        {
            // Добиваемся успеха ДО таймаута, а не после двух неудач подряд:
            // иначе первый же неуспех выставлял бы ложную ошибку через ~2.4 с.
            for (int attempt = 0; attempt < 25; attempt++)
            {
                try
                {
                    // A new client is made per attempt, because a TcpClient whose connect failed
                    // or timed out is not reused. Disposing it at the end of the scope abandons an
                    // unfinished connect.
                    using var probe = new TcpClient();
                    var connect = probe.ConnectAsync("1.1.1.1", 443);
                    var done = await Task.WhenAny(connect, Task.Delay(1200));
                    // Both checks are needed: a connect that faults also finishes first, and then
                    // Connected is false, so the loop goes on to the next attempt.
                    if (done == connect && probe.Connected) return true;
                }
                catch { }
                // The pause runs after timeouts and failures alike, spacing the attempts out.
                await Task.Delay(200);
            }
            return false;
        }

        /// <summary>
        /// Writes ForcedClear into the shared config object, so the stored proxy type stays
        /// ForcedClear after the call. Exceptions are logged, not rethrown, so a caller's teardown
        /// keeps going.
        /// </summary>
        private async Task ClearSystemProxyAsync()
        {
            try
            {
                var config = AppManager.Instance.Config;
                config.SystemProxyItem.SysProxyType = ESysProxyType.ForcedClear;
                await SysProxyHandler.UpdateSysProxy(config, false);
            }
            catch (Exception ex) { Logging.SaveLog("Midnight.ClearSystemProxy", ex); }
        }

        /// <summary>
        /// Same as ClearSystemProxyAsync but with the caller's type; the type stays stored in the
        /// config afterwards.
        /// </summary>
        private async Task TrySetSystemProxy(ESysProxyType type)
        {
            try
            {
                var config = AppManager.Instance.Config;
                config.SystemProxyItem.SysProxyType = type;
                await SysProxyHandler.UpdateSysProxy(config, false);
            }
            catch (Exception ex) { Logging.SaveLog("Midnight.SetSystemProxy", ex); }
        }

        // Универсальный провал: гасим ядро, системный прокси, а при туннеле — и его.
        private async Task FailConnectAsync(string reason = "unknown")
        {
            // Each step is guarded on its own, so a failing core stop does not prevent the proxy
            // and tunnel cleanup that follow.
            try { await CoreManager.Instance.CoreStop(); } catch { }
            await ClearSystemProxyAsync();
            // Full-tunnel mode also triggers the stop, so a tunnel started for this attempt is
            // shut down even when _connectedViaTunnel was never set to true.
            if (_connectedViaTunnel || VpnModeSettings.IsFullTunnel)
            {
                try { await TunServiceClient.Instance.StopAsync(); } catch { }
                _connectedViaTunnel = false;
            }
            SetDisconnected();

            // No matching profile gives null remarks in the report rather than an exception.
            var profile = _allProfiles.FirstOrDefault(p => p.IndexId == _selectedIndexId);
            FcErrorReporter.Report("connect", reason, null, profile?.Remarks, null);
        }

        /// <returns>true — можно подключаться; false — бесцельно, будет ложный
        /// «VPN сломан» в самом начале.</returns>
        private bool StopRivalVpns(bool warnIfBlocked)
        {
            try
            {
                // The guard's result carries two name lists: Stopped (closed by it) and Blocked
                // (still running).
                var result = RivalVpnGuard.StopAll();
                // One stopped VPN is named in a singular message; several are joined with commas.
                if (result.Stopped.Count > 0)
                    ShowToast(result.Stopped.Count == 1
                        ? $"Остановлен другой VPN: {result.Stopped[0]}"
                        : "Остановлены другие VPN: " + string.Join(", ", result.Stopped));
                // Stopped rivals alone still allow connecting; only a non-empty Blocked list makes
                // the method return false.
                if (!result.HasBlocked) return true;

                var names = string.Join(", ", result.Blocked);
                Logging.SaveLog("Midnight.Rivals: не удалось закрыть " + names);
                // The caller picks the channel: a modal warning when warnIfBlocked is true,
                // otherwise only a toast.
                if (warnIfBlocked)
                {
                    // Не на значке в трее — его в шапке почти не видно, а это решающее
                    // предупреждение про то, почему VPN «сломан».
                    MessageBox.Show(this,
                        "Сначала отключите другие VPN: " + names + ".\n\n" +
                        "Программа запущена от имени администратора, поэтому закрыть её сами мы не можем. " +
                        "Два VPN одновременно перетирают маршруты, и интернета не будет ни через один.",
                        "ZalbeLor", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                else ShowToast("Сначала отключите другие VPN: " + names);
                return false;
            }
            catch (Exception ex)
            {
                Logging.SaveLog("Midnight.StopRivalVpns", ex);
                // If the guard itself throws, connecting is still allowed; the failure is only
                // logged.
                return true;
            }
        }

        // Ждём, пока ядро начнёт слушать локальный порт; после 8 с сообщаем о задержке.
        private static async Task<bool> CoreListeningAsync(int port, Action? onSlow = null)
        {
            // Polls the loopback port for up to 60 s. Each try waits at most 200 ms for the
            // connect and then pauses 200 ms, so roughly 150 tries fit. For example, a core that
            // starts listening at 3 s is found on the next try after that.
            var clock = Stopwatch.StartNew();
            var warned = false;
            while (clock.Elapsed < TimeSpan.FromSeconds(60))
            {
                // The warned flag makes onSlow fire once, on the first pass after 8 s, and never
                // again during the same wait.
                if (!warned && clock.Elapsed > TimeSpan.FromSeconds(8))
                {
                    warned = true;
                    onSlow?.Invoke();
                }
                try
                {
                    using var probe = new TcpClient();
                    var connect = probe.ConnectAsync(IPAddress.Loopback, port);
                    var done = await Task.WhenAny(connect, Task.Delay(200));
                    // A refused or faulted connect completes with Connected false and falls
                    // through to the pause.
                    if (done == connect && probe.Connected) return true;
                }
                catch { }
                await Task.Delay(200);
            }
            return false;
        }

        private void SetError(string message)
        {
            // Resets everything to the disconnected look first, then paints the dial in the error
            // brush over it and shows errorBlock, which SetDisconnected had just collapsed.
            SetDisconnected();
            FdMotion.SwapText(lblDialState, "ОШИБКА", Tok("FdErrorBrush"));
            FdMotion.SwapText(lblDialTitle, "Не удалось подключиться", null);
            // The hint is hidden so the error text below stands alone.
            lblDialHint.Visibility = Visibility.Collapsed;
            FdMotion.AnimateBrush(pathPower, Shape.StrokeProperty, Tok("FdErrorBrush"), 260);
            FdMotion.AnimateBrush(dialCircle, Shape.StrokeProperty, Tok("FdErrorBrush"), 260);
            lblDialError.Text = message;
            errorBlock.Visibility = Visibility.Visible;
        }

        private async Task DisconnectAsync()
        {
            try
            {
                // Both branches stop the monitor; only the proxy branch clears the system proxy.
                if (_connectedViaTunnel)
                {
                    // In the tunnel branch the monitor is stopped before the tunnel and core come
                    // down, and the system proxy is left untouched.
                    FailoverMonitor.Stop();
                    await TunServiceClient.Instance.StopAsync();
                    _connectedViaTunnel = false;
                    await CoreManager.Instance.CoreStop();
                    await KillOrphanCoreAsync();
                    SetDisconnected();
                    // Called without being awaited, so it runs on after the method returns; the
                    // proxy branch does not call it.
                    ResumeZapretAfterTunnelAsync();
                    return;
                }
                // In the proxy branch the system proxy is cleared before the core is stopped.
                var config = AppManager.Instance.Config;
                config.SystemProxyItem.SysProxyType = ESysProxyType.ForcedClear;
                await SysProxyHandler.UpdateSysProxy(config, false);
                FailoverMonitor.Stop();
                await CoreManager.Instance.CoreStop();
                await KillOrphanCoreAsync();
                // SetDisconnected is only reached when nothing above throws. After an exception
                // the window keeps its connected look and only the log records the failure.
                SetDisconnected();
            }
            catch (Exception ex) { Logging.SaveLog("Midnight.Disconnect", ex); }
        }

        // ============================================================
        // СОСТОЯНИЯ
        // ============================================================
        private Brush Tok(string key) => (Brush)FindResource(key);

        /// <summary>
        /// Switches every status element to the connecting look, hides stats and errors, and starts
        /// the spinning ring; SetConnected or SetDisconnected later stop the ring.
        /// </summary>
        private void SetConnecting()
        {
            FdMotion.SwapText(lblStatus, "подключаем…", Tok("FdWarnBrush"));
            FdMotion.AnimateBrush(pathPower, Shape.StrokeProperty, Tok("FdWarnBrush"));
            runStatusWord.Text = "ПОДКЛЮЧАЕМ";
            runStatusWord.Foreground = Tok("FdWarnBrush");
            statusDot.Fill = Tok("FdWarnBrush");
            FdMotion.SwapText(lblDialState, "ПОДКЛЮЧАЕМ", Tok("FdAccentBrush"));
            FdMotion.SwapText(lblDialTitle, "Устанавливаем соединение", null);
            FdMotion.SwapText(lblDialHint, "Проверяем узел и поднимаем туннель. Обычно это пара секунд.", null);
            lblDialHint.Visibility = Visibility.Visible;
            FdMotion.AnimateBrush(pathPower, Shape.StrokeProperty, Tok("FdAccentBrush"));
            FdMotion.AnimateBrush(dialCircle, Shape.StrokeProperty, Tok("FdAccentBrush"));
            statsRow.Visibility = Visibility.Collapsed;
            errorBlock.Visibility = Visibility.Collapsed;
            StartPulseRing(on: true);
            // The icons take the connecting look for the whole connecting phase.
            ApplyStateIcons(connecting: true);
        }

        // Вращающийся блик по кругу кнопки «Подключиться» — весь период «Подключаем…».
        // Один и тот же RotateTransform переиспользуется между запусками.
        private void StartPulseRing(bool on)
        {
            // The ring's visibility follows the flag. The transform is created only when missing
            // and is centred so the ring spins in place.
            pulseRing.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            if (!(pulseRing.RenderTransform is RotateTransform))
            {
                pulseRing.RenderTransformOrigin = new Point(0.5, 0.5);
                pulseRing.RenderTransform = new RotateTransform(0);
            }
            var rotate = (RotateTransform)pulseRing.RenderTransform;

            if (!on)
            {
                // Passing null removes the running animation, so the angle returns to its base
                // value of 0.
                rotate.BeginAnimation(RotateTransform.AngleProperty, null);
                // Any opacity animation on the ring is also removed, and opacity is set back to 1
                // so the next start is fully visible.
                pulseRing.BeginAnimation(OpacityProperty, null);
                pulseRing.Opacity = 1;
                return;
            }

            // One full turn per 1000 ms, repeating until StartPulseRing(false) clears it.
            var animation = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromMilliseconds(1000)))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            rotate.BeginAnimation(RotateTransform.AngleProperty, animation);
        }

        private void SetConnected()
        {
            // UpdateTrafficStats does nothing while this flag is false.
            _isConnected = true;
            // Запомнить «было подключено» — чтобы при следующем входе сразу восстановить туннель
            VpnModeSettings.WasConnected = true;
            // Start time read by UpdateTimer; SetDisconnected sets it back to null.
            _connectedAt = DateTime.Now;
            FdMotion.SwapText(lblStatus, "подключено", Tok("FdAccentBrush"));
            FdMotion.AnimateBrush(pathPower, Shape.StrokeProperty, Tok("FdAccentBrush"));
            runStatusWord.Text = "ЗАЩИЩЁНО";
            runStatusWord.Foreground = Tok("FdAccentBrush");
            statusDot.Fill = Tok("FdAccentBrush");
            FdMotion.SwapText(lblDialState, "ЗАЩИЩЁНО", Tok("FdOkBrush"));
            FdMotion.SwapText(lblDialTitle, "Подключено", null);
            FdMotion.SwapText(lblDialHint, "Заблокированные сайты и приложения идут через сервер, всё остальное — напрямую.", null);
            lblDialHint.Visibility = Visibility.Visible;
            FdMotion.AnimateBrush(pathPower, Shape.StrokeProperty, Tok("FdAccentBrush"));
            FdMotion.AnimateBrush(dialCircle, Shape.StrokeProperty, Tok("FdAccentBrush"));
            // Кнопка дышит, пока соединение живо — как индикатор работы.
            if (!(dialCircle.Effect is System.Windows.Media.Effects.DropShadowEffect))
            {
                // Created only when the circle has no drop shadow yet, so calling SetConnected
                // again, as the failover path does, adds no second breathing animation or pop-in.
                // SetDisconnected sets Effect to null, so the next connect builds a new one.
                var dropShadowEffect = new System.Windows.Media.Effects.DropShadowEffect
                {
                    Color = Color.FromRgb(63, 167, 255),
                    BlurRadius = 32,
                    ShadowDepth = 0,
                    Opacity = 0.28
                };
                dialCircle.Effect = dropShadowEffect;
                FdMotion.Breathe(dropShadowEffect);
                FdMotion.PopIn(dialCircle);
            }
            statsRow.Visibility = Visibility.Visible;
            errorBlock.Visibility = Visibility.Collapsed;
            // Stops the spinner that SetConnecting started.
            StartPulseRing(on: false);
            // _timer is started here and stopped in SetDisconnected.
            _timer.Start();
            UpdateTrayMenu();
            RefreshCurrentServer();
            // Fire-and-forget: its exceptions are logged inside PingCurrentAsync.
            _ = PingCurrentAsync(afterConnect: true);
        }

        private async Task PingCurrentAsync(bool afterConnect = false)
        {
            try
            {
                // No selected profile means no ping and no badge update.
                if (_selectedIndexId == null) return;
                // После подключения ядро ещё не успело подняться — первый пинг всегда timeout.
                if (afterConnect) await Task.Delay(2500);
                var profile = await AppManager.Instance.GetProfileItem(_selectedIndexId);
                if (profile == null) return;

                // Берём минимум из нескольких замеров.
                long best = -1;
                // Three TCP pings; the smallest positive one is kept. For example 48, -1, 41 gives
                // 41, and three non-positive results leave best at -1, so the badge gets null.
                for (int i = 0; i < 3; i++)
                {
                    var ping = await PingTcpAsync(profile.Address, profile.Port);
                    if (ping > 0 && (best < 0 || ping < best)) best = ping;
                }
                // 0 и меньше — это не «быстро», а отказ.
                long? result = best > 0 ? best : null;
                UpdateCurrentPingBadge(result);
                // Список перерисовываем только когда замер появился впервые или сдвинулся заметно.
                if (best > 0)
                {
                    var hadBefore = _pings.TryGetValue(profile.IndexId, out var before);
                    _pings[profile.IndexId] = best;

                    // Redraws the list only for a first result, a previous non-positive one, or a
                    // change of at least 10. For example 41 to 48 (difference 7) skips the redraw,
                    // and 41 to 55 (difference 14) does it.
                    if (!hadBefore || before <= 0 || Math.Abs(before - best) >= 10)
                        RenderServers();
                }
            }
            catch (Exception ex)
            {
                Logging.SaveLog("Midnight.PingCurrent", ex);
            }
        }

        private void SetDisconnected()
        {
            // Clears the flag first, so later UpdateTrafficStats calls exit early.
            _isConnected = false;
            _connectedAt = null;
            FdMotion.SwapText(lblStatus, "не подключено", Tok("FdTextSecondaryBrush"));
            FdMotion.AnimateBrush(pathPower, Shape.StrokeProperty, Tok("FdStrokeBrush"));
            lblTimer.Text = "00:00:00";
            runStatusWord.Text = "ОЖИДАЕТ";
            runStatusWord.Foreground = Tok("FdTextSecondaryBrush");
            statusDot.Fill = Tok("FdTextSecondaryBrush");
            FdMotion.SwapText(lblDialState, "НЕ ПОДКЛЮЧЕНО", Tok("FdTextMutedBrush"));
            FdMotion.SwapText(lblDialTitle, "Нажмите, чтобы подключиться", null);
            FdMotion.SwapText(lblDialHint, "Трафик пойдёт через выбранный сервер. Сайты и приложения, которые не заблокированы, будут работать напрямую.", null);
            lblDialHint.Visibility = Visibility.Visible;
            FdMotion.AnimateBrush(pathPower, Shape.StrokeProperty, Tok("FdTextMutedBrush"));
            FdMotion.AnimateBrush(dialCircle, Shape.StrokeProperty, Tok("FdStrokeBrush"));
            dialCircle.Effect = null;
            statsRow.Visibility = Visibility.Collapsed;
            errorBlock.Visibility = Visibility.Collapsed;
            StartPulseRing(on: false);
            // Счётчики обнуляем в 0 мгновенно — без отсчёта с прошлого значения.
            _downTicker?.Reset(0);
            _upTicker?.Reset(0);
            _totalTicker?.Reset(0);
            lblPing.Text = "—";
            // При отключении — обнулить ВСЕ счётчики трафика: скорости, пинг и сессионный итог
            lblDown.Text = "↓ 0,0";
            lblUp.Text = "↑ 0,0";
            lblTotal.Text = "0";
            lblTotalUnit.Text = "ЗА СЕССИЮ, МБ";

            RefreshCurrentServer();
            // A baseline of -1 tells UpdateTrafficStats to take its next sample as the starting
            // point of a new session.
            _rxBaseline = -1;
            _txBaseline = -1;
            _sessionUp = 0;
            _sessionDown = 0;
            // Stopping _timer ends the periodic updates until SetConnected starts it again.
            _timer.Stop();
            UpdateTrayMenu();
        }

        private void UpdateTimer()
        {
            if (!_connectedAt.HasValue) return;
            var elapsed = DateTime.Now - _connectedAt.Value;
            // The hours come from TotalHours, so long sessions do not wrap. For example 1 day 2 h
            // 5 min 3 s shows as 26:05:03.
            lblTimer.Text = $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";
        }

        private void UpdateTrafficStats()
        {
            if (!_isConnected) return;
            try
            {
                // Суммарный трафик по всем рабочим интерфейсам (прокси + прямой выход)
                long totalRx = 0, totalTx = 0;
                // Counts every interface that is up and not loopback, so traffic outside the VPN
                // is included too. These are cumulative byte counters since interface start, not
                // per-session values.
                foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus == OperationalStatus.Up &&
                        ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        var s = ni.GetIPStatistics();
                        totalRx += s.BytesReceived;
                        totalTx += s.BytesSent;
                    }
                }

                // Первый замер после подключения — фиксируем базу и ничего не показываем
                if (_rxBaseline < 0)
                {
                    _rxBaseline = totalRx;
                    _txBaseline = totalTx;
                    _prevRx = totalRx;
                    _prevTx = totalTx;
                    _prevStatsTs = DateTime.Now;
                    return;
                }

                var now = DateTime.Now;
                var dt = (now - _prevStatsTs).TotalSeconds;
                // Samples closer than 0.5 s are skipped without updating the previous values, so
                // the next call measures over the longer interval.
                if (dt < 0.5) return;

                // Clamped at zero so a counter that drops, for example when an interface goes
                // down, never gives a negative speed.
                var dRx = Math.Max(0, totalRx - _prevRx);
                var dTx = Math.Max(0, totalTx - _prevTx);
                // Speed is in MB/s with a 1024-based divisor, not Mbit/s.
                var downMBps = dRx / dt / 1024.0 / 1024.0;
                var upMBps = dTx / dt / 1024.0 / 1024.0;

                // СЕССИОННЫЙ итог: за всю сессию в правом счётчике, то есть за время
                // ПОДКЛЮЧЕНИЯ, с момента первого замера.
                _sessionDown = Math.Max(0, totalRx - _rxBaseline);
                _sessionUp = Math.Max(0, totalTx - _txBaseline);
                var sessionMB = (_sessionUp + _sessionDown) / 1024.0 / 1024.0;

                // Tickers are created on first use, so the earlier Reset calls in SetDisconnected
                // can find them null.
                EnsureTickers();
                _downTicker!.SetTarget(downMBps);
                _upTicker!.SetTarget(upMBps);
                _totalTicker!.SetTarget(sessionMB);

                _prevRx = totalRx;
                _prevTx = totalTx;
                _prevStatsTs = now;
            }
            catch (Exception ex) { Logging.SaveLog("Midnight.TrafficStats", ex); }
        }

        private void EnsureTickers()
        {
            // Each ticker is created once and then kept across sessions; it writes its value with
            // one decimal in the current culture.
            if (_downTicker == null)
                _downTicker = new FdTicker(v => lblDown.Text = "↓ " + v.ToString("0.0"));
            if (_upTicker == null)
                _upTicker = new FdTicker(v => lblUp.Text = "↑ " + v.ToString("0.0"));
            // Сессионный итог — с переключением единиц МБ/ГБ.
            if (_totalTicker == null)
                _totalTicker = new FdTicker(RenderSessionTotal);
        }

        // От 1024 МБ итог показывается в ГБ.
        private void RenderSessionTotal(double sessionMB)
        {
            // Three precisions in either unit: whole numbers from 100, one decimal from 10, two
            // decimals below. For example 512.3 MB shows "512", 2560 MB becomes 2.5 GB shown as
            // "2.50", and 153,600 MB is "150" GB.
            if (sessionMB >= 1024)
            {
                var gb = sessionMB / 1024;
                lblTotal.Text = gb >= 100 ? gb.ToString("0") : gb >= 10 ? gb.ToString("0.0") : gb.ToString("0.00");
                lblTotalUnit.Text = "ЗА СЕССИЮ, ГБ";
            }
            else
            {
                lblTotal.Text = sessionMB >= 100 ? sessionMB.ToString("0") : sessionMB >= 10 ? sessionMB.ToString("0.0") : sessionMB.ToString("0.00");
                lblTotalUnit.Text = "ЗА СЕССИЮ, МБ";
            }
        }

        /// <summary>
        /// Each nav handler shows the tab first and starts its loader without awaiting it, so the
        /// tab appears before the data arrives.
        /// </summary>
        private void OnNavVpn(object sender, MouseButtonEventArgs e) => ShowTab("vpn");
        private void OnNavAccount(object sender, MouseButtonEventArgs e) { ShowTab("account"); _ = LoadAccountTabAsync(); }
        private void OnNavTopup(object sender, MouseButtonEventArgs e) { ShowTab("topup"); _ = LoadTopupTabAsync(); }
        private void OnNavPromo(object sender, MouseButtonEventArgs e) { ShowTab("promo"); _ = LoadPromoTabAsync(); }

        private async Task LoadPromoTabAsync()
        {
            try
            {
                var data = await _api.GetMyPromoCodesAsync();
                // Old rows are removed before the new ones are added, so a reload never doubles
                // the list.
                prList.Children.Clear();

                // История может прийти и массивом, и обёрткой {items:[...]}.
                var items = new List<JsonElement>();
                // Any other shape, such as an object without an items array, gives zero rows and
                // the empty message.
                if (data.ValueKind == JsonValueKind.Object
                    && data.TryGetProperty("items", out var wrapped)
                    && wrapped.ValueKind == JsonValueKind.Array)
                    items.AddRange(wrapped.EnumerateArray());
                else if (data.ValueKind == JsonValueKind.Array)
                    items.AddRange(data.EnumerateArray());

                foreach (var it in items) prList.Children.Add(BuildPromoRow(it));
                // The empty text is set again on every successful load, because the catch below
                // overwrites it.
                prListEmpty.Text = "Вы ещё не активировали промокоды";
                prListEmpty.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                Logging.SaveLog("Midnight.LoadPromoTab", ex);
                // The empty-list text is replaced with the error message until a later successful
                // load restores it.
                prListEmpty.Text = "Не удалось загрузить историю кодов";
                prListEmpty.Visibility = Visibility.Visible;
            }
        }

        // Строка истории: код моноширинно, название, срок и бонус.
        private Border BuildPromoRow(JsonElement item)
        {
            // Returns the first listed property whose value is a JSON string; a present but
            // non-string value is skipped, as if it were missing.
            string? S(params string[] names)
            {
                foreach (var n in names)
                    if (item.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String)
                        return v.GetString();
                return null;
            }

            var code = S("code", "promocode", "promo_code") ?? "—";
            var title = S("title") ?? "Промокод";
            var usedAt = S("used_at", "activated_at", "created_at");
            var until = S("valid_until");
            var bonus = S("description", "bonus", "reward");
            // && binds tighter than ||, so a row is active when is_active is JSON true, or when it
            // has a valid_until and no usage date. For example valid_until plus used_at without
            // is_active gives an inactive row.
            var active = item.TryGetProperty("is_active", out var activeFlag) &&
                         activeFlag.ValueKind == JsonValueKind.True ||
                         (until != null && usedAt == null);

            if (string.IsNullOrWhiteSpace(bonus))
            {
                // Used only when no text bonus was found; the first numeric field in this order
                // wins. Integer division drops the kopeks, so 15050 gives "+150 ₽".
                foreach (var name in new[] { "balance_bonus_kopeks", "bonus_kopeks", "amount_kopeks" })
                    if (item.TryGetProperty(name, out var kopeks) && kopeks.ValueKind == JsonValueKind.Number)
                    {
                        bonus = $"+{kopeks.GetInt64() / 100} ₽";
                        break;
                    }
            }

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var codeChip = new Border
            {
                Padding = new Thickness(9, 6, 9, 6),
                CornerRadius = new CornerRadius(4),
                VerticalAlignment = VerticalAlignment.Center,
                Background = active ? Tok("FdOkWashBrush") : Tok("FdBgHoverBrush"),
                Child = new TextBlock
                {
                    Text = code,
                    FontFamily = (FontFamily)FindResource("FdMono"),
                    FontSize = 11,
                    Foreground = active ? Tok("FdOkBrush") : Tok("FdTextSecondaryBrush"),
                },
            };
            Grid.SetColumn(codeChip, 0);

            var info = new StackPanel { Margin = new Thickness(11, 0, 11, 0), VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(new TextBlock
            {
                Text = title, FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Foreground = Tok("FdTextPrimaryBrush"),
            });
            // Dates are parsed with the current culture; an unparseable or missing date still
            // shows the label, just without the date.
            var dateLabel = active
                ? (DateTime.TryParse(until, out var untilDt) ? $"действует до {untilDt:dd.MM.yyyy}" : "действует")
                : (DateTime.TryParse(usedAt, out var usedDt) ? $"использован {usedDt:dd.MM.yyyy}" : "использован");
            info.Children.Add(new TextBlock
            {
                Text = dateLabel, Margin = new Thickness(0, 3, 0, 0),
                FontFamily = (FontFamily)FindResource("FdMono"),
                FontSize = 10,
                Foreground = Tok("FdTextTertiaryBrush"),
            });
            Grid.SetColumn(info, 1);

            grid.Children.Add(codeChip);
            grid.Children.Add(info);

            // The third column gets content only when there is a bonus; otherwise it stays empty.
            if (!string.IsNullOrWhiteSpace(bonus))
            {
                var bonusText = new TextBlock
                {
                    Text = bonus, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
                    Foreground = Tok("FdOkBrush"),
                };
                Grid.SetColumn(bonusText, 2);
                grid.Children.Add(bonusText);
            }

            // Active rows take the OK wash and border; the others use the raised background and
            // normal stroke.
            return new Border
            {
                Child = grid,
                Padding = new Thickness(13, 12, 13, 12),
                Margin = new Thickness(0, 0, 0, 8),
                CornerRadius = new CornerRadius(8),
                Background = active ? Tok("FdOkWashBrush") : Tok("FdBgRaiseBrush"),
                BorderBrush = active ? Tok("FdOkBrush") : Tok("FdStrokeBrush"),
                BorderThickness = new Thickness(1),
            };
        }
        /// <summary>
        /// Passes null event arguments; OnNavTopup does not read them.
        /// </summary>
        private void OnNavTopupClick(object sender, RoutedEventArgs e) => OnNavTopup(sender, null);
        private void OnNavDevices(object sender, MouseButtonEventArgs e) { ShowTab("devices"); _ = LoadDevicesTabAsync(); }
        private void OnNavReferral(object sender, MouseButtonEventArgs e) { ShowTab("referral"); _ = LoadReferralTabAsync(); }
        private void OnNavHistory(object sender, MouseButtonEventArgs e) { ShowTab("history"); _ = LoadHistoryTabAsync(); }
        private void OnNavSupport(object sender, MouseButtonEventArgs e) { ShowTab("support"); _ = LoadSupportTabAsync(); }
        private void OnNavFaq(object sender, MouseButtonEventArgs e) { ShowTab("faq"); _ = LoadFaqTabAsync(); }
        private void OnNavAbout(object sender, MouseButtonEventArgs e) => ShowTab("about");

        private void OnOpenTariffs(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // ShowDialog blocks until the tariffs window closes, and the account tab is then
                // reloaded to reflect any change made there.
                new TariffsWindow(_api) { Owner = this }.ShowDialog();
                _ = LoadAccountTabAsync();
            }
            catch (Exception ex) { Logging.SaveLog("Midnight.OpenTariffs", ex); }
        }

        private void OnOpenCards(object sender, MouseButtonEventArgs e)
        {
            try { new SavedCardsWindow(_api) { Owner = this }.ShowDialog(); }
            catch (Exception ex) { Logging.SaveLog("Midnight.OpenCards", ex); }
        }

        private void OnLogout(object sender, MouseButtonEventArgs e)
        {
            // Any answer other than Yes, including closing the box, keeps the session.
            var r = MessageBox.Show(this, "Выйти из аккаунта?", "ZalbeLor", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (r != MessageBoxResult.Yes) return;
            ShowLoginAfterLogout();
        }

        /// <summary>Кабинет отклонил сохранённый ключ — выход с экрана входа.</summary>
        private void OnSessionExpired()
        {
            // The two flags keep the prompt from showing twice and skip it while the application
            // is already exiting.
            if (_sessionExpiredShown || _userRequestedExit) return;
            _sessionExpiredShown = true;
            Logging.SaveLog("Midnight: кабинет отклонил вход — показываем окно входа");
            // The window is brought back from the tray first so the message box has a visible
            // owner.
            ShowWindowFromTray();
            MessageBox.Show(this,
                "Вход в аккаунт больше не действует. Войдите, пожалуйста, заново.",
                "ZalbeLor", MessageBoxButton.OK, MessageBoxImage.Information);
            ShowLoginAfterLogout();
        }

        private void ShowLoginAfterLogout()
        {
            try
            {
                // The disconnect is started without being awaited, so it runs alongside the logout
                // and the login dialog.
                if (_isConnected) _ = DisconnectAsync();
                _api.Logout();

                Hide();
                // The tray icon is disposed before the dialog, and _trayRemoved records it for the
                // rest of this window's life.
                trayIcon?.Dispose();
                _trayRemoved = true;
                var login = new LoginWindow(_api);
                // Both a true dialog result and the window's LoggedIn flag are required; either
                // one alone counts as a cancel.
                var ok = login.ShowDialog() == true && login.LoggedIn;
                if (ok)
                {
                    // A fresh main window is shown for the new session before this one closes.
                    // _userRequestedExit is set first so the close goes straight through.
                    new MidnightMainWindow().Show();
                    _userRequestedExit = true;
                    Close();
                }
                else
                {
                    // Cancelling login ends the whole application, because the main window is
                    // already hidden. The flag keeps the closing handler from asking about the tray.
                    _userRequestedExit = true;
                    Application.Current.Shutdown();
                }
            }
            catch (Exception ex)
            {
                Logging.SaveLog("Midnight.Logout", ex);
                // Any failure along the way also ends the application, with the same flag set
                // first.
                _userRequestedExit = true;
                Application.Current.Shutdown();
            }
        }
    }
}
