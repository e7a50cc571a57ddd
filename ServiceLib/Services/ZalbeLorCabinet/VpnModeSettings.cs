using ServiceLib.Common;
using ServiceLib.Enums;

namespace ServiceLib.Services.ZalbeLorCabinet;

/// <summary>The user's connection choices; each change is stored at once in the data folder.</summary>
public static class VpnModeSettings
{
    private const string FileName = "vpn-mode.json";
    private static readonly object Gate = new();
    private static State _state = Load();

    /// <summary>Pick the fastest working server on connect.</summary>
    public static bool AutoSelect { get => _state.AutoSelect; set => Change(s => s.AutoSelect = value); }

    /// <summary>Connect at start-up when the VPN was on at the last exit.</summary>
    public static bool AutoConnect { get => _state.AutoConnect; set => Change(s => s.AutoConnect = value); }

    public static bool WasConnected { get => _state.WasConnected; set => Change(s => s.WasConnected = value); }

    public static EVpnMode Mode { get => _state.Mode; set => Change(s => s.Mode = value); }

    public static bool IsFullTunnel => Mode == EVpnMode.Tunnel;

    /// <summary>Reads the stored choices again, as a restart does.</summary>
    internal static void Reload() => _state = Load();

    private static void Change(Action<State> change)
    {
        lock (Gate)
        {
            change(_state);
            try { Utils.SaveJson(FileName, _state); }
            catch (Exception ex) { Logging.SaveLog("VpnModeSettings.Save", ex); }
        }
    }

    private static State Load() => Utils.LoadJson<State>(FileName) ?? new State();

    private sealed class State
    {
        public bool AutoSelect { get; set; } = true;
        public bool AutoConnect { get; set; }
        public bool WasConnected { get; set; }
        public EVpnMode Mode { get; set; } = EVpnMode.Proxy;
    }
}
