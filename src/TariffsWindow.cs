/*
 * Loads the purchasable tariffs from the cabinet API and shows each tariff as a card, with one
 * clickable row per period and its price; clicking a row buys that tariff for that period. The
 * list is rebuilt from scratch on every load. Load errors are swallowed and end in an empty-state
 * message.
 */
using System.Windows;
using System.Windows.Controls;
using ServiceLib.Services.ZalbeLorCabinet;

namespace v2rayN.Views
{
    /// <summary>Нативный выбор тарифа.</summary>
    public class TariffsWindow : SimpleListWindow
    {
        private readonly CabinetApi _api;

        public TariffsWindow(CabinetApi api)
        {
            _api = api;
            SetTitle("Тарифы");
            // Data is fetched when the window raises Loaded, not in the constructor.
            Loaded += async (_, _) => await LoadAsync();
        }

        private async Task LoadAsync()
        {
            Container.Children.Clear();
            // Clears any earlier empty-state message so a reload after a purchase starts blank.
            SetEmpty(null);
            try
            {
                var opts = await _api.GetPurchaseOptionsAsync();
                if (opts.Tariffs != null && opts.Tariffs.Any())
                {
                    Container.Children.Add(UiHelpers.Title("ТАРИФЫ", 11, null, UiHelpers.Hex("#8B949E")));
                    foreach (var t in opts.Tariffs)
                    {
                        var panel = UiHelpers.Stack(
                            UiHelpers.SmartTitle(t.Name ?? "Тариф", 17, 24),
                            UiHelpers.Subtitle(t.Description ?? ""));
                        if (t.Periods != null)
                        {
                            foreach (var p in t.Periods)
                            {
                                // Each row's click handler captures this period together with the
                                // current tariff t.
                                var period = p;
                                panel.Children.Add(UiHelpers.OptionRow(
                                    period.Label ?? LabelFor(period.Days),
                                    $"{period.PriceRubles:F0} ₽",
                                    async () => await PurchaseAsync(
                                        () => _api.PurchaseTariffAsync(t.Id, period.Days), "Подписка оформлена")));
                            }
                        }
                        Container.Children.Add(UiHelpers.Card(panel));
                    }
                }
            }
            catch { }

            // Reached when the API returned no tariffs or the request failed before anything was
            // added.
            if (Container.Children.Count == 0)
                SetEmpty("Доступных опций нет.\nПроверьте подписку или попробуйте позже.");
        }

        /// <summary>
        /// Integer division drops remainders: 400 gives "1 год", 90 gives "3 мес", 14 gives "14
        /// дн".
        /// </summary>
        private static string LabelFor(int days)
            => days >= 365 ? $"{days / 365} год" : days >= 30 ? $"{days / 30} мес" : $"{days} дн";

        private async Task PurchaseAsync(Func<Task> action, string okMsg)
        {
            // The list is reloaded only after a successful purchase.
            try { await action(); MessageBox.Show(this, okMsg, "Готово", MessageBoxButton.OK, MessageBoxImage.Information); await LoadAsync(); }
            catch (CabinetException ex) when (ex.StatusCode == 402)
            {
                // Status 402 is handled as a lack of funds and offers a modal top-up window owned
                // by this one.
                if (MessageBox.Show(this, "Недостаточно средств. Пополнить баланс?", "Оплата", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                    new TopupWindow(_api) { Owner = this }.ShowDialog();
            }
            catch (Exception ex) { MessageBox.Show(this, ex.Message, "Ошибка", MessageBoxButton.OK, MessageBoxImage.Error); }
        }
    }
}
