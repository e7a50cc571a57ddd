namespace CabinetServer;

public static partial class Routes
{
    public static void MapBilling(this WebApplication app)
    {
    }
}
