/*
 * Window that loads referral data from the cabinet API and builds cards from it in its base
 * container. It shows a stats card, a link card with copy and share actions, and a code card with
 * a copy action. The link and code cards appear only when the server returned those values. A
 * share menu opens prefilled URLs in the system's default handler.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ServiceLib.Common;
using ServiceLib.Services.ZalbeLorCabinet;

namespace v2rayN.Views;

public class ReferralWindow : SimpleListWindow
{
    private readonly CabinetApi _api;

    public ReferralWindow(CabinetApi api)
    {
        _api = api;
        SetTitle("Пригласить друга");
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The container is cleared first so a repeated load does not stack duplicate cards. Any
        // exception replaces the content with an error message.
        Container.Children.Clear();
        try
        {
            var info = await _api.GetReferralInfoAsync();
            var code = TryGet(info, "referral_code") ?? "";
            var link = TryGet(info, "referral_link") ?? "";
            var total = TryGet(info, "total_referrals") ?? "0";
            var earned = TryGet(info, "total_earned_kopeks");
            long earnedRub = 0;
            // Kopeks are converted with integer division, so 12345 becomes 123 and fractions are
            // dropped; a missing or non-numeric value leaves 0.
            if (long.TryParse(earned, out var k)) earnedRub = k / 100;

            Container.Children.Add(UiHelpers.Card(UiHelpers.Stack(
                UiHelpers.Title("👥 Ваша программа", 16),
                UiHelpers.Subtitle($"Приглашено: {total} · Заработано: {earnedRub} ₽"),
                UiHelpers.Subtitle($"Реф-код: {code}", System.Windows.Media.Colors.White)
            )));

            if (!string.IsNullOrEmpty(link))
            {
                var shareText = "👋 Привет! Делюсь сервисом которым пользуюсь — ZalbeLor.\n" +
                                "Быстрый VPN, серверы в нескольких странах, триал 3 дня бесплатно.\n\n" +
                                "Заходи по моей ссылке: " + link;
                Container.Children.Add(UiHelpers.Card(UiHelpers.Stack(
                    UiHelpers.Title("🔗 Ссылка для приглашения", 14),
                    UiHelpers.Subtitle(link, System.Windows.Media.Colors.White),
                    UiHelpers.PrimaryButton("📋 Скопировать ссылку", () =>
                    {
                        // Any clipboard or message-box exception is swallowed, so a failed copy
                        // shows nothing.
                        try { System.Windows.Clipboard.SetText(link); System.Windows.MessageBox.Show(this, "Скопировано"); } catch { }
                    }),
                    UiHelpers.PrimaryButton("📤 Поделиться через…", () =>
                    {
                        ShowShareMenu(shareText, link);
                    })
                )));
            }

            if (!string.IsNullOrEmpty(code))
            {
                Container.Children.Add(UiHelpers.Card(UiHelpers.Stack(
                    UiHelpers.Title("🎟️ Промокод", 14),
                    UiHelpers.PrimaryButton("Скопировать «" + code + "»", () =>
                    {
                        try { System.Windows.Clipboard.SetText(code); System.Windows.MessageBox.Show(this, "Скопировано"); } catch { }
                    })
                )));
            }
        }
        catch (Exception e) { SetEmpty("Ошибка: " + e.Message); }
    }

    /// <summary>
    /// Returns null for a non-object element, a missing key or a JSON null. Other values come back
    /// as text, so a number such as 5 becomes "5".
    /// </summary>
    private static string? TryGet(JsonElement e, string key)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        if (!e.TryGetProperty(key, out var v)) return null;
        return v.ValueKind == JsonValueKind.Null ? null : v.ToString();
    }

    private void ShowShareMenu(string shareText, string link)
    {
        var menu = new ContextMenu();

        var tgItem = new MenuItem { Header = "✈️ Telegram" };
        // Both values are percent-encoded so newlines and ampersands in the message cannot break
        // the query string.
        tgItem.Click += (_, _) => OpenUrl($"https://t.me/share/url?url={Uri.EscapeDataString(link)}&text={Uri.EscapeDataString(shareText)}");
        menu.Items.Add(tgItem);

        var waItem = new MenuItem { Header = "💬 WhatsApp" };
        waItem.Click += (_, _) => OpenUrl($"https://wa.me/?text={Uri.EscapeDataString(shareText)}");
        menu.Items.Add(waItem);

        var mailItem = new MenuItem { Header = "✉️ Email" };
        mailItem.Click += (_, _) => OpenUrl($"mailto:?subject={Uri.EscapeDataString("ZalbeLor — попробуй")}&body={Uri.EscapeDataString(shareText)}");
        menu.Items.Add(mailItem);

        menu.Items.Add(new Separator());

        var copyItem = new MenuItem { Header = "📋 Скопировать сообщение" };
        copyItem.Click += (_, _) => { try { System.Windows.Clipboard.SetText(shareText); System.Windows.MessageBox.Show(this, "Скопировано"); } catch { } };
        menu.Items.Add(copyItem);

        // The menu is opened directly without being attached to the button.
        menu.IsOpen = true;
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute lets the operating system open the URL or mailto link with its
            // default handler. Starting a URL as if it were an executable would fail. Errors are
            // swallowed, so a missing handler does nothing visible.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url)
            {
                UseShellExecute = true
            });
        }
        catch { }
    }
}
