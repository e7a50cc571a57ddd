// Stand-in for the full-tunnel Windows service that TunServiceClient talks to: the same named pipe,
// the same requests; it keeps the tunnel and zapret state instead of touching the network.
// Usage: TunService [pipe-name]  (default ZalbeLorTun, the client's TUN_PIPE default).
var server = TunService.TunServer.Start(args.Length > 0 ? args[0] : "ZalbeLorTun");
Console.WriteLine($"TunService stand-in on pipe {server.PipeName}; Ctrl+C stops it");
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
await done.Task;
await server.DisposeAsync();
