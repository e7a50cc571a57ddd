/*
 * Three windows that load data from CabinetApi once they are shown and fill the inherited
 * Container with cards. WheelWindow reads the wheel config, draws one coloured sector per prize,
 * and on a spin asks the server for a result. It then animates the wheel to the server's angle,
 * shows the prize in a message box and rebuilds itself from a fresh config, keeping only the
 * resting angle between builds. PromoOffersWindow lists an active discount and personal offers
 * with claim buttons, and LoyaltyWindow shows total spending and the tier ladder. Any exception
 * while loading is turned into an error text through SetEmpty.
 */
using ServiceLib.Services.ZalbeLorCabinet;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Media;

namespace v2rayN.Views;

/// <summary>
/// Колесо фортуны с реальной анимацией вращения WPF RotateTransform.
/// При спине сервер возвращает rotation_degrees — WPF делает анимацию
/// в течение 4 секунд с CubicEaseOut и остановкой на target angle.
/// </summary>
public class WheelWindow : SimpleListWindow
{
    private readonly CabinetApi _api;
    private Canvas? _wheelCanvas;
    /// <summary>
    /// The transform that the spin animation drives; each BuildAsync replaces it with a new one
    /// centred on the canvas.
    /// </summary>
    private RotateTransform? _rotate;
    private Button? _btnSpin;
    private TextBlock? _tvSubtitle;
    private TextBlock? _tvCost;
    private TextBlock? _tvSpinsLeft;
    /// <summary>
    /// Taken from the config's can_spin on each build; together with _isSpinning it decides whether
    /// the button is enabled.
    /// </summary>
    private bool _canSpin;
    /// <summary>
    /// True from the moment a spin request starts until the animation completes or the request
    /// fails, so repeated clicks are ignored in OnSpinAsync.
    /// </summary>
    private bool _isSpinning;
    /// <summary>
    /// Resting angle of the wheel in degrees. It survives rebuilds because each new RotateTransform
    /// starts from it, and after a spin it is kept in the range 0 to 360.
    /// </summary>
    private double _currentAngle = 0;
    private List<System.Text.Json.JsonElement> _prizes = new();
    /// <summary>
    /// Sent with every spin request and reset to the same value on each build.
    /// </summary>
    private string _paymentType = "subscription_days";

    public WheelWindow(CabinetApi api)
    {
        _api = api;
        SetTitle("Колесо фортуны");
        // The config is loaded only after the window appears; BuildAsync catches its own
        // exceptions, so the async handler does not surface them.
        Loaded += async (_, _) => await BuildAsync();
    }

