/*
 * Shows the user's saved payment cards, fetched from the cabinet API, in the inherited list
 * container, and lets the user unbind them. Each card shows its type, a masked number and an
 * unbind button. The list loads when the window loads and reloads after each successful unbind.
 * Failures show as a message in the empty-state label.
 */
using System.Windows;
using System.Windows.Controls;
using ServiceLib.Services.ZalbeLorCabinet;

namespace v2rayN.Views;

/// <summary>
/// Saved cards window — display + unbind. Cannot save new cards here
/// because no PAN is ever stored.
/// </summary>
public class SavedCardsWindow : SimpleListWindow
{
    private readonly CabinetApi _api;
    public SavedCardsWindow(CabinetApi api)
    {
        _api = api;
        SetTitle("Сохранённые карты");
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Clearing first makes every reload rebuild the list instead of appending to it.
        Container.Children.Clear();
        try
        {
            SavedCardsResponse r = await _api.GetSavedCardsAsync();
            if (r.Cards == null || r.Cards.Count == 0)
            {
                SetEmpty("Нет сохранённых карт.\nКарта сохраняется автоматически после первой рекуррентной оплаты.");
                return;
            }
            foreach (var c in r.Cards)
            {
                // A missing card type falls back to the label CARD.
                string type = c.CardType?.ToUpperInvariant() ?? "CARD";
                string last = c.CardLast4 ?? "";
                // Only a four-character value is treated as the last four digits, and only its
                // last two are shown: for "1234" the tail reads ●●34. Any other length is shown as
                // all dots.
                string masked = last.Length == 4 ? $"●●●● ●●●● ●●●● ●●{last.Substring(2)}" : "●●●● ●●●● ●●●● ●●●●";
                StackPanel sp = UiHelpers.Stack(
                    UiHelpers.Title($"💳 {type}", 16),
                    UiHelpers.Subtitle(masked, System.Windows.Media.Colors.White),
                    UiHelpers.PrimaryButton("Отвязать", async () => await DeleteAsync(c.Id)));
                Container.Children.Add(UiHelpers.Card(sp, 8));
            }
            Container.Children.Add(UiHelpers.Subtitle(
                "🔒 Полный номер, CVV и срок действия НЕ хранятся ни на сервере, ни на устройстве."));
        }
        catch (Exception ex)
        {
            SetEmpty("Ошибка: " + ex.Message);
        }
    }

    private async Task DeleteAsync(int id)
    {
        MessageBoxResult r = MessageBox.Show(this, "Отвязать карту?", "Подтверждение",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Any answer other than Yes, including closing the dialog, leaves the card bound.
        if (r != MessageBoxResult.Yes) return;
        try
        {
            await _api.DeleteSavedCardAsync(id);
            // LoadAsync catches its own errors, so this catch only reports a failed delete.
            await LoadAsync();
        }
        catch
        {
            MessageBox.Show(this, "Не удалось отвязать", "Ошибка");
        }
    }
}
