namespace CabinetServer;

public static partial class Routes
{
    public static void MapMarketing(this WebApplication app)
    {
    }
}
