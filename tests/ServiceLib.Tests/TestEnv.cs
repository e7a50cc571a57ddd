using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServiceLib.Tests;

/// <summary>One data folder for the run, and the cabinet stand-in started on a free loopback port when first asked for.</summary>
internal static class TestEnv
{
    public static string DataDir { get; private set; } = "";

    [ModuleInitializer]
    internal static void Init()
    {
        DataDir = Directory.CreateTempSubdirectory("servicelib-tests-").FullName;
        Environment.SetEnvironmentVariable("APP_DATA_DIR", DataDir);
    }

    private static readonly Lazy<string> CabinetUrl = new(() =>
    {
        var url = $"http://127.0.0.1:{FreePort()}/";
        CabinetServer.StubApp.Build(url.TrimEnd('/')).StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("CABINET_URL", url);
        return url;
    });

    /// <summary>The stand-in's base address; CABINET_URL points CabinetApi at it.</summary>
    public static string Cabinet => CabinetUrl.Value;

    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
