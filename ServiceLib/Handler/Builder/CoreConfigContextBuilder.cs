using System.Text.Json;
using System.Text.Json.Nodes;
using ServiceLib.Enums;
using ServiceLib.Models.Configs;
using ServiceLib.Models.CoreConfigs;
using ServiceLib.Models.Entities;

namespace ServiceLib.Handler.Builder;

/// <summary>Builds the core's run context for a profile, and turns a context into the core's JSON config.</summary>
public static class CoreConfigContextBuilder
{
    public static Task<CoreConfigBuildAllResult> BuildAll(Config config, ProfileItem profile)
    {
        var main = Build(config, profile);
        // None of the imported link types needs a chained pre-proxy core, so PreSocksResult stays null.
        return Task.FromResult(new CoreConfigBuildAllResult { Success = main.Success, MainResult = main });
    }

    private static CoreConfigBuildResult Build(Config config, ProfileItem profile)
    {
        string? error = profile.Address.Length == 0 || profile.Port is <= 0 or > 65535 ? "у сервера нет адреса"
            : profile.Id.Length == 0 ? "у сервера нет ключа"
            : config.Inbound.Count == 0 ? "нет локального порта"
            : config.TunModeItem.EnableTun ? "встроенный TUN ядра не поддерживается"
            : null;
        if (error != null)
            return new CoreConfigBuildResult { Msg = error };
        return new CoreConfigBuildResult
        {
            Success = true,
            Context = new CoreConfigContext { Node = profile, LocalPort = config.Inbound[0].LocalPort }
        };
    }

    /// <summary>The core's config: a SOCKS/HTTP inbound on 127.0.0.1, the server as "proxy",
    /// "direct" and "block", and the context's routing rules (none: everything to the server).</summary>
    internal static string ToCoreJson(CoreConfigContext context)
    {
        var node = context.Node;
        var security = node.StreamSecurity ?? "";
        var stream = Obj(("network", node.Network), ("security", security));
        if (security == "tls")
            stream["tlsSettings"] = Obj(("serverName", node.Sni ?? node.Address), ("fingerprint", node.Fingerprint),
                ("alpn", node.Alpn == null ? null : new JsonArray(node.Alpn.Split(',').Select(a => (JsonNode)a.Trim()).ToArray())));
        else if (security == "reality")
            stream["realitySettings"] = Obj(("serverName", node.Sni), ("fingerprint", node.Fingerprint ?? "chrome"),
                ("publicKey", node.PublicKey), ("shortId", node.ShortId ?? ""), ("spiderX", node.SpiderX ?? ""));
        if (node.Network == "ws")
            stream["wsSettings"] = Obj(("path", node.Path ?? "/"), ("headers", node.RequestHost == null ? null : Obj(("Host", node.RequestHost))));
        else if (node.Network == "grpc")
            stream["grpcSettings"] = Obj(("serviceName", node.Path ?? ""));

        var settings = node.ConfigType == EConfigType.Trojan
            ? Obj(("servers", new JsonArray(Obj(("address", node.Address), ("port", node.Port), ("password", node.Id)))))
            : Obj(("vnext", new JsonArray(Obj(("address", node.Address), ("port", node.Port),
                ("users", new JsonArray(Obj(("id", node.Id), ("encryption", "none"), ("flow", node.GetProtocolExtra()?.Flow))))))));

        var rules = new JsonArray();
        if (!string.IsNullOrWhiteSpace(context.RoutingItem?.RuleSet))
            foreach (var rule in JsonNode.Parse(context.RoutingItem.RuleSet)!.AsArray().OfType<JsonObject>())
            {
                var copy = rule.DeepClone().AsObject();
                copy.Remove("remarks");
                copy["type"] = "field";
                rules.Add(copy);
            }

        var root = Obj(
            ("log", Obj(("loglevel", "warning"))),
            ("inbounds", new JsonArray(Obj(("tag", "socks"), ("listen", "127.0.0.1"), ("port", context.LocalPort),
                ("protocol", "socks"), ("settings", Obj(("udp", true)))))),
            ("outbounds", new JsonArray(
                Obj(("tag", "proxy"), ("protocol", node.ConfigType == EConfigType.Trojan ? "trojan" : "vless"),
                    ("settings", settings), ("streamSettings", stream)),
                Obj(("tag", "direct"), ("protocol", "freedom")),
                Obj(("tag", "block"), ("protocol", "blackhole")))),
            ("routing", Obj(("domainStrategy", string.IsNullOrEmpty(context.RoutingItem?.DomainStrategy) ? "AsIs" : context.RoutingItem.DomainStrategy),
                ("rules", rules))));
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>A JSON object of the pairs whose value is not null.</summary>
    private static JsonObject Obj(params (string Key, object? Value)[] pairs)
    {
        var obj = new JsonObject();
        foreach (var (key, value) in pairs)
            if (value != null)
                obj[key] = value switch { JsonNode node => node, string text => text, int number => number, bool boolean => boolean, _ => throw new ArgumentException(key) };
        return obj;
    }
}

public class CoreConfigBuildResult
{
    public bool Success { get; init; }

    public CoreConfigContext? Context { get; init; }

    /// <summary>Why the build failed.</summary>
    public string Msg { get; init; } = "";
}

public class CoreConfigBuildAllResult
{
    public bool Success { get; init; }

    public CoreConfigBuildResult? MainResult { get; init; }

    /// <summary>A chained pre-proxy core; null when the profile needs none.</summary>
    public CoreConfigBuildResult? PreSocksResult { get; init; }
}
