/*
 * Runs the proxy core and the connection logic end to end on loopback: it builds a core config
 * from an imported profile, starts the core and relays a CONNECT through its inbound, loads the
 * server list from the cabinet, falls back to the built-in emergency link when the cabinet can't
 * be reached, and lets FailoverMonitor switch servers when a probe stops answering. Echo provides
 * local TCP endpoints that return what they receive, and ListeningAsync waits for the core's port
 * to open. The tests share AppManager.Instance.Config, CoreManager and the static FailoverMonitor
 * and VpnModeSettings, and they put back the modes, environment variables and core state they
 * change.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Handler.Builder;
using ServiceLib.Manager;
using ServiceLib.Models.Entities;
using ServiceLib.Services.ZalbeLorCabinet;

namespace ServiceLib.Tests;

public class ConnectingTests
{
    /// <summary>
    /// The placeholders take host, port and remark, so one template yields profiles for any
    /// address.
    /// </summary>
    private const string Reality = "vless://0b5c3a4e-1111-4222-8333-944455556666@{0}:{1}?security=reality&sni=www.example.com&fp=chrome&pbk=PUBKEY&sid=ab12&type=tcp&flow=xtls-rprx-vision#{2}";

    [Fact]
    public async Task CoreRunsTheBuiltConfigRelaysThroughTheInboundAndStops()
    {
        var config = AppManager.Instance.Config;
        // A free port for the inbound keeps the core from clashing with anything already
        // listening.
        config.Inbound[0].LocalPort = Utils.FreePort();
        await ConfigHandler.AddBatchServers(config, string.Format(Reality, "de.example.net", 443, "DE"), "sub-core", true);
        var profile = (await AppManager.Instance.ProfileItems("sub-core"))![0];

        config.TunModeItem.EnableTun = true;
        // The test expects the build to fail with TUN enabled; proxy mode must succeed, with this
        // profile as the context's node and no pre-socks stage.
        Assert.False((await CoreConfigContextBuilder.BuildAll(config, profile)).Success);
        config.TunModeItem.EnableTun = false;
        var build = await CoreConfigContextBuilder.BuildAll(config, profile);
        Assert.True(build.Success);
        Assert.Same(profile, build.MainResult!.Context!.Node);
        Assert.Null(build.PreSocksResult);

        // The window's full-tunnel routing: private addresses direct, the rest through the server.
        var routed = build.MainResult.Context with
        {
            RoutingItem = new RoutingItem { RuleSet = "[{\"remarks\":\"lan\",\"outboundTag\":\"direct\",\"ip\":[\"geoip:private\"]},{\"outboundTag\":\"proxy\",\"port\":\"0-65535\"}]" }
        };
        using var echo = Echo(out var echoPort);
        await CoreManager.Instance.LoadCore(routed);
        try
        {
            // LoadCore writes the built config to core-config.json in the data folder; the test
            // reads it back to check the inbound port, the VLESS outbound and its Reality key.
            var core = JsonNode.Parse(File.ReadAllText(Utils.DataPath("core-config.json")))!;
            Assert.Equal(config.Inbound[0].LocalPort, (int)core["inbounds"]![0]!["port"]!);
            var proxy = core["outbounds"]![0]!;
            Assert.Equal(("vless", "de.example.net", "xtls-rprx-vision", "PUBKEY"), ((string)proxy["protocol"]!,
                (string)proxy["settings"]!["vnext"]![0]!["address"]!, (string)proxy["settings"]!["vnext"]![0]!["users"]![0]!["flow"]!,
                (string)proxy["streamSettings"]!["realitySettings"]!["publicKey"]!));
            var rule = core["routing"]!["rules"]![0]!.AsObject();
            // The written rule keeps the "direct" tag, gets type "field", and has no "remarks"
            // key.
            Assert.Equal(("direct", "field", false), ((string)rule["outboundTag"]!, (string)rule["type"]!, rule.ContainsKey("remarks")));

            Assert.True(await ListeningAsync(config.Inbound[0].LocalPort));
            // The window's KillOrphanCoreAsync finds a left-over core by this name under the app folder.
            Assert.Contains(Process.GetProcessesByName("xray"), p => p.MainModule?.FileName.StartsWith(Utils.StartupPath()) == true);
            // Speaks HTTP CONNECT to the inbound; a "200" reply means the tunnel to the echo port
            // is open, and then "hello" must come straight back.
            using var tcp = new TcpClient();
            await tcp.ConnectAsync(IPAddress.Loopback, config.Inbound[0].LocalPort);
            var s = tcp.GetStream();
            await s.WriteAsync(Encoding.ASCII.GetBytes($"CONNECT 127.0.0.1:{echoPort} HTTP/1.1\r\nHost: x\r\n\r\n"));
            var buf = new byte[256];
            var head = Encoding.ASCII.GetString(buf, 0, await s.ReadAsync(buf));
            Assert.StartsWith("HTTP/1.1 200", head);
            await s.WriteAsync("hello"u8.ToArray());
            Assert.Equal("hello", Encoding.ASCII.GetString(buf, 0, await s.ReadAsync(buf)));
        }
        finally
        {
            // Stops the core even when an assertion fails, so later tests find the port free.
            await CoreManager.Instance.CoreStop();
        }
        // Once the core is stopped nothing listens on the inbound, so the ping reports a negative
        // value.
        Assert.True(await FailoverMonitor.DisplayPingAsync("127.0.0.1", config.Inbound[0].LocalPort, 1000) < 0);
    }

    [Fact]
    public async Task ServerListComesFromTheCabinetOnlyWithASubscription()
    {
        var (api, email) = NewAccount.SignIn();
        var config = AppManager.Instance.Config;
        // Progress updates are ignored; only the result of the refresh matters here.
        Task NoUpdate(bool ok, string msg) => Task.CompletedTask;

        // Without a subscription the refresh still succeeds but leaves the cabinet's sub id empty.
        Assert.True(await ZalbeLorStartupService.RefreshConfigsAsync(config, api, NoUpdate));
        Assert.Empty((await AppManager.Instance.ProfileItems("zalbelor-cabinet-sub"))!);

        await TestEnv.ControlAsync("/control/subscription", new { email, days = 30 });
        Assert.True(await ZalbeLorStartupService.RefreshConfigsAsync(config, api, NoUpdate));
        var servers = (await AppManager.Instance.ProfileItems("zalbelor-cabinet-sub"))!;
        Assert.Equal(3, servers.Count);
        Assert.All(servers, p => Assert.Equal("127.0.0.1", p.Address));
        Assert.Equal("🇩🇪 Германия (VLESS TCP+Reality)", servers[0].Remarks);
        Assert.True(await FailoverMonitor.DisplayPingAsync(servers[0].Address, servers[0].Port, 3000) > 0);
    }

    [Fact]
    public async Task WhenTheCabinetCannotBeReachedTheEmergencyAccessTakesOver()
    {
        var config = AppManager.Instance.Config;
        // Puts one profile under the cabinet's sub id, so the test can see it survive a failed
        // refresh.
        await ConfigHandler.AddBatchServers(config, string.Format(Reality, "de.example.net", 443, "DE"), "zalbelor-cabinet-sub", true);
        var cabinet = TestEnv.Cabinet;
        // CabinetApi reads CABINET_URL when it is constructed, so the unreachable address affects
        // only this client, and the variable is restored at once for other tests. Nothing listens
        // on a free port, so every request fails.
        Environment.SetEnvironmentVariable("CABINET_URL", $"http://127.0.0.1:{Utils.FreePort()}/");
        var api = new CabinetApi();
        Environment.SetEnvironmentVariable("CABINET_URL", cabinet);
        // Gives the client a token, so the refresh goes as far as the network call.
        api.HandleAuthResponse(new AuthResponse { AccessToken = "kept" });

        // The refresh fails without throwing and the own list stays: the window then decides on the backup.
        Assert.False(await ZalbeLorStartupService.RefreshConfigsAsync(config, api, (_, _) => Task.CompletedTask));
        Assert.Single((await AppManager.Instance.ProfileItems("zalbelor-cabinet-sub"))!);

        // The window's backup: the built-in link under its own sub id, runnable by the core, removed afterwards.
        Assert.Equal(1, await ConfigHandler.AddBatchServers(config, FcBeacon.EmergencyVless(), "fastconnect-emergency", false));
        var emergency = (await AppManager.Instance.ProfileItems("fastconnect-emergency"))!.Single();
        Assert.True((await CoreConfigContextBuilder.BuildAll(config, emergency)).Success);
        await ConfigHandler.RemoveServersViaSubid(config, "fastconnect-emergency", false);
        Assert.Empty((await AppManager.Instance.ProfileItems("fastconnect-emergency"))!);
        Assert.Single((await AppManager.Instance.ProfileItems("zalbelor-cabinet-sub"))!);
        api.Logout();
    }

    [Fact]
    public async Task FailoverSwitchesToABackupWhenTrafficStopsThroughTheCore()
    {
        // FAILOVER_PROBE points at this echo, so disposing it later makes traffic appear to stop;
        // FAILOVER_CHECK_MS shortens the check interval to 150 ms.
        var probe = Echo(out var probePort);
        Environment.SetEnvironmentVariable("FAILOVER_PROBE", $"127.0.0.1:{probePort}");
        Environment.SetEnvironmentVariable("FAILOVER_CHECK_MS", "150");
        var config = AppManager.Instance.Config;
        config.Inbound[0].LocalPort = Utils.FreePort();
        using var backupServer = Echo(out var backupPort);
        // The main server points at a new free port where nothing listens, and the backup at the
        // echo on localhost; both import under sub-fo in that order.
        await ConfigHandler.AddBatchServers(config, string.Join("\n",
            string.Format(Reality, "127.0.0.1", Utils.FreePort(), "main"),
            string.Format(Reality, "localhost", backupPort, "backup")), "sub-fo", true);
        // Index 0 is main and index 1 is backup, following the import order.
        var (main, backup) = ((await AppManager.Instance.ProfileItems("sub-fo"))![0].IndexId, (await AppManager.Instance.ProfileItems("sub-fo"))![1].IndexId);
        config.IndexId = main;
        var switched = new TaskCompletionSource<string>();
        try
        {
            await CoreManager.Instance.LoadCore(config);
            Assert.True(await ListeningAsync(config.Inbound[0].LocalPort));
            Assert.True(await FailoverMonitor.TunnelWorksAsync(config));
            // The callback records the id the monitor switches to; TrySetResult keeps a second
            // switch from throwing.
            FailoverMonitor.Start(config, id => { switched.TrySetResult(id); return Task.CompletedTask; });

            // In full-tunnel mode only the watched server is pinged directly.
            VpnModeSettings.Mode = EVpnMode.Tunnel;
            var skipped = 0L;
            // Polls up to 50 times, 100 ms apart (about 5 seconds), until the ping of the
            // unwatched backup returns -2, which marks it as skipped; no switch may have happened
            // by then.
            for (var i = 0; i < 50 && skipped != -2; i++)
            {
                await Task.Delay(100);
                skipped = await FailoverMonitor.DisplayPingAsync("localhost", backupPort, 1000);
            }
            Assert.Equal(-2, skipped);
            VpnModeSettings.Mode = EVpnMode.Proxy;
            Assert.False(switched.Task.IsCompleted);

            var version = FailoverMonitor.MarksVersion;
            // Closing the probe makes the tunnel check fail; within 10 seconds the monitor must
            // switch to the backup, mark main as failed and raise MarksVersion.
            probe.Dispose();
            Assert.False(await FailoverMonitor.TunnelWorksAsync(config));
            Assert.Equal(backup, await switched.Task.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.True(FailoverMonitor.FailedRecently(main));
            Assert.True(FailoverMonitor.MarksVersion > version);

            // A disconnect stops the watch: in full-tunnel mode every server is pinged again.
            FailoverMonitor.Stop();
            VpnModeSettings.Mode = EVpnMode.Tunnel;
            // After Stop, the backup answers a real ping even in full-tunnel mode.
            Assert.True(await FailoverMonitor.DisplayPingAsync("localhost", backupPort, 3000) > 0);
        }
        finally
        {
            // Runs whether or not an assertion fails: it stops the watch, sets proxy mode again,
            // stops the core and clears both variables.
            FailoverMonitor.Stop();
            VpnModeSettings.Mode = EVpnMode.Proxy;
            await CoreManager.Instance.CoreStop();
            Environment.SetEnvironmentVariable("FAILOVER_PROBE", null);
            Environment.SetEnvironmentVariable("FAILOVER_CHECK_MS", null);
        }

        // RemapIds moves the failure mark from the old id to the new one, and MarkWorking then
        // clears it.
        FailoverMonitor.RemapIds(new Dictionary<string, string> { [main] = "renamed" });
        Assert.Equal((false, true), (FailoverMonitor.FailedRecently(main), FailoverMonitor.FailedRecently("renamed")));
        FailoverMonitor.MarkWorking("renamed");
        Assert.False(FailoverMonitor.FailedRecently("renamed"));
    }

    [Fact]
    public void ModeSettingsSurviveAReload()
    {
        (VpnModeSettings.AutoSelect, VpnModeSettings.AutoConnect, VpnModeSettings.WasConnected, VpnModeSettings.Mode) = (false, true, true, EVpnMode.Tunnel);
        // Reload must return the values just assigned, so the test expects the assignments to be
        // persisted; Tunnel mode reads back as IsFullTunnel.
        VpnModeSettings.Reload();
        Assert.Equal((false, true, true, true), (VpnModeSettings.AutoSelect, VpnModeSettings.AutoConnect, VpnModeSettings.WasConnected, VpnModeSettings.IsFullTunnel));
        (VpnModeSettings.AutoSelect, VpnModeSettings.AutoConnect, VpnModeSettings.WasConnected, VpnModeSettings.Mode) = (true, false, false, EVpnMode.Proxy);
    }

    /// <summary>A loopback server that echoes what it gets.</summary>
    private static TcpListener Echo(out int port)
    {
        // Port 0 lets the system pick a free port, which is then read from the bound endpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                // Accepting fails once the listener is stopped or disposed, and that ends the
                // loop.
                try { client = await listener.AcceptTcpClientAsync(); }
                catch { return; }
                _ = Task.Run(async () =>
                {
                    // Each client is served on its own task, which copies its stream back to
                    // itself until the peer closes; any error just closes the client.
                    using (client)
                        try { await client.GetStream().CopyToAsync(client.GetStream()); } catch { }
                });
            }
        });
        return listener;
    }

    private static async Task<bool> ListeningAsync(int port)
    {
        // Checks up to 100 times, 100 ms apart, so the core gets about 10 seconds to open its
        // port.
        for (var i = 0; i < 100; i++)
        {
            if (await Utils.ListensAsync(port))
                return true;
            await Task.Delay(100);
        }
        return false;
    }
}
