using ServiceLib.Services.FastConnectCabinet.Client;
using ServiceLib.Services.FastConnectCabinet.Client.Billing;

namespace ServiceLib.Services.ZalbeLorCabinet;

/// <summary>The account's devices: list, rename, delete, extra slots.</summary>
public partial class CabinetApi
{
    public Task<DevicesResponse> GetDevicesAsync() => GetAsync<DevicesResponse>("devices");

    public Task<DevicePrice> GetDevicePriceAsync(int count) => GetAsync<DevicePrice>($"devices/price?count={count}");

    /// <summary>Buys extra device slots from the balance; 402 when the balance does not cover them.</summary>
    public Task PurchaseDevicesAsync(int count) => PostAsync("devices/purchase", new { count });

    public Task RenameDeviceAsync(string hwid, string newName)
        => SendAsync(HttpMethod.Patch, $"devices/{Uri.EscapeDataString(hwid)}", new { name = newName });

    public Task DeleteDeviceAsync(string hwid) => SendAsync(HttpMethod.Delete, $"devices/{Uri.EscapeDataString(hwid)}");

    public Task SendDeleteDeviceAsync(string hwid) => DeleteDeviceAsync(hwid);
}

public class DeviceInfo
{
    public string Hwid { get; set; } = "";
    public string? DeviceModel { get; set; }
    public string? Platform { get; set; }
    /// <summary>Local time (the cabinet sends UTC; the windows print it as is).</summary>
    public DateTime? LastSeenAt { get => _lastSeenAt; set => _lastSeenAt = value?.ToLocalTime(); }

    private DateTime? _lastSeenAt;
}
