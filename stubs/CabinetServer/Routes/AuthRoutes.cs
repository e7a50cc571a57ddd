using System.Text.RegularExpressions;

namespace CabinetServer;

/// <summary>Sign-in routes of the stand-in: bot pair code, pair sessions, e-mail and password, registration
/// with captcha and e-mailed code, code by e-mail. Letters are printed on the console (see the control routes).</summary>
public static partial class Routes
{
    /// <summary>A body with one code: the bot's pair code or a promo code.</summary>
    public record CodeRequest(string Code);

    public record EmailLoginRequest(string Email, string Password);

    public record RegisterRequest(string? DisplayName, string Email, string Password, string? ReferralCode, string? CaptchaToken);

    public record EmailCodeRequest(string Email, string? Code);

    public static void MapAuth(this WebApplication app)
    {
        app.MapGet("/captcha", (State s) =>
        {
            var token = Guid.NewGuid().ToString("N");
            lock (s) s.CaptchaTokens.Add(token);
            return Results.Content($"""
                <!doctype html><html><head><meta charset="utf-8"><title>Проверка</title></head>
                <body style="font-family:sans-serif;text-align:center;padding-top:40px">
                <p>Стенд: проверка «я не робот»</p>
                <button onclick="window.chrome.webview.postMessage('{token}')">Я не робот</button>
                </body></html>
                """, "text/html; charset=utf-8");
        });

        app.MapPost("/auth/pair-code", (CodeRequest req, HttpRequest http, State s) =>
        {
            Account? acc;
            lock (s)
            {
                acc = s.PairCodes.Remove(req.Code ?? "", out var email) ? s.Accounts.GetValueOrDefault(email) : null;
            }
            return acc == null ? Refusal(404, "Код неверный или устарел") : Results.Ok(s.SignIn(acc, http));
        });

        app.MapPost("/auth/pair-sessions", (State s) =>
        {
            var id = Guid.NewGuid().ToString("N");
            lock (s) s.PairSessions[id] = new State.PairSession { ExpiresAt = DateTime.UtcNow.AddSeconds(State.PairSessionSeconds) };
            return Results.Ok(new { SessionId = id, ExpiresIn = State.PairSessionSeconds });
        });

        app.MapGet("/auth/pair-sessions/{id}", (string id, HttpRequest http, State s) =>
        {
            Account? acc;
            lock (s)
            {
                if (!s.PairSessions.TryGetValue(id, out var ps) || ps.ExpiresAt < DateTime.UtcNow)
                {
                    s.PairSessions.Remove(id);
                    return Refusal(404, "Сессия истекла");
                }
                if (ps.ConfirmedBy == null)
                    return Results.Accepted(null, new { Status = "pending" });
                s.PairSessions.Remove(id);
                acc = s.Accounts[ps.ConfirmedBy];
            }
            return Results.Ok(s.SignIn(acc, http));
        });

        app.MapPost("/auth/email/login", (EmailLoginRequest req, HttpRequest http, State s) =>
        {
            if (string.IsNullOrWhiteSpace(req.Email) || string.IsNullOrEmpty(req.Password))
                return Refusal(422, "Укажите почту и пароль");
            Account? acc;
            lock (s) acc = s.Accounts.GetValueOrDefault(req.Email.Trim());
            if (acc == null) return Refusal(404, "Аккаунт не найден");
            if (acc.Password != req.Password) return Refusal(401, "Неверная почта или пароль");
            if (!acc.Verified) return Refusal(403, "Подтвердите почту кодом из письма");
            return Results.Ok(s.SignIn(acc, http));
        });

        app.MapPost("/auth/email/register", (RegisterRequest req, State s) =>
        {
            var email = req.Email?.Trim() ?? "";
            if (!Regex.IsMatch(email, @".+@.+\..+") || (req.Password?.Length ?? 0) < 8)
                return Refusal(422, "Проверьте почту и пароль (не короче 8 символов)");
            lock (s)
            {
                if (req.CaptchaToken == null || !s.CaptchaTokens.Remove(req.CaptchaToken))
                    return Refusal(400, "Проверка «я не робот» не пройдена");
                if (s.Accounts.ContainsKey(email))
                    return Refusal(409, "Эта почта уже занята");
                s.Accounts[email] = new Account { Email = email, Password = req.Password!, DisplayName = req.DisplayName ?? "", Verified = false };
            }
            s.Mail(email, s.VerifyCodes, "код подтверждения почты");
            return Results.Ok(new { Email = email, Verified = false });
        });

        app.MapPost("/auth/email/verify", (EmailCodeRequest req, HttpRequest http, State s) =>
        {
            var acc = s.TakeCode(s.VerifyCodes, req.Email, req.Code);
            if (acc != null) lock (s) acc.Verified = true;
            return acc == null ? Refusal(400, "Код не подошёл или устарел") : Results.Ok(s.SignIn(acc, http));
        });

        app.MapPost("/auth/email/resend", (EmailCodeRequest req, State s) =>
        {
            bool waiting;
            lock (s) waiting = s.Accounts.TryGetValue(req.Email ?? "", out var acc) && !acc.Verified;
            if (waiting) s.Mail(req.Email!, s.VerifyCodes, "код подтверждения почты");
            return Results.Ok(new { });
        });

        // The reply is the same whether the address is registered or not.
        app.MapPost("/auth/email/code", (EmailCodeRequest req, State s) =>
        {
            bool known;
            lock (s) known = s.Accounts.TryGetValue(req.Email ?? "", out var acc) && acc.Verified;
            if (known) s.Mail(req.Email!, s.LoginCodes, "код для входа");
            return Results.Ok(new { });
        });

        app.MapPost("/auth/email/code/login", (EmailCodeRequest req, HttpRequest http, State s) =>
        {
            var acc = s.TakeCode(s.LoginCodes, req.Email, req.Code);
            return acc == null ? Refusal(400, "Код не подошёл или устарел") : Results.Ok(s.SignIn(acc, http));
        });

        // Unpaid: the trial is never granted here; only the control route grants a subscription.
        app.MapPost("/subscription/trial", (HttpRequest http, State s) =>
            s.Authorize(http) == null
                ? Results.Unauthorized()
                : Refusal(403, "Пробный период на стенде не выдаётся"));
    }
}
