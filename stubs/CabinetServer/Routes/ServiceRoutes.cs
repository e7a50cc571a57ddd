using System.Security.Cryptography;
using System.Text.Json;

namespace CabinetServer;

/// <summary>Zapret strategies, error reports, and the update source of the Windows app (under /pc/).</summary>
public static partial class Routes
{
    public static void MapServices(this WebApplication app)
    {
        app.MapGet("/api/zapret/strategies", (State s) =>
        {
            lock (s) return Results.Ok(s.ZapretStrategies.ToList());
        });

        app.MapPost("/api/error-reports", (JsonElement report, State s) =>
        {
            if (report.ValueKind != JsonValueKind.Object || !report.TryGetProperty("area", out _) || !report.TryGetProperty("code", out _))
                return Results.UnprocessableEntity();
            lock (s) s.ErrorReports.Add(report.Clone());
            return Results.Ok(new { });
        });

        app.MapGet("/pc/latest.json", (State s) =>
        {
            lock (s)
                return Results.Ok(new
                {
                    version = s.ReleaseVersion,
                    notes = s.ReleaseNotes,
                    file = $"ZalbeLor-Setup-{s.ReleaseVersion}.exe",
                    sha256 = Convert.ToHexString(SHA256.HashData(s.SetupFile))
                });
        });

        app.MapGet("/pc/{file}", (string file, State s) =>
        {
            lock (s)
                return file == $"ZalbeLor-Setup-{s.ReleaseVersion}.exe"
                    ? Results.File(s.SetupFile, "application/octet-stream")
                    : Results.NotFound();
        });
    }
}
