namespace CabinetServer;

public static partial class Routes
{
    public static void MapSupport(this WebApplication app)
    {
    }
}
