/*
 * Shows gifts waiting for this user, fetched once when the window loads. Each gift becomes a
 * two-column card with an icon, the tariff and period, the sender, an optional message and a
 * button that opens the gift's web page in the default browser. All work happens inside the Loaded
 * handler, and a fetch or parse failure replaces the list with an error line.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ServiceLib.Services.FastConnectCabinet;
using v2rayN.Common;

namespace v2rayN.Views;

/// <summary>
/// Shows unclaimed gifts (GiftLinks pending) that were sent to this user via share:
/// list + "Открыть подарок" link to web gift page.
/// </summary>
public class PendingGiftsWindow : SimpleListWindow
{
    public PendingGiftsWindow(CabinetApi api)
    {
        SetTitle("Подарки для вас");

        // The API object is only used inside this handler, so it is captured by the lambda instead
        // of being stored in a field.
        Loaded += async (_, _) =>
        {
            try
            {
                var items = await api.GetPendingGiftsAsync();
                if (items.Count == 0)
                {
                    SetEmpty("Нет ожидающих подарков.\n\nДруг может подарить вам подписку — она появится здесь.");
                    return;
                }
                foreach (var it in items)
                {
                    // Each card's button closure captures its own token, so pressing a button
                    // opens that gift's page. A missing token becomes an empty string in the link.
                    var token = it.TryGetProperty("token", out var t) ? t.GetString() ?? "" : "";
                    var tariffName = it.TryGetProperty("tariff_name", out var n) ? n.GetString() ?? "Подписка" : "Подписка";
                    // A missing or non-numeric period becomes 0 and is shown as such in the title.
                    var days = it.TryGetProperty("period_days", out var d) && d.ValueKind == JsonValueKind.Number ? d.GetInt32() : 0;
                    var sender = it.TryGetProperty("sender_display", out var s) ? s.GetString() ?? "Аноним" : "Аноним";
                    var message = it.TryGetProperty("gift_message", out var msg) ? msg.GetString() : null;

                    // Card per-gift
                    var grid = new Grid();
                    // The first column sizes to the icon, and the star column gives the text stack
                    // all remaining width so long messages wrap there.
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    // 🎁 icon
                    var iconBorder = new Border
                    {
                        Width = 48,
                        Height = 48,
                        CornerRadius = new CornerRadius(24),
                        Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x34, 0xC7, 0x59)),
                        Margin = new Thickness(0, 0, 14, 0),
                        VerticalAlignment = VerticalAlignment.Top
                    };
                    iconBorder.Child = UiHelpers.EmojiImage("🎁", 30);
                    Grid.SetColumn(iconBorder, 0);
                    grid.Children.Add(iconBorder);

                    var info = UiHelpers.Stack(
                        UiHelpers.Title($"{tariffName} · {days} дн"),
                        UiHelpers.Subtitle($"От: {sender}")
                    );
                    if (!string.IsNullOrWhiteSpace(message))
                    {
                        info.Children.Add(UiHelpers.Subtitle($"«{message}»"));
                    }
                    var openBtn = UiHelpers.PrimaryButton("Открыть подарок", () =>
                    {
                        try
                        {
                            // UseShellExecute must be true so the URL is handed to the shell's
                            // default handler; on .NET Core it defaults to false, and the URL
                            // would be treated as a file to execute.
                            Process.Start(new ProcessStartInfo($"https://cabinet.example/gift/{token}") { UseShellExecute = true });
                        }
                        catch (Exception ex)
                        {
                            // A launch failure only shows a message box; the card list stays as it
                            // is.
                            MessageBox.Show(this, ex.Message, "Ошибка");
                        }
                    });
                    info.Children.Add(openBtn);
                    Grid.SetColumn(info, 1);
                    grid.Children.Add(info);

                    Container.Children.Add(UiHelpers.Card(grid));
                }
            }
            catch (Exception ex)
            {
                SetEmpty("Ошибка: " + ex.Message);
            }
        };
    }
}
