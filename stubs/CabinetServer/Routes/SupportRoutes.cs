namespace CabinetServer;

/// <summary>Support tickets, reviews, FAQ, legal documents and notification settings.</summary>
public static partial class Routes
{
    public record TicketCreate(string Subject, string Message);

    public record TicketReplyBody(string Message);

    public record ReviewBody(int Rating, string Text);

    public record NotificationsBody(Dictionary<string, bool> Settings);

    public static void MapSupport(this WebApplication app)
    {
        app.MapGet("/api/tickets", (HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            lock (s)
                return Results.Ok(s.Tickets.Where(t => t.Email == acc.Email).OrderByDescending(t => t.UpdatedAt)
                    .Select(t => new { t.Id, t.Title, t.Status, t.CreatedAt, t.UpdatedAt }).ToList());
        });

        app.MapGet("/api/tickets/{id:int}", (int id, HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            lock (s)
            {
                var t = s.Tickets.FirstOrDefault(x => x.Id == id && x.Email == acc.Email);
                return t == null ? Refusal(404, "Обращение не найдено")
                    : Results.Ok(new { t.Id, t.Title, t.Status, t.CreatedAt, t.UpdatedAt, messages = t.Messages.ToList() });
            }
        });

        app.MapPost("/api/tickets", (TicketCreate req, HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            lock (s)
            {
                if (s.Tickets.Any(t => t.Email == acc.Email && t.Status is not ("closed" or "resolved")))
                    return Refusal(409, "У вас уже есть открытое обращение");
                var ticket = new Ticket { Id = s.Tickets.Count == 0 ? 1 : s.Tickets.Max(t => t.Id) + 1, Email = acc.Email, Title = req.Subject.Trim() };
                ticket.Messages.Add(new TicketMessage(req.Message.Trim(), false, ticket.CreatedAt));
                s.Tickets.Add(ticket);
                return Results.Ok(new { ticket.Id, ticket.Title, ticket.Status, ticket.CreatedAt });
            }
        });

        app.MapPost("/api/tickets/{id:int}/reply", (int id, TicketReplyBody req, HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            lock (s)
            {
                var t = s.Tickets.FirstOrDefault(x => x.Id == id && x.Email == acc.Email);
                if (t == null) return Refusal(404, "Обращение не найдено");
                t.UpdatedAt = DateTime.UtcNow;
                t.Messages.Add(new TicketMessage(req.Message, false, t.UpdatedAt));
                if (t.Status == "answered") t.Status = "open";
                return Results.Ok(new { t.Id, t.Status });
            }
        });

        app.MapPost("/api/reviews", (ReviewBody req, HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            if (req.Rating is < 1 or > 5) return Refusal(422, "Оценка от 1 до 5");
            lock (s)
            {
                if (s.Reviews.Any(r => r.Email == acc.Email && r.CreatedAt > DateTime.UtcNow - State.ReviewInterval))
                    return Refusal(429, "Вы уже оставили отзыв недавно");
                s.Reviews.Add(new Review(acc.Email, req.Rating, req.Text, DateTime.UtcNow));
                return Results.Ok(new { message = "Спасибо за отзыв!" });
            }
        });

        app.MapGet("/api/faq", (State s) => Results.Ok(s.FaqPages));

        app.MapGet("/api/legal/{slug}", (string slug, State s) =>
            s.LegalDocs.TryGetValue(slug, out var doc)
                ? Results.Ok(new { slug, doc.Title, doc.Content })
                : Refusal(404, "Документ не найден"));

        app.MapGet("/api/notifications/settings", (HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            lock (s)
                return Results.Ok(new Dictionary<string, bool>(acc.Notifications));
        });

        app.MapPut("/api/notifications/settings", (NotificationsBody req, HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            lock (s)
            {
                foreach (var (key, on) in req.Settings)
                    if (acc.Notifications.ContainsKey(key))
                        acc.Notifications[key] = on;
                return Results.Ok(new Dictionary<string, bool>(acc.Notifications));
            }
        });
    }
}
