using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using CabinetServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using ServiceLib.Common;
using ServiceLib.Services.ZalbeLorCabinet;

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

    private static WebApplication? _app;

    private static readonly Lazy<string> CabinetUrl = new(() =>
    {
        var url = $"http://127.0.0.1:{Utils.FreePort()}/";
        _app = StubApp.Build(url.TrimEnd('/'));
        _app.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("CABINET_URL", url);
        return url;
    });

    /// <summary>The stand-in's base address; CABINET_URL points CabinetApi at it.</summary>
    public static string Cabinet => CabinetUrl.Value;

    public static State State => (_ = Cabinet) is not null ? _app!.Services.GetRequiredService<State>() : null!;

    /// <summary>A client signed in as the seeded account (sign-in itself is tested through the API).</summary>
    public static CabinetApi SignedIn(string email = State.DemoEmail)
    {
        var state = State;
        var acc = state.Accounts[email];
        var api = new CabinetApi();
        api.HandleAuthResponse(new AuthResponse { AccessToken = state.IssueToken(acc), Email = acc.Email, DisplayName = acc.DisplayName });
        return api;
    }

    /// <summary>For the tests' own calls to the stand-in.</summary>
    public static readonly HttpClient Http = new();

    /// <summary>A test's own call to the stand-in's control route (credit, subscription, …).</summary>
    public static async Task ControlAsync(string path, object body)
    {
        var resp = await Http.PostAsJsonAsync(Cabinet + path.TrimStart('/'), body);
        resp.EnsureSuccessStatusCode();
    }
}
