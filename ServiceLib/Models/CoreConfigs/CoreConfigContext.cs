using ServiceLib.Models.Entities;

namespace ServiceLib.Models.CoreConfigs;

/// <summary>What the core is run with: the profile, the local inbound port and, when set, the routing.</summary>
public record CoreConfigContext
{
    public required ProfileItem Node { get; init; }

    public int LocalPort { get; init; } = 10808;

    public bool IsTunEnabled { get; init; }

    /// <summary>Null: everything goes through the server.</summary>
    public RoutingItem? RoutingItem { get; init; }
}
