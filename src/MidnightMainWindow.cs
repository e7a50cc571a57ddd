using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;
using ServiceLib.Services.FastConnectCabinet;
using v2rayN.Common;
using v2rayN.Views;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace v2rayN.Views;

/// MAINWINDOW MIDNIGHT — WPF, FastConnect
/// ServiceLib reuse (logining, NodeSelector, v2rayN core).
/// No WebView2/HTML — XAML only. UI labels mix English and Russian by design.
public partial class MidnightMainWindow : Window
{
    private readonly CabinetApi _api;
    private readonly DispatcherTimer _timer;
    private DateTime? _connectedAt;
    private bool _isConnected;
    private string _selectedIndexId; // persisted across server refreshes
    private Task _pingAllTask;
    private bool _pingRetryScheduled;
    private long _prevRx;
    private long _prevTx;
    private DateTime _prevStatsTs;
    private long _sessionUp;
    private long _sessionDown;
    const int SwRestore = 9;
    private const string SrvSelectedTag = "fc-selected";
    private bool _srvIndicatorReady;
    private bool _refreshingServers;
    private bool _autoConnectBusy;
    private const string EmergencySubId = "fastconnect-emergency";
    private bool _emergencyRunning;
    private DispatcherTimer _srvStatusTimer;
    private bool _connectedViaTunnel;
    private int _tunnelWatchTick;
    private bool _switchingMode;
    private bool _zapretBusy;
    private DispatcherTimer _zapretWatch;
    private CancellationTokenSource _zapretNetCts;
    private FdTicker _downTicker;
    private FdTicker _upTicker;
    private FdTicker _totalTicker;
    bool _sessionExpiredShown;
    bool _connectInProgress;
    string _connectedIndexId;
    bool _trayRemoved;
    string _topupMethodId;
    int _pingTick;
    int _marksSeen;
    private string _announcedVersion;
    private bool _autopayActive;
    private string _autopayConsentVersion;
    private bool _navIndicatorReady;
    private bool _userRequestedExit;
    private bool _startInTray;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern nint MonitorFromWindow(nint handle, int flags);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool GetMonitorInfo(nint hMonitor, ref MONITORINFO lpmi);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool IsIconic(nint hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    static extern bool ShowWindow(nint hWnd, int nCmdShow);

    List<ProfileItem> _allProfiles = new();
    readonly Dictionary<string, long> _pings = new();
    DateTime _pingsAt = DateTime.MinValue;
    private long _rxBaseline = -1;
    private long _txBaseline = -1;

    string _refLink = "";
    string _refCode = "";
    string _activeTab = "vpn";
    string _markedSeen = "";

    private readonly DispatcherTimer _updateTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
    private readonly DispatcherTimer _serversTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(30) };
    private DateTime _lastReconnectAt = DateTime.MinValue;
    private DateTime _lastNetworkEventAt = DateTime.MinValue;

