/*
 * Handles small interactions of the main window: enabling the promo code controls as the user
 * types, opening the device pairing dialog, and showing a short toast message. Named elements are
 * looked up at runtime, and a missing one makes the handler skip that update.
 */
using ReactiveUI;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace v2rayN.Views;

public partial class MidnightMainWindow : Window
{
    #region Промокод

    private void OnPromoTextChanged(object sender, TextChangedEventArgs e)
    {
        var t = prCode?.Text ?? "";
        if (FindName("prHint") is TextBlock h) h.Visibility = t.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Apply needs at least four characters once outer whitespace is trimmed, so "  ab  " hides
        // the hint but keeps the button disabled.
        if (FindName("btnPromoApply") is Button b) b.IsEnabled = t.Trim().Length >= 4;
    }
    #endregion

    #region Мои устройства

    private void OnPairDeviceClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var w = new QrPairWindow(_api) { Owner = this };
            w.ShowDialog();
            // Runs only after the modal dialog closes, so the device list can include a newly
            // paired device.
            LoadDevicesTabAsync();
        }
        catch (Exception ex) { ShowToast("Не удалось открыть привязку: " + ex.Message); }
    }

    /// <summary>
    /// Reuses the top-up navigation, passing null event args.
    /// </summary>
    private void OnBuySlotClick(object sender, RoutedEventArgs e) => OnNavTopup(sender, null);
    #endregion

    #region Toast

    private DispatcherTimer? _toastTimer;

    private void ShowToast(string message)
    {
        try
        {
            if (FindName("toast") is not Border box) return;
            if (FindName("toastText") is not TextBlock t) return;

            t.Text = message;
            box.Visibility = Visibility.Visible;
            box.Opacity = 0;
            box.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));

            // The toast fades in over 180 ms and stays about 2.2 s before fading out; a newer toast
            // cancels the earlier one's timer.
            _toastTimer?.Stop();
            var timer = _toastTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2200) };
            timer.Tick += (_, _) =>
            {
                // Each timer stops itself on its first tick, so the fade-out runs once.
                timer.Stop();
                var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(180));
                fade.Completed += (_, _) => box.Visibility = Visibility.Collapsed;
                box.BeginAnimation(OpacityProperty, fade);
            };
            timer.Start();
        }
        catch { }
    }
    #endregion
}
