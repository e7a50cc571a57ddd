using System.Diagnostics;

namespace ServiceLib.Common;

/// <summary>Opens a link with the shell, but only an https: or tg: one.</summary>
public static class SafeUrl
{
    /// <returns>false when the link is of another kind or the shell could not open it.</returns>
    public static bool Open(string url)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != "tg"))
            return false;
        try
        {
            using var process = Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            return true;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("SafeUrl.Open", ex);
            return false;
        }
    }
}
