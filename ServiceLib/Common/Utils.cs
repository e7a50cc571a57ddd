using System.Net;
using System.Net.Sockets;
using System.Text.Json;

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

    /// <summary>A TCP port on 127.0.0.1 that is free right now.</summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Something accepts connections on 127.0.0.1:<paramref name="port"/>.</summary>
    internal static async Task<bool> ListensAsync(int port)
    {
        try
        {
            using var tcp = new TcpClient();
            using var cts = new CancellationTokenSource(1500);
            await tcp.ConnectAsync(IPAddress.Loopback, port, cts.Token);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>A JSON file of the data folder; default when it is missing or can't be read (the failure is logged).</summary>
    internal static T? LoadJson<T>(string file, JsonSerializerOptions? options = null)
    {
        try
        {
            var path = DataPath(file);
            if (File.Exists(path))
                return JsonSerializer.Deserialize<T>(File.ReadAllText(path), options);
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"LoadJson {file}", ex);
        }
        return default;
    }

    /// <summary>Stores the value as a JSON file of the data folder; the old file gives way only to a complete new one.</summary>
    internal static void SaveJson<T>(string file, T value, JsonSerializerOptions? options = null)
    {
        var path = DataPath(file);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(value, options));
        File.Move(path + ".tmp", path, true);
    }
}
