namespace CabinetServer;

public class Ticket
{
    public int Id { get; init; }
    public required string Email { get; init; }
    public required string Title { get; init; }
    /// <summary>open, answered, pending, closed or resolved.</summary>
    public string Status { get; set; } = "open";
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    public List<TicketMessage> Messages { get; } = new();
}

public record TicketMessage(string Message, bool IsAdmin, DateTime CreatedAt);

public record Review(string Email, int Rating, string Text, DateTime CreatedAt);

public record FaqPage(string Title, string Content, int Order);

public record LegalDoc(string Title, string Content);

public partial class Account
{
    /// <summary>Notification settings; the defaults are what a new account gets.</summary>
    public Dictionary<string, bool> Notifications { get; } = new()
    {
        ["subscription_expiry"] = true,
        ["balance_low"] = true,
        ["traffic_warning"] = true,
        ["promo_offers"] = false,
        ["news"] = false
    };
}

public partial class State
{
    public List<Ticket> Tickets { get; } = SeedTickets();

    public List<Review> Reviews { get; } = new();

    /// <summary>One review per account a month (what the review dialog tells on 429).</summary>
    public static readonly TimeSpan ReviewInterval = TimeSpan.FromDays(30);

    public List<FaqPage> FaqPages { get; } =
    [
        new("Как подключиться?", "<p>Войдите в аккаунт, выберите сервер и нажмите <b>Подключить</b>.</p>", 1),
        new("Что делать, если не подключается?", "<p>1. Смените сервер.<br>2. Включите режим полного туннеля.<br>3. Напишите в поддержку — приложите диагностику.</p>", 2),
        new("Как оплатить подписку?", "<p>Пополните баланс на вкладке <i>Пополнение</i> и выберите тариф.</p>", 3),
        new("Сколько устройств можно подключить?", "<p>Лимит устройств указан в тарифе; дополнительный слот можно докупить.</p>", 4)
    ];

    public Dictionary<string, LegalDoc> LegalDocs { get; } = new()
    {
        ["public-offer"] = new("Публичная оферта", "<h1>Публичная оферта</h1><p>Настоящий документ является предложением заключить договор об оказании услуг доступа к сервису.</p>"),
        ["privacy-policy"] = new("Политика конфиденциальности", "<h1>Политика конфиденциальности</h1><p>Мы храним только e-mail и данные, нужные для оплаты и работы сервиса.</p>"),
        ["rules"] = new("Правила сервиса", "<h1>Правила сервиса</h1><p>Запрещено использовать сервис для рассылки спама и атак на другие сети.</p>")
    };

    private static List<Ticket> SeedTickets()
    {
        var t1 = new Ticket { Id = 1, Email = DemoEmail, Title = "Не подключается через Wi-Fi", Status = "closed", CreatedAt = DateTime.UtcNow.AddDays(-20), UpdatedAt = DateTime.UtcNow.AddDays(-19) };
        t1.Messages.Add(new("Дома через Wi-Fi не подключается, через мобильный интернет всё работает.", false, t1.CreatedAt));
        t1.Messages.Add(new("Попробуйте включить режим полного туннеля в настройках.", true, t1.CreatedAt.AddHours(2)));
        t1.Messages.Add(new("Помогло, спасибо!", false, t1.UpdatedAt));
        var t2 = new Ticket { Id = 2, Email = DemoEmail, Title = "Вопрос по оплате", Status = "closed", CreatedAt = DateTime.UtcNow.AddDays(-5), UpdatedAt = DateTime.UtcNow.AddDays(-4) };
        t2.Messages.Add(new("Можно ли оплатить подписку на год?", false, t2.CreatedAt));
        t2.Messages.Add(new("Да, выберите тариф и период 12 месяцев.", true, t2.UpdatedAt));
        return [t1, t2];
    }
}
