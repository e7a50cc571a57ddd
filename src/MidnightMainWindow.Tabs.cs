/*
 * Code-behind for the secondary tabs of the main window: referral, history, support, FAQ and
 * devices, plus switching between tabs. Each loader awaits one `_api` call, reads the JSON or
 * typed result and fills XAML panels with cards built here, all from the shared `MakeCard` style.
 * `ShowTab` records the chosen tab in `_activeTab`, shows only that panel and fades it in, and
 * `ReloadActiveTab` later uses that field to pick which loader to run again. Loaders catch their
 * own exceptions and log them, so a failed request leaves the tab showing whatever it held before.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Net;
using System.Text.Json;
using ServiceLib.Common;
using ServiceLib.Services.ZalbeLorCabinet;

namespace v2rayN.Views;

// Code-behind wired to X:Name elements declared in Views/MidnightMainWindow.xaml.
public partial class MidnightMainWindow : Window
{
    // ===== Referral tab — load referral info / stats and render into the Referral tab.

    private async Task LoadReferralTabAsync()
    {
        try
        {
            // The result is read as a JSON object; any exception from the call or the parsing
            // below skips all UI updates and goes to the log.
            var info = await _api.GetReferralInfoAsync();

            // Returns string values as they are and integer values as decimal text, so the server
            // may send counts as either; missing keys and other kinds give null, and a non-integer
            // number makes GetInt64 throw into the catch.
            string? S(string k)
                => info.TryGetProperty(k, out var v)
                    ? v.ValueKind == JsonValueKind.String ? v.GetString()
                        : v.ValueKind == JsonValueKind.Number ? v.GetInt64().ToString() : null
                    : null;
            // These fields are read later by the copy and share handlers, which do nothing while
            // they are empty.
            _refCode = S("referral_code") ?? "";
            _refLink = S("referral_link") ?? "";
            var invited = S("total_referrals") ?? "0";
            // A missing value gives null, TryParse fails and the amount falls back to 0 instead of
            // throwing.
            var earnedKopeks = long.TryParse(S("total_earned_kopeks"), out var e) ? e : 0L;
            var pendingKopeks = long.TryParse(S("pending_kopeks"), out var p) ? p : 0L;

            rfInvited.Text = invited;
            // Integer division drops the kopeks: 12345 kopeks shows as "123 ₽".
            rfEarned.Text = $"{earnedKopeks / 100} ₽";
            rfPending.Text = $"{pendingKopeks / 100} ₽";

            // With no code the label is blanked rather than showing only the prefix.
            rfCode.Text = _refCode.Length > 0 ? $"РЕФ-КОД: {_refCode}" : "";
            rfLink.Text = _refLink.Length > 0 ? _refLink : "—";

        }
        catch (Exception ex)
        {
            Logging.SaveLog("Midnight.LoadReferralTab", ex);
        }
    }

    // Copy the referral link to the clipboard.
    private void OnRefCopyLink(object sender, RoutedEventArgs e)
    {
        // Nothing to copy until the referral tab has loaded a link.
        if (_refLink.Length == 0) return;
        // Clipboard failures are swallowed, so no toast appears when the copy fails.
        try { Clipboard.SetText(_refLink); ShowToast("Ссылка скопирована"); } catch { }
    }

    // Clicking the referral code label copies just the code.
    private void OnRefCodeCopy(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Copies the bare code, not the "РЕФ-КОД:" label text.
        if (_refCode.Length == 0) return;
        try { Clipboard.SetText(_refCode); ShowToast("Код " + _refCode + " скопирован"); } catch { }
    }

    // Open a share menu (Telegram / WhatsApp / Mail / copy).
    private void OnRefShare(object sender, RoutedEventArgs e)
    {
        // Without a link there is nothing to share, so no menu opens.
        if (_refLink.Length == 0) return;
        // The full message is used by WhatsApp, mail and the copy item; Telegram receives the link
        // as its own parameter with a shorter text.
        var shareText = "👋 Привет! Делюсь сервисом, которым пользуюсь — ZalbeLor.\n" +
                        "Быстрый доступ к нужным сайтам и приложениям, серверы в нескольких странах, 3 дня бесплатно.\n\n" +
                        "Заходи по моей ссылке: " + _refLink;

        // The menu has no placement target, so it opens at the mouse position as a ContextMenu
        // does by default.
        var menu = new ContextMenu();
        // EscapeDataString percent-encodes the link and text so characters such as &, ? and spaces
        // cannot break the query string.
        AddShareItem(menu, "Telegram", () =>
            OpenUrl("https://t.me/share/url?url=" + Uri.EscapeDataString(_refLink) + "&text=" +
                    Uri.EscapeDataString("Делюсь ZalbeLor — быстрый доступ к нужным сайтам, 3 дня бесплатно.")));
        AddShareItem(menu, "WhatsApp", () =>
            OpenUrl("https://wa.me/?text=" + Uri.EscapeDataString(shareText)));
        // A mailto URL with an empty recipient opens a blank draft with subject and body filled
        // in.
        AddShareItem(menu, "Почта", () =>
            OpenUrl("mailto:?subject=" + Uri.EscapeDataString("ZalbeLor (service.example)") +
                    "&body=" + Uri.EscapeDataString(shareText)));
        AddShareItem(menu, "Скопировать сообщение", () =>
        {
            try { Clipboard.SetText(shareText); ShowToast("Сообщение скопировано"); } catch { }
        });
        // Setting IsOpen shows the menu at once, from the button click rather than a right-click.
        menu.IsOpen = true;
    }

    // Open an external URL in the default browser.
    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets the shell hand http and mailto URLs to their registered
            // handlers; without it Process.Start would try to run the URL as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { }
    }

    /// <summary>
    /// Wraps an action in a menu item so each share target is one line in OnRefShare.
    /// </summary>
    private static void AddShareItem(ContextMenu menu, string header, Action action)
    {
        var item = new MenuItem { Header = header };
        // The sender and event arguments are not needed, so both are discarded.
        item.Click += (_, _) => action();
        menu.Items.Add(item);
    }

    // ===== History tab — fetch transactions, render each as a Midnight card.

    // Render one transaction card: title bold, description underneath, date in mono
    // and small at the bottom. Sign mirrors amount (+/-) so income is green, spend red.
    private Border BuildHistoryCard(long amountKopeks, string type, string desc, string date)
    {
        // Zero counts as income, so an empty transaction shows "+0.00 ₽" in green.
        bool income = amountKopeks >= 0;

        var card = MakeCard();

        var grid = new Grid();
        // The star column takes the free width for the text, and the auto column fits the amount
        // on the right.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel();
        left.Children.Add(new TextBlock
        {
            Text = TransactionsWindow.PrettyType(type),
            Foreground = (System.Windows.Media.Brush)FindResource("FdTextPrimaryBrush"),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
        });
        // An empty or whitespace description adds no line, so the date sits directly under the
        // title.
        if (!string.IsNullOrWhiteSpace(desc))
        {
            left.Children.Add(new TextBlock
            {
                Text = desc,
                TextWrapping = TextWrapping.Wrap,
                Foreground = (System.Windows.Media.Brush)FindResource("FdTextTertiaryBrush"),
                FontSize = 12,
                Margin = new Thickness(0, 4, 0, 0),
            });
        }
        left.Children.Add(new TextBlock
        {
            Text = FormatDate(date),
            Foreground = (System.Windows.Media.Brush)FindResource("FdTextTertiaryBrush"),
            FontFamily = (System.Windows.Media.FontFamily)FindResource("FdMono"),
            FontSize = 10,
            Margin = new Thickness(0, 6, 0, 0),
        });
        Grid.SetColumn(left, 0);

        // Negative values carry their own minus from formatting, so only the plus is added: 15050
        // gives "+150.50 ₽", -2500 gives "-25.00 ₽"; the decimal separator follows the current
        // culture.
        var amount = new TextBlock
        {
            Text = $"{(income ? "+" : "")}{amountKopeks / 100.0:F2} ₽",
            Foreground = new SolidColorBrush(income
                ? System.Windows.Media.Color.FromRgb(52, 199, 89)   // FdSuccess
                : System.Windows.Media.Color.FromRgb(239, 83, 80)), // FdDanger-ish; there's no big-numbers accent for spend
            FontFamily = (System.Windows.Media.FontFamily)FindResource("FdMono"),
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(amount, 1);

        grid.Children.Add(left);
        grid.Children.Add(amount);
        card.Child = grid;
        return card;
    }

    // ISO 8601 → "dd.MM.yyyy HH:mm" (24h, local). Falls back to the raw string on parse fail.
    private static string FormatDate(string iso)
    {
        // A string with no offset parses as Unspecified, and ToLocalTime then treats it as UTC; a
        // string with a Z or offset is already local after parsing.
        if (!DateTime.TryParse(iso, out var dt)) return iso;
        return dt.ToLocalTime().ToString("dd.MM.yyyy HH:mm");
    }

    // ===== Support tab — ticket list. =====

    // Single ticket list card: title, update time, status pill. Clicking the
    // card opens the ticket.
    private Border BuildTicketCard(System.Text.Json.JsonElement t)
    {
        // JsonElement.ToString gives raw text for any kind, so a numeric id 42 becomes "42";
        // explicit JSON null is treated like a missing key.
        string? S(string k) => t.TryGetProperty(k, out var v)
            && v.ValueKind != System.Text.Json.JsonValueKind.Null ? v.ToString() : null;

        var id     = S("id") ?? "";
        // Backend field is `title`; fall back to `subject` when it is empty.
        var title  = S("title");
        if (string.IsNullOrEmpty(title)) title = S("subject") ?? "";
        var status = S("status") ?? "";
        var updatedAt = S("updated_at");
        // If both timestamps are missing, FormatDate("") fails to parse and returns "", so only
        // the label prefix is shown.
        if (string.IsNullOrEmpty(updatedAt)) updatedAt = S("created_at") ?? "";

        // Uppercase mono label + accent-tinted pill border.
        var (statusText, statusColor) = status switch
        {
            "open"     => ("ОТКРЫТ",    System.Windows.Media.Color.FromRgb(52, 199, 89)),   // FdSuccess
            "answered" => ("ОТВЕЧЕН",   System.Windows.Media.Color.FromRgb(63, 167, 255)),  // FdBlue
            "closed"   => ("ЗАКРЫТ",    System.Windows.Media.Color.FromRgb(142, 142, 147)), // FdTextSecondary
            "pending"  => ("ОЖИДАЕТ",   System.Windows.Media.Color.FromRgb(255, 159, 10)),  // FdOrange
            _          => (status.ToUpperInvariant(), System.Windows.Media.Color.FromRgb(142, 142, 147)),
        };

        var card = MakeCard();
        card.Cursor = Cursors.Hand;

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var left = new StackPanel();
        left.Children.Add(new TextBlock
        {
            Text = title.Length > 0 ? title : "Тикет #" + id,
            Foreground = (System.Windows.Media.Brush)FindResource("FdTextPrimaryBrush"),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
        });
        left.Children.Add(new TextBlock
        {
            Text = "ОБНОВЛЁН: " + FormatDate(updatedAt),
            Foreground = (System.Windows.Media.Brush)FindResource("FdTextTertiaryBrush"),
            FontFamily = (System.Windows.Media.FontFamily)FindResource("FdMono"),
            FontSize = 10,
            Margin = new Thickness(0, 5, 0, 0),
        });
        Grid.SetColumn(left, 0);

        var pill = new Border
        {
            Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(34, statusColor.R, statusColor.G, statusColor.B)),
            BorderBrush = new SolidColorBrush(statusColor),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 3, 10, 3),
            VerticalAlignment = VerticalAlignment.Top,
        };
        pill.Child = new TextBlock
        {
            Text = statusText,
            FontSize = 10,
            FontWeight = FontWeights.Bold,
            FontFamily = (System.Windows.Media.FontFamily)FindResource("FdMono"),
            Foreground = new SolidColorBrush(statusColor),
        };
        Grid.SetColumn(pill, 1);

        grid.Children.Add(left);
        grid.Children.Add(pill);
        card.Child = grid;
        // The id is captured per card, so each card opens its own ticket when the mouse button is
        // released over it.
        card.MouseLeftButtonUp += (_, _) => OpenTicket(id);

        return card;
    }

    private void OnNewTicket(object sender, RoutedEventArgs e)
    {
        try
        {
            var dlg = new TicketCreateDialog(_api) { Owner = this };
            // ShowDialog blocks until the dialog closes; the list is reloaded only when the dialog
            // reports success.
            if (dlg.ShowDialog() == true) { LoadSupportTabAsync(); }
        }
        catch (Exception ex) { Logging.SaveLog("Midnight.NewTicket", ex); }
    }

    // Opens the ticket's chat; the list is reloaded after it closes, to show new replies or status.
    private void OpenTicket(string id)
    {
        try
        {
            new TicketChatWindow(_api, id) { Owner = this }.ShowDialog();
            // The reload runs whatever the chat window returned, and the discard marks that it is
            // not awaited.
            _ = LoadSupportTabAsync();
        }
        catch (Exception ex) { Logging.SaveLog("Midnight.OpenTicket", ex); }
    }

    private void OnReview(object sender, RoutedEventArgs e)
    {
        try
        {
            // Nothing is reloaded afterwards since no tab shows reviews.
            new ReviewDialog(_api) { Owner = this }.ShowDialog();
        }
        catch (Exception ex) { Logging.SaveLog("Midnight.Review", ex); }
    }

    // ===== FAQ tab — accordion list of FAQ pages. =====

    private async Task LoadFaqTabAsync()
    {
        try
        {
            var arr = await _api.GetFaqPagesAsync();

            // Clearing first means a reload replaces the cards instead of adding duplicates,
            // including when the result is empty.
            fqList.Children.Clear();
            if (arr.ValueKind != JsonValueKind.Array || arr.GetArrayLength() == 0)
            {
                fqEmpty.Visibility = Visibility.Visible;
                return;
            }
            fqEmpty.Visibility = Visibility.Collapsed;

            // OrderBy buffers every row before the loop adds a card, so if any title or content is
            // not a string, or any order is not an Int32, GetString or GetInt32 throws and the tab
            // stays cleared.
            var rows = arr.EnumerateArray()
                .Select(p =>
                {
                    var title = p.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "";
                    var body = p.TryGetProperty("content", out var c) ? c.GetString() ?? "" : "";
                    // A page without a numeric order gets 0 and sorts first; OrderBy is stable, so
                    // equal orders keep the server's sequence.
                    var order = p.TryGetProperty("order", out var o) && o.ValueKind == JsonValueKind.Number ? o.GetInt32() : 0;
                    return (Title: title, Content: body, Order: order);
                })
                .OrderBy(x => x.Order);

            foreach (var p in rows)
            {
                fqList.Children.Add(BuildFaqCard(p.Title, p.Content));
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Midnight.LoadFaqTab", ex);
        }
    }

    // One FAQ accordion page: bold title, body toggles on click.
    private Border BuildFaqCard(string title, string content)
    {
        var card = MakeCard();
        card.Cursor = Cursors.Hand;

        var stack = new StackPanel();
        var titleBlock = new TextBlock
        {
            Text = title,
            Foreground = (System.Windows.Media.Brush)FindResource("FdTextPrimaryBrush"),
            FontSize = 14,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = EmojiFont
        };
        // The body starts collapsed, so a fresh list shows only titles.
        var body = new TextBlock
        {
            Text = StripHtmlTags(content),
            Foreground = (System.Windows.Media.Brush)FindResource("FdTextSecondaryBrush"),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 0),
            Visibility = Visibility.Collapsed,
            FontFamily = EmojiFont
        };
        stack.Children.Add(titleBlock);
        stack.Children.Add(body);
        card.Child = stack;
        // The handler is on the whole card, so a click on the open body also collapses it.
        card.MouseLeftButtonUp += (_, __) => body.Visibility = body.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        return card;
    }

    // Plain text from the page's HTML: <br> becomes a line break, other tags are dropped.
    private static string StripHtmlTags(string html)
    {
        // Matches <br>, <br/> and <br />; example: "a<br/>b<p>c</p>" becomes "a\nb" after this
        // step and "a\nbc" after the next.
        var plain = System.Text.RegularExpressions.Regex.Replace(html, "<br ?/?>", "\n");
        // The lazy pattern stops at the first ">", so each tag is removed on its own instead of
        // everything between the first "<" and the last ">".
        plain = System.Text.RegularExpressions.Regex.Replace(plain, "<.*?>", "");
        // Entities are decoded only after the tags are gone, so an encoded "&lt;b&gt;" ends up as
        // visible text and is not stripped as a tag.
        return WebUtility.HtmlDecode(plain).Trim();
    }

    // Standard Midnight card for these tabs (support/FAQ/history lists).
    private Border MakeCard()
    {
        // A new Border each call, since a WPF element can have only one parent; FindResource
        // throws if a brush key is absent.
        return new Border
        {
            Background = (System.Windows.Media.Brush)FindResource("FdBgCardBrush"),
            BorderBrush = (System.Windows.Media.Brush)FindResource("FdStrokeBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16),
            Margin = new Thickness(0, 0, 0, 10)
        };
    }

    // Re-fetches data for whichever tab is active.
    private void ReloadActiveTab()
    {
        // Uses the id stored by ShowTab; "vpn", "about" and unknown ids reload nothing. The
        // loaders are started without being awaited.
        switch (_activeTab)
        {
            case "account": LoadAccountTabAsync(); break;
            case "topup":
                // The top-up panels are emptied here before its loader runs again.
                tpAmounts.Children.Clear(); tpMethods.Children.Clear();
                LoadTopupTabAsync(); break;
            case "promo": LoadPromoTabAsync(); break;
            case "devices": LoadDevicesTabAsync(); break;
            case "referral": LoadReferralTabAsync(); break;
            case "history": LoadHistoryTabAsync(); break;
            case "support": LoadSupportTabAsync(); break;
            case "faq": LoadFaqTabAsync(); break;
        }
    }

    // Show exactly one section tab and update the page title/subtitle.
    private void ShowTab(string id)
    {
        // Stored first so ReloadActiveTab targets this tab even if the navigation update below
        // fails.
        _activeTab = id;
        // A failure in the navigation highlight is logged and does not stop the tab switch.
        try { SetActiveNav(id); }
        catch (Exception ex) { Logging.SaveLog("Midnight.SetActiveNav", ex); }

        // An id without a header entry leaves the previous title and subtitle in place.
        if (TabHeaders.TryGetValue(id, out var header))
        {
            lblPageTitle.Text = header.Title;
            lblPageSubtitle.Text = header.Subtitle;
        }

        // Every panel is set each time, so exactly the matching one is visible, or none for an
        // unknown id.
        tabVpn.Visibility = id == "vpn" ? Visibility.Visible : Visibility.Collapsed;
        tabAccount.Visibility = id == "account" ? Visibility.Visible : Visibility.Collapsed;
        tabTopup.Visibility = id == "topup" ? Visibility.Visible : Visibility.Collapsed;
        tabPromo.Visibility = id == "promo" ? Visibility.Visible : Visibility.Collapsed;
        tabDevices.Visibility = id == "devices" ? Visibility.Visible : Visibility.Collapsed;
        tabReferral.Visibility = id == "referral" ? Visibility.Visible : Visibility.Collapsed;
        tabHistory.Visibility = id == "history" ? Visibility.Visible : Visibility.Collapsed;
        tabSupport.Visibility = id == "support" ? Visibility.Visible : Visibility.Collapsed;
        tabFaq.Visibility = id == "faq" ? Visibility.Visible : Visibility.Collapsed;
        tabAbout.Visibility = id == "about" ? Visibility.Visible : Visibility.Collapsed;

        rightPanel.Visibility = id == "vpn" ? Visibility.Visible : Visibility.Collapsed;
        // The column width is set as well as the panel visibility; a fixed 340-wide column would
        // keep its space even with its content collapsed.
        colRight.Width = id == "vpn" ? new GridLength(340) : new GridLength(0);

        // Soft fade-in of the shown tab (quick, no slide/bounce).
        FadeInTab(id);
    }

    // Soft fade-in when a tab becomes visible. Clears any leftover render transform first.
    private void FadeInTab(string id)
    {
        try
        {
            FrameworkElement? tab = id switch
            {
                "vpn" => tabVpn,
                "account" => tabAccount,
                "topup" => tabTopup,
                "promo" => tabPromo,
                "devices" => tabDevices,
                "referral" => tabReferral,
                "history" => tabHistory,
                "support" => tabSupport,
                "faq" => tabFaq,
                "about" => tabAbout,
                _ => null
            };
            if (tab == null) return;
            // Clears any transform left on the tab so only opacity changes during the fade.
            tab.RenderTransform = null;
            // Each switch restarts from 0, so the tab fades in even if it was already fully
            // visible.
            var fade = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(140)))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            fade.Completed += (_, _) =>
            {
                // Drop the animation so the layout value of 1 takes over cleanly.
                tab.BeginAnimation(OpacityProperty, null);
                // Without removing the animation its held end value would keep overriding Opacity,
                // and later direct sets would have no visible effect.
                tab.Opacity = 1;
            };
            tab.BeginAnimation(OpacityProperty, fade);
        }
        catch (Exception ex) { Logging.SaveLog("Midnight.FadeInTab", ex); }
    }

    // ===== Devices tab — device list. =====

    private async Task LoadDevicesTabAsync()
    {
        try
        {
            var resp = await _api.GetDevicesAsync();
            // A missing response or list returns early, keeping the previous count and cards.
            if (resp?.Devices == null) return;
            // The count is the number of devices the server returned.
            dvCount.Text = $"{resp.Devices.Count} активных";
            dvList.Children.Clear();
            foreach (var d in resp.Devices)
                dvList.Children.Add(BuildDeviceCard(d));
        }
        catch (Exception ex) { Logging.SaveLog("Midnight.LoadDevicesTab", ex); }
    }

    // Ask for a device name and send it to the server; on success the row's name
    // label (`nameBlock`) is updated in place.
    private async Task RenameDeviceAsync(ServiceLib.Services.ZalbeLorCabinet.DeviceInfo d, TextBlock nameBlock)
    {
        try
        {
            // The model is offered as the default name, or the hardware id when there is no model.
            var suggested = d.DeviceModel ?? d.Hwid;
            var dialog = new TextInputWindow("Переименовать устройство", "Как называть это устройство в списке?", suggested)
            {
                Owner = this
            };
            if (dialog.ShowDialog() != true) return;

            var newName = dialog.Value.Trim();
            // An empty name or the unchanged suggestion makes no server call.
            if (newName.Length == 0 || newName == suggested) return;

            // The label changes only after the server accepts the rename; a failure skips it and
            // shows the error toast below.
            await _api.RenameDeviceAsync(d.Hwid, newName);
            nameBlock.Text = newName;
            ShowToast("Устройство переименовано");
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Midnight.RenameDevice", ex);
            ShowToast("Не удалось переименовать устройство");
        }
    }
}
