using System.ComponentModel;
using System.Diagnostics;
using ServiceLib.Common;

namespace ServiceLib.Services.ZalbeLorCabinet;

/// <summary>Closes other VPN clients before connecting: two VPNs at once overwrite each other's routes.</summary>
public static class RivalVpnGuard
{
    /// <summary>Process names of other VPN clients.</summary>
    private static readonly string[] Names =
    [
        "openvpn", "openvpn-gui", "wireguard", "AmneziaVPN", "amneziawg", "Outline", "ProtonVPN", "NordVPN",
        "ExpressVPN", "Windscribe", "hiddify", "HiddifyNext", "nekoray", "nekobox", "clash-verge", "Clash for Windows",
        "psiphon3", "Happ"
    ];

    /// <summary>Closes every such process; those that run with higher rights than ours are returned as Blocked.</summary>
    public static RivalStopResult StopAll()
    {
        var result = new RivalStopResult();
        foreach (var name in Names)
        {
            foreach (var process in Process.GetProcessesByName(name))
            {
                using (process)
                {
                    try
                    {
                        process.Kill(true);
                        process.WaitForExit(3000);
                        AddOnce(result.Stopped, name);
                    }
                    catch (Win32Exception ex)
                    {
                        Logging.SaveLog($"RivalVpnGuard: {name} — {ex.Message}");
                        AddOnce(result.Blocked, name);
                    }
                    catch (InvalidOperationException)
                    {
                        // it exited meanwhile
                    }
                }
            }
        }
        return result;
    }

    private static void AddOnce(List<string> list, string name)
    {
        if (!list.Contains(name))
            list.Add(name);
    }
}

public class RivalStopResult
{
    public List<string> Stopped { get; } = [];

    public List<string> Blocked { get; } = [];

    public bool HasBlocked => Blocked.Count > 0;
}
