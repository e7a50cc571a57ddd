namespace CabinetServer;

public static partial class Routes
{
    public static void MapControl(this WebApplication app)
    {
    }
}
