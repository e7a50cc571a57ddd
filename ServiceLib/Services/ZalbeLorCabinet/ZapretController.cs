using ServiceLib.Common;

namespace ServiceLib.Services.ZalbeLorCabinet;

/// <summary>
/// «Игры и Discord»: zapret with a strategy from the cabinet's list. Zapret runs inside the tunnel
/// service, so everything goes through <see cref="TunServiceClient"/>. While the full tunnel is up
/// zapret pauses (all traffic goes through the VPN anyway) and comes back after it.
/// </summary>
public static class ZapretController
{
    private const string PausedNote = "на паузе, пока работает полный туннель";

    private static ZapretStrategy.SavedState Saved => ZapretStrategy.Saved;

    public static ZapretStrategy? Current => Saved.Strategies.FirstOrDefault(s => s.Name == Saved.Current) ?? Saved.Strategies.FirstOrDefault();

    public static string Note { get; private set; } = "";

    /// <summary>Takes the cabinet's current list; the last one stays when the cabinet can't be reached.</summary>
    public static async Task RefreshFromServerAsync(CabinetApi api)
    {
        try
        {
            var list = await api.GetZapretStrategiesAsync();
            if (list.Count == 0)
                return;
            lock (Saved)
                Saved.Strategies = list;
            ZapretStrategy.Save();
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Zapret.Refresh", ex);
        }
    }

    /// <summary>"" when the bypass runs with the current strategy, else the text for the user.</summary>
    public static Task<string> EnableAsync() => StartAsync(Current);

    /// <summary>The next strategy of the list, round the end.</summary>
    public static Task<string> TryNextAsync()
    {
        var list = Saved.Strategies;
        if (list.Count < 2)
            return Task.FromResult(list.Count == 0 ? NoListText : "Других способов пока нет — попробуйте позже");
        var at = Current is { } cur ? list.IndexOf(cur) : -1;
        return StartAsync(list[(at + 1) % list.Count]);
    }

    public static async Task DisableAsync()
    {
        Saved.Enabled = false;
        ZapretStrategy.Save();
        Note = "";
        await TunServiceClient.Instance.StopZapretAsync();
    }

    /// <summary>Starts zapret again when it should run and doesn't; false when it can't be started.</summary>
    public static async Task<bool> EnsureRunningAsync()
    {
        if (!ZapretStrategy.Enabled)
            return true;
        var status = await TunServiceClient.Instance.StatusAsync();
        if (status == null)
            return false;
        if (TunServiceClient.TunnelUp(status))
        {
            Note = PausedNote;
            return true;
        }
        if (Current is { } cur && status["zapret"]?.GetValue<string>() == cur.Name)
        {
            Note = "";
            return true;
        }
        return await StartAsync(Current) == "";
    }

    /// <summary>After a network change or a resume: restart zapret so it takes the new network.</summary>
    public static async Task RecheckAsync()
    {
        if (!ZapretStrategy.Enabled)
            return;
        await TunServiceClient.Instance.StopZapretAsync();
        await EnsureRunningAsync();
    }

    /// <summary>Before the full tunnel comes up: zapret stops, the user's choice stays.</summary>
    public static async Task PauseForTunnelAsync()
    {
        if (!ZapretStrategy.Enabled)
            return;
        Note = PausedNote;
        await TunServiceClient.Instance.StopZapretAsync();
    }

    private const string NoListText = "список способов не загрузился — проверьте интернет и попробуйте ещё раз";

    private static async Task<string> StartAsync(ZapretStrategy? strategy)
    {
        if (strategy == null)
            return NoListText;
        var status = await TunServiceClient.Instance.StatusAsync();
        var tunnel = TunServiceClient.TunnelUp(status);
        var error = tunnel ? "" : await TunServiceClient.Instance.StartZapretAsync(strategy);
        if (error.Length > 0)
            return error;
        Saved.Current = strategy.Name;
        Saved.Enabled = true;
        ZapretStrategy.Save();
        Note = tunnel ? PausedNote : "";
        return "";
    }
}
