using ServiceLib.Services.ZalbeLorCabinet;

namespace ServiceLib.Services.FastConnectCabinet.Client;

public class DevicesResponse
{
    public List<DeviceInfo>? Devices { get; set; }

    /// <summary>Null or 0: no limit.</summary>
    public int? DeviceLimit { get; set; }
}
