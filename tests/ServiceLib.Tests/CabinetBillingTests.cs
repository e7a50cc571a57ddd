/*
 * Exercises the cabinet's money paths, each on a fresh account: reading subscription and balance,
 * granting days and credit through TestEnv control calls, buying a tariff or a device slot,
 * starting a top-up, switching autopay, and managing saved cards and devices. Each purchase test
 * first shows the unpaid call failing with 402, then credits exactly the price and repeats the
 * call, so the balance ends at zero. The last two tests use the shared signed-in account from
 * TestEnv and change the card and the android device it already holds.
 */
using System.Text.Json;
using ServiceLib.Services.ZalbeLorCabinet;

namespace ServiceLib.Tests;

public class CabinetBillingTests
{
    [Fact]
    public async Task AccountSummaryFollowsControlGrantAndCredit()
    {
        // A new account starts with no subscription and a zero balance, which the control calls
        // below then change.
        var (api, email) = NewAccount.SignIn();
        Assert.False((await api.GetSubscriptionInfoAsync()).HasSubscription);
        Assert.Equal(0m, (await api.GetBalanceAsync()).BalanceRubles);

        await TestEnv.ControlAsync("control/subscription", new { email, days = 30 });
        await TestEnv.ControlAsync("control/credit", new { email, amount = 150.5m });
        var sub = await api.GetSubscriptionInfoAsync();
        Assert.True(sub.HasSubscription);
        // The granted 30 days read back as exactly 30 days left and not expired, and the 150.5
        // credit keeps its fraction in rubles.
        Assert.Equal(30, sub.Subscription!.DaysLeft);
        Assert.False(sub.Subscription.IsExpired);
        Assert.Equal(150.5m, (await api.GetBalanceAsync()).BalanceRubles);
    }

    [Fact]
    public async Task TariffPurchaseNeedsBalance()
    {
        var (api, email) = NewAccount.SignIn();
        // Takes the first tariff and its first period, so the test needs at least one of each to
        // exist.
        var tariff = (await api.GetPurchaseOptionsAsync()).Tariffs![0];
        var period = tariff.Periods![0];
        // 402 marks the purchase as refused for lack of funds, and the subscription check after it
        // shows nothing was granted.
        var unpaid = await Assert.ThrowsAsync<CabinetException>(() => api.PurchaseTariffAsync(tariff.Id, period.Days));
        Assert.Equal(402, unpaid.StatusCode);
        Assert.False((await api.GetSubscriptionInfoAsync()).HasSubscription);

        // Crediting exactly the period's price makes the balance fall to 0 after the purchase,
        // which the balance check below confirms.
        await TestEnv.ControlAsync("control/credit", new { email, amount = period.PriceRubles });
        await api.PurchaseTariffAsync(tariff.Id, period.Days);
        Assert.Equal(period.Days, (await api.GetSubscriptionInfoAsync()).Subscription!.DaysLeft);
        Assert.Equal(0m, (await api.GetBalanceAsync()).BalanceRubles);
        var items = (await api.GetTransactionsAsync(1, 50)).GetProperty("items");
        // Transactions come newest first: the subscription payment comes before the admin credit
        // made by the control call.
        Assert.Equal(["subscription_payment", "payment_admin"], items.EnumerateArray().Select(t => t.GetProperty("type").GetString()));
        // Amounts are in kopeks and payments are negative: a price of 150.5 rubles becomes 15050
        // kopeks, so the payment row must read -15050.
        Assert.Equal(-(long)(period.PriceRubles * 100), items[0].GetProperty("amount_kopeks").GetInt64());
    }

    [Fact]
    public async Task DeviceSlotNeedsBalance()
    {
        var (api, email) = NewAccount.SignIn();
        // GetDevicePriceAsync(1) gives the price of one extra slot in kopeks; the credit below
        // divides it by 100m, so 9900 kopeks becomes 99 rubles, exactly enough.
        var price = await api.GetDevicePriceAsync(1);
        var unpaid = await Assert.ThrowsAsync<CabinetException>(() => api.PurchaseDevicesAsync(1));
        Assert.Equal(402, unpaid.StatusCode);

        await TestEnv.ControlAsync("control/credit", new { email, amount = price.PriceKopeks / 100m });
        // The limit is read just before buying, so the check holds whatever limit a new account
        // starts with.
        var before = (await api.GetDevicesAsync()).DeviceLimit;
        await api.PurchaseDevicesAsync(1);
        Assert.Equal(before + 1, (await api.GetDevicesAsync()).DeviceLimit);
    }

