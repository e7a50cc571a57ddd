using System.Security.Cryptography;
using System.Text;

namespace CabinetServer;

/// <summary>The account's server subscription (the list of vless links the app imports).</summary>
public static partial class Routes
{
    /// <summary>The servers the stand-in hands out: names as the cabinet writes them.</summary>
    private static readonly string[] VpnNodes =
    [
        "🇩🇪 Германия (VLESS TCP+Reality)",
        "🇳🇱 Нидерланды (VLESS TCP+Reality)",
        "🇫🇮 Финляндия BS (VLESS TCP+TLS)"
    ];

    public static void MapVpn(this WebApplication app)
    {
        // The account's server subscription: empty while it has no paid time. The links point at
        // 127.0.0.1 (this stand-in's own port, so a ping of them answers); the core stand-in
        // relays straight to the destination whatever the server.
        app.MapGet("/vpn/servers", (HttpRequest http, State s) =>
        {
            var acc = s.Authorize(http);
            if (acc == null)
                return Results.Unauthorized();
            DateTime? until;
            lock (s)
                until = acc.SubscriptionUntil;
            if (until == null || until <= DateTime.UtcNow)
                return Results.Ok(new { links = Array.Empty<string>() });

            var id = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(acc.Email)));
            var port = http.HttpContext.Connection.LocalPort;
            var links = VpnNodes.Select((name, i) => i < 2
                ? $"vless://{id}@127.0.0.1:{port}?encryption=none&security=reality&sni=www.example.com&fp=chrome&pbk=c3R1Yi1wdWJsaWMta2V5&sid=0{i}&type=tcp&flow=xtls-rprx-vision#{Uri.EscapeDataString(name)}"
                : $"vless://{id}@127.0.0.1:{port}?encryption=none&security=tls&sni=localhost&type=tcp#{Uri.EscapeDataString(name)}");
            return Results.Ok(new { links });
        });
    }
}
