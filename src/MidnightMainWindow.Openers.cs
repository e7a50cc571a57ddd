using System.Windows;

namespace v2rayN.Views;

/// <summary>
/// Openers of the windows nothing else opens: one button each, in the tab they belong to
/// (account tab: account window, notification settings; promo tab: the bonus windows).
/// </summary>
public partial class MidnightMainWindow
{
    private void OnOpenAccountWindow(object sender, RoutedEventArgs e) => ShowOwned(() =>
    {
        var w = new MidnightAccountWindow();
        // Its logout drops the session, closes it and shuts the app down: this window then closes
        // as on the tray's exit, without asking about the tray.
        w.Closed += (_, _) => _userRequestedExit |= !new CabinetApi().IsLoggedIn;
        return w;
    }, "Account");
    private void OnOpenNotificationsSettings(object sender, RoutedEventArgs e) => ShowOwned(() => new NotificationsSettingsWindow(_api), "Notifications");
    private void OnOpenWheel(object sender, RoutedEventArgs e) => ShowOwned(() => new WheelWindow(_api), "Wheel");
    private void OnOpenPromoOffers(object sender, RoutedEventArgs e) => ShowOwned(() => new PromoOffersWindow(_api), "PromoOffers");
    private void OnOpenLoyalty(object sender, RoutedEventArgs e) => ShowOwned(() => new LoyaltyWindow(_api), "Loyalty");
    private void OnOpenContests(object sender, RoutedEventArgs e) => ShowOwned(() => new ContestsWindow(_api), "Contests");
    private void OnOpenSurveys(object sender, RoutedEventArgs e) => ShowOwned(() => new SurveysWindow(_api), "Surveys");
    private void OnOpenPendingGifts(object sender, RoutedEventArgs e) => ShowOwned(() => new PendingGiftsWindow(_api), "PendingGifts");

    private void ShowOwned(Func<Window> create, string name)
    {
        try
        {
            var w = create();
            w.Owner = this;
            w.ShowDialog();
        }
        catch (Exception ex) { Logging.SaveLog("Midnight.Open" + name, ex); }
    }
}
