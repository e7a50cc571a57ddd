namespace ServiceLib.Services.FastConnectCabinet.Client.Telegram;

/// <summary>A pair session: its id goes into the QR codes and the bot link.</summary>
public class PairSession
{
    public string SessionId { get; set; } = "";

    /// <summary>Seconds until the session expires.</summary>
    public int ExpiresIn { get; set; }
}