    private async Task BuildAsync()
    {
        // Clearing first matters because BuildAsync runs again after every spin; without it the
        // cards and prize rows would pile up.
        Container.Children.Clear();
        try
        {
            var config = await _api.GetWheelConfigAsync();
            // A missing is_enabled counts as disabled, so the window shows only the message and no
            // wheel.
            if (!(config.TryGetProperty("is_enabled", out var en) && en.GetBoolean()))
            {
                SetEmpty("Колесо временно недоступно");
                return;
            }

            // A missing or non-array prizes value gives an empty list, and DrawWheel then leaves
            // the canvas blank.
            _prizes = config.TryGetProperty("prizes", out var pp) && pp.ValueKind == System.Text.Json.JsonValueKind.Array
                ? new List<System.Text.Json.JsonElement>(pp.EnumerateArray())
                : new();

            _wheelCanvas = new Canvas { Width = 320, Height = 320, HorizontalAlignment = HorizontalAlignment.Center };
            // The rotation centre (160, 160) is the middle of the 320×320 canvas, so the wheel
            // turns in place rather than about its corner.
            _rotate = new RotateTransform(_currentAngle, 160, 160);
            _wheelCanvas.RenderTransform = _rotate;
            DrawWheel(_wheelCanvas, _prizes, 320);

            // The host is 20 px taller than the wheel, which leaves room for the pointer drawn
            // over the top edge.
            var wheelHost = new Grid { Height = 340, Margin = new Thickness(0, 4, 0, 8) };
            wheelHost.Children.Add(_wheelCanvas);
            // Указатель
            var pointer = new Polygon
            {
                Points = new PointCollection { new Point(0, 0), new Point(20, 0), new Point(10, 20) },
                Fill = new SolidColorBrush(Color.FromRgb(255, 159, 10)),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top
            };
            // Placed at the top centre, the pointer marks the point where DrawWheel begins the
            // first sector, at −90°.
            wheelHost.Children.Add(pointer);
            Container.Children.Add(UiHelpers.Card(wheelHost));

            // Статус/кнопка
            _tvSubtitle = UiHelpers.Subtitle("Крути и выигрывай!");
            _tvCost = UiHelpers.Subtitle("");
            _tvSpinsLeft = UiHelpers.Subtitle("");
            _btnSpin = UiHelpers.PrimaryButton("Крутить", async () =>
            {
                await OnSpinAsync();
            });

            var controls = UiHelpers.Stack(
                UiHelpers.TitleWithEmoji("🎰", "Колесо фортуны", 16, 20),
                _tvSubtitle, _tvCost, _tvSpinsLeft, _btnSpin);
            Container.Children.Add(UiHelpers.Card(controls));

            // Текущие статусы
            int? spinCost = config.TryGetProperty("spin_cost_days", out var sc) && sc.ValueKind == System.Text.Json.JsonValueKind.Number ? sc.GetInt32() : null;
            _paymentType = "subscription_days";
            _tvCost.Text = spinCost is not null ? $"Стоимость: {spinCost} дн. подписки" : "";
            int dailyLimit = config.TryGetProperty("daily_limit", out var dl) && dl.ValueKind == System.Text.Json.JsonValueKind.Number ? dl.GetInt32() : 0;
            int usedToday = config.TryGetProperty("user_spins_today", out var ut) && ut.ValueKind == System.Text.Json.JsonValueKind.Number ? ut.GetInt32() : 0;
            // Missing counters fall back to 0, so an absent config gives "0 / 0".
            _tvSpinsLeft.Text = $"Спинов сегодня: {usedToday} / {dailyLimit}";

            _canSpin = config.TryGetProperty("can_spin", out var cs) && cs.GetBoolean();
            // When this rebuild comes from a finished spin, _isSpinning is already false, so only
            // can_spin decides.
            _btnSpin.IsEnabled = _canSpin && !_isSpinning;
            if (!_canSpin)
                _tvSubtitle.Text = config.TryGetProperty("can_spin_reason", out var reason) && reason.ValueKind == System.Text.Json.JsonValueKind.String
                    ? reason.GetString() ?? "Спин недоступен"
                    : "Спин недоступен";

            // Список призов
            foreach (var prize in _prizes)
            {
                // Prize fields that are missing or null fall back to an empty name and emoji and
                // to the same default colour the wheel uses.
                var name = prize.TryGetProperty("display_name", out var n) ? n.GetString() ?? "" : "";
                var em = prize.TryGetProperty("emoji", out var e) ? e.GetString() ?? "" : "";
                var color = prize.TryGetProperty("color", out var c) ? c.GetString() ?? "#0A84FF" : "#0A84FF";
                Container.Children.Add(BuildPrizeRow(em, name, color));
            }
        }
        catch (Exception ex)
        {
            SetEmpty($"Ошибка: {ex.Message}");
        }
    }

