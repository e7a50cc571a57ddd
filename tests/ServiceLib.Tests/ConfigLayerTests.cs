/*
 * Checks the import and persistence layer: ConfigHandler turns share links, plain or
 * Base64-encoded, into profiles grouped by subscription id, AppManager serves them back, and
 * config changes together with the default server reload in a new AppManager. Profiles and config
 * are shared between tests through AppManager.Instance, so the second test puts back the port and
 * autorun values it changes.
 */
using System.Text;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;

namespace ServiceLib.Tests;

public class ConfigLayerTests
{
    private const string Reality = "vless://0b5c3a4e-1111-4222-8333-944455556666@de.example.net:443?encryption=none&security=reality&sni=www.example.com&fp=chrome&pbk=PUBKEY&sid=ab12&type=tcp&flow=xtls-rprx-vision#%F0%9F%87%A9%F0%9F%87%AA%20Berlin%20(VLESS)";
    private const string Tls = "vless://0b5c3a4e-1111-4222-8333-944455550000@[2001:db8::1]:8443?security=tls&sni=nl.example.net&type=ws&path=%2Fws&host=cdn.example.net#NL";
    private const string Trojan = "trojan://secret@fi.example.net:443?sni=fi.example.net";

    [Fact]
    public async Task Base64SubscriptionImportsGoodLinksSkipsBadOnesAndReplacesBySubId()
    {
        var config = AppManager.Instance.Config;
        var text = string.Join("\n", Reality, "vless://no-host-or-port", Tls, "ss://whatever", Trojan);
        var added = await ConfigHandler.AddBatchServers(config, Convert.ToBase64String(Encoding.UTF8.GetBytes(text)), "sub-a", false);
        // Of the five lines, the one without host and port and the "ss" one are skipped, leaving 3
        // added.
        Assert.Equal(3, added);
        await ConfigHandler.AddBatchServers(config, Tls, "sub-b", false);

        var a = (await AppManager.Instance.ProfileItems("sub-a"))!;
        Assert.Equal(3, a.Count);
        var de = a[0];
        // The fragment is percent-decoded into the remark, the Reality parameters go to their own
        // fields, and the flow goes into the protocol extra.
        Assert.Equal(("🇩🇪 Berlin (VLESS)", "de.example.net", 443, "reality", "xtls-rprx-vision"),
            (de.Remarks, de.Address, de.Port, de.StreamSecurity, de.GetProtocolExtra()?.Flow));
        Assert.Equal(("PUBKEY", "ab12", "chrome"), (de.PublicKey, de.ShortId, de.Fingerprint));
        // The IPv6 host comes without its brackets, and the ws path is decoded from %2F.
        Assert.Equal(("2001:db8::1", "ws", "/ws", "cdn.example.net"), (a[1].Address, a[1].Network, a[1].Path, a[1].RequestHost));
        // A trojan link with no fragment gets "host:port" as its remark and tls security.
        Assert.Equal((EConfigType.Trojan, "tls", "fi.example.net:443"), (a[2].ConfigType, a[2].StreamSecurity, a[2].Remarks));
        // GetProfileItem returns the very instance that was listed.
        Assert.Same(de, await AppManager.Instance.GetProfileItem(de.IndexId));
        // An empty sub id lists every profile: at least the 3 here plus the one under sub-b, and
        // more if other tests added some.
        Assert.True((await AppManager.Instance.ProfileItems(""))!.Count >= 4);

        // A repeated import keeps the ids; a subscription refresh (isSub) replaces the sub's profiles.
        Assert.Equal(1, await ConfigHandler.AddBatchServers(config, Reality, "sub-a", true));
        // After the refresh, sub-a holds only the Berlin profile, and it keeps its earlier
        // IndexId.
        Assert.Equal([de.IndexId], (await AppManager.Instance.ProfileItems("sub-a"))!.Select(p => p.IndexId));

        await ConfigHandler.RemoveServersViaSubid(config, "sub-a", false);
        Assert.Empty((await AppManager.Instance.ProfileItems("sub-a"))!);
        // Removing by sub id leaves the other subscription's profile in place.
        Assert.Single((await AppManager.Instance.ProfileItems("sub-b"))!);
    }

    [Fact]
    public async Task ConfigAndDefaultServerSurviveAFreshLoad()
    {
        var config = AppManager.Instance.Config;
        await ConfigHandler.AddBatchServers(config, Reality, "sub-keep", true);
        var id = (await AppManager.Instance.ProfileItems("sub-keep"))![0].IndexId;
        config.Inbound[0].LocalPort = 20808;
        config.GuiItem.AutoRun = true;
        // A fresh AppManager must read back the default id, the port and the autorun flag, so all
        // three are expected to be written by this point.
        await ConfigHandler.SetDefaultServerIndex(config, id);

        var fresh = new AppManager();
        Assert.Equal((id, 20808, true), (fresh.Config.IndexId, fresh.Config.Inbound[0].LocalPort, fresh.Config.GuiItem.AutoRun));
        Assert.Equal("de.example.net", (await fresh.GetProfileItem(id))?.Address);

        // Puts back the values other tests expect and saves them.
        config.Inbound[0].LocalPort = 10808;
        config.GuiItem.AutoRun = false;
        await AppManager.Instance.SaveConfig(config);
    }
}
