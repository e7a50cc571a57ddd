namespace ServiceLib.Common;

public static class Utils
{
    /// <summary>The app folder: the core executable lies beside the app.</summary>
    public static string StartupPath() => AppContext.BaseDirectory;

    /// <summary>A setting from the environment, else the production default.</summary>
    public static string Setting(string name, string fallback)
    {
        var value = Environment.GetEnvironmentVariable(name);
        return string.IsNullOrWhiteSpace(value) ? fallback : value;
    }

    /// <summary>The app's data folder (config, profiles, session, queued reports); APP_DATA_DIR moves it.</summary>
    public static string DataDir()
    {
        var dir = Setting("APP_DATA_DIR",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalbeLor"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    public static string DataPath(string file) => Path.Combine(DataDir(), file);
}