    /// <summary>
    /// Draws n equal sectors clockwise from the top, each filled with its prize colour, then an
    /// emoji near the rim and a centre cap. With no prizes it returns before drawing anything,
    /// including the cap.
    /// </summary>
    private static void DrawWheel(Canvas canvas, List<System.Text.Json.JsonElement> prizes, double size)
    {
        canvas.Children.Clear();
        int n = prizes.Count;
        if (n == 0) return;

        // The radius is 4 px smaller than half the size, which keeps the 2 px sector outline
        // inside the canvas.
        double cx = size / 2, cy = size / 2, r = size / 2 - 4;
        // For example, 8 prizes give 45° sectors, and the first one runs from −90° to −45°.
        double sectorAngle = 360.0 / n;

        for (int i = 0; i < n; i++)
        {
            // WPF's y axis points down, so 0° lies to the right and positive angles turn
            // clockwise; subtracting 90 puts sector 0 at the top, under the pointer.
            double startDeg = i * sectorAngle - 90; // начинаем с верха
            double endDeg = startDeg + sectorAngle;
            var color = prizes[i].TryGetProperty("color", out var c) ? c.GetString() ?? "#0A84FF" : "#0A84FF";
            var colorW = ParseColor(color);

            var sectorPath = new Path
            {
                Fill = new SolidColorBrush(colorW),
                Stroke = new SolidColorBrush(Color.FromRgb(14, 18, 24)),
                StrokeThickness = 2
            };

            var pathFigure = new PathFigure { StartPoint = new Point(cx, cy) };
            var p1 = PolarPoint(cx, cy, r, startDeg);
            var p2 = PolarPoint(cx, cy, r, endDeg);
            pathFigure.Segments.Add(new LineSegment(p1, true));
            // The large-arc flag is needed whenever a sector covers more than half the circle.
            // Otherwise WPF would draw the short arc between the same two points. A single prize
            // covers the whole circle, whose arc starts and ends at one point, so it is an ellipse.
            pathFigure.Segments.Add(new ArcSegment(p2, new Size(r, r), 0, sectorAngle > 180, SweepDirection.Clockwise, true));
            pathFigure.Segments.Add(new LineSegment(new Point(cx, cy), true));
            var geom = new PathGeometry();
            geom.Figures.Add(pathFigure);
            sectorPath.Data = n == 1 ? new EllipseGeometry(new Point(cx, cy), r, r) : geom;

            canvas.Children.Add(sectorPath);

            // Emoji в центре сектора
            var emoji = prizes[i].TryGetProperty("emoji", out var em) ? em.GetString() ?? "" : "";
            if (!string.IsNullOrEmpty(emoji))
            {
                // The emoji sits on the sector's bisector at 65% of the radius; for the first of 8
                // sectors that is −67.5°.
                double midDeg = startDeg + sectorAngle / 2;
                var emPt = PolarPoint(cx, cy, r * 0.65, midDeg);
                // Emojis shrink as sectors narrow: 6 prizes give 32 px, 8 give 26 px and 12 give
                // 22 px; the text fallback uses 6 px less.
                int emSize = n <= 6 ? 32 : n <= 10 ? 26 : 22;
                var emElement = UiHelpers.EmojiImage(emoji, emSize) ?? new TextBlock
                {
                    Text = emoji, FontSize = emSize - 6, FontFamily = UiHelpers.EmojiFont, Foreground = Brushes.White
                };
                // Measuring with unbounded space gives the element a DesiredSize before layout
                // runs, so it can be centred on emPt by subtracting half its width and height.
                emElement.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(emElement, emPt.X - emElement.DesiredSize.Width / 2);
                Canvas.SetTop(emElement, emPt.Y - emElement.DesiredSize.Height / 2);
                canvas.Children.Add(emElement);
            }
        }

        // Центральный круг
        var cap = new Ellipse { Width = 40, Height = 40, Fill = new SolidColorBrush(Color.FromRgb(14, 18, 24)), Stroke = new SolidColorBrush(Color.FromRgb(255, 159, 10)), StrokeThickness = 3 };
        // The 40 px cap is offset by half its size so that its centre lands on the wheel centre.
        Canvas.SetLeft(cap, cx - 20);
        Canvas.SetTop(cap, cy - 20);
        canvas.Children.Add(cap);
    }

    /// <summary>
    /// Converts a polar angle in degrees to canvas coordinates. With y pointing down, −90° gives
    /// (cx, cy − r), the top of the circle.
    /// </summary>
    private static Point PolarPoint(double cx, double cy, double r, double deg)
    {
        double rad = deg * Math.PI / 180.0;
        return new Point(cx + r * Math.Cos(rad), cy + r * Math.Sin(rad));
    }
    /// <summary>
    /// Any string that ColorConverter cannot turn into a Color yields the fallback (10, 132, 255),
    /// which is the same value as the "#0A84FF" default used by the callers.
    /// </summary>
    private static Color ParseColor(string s)
    {
        try { return (Color)ColorConverter.ConvertFromString(s); } catch { return Color.FromRgb(10, 132, 255); }
    }

