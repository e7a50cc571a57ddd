namespace CabinetServer;

/// <summary>Billing routes of the stand-in. It answers unpaid: a top-up returns a payment link that nothing pays,
/// a purchase answers 402 unless the balance (credited only by the control route) covers it.</summary>
public static partial class Routes
{
    public record TopUpRequest(long AmountKopeks, string PaymentMethod, string? ReturnUrl);

    public record AutopayEnableRequest(string? ConsentVersion);

    public record TariffPurchaseRequest(int TariffId, int PeriodDays);

    private static long Kopeks(decimal rubles) => (long)Math.Round(rubles * 100);

    /// <summary>A tariff price less the account's active discount (a promo code or a claimed offer).</summary>
    private static decimal Discounted(decimal rubles, Account acc) => Math.Round(rubles * (100 - acc.DiscountPercent) / 100m, 2);

    public static void MapBilling(this WebApplication app)
    {
        app.Services.GetRequiredService<State>().SeedBilling();

        app.MapGet("/subscription", (HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            if (acc.SubscriptionUntil is not { } until) return Results.Ok(new { HasSubscription = false });
            var days = Math.Max(0, (int)Math.Ceiling((until - DateTime.UtcNow).TotalDays));
            return Results.Ok(new
            {
                HasSubscription = true,
                Subscription = new { DaysLeft = days, IsTrial = false, IsExpired = until <= DateTime.UtcNow, TrafficLimitGb = 0, ExpiresAt = until }
            });
        });

        app.MapGet("/billing/balance", (HttpRequest http, State s) =>
            s.Authorize(http) is { } acc
                ? Results.Ok(new { BalanceRubles = acc.Balance, BalanceKopeks = Kopeks(acc.Balance) })
                : Results.Unauthorized());

        app.MapGet("/billing/payment-methods", (HttpRequest http, State s) =>
            s.Authorize(http) == null ? Results.Unauthorized() : Results.Ok(State.PaymentMethods));

        app.MapPost("/billing/topup", (TopUpRequest req, HttpRequest http, State s) =>
        {
            if (s.Authorize(http) == null) return Results.Unauthorized();
            var m = Array.Find(State.PaymentMethods, x => x.Id == req.PaymentMethod && x.IsAvailable);
            if (m == null) return Refusal(422, "Способ оплаты недоступен");
            if (req.AmountKopeks < m.MinAmountKopeks)
                return Refusal(422, $"Минимальная сумма — {m.MinAmountKopeks / 100} ₽");
            var id = Guid.NewGuid().ToString("N");
            return Results.Ok(new { PaymentId = id, PaymentUrl = $"{http.Scheme}://{http.Host}/pay/{id}", req.AmountKopeks });
        });

        app.MapGet("/billing/autopay", (HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            return Results.Ok(new
            {
                Available = true,
                Active = acc.AutopayActive,
                BaseAmountKopeks = State.AutopayBaseKopeks,
                ChargeAmountKopeks = (long)Math.Round(State.AutopayBaseKopeks * (1 + State.AutopayCommissionPct / 100)),
                CommissionPct = State.AutopayCommissionPct,
                ConsentVersion = State.AutopayConsentVersion,
                NextChargeAt = acc.AutopayActive ? (acc.SubscriptionUntil ?? DateTime.UtcNow).ToString("O") : null
            });
        });

        app.MapPost("/billing/autopay/enable", (AutopayEnableRequest req, HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            if (req.ConsentVersion != State.AutopayConsentVersion)
                return Refusal(422, "Примите действующие условия автопродления");
            lock (s) acc.AutopayPending = true;
            return Results.Ok(new { RedirectUrl = $"{http.Scheme}://{http.Host}/autopay/bind/{Guid.NewGuid():N}" });
        });

        app.MapPost("/billing/autopay/disable", (HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            lock (s) acc.AutopayActive = acc.AutopayPending = false;
            return Results.Ok(new { Active = false });
        });

        app.MapGet("/billing/transactions", (int? page, int? size, HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            int p = Math.Max(1, page ?? 1), n = Math.Clamp(size ?? 50, 1, 100);
            lock (s)
            {
                var items = acc.Transactions.AsEnumerable().Reverse().Skip((p - 1) * n).Take(n).ToList();
                return Results.Ok(new { Items = items, Total = acc.Transactions.Count, Page = p, Size = n });
            }
        });

        app.MapGet("/billing/purchase-options", (HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            lock (s)
                return Results.Ok(new
                {
                    Tariffs = State.Tariffs.Select(t => t with
                    {
                        Periods = t.Periods.Select(p => p with { PriceRubles = Discounted(p.PriceRubles, acc) }).ToArray()
                    }).ToList()
                });
        });

        app.MapPost("/billing/purchase", (TariffPurchaseRequest req, HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            var tariff = Array.Find(State.Tariffs, t => t.Id == req.TariffId);
            var period = tariff == null ? null : Array.Find(tariff.Periods, p => p.Days == req.PeriodDays);
            if (period == null) return Refusal(404, "Тариф не найден");
            lock (s)
            {
                var price = Discounted(period.PriceRubles, acc);
                if (acc.Balance < price) return Refusal(402, "Недостаточно средств");
                acc.Balance -= price;
                acc.DiscountPercent = 0;
                acc.DiscountSource = null;
                var from = acc.SubscriptionUntil is { } u && u > DateTime.UtcNow ? u : DateTime.UtcNow;
                acc.SubscriptionUntil = from.AddDays(period.Days);
                s.AddTransaction(acc, "subscription_payment", -Kopeks(price), $"{tariff!.Name}, {period.Label}");
                return Results.Ok(new { BalanceRubles = acc.Balance, ExpiresAt = acc.SubscriptionUntil });
            }
        });

        app.MapGet("/billing/cards", (HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            lock (s) return Results.Ok(new { Cards = acc.Cards.ToList() });
        });

        app.MapDelete("/billing/cards/{id:int}", (int id, HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            lock (s)
                return acc.Cards.RemoveAll(c => c.Id == id) > 0 ? Results.Ok(new { }) : Refusal(404, "Карта не найдена");
        });
    }
}
