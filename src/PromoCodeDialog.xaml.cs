/*
 * Dialog that sends a trimmed promo code to the cabinet API. It closes with a true dialog result
 * on success. On failure it stays open and shows an error hint, mapped from the HTTP status when
 * the API throws its own exception type, or else taken from the exception message.
 */
using System.Windows;
using System.Windows.Controls;
using ServiceLib.Services.ZalbeLorCabinet;
using v2rayN.Common;

namespace v2rayN.Views;

public partial class PromoCodeDialog : Window
{
    private readonly CabinetApi _api;

    public PromoCodeDialog(CabinetApi api)
    {
        _api = api;
        InitializeComponent();
        DarkTitleBar.Apply(this);

        Loaded += (_, _) => txtCode.Focus();
        txtCode.TextChanged += (_, _) => phCode.Visibility = string.IsNullOrEmpty(txtCode.Text) ? Visibility.Visible : Visibility.Collapsed;
    }

    private async void OnApplyClick(object sender, RoutedEventArgs e)
    {
        var code = (txtCode.Text ?? "").Trim();
        if (string.IsNullOrEmpty(code))
        {
            lblHint.Text = "Введите промокод";
            return;
        }

        // The button stays disabled while the request is pending, so a second click cannot submit
        // the code twice. It is re-enabled only in the failure branches, because success closes
        // the window.
        btnApply.IsEnabled = false;
        try
        {
            await _api.ApplyPromoCodeAsync(code);
            MessageBox.Show(this, "Промокод применён!", "Готово", MessageBoxButton.OK, MessageBoxImage.Information);
            DialogResult = true;
            Close();
        }
        catch (CabinetException ex)
        {
            // For example, a 409 shows the already-used text, while an unmapped 500 shows the
            // generic error text followed by 500.
            lblHint.Text = ex.StatusCode switch
            {
                404 => "Промокод не найден",
                409 => "Уже использован",
                410 => "Истёк",
                _ => $"Ошибка {ex.StatusCode}"
            };
            btnApply.IsEnabled = true;
        }
        catch (Exception ex)
        {
            lblHint.Text = ex.Message;
            btnApply.IsEnabled = true;
        }
    }
}
