namespace ServiceLib.Enums;

/// <summary>Proxy: the system proxy points programs at the core. Tunnel: the tunnel service sends all traffic to it.</summary>
public enum EVpnMode
{
    Proxy,
    Tunnel
}
