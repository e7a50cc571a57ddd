namespace ServiceLib.Models.Entities;

/// <summary>A routing set: <see cref="RuleSet"/> is a JSON array of rules (outboundTag with ip/domain/port).</summary>
public class RoutingItem
{
    public string? Remarks { get; set; }

    public string RuleSet { get; set; } = "";

    public string? DomainStrategy { get; set; }
}
