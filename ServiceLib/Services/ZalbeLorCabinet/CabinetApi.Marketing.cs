/*
 * Promo codes, referral, discounts, offers and loyalty tiers, each one call through GetAsync or
 * PostAsync. A refused request arrives as a CabinetException whose StatusCode is one of the codes
 * named in the summaries.
 */
using System.Text.Json;
using ServiceLib.Services.FastConnectCabinet.Client.Marketing;

namespace ServiceLib.Services.ZalbeLorCabinet;

public partial class CabinetApi
{
    /// <summary>404 unknown code, 409 already used by this account, 410 expired.</summary>
    public Task ApplyPromoCodeAsync(string code) => PostAsync("api/promo/apply", new { code });

    /// <summary>The codes this account applied, newest first.</summary>
    public Task<JsonElement> GetMyPromoCodesAsync() => GetAsync("api/promo/my");

    public Task<JsonElement> GetReferralInfoAsync() => GetAsync("api/referral");

    /// <summary>
    /// The typed reply is read with the shared snake_case options.
    /// </summary>
    public Task<ActiveDiscount> GetActiveDiscountAsync() => GetAsync<ActiveDiscount>("api/promo/discount");

    public Task<List<PromoOffer>> GetPromoOffersAsync() => GetAsync<List<PromoOffer>>("api/promo/offers");

    /// <summary>
    /// The offer id goes in the path, and the body is an empty JSON object.
    /// </summary>
    public Task ClaimPromoOfferAsync(int offerId) => PostAsync($"api/promo/offers/{offerId}/claim");

    public Task<LoyaltyInfo> GetLoyaltyTiersAsync() => GetAsync<LoyaltyInfo>("api/loyalty/tiers");
}
