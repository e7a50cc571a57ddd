/*
 * Fills the account tab from the cabinet API: subscription days and plan, the bound login email
 * and Telegram name, the expired-subscription card, the balance and the active device count. The
 * subscription call runs first and its failure skips every update, while the balance and device
 * calls each have their own try so a failure there leaves the fields filled before them in place.
 */
using System;
using System.Net.Http;
using System.Reactive.Concurrency;
using System.Net.Security;
using System.Security.Authentication;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ServiceLib.Common;
using ServiceLib.Manager;
using ServiceLib.Services.FastConnectCabinet;
using ServiceLib.Services.FastConnectCabinet.Client;
using ServiceLib.Services.FastConnectCabinet.Client.Billing;
using ServiceLib.Services.FastConnectCabinet.Client.Marketing;
using ServiceLib.Services.FastConnectCabinet.Client.Notifications;
using ServiceLib.Services.FastConnectCabinet.Client.Telegram;

namespace v2rayN.Views;

public partial class MidnightMainWindow
{
    private async Task LoadAccountTabAsync()

    {
        try
        {
            var info = await _api.GetSubscriptionInfoAsync();
            // A null response or subscription gives 0 days, which shows the expired text; any
            // value above 9999 is treated as unlimited, and 30 shows as 30 followed by
            // DayWord(30).
            var days = info?.Subscription?.DaysLeft ?? 0;
            acSubDays.Text = days > 9999 ? "Безлимит" : days > 0 ? $"{days} {DayWord(days)}" : "Истекла";

            acEmail.Text = string.IsNullOrWhiteSpace(_api.Email) ? "не указана" : _api.Email;
            var sub = info?.Subscription;
            // A positive TrafficLimitGb, say 100, is shown as the plan's limit; zero or less
            // counts as unlimited unless the subscription is a trial.
            acPlan.Text = sub == null ? "нет подписки" : (sub.IsTrial ? "Пробный период" : (sub.TrafficLimitGb > 0 ? $"{sub.TrafficLimitGb} ГБ" : "Безлимитный"));

            var display = _api.DisplayName;
            acLoginEmail.Text = string.IsNullOrWhiteSpace(_api.Email) ? "—" : _api.Email;
            acLoginEmailState.Text = string.IsNullOrWhiteSpace(_api.Email) ? "не привязан" : "привязан";
            acLoginEmailState.Foreground = string.IsNullOrWhiteSpace(_api.Email) ? Tok("FdTextTertiaryBrush") : Tok("FdOkBrush");
            // A Telegram link is inferred only when the display name is non-blank, is not the
            // default placeholder name and differs from the email.
            var hasTg = !string.IsNullOrWhiteSpace(display) && display != "Пользователь" && display != _api.Email;
            acLoginTg.Text = hasTg ? display : "—";
            acLoginTgState.Text = hasTg ? "привязан" : "не привязан";
            acLoginTgState.Foreground = hasTg ? Tok("FdOkBrush") : Tok("FdTextTertiaryBrush");

            acExpiredCard.Visibility = (sub == null || sub.IsExpired) ? Visibility.Visible : Visibility.Collapsed;

            try
            {
                var b = await _api.GetBalanceAsync();
                acBalance.Text = $"{b.BalanceRubles:0.00} ₽";
            }
            catch
            {
                // On failure the balance shows a dash in place of the amount, so no stale figure
                // is left from an earlier load.
                acBalance.Text = "— ₽";
            }

            try
            {
                var d = await _api.GetDevicesAsync();
                // If the device call fails or returns no list, the count label keeps whatever text
                // it had before.
                if (d?.Devices != null)
                {
                    acDevicesCount.Text = $"{d.Devices.Count} активных";
                }
            }
            catch
            {
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Midnight.LoadAccountTab", ex);
        }
    }

}
