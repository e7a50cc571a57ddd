namespace CabinetServer;

public record PromoCode(string Code, string Title, string Description, int DiscountPercent, DateTime ValidUntil);

public record UsedPromo(string Code, DateTime UsedAt);

public record PromoOfferInfo(int Id, string EffectType, int? DiscountPercent, string NotificationType, DateTime ValidUntil);

public record LoyaltyTierInfo(string Name, decimal ThresholdRubles, int ServerDiscountPercent, int TrafficDiscountPercent, int DeviceDiscountPercent);

public record ReferralStats(int TotalReferrals, long TotalEarnedKopeks, long PendingKopeks);

public partial class Account
{
    public List<UsedPromo> UsedPromos { get; } = new();
    public HashSet<int> ClaimedOffers { get; } = new();

    /// <summary>The discount the next purchase gets, and where it came from.</summary>
    public int DiscountPercent { get; set; }
    public string? DiscountSource { get; set; }

    /// <summary>What the account has paid for so far, its purchases in the history (loyalty tiers count it).</summary>
    public decimal SpentRubles => Transactions.Where(t => t.AmountKopeks < 0).Sum(t => -t.AmountKopeks) / 100m;
}

public partial class State
{
    public List<PromoCode> PromoCodes { get; } =
    [
        new("WELCOME10", "Приветственный", "Скидка 10% на следующую покупку", 10, DateTime.UtcNow.AddYears(1)),
        new("FRIEND15", "От друга", "Скидка 15% на следующую покупку", 15, DateTime.UtcNow.AddMonths(6)),
        new("WINTER2020", "Зимняя акция", "Скидка 20% на следующую покупку", 20, new DateTime(2020, 3, 1, 0, 0, 0, DateTimeKind.Utc))
    ];

    public List<PromoOfferInfo> PromoOffers { get; } =
    [
        new(1, "percent_discount", 20, "Скидка на продление подписки", DateTime.UtcNow.AddDays(14)),
        new(2, "test_access", null, "Тестовый доступ к новым серверам", DateTime.UtcNow.AddDays(7)),
        new(3, "percent_discount", 30, "Чёрная пятница", DateTime.UtcNow.AddDays(-30))
    ];

    public List<LoyaltyTierInfo> LoyaltyTiers { get; } =
    [
        new("Новичок", 0, 0, 0, 0),
        new("Серебро", 1000, 5, 0, 5),
        new("Золото", 5000, 10, 5, 10),
        new("Платина", 15000, 15, 10, 15)
    ];

    /// <summary>E-mail → referral numbers; accounts not listed have none yet.</summary>
    public Dictionary<string, ReferralStats> Referrals { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        [DemoEmail] = new ReferralStats(3, 45000, 15000)
    };
}
