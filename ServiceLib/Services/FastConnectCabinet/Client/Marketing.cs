namespace ServiceLib.Services.FastConnectCabinet.Client.Marketing;

/// <summary>The discount the next purchase gets (from a promo code or a claimed offer).</summary>
public class ActiveDiscount
{
    public bool IsActive { get; set; }
    public int DiscountPercent { get; set; }
    public string? Source { get; set; }
}

/// <summary>A personal offer; <see cref="EffectType"/> is <c>percent_discount</c> or <c>test_access</c>.</summary>
public class PromoOffer
{
    public int Id { get; set; }
    public string? EffectType { get; set; }
    public int? DiscountPercent { get; set; }
    public string? NotificationType { get; set; }
    public bool IsClaimed { get; set; }
    public bool IsActive { get; set; }
}

public class LoyaltyInfo
{
    public decimal CurrentSpentRubles { get; set; }
    public string? CurrentTierName { get; set; }
    public string? NextTierName { get; set; }
    public decimal? NextTierThresholdRubles { get; set; }
    public List<LoyaltyTier>? Tiers { get; set; }
}

public class LoyaltyTier
{
    public string Name { get; set; } = "";
    public decimal ThresholdRubles { get; set; }
    public int ServerDiscountPercent { get; set; }
    public int TrafficDiscountPercent { get; set; }
    public int DeviceDiscountPercent { get; set; }
    public bool IsCurrent { get; set; }
    public bool IsAchieved { get; set; }
}
