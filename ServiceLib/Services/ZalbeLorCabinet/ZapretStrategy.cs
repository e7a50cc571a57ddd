using ServiceLib.Common;

namespace ServiceLib.Services.ZalbeLorCabinet;

/// <summary>One bypass strategy from the cabinet's list: a name for the user and zapret's arguments.</summary>
public class ZapretStrategy
{
    public string Name { get; set; } = "";
    public string Args { get; set; } = "";

    /// <summary>The user's choice: the bypass is on. It survives a restart (zapret.json in the data folder).</summary>
    public static bool Enabled => Saved.Enabled;

    private const string FileName = "zapret.json";

    internal static SavedState Saved { get; } = Utils.LoadJson<SavedState>(FileName, CabinetApi.Json) ?? new SavedState();

    internal sealed class SavedState
    {
        public bool Enabled { get; set; }
        public string? Current { get; set; }
        public List<ZapretStrategy> Strategies { get; set; } = new();
    }

    internal static void Save()
    {
        try
        {
            lock (Saved)
                Utils.SaveJson(FileName, Saved, CabinetApi.Json);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Zapret.Save", ex);
        }
    }
}
