namespace CabinetServer;

/// <summary>Device routes of the stand-in: the account's devices (a signed-in PC is listed by its X-Hwid),
/// rename, delete, and extra slots paid from the balance (402 when it does not cover them).</summary>
public static partial class Routes
{
    public record DevicePurchaseRequest(int Count);

    public record DeviceRenameRequest(string? Name);

    public static void MapDevices(this WebApplication app)
    {
        app.Services.GetRequiredService<State>().SeedDevices();

        app.MapGet("/devices", (HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            lock (s) return Results.Ok(new { Devices = acc.Devices.ToList(), acc.DeviceLimit });
        });

        app.MapGet("/devices/price", (int? count, HttpRequest http, State s) =>
            s.Authorize(http) is { } acc
                ? Results.Ok(new { Available = true, PriceKopeks = Math.Max(1, count ?? 1) * State.DeviceSlotKopeks, UserBalanceKopeks = Kopeks(acc.Balance) })
                : Results.Unauthorized());

        app.MapPost("/devices/purchase", (DevicePurchaseRequest req, HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            if (req.Count < 1) return Refusal(422, "Укажите число устройств");
            var price = req.Count * State.DeviceSlotKopeks / 100m;
            lock (s)
            {
                if (acc.Balance < price) return Refusal(402, "Недостаточно средств");
                acc.Balance -= price;
                acc.DeviceLimit += req.Count;
                s.AddTransaction(acc, "device_purchase", -Kopeks(price), $"Дополнительные устройства: {req.Count}");
                return Results.Ok(new { acc.DeviceLimit, BalanceRubles = acc.Balance });
            }
        });

        app.MapPatch("/devices/{hwid}", (string hwid, DeviceRenameRequest req, HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            if (string.IsNullOrWhiteSpace(req.Name)) return Refusal(422, "Укажите имя");
            lock (s)
            {
                if (acc.Devices.Find(d => d.Hwid == hwid) is not { } dev) return Refusal(404, "Устройство не найдено");
                dev.DeviceModel = req.Name.Trim();
                return Results.Ok(dev);
            }
        });

        app.MapDelete("/devices/{hwid}", (string hwid, HttpRequest http, State s) =>
        {
            if (s.Authorize(http) is not { } acc) return Results.Unauthorized();
            lock (s)
                return acc.Devices.RemoveAll(d => d.Hwid == hwid) > 0 ? Results.Ok(new { }) : Refusal(404, "Устройство не найдено");
        });
    }
}
