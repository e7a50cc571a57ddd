namespace ServiceLib.Services.ZalbeLorCabinet;

/// <summary>The cabinet's service routes: zapret strategies and error reports.</summary>
public partial class CabinetApi
{
    public Task<List<ZapretStrategy>> GetZapretStrategiesAsync() => GetAsync<List<ZapretStrategy>>("api/zapret/strategies");

    public Task SendErrorReportAsync(object report) => PostAsync("api/error-reports", report);
}
