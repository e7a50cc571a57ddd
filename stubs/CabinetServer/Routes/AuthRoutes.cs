namespace CabinetServer;

public static partial class Routes
{
    public static void MapAuth(this WebApplication app)
    {
    }
}