    [Fact]
    public async Task TopUpReturnsUnpaidLinkForAMethod()
    {
        var (api, _) = NewAccount.SignIn();
        // Picks the first available method other than "tribute"; the test relies on such a method
        // existing.
        var method = (await api.GetPaymentMethodsAsync()).First(m => m.IsAvailable && m.Id != "tribute");
        // Asking for exactly the method's minimum succeeds and returns a payment link, but the
        // balance stays zero because nothing is paid.
        var r = await api.CreateTopUpAsync((int)method.MinAmountKopeks, method.Id, null);
        Assert.StartsWith("http", r.PaymentUrl);
        Assert.Equal(0m, (await api.GetBalanceAsync()).BalanceRubles);
        // 100 kopeks (one ruble) below the minimum is rejected with 422.
        var low = await Assert.ThrowsAsync<CabinetException>(() => api.CreateTopUpAsync((int)method.MinAmountKopeks - 100, method.Id, null));
        Assert.Equal(422, low.StatusCode);
    }

    [Fact]
    public async Task AutopayOnAfterBankConfirmsAndOff()
    {
        var (api, email) = NewAccount.SignIn();
        var st = await api.GetAutopayStatusAsync();
        Assert.Equal(JsonValueKind.False, st.GetProperty("active").ValueKind);
        // Enabling sends the consent version the status reports and returns a bank redirect;
        // autopay stays inactive until the control call confirms it in the bank's place.
        var link = await api.EnableAutopayAsync(st.GetProperty("consent_version").GetString());
        Assert.False(string.IsNullOrEmpty(link.GetProperty("redirect_url").GetString()));
        Assert.Equal(JsonValueKind.False, (await api.GetAutopayStatusAsync()).GetProperty("active").ValueKind);

        await TestEnv.ControlAsync("control/autopay", new { email });
        st = await api.GetAutopayStatusAsync();
        Assert.Equal(JsonValueKind.True, st.GetProperty("active").ValueKind);
        // Once active, the amount charged must exceed the base amount.
        Assert.True(st.GetProperty("charge_amount_kopeks").GetInt64() > st.GetProperty("base_amount_kopeks").GetInt64());

        await api.DisableAutopayAsync();
        Assert.Equal(JsonValueKind.False, (await api.GetAutopayStatusAsync()).GetProperty("active").ValueKind);
    }

    [Fact]
    public async Task SavedCardsListAndUnbind()
    {
        var api = TestEnv.SignedIn();
        // Single() requires the shared account to hold exactly one saved card.
        var card = (await api.GetSavedCardsAsync()).Cards!.Single();
        Assert.Equal("4242", card.CardLast4);
        await api.DeleteSavedCardAsync(card.Id);
        Assert.Empty((await api.GetSavedCardsAsync()).Cards!);
        // Deleting the same card a second time reports 404 instead of passing silently.
        Assert.Equal(404, (await Assert.ThrowsAsync<CabinetException>(() => api.DeleteSavedCardAsync(card.Id))).StatusCode);
    }

    [Fact]
    public async Task DevicesRenameAndDelete()
    {
        var api = TestEnv.SignedIn();
        // Picks the first android device of the shared account, which must already carry a
        // last-seen time.
        var phone = (await api.GetDevicesAsync()).Devices!.First(d => d.Platform == "android");
        Assert.NotNull(phone.LastSeenAt);
        // The new name reads back as the device's DeviceModel.
        await api.RenameDeviceAsync(phone.Hwid, "Телефон мамы");
        Assert.Equal("Телефон мамы", (await api.GetDevicesAsync()).Devices!.Single(d => d.Hwid == phone.Hwid).DeviceModel);

        // SendDeleteDeviceAsync removes the device, so DeleteDeviceAsync on the same id afterwards
        // gets 404.
        await api.SendDeleteDeviceAsync(phone.Hwid);
        Assert.DoesNotContain((await api.GetDevicesAsync()).Devices!, d => d.Hwid == phone.Hwid);
        Assert.Equal(404, (await Assert.ThrowsAsync<CabinetException>(() => api.DeleteDeviceAsync(phone.Hwid))).StatusCode);
    }
}
