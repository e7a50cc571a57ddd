namespace CabinetServer;

/// <summary>A wheel sector; <see cref="PrizeType"/> is subscription_days or nothing.</summary>
public record WheelPrize(string DisplayName, string Emoji, string Color, string PrizeType, int PrizeValue);

/// <summary>A contest and its one round (the round id is the contest id).</summary>
public record Contest(int Id, string Name, string Description, string PrizeType, int PrizeValue,
    string GameType, string Instructions, Dictionary<string, string> GameData, string Answer);

public record PollOption(int Id, string Text);

public record PollQuestion(int Id, string Text, List<PollOption> Options);

public record Poll(int Id, string Title, string Description, int RewardDays, List<PollQuestion> Questions);

/// <summary>One account's way through one poll; the answers so far, in order.</summary>
public record PollResponse(int Id, string Email, int PollId, List<int> Answers);

public record Gift(string Token, string RecipientEmail, string TariffName, int PeriodDays, string SenderDisplay, string? GiftMessage);

public partial class Account
{
    public List<DateTime> WheelSpins { get; } = new();
    public HashSet<int> PlayedContests { get; } = new();
}

public partial class State
{
    public const int SpinCostDays = 1;
    public const int SpinDailyLimit = 3;

    public List<WheelPrize> WheelPrizes { get; } =
    [
        new("1 день", "📅", "#0A84FF", "subscription_days", 1),
        new("3 дня", "🎁", "#34C759", "subscription_days", 3),
        new("Пусто", "🙈", "#8E8E93", "nothing", 0),
        new("7 дней", "🏆", "#FF9F0A", "subscription_days", 7)
    ];

    public List<Contest> Contests { get; } =
    [
        new(1, "Анаграмма", "Соберите слово из букв", "days", 3, "anagram", "Переставьте буквы и получите слово:",
            new() { ["scrambled"] = "РЕВЕРС" }, "СЕРВЕР"),
        new(2, "Шифр", "Расшифруйте слово (сдвиг на 1)", "days", 5, "cipher", "Каждая буква сдвинута на одну вперёд:",
            new() { ["ciphered"] = "УФООЁМЭ" }, "ТУННЕЛЬ"),
        new(3, "Блиц", "Быстрый вопрос", "traffic", 10, "blitz", "Ответьте одним словом:",
            new() { ["question"] = "Как называется защищённый канал между устройством и сервером?" }, "ТУННЕЛЬ"),
        new(4, "Эмодзи", "Угадайте слово по эмодзи", "days", 1, "emoji", "Какое слово зашифровано?",
            new() { ["emojis"] = "🔒🌐" }, "VPN")
    ];

    public List<Poll> Polls { get; } =
    [
        new(1, "Как вам сервис?", "Три коротких вопроса о качестве", 3,
        [
            new(1, "Как часто вы пользуетесь VPN?", [new(1, "Каждый день"), new(2, "Несколько раз в неделю"), new(3, "Редко")]),
            new(2, "Довольны ли вы скоростью?", [new(4, "Да"), new(5, "Скорее да"), new(6, "Нет")]),
            new(3, "Порекомендуете нас друзьям?", [new(7, "Да"), new(8, "Нет")])
        ])
    ];

    public List<PollResponse> PollResponses { get; } = new();

    public List<Gift> Gifts { get; } =
    [
        new("demo-gift-7f3a", DemoEmail, "Стандарт", 30, "Алексей", "С днём рождения!")
    ];

    /// <summary>A prize in days extends the subscription the account has; it never starts one (the stand-in answers unpaid).</summary>
    public static bool ExtendSubscription(Account acc, int days)
    {
        if (acc.SubscriptionUntil is not { } until || until < DateTime.UtcNow) return false;
        acc.SubscriptionUntil = until.AddDays(days);
        return true;
    }
}
