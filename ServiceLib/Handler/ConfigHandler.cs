using System.Security.Cryptography;
using System.Text;
using System.Web;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;
using ServiceLib.Models.Entities;

namespace ServiceLib.Handler;

/// <summary>Changes to the config and the profile list; every change is stored at once.</summary>
public static class ConfigHandler
{
    public static Task SaveConfig(Config config) => AppManager.Instance.SaveConfig(config);

    /// <summary>Makes the profile the selected one and stores the config.</summary>
    public static async Task SetDefaultServerIndex(Config config, string? indexId)
    {
        if (string.IsNullOrEmpty(indexId))
            return;
        config.IndexId = indexId;
        await SaveConfig(config);
    }

    /// <summary>
    /// Imports share links (one a line, or the whole text base64 as subscriptions send it) as
    /// profiles under <paramref name="subId"/>. A link that does not parse is skipped. With
    /// <paramref name="isSub"/> the profiles already under the sub id are replaced by these.
    /// </summary>
    /// <returns>How many profiles were added.</returns>
    public static Task<int> AddBatchServers(Config config, string shareText, string subId, bool isSub)
    {
        var items = ParseShareText(shareText, subId);
        AppManager.Instance.UpdateProfiles(items, isSub ? subId : null);
        return Task.FromResult(items.Count);
    }

    /// <summary>The profiles of the share text, as <see cref="AddBatchServers"/> imports them, without storing them.</summary>
    internal static List<ProfileItem> ParseShareText(string shareText, string subId)
    {
        var items = new List<ProfileItem>();
        foreach (var raw in DecodeSubscription(shareText ?? "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0)
                continue;
            var item = ParseShareLink(line);
            if (item == null)
            {
                Logging.SaveLog($"ConfigHandler.AddBatchServers: пропущена ссылка «{line[..Math.Min(line.Length, 40)]}»");
                continue;
            }
            item.Subid = subId;
            // The id follows from the link, so a refresh keeps the ids (and the selection) of unchanged servers.
            item.IndexId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(subId + "\n" + line)))[..16].ToLowerInvariant();
            if (items.All(i => i.IndexId != item.IndexId))
                items.Add(item);
        }
        return items;
    }

    /// <summary>Removes every profile of the sub id (there are no stored subscription entries to drop with <paramref name="isSub"/>).</summary>
    public static Task RemoveServersViaSubid(Config config, string subId, bool isSub)
    {
        AppManager.Instance.UpdateProfiles([], subId);
        return Task.CompletedTask;
    }

    private static string DecodeSubscription(string text)
    {
        if (text.Contains("://"))
            return text;
        try
        {
            var b64 = new string(text.Where(c => !char.IsWhiteSpace(c)).ToArray()).Replace('-', '+').Replace('_', '/');
            b64 = b64.PadRight(b64.Length + (4 - b64.Length % 4) % 4, '=');
            return Encoding.UTF8.GetString(Convert.FromBase64String(b64));
        }
        catch (FormatException)
        {
            return text;
        }
    }

    /// <summary>vless://id@host:port?params#name and trojan://password@host:port?params#name.</summary>
    private static ProfileItem? ParseShareLink(string link)
    {
        if (!Uri.TryCreate(link, UriKind.Absolute, out var uri))
            return null;
        EConfigType? type = uri.Scheme switch { "vless" => EConfigType.VLESS, "trojan" => EConfigType.Trojan, _ => null };
        var id = Uri.UnescapeDataString(uri.UserInfo);
        var host = uri.Host.Trim('[', ']');
        if (type == null || id.Length == 0 || host.Length == 0 || uri.Port is <= 0 or > 65535)
            return null;

        var q = HttpUtility.ParseQueryString(uri.Query);
        string? Param(string name) => string.IsNullOrEmpty(q[name]) ? null : q[name];
        var network = Param("type") ?? "tcp";
        var remarks = Uri.UnescapeDataString(uri.Fragment.TrimStart('#'));
        return new ProfileItem
        {
            ConfigType = type.Value,
            Remarks = remarks.Length > 0 ? remarks : $"{host}:{uri.Port}",
            Address = host,
            Port = uri.Port,
            Id = id,
            Network = network,
            Path = network == "grpc" ? Param("serviceName") : Param("path"),
            RequestHost = Param("host"),
            StreamSecurity = Param("security") ?? (type == EConfigType.Trojan ? "tls" : ""),
            Sni = Param("sni"),
            Alpn = Param("alpn"),
            Fingerprint = Param("fp"),
            PublicKey = Param("pbk"),
            ShortId = Param("sid"),
            SpiderX = Param("spx"),
            ProtoExtra = new ProtocolExtraItem { Flow = Param("flow") }
        };
    }
}
