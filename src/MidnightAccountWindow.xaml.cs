/*
 * Shows an account dashboard with a greeting, subscription status, balance and device count, and
 * opens the account dialogs as modal windows owned by it. One CabinetApi built in the constructor
 * is handed to the dialogs, and the data loads once the window raises Loaded. Each data request
 * sits in its own try, so a failed call puts a dash in its label without stopping the others.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ServiceLib.Services.ZalbeLorCabinet;
using v2rayN.Common;

namespace v2rayN.Views;

/// <summary>
/// Account dashboard — compact header + tiles that open the account dialogs.
/// </summary>
public partial class MidnightAccountWindow : Window
{
    /// <summary>
    /// Passed to each dialog opened from a tile, so the dialogs work through this one client.
    /// </summary>
    private readonly CabinetApi _api;

    public MidnightAccountWindow()
    {
        InitializeComponent();
        DarkTitleBar.Apply(this);
        _api = new CabinetApi(null);
        Loaded += async (_, _) => await LoadAsync();
    }

    private async Task LoadAsync()
    {
        // Header — greeting from the email's local part
        var email = _api.Email ?? _api.DisplayName ?? "друг";
        var firstName = email.Contains('@') ? email[..email.IndexOf('@')] : email;
        lblHi.Text = $"Привет, {firstName}";

        // Subscription line
        try
        {
            var sub = await _api.GetSubscriptionInfoAsync();
            if (sub.HasSubscription && sub.Subscription != null)
            {
                // A DaysLeft of zero or below counts as expired.
                lblSubLine.Text = sub.Subscription.DaysLeft > 0
                    ? $"{Plural(sub.Subscription.DaysLeft)} до окончания"
                    : "Истекла";
            }
            else
            {
                lblSubLine.Text = "Не активна";
            }
        }
        catch { lblSubLine.Text = "—"; }

        // Quick stats
        try
        {
            var b = await _api.GetBalanceAsync();
            lblBalance.Text = $"Баланс: {b.BalanceRubles:F2} ₽";
        }
        catch { lblBalance.Text = "Баланс: —"; }

        try
        {
            var dev = await _api.GetDevicesAsync();
            var count = dev.Devices?.Count ?? 0;
            var limit = dev.DeviceLimit ?? 0;
            // With 2 devices and a limit of 5 this shows "2 / 5". A missing or zero limit shows "2
            // активн." instead.
            lblDevices.Text = limit > 0 ? $"{count} / {limit}" : $"{count} активн.";
        }
        catch { lblDevices.Text = "—"; }
    }

    /// <summary>
    /// Picks the Russian noun form from the last one and two digits: 1 and 21 give "день", 2 to 4
    /// and 22 give "дня", 5 and 11 to 14 give "дней".
    /// </summary>
    private static string Plural(int n)
    {
        var rem10 = n % 10; var rem100 = n % 100;
        var word = (rem10 == 1 && rem100 != 11) ? "день"
            : (rem10 >= 2 && rem10 <= 4 && (rem100 < 12 || rem100 > 14)) ? "дня" : "дней";
        return $"{n} {word}";
    }

    // ── Tile handlers ───────────────────────────────────────────────────

    private void OnTopup(object sender, RoutedEventArgs e)
        => new TopupWindow(_api) { Owner = this }.ShowDialog();

    private void OnTariffs(object sender, MouseButtonEventArgs e)
        => new TariffsWindow(_api) { Owner = this }.ShowDialog();

    private void OnPromo(object sender, MouseButtonEventArgs e)
        => new PromoCodeDialog(_api) { Owner = this }.ShowDialog();

    private void OnReferral(object sender, MouseButtonEventArgs e)
        => new ReferralWindow(_api) { Owner = this }.ShowDialog();

    private void OnDevices(object sender, MouseButtonEventArgs e)
        => new DevicesWindow(_api) { Owner = this }.ShowDialog();

    private void OnCards(object sender, MouseButtonEventArgs e)
        => new SavedCardsWindow(_api) { Owner = this }.ShowDialog();

    private void OnTransactions(object sender, MouseButtonEventArgs e)
        => new TransactionsWindow(_api) { Owner = this }.ShowDialog();

    private void OnSupport(object sender, MouseButtonEventArgs e)
        => new TicketsWindow(_api) { Owner = this }.ShowDialog();

    private void OnFaq(object sender, MouseButtonEventArgs e)
        => new FaqWindow(_api) { Owner = this }.ShowDialog();

    private void OnLogout(object sender, MouseButtonEventArgs e)
    {
        // Any answer other than Yes leaves the session and window untouched.
        if (MessageBox.Show(this, "Выйти из аккаунта?", "ZalbeLor",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        _api.Logout();
        Close();
        // Ends the whole application, not only this window.
        Application.Current.Shutdown();
    }
}
