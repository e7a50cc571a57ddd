/*
 * Runs a scripted sequence of connect, probe and disconnect steps, first in Proxy mode and then in
 * Tunnel mode. Each measurement becomes one labelled line in a shared StringBuilder. The local
 * helpers Line, Probe and Udp all append to that builder, so the report keeps the order in which
 * the steps ran. An exception stops the sequence but is itself appended, and the file is written
 * afterwards either way. The structs at the end follow Win32 window and monitor layouts.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Services.FastConnectCabinet;

namespace v2rayN.Views;

/// <summary>
/// Самопроверка туннельного режима: подключается в обычном режиме и через туннель,
/// снимает замеры и пишет отчёт в selftest-tun.txt в локальной папке приложения.
/// </summary>
public partial class MidnightMainWindow
{
    private async Task RunTunSelfTestAsync()
    {
        var report = new StringBuilder();
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "FastConnect", "selftest-tun.txt");

        // Generic, so counts, strings and probe results all format through interpolation into
        // "label: value".
        void Line<T>(string label, T value) => report.AppendLine($"{label}: {value}");

        // Строка отчёта: «метка: результат замера».
        async Task Probe(string label, string url) => Line(label, await ProbeUrlAsync(url));
        async Task Udp(string label) => Line(label, await UdpProbeAsync());

        report.AppendLine($"Самопроверка туннеля, {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        try
        {
            // Ждём, пока загрузится список серверов (не дольше минуты).
            for (var i = 0; i < 60 && _allProfiles.Count == 0; i++)
                await Task.Delay(1000);

            Line("серверов в списке", _allProfiles.Count);
            Line("адрес до подключения", await PublicIpAsync());
            Line("[без VPN] игры", await ServicesProbeAsync());

            // ---- обычный режим ----
            VpnModeSettings.Mode = EVpnMode.Proxy;
            UpdateModeCards();
            var sw = Stopwatch.StartNew();
            await ConnectAsync();
            sw.Stop();
            Line("[обычный режим] подключение", $"{(_isConnected ? "есть" : "НЕТ")} за {sw.ElapsedMilliseconds} мс");
            // Proxy-mode probes and the disconnect run only when the connect succeeded; on failure
            // the tunnel phase starts straight away.
            if (_isConnected)
            {
                await Task.Delay(1500);
                await Probe("[обычный режим] youtube", "https://www.youtube.com");
                await Probe("[обычный режим] ya.ru", "https://ya.ru");
                Line("[обычный режим] скорость", await MeasureSpeedAsync());
                await Udp("[обычный режим] UDP (игры, голос)");
                Line("[обычный режим] игры", await ServicesProbeAsync());
                await DisconnectAsync();
                await Task.Delay(1500);
            }

            // ---- туннельный режим ----
            VpnModeSettings.Mode = EVpnMode.Tunnel;
            UpdateModeCards();
            // Restart zeroes the elapsed time, so the tunnel connect figure excludes the whole
            // Proxy phase.
            sw.Restart();
            await ConnectAsync();
            sw.Stop();
            Line("[туннель] подключение", $"{(_isConnected ? "есть" : "НЕТ")}, через туннель: {_connectedViaTunnel}, за {sw.ElapsedMilliseconds} мс");

            if (_isConnected)
            {
                await Task.Delay(2500); // туннелю нужно время, чтобы встать
                Line("адрес в туннеле", await PublicIpAsync());
                await Probe("ya.ru (должен идти напрямую)", "https://ya.ru");
                await Probe("youtube (через сервер)", "https://www.youtube.com");
                await Probe("vk.com (напрямую)", "https://vk.com");
                await Probe("telegram (через сервер)", "https://web.telegram.org");
                Line("[туннель] скорость", await MeasureSpeedAsync());
                await Udp("[туннель] UDP (игры, голос)");
                Line("[туннель] игры", await ServicesProbeAsync());
                await DisconnectAsync();
                await Task.Delay(2000);
                Line("адрес после отключения", await PublicIpAsync());
            }
        }
        catch (Exception ex)
        {
            // ex.ToString() carries the type, message and stack trace, so the report shows where
            // the sequence stopped; all later steps are skipped.
            report.AppendLine($"сорвалось: {ex}");
        }

        // Kept separate from the sequence's try so a report that ended in an exception is still
        // written.
        try
        {
            // The path always has a parent folder because it is built from a base folder plus two
            // segments; creating a folder that already exists does nothing.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllTextAsync(path, report.ToString());
        }
        catch (Exception ex)
        {
            // A write failure is only logged, and the report text is then lost.
            Logging.SaveLog("Midnight.SelfTest", ex);
        }
    }

    /// <summary>
    /// Fields follow the Win32 MINMAXINFO order, each point being two ints, so reordering them
    /// would change the layout.
    /// </summary>
    private struct MINMAXINFO
    {
        public MmPoint ptReserved;
        public MmPoint ptMaxSize;
        public MmPoint ptMaxPosition;
        public MmPoint ptMinTrackSize;
        public MmPoint ptMaxTrackSize;
    }

    /// <summary>
    /// Under the Win32 convention, cbSize must hold the structure's size before it is passed to
    /// GetMonitorInfo.
    /// </summary>
    private struct MONITORINFO
    {
        public int cbSize;
        public MmRect rcMonitor;
        public MmRect rcWork;
        public uint dwFlags;
    }

    private struct MmPoint
    {
        public int x;
        public int y;
    }

    private struct MmRect
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    }
}
