namespace ServiceLib.Common;

public static class Logging
{
    private static readonly object Gate = new();

    public static void SaveLog(string message)
    {
        try
        {
            lock (Gate)
                File.AppendAllText(Utils.DataPath("app.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}");
        }
        catch
        {
            // logging must never break the caller
        }
    }

    public static void SaveLog(string tag, Exception ex) => SaveLog($"{tag}: {ex}");
}
