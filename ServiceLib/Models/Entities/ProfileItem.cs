using ServiceLib.Enums;

namespace ServiceLib.Models.Entities;

/// <summary>One server, as imported from a share link (see <c>ConfigHandler.AddBatchServers</c>).</summary>
public class ProfileItem
{
    public string IndexId { get; set; } = "";

    /// <summary>The subscription it came from ("" for none).</summary>
    public string Subid { get; set; } = "";

    public EConfigType ConfigType { get; set; } = EConfigType.VLESS;

    public string? Remarks { get; set; }

    public string Address { get; set; } = "";

    public int Port { get; set; }

    /// <summary>The VLESS user id, or the Trojan password.</summary>
    public string Id { get; set; } = "";

    /// <summary>Transport: tcp, ws, grpc, …</summary>
    public string Network { get; set; } = "tcp";

    /// <summary>ws path or grpc service name.</summary>
    public string? Path { get; set; }

    /// <summary>ws Host header.</summary>
    public string? RequestHost { get; set; }

    /// <summary>"", "tls" or "reality".</summary>
    public string? StreamSecurity { get; set; }

    public string? Sni { get; set; }

    public string? Alpn { get; set; }

    public string? Fingerprint { get; set; }

    /// <summary>Reality: the server's public key, short id and spider path.</summary>
    public string? PublicKey { get; set; }

    public string? ShortId { get; set; }

    public string? SpiderX { get; set; }

    public ProtocolExtraItem? ProtoExtra { get; set; }

    public ProtocolExtraItem? GetProtocolExtra() => ProtoExtra;
}

/// <summary>Protocol settings beyond the address and the id.</summary>
public class ProtocolExtraItem
{
    /// <summary>VLESS flow, e.g. xtls-rprx-vision.</summary>
    public string? Flow { get; set; }
}
