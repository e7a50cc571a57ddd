using System.Text.Json;
using ServiceLib.Common;

namespace ServiceLib.Services.ZalbeLorCabinet;

/// <summary>One bypass strategy from the cabinet's list: a name for the user and zapret's arguments.</summary>
public class ZapretStrategy
{
    public string Name { get; set; } = "";
    public string Args { get; set; } = "";

    /// <summary>The user's choice: the bypass is on. It survives a restart (zapret.json in the data folder).</summary>
    public static bool Enabled => Saved.Enabled;

    internal static SavedState Saved { get; } = Load();

    internal sealed class SavedState
    {
        public bool Enabled { get; set; }
        public string? Current { get; set; }
        public List<ZapretStrategy> Strategies { get; set; } = new();
    }

    private static SavedState Load()
    {
        try
        {
            var path = Utils.DataPath("zapret.json");
            if (File.Exists(path))
                return JsonSerializer.Deserialize<SavedState>(File.ReadAllText(path), CabinetApi.Json) ?? new SavedState();
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Zapret.Load", ex);
        }
        return new SavedState();
    }

    internal static void Save()
    {
        try
        {
            lock (Saved)
                File.WriteAllText(Utils.DataPath("zapret.json"), JsonSerializer.Serialize(Saved, CabinetApi.Json));
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Zapret.Save", ex);
        }
    }
}
