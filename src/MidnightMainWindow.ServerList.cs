using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using v2rayN.Common;
using ServiceLib.Common;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.Services.ZalbeLorCabinet;
using Application = System.Windows.Application;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Clipboard = System.Windows.Clipboard;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using FontFamily = System.Windows.Media.FontFamily;
using Matrix = System.Windows.Media.Matrix;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Path = System.Windows.Shapes.Path;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace v2rayN.Views;

/// <summary>
/// Midnight — tabbed main window: current server block, server list with ping
/// sorting and the automatic server choice.
/// </summary>
public partial class MidnightMainWindow : Window
{
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // Software rendering for the borderless window; the hook limits the
        // maximized size to the monitor work area so the taskbar stays visible.
        try
        {
            if (PresentationSource.FromVisual(this) is HwndSource hs)
            {
                // This applies only to this window's HwndSource. Other windows keep their own
                // render mode.
                hs.CompositionTarget.RenderMode =
                    System.Windows.Interop.RenderMode.SoftwareOnly;
                hs.AddHook(MaximizeHook);
            }
        }
        catch (Exception ex)
        {
            // If the HwndSource step fails, it is only logged, and the window keeps default
            // rendering and maximize behavior.
            Logging.SaveLog("Midnight.RenderMode", ex);
        }
    }

    /// <summary>WM_GETMINMAXINFO: the window must not extend past the monitor work area
    /// — the taskbar remains visible (rcWork already subtracts it).
    /// </summary>
    static nint MaximizeHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        const int WM_GETMINMAXINFO = 0x0024;
        const int MONITOR_DEFAULTTONEAREST = 2;

        if (msg == WM_GETMINMAXINFO)
        {
            try
            {
                if (Marshal.PtrToStructure(lParam, typeof(MINMAXINFO)) is MINMAXINFO mmi)
                {
                    // Taking the nearest monitor still yields one when the window straddles two
                    // monitors or is off-screen.
                    nint hMon = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
                    if (hMon != nint.Zero)
                    {
                        // GetMonitorInfo expects cbSize to be filled in before the call.
                        MONITORINFO mi = new() { cbSize = Marshal.SizeOf<MONITORINFO>() };
                        if (GetMonitorInfo(hMon, ref mi))
                        {
                            MmRect work = mi.rcWork;
                            MmRect mon = mi.rcMonitor;
                            // ptMaxPosition is relative to the monitor's own origin, so the
                            // work-area offset is taken from rcMonitor rather than used as is.
                            // With a 40 px taskbar on top, work.top = 40 and mon.top = 0, so y =
                            // 40. On a secondary monitor at left -1920 with no side taskbar,
                            // work.left - mon.left = 0.
                            mmi.ptMaxPosition.x = Math.Abs(work.left - mon.left);
                            mmi.ptMaxPosition.y = Math.Abs(work.top - mon.top);
                            // The size is the work area, not the monitor, so a maximized window
                            // stops at the taskbar edge. For a 1920×1080 monitor with a 40 px
                            // bottom taskbar this gives 1920×1040.
                            mmi.ptMaxSize.x = Math.Abs(work.right - work.left);
                            mmi.ptMaxSize.y = Math.Abs(work.bottom - work.top);
                            // PtrToStructure gave a copy, so the edited values reach Windows only
                            // through this write back into lParam.
                            Marshal.StructureToPtr(mmi, lParam, true);
                        }
                    }
                }
            }
            catch
            {
                // on failure the stock maximum stays
            }
        }

        // handled is never set, so WPF and the default window procedure still process the message
        // using the values written above.
        return nint.Zero;
    }

    /// <summary>Selected-server block on the left: name, protocol line, flag and ping.</summary>
    async Task RefreshCurrentServer()
    {
        try
        {
            _selectedIndexId = AppManager.Instance.Config.IndexId;

            // While connected, the header falls through to show the actual server, with
            // "автовыбор" in the subtitle.
            if (VpnModeSettings.AutoSelect && !_isConnected)
            {
                lblServerName.Text = "Автоматический выбор";
                var picked = LikelyAutoPick();
                // Only a positive ping counts as an answer. Negative values are errors and 0 means
                // untested, so both show the generic subtitle.
                if (picked != null && _pings.TryGetValue(picked.IndexId, out var pickedMs) && pickedMs > 0)
                {
                    var (pickedName, _) = SplitNodeName(StripLeadingEmoji(picked.Remarks ?? "?"));
                    lblServerSub.Text = "сейчас лучший: " + pickedName;
                    UpdateCurrentPingBadge(pickedMs);
                }
                else
                {
                    lblServerSub.Text = "быстрый рабочий сервер подберётся сам";
                    UpdateCurrentPingBadge(null);
                }

                lblFlag.Content = BuildAutoIcon(22);
                return;
            }

            // An empty id shows a blank flag and dash ping instead of looking up a profile.
            if (string.IsNullOrEmpty(_selectedIndexId))
            {
                lblServerName.Text = "Сервер не выбран";
                lblServerSub.Text = "выберите сервер в списке справа";
                lblFlag.Content = BuildFlagRect("", 30, 20);
                UpdateCurrentPingBadge(null);
                return;
            }

            var profile = await AppManager.Instance.GetProfileItem(_selectedIndexId);
            // A stored id that no longer resolves leaves the previous header unchanged.
            if (profile == null)
                return;

            var (name, proto) = SplitNodeName(StripLeadingEmoji(profile.Remarks ?? "?"));
            var (iso, countryName) = v2rayN.Common.CountryMapper.Parse(profile.Remarks);
            if (proto.Length == 0 && !string.IsNullOrEmpty(countryName))
                proto = countryName;
            // The protocol text is rebuilt from the profile when it is missing or only repeats the
            // name. For example, "VLESS (VLESS)" would otherwise show the type twice.
            if (proto.Length == 0 || proto.Equals(name, StringComparison.OrdinalIgnoreCase)
                || name.StartsWith(proto, StringComparison.OrdinalIgnoreCase))
                proto = DescribeProtocol(profile); // the name repeats the type: build it from the profile
            lblServerName.Text = name;
            lblServerSub.Text = VpnModeSettings.AutoSelect
                ? "автовыбор · " + proto
                : proto;
            lblFlag.Content = BuildFlagRect(iso, 30, 20);
            // A server without a ping entry gets null and shows the dash.
            UpdateCurrentPingBadge(_pings.TryGetValue(_selectedIndexId!, out var ms) ? ms : null);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Midnight.RefreshCurrentServer", ex);
        }
    }

    /// <summary>
    /// Best-server estimate for the auto-select UX: fastest answered ping that has
    /// not failed recently, with БС/BS entries after the others. The sorted list in
    /// <see cref="RenderServers"/> uses the same ordering.
    /// </summary>
    ProfileItem? LikelyAutoPick()
    {
        // This uses the same filters and order as the pick in PickBestServerIdAsync but runs no
        // pings, so it reflects only the results already in _pings.
        return _allProfiles
            .Where(p => _pings.TryGetValue(p.IndexId, out var ms) && ms > 0)
            .Where(p => !ServiceLib.Services.ZalbeLorCabinet.FailoverMonitor.FailedRecently(p.IndexId))
            .OrderBy(p => IsBsProfile(p.Remarks) ? 1 : 0)
            .ThenBy(p => _pings[p.IndexId])
            .FirstOrDefault();
    }

    /// <summary>Server list from the cabinet subscription, falling back to all profiles.</summary>
    async Task LoadServersAsync()
    {
        try
        {
            const string subFilter = "zalbelor-cabinet-sub";
            Logging.SaveLog($"Midnight.LoadServers: subId='{subFilter}'");
            // The previous list is kept so RemapServerIds can match the old entries to the new
            // ones.
            var prev = _allProfiles;
            _allProfiles = (await AppManager.Instance.ProfileItems(subFilter))?.ToList() ?? [];
            RemapServerIds(prev, _allProfiles);
            Logging.SaveLog($"Midnight.LoadServers: by-subId count={_allProfiles.Count}");

            // Fallback: if the strict filter returns nothing (cabinet subscription id not
            // set yet on this PC), show the whole profile list instead.
            if (_allProfiles.Count == 0)
            {
                _allProfiles = (await AppManager.Instance.ProfileItems(""))?.ToList() ?? [];
                Logging.SaveLog($"Midnight.LoadServers: fallback-all count={_allProfiles.Count}");
            }

            RenderServers();
            // A background ping round is scheduled only when some server has no result yet. The
            // 300 ms delay lets the list render first.
            if (_allProfiles.Count > 0 && _allProfiles.Any(p => !_pings.ContainsKey(p.IndexId)))
                _ = Dispatcher.InvokeAsync(async () =>
                {
                    await Task.Delay(300);
                    await PingAllServersAsync(false);
                });
            // The empty-state text and button are added after RenderServers cleared the panel. The
            // next render clears them again.
            if (_allProfiles.Count == 0)
            {
                serversPanel.Children.Add(new TextBlock
                {
                    Text = "Список пуст. Нажмите «Обновить» — загрузим серверы из кабинета.",
                    Foreground = Tok("FdTextSecondaryBrush"),
                    FontFamily = (FontFamily)FindResource("FdMono"),
                    FontSize = 11,
                    Margin = new Thickness(0, 8, 0, 0),
                    TextWrapping = TextWrapping.Wrap
                });
                var btn = new Button
                {
                    Content = "Обновить",
                    Style = (Style)FindResource("FdBtnGhost"),
                    Margin = new Thickness(0, 12, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                btn.Click += async (_, _) => await DoRefreshServersAsync();
                serversPanel.Children.Add(btn);
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Midnight.LoadServers EXC", ex);
            serversPanel.Children.Add(new TextBlock
            {
                Text = "Ошибка загрузки: " + ex.Message,
                Foreground = Tok("FdErrorBrush"),
                FontSize = 10,
                TextWrapping = TextWrapping.Wrap
            });
        }
    }

    /// <summary>
    /// Server list: the auto-choice card first, then the servers — БС/BS entries
    /// last, otherwise fastest ping first, untested and failed ones at the end.
    /// Count badge (RU plurals: 1 узел / 2 узла / 5 узлов) and empty-state are
    /// recomputed with every render.
    /// </summary>
    void RenderServers()
    {
        serversPanel.Children.Clear();
        serversPanel.Children.Add(BuildAutoCard());
        // This key order must match LikelyAutoPick and PickBestServerIdAsync so the first card
        // agrees with the auto choice.
        var rows = _allProfiles
            .OrderBy(p => IsBsProfile(p.Remarks) ? 1 : 0)
            .ThenBy(p => (_pings.TryGetValue(p.IndexId, out var ms) && ms > 0) ? ms : long.MaxValue)
            .ToList();
        foreach (var p in rows)
        {
            serversPanel.Children.Add(BuildServerCard(p));
        }

        if (FindName("lblServersCount") is TextBlock lblCount)
            lblCount.Text = rows.Count > 0 ? $"{rows.Count} {NodeWord(rows.Count)}" : "";
        if (FindName("srvEmpty") is UIElement srvEmpty)
            srvEmpty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        MoveSrvIndicator();
    }

    FrameworkElement BuildAutoIcon(double size)
    {
        Path bolt = new()
        {
            Data = Geometry.Parse("M13,2 L4.5,13.5 L11,13.5 L9.5,22 L19,10 L12.5,10 Z"),
            Stretch = Stretch.Uniform,
            Width = size,
            Height = size,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Fill = new LinearGradientBrush(
                Color.FromRgb(0xFF, 0xD1, 0x54), Color.FromRgb(0xFF, 0x8A, 0x00),
                new Point(0, 0), new Point(1, 1)),
            Effect = new DropShadowEffect
            {
                Color = Color.FromRgb(0xFF, 0xA0, 0x00),
                BlurRadius = 8, ShadowDepth = 0, Opacity = 0.5
            }
        };
        // The fixed 26 px width keeps the text column aligned no matter which icon size is passed
        // in.
        return new Border { Width = 26, Child = bolt, VerticalAlignment = VerticalAlignment.Center };
    }

    Border BuildAutoCard()
    {
        // The auto card is selected whenever auto-select is on, even when a specific server is
        // also stored in the config.
        bool selected = VpnModeSettings.AutoSelect;
        Border card = new()
        {
            Background = selected ? (Brush)FindResource("FdAccentWashBrush") : Brushes.Transparent,
            BorderBrush = selected ? (Brush)FindResource("FdAccentLineBrush") : Brushes.Transparent,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 0, 0, 6),
            Cursor = Cursors.Hand,
            SnapsToDevicePixels = true
        };
        Grid grid = new();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        FrameworkElement icon = BuildAutoIcon(20);
        Grid.SetColumn(icon, 0);
        StackPanel text = new()
        {
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        text.Children.Add(new TextBlock
        {
            Text = "Автоматический выбор",
            FontFamily = (FontFamily)FindResource("FdBody"),
            FontWeight = FontWeights.Medium,
            FontSize = 13,
            Foreground = selected ? (Brush)FindResource("FdAccentBrush") : (Brush)FindResource("FdTextPrimaryBrush")
        });
        text.Children.Add(new TextBlock
        {
            Text = "Сам подберёт быстрый рабочий сервер",
            FontFamily = (FontFamily)FindResource("FdMono"),
            FontSize = 11,
            Foreground = (Brush)FindResource("FdTextTertiaryBrush"),
            Margin = new Thickness(0, 3, 0, 0),
            TextWrapping = TextWrapping.Wrap
        });
        Grid.SetColumn(text, 1);
        grid.Children.Add(icon);
        grid.Children.Add(text);
        card.Child = grid;
        if (selected)
            card.Tag = SrvSelectedTag;

        // This gives press feedback on mouse down, and selection happens on button up.
        card.PreviewMouseLeftButtonDown += (_, _) => FdMotion.Press(card, 0.98);
        card.MouseLeftButtonUp += async (_, _) => await OnAutoSelectAsync();
        return card;
    }

    /// <summary>Glides the accent indicator over to the selected card after layout settles.</summary>
    void MoveSrvIndicator() => Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
    {
        // The selected card is the one tagged with SrvSelectedTag. The auto card gets the tag only
        // while auto-select is on.
        var card = serversPanel.Children.OfType<Border>()
            .FirstOrDefault(b => Equals(b.Tag, SrvSelectedTag));
        FdMotion.SlideIndicator(srvIndicator, srvLayer, card, _srvIndicatorReady);
        if (card == null || srvIndicator.Visibility != Visibility.Visible)
            return;
        // The card's own highlight is cleared only once the sliding indicator is visible, so
        // exactly one highlight shows at a time.
        _srvIndicatorReady = true;
        card.Background = Brushes.Transparent;
        card.BorderBrush = Brushes.Transparent;
    }));

    async Task OnAutoSelectAsync()
    {
        try
        {
            // The flag is set before rendering so the auto card draws as selected and the header
            // shows the auto state.
            VpnModeSettings.AutoSelect = true;
            RenderServers();
            await RefreshCurrentServer();
            // Already connected: reconnect on the auto-pick right away;
            // when offline the next connect takes the auto-pick.
            if (_isConnected)
                await ConnectAsync(false);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Midnight.OnAutoSelect", ex);
        }
    }

    /// <summary>
    /// Picks the server for the automatic mode: pings every profile, then takes
    /// the fastest one that answered and has not failed recently, with БС/BS
    /// entries after the others. If fewer than half the nodes answered, it waits
    /// and re-probes (up to two more rounds). Without any answer it falls back to
    /// the first non-failed non-БС entry, then the first non-failed, then the first
    /// non-БС, then plain first.
    /// <c>null</c> = no servers.
    /// </summary>
    async Task<string?> PickBestServerIdAsync()
    {
        if (_allProfiles.Count == 0)
            return null;

        try
        {
            await PingAllServersAsync(true);
        }
        catch
        {
            // a failed round shouldn't stop the pick
        }

        int retry = 0;
        // At most two extra rounds, each 3 s apart, so the pick can wait about 6 s plus ping time
        // before choosing.
        while (retry < 2 && AnsweredFewerThanHalf())
        {
            await Task.Delay(3000);
            try
            {
                await PingAllServersAsync(true);
            }
            catch
            {
            }

            retry++;
        }

        ProfileItem? best = _allProfiles
            .Where(p => _pings.TryGetValue(p.IndexId, out var ms) && ms > 0)
            .Where(p => !ServiceLib.Services.ZalbeLorCabinet.FailoverMonitor.FailedRecently(p.IndexId))
            .OrderBy(p => IsBsProfile(p.Remarks) ? 1 : 0)
            .ThenBy(p => _pings[p.IndexId])
            .FirstOrDefault();
        if (best != null)
            return best.IndexId;

        // These are reached only when no server answered, so the order here is the only ranking
        // left: non-failed non-БС, then non-failed, then non-БС.
        ProfileItem? healthy = _allProfiles
            .FirstOrDefault(p => !ServiceLib.Services.ZalbeLorCabinet.FailoverMonitor.FailedRecently(p.IndexId) && !IsBsProfile(p.Remarks))
            ?? _allProfiles.FirstOrDefault(p => !ServiceLib.Services.ZalbeLorCabinet.FailoverMonitor.FailedRecently(p.IndexId))
            ?? _allProfiles.FirstOrDefault(p => !IsBsProfile(p.Remarks))
            ?? _allProfiles[0];
        return healthy?.IndexId;
    }

    /// <summary>True when fewer than half the servers answered their ping.</summary>
    bool AnsweredFewerThanHalf()
        => _allProfiles.Count(p => _pings.TryGetValue(p.IndexId, out var ms) && ms > 0) * 2 < _allProfiles.Count;

    /// <summary>Ping pill in the top bar: dash while not yet tested; ms coloured (<80 green, <200 amber, otherwise red); red "нет" on error.</summary>
    void UpdateCurrentPingBadge(long? ms)
    {
        if (FindName("pingBadge") is not Border badge || FindName("lblPing") is not TextBlock lbl)
            return;

        // Boundaries: 79 ms is green, 80 to 199 ms is amber, and 200 ms or more is red. 0 and null
        // both fall through to the dash.
        if (ms != null && ms > 0)
        {
            lbl.Text = $"{ms} ms";
            if (ms < 80) { lbl.Foreground = (Brush)FindResource("FdOkBrush"); badge.Background = (Brush)FindResource("FdOkWashBrush"); }
            else if (ms < 200) { lbl.Foreground = (Brush)FindResource("FdWarnBrush"); badge.Background = (Brush)FindResource("FdWarnWashBrush"); }
            else { lbl.Foreground = (Brush)FindResource("FdErrorBrush"); badge.Background = (Brush)FindResource("FdErrorWashBrush"); }
        }
        else if (ms is < 0)
        {
            lbl.Text = "× нет";
            lbl.Foreground = (Brush)FindResource("FdErrorBrush");
            badge.Background = (Brush)FindResource("FdErrorWashBrush");
        }
        else
        {
            lbl.Text = "—";
            lbl.Foreground = (Brush)FindResource("FdTextTertiaryBrush");
            badge.Background = (Brush)FindResource("FdBgRaiseBrush");
        }
    }

    /// <summary>"BS-EEHdom (VLESS TCP+Reality)" -> ("BS-EEHdom", "VLESS TCP+Reality").
    /// Text after the closing parenthesis is appended to the name.
    /// </summary>
    static (string name, string proto) SplitNodeName(string raw)
    {
        int paren = raw.IndexOf('(');
        // A '(' at index 0 is treated as no parenthesis, so "(x)" stays whole as the name with an
        // empty protocol.
        if (paren <= 0)
            return (raw.Trim(), "");
        string name = raw[..paren].Trim();
        int close = raw.IndexOf(')', paren + 1);
        // With no closing ')', everything after '(' is the protocol. "A (VLESS" gives ("A",
        // "VLESS").
        if (close < 0) return (name, raw[(paren + 1)..].Trim());
        string content = raw[(paren + 1)..close].Trim();
        // "A (VLESS) 2" gives ("A 2", "VLESS").
        string tail = raw[(close + 1)..].Trim();
        if (tail.Length > 0)
            name = name + " " + tail;
        return (name, content);
    }

    /// <summary>Russian pluralisation for "дней": 1 день / 3 дня / 30 дней.</summary>
    static string DayWord(int n)
        => n % 10 == 1 && n % 100 != 11 ? "день"
           : n % 10 is >= 2 and <= 4 && n % 100 is not (>= 12 and <= 14) ? "дня"
           : "дней";

    /// <summary>Russian pluralisation for "узел": 1 узел / 3 узла / 5 узлов.</summary>
    static string NodeWord(int n)
        => n % 10 == 1 && n % 100 != 11 ? "узел"
           : n % 10 is >= 2 and <= 4 && n % 100 is not (>= 12 and <= 14) ? "узла"
           : "узлов";

    static string DescribeProtocol(ProfileItem profile)
    {
        try
        {
            // The parts join as, for example, "VLESS · Reality · Vision".
            List<string> parts = [profile.ConfigType.ToString().ToUpperInvariant()];
            string security = profile.StreamSecurity ?? "";
            if (security.Equals("reality", StringComparison.OrdinalIgnoreCase))
                parts.Add("Reality");
            else if (security.Equals("tls", StringComparison.OrdinalIgnoreCase))
                parts.Add("TLS");
            string flow = (profile.GetProtocolExtra()?.Flow) ?? "";
            if (flow.Contains("vision", StringComparison.OrdinalIgnoreCase))
                parts.Add("Vision");
            return string.Join(" · ", parts);
        }
        catch
        {
            // On any failure the protocol line is left blank rather than breaking the refresh.
            return "";
        }
    }

    /// <summary>Entries marked БС/BS go after the others in the list and in the auto-pick.</summary>
    static bool IsBsProfile(string? remarks)
    {
        var n = remarks ?? "";
        // The English mark stands at the start or after a space, as in "BS-EEHdom".
        // OrdinalIgnoreCase also accepts "бс" and " bs".
        return n.Contains("БС", StringComparison.OrdinalIgnoreCase)
               || n.StartsWith("BS", StringComparison.OrdinalIgnoreCase)
               || n.Contains(" BS", StringComparison.OrdinalIgnoreCase);
    }

    static void AnimateBrush(SolidColorBrush brush, Color to)
    {
        // A new animation replaces any one still running on the brush color. A frozen brush cannot
        // be animated.
        brush.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation
        {
            To = to,
            Duration = TimeSpan.FromMilliseconds(140),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        });
    }
}
