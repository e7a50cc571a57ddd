namespace CabinetServer;

/// <summary>The control routes: what a test (or a person trying the app) does in place of the phone,
/// the Telegram bot, the payment provider and the mailbox. Nothing else credits or grants.</summary>
public static partial class Routes
{
    public record CreditRequest(string Email, decimal Amount);

    public record GrantRequest(string Email, int Days);

    public record EmailRequest(string Email);

    public record PairConfirmRequest(string SessionId, string Email);

    public static void MapControl(this WebApplication app)
    {
        app.MapPost("/control/credit", (CreditRequest req, State s) =>
        {
            lock (s)
            {
                if (!s.Accounts.TryGetValue(req.Email, out var acc)) return Results.NotFound();
                acc.Balance += req.Amount;
                s.AddTransaction(acc, "payment_admin", Kopeks(req.Amount), "Пополнение баланса");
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

        // The mailbox: the code of the last letter sent to an address (also printed on the console).
        app.MapGet("/control/last-code", (string email, State s) =>
        {
            lock (s)
                return s.LastMailCode.TryGetValue(email, out var code) ? Results.Ok(new { email, code }) : Results.NotFound();
        });

        // The Telegram bot: hands out a 6-digit sign-in code for the account.
        app.MapPost("/control/pair-code", (EmailRequest req, State s) =>
        {
            var code = State.NewCode();
            lock (s)
            {
                if (!s.Accounts.ContainsKey(req.Email)) return Results.NotFound();
                s.PairCodes[code] = req.Email;
            }
            Console.WriteLine($"[bot] {req.Email}: код для входа {code}");
            return Results.Ok(new { code });
        });

        // The phone app, the browser page or the bot: confirms a pair session for the account.
        app.MapPost("/control/pair-session", (PairConfirmRequest req, State s) =>
        {
            lock (s)
            {
                if (!s.Accounts.ContainsKey(req.Email) || !s.PairSessions.TryGetValue(req.SessionId, out var ps)
                    || ps.ExpiresAt < DateTime.UtcNow) return Results.NotFound();
                ps.ConfirmedBy = req.Email;
                return Results.Ok(new { });
            }
        });

        // The bank: confirms the autopay binding the account started.
        app.MapPost("/control/autopay", (EmailRequest req, State s) =>
        {
            lock (s)
            {
                if (!s.Accounts.TryGetValue(req.Email, out var acc) || !acc.AutopayPending) return Results.NotFound();
                acc.AutopayPending = false;
                acc.AutopayActive = true;
                return Results.Ok(new { active = true });
            }
        });
    }
}
