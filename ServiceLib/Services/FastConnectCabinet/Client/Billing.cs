namespace ServiceLib.Services.FastConnectCabinet.Client.Billing;

public class SubscriptionInfo
{
    public bool HasSubscription { get; set; }
    public SubscriptionDetails? Subscription { get; set; }
}

public class SubscriptionDetails
{
    public int DaysLeft { get; set; }
    public bool IsTrial { get; set; }
    public bool IsExpired { get; set; }

    /// <summary>0: unlimited.</summary>
    public double TrafficLimitGb { get; set; }
}

public class BalanceInfo
{
    public decimal BalanceRubles { get; set; }
}

public class TopUpResult
{
    public string? PaymentUrl { get; set; }
}

public class PurchaseOptions
{
    public List<TariffOption>? Tariffs { get; set; }
}

public class TariffOption
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public string? Description { get; set; }
    public List<TariffPeriod>? Periods { get; set; }
}

public class TariffPeriod
{
    public int Days { get; set; }
    public string? Label { get; set; }
    public decimal PriceRubles { get; set; }
}

public class SavedCard
{
    public int Id { get; set; }
    public string? CardType { get; set; }
    public string? CardLast4 { get; set; }
}

/// <summary>The price of extra device slots.</summary>
public class DevicePrice
{
    public bool Available { get; set; }
    public long PriceKopeks { get; set; }
    public long UserBalanceKopeks { get; set; }
}
