using System.Windows;
using ServiceLib.Handler;
using ServiceLib.Manager;
using v2rayN.Views;

namespace v2rayN;

public partial class App : Application
{
    /// <summary>
    /// Named auto-reset event shared by every launch. A second launch signals it and exits; the
    /// running main window waits on it and shows itself.
    /// </summary>
    public static EventWaitHandle ProgramStarted { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        ProgramStarted = new EventWaitHandle(false, EventResetMode.AutoReset, "ZalbeLor.ProgramStarted", out var firstLaunch);
        if (!firstLaunch)
        {
            ProgramStarted.Set();
            Shutdown();
            return;
        }

        DispatcherUnhandledException += (_, a) =>
        {
            Logging.SaveLog("App.DispatcherUnhandledException", a.Exception);
            // The app lives in the tray; one failed handler must not end it.
            a.Handled = true;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, a) =>
            Logging.SaveLog("App.UnhandledException: " + a.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, a) =>
        {
            Logging.SaveLog("App.UnobservedTaskException", a.Exception);
            a.SetObserved();
        };

        base.OnStartup(e);

        // Loads the config before any window reads it.
        _ = AppManager.Instance.Config;
        var api = new CabinetApi();
        if (!api.IsLoggedIn)
        {
            var login = new LoginWindow(api);
            if (login.ShowDialog() != true || !login.LoggedIn)
            {
                Shutdown();
                return;
            }
        }

        var main = new MidnightMainWindow();
        // The Windows autostart entry passes this argument: start hidden in the tray.
        if (e.Args.Contains(AutoStartupHandler.StartInTrayArg))
            main.StartInTray();
        MainWindow = main;
        // Shutdown stays explicit through sign-in (closing the login dialog must not end the app
        // before the main window exists). From here on, hiding to the tray keeps the window
        // open, the tray's exit calls Shutdown, and closing the window for good ends the app.
        ShutdownMode = ShutdownMode.OnLastWindowClose;
        main.Show();
    }
}
