namespace ServiceLib.Services.ZalbeLorCabinet;

public partial class CabinetApi
{
    /// <summary>The account's servers as share links, one a line; empty without a subscription.</summary>
    internal async Task<string> GetServerSubscriptionAsync(CancellationToken ct = default)
        => string.Join("\n", (await GetAsync<ServerList>("vpn/servers", ct)).Links);

    private sealed class ServerList
    {
        public List<string> Links { get; set; } = [];
    }
}
