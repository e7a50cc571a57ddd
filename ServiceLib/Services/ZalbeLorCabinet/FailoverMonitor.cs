using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using ServiceLib.Common;
using ServiceLib.Manager;
using ServiceLib.Models.Configs;

namespace ServiceLib.Services.ZalbeLorCabinet;

/// <summary>
/// Watches that traffic passes through the running core: every FAILOVER_CHECK_MS it opens a connection
/// to the probe address (FAILOVER_PROBE, an HTTP server) through the core's inbound. After three failures in a row the
/// server is marked failed for a while and the watcher is told of a backup server to switch to.
/// Also the TCP ping the server list shows.
/// </summary>
public static class FailoverMonitor
{
    private const int FailuresToSwitch = 3;
    private static readonly TimeSpan MarkFor = TimeSpan.FromMinutes(10);
    private static readonly object Gate = new();
    private static readonly Dictionary<string, DateTime> FailedUntil = new();
    private static CancellationTokenSource? _watch;
    private static string? _watchedAddress;

    /// <summary>Changes whenever a mark is set, cleared or moved.</summary>
    public static int MarksVersion { get; private set; }

    public static bool FailedRecently(string indexId)
    {
        lock (Gate)
            return FailedUntil.TryGetValue(indexId, out var until) && until > DateTime.UtcNow;
    }

    public static void MarkWorking(string indexId)
    {
        lock (Gate)
            if (FailedUntil.Remove(indexId))
                MarksVersion++;
    }

    /// <summary>Moves the marks to the new ids after a refresh reshuffled them.</summary>
    public static void RemapIds(Dictionary<string, string> map)
    {
        lock (Gate)
        {
            var moved = FailedUntil.Where(m => map.ContainsKey(m.Key)).ToList();
            foreach (var (oldId, until) in moved)
            {
                FailedUntil.Remove(oldId);
                FailedUntil[map[oldId]] = until;
            }
            if (moved.Count > 0)
                MarksVersion++;
        }
    }

    /// <returns>ms of a TCP connect; -1 when it does not answer; -2 when skipped: in full-tunnel mode
    /// only the connected server is reached directly, the others would be measured through the tunnel.</returns>
    public static async Task<long> DisplayPingAsync(string host, int port, int timeoutMs)
    {
        lock (Gate)
            if (_watchedAddress != null && VpnModeSettings.IsFullTunnel && !string.Equals(host, _watchedAddress, StringComparison.OrdinalIgnoreCase))
                return -2;
        var clock = Stopwatch.StartNew();
        try
        {
            using var tcp = new TcpClient();
            using var cts = new CancellationTokenSource(timeoutMs);
            await tcp.ConnectAsync(host, port, cts.Token);
            return Math.Max(1, clock.ElapsedMilliseconds);
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException)
        {
            return -1;
        }
    }

    public static void Start(Config config, Func<string, Task> onSwitch)
    {
        Stop();
        var cts = new CancellationTokenSource();
        lock (Gate)
            _watch = cts;
        _ = Task.Run(() => WatchAsync(config, onSwitch, cts.Token));
    }

    public static void Stop()
    {
        lock (Gate)
        {
            _watch?.Cancel();
            _watch = null;
            _watchedAddress = null;
        }
    }

    /// <summary>Does traffic pass through the running core right now.</summary>
    public static async Task<bool> TunnelWorksAsync(Config config)
        => await ProbeAsync(config.Inbound[0].LocalPort) || await ProbeAsync(config.Inbound[0].LocalPort);

