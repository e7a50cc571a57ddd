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
