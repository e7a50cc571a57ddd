namespace ServiceLib.Services.ZalbeLorCabinet;

public partial class CabinetApi
{
    /// <summary>The account's servers as share links, one a line; empty without a subscription.</summary>
    internal async Task<string> GetServerSubscriptionAsync()
        => string.Join("\n", (await GetAsync<ServerList>("vpn/servers")).Links);

    private sealed class ServerList
    {
        public List<string> Links { get; set; } = [];
    }
}
