namespace CabinetServer;

/// <summary>One account of the stand-in; each State.&lt;Topic&gt;.cs part adds the fields of its topic.</summary>
public partial class Account
{
    public required string Email { get; set; }
    public string Password { get; set; } = "";
    public string DisplayName { get; set; } = "";

    /// <summary>Starts at zero; only the control route credits it.</summary>
    public decimal Balance { get; set; }

    /// <summary>Null: no subscription. Only the control route grants one.</summary>
    public DateTime? SubscriptionUntil { get; set; }
}

/// <summary>The stand-in's in-memory state; each State.&lt;Topic&gt;.cs part adds its topic. Lock on it to change it.</summary>
public partial class State
{
    public const string DemoEmail = "demo@example.com";
    public const string DemoPassword = "demo-password";

    public Dictionary<string, Account> Accounts { get; } = new(StringComparer.OrdinalIgnoreCase)
    {
        [DemoEmail] = new Account { Email = DemoEmail, Password = DemoPassword, DisplayName = "Демо" }
    };

    /// <summary>Bearer token → account e-mail.</summary>
    public Dictionary<string, string> Tokens { get; } = new();

    /// <summary>The account the request's bearer token belongs to, or null.</summary>
    public Account? Authorize(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal))
            return null;
        lock (this)
            return Tokens.TryGetValue(header[7..], out var email) && Accounts.TryGetValue(email, out var acc) ? acc : null;
    }

    public string IssueToken(Account account)
    {
        var token = Guid.NewGuid().ToString("N");
        lock (this)
            Tokens[token] = account.Email;
        return token;
    }
}
