using System.Security.Cryptography;
using System.Text.Json;

namespace CabinetServer;

/// <summary>The service routes' state: zapret strategies, received error reports, the Windows app's release.</summary>
public partial class State
{
    public record ZapretStrategyItem(string Name, string Args);

    public List<ZapretStrategyItem> ZapretStrategies { get; } =
    [
        new("Discord и игры: fake", "--filter-udp=443,50000-65535 --dpi-desync=fake --dpi-desync-repeats=6"),
        new("Discord и игры: split", "--filter-tcp=443 --dpi-desync=split2 --dpi-desync-split-pos=1"),
        new("Discord и игры: disorder", "--filter-tcp=443 --dpi-desync=fake,disorder2 --dpi-desync-ttl=4")
    ];

    /// <summary>Error reports as received, in order.</summary>
    public List<JsonElement> ErrorReports { get; } = new();

    /// <summary>The release the update source serves, and its setup file.</summary>
    public string ReleaseVersion { get; set; } = "2.0.0";
    public string ReleaseNotes { get; set; } = "Исправления и улучшения";
    public byte[] SetupFile { get; set; } = RandomNumberGenerator.GetBytes(200_000);
}
