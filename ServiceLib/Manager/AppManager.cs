using System.Text.Json;
using ServiceLib.Common;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;

namespace ServiceLib.Manager;

/// <summary>The app's config and profiles, kept as JSON files in the data folder.</summary>
public sealed class AppManager
{
    private const string ConfigFile = "config.json";
    private const string ProfilesFile = "profiles.json";

    private static readonly Lazy<AppManager> _instance = new(() => new AppManager());
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private readonly object _gate = new();
    private readonly List<ProfileItem> _profiles;

    public static AppManager Instance => _instance.Value;

    /// <summary>Loads the stored config and profiles; defaults when there are none.</summary>
    internal AppManager()
    {
        Config = Utils.LoadJson<Config>(ConfigFile, Json) ?? new Config();
        if (Config.Inbound.Count == 0)
            Config.Inbound.Add(new InItem());
        _profiles = Utils.LoadJson<List<ProfileItem>>(ProfilesFile, Json) ?? [];
    }

    public Config Config { get; }

    public Task SaveConfig(Config config)
    {
        lock (_gate)
            Utils.SaveJson(ConfigFile, config, Json);
        return Task.CompletedTask;
    }

    /// <summary>The profiles of one subscription; "" gives all.</summary>
    public Task<List<ProfileItem>?> ProfileItems(string subId)
    {
        lock (_gate)
            return Task.FromResult<List<ProfileItem>?>(_profiles
                .Where(p => string.IsNullOrEmpty(subId) || p.Subid == subId).ToList());
    }

    public Task<ProfileItem?> GetProfileItem(string indexId)
    {
        lock (_gate)
            return Task.FromResult(_profiles.FirstOrDefault(p => p.IndexId == indexId));
    }

    /// <summary>Adds the profiles (one with the same IndexId is replaced) and removes those under
    /// <paramref name="removeSubId"/> when it is given; then stores the list.</summary>
    internal void UpdateProfiles(IEnumerable<ProfileItem> add, string? removeSubId = null)
    {
        lock (_gate)
        {
            if (removeSubId != null)
                _profiles.RemoveAll(p => p.Subid == removeSubId);
            foreach (var item in add)
            {
                var at = _profiles.FindIndex(p => p.IndexId == item.IndexId);
                if (at >= 0) _profiles[at] = item;
                else _profiles.Add(item);
            }
            Utils.SaveJson(ProfilesFile, _profiles, Json);
        }
    }
}
