// Stand-in for the full-tunnel Windows service (see Program.cs): it answers TunServiceClient over
// its named pipe and keeps the state the client asks for. Where the real service would bring up
// the adapter and routes, it checks what they rest on (the core listens on the port, the server
// endpoints resolve, so they can be routed outside the tunnel) and records the result.
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace TunService;

public sealed class TunState
{
    public bool TunnelUp { get; set; }
    public int Port { get; set; }

    /// <summary>The endpoints' addresses, routed outside the tunnel.</summary>
    public List<string> Bypass { get; } = new();

    /// <summary>The running zapret strategy's name, or null.</summary>
    public string? Zapret { get; set; }
}

public sealed class TunServer : IAsyncDisposable
{
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _loop;

    private TunServer(string pipeName)
    {
        PipeName = pipeName;
        _loop = Task.Run(AcceptLoopAsync);
    }

    public string PipeName { get; }
    public TunState State { get; } = new();

    public static TunServer Start(string pipeName) => new(pipeName);

    private async Task AcceptLoopAsync()
    {
        // The next instance is made before the connected one is handed off, so the pipe never
        // goes without a listener between two clients.
        var pipe = NewInstance();
        while (true)
        {
            try
            {
                await pipe.WaitForConnectionAsync(_cts.Token);
            }
            catch (OperationCanceledException)
            {
                await pipe.DisposeAsync();
                return;
            }
            var connected = pipe;
            pipe = NewInstance();
            _ = ServeAsync(connected);
        }
    }

    private NamedPipeServerStream NewInstance() => new(PipeName, PipeDirection.InOut,
        NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

    private async Task ServeAsync(NamedPipeServerStream pipe)
    {
        await using (pipe)
        {
            try
            {
                using var reader = new StreamReader(pipe, Encoding.UTF8, leaveOpen: true);
                var line = await reader.ReadLineAsync(_cts.Token);
                var reply = line == null ? null : await HandleAsync(JsonNode.Parse(line)!.AsObject());
                if (reply == null) return;
                await pipe.WriteAsync(Encoding.UTF8.GetBytes(reply.ToJsonString() + "\n"), _cts.Token);
                await pipe.FlushAsync(_cts.Token);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"TunService: {ex.Message}");
            }
        }
    }

    private async Task<JsonObject> HandleAsync(JsonObject req)
    {
        switch (req["cmd"]?.GetValue<string>())
        {
            case "start":
                var port = req["port"]?.GetValue<int>() ?? 0;
                var endpoints = req["endpoints"]?.AsArray().Select(e => e?.GetValue<string>() ?? "").ToList() ?? [];
                if (endpoints.Count == 0 || endpoints.Any(string.IsNullOrWhiteSpace))
                    return Fail("не указан адрес сервера");
                if (!await ListensAsync(port))
                    return Fail($"ядро не слушает порт {port}");
                var bypass = new List<string>();
                foreach (var host in endpoints)
                {
                    try { bypass.AddRange((await Dns.GetHostAddressesAsync(host)).Select(a => a.ToString())); }
                    catch (SocketException) { return Fail($"не удалось найти адрес сервера {host}"); }
                }
                lock (State)
                {
                    State.TunnelUp = true;
                    State.Port = port;
                    State.Bypass.Clear();
                    State.Bypass.AddRange(bypass.Distinct());
                }
                Console.WriteLine($"TunService: tunnel → 127.0.0.1:{port}, outside: {string.Join(", ", bypass)}");
                return Ok();
            case "stop":
                lock (State) State.TunnelUp = false;
                return Ok();
            case "zapret_start":
                var args = req["args"]?.GetValue<string>();
                if (string.IsNullOrWhiteSpace(args))
                    return Fail("у способа обхода нет параметров");
                lock (State) State.Zapret = req["name"]?.GetValue<string>() ?? "";
                Console.WriteLine($"TunService: zapret «{State.Zapret}»: {args}");
                return Ok();
            case "zapret_stop":
                lock (State) State.Zapret = null;
                return Ok();
            case "status":
                return Ok();
            default:
                return Fail("неизвестная команда");
        }
    }

    private JsonObject Ok()
    {
        lock (State)
            return new JsonObject
            {
                ["ok"] = true,
                ["tunnel"] = State.TunnelUp,
                ["zapret"] = State.Zapret
            };
    }

    private static JsonObject Fail(string error) => new() { ["ok"] = false, ["error"] = error };

    private static async Task<bool> ListensAsync(int port)
    {
        if (port is < 1 or > 65535) return false;
        try
        {
            using var tcp = new TcpClient();
            using var cts = new CancellationTokenSource(2000);
            await tcp.ConnectAsync(IPAddress.Loopback, port, cts.Token);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        await _loop;
    }
}
