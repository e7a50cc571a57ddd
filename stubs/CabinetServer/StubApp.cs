using System.Text.Json;

namespace CabinetServer;

public static class StubApp
{
    public static WebApplication Build(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        builder.Services.ConfigureHttpJsonOptions(o =>
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
        builder.Services.AddSingleton<State>();

        var app = builder.Build();
        app.MapAuth();
        app.MapBilling();
        app.MapDevices();
        app.MapMarketing();
        app.MapSupport();
        app.MapGames();
        app.MapVpn();
        app.MapServices();
        app.MapControl();
        return app;
    }
}

/// <summary>The routes, one file per topic under Routes/.</summary>
public static partial class Routes
{
    /// <summary>A non-success reply with the user's text under "detail" (what CabinetErrorText shows).</summary>
    private static IResult Refusal(int status, string detail) => Results.Json(new { detail }, statusCode: status);
}
