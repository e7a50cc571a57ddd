using System.Net;
using ServiceLib.Common;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Models.CoreConfigs;

namespace ServiceLib.Services.ZalbeLorCabinet;

/// <summary>
/// Keeps the cabinet reachable while the login window is open. When the cabinet does not answer
/// directly, the core is started with the built-in emergency access (<see cref="FcBeacon"/>) on a
/// free local port, and requests to the cabinet's host go through it; everything else goes as
/// before. Switching off takes the cabinet's route back at once; <see cref="Stop"/> ends the core.
/// </summary>
public static class LoginTunnel
{
    private const string SubId = "login-tunnel";
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly CabinetRoute Route = new();
    private static volatile bool _enabled;
    private static bool _coreStarted;

    /// <summary>The proxy of every cabinet client, one made before the login window opened included.</summary>
    internal static IWebProxy Proxy => Route;

    public static bool Enabled
    {
        get => _enabled;
        set
        {
            _enabled = value;
            if (!value)
            {
                Route.Through = null;
                return;
            }
            Route.Install();
            _ = Task.Run(StartIfBlockedAsync);
        }
    }

    public static async Task Stop()
    {
        await Gate.WaitAsync();
        try
        {
            Route.Through = null;
            if (_coreStarted)
            {
                _coreStarted = false;
                await CoreManager.Instance.CoreStop();
                Logging.SaveLog("LoginTunnel: резервный доступ выключен");
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("LoginTunnel.Stop", ex);
        }
        finally
        {
            Gate.Release();
        }
    }

    private static async Task StartIfBlockedAsync()
    {
        await Gate.WaitAsync();
        try
        {
            var cabinet = new Uri(CabinetApi.ConfiguredBaseUrl());
            if (!_enabled || _coreStarted || await AnswersAsync(cabinet))
                return;

            Logging.SaveLog("LoginTunnel: кабинет не отвечает напрямую — идём через резервный доступ");
            // Parsed as the import parses it, but not stored: the login's access is no server of the list.
            var profile = ConfigHandler.ParseShareText(FcBeacon.EmergencyVless(), SubId).FirstOrDefault();
            if (profile == null || !_enabled)
                return;

            var port = Utils.FreePort();
            await CoreManager.Instance.LoadCore(new CoreConfigContext { Node = profile, LocalPort = port });
            _coreStarted = true;
            for (var i = 0; i < 20 && !await Utils.ListensAsync(port); i++)
                await Task.Delay(250);
            if (_enabled)
            {
                Route.Host = cabinet.Host;
                Route.Through = new Uri($"socks5://127.0.0.1:{port}");
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("LoginTunnel", ex);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>Any HTTP answer counts.</summary>
    private static async Task<bool> AnswersAsync(Uri url)
    {
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
            using var _ = await http.GetAsync(url);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The process's default proxy, wrapped: requests to the cabinet's host go through the login
    /// tunnel while it is up, all others as the wrapped proxy says. HTTP clients read the default
    /// proxy once, so it is put in place when the login window opens, before its first request;
    /// the cabinet clients take it as their own proxy, so that it reaches those made before too.
    /// </summary>
    private sealed class CabinetRoute : IWebProxy
    {
        private IWebProxy? _inner;
        private IWebProxy Inner => _inner ?? HttpClient.DefaultProxy;

        public volatile Uri? Through;
        public string Host = "";

        public ICredentials? Credentials
        {
            get => Inner.Credentials;
            set => Inner.Credentials = value;
        }

        public void Install()
        {
            lock (this)
            {
                if (_inner != null)
                    return;
                _inner = HttpClient.DefaultProxy;
                HttpClient.DefaultProxy = this;
            }
        }

        private bool Tunnelled(Uri uri) => Through != null && uri.Host.Equals(Host, StringComparison.OrdinalIgnoreCase);

        public Uri? GetProxy(Uri destination) => Tunnelled(destination) ? Through : Inner.GetProxy(destination);

        public bool IsBypassed(Uri host) => !Tunnelled(host) && Inner.IsBypassed(host);
    }
}
