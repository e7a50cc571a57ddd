using ServiceLib.Enums;

namespace ServiceLib.Models.Configs;

/// <summary>The app's settings, kept as JSON in the data folder by <c>AppManager</c>.</summary>
public class Config
{
    /// <summary>The selected profile.</summary>
    public string? IndexId { get; set; }

    public List<InItem> Inbound { get; set; } = [new InItem()];

    public SystemProxyItem SystemProxyItem { get; set; } = new();

    public TunModeItem TunModeItem { get; set; } = new();

    public GuiItem GuiItem { get; set; } = new();
}

/// <summary>A local inbound of the core: it listens on 127.0.0.1:LocalPort.</summary>
public class InItem
{
    public int LocalPort { get; set; } = 10808;
}

public class SystemProxyItem
{
    public ESysProxyType SysProxyType { get; set; } = ESysProxyType.ForcedClear;
}

public class TunModeItem
{
    public bool EnableTun { get; set; }

    public bool EnableLegacyProtect { get; set; }
}

public class GuiItem
{
    /// <summary>Start with Windows.</summary>
    public bool AutoRun { get; set; }
}
