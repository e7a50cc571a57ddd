namespace ServiceLib.Tests;

public class CabinetDiscountTests
{
    [Fact]
    public async Task PromoDiscountLowersTheNextTariffPurchaseOnce()
    {
        var (api, email) = NewAccount.SignIn();
        var full = (await api.GetPurchaseOptionsAsync()).Tariffs![0];
        await api.ApplyPromoCodeAsync("WELCOME10");
        var period = (await api.GetPurchaseOptionsAsync()).Tariffs![0].Periods![0];
        Assert.Equal(full.Periods![0].PriceRubles * 0.9m, period.PriceRubles);

        await TestEnv.ControlAsync("control/credit", new { email, amount = full.Periods[0].PriceRubles });
        await api.PurchaseTariffAsync(full.Id, period.Days);
        Assert.Equal(full.Periods[0].PriceRubles - period.PriceRubles, (await api.GetBalanceAsync()).BalanceRubles);
        Assert.False((await api.GetActiveDiscountAsync()).IsActive);
        Assert.Equal(period.PriceRubles, (await api.GetLoyaltyTiersAsync()).CurrentSpentRubles);
    }
}
