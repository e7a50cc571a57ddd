/*
 * Lets the user top up the balance: pick or type an amount in roubles, then click a payment
 * method. When the window loads, LoadAsync fetches the balance and the payment methods. It builds
 * quick-amount buttons from the smallest method minimum and one clickable row per method. Quick
 * buttons and typing (filtered by OnAmountInput) fill txtAmount, and a method row passes its
 * method to PayAsync, which reads that text. Load and payment errors go to lblHint.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using v2rayN.Common;
using ServiceLib.Services.ZalbeLorCabinet;

namespace v2rayN.Views;

/// <summary>
/// Окно пополнения баланса ZalbeLor: сумма, быстрые кнопки и список платёжных методов.
/// </summary>
public partial class TopupWindow : Window
{
    private readonly CabinetApi _api;

    public TopupWindow(CabinetApi api)
    {
        _api = api;
        InitializeComponent();
        DarkTitleBar.RoundCorners(this);
        // Loading starts once the window is shown, and LoadAsync catches its own exceptions so the
        // async lambda does not throw.
        Loaded += async (_, _) => await LoadAsync();
    }

    private void OnCloseClick(object sender, MouseButtonEventArgs e)
        => Close();

    /// <summary>
    /// Resolves a themed brush by resource key. FindResource throws if the key is missing.
    /// </summary>
    private Brush Tok(string key) => (Brush)FindResource(key);

    private async Task LoadAsync()
    {
        try
        {
            var bal = await _api.GetBalanceAsync();
            tvCurrentBalance.Text = $"Текущий баланс: {bal.BalanceRubles:F2} ₽";

            // The method with Id "tribute" is dropped, so it gets no row and does not affect the
            // minimum amount.
            var methods = (await _api.GetPaymentMethodsAsync())
                .Where(m => m.Id != "tribute")
                .ToList();
            // Converts the smallest method minimum from kopeks to roubles and raises it to at
            // least 100. For example, 5000 kopeks gives 50, which becomes 100; 25000 gives 250.
            var minRub = methods.Min(m => m.MinAmountKopeks) / 100;
            if (minRub < 100) minRub = 100;
            // Быстрые суммы, первая — минимальная.
            var amounts = checked(new[] { (int)minRub, (int)minRub * 2, (int)minRub * 3, (int)minRub * 5 });

            quickAmounts.Children.Clear();
            foreach (var amount in amounts.Distinct().Take(4))
            {
                var btn = new Border
                {
                    Margin = new Thickness(4, 0, 4, 0),
                    Height = 36,
                    CornerRadius = new CornerRadius(4),
                    Background = Tok("FdBgRaiseBrush"),
                    BorderBrush = Tok("FdStrokeBrush"),
                    BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand,
                    Child = new TextBlock
                    {
                        Text = $"{amount} ₽",
                        FontSize = 13,
                        Foreground = Tok("FdTextPrimaryBrush"),
                        HorizontalAlignment = HorizontalAlignment.Center,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                };
                // Each foreach iteration has its own amount variable, so each button writes its
                // own sum into the amount box.
                btn.MouseLeftButtonUp += (_, _) => { txtAmount.Text = amount.ToString(); };
                quickAmounts.Children.Add(btn);
            }

            methodsPanel.Children.Clear();
            foreach (var m in methods)
            {
                var textPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                textPanel.Children.Add(new TextBlock
                {
                    Text = m.Name,
                    FontSize = 13,
                    Foreground = Tok("FdTextPrimaryBrush")
                });
                if (!string.IsNullOrWhiteSpace(m.Description))
                    textPanel.Children.Add(new TextBlock
                    {
                        Text = m.Description,
                        Margin = new Thickness(0, 3, 0, 0),
                        FontSize = 12,
                        Foreground = Tok("FdTextTertiaryBrush"),
                        TextTrimming = TextTrimming.CharacterEllipsis
                    });

                var row = new Border
                {
                    Margin = new Thickness(0, 0, 0, 8),
                    Padding = new Thickness(12, 10, 12, 10),
                    CornerRadius = new CornerRadius(6),
                    Background = Tok("FdBgRaiseBrush"),
                    BorderBrush = Tok("FdStrokeBrush"),
                    BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand,
                    Child = textPanel
                };
                // Под курсором — акцентная рамка.
                row.MouseEnter += (_, _) => row.BorderBrush = Tok("FdAccentBrush");
                row.MouseLeave += (_, _) => row.BorderBrush = Tok("FdStrokeBrush");
                // Each row captures its own m, so a click pays with that row's method and the
                // amount currently typed.
                row.MouseLeftButtonUp += async (_, _) => await PayAsync(m);
                methodsPanel.Children.Add(row);
            }
        }
        catch (Exception ex)
        {
            lblHint.Text = "Ошибка загрузки: " + ex.Message;
        }
    }

    private void OnAmountInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Marks the input as handled, which rejects it, unless it is exactly one digit. Letters,
        // signs and separators therefore never reach the box.
        e.Handled = !System.Text.RegularExpressions.Regex.IsMatch(e.Text, "^[0-9]$");
    }

    private async Task PayAsync(PaymentMethod m)
    {
        // Empty, non-numeric or non-positive text asks for an amount and sends nothing.
        if (!int.TryParse(txtAmount.Text, out var amount) || amount <= 0)
        {
            lblHint.Text = "Введите сумму";
            return;
        }
        try
        {
            // Converts roubles to kopeks, so 150 becomes 15000. Amounts above int.MaxValue / 100
            // overflow under checked and are reported by the catch.
            var resp = await _api.CreateTopUpAsync(checked(amount * 100), m.Id, null);
            if (!string.IsNullOrEmpty(resp.PaymentUrl))
            {
                // The window closes only if the payment link was opened; otherwise it stays open
                // with a hint.
                if (ServiceLib.Common.SafeUrl.Open(resp.PaymentUrl))
                    Close();
                else
                    lblHint.Text = "Платёжная ссылка выглядит неверно — напишите в поддержку";
            }
            else
            {
                // A reply without a payment URL still counts as created, so the user is told where
                // to look.
                lblHint.Text = "Платёж создан, проверьте почту/Telegram";
            }
        }
        catch (Exception ex)
        {
            lblHint.Text = "Ошибка: " + ex.Message;
        }
    }
}