    private static async Task WatchAsync(Config config, Func<string, Task> onSwitch, CancellationToken ct)
    {
        var interval = int.TryParse(Utils.Setting("FAILOVER_CHECK_MS", "10000"), out var ms) ? ms : 10000;
        var current = config.IndexId ?? "";
        var failures = 0;
        try
        {
            await SetWatchedAsync(current, ct);
            while (!ct.IsCancellationRequested)
            {
                await Task.Delay(interval, ct);
                if (await ProbeAsync(config.Inbound[0].LocalPort))
                {
                    failures = 0;
                    continue;
                }
                if (++failures < FailuresToSwitch || ct.IsCancellationRequested)
                    continue;

                failures = 0;
                lock (Gate)
                {
                    FailedUntil[current] = DateTime.UtcNow + MarkFor;
                    MarksVersion++;
                }
                var backup = await PickBackupAsync(current);
                Logging.SaveLog($"Failover: через {current} трафик не идёт, запасной — {backup ?? "нет"}");
                if (backup == null || ct.IsCancellationRequested)
                    continue;
                current = backup;
                await SetWatchedAsync(current, ct);
                await onSwitch(backup);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            Logging.SaveLog("FailoverMonitor", ex);
        }
    }

    private static async Task SetWatchedAsync(string indexId, CancellationToken ct)
    {
        var address = (await AppManager.Instance.GetProfileItem(indexId))?.Address;
        lock (Gate)
            if (!ct.IsCancellationRequested)
                _watchedAddress = address;
    }

    /// <summary>The fastest answering server of the same list that has not failed; else the first of them.</summary>
    private static async Task<string?> PickBackupAsync(string failedId)
    {
        var failed = await AppManager.Instance.GetProfileItem(failedId);
        var candidates = ((await AppManager.Instance.ProfileItems(failed?.Subid ?? "")) ?? [])
            .Where(p => p.IndexId != failedId && !FailedRecently(p.IndexId)).ToList();
        var pings = await Task.WhenAll(candidates.Select(async p => (p.IndexId, Ms: await DisplayPingAsync(p.Address, p.Port, 3000))));
        return pings.Where(p => p.Ms > 0).OrderBy(p => p.Ms).Select(p => p.IndexId).FirstOrDefault()
               ?? candidates.FirstOrDefault()?.IndexId;
    }

    /// <summary>An HTTP request to the probe address through the core on 127.0.0.1:<paramref name="port"/>
    /// (SOCKS5); it passes when the answer comes back, since a core may confirm the CONNECT before reaching the server.</summary>
    private static async Task<bool> ProbeAsync(int port)
    {
        var probe = Utils.Setting("FAILOVER_PROBE", "1.1.1.1:80");
        var colon = probe.LastIndexOf(':');
        var host = Encoding.ASCII.GetBytes(probe[..colon]);
        var targetPort = int.Parse(probe[(colon + 1)..]);
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            using var tcp = new TcpClient();
            await tcp.ConnectAsync("127.0.0.1", port, cts.Token);
            var s = tcp.GetStream();
            await s.WriteAsync(new byte[] { 5, 1, 0 }, cts.Token);
            var reply = new byte[262];
            await s.ReadExactlyAsync(reply.AsMemory(0, 2), cts.Token);
            var request = new List<byte> { 5, 1, 0, 3, (byte)host.Length };
            request.AddRange(host);
            request.AddRange([(byte)(targetPort >> 8), (byte)targetPort]);
            await s.WriteAsync(request.ToArray(), cts.Token);
            await s.ReadExactlyAsync(reply.AsMemory(0, 5), cts.Token);
            if (reply[1] != 0)
                return false;
            // the bound address: IPv4, IPv6 or a name (its length in byte 4), then the port
            await s.ReadExactlyAsync(reply.AsMemory(0, reply[3] switch { 1 => 5, 4 => 17, _ => reply[4] + 2 }), cts.Token);
            await s.WriteAsync(Encoding.ASCII.GetBytes($"HEAD / HTTP/1.1\r\nHost: {probe[..colon]}\r\nConnection: close\r\n\r\n"), cts.Token);
            return await s.ReadAsync(reply, cts.Token) > 0;
        }
        catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException)
        {
            return false;
        }
    }
}
