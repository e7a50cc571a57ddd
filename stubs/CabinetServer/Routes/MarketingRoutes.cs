using System.Security.Cryptography;
using System.Text;

namespace CabinetServer;

/// <summary>Promo codes, personal offers, the active discount, loyalty tiers and the referral programme.</summary>
public static partial class Routes
{
    public static void MapMarketing(this WebApplication app)
    {
        app.MapPost("/api/promo/apply", (CodeRequest req, HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            var code = (req.Code ?? "").Trim();
            lock (s)
            {
                var promo = s.PromoCodes.FirstOrDefault(p => p.Code.Equals(code, StringComparison.OrdinalIgnoreCase));
                if (promo == null) return Refusal(404, "Промокод не найден");
                if (acc.UsedPromos.Any(u => u.Code == promo.Code)) return Refusal(409, "Промокод уже использован");
                if (promo.ValidUntil < DateTime.UtcNow) return Refusal(410, "Срок действия промокода истёк");
                acc.UsedPromos.Add(new UsedPromo(promo.Code, DateTime.UtcNow));
                acc.DiscountPercent = promo.DiscountPercent;
                acc.DiscountSource = $"промокод {promo.Code}";
                return Results.Ok(new { message = promo.Description, discount_percent = promo.DiscountPercent });
            }
        });

        app.MapGet("/api/promo/my", (HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            lock (s)
                return Results.Ok(acc.UsedPromos.OrderByDescending(u => u.UsedAt).Select(u =>
                {
                    var p = s.PromoCodes.First(c => c.Code == u.Code);
                    return new { code = p.Code, title = p.Title, description = p.Description, used_at = u.UsedAt, valid_until = p.ValidUntil };
                }).ToList());
        });

        app.MapGet("/api/promo/discount", (HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            lock (s)
                return Results.Ok(new { is_active = acc.DiscountPercent > 0, discount_percent = acc.DiscountPercent, source = acc.DiscountSource });
        });

        app.MapGet("/api/promo/offers", (HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            lock (s)
                return Results.Ok(s.PromoOffers.Select(o => new
                {
                    o.Id, o.EffectType, o.DiscountPercent, o.NotificationType,
                    is_claimed = acc.ClaimedOffers.Contains(o.Id),
                    is_active = o.ValidUntil > DateTime.UtcNow
                }).ToList());
        });

        app.MapPost("/api/promo/offers/{id:int}/claim", (int id, HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            lock (s)
            {
                var offer = s.PromoOffers.FirstOrDefault(o => o.Id == id);
                if (offer == null) return Refusal(404, "Предложение не найдено");
                if (acc.ClaimedOffers.Contains(id)) return Refusal(409, "Предложение уже активировано");
                if (offer.ValidUntil < DateTime.UtcNow) return Refusal(410, "Срок предложения истёк");
                acc.ClaimedOffers.Add(id);
                if (offer.DiscountPercent is > 0)
                {
                    acc.DiscountPercent = offer.DiscountPercent.Value;
                    acc.DiscountSource = offer.NotificationType;
                }
                return Results.Ok(new { message = "Активировано" });
            }
        });

        app.MapGet("/api/loyalty/tiers", (HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            lock (s)
            {
                var current = s.LoyaltyTiers.Last(t => t.ThresholdRubles <= acc.SpentRubles);
                var next = s.LoyaltyTiers.FirstOrDefault(t => t.ThresholdRubles > acc.SpentRubles);
                return Results.Ok(new
                {
                    current_spent_rubles = acc.SpentRubles,
                    current_tier_name = current.Name,
                    next_tier_name = next?.Name,
                    next_tier_threshold_rubles = next?.ThresholdRubles,
                    tiers = s.LoyaltyTiers.Select(t => new
                    {
                        t.Name, t.ThresholdRubles, t.ServerDiscountPercent, t.TrafficDiscountPercent, t.DeviceDiscountPercent,
                        is_current = t == current,
                        is_achieved = t.ThresholdRubles <= acc.SpentRubles
                    }).ToList()
                });
            }
        });

        app.MapGet("/api/referral", (HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            var code = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(acc.Email.ToLowerInvariant())))[..8];
            lock (s)
            {
                var stats = s.Referrals.GetValueOrDefault(acc.Email) ?? new ReferralStats(0, 0, 0);
                return Results.Ok(new
                {
                    referral_code = code,
                    referral_link = $"{http.Scheme}://{http.Host}/r/{code}",
                    stats.TotalReferrals, stats.TotalEarnedKopeks, stats.PendingKopeks
                });
            }
        });
    }
}
