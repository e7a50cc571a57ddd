namespace CabinetServer;

public static partial class Routes
{
    public static void MapGames(this WebApplication app)
    {
    }
}
