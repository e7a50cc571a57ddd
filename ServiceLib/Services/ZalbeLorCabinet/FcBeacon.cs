using ServiceLib.Common;

namespace ServiceLib.Services.ZalbeLorCabinet;

/// <summary>The built-in emergency access, used when the account's server list cannot be loaded.</summary>
public static class FcBeacon
{
    private const string BuiltIn =
        "vless://6f1c2a9e-5b7d-4e3a-9c1f-2d8b7a6e5f40@reserve.cabinet.example:443?encryption=none&security=reality" +
        "&sni=www.microsoft.com&fp=chrome&pbk=Q1ZQnFm2u8mX4kzvJ3Lr9yHf6sT0aWcE5dGbN7pRx2s&sid=6ba85179&type=tcp" +
        "&flow=xtls-rprx-vision#%D0%A0%D0%B5%D0%B7%D0%B5%D1%80%D0%B2";

    /// <summary>The emergency link as share text; the EMERGENCY_VLESS setting overrides it.</summary>
    public static string EmergencyVless() => Utils.Setting("EMERGENCY_VLESS", BuiltIn);
}
