using System.Text.Json;
using ServiceLib.Services.FastConnectCabinet.Client.Billing;

namespace ServiceLib.Services.ZalbeLorCabinet;

/// <summary>Subscription, balance, top-up, autopay, history, tariffs and saved cards.</summary>
public partial class CabinetApi
{
    public Task<SubscriptionInfo> GetSubscriptionInfoAsync() => GetAsync<SubscriptionInfo>("subscription");

    public Task<BalanceInfo> GetBalanceAsync() => GetAsync<BalanceInfo>("billing/balance");

    public Task<List<PaymentMethod>> GetPaymentMethodsAsync() => GetAsync<List<PaymentMethod>>("billing/payment-methods");

    /// <summary>Creates a payment; the reply holds the provider's payment link.</summary>
    public Task<TopUpResult> CreateTopUpAsync(int amountKopeks, string methodId, string? returnUrl)
        => PostAsync<TopUpResult>("billing/topup", new { amountKopeks, paymentMethod = methodId, returnUrl });

    public Task<JsonElement> GetAutopayStatusAsync() => GetAsync("billing/autopay");

    /// <summary>Starts binding autopay; the reply's redirect_url opens the bank's confirmation.</summary>
    public Task<JsonElement> EnableAutopayAsync(string? consentVersion)
        => PostAsync("billing/autopay/enable", new { consentVersion });

    public Task DisableAutopayAsync() => PostAsync("billing/autopay/disable");

    /// <summary>One page of operations: an object with the array under "items".</summary>
    public Task<JsonElement> GetTransactionsAsync(int page, int size)
        => GetAsync($"billing/transactions?page={page}&size={size}");

    public Task<PurchaseOptions> GetPurchaseOptionsAsync() => GetAsync<PurchaseOptions>("billing/purchase-options");

    /// <summary>Pays a tariff period from the balance; 402 when the balance does not cover it.</summary>
    public Task PurchaseTariffAsync(int tariffId, int periodDays)
        => PostAsync("billing/purchase", new { tariffId, periodDays });

    public Task<SavedCardsResponse> GetSavedCardsAsync() => GetAsync<SavedCardsResponse>("billing/cards");

    public Task DeleteSavedCardAsync(int id) => SendAsync(HttpMethod.Delete, $"billing/cards/{id}");
}

public class PaymentMethod
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public bool IsAvailable { get; set; }
    public long MinAmountKopeks { get; set; }
}

public class SavedCardsResponse
{
    public List<SavedCard>? Cards { get; set; }
}
