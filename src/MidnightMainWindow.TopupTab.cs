/*
 * Builds and drives the code-behind widgets for several tabs of the main window: device cards with
 * rename and unbind, promo-code entry, top-up amount chips and payment-method rows, the autopay
 * card, and a helper that keeps the window inside the screen's work area. Device, promo,
 * payment-method and autopay data come from `_api` and are turned into WPF elements in code, and
 * theme brushes are looked up through `Tok`. The top-up selection lives in `tpAmount.Text` and
 * `_topupMethodId`, and each chip or row records its value in `Tag` so the highlight methods can
 * find the selected one again. The autopay flow shares `_autopayActive` and
 * `_autopayConsentVersion` between loading the card, the consent checkbox, the action button and
 * the status poll.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ServiceLib.Common;
using ServiceLib.Services.ZalbeLorCabinet;

namespace v2rayN.Views;

public partial class MidnightMainWindow
{
    #region devices

    /// <summary>карточка устройства: имя, платформа, последняя активность, отвязка.</summary>
    private Border BuildDeviceCard(DeviceInfo d)
    {
        // The card holds a three-column grid: a fixed-width platform icon, a name and details
        // column that takes the remaining width, and a fixed-width unbind button.
        var card = new Border
        {
            Background = Tok("FdBgCardBrush"),
            BorderBrush = Tok("FdStrokeBrush"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 0, 0, 8)
        };
        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // The platform is matched case-insensitively, so "Android" and "ANDROID" both pick the
        // phone icon. A null or unknown platform falls back to the globe icon.
        var platKey = (d.Platform ?? "").ToLowerInvariant() switch
        {
            "android" or "ios" => "IcPhone",
            "windows" or "macos" or "linux" or "darwin" => "IcDesktop",
            "androidtv" or "tvos" => "IcTv",
            _ => "IcGlobe"
        };
        var icon = new System.Windows.Shapes.Path
        {
            Data = (Geometry)FindResource(platKey),
            Stroke = Tok("FdTextSecondaryBrush"),
            StrokeThickness = 1.6,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Fill = System.Windows.Media.Brushes.Transparent,
            Width = 20,
            Height = 20,
            Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(icon, 0);

        var info = new StackPanel { Margin = new Thickness(14, 0, 14, 0), VerticalAlignment = VerticalAlignment.Center };
        var nameBlock = new TextBlock
        {
            // Нажатие на имя — переименование
            Text = d.DeviceModel ?? d.Hwid,
            Foreground = Tok("FdTextPrimaryBrush"),
            FontSize = 13,
            FontWeight = FontWeights.Medium,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Cursor = Cursors.Hand,
            ToolTip = "Нажмите, чтобы переименовать"
        };
        // The text block is passed along with the device, so the rename handler receives the
        // element that was clicked.
        nameBlock.MouseLeftButtonUp += async (_, _) => await RenameDeviceAsync(d, nameBlock);
        info.Children.Add(nameBlock);
        // Without a last-seen value the suffix is empty, so the line shows only the platform, for
        // example "WINDOWS" rather than "WINDOWS · 05.03.2024".
        var when = d.LastSeenAt is { } ls ? $" · {ls:dd.MM.yyyy}" : "";
        info.Children.Add(new TextBlock
        {
            Text = (d.Platform ?? "—").ToUpperInvariant() + when,
            Foreground = Tok("FdTextTertiaryBrush"),
            FontFamily = (System.Windows.Media.FontFamily)FindResource("FdMono"),
            FontSize = 10,
            Margin = new Thickness(0, 3, 0, 0)
        });
        Grid.SetColumn(info, 1);

        var trashIcon = new System.Windows.Shapes.Path
        {
            Data = (Geometry)FindResource("IcTrash"),
            Stroke = Tok("FdErrorBrush"),
            StrokeThickness = 1.5,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Fill = System.Windows.Media.Brushes.Transparent,
            Width = 16,
            Height = 16,
            Stretch = Stretch.Uniform
        };
        // Отвязка: слот освобождается сразу
        var unbind = new Border
        {
            Child = trashIcon,
            Width = 32,
            Height = 32,
            CornerRadius = new CornerRadius(4),
            Background = Tok("FdErrorWashBrush"),
            BorderBrush = Tok("FdErrorLineBrush"),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = "Отвязать устройство"
        };
        unbind.MouseLeftButtonUp += async (_, _) =>
        {
            var name = d.DeviceModel ?? d.Hwid;
            var answer = MessageBox.Show(this,
                $"Отвязать «{name}»? Слот освободится сразу.",
                "ZalbeLor", MessageBoxButton.YesNo, MessageBoxImage.Question);
            // Any answer other than Yes, including closing the dialog, leaves the device bound.
            if (answer != MessageBoxResult.Yes) return;
            try
            {
                // After a successful delete the device list is rebuilt from the server. On failure
                // the error is logged and shown, and the card stays as it is.
                await _api.DeleteDeviceAsync(d.Hwid);
                await LoadDevicesTabAsync();
            }
            catch (Exception ex)
            {
                Logging.SaveLog("Midnight.DeleteDevice", ex);
                ShowToast("Не удалось отвязать устройство: " + ex.Message);
            }
        };
        Grid.SetColumn(unbind, 2);

        row.Children.Add(icon);
        row.Children.Add(info);
        row.Children.Add(unbind);
        card.Child = row;
        return card;
    }

    #endregion

    #region account tab — промокоды

    /// <summary>применяет промокод и обновляет аккаунт.</summary>
    private async void OnPromoApply(object sender, RoutedEventArgs e)
    {
        // A null text is treated as empty, and surrounding spaces are trimmed off, so a code made
        // only of spaces gets the "enter a code" message.
        var code = (prCode.Text ?? "").Trim();
        if (string.IsNullOrEmpty(code))
        {
            prError.Text = "Введите промокод";
            return;
        }
        prError.Text = "";
        try
        {
            await _api.ApplyPromoCodeAsync(code);
            prError.Foreground = (Brush)FindResource("FdOkBrush");
            prError.Text = "Промокод применён";
            prCode.Text = "";
            // The account refresh is started but not awaited, so the success message shows
            // straight away and any later refresh failure does not reach this handler.
            _ = RefreshAccountAsync();
        }
        catch (CabinetException ex)
        {
            prError.Foreground = new SolidColorBrush(Color.FromRgb(0xEF, 0x53, 0x50));
            // Server status codes map to messages: 404 means not found, 409 means already used,
            // and 410 means expired. Any other status shows the raw code, for example "Ошибка
            // 500".
            prError.Text = ex.StatusCode switch
            {
                404 => "Промокод не найден",
                409 => "Уже использован",
                410 => "Истёк",
                _ => $"Ошибка {ex.StatusCode}"
            };
        }
        catch (Exception ex)
        {
            prError.Foreground = new SolidColorBrush(Color.FromRgb(0xEF, 0x53, 0x50));
            prError.Text = ex.Message;
        }
    }

    #endregion

    #region topup tab — суммы, платёжные методы

    /// <summary>кнопка суммы: сумма из Tag идёт в поле ввода.</summary>
    private void OnPickAmt(object sender, RoutedEventArgs e)
    {
        // Only a Button whose Tag is a string is handled. The string is copied into the amount
        // field as it is, with no parsing.
        if (sender is Button { Tag: string amount })
            tpAmount.Text = amount;
    }

    /// <summary>Открывает окно пополнения.</summary>
    private void OnTopupGo(object sender, RoutedEventArgs e)
    {
        try
        {
            var win = new TopupWindow(_api) { Owner = this };
            // The trimmed amount from the tab is copied into the dialog's amount field. Any
            // exception, including one raised while the dialog is showing, is swallowed by the
            // empty catch.
            win.txtAmount.Text = tpAmount.Text.Trim();
            win.ShowDialog();
        }
        catch
        {
            // Сбой окна пополнения не должен валить панель.
        }
    }

    /// <summary>
    /// Вкладка оплаты: карточка автопродления, чипы сумм и доступные методы оплаты.
    /// </summary>
    private async Task LoadTopupTabAsync()
    {
        // The autopay card loads in parallel and is not awaited, so a slow or failing autopay
        // request does not hold up the amounts and methods. That method catches its own errors.
        _ = LoadAutopayCardAsync();
        try
        {
            // The chips are built only on the first load. After that the existing chips and the
            // current selection are kept, and the chip tagged 500 is highlighted by default if
            // there is one.
            if (tpAmounts.Children.Count == 0)
            {
                foreach (var amount in TopupAmounts)
                    tpAmounts.Children.Add(BuildAmountChip(amount));
                HighlightAmountChip(500);
            }
            // Once any method rows exist, the tab is not reloaded. If the server returned no
            // usable methods, or the request threw, the next call fetches them again.
            if (tpMethods.Children.Count > 0) return;

            var methods = (await _api.GetPaymentMethodsAsync())
                .Where(m => m.IsAvailable && !string.Equals(m.Id, "tribute", StringComparison.OrdinalIgnoreCase))
                .ToList();
            tpMethods.Children.Clear();
            foreach (var m in methods)
                tpMethods.Children.Add(BuildPaymentMethodRow(m));
            if (methods.Count > 0)
            {
                // The first method that passes the filter becomes the default selection, so
                // `_topupMethodId` is set whenever at least one row is shown.
                _topupMethodId = methods[0].Id;
                HighlightPaymentMethod(_topupMethodId);
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Midnight.LoadTopupTab", ex);
        }
    }

    #endregion

    #region windowing — окно помещается в экран

    /// <summary>
    /// Окно не должно вылезать за рабочую область экрана: минимум, размер и
    /// положение подгоняются под рабочую область.
    /// </summary>
    private void FitToWorkArea()
    {
        try
        {
            var wa = SystemParameters.WorkArea;
            if (wa.Width <= 0 || wa.Height <= 0) return;

            // Потолок — рабочая область экрана с небольшим запасом.
            var maxW = Math.Max(400, wa.Width - 24);
            var maxH = Math.Max(320, wa.Height - 24);
            // The minimums are lowered first because WPF lets MinWidth and MinHeight win over
            // Width and Height, so a larger minimum would cancel the size cap below.
            if (MinWidth > maxW) MinWidth = maxW;
            if (MinHeight > maxH) MinHeight = maxH;

            // Размер и положение подгоняются только в обычном состоянии окна.
            if (WindowState != WindowState.Normal) return;
            if (Width > maxW) Width = maxW;
            if (Height > maxH) Height = maxH;
            // Окно не влезло полностью — вернуть в рабочую область.
            if (double.IsNaN(Left) || Left < wa.Left || Left + Width > wa.Right)
                Left = Math.Max(wa.Left, wa.Left + (wa.Width - Width) / 2);
            if (double.IsNaN(Top) || Top < wa.Top || Top + Height > wa.Bottom)
                Top = Math.Max(wa.Top, wa.Top + (wa.Height - Height) / 2);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Midnight.FitToWorkArea", ex);
        }
    }

    #endregion

    #region autopay tab — автопродление

    /// <summary>Копейки в рубли: без дробной части, если она нулевая.</summary>
    internal static string Rub(long kopeks) =>
        kopeks % 100 == 0 ? $"{kopeks / 100} ₽" : $"{(kopeks / 100m):0.00} ₽";

    /// <summary>
    /// Карточка автопродления в кошельке. Состояние — на сервере: если
    /// автопродление подключено — показывает сумму и дату ближайшего списания
    /// и даёт отключить, иначе — условия и подключение после согласия.
    /// </summary>
    private async Task LoadAutopayCardAsync()
    {
        try
        {
            var st = await _api.GetAutopayStatusAsync();
            // Both flags count only when the JSON value is literally true. A missing key or a
            // string "true" counts as false.
            var available = st.TryGetProperty("available", out var a) && a.ValueKind == JsonValueKind.True;
            _autopayActive = st.TryGetProperty("active", out var ac) && ac.ValueKind == JsonValueKind.True;

            if (!available && !_autopayActive)
            {
                apCard.Visibility = Visibility.Collapsed; // автопродление недоступно
                return;
            }

            // Missing amounts default to 0. A value of the wrong JSON type makes GetInt64 or
            // GetDouble throw, and the catch then hides the card.
            var baseK = st.TryGetProperty("base_amount_kopeks", out var b) ? b.GetInt64() : 0L;
            var chargeK = st.TryGetProperty("charge_amount_kopeks", out var c) ? c.GetInt64() : 0L;
            // The commission is rounded to a whole percent with Math.Round's default to-even rule,
            // so 2.5 shows as 2 and 3.5 shows as 4.
            var pct = st.TryGetProperty("commission_pct", out var p) ? (int)Math.Round(p.GetDouble()) : 0;
            // The consent version is kept so the enable call can send back the version the user
            // was shown. It is null when the server sends none.
            _autopayConsentVersion = st.TryGetProperty("consent_version", out var cv) ? cv.GetString() : null;

            apCard.Visibility = Visibility.Visible;

            if (_autopayActive)
            {
                apTitle.Text = "Автопродление подключено";
                var next = st.TryGetProperty("next_charge_at", out var n) && n.ValueKind == JsonValueKind.String
                    ? n.GetString() : null;
                apAmount.Text = $"Списывается {Rub(chargeK)} в месяц";
                apTerms.Text = string.IsNullOrEmpty(next)
                    ? "Подписка продлевается сама."
                    : $"Следующее списание: {next[..Math.Min(10, next.Length)]}.";
                apConsent.Visibility = Visibility.Collapsed;
                apAction.Content = "Отключить автопродление";
                apAction.IsEnabled = true;
                apHint.Text = "После отключения подписка работает до конца оплаченного периода.";
            }
            else
            {
                apTitle.Text = "Подписка будет продлеваться сама, раз в месяц — не придётся вспоминать про оплату";
                apAmount.Text = $"Списание раз в месяц: {Rub(chargeK)}";
                apTerms.Text =
                    $"Из них {Rub(baseK)} — стоимость подписки, {Rub(chargeK - baseK)} — комиссия платёжной " +
                    $"системы ({pct}%), которую удерживает она, а не сервис; цена подписки не изменилась.\n" +
                    "Автопродление действует только на эту подписку. Отключить можно в любой момент — " +
                    "подписка доработает до конца оплаченного периода. Возврат уже списанных средств не производится.";
                apConsent.Visibility = Visibility.Visible;
                // The consent box is cleared on every reload in this state, so the button needs a
                // fresh tick after each refresh.
                apConsent.IsChecked = false;
                apAction.Content = "Подключить автопродление";
                apAction.IsEnabled = false; // кнопка включается только с согласием
                apHint.Text = "Откроется подтверждение привязки в приложении банка. Деньги на этом шаге не списываются.";
            }
        }
        catch (Exception ex)
        {
            apCard.Visibility = Visibility.Collapsed;
            Logging.SaveLog("Midnight.LoadAutopayCard", ex);
        }
    }

    private void OnAutopayConsentChanged(object sender, RoutedEventArgs e)
    {
        // When autopay is active the button means "disable" and the consent box is hidden, so the
        // checkbox must not change whether the button is enabled.
        if (!_autopayActive) apAction.IsEnabled = apConsent.IsChecked == true;
    }

    /// <summary>
    /// Отключает автопродление или открывает страницу подтверждения привязки,
    /// полученную с сервера, и затем опрашивает статус.
    /// </summary>
    private async void OnAutopayAction(object sender, RoutedEventArgs e)
    {
        // The button is disabled before any request to block repeated clicks. Each path below
        // either re-enables it or leaves that to the reload or the poll.
        apAction.IsEnabled = false;
        try
        {
            if (_autopayActive)
            {
                await _api.DisableAutopayAsync();
                ShowToast("Автопродление отключено");
                // The reload puts the card in its inactive state with consent unchecked and the
                // button disabled, or hides the card if autopay is no longer available.
                await LoadAutopayCardAsync();
                return;
            }

            var link = await _api.EnableAutopayAsync(_autopayConsentVersion);
            var url = link.TryGetProperty("redirect_url", out var r) ? r.GetString() : null;
            if (string.IsNullOrWhiteSpace(url))
            {
                ShowToast("Платёжная система не ответила, попробуйте позже");
                apAction.IsEnabled = true;
                return;
            }
            SafeUrl.Open(url);
            apHint.Text = "Подтвердите привязку в приложении банка — на это есть 30 минут.";
            // Polling is started without awaiting it, and the button stays disabled until the poll
            // finds activation or gives up.
            _ = WaitForAutopayActivationAsync();
        }
        catch (Exception ex)
        {
            ShowToast("Не удалось: " + ex.Message);
            apAction.IsEnabled = true;
            Logging.SaveLog("Midnight.AutopayAction", ex);
        }
    }

    private async Task WaitForAutopayActivationAsync()
    {
        // Опрос статуса: 20 попыток раз в 6 секунд
        for (var i = 0; i < 20; i++)
        {
            await Task.Delay(TimeSpan.FromSeconds(6));
            try
            {
                var st = await _api.GetAutopayStatusAsync();
                if (st.TryGetProperty("active", out var a) && a.ValueKind == JsonValueKind.True)
                {
                    // On activation the card is rebuilt on the UI thread, which also refreshes
                    // `_autopayActive`, and then the toast is shown.
                    await Dispatcher.InvokeAsync(async () =>
                    {
                        await LoadAutopayCardAsync();
                        ShowToast("Автопродление подключено");
                    });
                    return;
                }
            }
            catch { }
        }
        // After the last check the button is re-enabled only if autopay is still inactive and
        // consent is ticked, the same rule the checkbox handler uses.
        await Dispatcher.InvokeAsync(() =>
        {
            if (!_autopayActive) apAction.IsEnabled = apConsent.IsChecked == true;
        });
    }

    /// <summary>чип выбора суммы: сумма идёт в поле ввода.</summary>
    private Border BuildAmountChip(int amount)
    {
        var chip = new Border
        {
            Height = 36,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(18, 0, 18, 0),
            Margin = new Thickness(0, 0, 8, 0),
            Background = Tok("FdBgRaiseBrush"),
            BorderBrush = Tok("FdStrokeBrush"),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            Tag = amount
        };
        chip.Child = new TextBlock { Text = $"{amount} ₽", VerticalAlignment = VerticalAlignment.Center, FontSize = 13, Foreground = Tok("FdTextPrimaryBrush") };
        chip.MouseLeftButtonUp += (_, _) =>
        {
            tpAmount.Text = amount.ToString();
            HighlightAmountChip(amount);
        };
        return chip;
    }

    private void HighlightAmountChip(int amount)
    {
        foreach (Border bd in tpAmounts.Children.OfType<Border>())
        {
            // Tag is unboxed as an int, and a chip with no Tag counts as 0.
            var on = (int)(bd.Tag ?? 0) == amount;
            bd.Background = on ? Tok("FdAccentWashBrush") : Tok("FdBgRaiseBrush");
            bd.BorderBrush = on ? Tok("FdAccentBrush") : Tok("FdStrokeBrush");
            if (bd.Child is TextBlock tb)
                tb.Foreground = on ? Tok("FdAccentBrush") : Tok("FdTextPrimaryBrush");
        }
    }

    /// <summary>строка метода оплаты — кликабельная, выбор запоминается.</summary>
    private Border BuildPaymentMethodRow(PaymentMethod m)
    {
        var row = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(0, 0, 0, 8),
            Background = Tok("FdBgRaiseBrush"),
            BorderBrush = Tok("FdStrokeBrush"),
            BorderThickness = new Thickness(1),
            Cursor = Cursors.Hand,
            Tag = m.Id
        };
        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // This round border with a hidden dot acts as the selection indicator. It is added to the
        // grid before the info panel, and HighlightPaymentMethod finds it as the grid's first
        // Border child.
        var rb = new Border
        {
            Width = 16,
            Height = 16,
            CornerRadius = new CornerRadius(8),
            BorderBrush = Tok("FdStrokeBrush"),
            BorderThickness = new Thickness(1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new System.Windows.Shapes.Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = Tok("FdAccentBrush"),
                Visibility = Visibility.Collapsed
            }
        };
        Grid.SetColumn(rb, 0);

        var info = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(new TextBlock { Text = m.Name, FontSize = 13, Foreground = Tok("FdTextPrimaryBrush") });
        if (!string.IsNullOrWhiteSpace(m.Description))
        {
            info.Children.Add(new TextBlock
            {
                Text = m.Description,
                Margin = new Thickness(0, 3, 0, 0),
                FontSize = 12,
                Foreground = Tok("FdTextTertiaryBrush"),
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        }
        Grid.SetColumn(info, 1);

        g.Children.Add(rb);
        g.Children.Add(info);
        row.Child = g;
        row.MouseLeftButtonUp += (_, _) =>
        {
            _topupMethodId = m.Id;
            HighlightPaymentMethod(m.Id);
        };
        return row;
    }

    private void HighlightPaymentMethod(string id)
    {
        foreach (Border bd in tpMethods.Children.OfType<Border>())
        {
            // The id match is an exact, case-sensitive string comparison, and all other rows are
            // switched back to the unselected look.
            var on = (string)bd.Tag == id;
            bd.BorderBrush = on ? Tok("FdAccentBrush") : Tok("FdStrokeBrush");
            bd.Background = on ? Tok("FdAccentWashBrush") : Tok("FdBgRaiseBrush");
            // Индикатор выбора в строке — внутренний Border с Ellipse внутри
            if (bd.Child is Grid gr)
            {
                var rb = gr.Children.OfType<Border>().FirstOrDefault();
                if (rb?.Child is System.Windows.Shapes.Ellipse el)
                {
                    el.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
                    rb.BorderBrush = on ? Tok("FdAccentBrush") : Tok("FdStrokeBrush");
                }
            }
        }
    }

    #endregion

}