    /// <summary>
    /// Builds one prize-list card with three columns: a colour stripe, the emoji, and the name in
    /// the remaining star-sized width.
    /// </summary>
    private Border BuildPrizeRow(string emoji, string name, string colorStr)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var stripe = new Border { Width = 5, Height = 28, CornerRadius = new CornerRadius(3), Background = new SolidColorBrush(ParseColor(colorStr)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 12, 0) };
        Grid.SetColumn(stripe, 0);
        grid.Children.Add(stripe);

        // The cast gives both sides of ?? the common type UIElement, so the text fallback can
        // stand in for the image.
        var tvEm = UiHelpers.EmojiImage(emoji, 22) ?? (UIElement)new TextBlock { Text = emoji, FontSize = 18, FontFamily = UiHelpers.EmojiFont, VerticalAlignment = VerticalAlignment.Center };
        // Alignment and spacing are set here so they apply to either the image or the text
        // element.
        if (tvEm is FrameworkElement fe) { fe.VerticalAlignment = VerticalAlignment.Center; fe.Margin = new Thickness(0, 0, 12, 0); }
        Grid.SetColumn(tvEm, 1);
        grid.Children.Add(tvEm);

        var tvName = UiHelpers.Title(name, 14);
        tvName.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(tvName, 2);
        grid.Children.Add(tvName);

        return UiHelpers.Card(grid);
    }

    /// <summary>
    /// Requests a spin, animates the wheel to the angle the server returns, then shows the prize
    /// and rebuilds. On any failure it clears _isSpinning and restores the button from _canSpin.
    /// </summary>
    private async Task OnSpinAsync()
    {
        // The null checks cover a click before BuildAsync has created the controls; the flag
        // checks block a second spin while one is running.
        if (_isSpinning || !_canSpin || _btnSpin == null || _tvSubtitle == null || _rotate == null) return;
        _isSpinning = true;
        _btnSpin.IsEnabled = false;
        _tvSubtitle.Text = "Крутим...";

        try
        {
            var result = await _api.SpinWheelAsync(_paymentType);
            // A response without success: true is reported with its error text, and the wheel does
            // not move.
            if (!(result.TryGetProperty("success", out var suc2) && suc2.GetBoolean()))
            {
                _isSpinning = false;
                _btnSpin.IsEnabled = _canSpin;
                _tvSubtitle.Text = result.TryGetProperty("error", out var err) ? err.GetString() ?? "Не удалось" : "Не удалось";
                return;
            }

            // A missing or non-numeric rotation_degrees gives 0, so the wheel still turns five
            // full times before stopping at 0°.
            double targetRot = result.TryGetProperty("rotation_degrees", out var rot) && rot.ValueKind == System.Text.Json.JsonValueKind.Number ? rot.GetDouble() : 0;
            var prize = result.TryGetProperty("prize_display_name", out var pn) ? pn.GetString() ?? "Приз" : "Приз";
            var emoji = result.TryGetProperty("emoji", out var em) ? em.GetString() ?? "🎁" : "🎁";
            var prizeType = result.TryGetProperty("prize_type", out var pt) ? pt.GetString() ?? "" : "";
            // Prize fields fall back to neutral values: the name "Приз", a gift emoji, an empty
            // type and 0.
            int prizeValue = result.TryGetProperty("prize_value", out var pv) && pv.ValueKind == System.Text.Json.JsonValueKind.Number ? pv.GetInt32() : 0;

            // The wheel always turns forward at least five full turns (1800°) and comes to rest
            // at the server's rotation_degrees, the angle that puts the won sector under the
            // pointer. For example, from a resting angle of 90 with rotation_degrees 45 it
            // animates 90 → 2205 and stops at 2205 mod 360 = 45, whatever the previous angle.
            double target = _currentAngle + 1800 + ((targetRot - _currentAngle) % 360 + 360) % 360; // минимум 5 оборотов
            var anim = new DoubleAnimation
            {
                From = _currentAngle,
                To = target,
                Duration = TimeSpan.FromSeconds(4),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // The button is not re-enabled here; the rebuild sets it from the fresh can_spin
            // value.
            anim.Completed += async (_, _) =>
            {
                // The stored angle is reduced mod 360 so the next spin's From stays small. 2205
                // and 45 show the same angle, so the wheel does not jump visibly when the next
                // animation starts from it.
                _currentAngle = target % 360;
                _isSpinning = false;
                // MessageBox.Show is modal, so the rebuild below starts only after the user closes
                // the result box.
                ShowResult(prize, emoji, prizeType, prizeValue);
                // Rebuilding reloads the config, which refreshes the spins-today count and
                // can_spin. The rebuild clears the container and creates a new canvas and
                // RotateTransform at the stored angle, so the old animation target is dropped.
                await BuildAsync();
            };
            // Starting the animation on the Angle property replaces any animation already running
            // on it, and the spin runs from _currentAngle to the computed target.
            _rotate.BeginAnimation(RotateTransform.AngleProperty, anim);
        }
        catch (CabinetException cex)
        {
            _isSpinning = false;
            _btnSpin.IsEnabled = _canSpin;
            // The status codes 402 and 429 get specific texts; any other CabinetException shows
            // its numeric code.
            _tvSubtitle.Text = cex.StatusCode switch
            {
                402 => "Недостаточно средств",
                429 => "Лимит на сегодня",
                _ => $"Ошибка {cex.StatusCode}"
            };
        }
        catch (Exception ex)
        {
            _isSpinning = false;
            _btnSpin.IsEnabled = _canSpin;
            _tvSubtitle.Text = $"Ошибка: {ex.Message}";
        }
    }

    /// <summary>
    /// Maps the prize type to a text about the value won; an unknown type gives an empty text, and
    /// the box then shows a thank-you line instead.
    /// </summary>
    private void ShowResult(string name, string emoji, string type, int value)
    {
        string valueText = type switch
        {
            "subscription_days" => $"{value} дней подписки",
            "balance_bonus" => $"{MidnightMainWindow.Rub(value)} на баланс",
            "traffic_gb" => $"{value} ГБ трафика",
            "promocode" => "Промокод",
            "referral_boost" => "Реферал-буст активирован",
            "nothing" => "В следующий раз повезёт",
            _ => ""
        };
        // The box title is the prize emoji followed by its display name.
        MessageBox.Show(this, string.IsNullOrEmpty(valueText) ? "Спасибо за участие!" : $"Вы выиграли:\n\n{valueText}", emoji + "  " + name, MessageBoxButton.OK, MessageBoxImage.Information);
    }
}

