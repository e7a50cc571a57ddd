/*
 * Builds a plain-text support report and returns it as one string. It awaits each probe in turn:
 * the app version, the OS, the VPN mode, the selected server, whether the core listens on its
 * inbound port, the tunnel service's reply, how the cabinet answers over HTTP with its latency,
 * and the last log lines. CabinetReachAsync and LogTail turn their own failures into report text.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using ServiceLib.Common;
using ServiceLib.Manager;

namespace ServiceLib.Services.ZalbeLorCabinet;

/// <summary>The diagnostics text the support dialog attaches to a new ticket.</summary>
public static class FcDiagnostics
{
    /// <summary>
    /// How many trailing log lines LogTail keeps and the report heading names.
    /// </summary>
    private const int LogLines = 40;

    public static async Task<string> CollectAsync()
    {
        var config = AppManager.Instance.Config;
        // The first inbound's local port; with no inbound configured, port 10808 is checked.
        var port = config.Inbound.FirstOrDefault()?.LocalPort ?? 10808;
        // A null profile is reported as "не выбран".
        var profile = await AppManager.Instance.GetProfileItem(config.IndexId ?? "");
        // A null reply, including no answer within StatusAsync's 3-second limit, prints "служба не
        // отвечает".
        var tunnel = await TunServiceClient.Instance.StatusAsync();

        var sb = new StringBuilder();
        // ToString(3) gives major.minor.build, for example 1.4.2; "?" is printed when the entry
        // assembly or its version is unknown.
        sb.AppendLine($"Версия: {Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "?"}");
        sb.AppendLine($"ОС: {RuntimeInformation.OSDescription} ({RuntimeInformation.OSArchitecture})");
        sb.AppendLine($"Режим: {(VpnModeSettings.IsFullTunnel ? "полный туннель" : "обычный (системный прокси)")}");
        sb.AppendLine($"Сервер: {(profile == null ? "не выбран" : $"{profile.Remarks} ({profile.Address}:{profile.Port})")}");
        sb.AppendLine($"Ядро: {(await Utils.ListensAsync(port) ? "слушает" : "не слушает")} порт {port}");
        sb.AppendLine($"Туннель: {(tunnel == null ? "служба не отвечает" : TunServiceClient.TunnelUp(tunnel) ? "работает" : "не поднят")}");
        sb.AppendLine($"Кабинет: {await CabinetReachAsync()}");
        sb.AppendLine($"Журнал (последние {LogLines} строк):");
        foreach (var line in LogTail())
            sb.AppendLine(line);
        return sb.ToString();
    }

    /// <summary>Any HTTP answer counts as reachable.</summary>
    private static async Task<string> CabinetReachAsync()
    {
        var url = CabinetApi.ConfiguredBaseUrl();
        try
        {
            // A fresh client with an 8-second limit; a timeout surfaces as an exception and is
            // reported below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var watch = Stopwatch.StartNew();
            // GetAsync reads the whole body by default, so the elapsed time covers headers and
            // body.
            using var resp = await http.GetAsync(url);
            // Any status code, 404 or 500 included, is reported as reachable, along with the code
            // and milliseconds.
            return $"доступен ({url}, HTTP {(int)resp.StatusCode}, {watch.ElapsedMilliseconds} мс)";
        }
        catch (Exception ex)
        {
            // DNS failures, refused connections, timeouts and malformed URLs all end here as a
            // single line.
            return $"недоступен ({url}): {ex.Message}";
        }
    }

    private static IEnumerable<string> LogTail()
    {
        try
        {
            var path = Utils.DataPath("app.log");
            // FileShare.ReadWrite lets the log be read while the logger still holds it open for
            // writing.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream);
            var lines = new Queue<string>();
            while (reader.ReadLine() is { } line)
            {
                lines.Enqueue(line);
                if (lines.Count > LogLines)
                    lines.Dequeue();
            }
            return lines;
        }
        catch (Exception ex)
        {
            // A missing or unreadable log becomes one explanatory line in place of the tail.
            return [$"журнал не прочитан: {ex.Message}"];
        }
    }
}
