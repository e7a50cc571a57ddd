namespace CabinetServer;

public sealed record Transaction(int Id, string Type, long AmountKopeks, string Description, string CreatedAt);

public sealed record SavedCard(int Id, string CardType, string CardLast4);

public sealed record PaymentMethod(string Id, string Name, string? Description, bool IsAvailable, long MinAmountKopeks);

public sealed record TariffPeriod(int Days, string Label, decimal PriceRubles);

public sealed record Tariff(int Id, string Name, string Description, TariffPeriod[] Periods);

public partial class Account
{
    public List<Transaction> Transactions { get; } = new();
    public List<SavedCard> Cards { get; } = new();

    /// <summary>Autopay binding started and waiting for the bank (the control route stands in for it).</summary>
    public bool AutopayPending { get; set; }
    public bool AutopayActive { get; set; }
}

public partial class State
{
    public const string AutopayConsentVersion = "2025-01";
    public const long AutopayBaseKopeks = 19900;
    public const double AutopayCommissionPct = 3.5;

    public static readonly PaymentMethod[] PaymentMethods =
    [
        new("sbp", "СБП", "Оплата через приложение банка", true, 10000),
        new("card", "Банковская карта", "Visa, Mastercard, МИР", true, 10000),
        new("tribute", "Tribute", "Оплата в Telegram", true, 10000),
        new("crypto", "Криптовалюта", null, false, 50000)
    ];

    public static readonly Tariff[] Tariffs =
    [
        new(1, "Стандарт", "Все серверы, без ограничения трафика",
            [new(30, "1 месяц", 199), new(90, "3 месяца", 549), new(365, "1 год", 1990)])
    ];

    private int _nextTransactionId = 1;

    /// <summary>Records an operation in the account's history (positive: credit, negative: charge).</summary>
    public void AddTransaction(Account account, string type, long amountKopeks, string description, DateTime? at = null)
    {
        lock (this)
            account.Transactions.Add(new Transaction(_nextTransactionId++, type, amountKopeks, description,
                (at ?? DateTime.UtcNow).ToString("O")));
    }

    public void SeedBilling()
    {
        var demo = Accounts[DemoEmail];
        lock (this)
            demo.Cards.Add(new SavedCard(1, "visa", "4242"));
        AddTransaction(demo, "payment_card", 19900, "Пополнение картой", DateTime.UtcNow.AddDays(-70));
        AddTransaction(demo, "subscription_payment", -19900, "Стандарт, 1 месяц", DateTime.UtcNow.AddDays(-70));
    }
}
