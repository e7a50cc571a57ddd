namespace CabinetServer;

/// <summary>The control routes: what a test (or a person trying the app) does in place of the phone,
/// the Telegram bot, the payment provider and the mailbox. Nothing else credits or grants.</summary>
public static partial class Routes
{
    public record CreditRequest(string Email, decimal Amount);

    public record GrantRequest(string Email, int Days);

    public static void MapControl(this WebApplication app)
    {
        app.MapPost("/control/credit", (CreditRequest req, State s) =>
        {
            lock (s)
            {
                if (!s.Accounts.TryGetValue(req.Email, out var acc)) return Results.NotFound();
                acc.Balance += req.Amount;
                return Results.Ok(new { balance = acc.Balance });
            }
        });
        app.MapPost("/control/subscription", (GrantRequest req, State s) =>
        {
            lock (s)
            {
                if (!s.Accounts.TryGetValue(req.Email, out var acc)) return Results.NotFound();
                acc.SubscriptionUntil = DateTime.UtcNow.AddDays(req.Days);
                return Results.Ok(new { expires_at = acc.SubscriptionUntil });
            }
        });
    }
}
