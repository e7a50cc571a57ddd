using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Models.Configs;

namespace ServiceLib.Services.ZalbeLorCabinet;

/// <summary>Keeps the server list in step with the account's subscription in the cabinet.</summary>
public static class ZalbeLorStartupService
{
    private const string SubId = "zalbelor-cabinet-sub";

    /// <summary>Replaces the profiles under "zalbelor-cabinet-sub" with the account's servers.</summary>
    /// <param name="update">Told of the outcome: (refreshed, message).</param>
    /// <returns>false when the list could not be fetched; the stored profiles then stay.</returns>
    public static async Task<bool> RefreshConfigsAsync(Config config, CabinetApi api, Func<bool, string, Task> update)
    {
        if (!api.IsLoggedIn)
        {
            await update(false, "вход не выполнен");
            return false;
        }
        try
        {
            var links = await api.GetServerSubscriptionAsync();
            var count = await ConfigHandler.AddBatchServers(config, links, SubId, true);
            Logging.SaveLog($"StartupService: серверов из кабинета — {count}");
            await update(true, $"серверов: {count}");
            return true;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("StartupService.RefreshConfigs", ex);
            await update(false, ex.Message);
            return false;
        }
    }
}
