/*
 * Shows notification settings fetched from the cabinet API as checkboxes under two headings and
 * sends them back on save. Each Loaded event clears the container and rebuilds it from the
 * returned JSON. The _toggles map links each setting key to its checkbox from load until save.
 * Errors on load or save are shown as messages rather than thrown.
 */
using ServiceLib.Services.ZalbeLorCabinet;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace v2rayN.Views;

public class NotificationsSettingsWindow : SimpleListWindow
{
    private readonly CabinetApi _api;
    private readonly Dictionary<string, CheckBox> _toggles = [];

    public NotificationsSettingsWindow(CabinetApi api)
    {
        _api = api;
        SetTitle("🔔 Уведомления");
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        Container.Children.Clear();
        try
        {
            var json = await _api.GetNotificationSettingsAsync();
            // Any non-object reply, such as an array or null, shows a message and adds no toggles.
            if (json.ValueKind != JsonValueKind.Object) { SetEmpty("Не удалось загрузить настройки."); return; }

            Container.Children.Add(UiHelpers.Title("Системные"));
            AddToggle(json, "subscription_expiry", "Истекает подписка");
            AddToggle(json, "balance_low", "Низкий баланс");
            AddToggle(json, "traffic_warning", "Подходит лимит трафика");

            Container.Children.Add(UiHelpers.Title("Маркетинг"));
            AddToggle(json, "promo_offers", "Акции и скидки");
            AddToggle(json, "news", "Новости сервиса");

            Container.Children.Add(UiHelpers.PrimaryButton("💾 Сохранить", async () => await SaveAsync()));
        }
        catch (Exception ex) { SetEmpty("Ошибка: " + ex.Message); }
    }

    private void AddToggle(JsonElement json, string key, string label)
    {
        // A missing key or any value other than JSON true (false, null, "yes") leaves the box
        // unchecked.
        var value = json.TryGetProperty(key, out var el) && el.ValueKind == JsonValueKind.True;
        var cb = new CheckBox
        {
            Content = label,
            IsChecked = value,
            Foreground = System.Windows.Media.Brushes.White,
            FontSize = 14,
            Margin = new Thickness(8, 6, 8, 6)
        };
        _toggles[key] = cb;
        Container.Children.Add(cb);
    }

    private async Task SaveAsync()
    {
        try
        {
            var dict = new Dictionary<string, object?>();
            // Every toggle is sent, changed or not; a null IsChecked counts as false.
            foreach (var (key, cb) in _toggles) dict[key] = cb.IsChecked == true;
            await _api.UpdateNotificationsAsync(dict);
            MessageBox.Show(this, "Сохранено!");
        }
        catch (Exception ex) { MessageBox.Show(this, "Ошибка: " + ex.Message); }
    }
}
