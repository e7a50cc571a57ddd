namespace CabinetServer;

public static partial class Routes
{
    public static void MapDevices(this WebApplication app)
    {
    }
}
