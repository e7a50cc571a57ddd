using System.Text.Json;
using ServiceLib.Services.FastConnectCabinet.Client.Telegram;

namespace ServiceLib.Services.ZalbeLorCabinet;

/// <summary>Sign-in: pair code and pair session (phone, browser, Telegram bot), e-mail and password,
/// registration, code by e-mail.</summary>
public partial class CabinetApi
{
    /// <summary>Signs in with the 6-digit code the Telegram bot gives.</summary>
    public Task<AuthResponse> RedeemPairCodeAsync(string code)
        => PostAsync<AuthResponse>("auth/pair-code", new { code });

    /// <summary>A new pair session; a phone, the browser page or the bot confirms it.</summary>
    public Task<PairSession> CreatePairSessionAsync(CancellationToken ct = default)
        => PostAsync<PairSession>("auth/pair-sessions", null, ct);

    /// <summary>Null until the session is confirmed; an expired session answers 404.</summary>
    public async Task<AuthResponse?> PollPairSessionAsync(string sessionId, CancellationToken ct = default)
    {
        var r = await GetAsync($"auth/pair-sessions/{Uri.EscapeDataString(sessionId)}", ct);
        return r.ValueKind == JsonValueKind.Object && r.TryGetProperty("access_token", out _)
            ? r.Deserialize<AuthResponse>(Json)
            : null;
    }

    public Task<AuthResponse> EmailLoginAsync(string email, string password)
        => PostAsync<AuthResponse>("auth/email/login", new { email, password });

    /// <summary>Creates an unverified account and e-mails a code; <paramref name="captchaToken"/> comes from the captcha page.</summary>
    public Task EmailRegisterAsync(string displayName, string email, string password, string? referralCode, string captchaToken)
        => PostAsync("auth/email/register", new { displayName, email, password, referralCode, captchaToken });

    public Task<AuthResponse> VerifyEmailCodeAsync(string email, string code)
        => PostAsync<AuthResponse>("auth/email/verify", new { email, code });

    public Task ResendVerifyCodeAsync(string email) => PostAsync("auth/email/resend", new { email });

    public Task ActivateTrialAsync() => PostAsync("subscription/trial");

    public Task SendLoginCodeAsync(string email) => PostAsync("auth/email/code", new { email });

    public Task<AuthResponse> LoginByCodeAsync(string email, string code)
        => PostAsync<AuthResponse>("auth/email/code/login", new { email, code });
}
