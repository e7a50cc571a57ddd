using System.Security.Cryptography;

namespace CabinetServer;

public partial class Account
{
    /// <summary>A new registration stays unverified until the e-mailed code comes back.</summary>
    public bool Verified { get; set; } = true;
}

/// <summary>Sign-in state: captcha tokens, e-mailed codes, bot pair codes and pair sessions.</summary>
public partial class State
{
    public sealed class PairSession
    {
        public DateTime ExpiresAt { get; init; }

        /// <summary>The account that confirmed the session (phone, browser or bot), or null while waiting.</summary>
        public string? ConfirmedBy { get; set; }
    }

    public const int PairSessionSeconds = 300;

    public HashSet<string> CaptchaTokens { get; } = new();

    /// <summary>E-mail → the code of the address's confirmation letter.</summary>
    public Dictionary<string, string> VerifyCodes { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>E-mail → the one-time sign-in code sent to it.</summary>
    public Dictionary<string, string> LoginCodes { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>E-mail → the code of the last letter sent there (the mailbox the control route reads).</summary>
    public Dictionary<string, string> LastMailCode { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>6-digit code the bot gave → account e-mail.</summary>
    public Dictionary<string, string> PairCodes { get; } = new();

    public Dictionary<string, PairSession> PairSessions { get; } = new();

    public static string NewCode() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");

    /// <summary>"Sends" a letter with a code: keeps it for the control route and prints it on the console.</summary>
    public void Mail(string email, Dictionary<string, string> codes, string subject)
    {
        var code = NewCode();
        lock (this)
        {
            codes[email] = code;
            LastMailCode[email] = code;
        }
        Console.WriteLine($"[mail] {email}: {subject}: {code}");
    }

    /// <summary>Uses up a mailed code: the account it was sent to, or null when it is wrong or spent.</summary>
    public Account? TakeCode(Dictionary<string, string> codes, string? email, string? code)
    {
        lock (this)
        {
            if (!codes.TryGetValue(email ?? "", out var sent) || sent != code) return null;
            codes.Remove(email!);
            return Accounts[email!];
        }
    }

    /// <summary>Signs the account in from the requesting device: lists the device and issues a token.</summary>
    public object SignIn(Account account, HttpRequest request)
    {
        TouchDevice(account, request);
        return new { AccessToken = IssueToken(account), account.Email, account.DisplayName };
    }
}
