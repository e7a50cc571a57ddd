/*
 * Lists the account's transactions as cards in a SimpleListWindow. When the window loads,
 * LoadAsync fetches one batch of transactions and takes the first array it finds under the
 * "items", "transactions" or "data" keys. It then renders each entry as a coloured signed amount
 * with a label, description and date. PrettyType maps type codes to Russian labels and PrettyDate
 * formats timestamps in local time. An empty result or any error replaces the list with a single
 * message through SetEmpty.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ServiceLib.Services.ZalbeLorCabinet;

namespace v2rayN.Views;

public class TransactionsWindow : SimpleListWindow
{
    private readonly CabinetApi _api;

    public TransactionsWindow(CabinetApi api)
    {
        _api = api;
        SetTitle("История операций");
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Cleared first so a repeated load never shows stale cards.
        Container.Children.Clear();
        try
        {
            var raw = await _api.GetTransactionsAsync(1, 50);
            System.Text.Json.JsonElement? items = null;
            foreach (var key in new[] { "items", "transactions", "data" })
            {
                // Keys are tried in order and the first one holding an array wins.
                // JsonElement.TryGetProperty throws if the reply is not an object, and the catch
                // reports it.
                if (raw.TryGetProperty(key, out var el) &&
                    el.ValueKind == System.Text.Json.JsonValueKind.Array)
                {
                    items = el;
                    break;
                }
            }

            if (!items.HasValue || items.Value.GetArrayLength() == 0)
            {
                SetEmpty("Операций пока нет");
                return;
            }

            foreach (var it in items.Value.EnumerateArray())
            {
                var type = it.TryGetProperty("type", out var tp) ? tp.GetString() ?? "" : "";
                // A missing field falls back to the default, but GetInt64 throws on a non-numeric
                // value, which ends in the error message.
                var amount = it.TryGetProperty("amount_kopeks", out var am) ? am.GetInt64() : 0;
                var desc = it.TryGetProperty("description", out var d) ? d.GetString() : "";
                var date = it.TryGetProperty("created_at", out var dt) ? dt.GetString() : "";

                // Zero counts as income: 20000 kopeks shows as green "+200.00 ₽", and −15050 shows
                // red "-150.50" with the minus from the number itself.
                var sign = amount >= 0 ? "+" : "";
                var color = amount >= 0 ? Color.FromRgb(52, 199, 89) : Color.FromRgb(255, 69, 58);
                var label = PrettyType(type);
                Container.Children.Add(UiHelpers.Card(UiHelpers.Stack(UiHelpers.Title($"{sign}{amount / 100.0:F2} ₽ · {label}", 14, color: color),
                    UiHelpers.RichSubtitle(desc ?? ""), UiHelpers.Subtitle(PrettyDate(date)))));
            }
        }
        catch (Exception ex)
        {
            SetEmpty("Ошибка: " + ex.Message);
        }
    }

    /// <summary>
    /// Several codes share one label. An unknown code is shown as it is, and a null or empty one
    /// becomes "Операция".
    /// </summary>
    public static string PrettyType(string? type) => type switch
    {
        // Фронт (locales): пополнение/списание/возврат/покупка.
        "deposit" => "Пополнение",
        "withdrawal" => "Списание",
        "refund" => "Возврат",
        "purchase" => "Покупка",
        // Бэкенд type транзакции → понятная подпись.
        "subscription_payment" => "Покупка подписки",
        "subscription_refund" => "Возврат подписки",
        "subscription_renewal" => "Продление подписки",
        "subscription_extension" => "Продление подписки",
        "subscription_change" => "Смена тарифа",
        "topup" => "Пополнение",
        "balance_topup" => "Пополнение баланса",
        "payment_yookassa" => "Пополнение (карта)",
        "payment_card" => "Пополнение (карта)",
        "payment_sbp" => "Пополнение (СБП)",
        "payment_telegram_stars" => "Пополнение (Stars)",
        "payment_admin" => "Зачисление от админа",
        "payment_manual" => "Ручное зачисление",
        "referral_bonus" => "Реферальный бонус",
        "referral_payment" => "Реферальная выплата",
        "promo_bonus" => "Бонус по промокоду",
        "promocode" => "Промокод",
        "bonus" => "Бонус",
        "gift_received" => "Подарок получен",
        "gift_sent" => "Подарок другу",
        "gift_refund" => "Возврат подарка",
        "wheel_purchase" => "Спин колеса",
        "wheel_prize" => "Приз колеса",
        "contest_prize" => "Приз конкурса",
        "survey_reward" => "Награда за опрос",
        "loyalty_bonus" => "Бонус лояльности",
        "device_purchase" => "Покупка слота",
        "trial_activation" => "Активация триала",
        _ => string.IsNullOrEmpty(type) ? "Операция" : type
    };

    private static string PrettyDate(string? iso)
    {
        if (string.IsNullOrEmpty(iso)) return "";
        // Timestamps without an offset are treated as UTC, then converted to local time. Text that
        // cannot be parsed is returned unchanged.
        if (!DateTime.TryParse(iso,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AdjustToUniversal |
                System.Globalization.DateTimeStyles.AssumeUniversal, out var dt))
            return iso;
        var local = dt.ToLocalTime();
        // Slot 0 is empty so Month 1–12 indexes directly; month 3 gives "марта", the genitive form
        // used after a day number.
        var months = new[] { "", "января", "февраля", "марта", "апреля", "мая", "июня",
            "июля", "августа", "сентября", "октября", "ноября", "декабря" };
        return $"{local.Day} {months[local.Month]} {local.Year}, {local:HH:mm}";
    }
}
