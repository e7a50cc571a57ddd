using System.Runtime.InteropServices;
using Microsoft.Win32;
using ServiceLib.Enums;
using ServiceLib.Models.Configs;

namespace ServiceLib.Handler.SysProxy;

/// <summary>The Windows system proxy (Internet Settings of the current user); other systems have none to set.</summary>
public static class SysProxyHandler
{
    private const string InternetSettings = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";

    /// <summary>Applies <c>SystemProxyItem.SysProxyType</c>: ForcedChange points the system proxy at
    /// 127.0.0.1:<c>Inbound[0].LocalPort</c>, ForcedClear switches it off. The type alone decides;
    /// <paramref name="flag"/> is kept for the callers.</summary>
    public static Task UpdateSysProxy(Config config, bool flag)
    {
        if (!OperatingSystem.IsWindows())
            return Task.CompletedTask;

        using (var key = Registry.CurrentUser.CreateSubKey(InternetSettings))
        {
            if (config.SystemProxyItem.SysProxyType == ESysProxyType.ForcedChange)
            {
                key.SetValue("ProxyServer", $"127.0.0.1:{config.Inbound[0].LocalPort}");
                key.SetValue("ProxyOverride", "localhost;127.*;10.*;172.16.*;172.17.*;172.18.*;172.19.*;172.2*;172.30.*;172.31.*;192.168.*;<local>");
                key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
            }
            else
            {
                key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
                key.DeleteValue("ProxyServer", false);
            }
        }
        // Tell running programs that the settings changed.
        InternetSetOption(IntPtr.Zero, 39 /* SETTINGS_CHANGED */, IntPtr.Zero, 0);
        InternetSetOption(IntPtr.Zero, 37 /* REFRESH */, IntPtr.Zero, 0);
        return Task.CompletedTask;
    }

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr hInternet, int option, IntPtr buffer, int length);
}
