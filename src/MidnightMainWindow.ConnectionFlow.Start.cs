/*
 * Switches an established core configuration into full-tunnel mode. It clears anything that could
 * hold the port or the system proxy, starts the core with a config that sends all traffic through
 * the server and checks that the core is listening. Then it starts the tunnel service and checks
 * that traffic really flows. Each failed check reports the reason through FailConnectAsync, and
 * only the full path marks the window connected and starts the failover watch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using ServiceLib.Common;
using ServiceLib.Manager;
using ServiceLib.Services.FastConnectCabinet;

namespace v2rayN.Views;

public partial class MidnightMainWindow
{
    private async Task ConnectViaTunnelAsync(ServiceLib.Models.CoreConfigs.CoreConfigContext mainContext, ServiceLib.Models.Configs.Config config,
        ServiceLib.Models.Entities.ProfileItem profile)
    {
        try
        {
            // The old core, any orphaned core process, the system proxy and the zapret bypass are
            // all cleared before the new core loads, so nothing else holds the inbound port or
            // diverts traffic.
            await CoreManager.Instance.CoreStop();
            await KillOrphanCoreAsync();
            await ClearSystemProxyAsync();
            await ZapretController.PauseForTunnelAsync();
            if (ZapretStrategy.Enabled)
            {
                SetZapretUi(true);
            }

            await CoreManager.Instance.LoadCore(WholeTrafficThroughServer(mainContext));
            // The first inbound's LocalPort is the port the tunnel service is later pointed at, so
            // a core that is not listening there would leave the tunnel with nowhere to send
            // traffic.
            if (!await CoreListeningAsync(config.Inbound[0].LocalPort))
            {
                Logging.SaveLog("Midnight.Tunnel: ядро не слушает порт");
                await FailConnectAsync("tun_core_not_listening");
                SetError("Не удалось запустить ядро. Попробуйте ещё раз.");
                return;
            }

            // The profile address always goes in the list; the context node address is added only
            // when it is non-empty.
            var endpoints = new List<string> { profile.Address };
            if (mainContext.Node?.Address.IsNotEmpty() == true)
            {
                endpoints.Add(mainContext.Node.Address);
            }

            var startError = await TunServiceClient.Instance.StartAsync(config.Inbound[0].LocalPort, endpoints);
            // StartAsync reports success with an empty string, and any non-empty text is the
            // failure reason reused in the report and the fail code.
            if (startError.Length > 0)
            {
                Logging.SaveLog($"Midnight.Tunnel: {startError}");
                // The error report is tagged with the Remarks of the profile whose IndexId matches
                // _selectedIndexId, or null when none matches.
                FcErrorReporter.Report("tunnel", "start_failed", startError, _allProfiles.FirstOrDefault(p => p.IndexId == _selectedIndexId)?.Remarks);
                await FailConnectAsync($"tun_start_failed:{startError}");
                SetError("Не удалось включить полный туннель. Попробуйте ещё раз или переключитесь в обычный режим.");
                return;
            }

            if (!await TunnelCarriesTrafficAsync())
            {
                Logging.SaveLog("Midnight.Tunnel: адаптер поднят, но трафик не идёт");
                FcErrorReporter.Report("tunnel", "no_traffic", "адаптер поднят, но трафик через него не пошёл", _allProfiles.FirstOrDefault(p => p.IndexId == _selectedIndexId)?.Remarks);
                // The adapter is up at this point, so the tunnel is stopped before failing to
                // avoid leaving a dead adapter routing traffic.
                await TunServiceClient.Instance.StopAsync();
                await FailConnectAsync("tun_no_traffic");
                SetError("Туннель поднялся, но интернет через него не пошёл. Попробуйте другой сервер.");
                return;
            }

            // These fields are set before SetConnected and the failover watch so that both see the
            // tunnel mode and the connected profile.
            _connectedViaTunnel = true;
            _connectedIndexId = profile.IndexId;
            SetConnected();
            StartFailoverWatch(config);
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Midnight.ConnectViaTunnel", ex);
            // The fail code carries only the exception type name, for example
            // tun_exception:HttpRequestException.
            await FailConnectAsync($"tun_exception:{ex.GetType().Name}");
        }
    }

}
