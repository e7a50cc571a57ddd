using Microsoft.Win32;
using ServiceLib.Common;
using ServiceLib.Models.Configs;

namespace ServiceLib.Handler;

/// <summary>Starting the app with Windows: the current user's Run entry; other systems have none.</summary>
public static class AutoStartupHandler
{
    /// <summary>The argument the Run entry starts the app with: start hidden in the tray.</summary>
    public const string StartInTrayArg = "--autostart";

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string EntryName = "ZalbeLor";

    /// <summary>Adds the Run entry when <c>GuiItem.AutoRun</c> is on and removes it when off.</summary>
    public static Task UpdateTask(Config config)
    {
        if (!OperatingSystem.IsWindows())
            return Task.CompletedTask;

        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (config.GuiItem.AutoRun)
            key.SetValue(EntryName, $"\"{Environment.ProcessPath}\" {StartInTrayArg}");
        else
            key.DeleteValue(EntryName, false);
        Logging.SaveLog($"AutoStartup: {(config.GuiItem.AutoRun ? "включён" : "выключен")}");
        return Task.CompletedTask;
    }
}
