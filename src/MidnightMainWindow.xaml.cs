/*
 * Builds and drives the server list panel of the main window. Each profile becomes a clickable
 * card with a flag, a name split into a title and a sub-line, and a colored ping chip read from
 * the shared `_pings` map and the failover marks. Tapping a card turns off automatic selection,
 * stores the choice in the config, redraws, and reconnects when already connected or after an
 * error. Ping runs probe every profile concurrently, keep earlier values for skipped probes, and
 * schedule one retry when most probes fail. Server refresh falls back to a temporary emergency
 * profile when the download fails and no own servers exist. Flags such as `_refreshingServers`,
 * `_autoConnectBusy`, `_emergencyRunning` and the cached ping task stop overlapping runs.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;
using ServiceLib.Services;
using ServiceLib.Services.ZalbeLorCabinet;
using v2rayN.Common;

namespace v2rayN.Views
{
    public partial class MidnightMainWindow : Window
    {
        /// <summary>
        /// Builds one card for a profile. Highlight, hover brush and ping chip are fixed when the
        /// card is built, so later changes to selection or pings show only once the card is built
        /// again.
        /// </summary>
        private FrameworkElement BuildServerCard(ProfileItem p)
        {
            // выделяется только сервер, действительно взятый —
            // в режиме «Быстрый сервер» ручная привязка не подсвечивается
            bool sel = !VpnModeSettings.AutoSelect && p.IndexId == _selectedIndexId;
            // The selected card gets the accent wash and accent line. Other cards start
            // transparent and get their own hover brush below.
            var card = new Border
            {
                Background = sel ? (Brush)FindResource("FdAccentWashBrush") : Brushes.Transparent,
                BorderBrush = sel ? (Brush)FindResource("FdAccentLineBrush") : Brushes.Transparent,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(12, 10, 12, 10),
                Margin = new Thickness(0, 0, 0, 2),
                Cursor = Cursors.Hand,
                SnapsToDevicePixels = true,   // без этого нижняя граница рендерится тонкой полоской в полпикселя
            };
            if (sel) card.Tag = SrvSelectedTag;

            card.PreviewMouseLeftButtonDown += (_, _) => FdMotion.Press(card, 0.98);
            if (!sel)
            {
                // невыбранная карточка — плавная подсветка при наведении
                var hover = ((SolidColorBrush)FindResource("FdBgHoverBrush")).Color;
                // The idle color is the hover color with zero alpha, so the hover animation only
                // changes opacity and never passes through another hue.
                var idle = Color.FromArgb(0, hover.R, hover.G, hover.B); // цвет = hover, на старте прозрачный
                // Each card gets a brush of its own, so animating one card's hover leaves other
                // cards and the shared resource brush untouched.
                var fill = new SolidColorBrush(idle);                    // своя кисть на карточку
                card.Background = fill;
                card.MouseEnter += (_, _) => AnimateBrush(fill, hover);
                card.MouseLeave += (_, _) => AnimateBrush(fill, idle);
            }

            // There are three columns: an auto-width flag, a star-width name that takes the
            // remaining space and trims with an ellipsis, and an auto-width ping chip.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // флаг
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // пинг

            // флаг = ISO страны из названия сервера → PNG из ресурсов.
            // никаких эмодзи-шрифтов: одни и те же PNG до подключения и после.
            var countryCode = CountryMapper.Parse(p.Remarks).Country;
            var flagRect = BuildFlagRect(countryCode, 26, 18);
            Grid.SetColumn(flagRect, 0);

            // название БЕЗ эмодзи (флаг уже нарисован слева — эмодзи дублировали бы страну).
            var rawName = StripLeadingEmoji(p.Remarks ?? "?");
            // The name is split into a main line and an optional second line. The second, smaller
            // monospace line is added only when it is non-empty.
            var (baseName, subText) = SplitNodeName(rawName);
            var namePanel = new StackPanel
            {
                Margin = new Thickness(10, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            namePanel.Children.Add(new TextBlock
            {
                Text = baseName,
                Foreground = sel ? (Brush)FindResource("FdAccentBrush") : (Brush)FindResource("FdTextPrimaryBrush"),
                FontFamily = (FontFamily)FindResource("FdBody"),
                FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            if (subText.Length > 0)
                namePanel.Children.Add(new TextBlock
                {
                    Text = subText,
                    Margin = new Thickness(0, 2, 0, 0),
                    Foreground = (Brush)FindResource("FdTextTertiaryBrush"),
                    FontFamily = (FontFamily)FindResource("FdMono"),
                    FontSize = 10,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                });
            Grid.SetColumn(namePanel, 1);

            // пинг сервера
            var pingChip = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(7, 3, 7, 3),
                VerticalAlignment = VerticalAlignment.Center,
            };
            var pingText = new TextBlock
            {
                FontFamily = (FontFamily)FindResource("FdMono"),
                FontSize = 11,
            };
            // The chip's state follows a priority order. A recent failover failure overrides any
            // ping. Next comes a positive ping colored by thresholds, then a negative stored value
            // shown as a failed probe. Anything else, including 0 or no entry, shows a dash.
            if (FailoverMonitor.FailedRecently(p.IndexId))
            {
                // отвечает на TCP, а трафик не идёт — пинг не показатель, помечаем отдельно
                pingText.Text = _pings.TryGetValue(p.IndexId, out var lastMs) && lastMs > 0 ? $"! {lastMs} ms" : "! не пропускает";
                pingText.Foreground = (Brush)FindResource("FdErrorBrush");
                pingChip.Background = (Brush)FindResource("FdErrorWashBrush");
                pingChip.ToolTip = "Сервер отвечает, но трафик через него сейчас не идёт. Нажмите, чтобы попробовать снова.";
            }
            else if (_pings.TryGetValue(p.IndexId, out var ms) && ms > 0)
            {
                pingText.Text = $"{ms} ms";
                // Thresholds are: below 80 ms uses the ok colors, 80–199 ms the warning colors,
                // and 200 ms and above the error colors. For example, 150 ms lands in the warning
                // branch.
                if (ms < 80) { pingText.Foreground = (Brush)FindResource("FdOkBrush"); pingChip.Background = (Brush)FindResource("FdOkWashBrush"); }
                else if (ms < 200) { pingText.Foreground = (Brush)FindResource("FdWarnBrush"); pingChip.Background = (Brush)FindResource("FdWarnWashBrush"); }
                else { pingText.Foreground = (Brush)FindResource("FdErrorBrush"); pingChip.Background = (Brush)FindResource("FdErrorWashBrush"); }
            }
            else if (_pings.TryGetValue(p.IndexId, out var pingFail) && pingFail < 0)
            {
                pingText.Text = "× нет";
                pingText.Foreground = (Brush)FindResource("FdErrorBrush");
                pingChip.Background = (Brush)FindResource("FdErrorWashBrush");
            }
            else
            {
                pingText.Text = "—";
                pingText.Foreground = (Brush)FindResource("FdTextTertiaryBrush");
                pingChip.Background = (Brush)FindResource("FdBgRaiseBrush");
            }
            pingChip.Child = pingText;
            Grid.SetColumn(pingChip, 2);

            grid.Children.Add(flagRect);
            grid.Children.Add(namePanel);
            grid.Children.Add(pingChip);
            card.Child = grid;

            // Selection fires on button release. Exceptions are caught and logged inside
            // `SelectAndConnectAsync`, so this async lambda does not rethrow into the dispatcher.
            card.MouseLeftButtonUp += async (_, _) =>
            {
                await SelectAndConnectAsync(p);
            };

            return card;
        }

        /// <summary>
        /// Draws a w×h flag tile with rounded, clipped corners. The image uses UniformToFill, so it
        /// is cropped to keep its aspect ratio.
        /// </summary>
        private FrameworkElement BuildFlagRect(string code, double w, double h)
        {
            var border = new Border
            {
                Width = w, Height = h,
                CornerRadius = new CornerRadius(2),
                ClipToBounds = true,
                VerticalAlignment = VerticalAlignment.Center,
                BorderBrush = (Brush)FindResource("FdStrokeBrush"),
                BorderThickness = new Thickness(1),
            };
            try
            {
                // The code is lowercased, and null becomes "xx". For example, "DE" loads
                // flags/de.png from the application resources.
                border.Background = new ImageBrush(new BitmapImage(new Uri(
                    $"pack://application:,,,/Resources/flags/{(code ?? "xx").ToLowerInvariant()}.png")))
                { Stretch = Stretch.UniformToFill };
            }
            catch
            {
                // If building the image brush throws, the tile falls back to the plain raised
                // background brush.
                border.Background = (Brush)FindResource("FdBgRaiseBrush");
            }
            return border;
        }

        /// <summary>
        /// Handles a manual tap on a card. Outside the error case, it reconnects only when a
        /// connection is already up; otherwise it just changes the selection.
        /// </summary>
        private async Task SelectAndConnectAsync(ProfileItem p)
        {
            try
            {
                // The previous id and the error state are captured before anything changes,
                // because the reconnect decision below compares against the earlier server.
                var prev = _selectedIndexId;
                bool wasError = errorBlock.Visibility == Visibility.Visible;
                // Тап по карточке = ручной выбор сервера → выключается «Быстрый сервер»
                VpnModeSettings.AutoSelect = false;
                // выбор руками — явная воля пользователя: бану от мониторинга больше не верим
                FailoverMonitor.MarkWorking(p.IndexId);
                // `AutoSelect` is cleared above before the redraw, because `BuildServerCard`
                // highlights a card only while automatic selection is off.
                _selectedIndexId = p.IndexId;
                AppManager.Instance.Config.IndexId = p.IndexId;
                await RefreshCurrentServer();   // обновляем дисплей
                RenderServers();                // страна + выделение обновятся сразу, не дожидаясь коннекта
                // выбор другого сервера в ошибке = новое подключение (без него ошибка не уходила)
                if (wasError && prev != p.IndexId)
                {
                    // Choosing a different server while the error block is shown hides it and
                    // starts a new connection, even if not connected. Re-tapping the same server
                    // in error falls through to the connected check.
                    errorBlock.Visibility = Visibility.Collapsed;
                    await ConnectAsync(false);
                }
                else if (_isConnected)
                    await ConnectAsync(false);
            }
            catch (Exception ex)
            {
                Logging.SaveLog("Midnight.SelectAndConnect", ex);
            }
        }

        /// <summary>
        /// Selects a profile without touching auto-select or the connection. The display refresh is
        /// not awaited, so `RenderServers` may run before it completes.
        /// </summary>
        private void SelectProfile(string id)
        {
            _selectedIndexId = id;
            AppManager.Instance.Config.IndexId = id;
            _ = RefreshCurrentServer();
            RenderServers();
        }

        /// <summary>
        /// Click handler for the ping button. It uses the unforced path, so a click during a
        /// running measurement just waits for that run.
        /// </summary>
        private async void OnPingAll(object sender, MouseButtonEventArgs e)
        {
            PressBounce(sender as FrameworkElement);
            await PingAllServersAsync();
        }

        /// <summary>
        /// Coalesces ping runs. If a run is in progress, the caller awaits it; a plain call then
        /// returns, while a forced call starts a new run only if the last completed measurement is
        /// at least 10 s old. With no run in progress, a new run always starts.
        /// </summary>
        private async Task PingAllServersAsync(bool force = false)
        {
            if (_pingAllTask is { IsCompleted: false })
            {
                await _pingAllTask;
                if (!force || DateTime.UtcNow - _pingsAt < TimeSpan.FromSeconds(10)) // недавний замер не перекликаем
                    return;
            }
            _pingAllTask = PingAllCoreAsync();
            await _pingAllTask;
        }

        private async Task PingAllCoreAsync()
        {
            ShowSrvStatus("Замеряю пинг…");
            try
            {
                // `ToList` snapshots the profiles, so the probes work on a fixed list even if
                // `_allProfiles` is replaced meanwhile. All probes start at once and `WhenAll`
                // waits for all of them.
                var tasks = _allProfiles.ToList().Select(async p =>
                {
                    var pingMs = await PingTcpAsync(p.Address, p.Port);
                    return (p.IndexId, p.Remarks, Ms: pingMs);
                }).ToList();
                // A result of -2 means the probe was skipped and the earlier value stays. Any
                // other value, a positive ms or a failure code, overwrites the stored entry.
                var results = await Task.WhenAll(tasks);
                // Прежние замеры не затираем: -2 — замер пропущен, остаётся прежнее значение
                foreach (var r in results)
                    if (r.Ms != -2) _pings[r.IndexId] = r.Ms;
                _pingsAt = DateTime.UtcNow;

                // перерисовываем список
                RenderServers();
                // In auto-select mode while disconnected, the current-server display is refreshed,
                // since new pings can change the pick. Otherwise only the badge of the selected
                // server is updated, with null when no ping is stored.
                if (VpnModeSettings.AutoSelect && !_isConnected)
                    await RefreshCurrentServer();
                else
                    UpdateCurrentPingBadge(_selectedIndexId != null && _pings.TryGetValue(_selectedIndexId, out var curPing) ? curPing : null);

                // `ok` counts positive results and `measured` excludes skipped ones. For example,
                // 12 profiles with 3 skipped and 6 ok give "6/9" plus the note that the rest are
                // earlier values.
                var ok = results.Count(r => r.Ms > 0);
                var measured = results.Count(r => r.Ms != -2);
                ShowSrvStatus(measured < results.Length
                    ? $"Пинг готов · {ok}/{measured} · в полном туннеле остальные — прежние замеры"
                    : $"Пинг готов · {ok}/{results.Length}");
                Logging.SaveLog("Midnight.PingAll: " + string.Join(", ", results.Select(r =>
                    StripLeadingEmoji(r.Remarks ?? "?") + "=" + (r.Ms > 0 ? r.Ms + "ms" : r.Ms == -2 ? "прежний" : "нет"))));

                // Страховка: если больше половины замеров провалилось — пробуем ещё раз через ~20 с.
                if (measured > 0 && ok * 2 < measured && !_pingRetryScheduled)
                {
                    // A retry is scheduled when under half of the measured probes succeeded: 4 ok
                    // of 10 gives 8 < 10 and retries, 5 of 10 does not. The flag allows one
                    // pending retry and is cleared before the forced run, so that run may schedule
                    // another.
                    _pingRetryScheduled = true;
                    // Posted through the dispatcher, so the delayed run and its UI updates resume
                    // on the UI thread.
                    _ = Dispatcher.InvokeAsync(async () =>
                    {
                        await Task.Delay(TimeSpan.FromSeconds(20));
                        _pingRetryScheduled = false;
                        await PingAllServersAsync(force: true); // страховка — уже новый замер
                    });
                }
            }
            catch (Exception ex)
            {
                Logging.SaveLog("Midnight.PingAll", ex);
                ShowSrvStatus("Ошибка пинга");
            }
        }

        // Свежий список серверов мог перетасоваться: прежний IndexId сервера пропал, появился новый.
        // Связываем по имени — замеры пинга и пометки сбоя не теряются после обновления.
        private void RemapServerIds(List<ProfileItem> before, List<ProfileItem> after)
        {
            // Builds a map from `NameKey` to the new id; profiles without an id are ignored. When
            // several new profiles share a key, the first one's id wins.
            var newByName = after.Where(p => !string.IsNullOrEmpty(p.IndexId))
                .GroupBy(NameKey).ToDictionary(g => g.Key, g => g.First().IndexId ?? "");
            var map = new Dictionary<string, string>();
            foreach (var old in before)
            {
                if (string.IsNullOrEmpty(old.IndexId)) continue;
                // Only ids that really changed enter the map. For example, an old profile with id
                // A and a new one with the same key and id B gives A→B.
                if (newByName.TryGetValue(NameKey(old), out var nid) && nid != old.IndexId)
                    map[old.IndexId!] = nid;
            }
            // With nothing remapped, the method returns early and leaves every stored ping in
            // place, including pings of servers that vanished.
            if (map.Count == 0) return;

            var existing = new HashSet<string>(after.Select(a => a.IndexId!));
            var copy = new Dictionary<string, long>(_pings);
            _pings.Clear();
            // Each ping moves to its new id or keeps its old one. It is dropped when the resulting
            // id is not in the new list, so stale pings are pruned only when at least one id
            // changed.
            foreach (var (id, ms) in copy)
            {
                var nid = map.TryGetValue(id, out var m) ? m : id;
                if (existing.Contains(nid)) _pings[nid] = ms;
            }
            // Failover marks are moved with the same old-to-new map, keeping them in step with the
            // pings.
            FailoverMonitor.RemapIds(map);
            Logging.SaveLog($"Midnight.RemapServerIds: перенесено {map.Count} ID после синка");
        }

        /// <summary>
        /// Refresh button handler; the press animation runs before the refresh is awaited.
        /// </summary>
        private async void OnRefreshServers(object sender, MouseButtonEventArgs e)
        {
            PressBounce(sender as FrameworkElement);
            await DoRefreshServersAsync();
        }

        /// <summary>
        /// Refreshes the server list. After the finally has cleared `_refreshingServers`, a failed
        /// refresh, whether it returned false or threw, triggers the emergency path.
        /// </summary>
        private async Task DoRefreshServersAsync()
        {
            if (_refreshingServers) return;     // второй раз — не запускаем: параллельный синк всё сорвёт
            _refreshingServers = true;
            ShowSrvStatus("Обновляю серверы…");
            var updated = false;
            try
            {
                // The refresh runs on the thread pool. The returned bool chooses the status text
                // and whether the backup access is needed; the list is reloaded either way.
                updated = await Task.Run(() => ZalbeLorStartupService.RefreshConfigsAsync(
                    AppManager.Instance.Config, _api, (_, _) => Task.CompletedTask));
                await RefreshCurrentServer();
                // The list is reloaded before the status text, so the count shown comes from the
                // freshly loaded profiles. Pings older than 10 minutes are re-measured without
                // awaiting.
                await LoadServersAsync();
                // замеры старше 10 минут — перемеряем фоном
                if (DateTime.UtcNow - _pingsAt > TimeSpan.FromMinutes(10))
                    _ = PingAllServersAsync();
                // Исход виден: список-то показан в любом случае
                ShowSrvStatus(updated
                    ? $"Обновлено · {_allProfiles.Count} серверов"
                    : "Не удалось обновить — показаны прежние серверы");
            }
            catch (Exception ex)
            {
                Logging.SaveLog("Midnight.RefreshServers", ex);
                ShowSrvStatus("Не удалось обновить");
            }
            finally { _refreshingServers = false; }

            // кабинет не отдал наших серверов и список не скачался — подключаемся через резерв,
            // чтобы дотянуть обновлённый список
            if (!updated)
                await TryEmergencyLoadAsync();
        }

        /// <summary>
        /// Toggles auto-connect. The busy flag drops further clicks until the autorun setting is
        /// saved. Turning it on while connected also sets `WasConnected`, since startup
        /// auto-connect requires both flags.
        /// </summary>
        private async void OnAutoConnectToggle(object sender, MouseButtonEventArgs e)
        {
            if (_autoConnectBusy) return;       // дребезг тумблера переключал состояние вразнобой
            _autoConnectBusy = true;
            try
            {
                var on = !VpnModeSettings.AutoConnect;
                VpnModeSettings.AutoConnect = on;
                if (on && _isConnected) VpnModeSettings.WasConnected = true;
                ApplyAutoConnectVisual(on, animate: true);

                // запуск вместе с Windows — тем же механизмом, что «Запускать с Windows» в нативном UI.
                // Сохранение настроек идёт фоном, чтобы окно не подвисало.
                var ok = await Task.Run(() => SetWindowsAutoRunAsync(on));

                // The toast distinguishes three outcomes: turned off, on with autorun set, and on
                // with the autorun setup failed.
                ShowToast(on
                    ? ok ? "Автоподключение включено — VPN включится сам после перезагрузки"
                         : "Автоподключение включено, но запуск вместе с Windows настроить не удалось"
                    : "Автоподключение выключено");
            }
            finally { _autoConnectBusy = false; }
        }

        /// Визуал тумблера автоподключения; без анимации — когда состояние восстанавливается
        /// программно (не пользователь), чтобы синхронизация с настройкой не мигала.
        private void ApplyAutoConnectVisual(bool on, bool animate)
        {
            // The thumb slides 14 units to the right when on and rests at 0 when off.
            var x = on ? 14d : 0d;
            var fill = on ? Tok("FdAccentBrush") : Tok("FdStrokeBrush");
            if (!animate)
            {
                // Passing null removes any running or held animation on X; otherwise that
                // animation would keep overriding the local value assigned next.
                autoConnThumbX.BeginAnimation(TranslateTransform.XProperty, null);
                autoConnThumbX.X = x;                 // без анимации иначе залипнет на 0
                autoConnTrack.Background = fill;
                return;
            }
            autoConnThumbX.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation
            {
                To = x, Duration = TimeSpan.FromMilliseconds(220), EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            });
            // The track color animates over the same 220 ms as the thumb, so both finish together.
            FdMotion.AnimateBrush(autoConnTrack, Border.BackgroundProperty, fill, 220);
        }

        /// Включает/выключает запуск v2rayN с Windows; true = настроено успешно (как «Запускать с
        /// Windows» в «Автоматизации» нативного UI).
        private static async Task<bool> SetWindowsAutoRunAsync(bool on)
        {
            // Saves the autorun flag in the config and then updates the startup task. Any
            // exception is logged and returns false, so the caller can report the failure.
            try
            {
                var c = AppManager.Instance.Config;
                c.GuiItem.AutoRun = on;
                await ConfigHandler.SaveConfig(c);
                await AutoStartupHandler.UpdateTask(c);
                Logging.SaveLog("Midnight.AutoConnect: автозапуск Windows " + (on ? "включён" : "выключен"));
                return true;
            }
            catch (Exception ex)
            {
                Logging.SaveLog("Midnight.AutoConnect.AutoRun", ex);
                return false;
            }
        }

        /// <summary>
        /// Reconnects at startup only when both auto-connect and the last-session connected flag
        /// are set, and no connection is up yet.
        /// </summary>
        private async Task AutoConnectOnStartupAsync()
        {
            try
            {
                // Срабатывает ТОЛЬКО если «Автоподключение» включено и при последнем закрытии
                // VPN был включён — никакого «всегда подключаться».
                if (!VpnModeSettings.AutoConnect || !VpnModeSettings.WasConnected)
                    return;
                if (_isConnected) return;

                // Ждём готовности сети — при запуске с автозагрузкой Windows ещё нет сети
                for (int i = 0; i < 15 && !NetworkInterface.GetIsNetworkAvailable(); i++)
                    await Task.Delay(2000);
                // The loop above waits for a network at most 15 times with 2 s pauses, about 30 s.
                // This extra 1.5 s pause always follows, even when the network was up at once.
                await Task.Delay(1500);
                if (_isConnected || _emergencyRunning) return;   // за время ожидания мог подключиться или уйти в резерв
                Logging.SaveLog("Midnight.AutoConnect: VPN был включён — подключаемся при старте");
                ShowToast("Автоподключение: включаем VPN…");
                // Пинги не ждём — подключаемся сразу
                await ConnectAsync(false);
            }
            catch (Exception ex) { Logging.SaveLog("Midnight.AutoConnect", ex); }
        }

        /// <summary>
        /// Аварийный вход: пользователь вошёл, но своих серверов нет и список не скачался обычными
        /// путями — подключаемся через резервный доступ, чтобы уже через VPN получить список.
        /// Профиль резерва живёт отдельным subId и после перехода на свои серверы удаляется.
        /// </summary>
        private async Task<bool> TryEmergencyLoadAsync()
        {
            // Guards: no second concurrent run, nothing when already connected, and only for a
            // logged-in user.
            if (_emergencyRunning || _isConnected || !_api.IsLoggedIn) return false;
            const string subId = "zalbelor-cabinet-sub";
            // Any profile already under the own subscription id means no emergency is needed.
            var own = await AppManager.Instance.ProfileItems(subId);
            if (own != null && own.Count > 0)
                return false;                           // список всё-таки есть — резерв не нужен

            // The flag is set only after the guards, so early returns never touch it; the finally
            // clears it on every later exit.
            _emergencyRunning = true;
            try
            {
                Logging.SaveLog("Midnight.Emergency: своих серверов нет и список не скачался — подключаемся через резервный");
                ShowToast("Нет связи с сервером — подключаемся через резервный, чтобы загрузить список");

                var config = AppManager.Instance.Config;
                // Earlier emergency profiles are removed before adding, so repeated runs don't
                // stack copies. If the batch adds nothing or no profile is found, the method gives
                // up.
                await ConfigHandler.RemoveServersViaSubid(config, EmergencySubId, false);
                var added = await ConfigHandler.AddBatchServers(config, FcBeacon.EmergencyVless(), EmergencySubId, false);
                if (added < 1) return false;
                var emergency = (await AppManager.Instance.ProfileItems(EmergencySubId))?.FirstOrDefault();
                if (emergency == null) return false;

                await LoadServersAsync();
                _selectedIndexId = emergency.IndexId;   // своих ещё нет — ставим только в памяти
                config.IndexId = emergency.IndexId;     // в БД не пишем
                await RefreshCurrentServer();
                // Success is judged by `_isConnected` after the call, not by a return value.
                await ConnectAsync(exactServer: true);

                if (!_isConnected)
                {
                    Logging.SaveLog("Midnight.Emergency: через резервный подключиться не удалось");
                    return false;
                }

                // подключились — несколько раз пробуем догрузить список уже через VPN
                var loaded = false;
                // Up to four refresh attempts through the tunnel, waiting 2.5 s before the first
                // and 4 s before each later one, about 14.5 s in total. An attempt counts only if
                // the refresh returns true and own profiles exist.
                for (int i = 0; i < 4 && !loaded; i++)
                {
                    await Task.Delay(i == 0 ? 2500 : 4000);
                    var updated = await Task.Run(() => ZalbeLorStartupService.RefreshConfigsAsync(
                        config, _api, (_, _) => Task.CompletedTask));
                    own = await AppManager.Instance.ProfileItems(subId);
                    loaded = updated && own != null && own.Count > 0;
                }

                if (!loaded)
                {
                    // Не загрузился — остаёмся на резервном: он всё равно рабочий
                    Logging.SaveLog("Midnight.Emergency: список не загрузился даже через резервный");
                    ShowToast("Не удалось загрузить список серверов — остаёмся на резервном");
                    return false;
                }

                await LoadServersAsync();
                // Uses the best server id if one is picked, otherwise the first own profile. `own`
                // is non-empty here because `loaded` requires it.
                var best = await PickBestServerIdAsync() ?? own![0].IndexId!;
                _selectedIndexId = best;
                config.IndexId = best;
                await RefreshCurrentServer();
                // Switches to the own server before deleting the emergency profiles, then reloads
                // so they disappear from the list.
                await ConnectAsync(exactServer: true);
                await ConfigHandler.RemoveServersViaSubid(config, EmergencySubId, false);
                await LoadServersAsync();
                Logging.SaveLog($"Midnight.Emergency: список загружен ({_allProfiles.Count}), перешли на свой сервер");
                ShowToast("Список серверов загружен");
                return true;
            }
            catch (Exception ex)
            {
                Logging.SaveLog("Midnight.Emergency", ex);
                return false;
            }
            finally { _emergencyRunning = false; }
        }

        /// <summary>
        /// Shows a status line that fades in over 140 ms and, after 2.6 s, fades out over 420 ms.
        /// Each call stops the previous timer, so an older tick never hides a newer message early.
        /// The null check covers calls made before the element exists.
        /// </summary>
        private void ShowSrvStatus(string msg)
        {
            if (txtSrvStatus == null) return;
            txtSrvStatus.Text = msg;
            txtSrvStatus.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(140)));
            _srvStatusTimer?.Stop();
            _srvStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.6) };
            _srvStatusTimer.Tick += (_, _) =>
            {
                _srvStatusTimer?.Stop();
                txtSrvStatus.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(420)));
            };
            _srvStatusTimer.Start();
        }
    }
}
