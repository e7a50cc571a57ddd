namespace CabinetServer;

public static partial class Routes
{
    public static void MapServices(this WebApplication app)
    {
    }
}