    public MidnightMainWindow()
    {
        InitializeComponent();
        DarkTitleBar.Apply(this);
        DarkTitleBar.RoundCorners(this);

        // Небольшое «нажатие» на плитки навигации — даёт обратную связь.
        foreach (var b in new FrameworkElement[] { navVpn, navAccount, navTopup, navPromo, navDevices,
                                  navReferral, navHistory, navSupport, navFaq, navAbout,
                                  btnModeProxy, btnModeTunnel })
            b.PreviewMouseLeftButtonDown += (s, _) =>
                FdMotion.Press(s as FrameworkElement, 0.97);

        SizeChanged += (_, _) =>
        {
            // Размер сменился — перерисовать окно, иначе последний слой
            // растягивания иногда остаётся на экране.
            rootGrid.InvalidateVisual();
        };
        StateChanged += (_, _) =>
        {
            rootGrid.InvalidateVisual();
            if (WindowState != WindowState.Minimized)
            {
                // The maximize glyph and tooltip follow the state. They are left unchanged while
                // minimized.
                icWinMax.Data = (Geometry)FindResource(WindowState == WindowState.Maximized ? "IcWinRestore" : "IcWinMax");
                btnWinMax.ToolTip = WindowState == WindowState.Maximized ? "Восстановить" : "Развернуть";
            }
            // После восстановления окно могло не дорисоваться
            // в старом размере (при разворачивании из трея). Дёргаем перерисовку.
            if (WindowState == WindowState.Normal)
                NudgeRedraw();
        };

        _api = new CabinetApi();

        // Сессия устарела → один раз показываем «Сессия устарела, зайдите заново».
        Action onExpired = () => Dispatcher.BeginInvoke(OnSessionExpired);
        // SessionExpired is static and holds this delegate, which captures the window. It is
        // removed on Closed so a closed window stops receiving it.
        CabinetApi.SessionExpired += onExpired;
        Closed += (_, _) => CabinetApi.SessionExpired -= onExpired;

        SourceInitialized += (_, _) => FitToWorkArea();
        DpiChanged += (_, _) => FitToWorkArea();
        srvLayer.SizeChanged += (_, _) => MoveSrvIndicator();
        IsVisibleChanged += (_, e) => { if ((bool)e.NewValue) MoveSrvIndicator(); };

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => { UpdateTimer(); UpdateTrafficStats();
            // Серверы, помеченные как упавшие (401/ошибка профиля) — перерисовать,
            // чтобы они скрылись из списка сразу, а не только после след. загрузки.
            int marksVersion = FailoverMonitor.MarksVersion;
            // The set of currently failed IDs is compared as well as MarksVersion. This catches a
            // mark that ages out of FailedRecently without the version changing. The check walks
            // every profile on each one-second tick.
            string marked = string.Join(",", _allProfiles.Where(p => FailoverMonitor.FailedRecently(p.IndexId)).Select(p => p.IndexId));
            if (marksVersion != _marksSeen || marked != _markedSeen) { _marksSeen = marksVersion; _markedSeen = marked; RenderServers(); }
            // Проверка текущего сервера — раз в 30 с, в фоне, без GUI.
            if (_isConnected && ++_pingTick >= 30) { _pingTick = 0; PingCurrentAsync(false); }
            // Проверка туннеля — раз в 5 с.
            if (_connectedViaTunnel && ++_tunnelWatchTick >= 5) { _tunnelWatchTick = 0; CheckTunnelAliveAsync(); }
        };

        lblPageSubtitle.Text = "Одна кнопка — и трафик идёт через выбранный сервер";
        UpdateModeCards();

        // Страховка: TUN при старте выключен.
        try { AppManager.Instance.Config.TunModeItem.EnableTun = false; } catch { }
        // ToString(3) keeps major.minor.build, for example "1.4.2". A missing version shows "v?".
        lblVersion.Text = "v" + (Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "?");
        abVersion.Text  = "ZalbeLor " + lblVersion.Text;

        // Второй запуск PcFastConnect — не вторая копия, а этот же процесс,
        // снова открытый ярлыком/автозапуском.
        try
        {
            // The wait is not one-shot, so the callback fires every time another launch signals
            // App.ProgramStarted. It runs on a thread-pool thread, so showing the window has to be
            // marshalled to the Dispatcher. It is removed on Closed, so after a re-login the
            // signal reaches the new window, not the closed one.
            var secondLaunchWait = ThreadPool.RegisterWaitForSingleObject(
                App.ProgramStarted,
                (_, _) => Dispatcher.BeginInvoke(ShowWindowFromTray),
                null, Timeout.Infinite, false);
            Closed += (_, _) => secondLaunchWait.Unregister(null);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Midnight.SingleInstance", ex);
        }

        // ── Переподключение после сна / выхода из офлайна ──────────
        Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        Closed += (_, _) =>
        {
            try { Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged; } catch { }
            try { System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged; } catch { }
        };

        // ── Zapret2 — глобальная фоновая проверка связи ──
        System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += OnNetworkChangedForZapret;
        Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerChangedForZapret;
        Closed += (_, _) =>
        {
            try { System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged -= OnNetworkChangedForZapret; } catch { }
            try { Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerChangedForZapret; } catch { }
            _zapretWatch?.Stop();
        };
        Loaded += async (_, _) =>
        {
            // Gives the proxy and network 4 s to come up before Zapret state is restored.
            await Task.Delay(4000); // ждём, пока прокси/сеть поднимутся
            await RestoreZapretAsync();
        };
        // Claude Code: синхронизировать настройку прокси с портом первого входящего.
        Loaded += (_, _) =>
        {
            // Falls back to 10808 when no inbound is configured. The sync runs off the UI thread,
            // while the toggle reflects the stored state immediately.
            var port = AppManager.Instance.Config.Inbound?.FirstOrDefault()?.LocalPort ?? 10808;
            _ = Task.Run(() => ClaudeCodeProxy.Sync(port));
            SetClaudeUi(ClaudeCodeProxy.IsEnabled());
        };
        // Интернет пропал из-за нашего прокси? Снимаем его, чтобы пользователь
        // мог зайти в программу и нажать «Подключиться».
        Loaded += async (_, _) =>
        {
            Logging.SaveLog("Midnight.Loaded: START");
            // Consumed once: the window is hidden before it is first seen. ShowInTaskbar and
            // Normal state are set now so a later restore from the tray shows a normal-sized
            // window.
            if (_startInTray)
            {
                _startInTray = false;
                Hide();
                ShowInTaskbar = true;
                WindowState = WindowState.Normal;
                FitToWorkArea();
                Logging.SaveLog("Midnight.Loaded: автозапуск — свернули в трей");
            }
            StopRivalVpns(warnIfBlocked: false);   // убить остатки другого VPN-клиента
            await ClearStaleSysProxyAsync();

            // ── Фон: CoreInit + RefreshConfigs. Старт показывает txtSrvStatus,
            // UI мгновенно готов. ──
            _ = Task.Run(async () =>
            {
                try
                {
                    Logging.SaveLog("Midnight.Bg: CoreInit start");
                    await CoreManager.Instance.Init(AppManager.Instance.Config,
                        (_, _) => Task.CompletedTask);
                    Logging.SaveLog("Midnight.Bg: CoreInit done");

                    Logging.SaveLog("Midnight.Bg: RefreshConfigs start");
                    await ZalbeLorStartupService.RefreshConfigsAsync(
                        AppManager.Instance.Config, _api, (_, _) => Task.CompletedTask);
                    Logging.SaveLog("Midnight.Bg: RefreshConfigs done");
                }
                catch (Exception ex) { Logging.SaveLog("Midnight.Bg.Exc", ex); }

                Logging.SaveLog("Midnight.Bg: dispatching to UI");

                // ── UI: когда фон закончил. ──
                // Порядок: RefreshCurrentServer → загрузка серверов из кеша (мгновенно)
                // → фоновое обновление → автоподключение.
                await Dispatcher.BeginInvoke(new Action(async () =>
                {
                    Logging.SaveLog("Midnight.UI: RefreshCurrentServer");
                    await RefreshCurrentServer();
                    Logging.SaveLog("Midnight.UI: LoadServersAsync start");
                    await LoadServersAsync();
                    Logging.SaveLog("Midnight.UI: LoadServersAsync done");
                    DoRefreshServersAsync();
                    AutoConnectOnStartupAsync();
                }));
            });

            // animate: false applies the stored autoconnect value to the UI without the toggle
            // animation.
            ApplyAutoConnectVisual(VpnModeSettings.AutoConnect, animate: false);
            if (VpnModeSettings.AutoConnect)
            {
                _ = Task.Run(() => SetWindowsAutoRunAsync(true));
            }
            await RefreshAccountAsync();
            Logging.SaveLog("Midnight.Loaded: account refreshed");
            UpdateTrayMenu();
            FcErrorReporter.FlushPendingAsync();
            _ = Task.Run(async () =>
            {
                // Falls back to "0.0.0" when the assembly has no version.
                PcUpdateChecker.CleanupUpdateDir(
                    Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0");
                await CheckForUpdatesAsync(manual: false);
            });
            _updateTimer.Tick += (_, _) => CheckForUpdatesAsync(manual: false);
            _updateTimer.Start();

            // Фоновое обновление списка серверов раз в 30 мин — без спиннера
            _serversTimer.Tick += (_, _) => DoRefreshServersAsync();
            _serversTimer.Start();

            // ── Самопроверка: --selftest-tun запускает проверку туннеля
            // без участия пользователя.
            if (Environment.GetCommandLineArgs().Any(v => v == "--selftest-tun"))
                _ = RunTunSelfTestAsync();

            // ── --selftest-hold <минуты>: длительная проверка туннеля
            // на выбранном сервере, N минут.
            string holdArg = Environment.GetCommandLineArgs().SkipWhile(w => w != "--selftest-hold").Skip(1).FirstOrDefault();
            // The test runs only when --selftest-hold is followed by an integer, the number of
            // minutes. A missing or non-numeric value skips the soak test.
            if (holdArg != null && int.TryParse(holdArg, out int holdMinutes))
                _ = RunTunnelSoakTestAsync(holdMinutes);
        };
        Closed += (_, _) =>
        {
            _timer.Stop();
            _updateTimer.Stop();
            _serversTimer.Stop();
        };
    }

    /// <summary>
    /// Widening the window by one pixel and then restoring the width forces a full layout and
    /// render pass. The width is captured first, so the window always returns to the size it had
    /// when this was called.
    /// </summary>
    void NudgeRedraw()
    {
        double w = Width;
        Dispatcher.BeginInvoke(() =>
        {
            Width = w + 1;
            Dispatcher.BeginInvoke(() => Width = w, DispatcherPriority.Render);
        }, DispatcherPriority.Render);
    }

    async Task RefreshAccountAsync()
    {
        var nick = _api.Email ?? _api.DisplayName ?? "друг";
        var local = nick.Contains('@') ? nick[..nick.IndexOf('@')] : nick;
        if (String.IsNullOrEmpty(local)) local = "друг";
        runName.Text = char.ToUpper(local[0]) + (local.Length > 1 ? local[1..] : "");
        lblEmail.Text = nick;
        lblAvatar.Text = char.ToUpper(local[0]).ToString();

        try
        {
            var resp = await _api.GetSubscriptionInfoAsync();
            if (resp.HasSubscription && resp.Subscription != null)
            {
                var days = resp.Subscription.DaysLeft;
                // Any value above 9999 days counts as unlimited, and zero or negative as expired.
                // Example: 12 gives "PREMIUM · 12 дн".
                lblSubInfo.Text = days > 9999 ? "БЕЗЛИМИТНАЯ"
                               : days > 0    ? $"PREMIUM · {days} дн"
                               : "ИСТЕКЛА";
                // Мягкое напоминание: подписка кончается в ближайшие дни (и ещё жива).
                if (days >= 1 && days <= 3)
                {
                    lblExpiryText.Text = $"Подписка заканчивается — осталось {days} дн. Продлите, чтобы не потерять доступ.";
                    expiryBanner.Visibility = Visibility.Visible;
                }
                else expiryBanner.Visibility = Visibility.Collapsed;
            }
            else
            {
                lblSubInfo.Text = "БЕЗ ПОДПИСКИ";
                expiryBanner.Visibility = Visibility.Collapsed;
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Midnight.GetSubscriptionInfo", ex);
            // If the request fails, the account keeps a neutral dash instead of a possibly wrong
            // subscription state.
            lblSubInfo.Text = "—";
            expiryBanner.Visibility = Visibility.Collapsed;
        }
    }
}
