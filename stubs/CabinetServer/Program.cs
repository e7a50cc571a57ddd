// Stand-in for the cabinet backend (account, sign-in, billing, support, promo) that CabinetApi talks to.
// In-memory state seeded at start; it answers unpaid. Usage: CabinetServer [port]  (listens on 127.0.0.1).
var port = args.Length > 0 ? args[0] : "5080";
CabinetServer.StubApp.Build($"http://127.0.0.1:{port}").Run();
