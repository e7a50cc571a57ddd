namespace CabinetServer;

public static partial class Routes
{
    public static void MapVpn(this WebApplication app)
    {
    }
}