/// <summary>Персональные акции и предложения.</summary>
public class PromoOffersWindow : SimpleListWindow
{
    /// <summary>
    /// Loads the active discount first and then the offers. Each offer card shows one of three
    /// states: a green "activated" label if claimed, an activate button if unclaimed and active, or
    /// "Истекло" otherwise.
    /// </summary>
    public PromoOffersWindow(CabinetApi api)
    {
        SetTitle("Акции и предложения");
        Loaded += async (_, _) =>
        {
            try
            {
                var active = await api.GetActiveDiscountAsync();
                // The discount card appears only when the discount is active with a percent above
                // zero.
                if (active.IsActive && active.DiscountPercent > 0)
                {
                    Container.Children.Add(UiHelpers.Card(
                        UiHelpers.Stack(
                            UiHelpers.TitleWithEmoji("🎉", $"Активная скидка {active.DiscountPercent}%", 17, 20),
                            UiHelpers.Subtitle($"Источник: {active.Source} — применится при следующей покупке")
                        ), accentColor: Color.FromArgb(0x33, 0x34, 0xC7, 0x59)));
                }

                var offers = await api.GetPromoOffersAsync();
                // The empty message is shown only when there are no offers and no discount card
                // was added above.
                if (offers.Count == 0 && (!active.IsActive || active.DiscountPercent == 0))
                {
                    SetEmpty("Пока нет персональных предложений.");
                    return;
                }

                foreach (var o in offers)
                {
                    // A percent_discount offer without a percent is shown as 0%; unknown effect
                    // types get a generic title.
                    var name = o.EffectType switch
                    {
                        "percent_discount" => $"Скидка {o.DiscountPercent.GetValueOrDefault()}%",
                        "test_access" => "🎁 Тестовый доступ",
                        _ => "Предложение"
                    };
                    Container.Children.Add(UiHelpers.Card(
                        UiHelpers.Stack(
                            UiHelpers.Title(name, 16),
                            UiHelpers.Subtitle(o.NotificationType ?? ""),
                            !o.IsClaimed
                                ? (o.IsActive
                                    ? UiHelpers.PrimaryButton("Активировать", async () =>
                                    {
                                        try
                                        {
                                            // The click handler captures this loop's offer, so
                                            // each button claims its own Id; any error is shown in
                                            // a message box.
                                            await api.ClaimPromoOfferAsync(o.Id);
                                            MessageBox.Show(this, "Активировано");
                                        }
                                        catch (Exception ex)
                                        {
                                            MessageBox.Show(this, ex.Message);
                                        }
                                    })
                                    : UiHelpers.Subtitle("Истекло"))
                                : UiHelpers.Subtitle("✓ Активировано", Color.FromRgb(0x34, 0xC7, 0x59))
                        )));
                }
            }
            catch (Exception ex)
            {
                SetEmpty($"Ошибка: {ex.Message}");
            }
        };
    }
}

