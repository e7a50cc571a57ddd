// Stand-in for the proxy core executable (xray) that CoreManager starts from the app folder.
// It reads the config it is given, listens on the first inbound (127.0.0.1:<port>) and relays
// SOCKS5, HTTP CONNECT and plain http:// proxy requests straight to the destination; the outbounds
// and routing of the config are not applied. Usage: xray run -c <config.json>
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

var at = Array.IndexOf(args, "-c");
if (at < 0 || at + 1 >= args.Length)
{
    Console.Error.WriteLine("usage: xray run -c <config.json>");
    return 2;
}
var inbound = JsonNode.Parse(File.ReadAllText(args[at + 1]))!["inbounds"]![0]!;
var listener = new TcpListener(IPAddress.Parse((string?)inbound["listen"] ?? "127.0.0.1"), (int)inbound["port"]!);
listener.Start();
Console.WriteLine($"listening on {listener.LocalEndpoint}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => HandleAsync(client));
}

static async Task HandleAsync(TcpClient client)
{
    using var _ = client;
    try
    {
        var local = client.GetStream();
        var first = new byte[1];
        if (await local.ReadAsync(first) == 0)
            return;
        using var remote = first[0] == 5 ? await Socks5Async(local) : await HttpProxyAsync(local, first[0]);
        if (remote == null)
            return;
        var up = remote.GetStream();
        await Task.WhenAny(local.CopyToAsync(up), up.CopyToAsync(local));
    }
    catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException)
    {
        // the client or the destination hung up
    }
}

// RFC 1928, no authentication, CONNECT only.
static async Task<TcpClient?> Socks5Async(NetworkStream s)
{
    var buf = new byte[262];
    await s.ReadExactlyAsync(buf, 0, 1);
    await s.ReadExactlyAsync(buf, 0, buf[0]);
    await s.WriteAsync(new byte[] { 5, 0 });
    await s.ReadExactlyAsync(buf, 0, 4);
    var cmd = buf[1];
    string host;
    switch (buf[3])
    {
        case 1: await s.ReadExactlyAsync(buf, 0, 4); host = new IPAddress(buf.AsSpan(0, 4)).ToString(); break;
        case 4: await s.ReadExactlyAsync(buf, 0, 16); host = new IPAddress(buf.AsSpan(0, 16)).ToString(); break;
        case 3: await s.ReadExactlyAsync(buf, 0, 1); var n = buf[0]; await s.ReadExactlyAsync(buf, 0, n); host = Encoding.ASCII.GetString(buf, 0, n); break;
        default: return null;
    }
    await s.ReadExactlyAsync(buf, 0, 2);
    var port = buf[0] << 8 | buf[1];
    var remote = cmd == 1 ? await ConnectAsync(host, port) : null;
    byte reply = cmd != 1 ? (byte)7 : remote == null ? (byte)5 : (byte)0;
    await s.WriteAsync(new byte[] { 5, reply, 0, 1, 0, 0, 0, 0, 0, 0 });
    return remote;
}

// "CONNECT host:port HTTP/1.1" or "GET http://host/path HTTP/1.1" and its headers, read up to the blank line.
static async Task<TcpClient?> HttpProxyAsync(NetworkStream s, byte first)
{
    const string BadGateway = "HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n";
    var head = new List<byte> { first };
    var one = new byte[1];
    while (head.Count < 16384 && !(head.Count >= 4 && head[^1] == '\n' && head[^2] == '\r' && head[^3] == '\n' && head[^4] == '\r'))
    {
        if (await s.ReadAsync(one) == 0)
            return null;
        head.Add(one[0]);
    }
    var parts = Encoding.ASCII.GetString(head.ToArray()).Split('\r')[0].Split(' ');
    // A plain http:// request goes to its host with the request line in origin form, the rest as sent.
    if (parts.Length == 3 && Uri.TryCreate(parts[1], UriKind.Absolute, out var url) && url.Scheme == "http")
    {
        var plain = await ConnectAsync(url.DnsSafeHost, url.Port);
        if (plain == null)
            await s.WriteAsync(Encoding.ASCII.GetBytes(BadGateway));
        else
            await plain.GetStream().WriteAsync(Encoding.ASCII.GetBytes($"{parts[0]} {url.PathAndQuery} {parts[2]}").Concat(head.Skip(head.IndexOf((byte)'\r'))).ToArray());
        return plain;
    }
    var colon = parts.Length > 1 ? parts[1].LastIndexOf(':') : -1;
    if (parts[0] != "CONNECT" || colon < 0 || !int.TryParse(parts[1][(colon + 1)..], out var port))
    {
        await s.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 405 Method Not Allowed\r\nContent-Length: 0\r\n\r\n"));
        return null;
    }
    var remote = await ConnectAsync(parts[1][..colon].Trim('[', ']'), port);
    await s.WriteAsync(Encoding.ASCII.GetBytes(remote != null
        ? "HTTP/1.1 200 Connection established\r\n\r\n"
        : BadGateway));
    return remote;
}

static async Task<TcpClient?> ConnectAsync(string host, int port)
{
    var remote = new TcpClient();
    try
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        await remote.ConnectAsync(host, port, cts.Token);
        return remote;
    }
    catch (Exception ex) when (ex is SocketException or OperationCanceledException)
    {
        remote.Dispose();
        return null;
    }
}
