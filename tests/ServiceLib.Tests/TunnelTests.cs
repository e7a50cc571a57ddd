/*
 * Tests the tunnel service client and the zapret controller against a TunServer started in-process
 * on a unique named pipe. TUN_PIPE selects the pipe the client talks to, so each test sets it
 * before any call. The server's State records what the client asked for, so assertions can check
 * the port, the bypass list and the active zapret strategy.
 */
using System.Net;
using System.Net.Sockets;
using ServiceLib.Services.ZalbeLorCabinet;
using TunService;

namespace ServiceLib.Tests;

public class TunnelTests
{
    private static TunServer StartService()
    {
        // An 8-hex-character random suffix keeps pipe names distinct between tests.
        var pipe = "zl-test-" + Guid.NewGuid().ToString("N")[..8];
        Environment.SetEnvironmentVariable("TUN_PIPE", pipe);
        return TunServer.Start(pipe);
    }

    [Fact]
    public async Task TunnelStartsIntoTheCorePortAndStops()
    {
        // No server listens on this pipe, so QueryState reports NotInstalled and StartAsync
        // returns non-empty error text; an empty string means success.
        Environment.SetEnvironmentVariable("TUN_PIPE", "zl-test-nobody");
        Assert.Equal(TunServiceClient.ServiceState.NotInstalled, TunServiceClient.QueryState());
        Assert.NotEqual("", await TunServiceClient.Instance.StartAsync(10808, ["127.0.0.1"]));

        await using var service = StartService();
        // Port 0 lets the OS pick a free port. This listener is the core port the tunnel is
        // started into.
        var core = new TcpListener(IPAddress.Loopback, 0);
        core.Start();
        var port = ((IPEndPoint)core.LocalEndpoint).Port;
        Assert.True(await TunServiceClient.Instance.EnsureAvailableAsync(_ => { }));

        Assert.Equal("", await TunServiceClient.Instance.StartAsync(port, ["127.0.0.1", "localhost"]));
        Assert.True(await TunServiceClient.Instance.IsTunnelRunningAsync());
        Assert.Equal(port, service.State.Port);
        Assert.Contains("127.0.0.1", service.State.Bypass);

        await TunServiceClient.Instance.StopAsync();
        Assert.False(await TunServiceClient.Instance.IsTunnelRunningAsync());

        core.Stop();
        // Once the listener is stopped, starting fails with error text that names the port, and
        // the service keeps the tunnel down.
        Assert.Contains(port.ToString(), await TunServiceClient.Instance.StartAsync(port, ["127.0.0.1"]));
        Assert.False(service.State.TunnelUp);
    }

    [Fact]
    public async Task ZapretEnablesSwitchesStrategyPausesForTunnelAndDisables()
    {
        await using var service = StartService();
        // This loads the strategy list for the signed-in account from the cabinet before enabling.
        await ZapretController.RefreshFromServerAsync(TestEnv.SignedIn());

        Assert.Equal("", await ZapretController.EnableAsync());
        Assert.True(ZapretStrategy.Enabled);
        var first = ZapretController.Current!.Name;
        Assert.Equal(first, service.State.Zapret);

        Assert.Equal("", await ZapretController.TryNextAsync());
        Assert.NotEqual(first, ZapretController.Current!.Name);
        Assert.Equal(ZapretController.Current.Name, service.State.Zapret);

        // While the tunnel is up, EnsureRunningAsync still returns true, but the service holds no
        // strategy and Note explains the pause.
        await ZapretController.PauseForTunnelAsync();
        var core = new TcpListener(IPAddress.Loopback, 0);
        core.Start();
        Assert.Equal("", await TunServiceClient.Instance.StartAsync(((IPEndPoint)core.LocalEndpoint).Port, ["127.0.0.1"]));
        Assert.True(await ZapretController.EnsureRunningAsync());
        Assert.Null(service.State.Zapret);
        Assert.NotEqual("", ZapretController.Note);
        await TunServiceClient.Instance.StopAsync();
        core.Stop();
        // After the tunnel stops, the same strategy is pushed to the service again.
        Assert.True(await ZapretController.EnsureRunningAsync());
        Assert.Equal(ZapretController.Current.Name, service.State.Zapret);

        await ZapretController.DisableAsync();
        Assert.False(ZapretStrategy.Enabled);
        Assert.Null(service.State.Zapret);
    }
}