/// <summary>Уровни лояльности и скидки по тратам.</summary>
public class LoyaltyWindow : SimpleListWindow
{
    /// <summary>
    /// Shows a spending summary card and then one card per tier. The summary is added before the
    /// tier check, so it stays visible even when no tiers are configured.
    /// </summary>
    public LoyaltyWindow(CabinetApi api)
    {
        SetTitle("Уровни лояльности");
        Loaded += async (_, _) =>
        {
            try
            {
                var info = await api.GetLoyaltyTiersAsync();
                // The remaining amount is the next threshold minus current spending; for example,
                // a 5000 ₽ threshold with 3200 ₽ spent shows 1800 ₽. Without a next tier, the line
                // is empty.
                var summaryStack = UiHelpers.Stack(
                    UiHelpers.Title($"Вы потратили {info.CurrentSpentRubles:F0} ₽", 17),
                    info.CurrentTierName != null
                        ? UiHelpers.Subtitle($"Текущий: {info.CurrentTierName}", Colors.White)
                        : UiHelpers.Subtitle(""),
                    info.NextTierName != null && info.NextTierThresholdRubles.HasValue
                        ? UiHelpers.Subtitle($"До «{info.NextTierName}»: {(info.NextTierThresholdRubles - info.CurrentSpentRubles):F0} ₽")
                        : UiHelpers.Subtitle("")
                );
                Container.Children.Add(UiHelpers.Card(summaryStack,
                    accentColor: Color.FromArgb(0x33, 0x0A, 0x84, 0xFF)));

                if (info.Tiers == null || info.Tiers.Count == 0)
                {
                    SetEmpty("Уровни пока не настроены.");
                    return;
                }

                foreach (var tier in info.Tiers)
                {
                    // Current takes precedence over achieved, so the current tier gets the blue
                    // tint even though it is also achieved.
                    var bg = tier.IsCurrent
                        ? Color.FromArgb(0x33, 0x0A, 0x84, 0xFF)
                        : tier.IsAchieved
                            ? Color.FromArgb(0x33, 0x34, 0xC7, 0x59)
                            : Color.FromRgb(0x16, 0x1B, 0x22);
                    var title = (tier.IsCurrent || tier.IsAchieved ? "✓ " : "") + tier.Name;
                    // Only discounts above zero are listed; for example 10, 0 and 5 give "серверы
                    // −10% · устройства −5%", and all zeros give an empty subtitle.
                    var discounts = string.Join(" · ", new[]
                    {
                        tier.ServerDiscountPercent > 0 ? $"серверы −{tier.ServerDiscountPercent}%" : null,
                        tier.TrafficDiscountPercent > 0 ? $"трафик −{tier.TrafficDiscountPercent}%" : null,
                        tier.DeviceDiscountPercent > 0 ? $"устройства −{tier.DeviceDiscountPercent}%" : null
                    }.Where(s => s != null));

                    Container.Children.Add(UiHelpers.Card(
                        UiHelpers.Stack(
                            UiHelpers.Title(title, 15),
                            UiHelpers.Subtitle($"Порог: {tier.ThresholdRubles:F0} ₽"),
                            UiHelpers.Subtitle(discounts)
                        ), accentColor: bg));
                }
            }
            catch (Exception ex)
            {
                SetEmpty($"Ошибка: {ex.Message}");
            }
        };
    }
}
