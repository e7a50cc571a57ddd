namespace CabinetServer;

public sealed class Device
{
    public required string Hwid { get; init; }
    public string? DeviceModel { get; set; }
    public string? Platform { get; set; }
    public DateTime? LastSeenAt { get; set; }
}

public partial class Account
{
    public List<Device> Devices { get; } = new();
    public int DeviceLimit { get; set; } = 3;
}

public partial class State
{
    /// <summary>The price of one extra device slot.</summary>
    public const long DeviceSlotKopeks = 10000;

    /// <summary>Lists the requesting device (its X-Hwid, X-Device-Model, X-Platform) under the account.</summary>
    public void TouchDevice(Account account, HttpRequest request)
    {
        var hwid = request.Headers["X-Hwid"].ToString();
        if (hwid.Length == 0) return;
        lock (this)
        {
            var d = account.Devices.Find(x => x.Hwid == hwid);
            if (d == null)
                account.Devices.Add(d = new Device { Hwid = hwid, DeviceModel = request.Headers["X-Device-Model"].ToString(), Platform = request.Headers["X-Platform"].ToString() });
            d.LastSeenAt = DateTime.UtcNow;
        }
    }

    public void SeedDevices()
    {
        lock (this)
        {
            var demo = Accounts[DemoEmail];
            demo.Devices.Add(new Device { Hwid = "a1b2c3d4e5f60718", DeviceModel = "Pixel 7", Platform = "android", LastSeenAt = DateTime.UtcNow.AddHours(-5) });
            demo.Devices.Add(new Device { Hwid = "f0e1d2c3b4a59687", DeviceModel = "iPhone 13", Platform = "ios", LastSeenAt = DateTime.UtcNow.AddDays(-2) });
        }
    }
}
