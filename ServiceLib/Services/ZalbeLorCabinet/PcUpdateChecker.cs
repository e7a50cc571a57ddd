/*
 * Checks for, downloads and starts app updates. CheckDetailedAsync reads latest.json from the
 * UPDATE_URL source and compares its version with the running one. The Release it returns feeds
 * DownloadSetupAsync, which streams the named setup into the updates folder through a .part file.
 * It also feeds InstallSetup, which starts the setup only once the file's SHA-256 matches the
 * release. CleanupUpdateDir separately removes setups that are not newer than the running version,
 * along with any other files in that folder.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using ServiceLib.Common;

namespace ServiceLib.Services.ZalbeLorCabinet;

/// <summary>
/// Updates of the Windows app: the release the update source names (UPDATE_URL, latest.json:
/// version, notes, setup file and its SHA-256), the setup's download into the data folder, and its
/// start once the downloaded file matches the SHA-256 the release names.
/// </summary>
public static class PcUpdateChecker
{
    /// <summary>
    /// NetworkError also covers an unusable reply, such as a missing or unparsable version or an
    /// empty file name.
    /// </summary>
    public enum CheckOutcome
    {
        UpToDate,
        UpdateAvailable,
        NetworkError
    }

    /// <summary>
    /// The shape of latest.json, read with CabinetApi.Json options; File is resolved relative to
    /// the source.
    /// </summary>
    public sealed class Release
    {
        public string Version { get; set; } = "";
        public string? Notes { get; set; }
        public string File { get; set; } = "";
        public string Sha256 { get; set; } = "";
    }

    /// <summary>
    /// CleanupUpdateDir reads the version back from between this prefix and ".exe".
    /// </summary>
    private const string SetupPrefix = "ZalbeLor-Setup-";
    /// <summary>
    /// No client-wide timeout, since a setup download can take long; the check bounds itself with
    /// its own 15-second token.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    /// <summary>
    /// The trailing slash makes relative URIs resolve inside the folder: a source ending in /pc
    /// becomes /pc/, so latest.json resolves to /pc/latest.json rather than replacing the pc
    /// segment.
    /// </summary>
    private static Uri Source => new(Utils.Setting("UPDATE_URL", "https://downloads.example/pc/").TrimEnd('/') + "/");

    private static string UpdateDir => Path.Combine(Utils.DataDir(), "updates");

    /// <summary>The newer release, if there is one; a manual check bypasses caches on the way.</summary>
    public static async Task<(CheckOutcome outcome, Release? rel)> CheckDetailedAsync(string currentVersion, bool manual)
    {
        Release? rel;
        try
        {
            // The limit covers connecting, the headers and reading the JSON body.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var req = new HttpRequestMessage(HttpMethod.Get, new Uri(Source, "latest.json"));
            // A manual check asks caches along the way to revalidate instead of serving a stored
            // copy.
            if (manual)
                req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
            using var resp = await Http.SendAsync(req, cts.Token);
            // Non-success statuses throw and are reported as NetworkError.
            resp.EnsureSuccessStatusCode();
            rel = await resp.Content.ReadFromJsonAsync<Release>(CabinetApi.Json, cts.Token);
        }
        catch (Exception ex)
        {
            Logging.SaveLog($"Update.Check: {ex.Message}");
            return (CheckOutcome.NetworkError, null);
        }
        // A bad reply is reported the same way as a failed request, with no release.
        if (rel == null || !System.Version.TryParse(rel.Version, out var latest) || rel.File.Length == 0)
            return (CheckOutcome.NetworkError, null);
        // 1.5.0 against a current 1.4.9 gives UpdateAvailable, and 1.5.0 against 1.5.0 gives
        // UpToDate. An unparsable current version also counts as older.
        return System.Version.TryParse(currentVersion, out var current) && latest <= current
            ? (CheckOutcome.UpToDate, null)
            : (CheckOutcome.UpdateAvailable, rel);
    }

    /// <summary>The downloaded setup's path, or null when the download failed.</summary>
    public static async Task<string?> DownloadSetupAsync(Release rel, IProgress<(long Received, long Total)> progress)
    {
        // Version.Parse sits outside the try, so rel.Version must parse, as it does for releases
        // CheckDetailedAsync returns. The parsed form, such as "01.2.3" becoming "1.2.3", names
        // the file the way CleanupUpdateDir parses it.
        var path = Path.Combine(UpdateDir, $"{SetupPrefix}{System.Version.Parse(rel.Version)}.exe");
        // The final name appears only after a complete download.
        var part = path + ".part";
        try
        {
            Directory.CreateDirectory(UpdateDir);
            // ResponseHeadersRead streams the body instead of buffering it, which makes progress
            // reports possible.
            using var resp = await Http.GetAsync(new Uri(Source, rel.File), HttpCompletionOption.ResponseHeadersRead);
            resp.EnsureSuccessStatusCode();
            // The total is -1 when the server sends no Content-Length, and progress then gets -1
            // as the total.
            var total = resp.Content.Headers.ContentLength ?? -1;
            await using (var input = await resp.Content.ReadAsStreamAsync())
            await using (var output = File.Create(part))
            {
                var buffer = new byte[81920];
                long received = 0;
                int n;
                while ((n = await input.ReadAsync(buffer)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, n));
                    received += n;
                    // Reported after every chunk with the running byte count.
                    progress.Report((received, total));
                }
            }
            // Runs after both streams are closed; overwriting replaces an earlier download of the
            // same version.
            File.Move(part, path, true);
            return path;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Update.Download", ex);
            // The partial file is removed, and any error while deleting it is ignored.
            try { File.Delete(part); } catch { /* best-effort */ }
            return null;
        }
    }

    /// <summary>false when the file is not the one the release names; else the setup is started.</summary>
    public static bool InstallSetup(string setupPath, Release rel)
    {
        try
        {
            string hash;
            using (var file = File.OpenRead(setupPath))
                hash = Convert.ToHexString(SHA256.HashData(file));
            // A release with no SHA-256 is rejected as well.
            if (rel.Sha256.Length == 0 || !hash.Equals(rel.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                Logging.SaveLog($"Update.Install: SHA-256 {hash} не совпадает с {rel.Sha256} — установка отменена");
                return false;
            }
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Update.Install", ex);
            return false;
        }

        // Off Windows, the hash is still checked and true returned, but nothing is started.
        if (!OperatingSystem.IsWindows())
        {
            Logging.SaveLog($"Update.Install: {setupPath} проверен; установщик запускается только в Windows");
            return true;
        }
        try
        {
            // Shell execution lets Windows start the exe and show its elevation prompt.
            Process.Start(new ProcessStartInfo(setupPath) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // e.g. the user declined the elevation prompt: the file itself was fine
            Logging.SaveLog("Update.Install.Start", ex);
        }
        // True means the file matched, even if starting it failed.
        return true;
    }

    /// <summary>Deletes setups of this version and older, and unfinished downloads.</summary>
    public static void CleanupUpdateDir(string currentVersion)
    {
        try
        {
            // Without a readable current version, nothing is deleted.
            if (!Directory.Exists(UpdateDir) || !System.Version.TryParse(currentVersion, out var current))
                return;
            foreach (var file in Directory.GetFiles(UpdateDir))
            {
                var name = Path.GetFileName(file);
                // "ZalbeLor-Setup-1.4.2.exe" yields "1.4.2". Any other name, .part files included,
                // yields "", which fails to parse below and is deleted.
                var version = name.StartsWith(SetupPrefix) && name.EndsWith(".exe") ? name[SetupPrefix.Length..^4] : "";
                // With current 1.4.2, setups 1.4.2 and 1.3.0 are deleted and 1.5.0 is kept.
                if (!System.Version.TryParse(version, out var v) || v <= current)
                    File.Delete(file);
            }
        }
        catch (Exception ex)
        {
            // An error stops the remaining deletions and is only logged.
            Logging.SaveLog("Update.Cleanup", ex);
        }
    }
}
