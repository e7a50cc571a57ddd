/*
 * Provides the NewAccount helper used across the cabinet tests, and checks promo features: a promo
 * code's single use and its discount, referral figures, claiming an offer, and loyalty tiers.
 * NewAccount writes an account straight into TestEnv.State and signs in as it, so each test gets
 * its own balance, history and limits. StatusOf turns an expected CabinetException into its status
 * code.
 */
using System.Text.Json;
using CabinetServer;
using ServiceLib.Services.ZalbeLorCabinet;

namespace ServiceLib.Tests;

/// <summary>A new account on the stand-in, so a test's changes don't meet another test's.</summary>
internal static class NewAccount
{
    /// <summary>
    /// Creates the account under a random address and returns a client signed in as it together
    /// with the email, which the control calls need.
    /// </summary>
    public static (CabinetApi Api, string Email) SignIn()
    {
        // The "N" format prints the Guid as 32 hex digits without hyphens, so every address is
        // unique.
        var email = $"user-{Guid.NewGuid():N}@example.com";
        // The lock serializes writes to the shared account table, because test classes may run in
        // parallel.
        lock (TestEnv.State)
            TestEnv.State.Accounts[email] = new Account { Email = email, Password = "password-1" };
        return (TestEnv.SignedIn(email), email);
    }

    /// <summary>
    /// Fails the test when the call does not throw a CabinetException; otherwise returns the status
    /// code that exception carries.
    /// </summary>
    public static async Task<int> StatusOf(Func<Task> call)
        => (await Assert.ThrowsAsync<CabinetException>(call)).StatusCode;
}

public class CabinetPromoTests
{
    [Fact]
    public async Task PromoCodeAppliesOnceBecomesTheActiveDiscountAndShowsInTheHistory()
    {
        var (api, _) = NewAccount.SignIn();
        // A fresh account has no promo code history.
        Assert.Equal(0, (await api.GetMyPromoCodesAsync()).GetArrayLength());
        await api.ApplyPromoCodeAsync("WELCOME10");
        var discount = await api.GetActiveDiscountAsync();
        Assert.True(discount.IsActive);
        // WELCOME10 becomes the active discount at 10 percent, and its history row carries string
        // timestamps for when it was used and how long it is valid.
        Assert.Equal(10, discount.DiscountPercent);
        var row = Assert.Single((await api.GetMyPromoCodesAsync()).EnumerateArray());
        Assert.Equal("WELCOME10", row.GetProperty("code").GetString());
        Assert.Equal(JsonValueKind.String, row.GetProperty("used_at").ValueKind);
        Assert.Equal(JsonValueKind.String, row.GetProperty("valid_until").ValueKind);

        // Reapplying the same code gets 409, an expired code gets 410, and an unknown one gets 404
        // with the service's message passed through as the exception message.
        Assert.Equal(409, await NewAccount.StatusOf(() => api.ApplyPromoCodeAsync("WELCOME10")));
        Assert.Equal(410, await NewAccount.StatusOf(() => api.ApplyPromoCodeAsync("WINTER2020")));
        var unknown = await Assert.ThrowsAsync<CabinetException>(() => api.ApplyPromoCodeAsync("NO-SUCH-CODE"));
        Assert.Equal(404, unknown.StatusCode);
        Assert.Equal("Промокод не найден", unknown.Message);
    }

    [Fact]
    public async Task ReferralInfoHasTheAccountsCodeLinkAndNumbers()
    {
        var info = await TestEnv.SignedIn().GetReferralInfoAsync();
        var code = info.GetProperty("referral_code").GetString()!;
        // The referral link ends with the account's own code.
        Assert.EndsWith(code, info.GetProperty("referral_link").GetString());
        // The shared account shows 3 referrals and 45000 kopeks earned (450 rubles); a fresh
        // account gets a different code and no referrals.
        Assert.Equal(3, info.GetProperty("total_referrals").GetInt64());
        Assert.Equal(45000, info.GetProperty("total_earned_kopeks").GetInt64());

        var other = await NewAccount.SignIn().Api.GetReferralInfoAsync();
        Assert.NotEqual(code, other.GetProperty("referral_code").GetString());
        Assert.Equal(0, other.GetProperty("total_referrals").GetInt64());
    }

    [Fact]
    public async Task ClaimingAnOfferMarksItClaimedAndSetsItsDiscount()
    {
        var (api, _) = NewAccount.SignIn();
        var offers = await api.GetPromoOffersAsync();
        // The offers must include an active, unclaimed percent-discount offer and at least one
        // inactive offer.
        var offer = offers.First(o => o is { EffectType: "percent_discount", IsActive: true, IsClaimed: false });
        var expired = offers.First(o => !o.IsActive);

        await api.ClaimPromoOfferAsync(offer.Id);
        Assert.True((await api.GetPromoOffersAsync()).Single(o => o.Id == offer.Id).IsClaimed);
        var discount = await api.GetActiveDiscountAsync();
        Assert.Equal(offer.DiscountPercent, discount.DiscountPercent);
        // The claimed offer's percent becomes the active discount, with the offer's notification
        // type as its source.
        Assert.Equal(offer.NotificationType, discount.Source);

        // Claiming the same offer twice gets 409; claiming an inactive offer gets 410.
        Assert.Equal(409, await NewAccount.StatusOf(() => api.ClaimPromoOfferAsync(offer.Id)));
        Assert.Equal(410, await NewAccount.StatusOf(() => api.ClaimPromoOfferAsync(expired.Id)));
    }

    [Fact]
    public async Task LoyaltyTiersShowTheCurrentAndNextTier()
    {
        var (api, email) = NewAccount.SignIn();
        var info = await api.GetLoyaltyTiersAsync();
        Assert.Equal(0, info.CurrentSpentRubles);
        Assert.NotNull(info.Tiers);
        // Exactly one tier is marked current, and its name matches CurrentTierName.
        var current = Assert.Single(info.Tiers, t => t.IsCurrent);
        Assert.Equal(info.CurrentTierName, current.Name);
        // The next tier is the one listed right after the current one, so this assumes the current
        // tier is not last; a fresh account has not reached it.
        var next = info.Tiers[info.Tiers.IndexOf(current) + 1];
        Assert.Equal(next.Name, info.NextTierName);
        Assert.Equal(next.ThresholdRubles, info.NextTierThresholdRubles);
        Assert.False(next.IsAchieved);
        Assert.Contains(info.Tiers, t => t.ServerDiscountPercent > 0);

        var tariff = (await api.GetPurchaseOptionsAsync()).Tariffs![0];
        var period = tariff.Periods![0];
        await TestEnv.ControlAsync("control/credit", new { email, amount = period.PriceRubles });
        // Buying a tariff for its full price raises the spent amount from 0 to exactly that price.
        await api.PurchaseTariffAsync(tariff.Id, period.Days);
        Assert.Equal(period.PriceRubles, (await api.GetLoyaltyTiersAsync()).CurrentSpentRubles);
    }
}
