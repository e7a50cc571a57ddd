/*
 * Keeps error reports in a JSON file and sends them to the cabinet. Report builds a record,
 * appends it to the file under FileGate and trims the file to the newest 100, then starts a flush
 * without awaiting it. FlushPendingAsync runs one at a time behind FlushGate. It sends the kept
 * reports in order until the first failure, then reloads the file and removes only the reports
 * whose ids went out. Load and Store are called only inside FileGate.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using ServiceLib.Common;

namespace ServiceLib.Services.ZalbeLorCabinet;

/// <summary>
/// Error reports to the cabinet. Each report is first kept in the data folder
/// (error-reports.json) and leaves it once the cabinet has taken it, so reports made while the
/// cabinet is unreachable go out on a later flush. Never throws.
/// </summary>
public static class FcErrorReporter
{
    private const string PendingFile = "error-reports.json";
    /// <summary>
    /// When a 101st report is added, the oldest one is dropped.
    /// </summary>
    private const int MaxKept = 100;
    /// <summary>
    /// Guards each read-modify-write of the file; a plain lock works because nothing inside it
    /// awaits.
    /// </summary>
    private static readonly object FileGate = new();
    /// <summary>
    /// Only one flush runs at a time; a second caller waits, then finds the reports already sent
    /// removed from the file.
    /// </summary>
    private static readonly SemaphoreSlim FlushGate = new(1, 1);

    private sealed class ErrorReport
    {
        /// <summary>
        /// 32 hex characters ("N" format); the flush removes reports by this id, so only the ones
        /// actually sent leave the file.
        /// </summary>
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string Area { get; set; } = "";
        public string Code { get; set; } = "";
        public string? Detail { get; set; }
        public string? Server { get; set; }
        public string? Extra { get; set; }
        public string AppVersion { get; set; } = "";
        public string Os { get; set; } = "";
        public DateTime At { get; set; }
    }

    public static void Report(string area, string code, string? detail, string? serverRemarks, string? extra = null)
    {
        try
        {
            var report = new ErrorReport
            {
                Area = area,
                Code = code,
                Detail = detail,
                Server = serverRemarks,
                Extra = extra,
                AppVersion = Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "",
                Os = RuntimeInformation.OSDescription,
                At = DateTime.UtcNow
            };
            // Load, add and store happen under one lock so two concurrent Report calls can't drop
            // each other's entry.
            lock (FileGate)
            {
                var kept = Load();
                kept.Add(report);
                // With 100 kept and 1 new, TakeLast stores the 2nd through the 101st.
                Store(kept.TakeLast(MaxKept).ToList());
            }
            // The task is discarded; FlushPendingAsync logs its own failures.
            _ = FlushPendingAsync();
        }
        catch (Exception ex)
        {
            // Failures are only logged, so callers are never disturbed by reporting.
            Logging.SaveLog("ErrorReporter.Report", ex);
        }
    }

    /// <summary>Sends the kept reports in order; stops at the first one the cabinet doesn't take.</summary>
    public static async Task FlushPendingAsync()
    {
        await FlushGate.WaitAsync();
        try
        {
            List<ErrorReport> kept;
            // A copy is taken under the lock and sent outside it, so Report is not blocked during
            // network calls.
            lock (FileGate)
                kept = Load();
            if (kept.Count == 0)
                return;

            var api = new CabinetApi();
            // The ids the cabinet accepted.
            var sent = new HashSet<string>();
            foreach (var report in kept)
            {
                try
                {
                    await api.SendErrorReportAsync(report);
                    sent.Add(report.Id);
                }
                catch (Exception ex)
                {
                    Logging.SaveLog($"ErrorReporter: отчёт оставлен до следующей отправки ({ex.Message})");
                    // Stopping here keeps the order: with 5 kept and the 3rd failing, reports 1
                    // and 2 are removed and 3 to 5 wait for the next flush.
                    break;
                }
            }
            // The file is reloaded rather than storing the copy, so reports added by Report during
            // sending are kept.
            lock (FileGate)
                Store(Load().Where(r => !sent.Contains(r.Id)).ToList());
        }
        catch (Exception ex)
        {
            Logging.SaveLog("ErrorReporter.Flush", ex);
        }
        finally
        {
            FlushGate.Release();
        }
    }

    private static List<ErrorReport> Load()
    {
        var path = Utils.DataPath(PendingFile);
        // No file means nothing is pending.
        if (!File.Exists(path))
            return new List<ErrorReport>();
        try
        {
            // A JSON null literal also yields an empty list.
            return JsonSerializer.Deserialize<List<ErrorReport>>(File.ReadAllText(path), CabinetApi.Json) ?? new List<ErrorReport>();
        }
        catch (JsonException ex)
        {
            // Malformed content is logged and treated as empty; the next Store overwrites it. I/O
            // errors are not caught here and reach the callers' own handlers.
            Logging.SaveLog("ErrorReporter.Load", ex);
            return new List<ErrorReport>();
        }
    }

    /// <summary>
    /// Written with the same CabinetApi.Json options Load reads with.
    /// </summary>
    private static void Store(List<ErrorReport> reports)
        => Utils.SaveJson(PendingFile, reports, CabinetApi.Json);
}
