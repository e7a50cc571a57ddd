using System.IO.Pipes;
using System.ServiceProcess;
using System.Text;
using System.Text.Json.Nodes;
using ServiceLib.Common;

namespace ServiceLib.Services.ZalbeLorCabinet;

/// <summary>
/// The client of the full-tunnel Windows service installed with the app. The service owns the
/// "zalbelor" adapter, routes all traffic into the core's inbound port (the server endpoints stay
/// outside the tunnel) and also runs zapret. One JSON request and one JSON reply per connection
/// over a named pipe; the TUN_PIPE setting names the pipe.
/// </summary>
public sealed class TunServiceClient
{
    public enum ServiceState
    {
        NotInstalled,
        Stopped,
        Starting,
        Running
    }

    private const string ServiceName = "ZalbeLorTun";

    public static TunServiceClient Instance { get; } = new();

    private static string PipeName => Utils.Setting("TUN_PIPE", ServiceName);

    /// <summary>Running when the service answers; otherwise what Windows knows of it.</summary>
    public static ServiceState QueryState()
    {
        // Off the caller's thread: the window asks from its UI thread.
        if (Task.Run(() => StatusAsync(700)).GetAwaiter().GetResult() != null)
            return ServiceState.Running;
        if (!OperatingSystem.IsWindows())
            return ServiceState.NotInstalled;
        try
        {
            using var sc = new ServiceController(ServiceName);
            return sc.Status switch
            {
                ServiceControllerStatus.Stopped or ServiceControllerStatus.Paused => ServiceState.Stopped,
                _ => ServiceState.Starting
            };
        }
        catch (InvalidOperationException)
        {
            return ServiceState.NotInstalled;
        }
    }

    /// <summary>The service answers; a stopped one is started first (the user is told).</summary>
    public async Task<bool> EnsureAvailableAsync(Action<string> notify)
    {
        var state = await Task.Run(QueryState);
        if (state == ServiceState.Running)
            return true;
        if (state == ServiceState.NotInstalled || !OperatingSystem.IsWindows())
            return false;

        notify("Запускаем службу полного туннеля…");
        try
        {
            using var sc = new ServiceController(ServiceName);
            if (sc.Status is ServiceControllerStatus.Stopped or ServiceControllerStatus.Paused)
                sc.Start();
        }
        catch (Exception ex)
        {
            Logging.SaveLog("TunService.Start", ex);
            return false;
        }
        for (var i = 0; i < 20; i++)
        {
            await Task.Delay(500);
            if (await StatusAsync(700) != null)
                return true;
        }
        return false;
    }

    /// <summary>The service is installed (it may still have to be started).</summary>
    public Task<bool> IsAvailableAsync() => Task.Run(() => QueryState() != ServiceState.NotInstalled);

    /// <summary>"" when the tunnel is up, else the error text.</summary>
    public Task<string> StartAsync(int corePort, List<string> endpoints) => CommandAsync(new JsonObject
    {
        ["cmd"] = "start",
        ["port"] = corePort,
        ["endpoints"] = new JsonArray(endpoints.Select(e => (JsonNode?)e).ToArray())
    }, 15000, "служба туннеля не отвечает", "служба туннеля отказала");

    public Task StopAsync() => SendAsync(new JsonObject { ["cmd"] = "stop" }, 10000);

    public async Task<bool> IsTunnelRunningAsync() => TunnelUp(await StatusAsync());

    /// <summary>Starts zapret in the service with the strategy's arguments; "" or the error text.</summary>
    internal Task<string> StartZapretAsync(ZapretStrategy strategy) => CommandAsync(new JsonObject
    {
        ["cmd"] = "zapret_start",
        ["name"] = strategy.Name,
        ["args"] = strategy.Args
    }, 10000, "служба ZalbeLor не отвечает — переустановите приложение", "служба отказала");

    public Task StopZapretAsync() => SendAsync(new JsonObject { ["cmd"] = "zapret_stop" }, 5000);

    /// <summary>The service's state: tunnel (bool), zapret (strategy name or null); null when it doesn't answer.</summary>
    internal Task<JsonNode?> StatusAsync() => StatusAsync(3000);

    /// <summary>The status reply says the tunnel is up.</summary>
    internal static bool TunnelUp(JsonNode? status) => status?["tunnel"]?.GetValue<bool>() == true;

    private static Task<JsonNode?> StatusAsync(int timeoutMs) => SendAsync(new JsonObject { ["cmd"] = "status" }, timeoutMs);

    /// <summary>A command the service answers with ok or an error: "" when it is done, else the text for the user.</summary>
    private static async Task<string> CommandAsync(JsonObject request, int timeoutMs, string noAnswer, string refused)
    {
        var reply = await SendAsync(request, timeoutMs);
        if (reply == null)
            return noAnswer;
        return reply["ok"]?.GetValue<bool>() == true ? "" : reply["error"]?.GetValue<string>() ?? refused;
    }

    /// <summary>One request, one reply; null when the service can't be reached or fails to answer in time.</summary>
    private static async Task<JsonNode?> SendAsync(JsonObject request, int timeoutMs)
    {
        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
            await pipe.ConnectAsync(Math.Min(timeoutMs, 1500), cts.Token);
            var bytes = Encoding.UTF8.GetBytes(request.ToJsonString() + "\n");
            await pipe.WriteAsync(bytes, cts.Token);
            await pipe.FlushAsync(cts.Token);
            using var reader = new StreamReader(pipe, Encoding.UTF8);
            var line = await reader.ReadLineAsync(cts.Token);
            return line == null ? null : JsonNode.Parse(line);
        }
        catch (Exception ex) when (ex is IOException or System.TimeoutException or OperationCanceledException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            if (request["cmd"]?.GetValue<string>() != "status")
                Logging.SaveLog($"TunService.{request["cmd"]}: {ex.Message}");
            return null;
        }
    }
}
