/*
 * Shows the devices bound to the user's subscription and lets the user remove other devices or buy
 * one more slot. LoadAsync runs when the window loads. It fetches the device list and limit, adds
 * a header card, asks separately for a slot price to add an optional purchase card, and then adds
 * one row per device. Deleting a device or buying a slot calls the API and then runs LoadAsync
 * again, which clears the container and rebuilds it. The current machine is found by comparing
 * each device's Hwid with the API client's Hwid.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using MaterialDesignThemes.Wpf;
using ServiceLib.Services.ZalbeLorCabinet;

namespace v2rayN.Views;

public class DevicesWindow : SimpleListWindow
{
    /// <summary>
    /// One client serves the list, price, delete and purchase calls, and its Hwid marks which row
    /// is this PC.
    /// </summary>
    private readonly CabinetApi _api;

    public DevicesWindow(CabinetApi api)
    {
        _api = api;
        SetTitle("Устройства");
        // Loading starts on Loaded rather than in the constructor. LoadAsync catches its own
        // exceptions, so this async handler does not surface failures of the list request.
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Clearing first keeps a reload after a delete or purchase from duplicating cards.
        Container.Children.Clear();
        try
        {
            var data = await _api.GetDevicesAsync();
            var items = data.Devices ?? new List<DeviceInfo>();
            var count = items.Count;
            // A missing limit becomes 0, which means no limit. With 5 devices and a limit of 3,
            // over is true and the header reads "Используется 5 из 3" on a red tint. With no limit
            // it reads "5 активных устройств".
            var limit = data.DeviceLimit ?? 0;
            var over = limit > 0 && count > limit;

            // Шапка — счётчик устройств + предупреждение при нарушении лимита
            var header = UiHelpers.Stack(
                UiHelpers.Title(limit > 0 ? $"Используется {count} из {limit}" : $"{count} активных устройств", 18, null, System.Windows.Media.Colors.White),
                UiHelpers.Subtitle(over
                    ? "Лимит превышен — удалите лишние устройства или докупите слоты, чтобы продолжить пользоваться VPN."
                    : "Список устройств, подключённых к вашей подписке"));
            Container.Children.Add(UiHelpers.Card(header, 8, over ? System.Windows.Media.Color.FromArgb(0x33, 0xFF, 0x45, 0x3A) : System.Windows.Media.Color.FromRgb(0x16, 0x1B, 0x22)));

            // Докупка устройств — тянем актуальную цену с сервера.
            try
            {
                // The price request has its own try, so a failure here skips only the purchase
                // card and leaves the device rows in place.
                var price = await _api.GetDevicePriceAsync(1);
                if (price.Available && price.PriceKopeks > 0)
                {
                    // Kopecks are cut down to whole rubles, so 14950 kopecks is shown as 149.
                    var rub = (int)(price.PriceKopeks / 100);
                    var balanceRub = price.UserBalanceKopeks / 100;
                    // The button takes a parameterless callback, so this local async void function
                    // adapts BuyAsync to it.
                    async void Buy() => await BuyAsync(rub);
                    var buyStack = UiHelpers.Stack(
                        UiHelpers.Title("➕  Докупить устройство", 15),
                        UiHelpers.Subtitle($"Цена: {rub} ₽ · ваш баланс: {balanceRub} ₽"),
                        UiHelpers.PrimaryButton($"Купить за {rub} ₽", Buy));
                    Container.Children.Add(UiHelpers.Card(buyStack, 8, System.Windows.Media.Color.FromArgb(0x33, 0x0A, 0x84, 0xFF)));
                }
            }
            catch { /* если цена недоступна — просто не показываем карточку */ }

            // Rows follow the header cards in the order the server returned.
            foreach (var d in items)
            {
                var isThis = d.Hwid == _api.Hwid;
                Container.Children.Add(BuildDeviceRow(d, isThis));
            }
            // The empty message is set after the header and any purchase card have been added.
            if (items.Count == 0) SetEmpty("Нет подключённых устройств");
        }
        catch (Exception ex)
        {
            // Any failure of the list request ends in an error message instead of rows. The
            // container was already cleared.
            SetEmpty("Ошибка: " + ex.Message);
        }
    }

    /// <summary>
    /// Builds a three-column grid. The icon column and the button column size to their content, and
    /// the star column between them takes the rest of the width for the name and details.
    /// </summary>
    private System.Windows.Controls.Border BuildDeviceRow(DeviceInfo d, bool isThis)
    {
        // Эмодзи-платформа в кружке, имя устройства, платформа + время
        // последнего подключения, красная кнопка удаления справа.
        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });

        var (emoji, color) = PlatformIcon(d.Platform);
        var iconBorder = new System.Windows.Controls.Border
        {
            Width = 40, Height = 40, CornerRadius = new System.Windows.CornerRadius(20),
            Background = new System.Windows.Media.SolidColorBrush(color),
            Margin = new System.Windows.Thickness(0, 0, 12, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Child = UiHelpers.EmojiImage(emoji, 22),
        };
        System.Windows.Controls.Grid.SetColumn(iconBorder, 0);
        grid.Children.Add(iconBorder);

        var info = UiHelpers.Stack(
            UiHelpers.Title((d.DeviceModel ?? "Устройство") + (isThis ? "  (этот ПК)" : ""), 14),
            UiHelpers.Subtitle($"{d.Platform ?? ""} · {d.LastSeenAt:dd.MM.yyyy HH:mm}"));
        info.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        System.Windows.Controls.Grid.SetColumn(info, 1);
        grid.Children.Add(info);

        // The current PC gets no delete button, so its row has only two filled columns.
        if (!isThis)
        {
            var del = new System.Windows.Controls.Button
            {
                Width = 36, Height = 36,
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0x33, 0xFF, 0x45, 0x3A)),
                BorderThickness = new System.Windows.Thickness(0),
                Padding = new System.Windows.Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Content = new PackIcon
                {
                    Kind = PackIconKind.TrashCanOutline,
                    Width = 18, Height = 18,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x45, 0x3A)),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                },
            };
            // Each button's lambda captures its own device, so a click deletes that row's device.
            del.Click += async (_, _) => await DeleteAsync(d);
            System.Windows.Controls.Grid.SetColumn(del, 2);
            grid.Children.Add(del);
        }

        return UiHelpers.Card(grid, 8);
    }

    /// <summary>
    /// The checks run in order and return on the first substring match, so their order decides the
    /// result. "androidtv" is tested before "android" because it contains that word. Any platform
    /// containing "pc" counts as a desktop. "iPadOS" lowercases to "ipados" and matches "ipad".
    /// Unknown platforms get the same grey phone as iOS.
    /// </summary>
    private static (string emoji, System.Windows.Media.Color color) PlatformIcon(string? platform)
    {
        var p = (platform ?? "").ToLowerInvariant();
        if (p.Contains("ios") || p.Contains("iphone") || p.Contains("ipad"))   return ("📱", System.Windows.Media.Color.FromRgb(0x8E, 0x8E, 0x93));
        if (p.Contains("androidtv"))                                          return ("📺", System.Windows.Media.Color.FromRgb(0xAF, 0x52, 0xDE));
        if (p.Contains("android"))                                             return ("📱", System.Windows.Media.Color.FromRgb(0x34, 0xC7, 0x59));
        if (p.Contains("windows") || p.Contains("pc"))                         return ("🖥", System.Windows.Media.Color.FromRgb(0x0A, 0x84, 0xFF));
        if (p.Contains("mac"))                                                return ("💻", System.Windows.Media.Color.FromRgb(0x5A, 0xC8, 0xFA));
        if (p.Contains("linux"))                                              return ("🐧", System.Windows.Media.Color.FromRgb(0xFF, 0x9F, 0x0A));
        return ("📱", System.Windows.Media.Color.FromRgb(0x8E, 0x8E, 0x93));
    }

    private async Task DeleteAsync(DeviceInfo d)
    {
        // Any answer but Yes, including closing the box, leaves the device untouched.
        if (MessageBox.Show(this, $"Удалить устройство «{d.DeviceModel}»?\n\nЕго подписка отвяжется, в случае повторного подключения слот займётся заново.",
            "Подтверждение", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        try
        {
            await _api.SendDeleteDeviceAsync(d.Hwid);
            // Reloading rebuilds the header count and rows from the server after removal.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Ошибка");
        }
    }

    private async Task BuyAsync(int rub)
    {
        try
        {
            // Exactly one slot is requested. On success the user sees a confirmation, and then the
            // list reloads to show the new limit.
            await _api.PurchaseDevicesAsync(1);
            MessageBox.Show(this, "Лимит увеличен на 1", "Готово", MessageBoxButton.OK, MessageBoxImage.Information);
            await LoadAsync();
        }
        catch (CabinetException cex) when (cex.StatusCode == 402)
        {
            // A 402 status is handled apart from other errors and offers a balance top-up. This
            // path does not reload the list.
            if (MessageBox.Show(this, "Недостаточно средств. Пополнить баланс?", "Оплата", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // The top-up dialog is modal and owned by this window.
                new TopupWindow(_api) { Owner = this }.ShowDialog();
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
