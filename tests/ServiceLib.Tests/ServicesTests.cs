/*
 * Integration tests for four ServiceLib services, run against the TestEnv temp data folder and the
 * local cabinet server. The services are the Claude settings proxy editor, the error reporter's
 * offline queue, the diagnostics report and the PC update checker. Each test steers a service
 * through process-wide environment variables (CLAUDE_SETTINGS, CABINET_URL, TUN_PIPE, UPDATE_URL).
 * That relies on TestEnv disabling parallel test runs. Tests that change shared settings restore
 * them in finally blocks.
 */
using System.Text.Json.Nodes;
using ServiceLib.Common;
using ServiceLib.Enums;
using ServiceLib.Handler;
using ServiceLib.Manager;
using ServiceLib.Services.ZalbeLorCabinet;

namespace ServiceLib.Tests;

public class ServicesTests
{
    [Fact]
    public void ClaudeCodeProxyEditsOnlyItsOwnEntries()
    {
        // The settings file lives under the run's temp data folder, and CLAUDE_SETTINGS below
        // points ClaudeCodeProxy at it.
        var path = Path.Combine(TestEnv.DataDir, "claude", "settings.json");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The user's own keys, including the unrelated env entry FOO, are the baseline. After
        // Disable the file must match this exactly, so the proxy code may add and remove only its
        // own entries.
        const string user = """{ "model": "opus", "env": { "FOO": "1" }, "permissions": { "allow": ["Bash(ls)"] } }""";
        File.WriteAllText(path, user);
        Environment.SetEnvironmentVariable("CLAUDE_SETTINGS", path);

        Assert.False(ClaudeCodeProxy.IsEnabled());
        Assert.Null(ClaudeCodeProxy.Enable(10808));
        Assert.True(ClaudeCodeProxy.IsEnabled());
        // Sync uses a port (20808) different from the one passed to Enable (10808), so both proxy
        // variables must be rewritten to the new port.
        ClaudeCodeProxy.Sync(20808);
        var env = JsonNode.Parse(File.ReadAllText(path))!["env"]!;
        Assert.Equal("http://127.0.0.1:20808", env["HTTPS_PROXY"]!.ToString());
        Assert.Equal("http://127.0.0.1:20808", env["HTTP_PROXY"]!.ToString());

        Assert.Null(ClaudeCodeProxy.Disable());
        Assert.False(ClaudeCodeProxy.IsEnabled());
        // DeepEquals compares JSON structure, so reformatting on rewrite is allowed, but any
        // leftover or lost key fails the test.
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(user), JsonNode.Parse(File.ReadAllText(path))));
    }

    [Fact]
    public async Task ErrorReportIsKeptWhileTheCabinetIsDownAndSentOnFlush()
    {
        // Reading Cabinet starts the local server if needed and sets CABINET_URL; the URL is kept
        // so it can be restored. The report count is a baseline, so only this test's reports are
        // checked.
        var cabinet = TestEnv.Cabinet;
        var before = TestEnv.State.ErrorReports.Count;
        // A free port with nothing listening makes the cabinet unreachable, so delivery fails.
        Environment.SetEnvironmentVariable("CABINET_URL", $"http://127.0.0.1:{Utils.FreePort()}/");
        try
        {
            FcErrorReporter.Report("tunnel", "start_failed", "ядро не слушает порт", "Нидерланды");
            await FcErrorReporter.FlushPendingAsync();
            // A failed delivery must leave the report queued on disk.
            Assert.Contains("start_failed", File.ReadAllText(Path.Combine(TestEnv.DataDir, "error-reports.json")));
        }
        finally
        {
            // Restoring the URL in finally means the second flush, and later tests, reach the live
            // server even if an assertion above fails.
            Environment.SetEnvironmentVariable("CABINET_URL", cabinet);
        }

        // With the cabinet reachable again, flushing should send the queued report and remove it
        // from the file.
        await FcErrorReporter.FlushPendingAsync();
        // Assert.Single requires exactly one new report since the baseline, with code and server
        // carried through unchanged.
        var sent = Assert.Single(TestEnv.State.ErrorReports.Skip(before));
        Assert.Equal("start_failed", sent.GetProperty("code").GetString());
        Assert.Equal("Нидерланды", sent.GetProperty("server").GetString());
        Assert.DoesNotContain("start_failed", File.ReadAllText(Path.Combine(TestEnv.DataDir, "error-reports.json")));
    }

    [Fact]
    public async Task DiagnosticsNameModeServerCoreTunnelCabinetAndLog()
    {
        // Reading Cabinet starts the server, so the diagnostics can report the cabinet as
        // reachable.
        _ = TestEnv.Cabinet;
        // No service listens on this pipe name, so the tunnel line is expected to say the service
        // does not answer.
        Environment.SetEnvironmentVariable("TUN_PIPE", "zl-test-nobody");
        var config = AppManager.Instance.Config;
        // One server is added under subscription id "diag" and made the default, so the report
        // names it; the finally block removes it by the same id.
        await ConfigHandler.AddBatchServers(config, "vless://0b5c3a4e-1111-4222-8333-944455556666@diag.example.net:443?security=tls&type=tcp#Diag", "diag", false);
        await ConfigHandler.SetDefaultServerIndex(config, (await AppManager.Instance.ProfileItems("diag"))![0].IndexId);
        VpnModeSettings.Mode = EVpnMode.Tunnel;
        Logging.SaveLog("diag-marker");
        try
        {
            var text = await FcDiagnostics.CollectAsync();
            Assert.Contains("Режим: полный туннель", text);
            Assert.Contains("Сервер: Diag (diag.example.net:443)", text);
            // No core runs during the test, so the first inbound's local port is expected to be
            // reported as not listening.
            Assert.Contains($"Ядро: не слушает порт {config.Inbound[0].LocalPort}", text);
            Assert.Contains("Туннель: служба не отвечает", text);
            Assert.Contains("Кабинет: доступен", text);
            // The report ends with the log tail, so the marker saved just before collection must
            // be its last line.
            Assert.EndsWith("diag-marker" + Environment.NewLine, text);
        }
        finally
        {
            VpnModeSettings.Mode = EVpnMode.Proxy;
            await ConfigHandler.RemoveServersViaSubid(config, "diag", false);
        }
    }

    [Fact]
    public async Task UpdateCheckDownloadAndAuthenticity()
    {
        // Nothing listens on this port, so the check yields NetworkError.
        Environment.SetEnvironmentVariable("UPDATE_URL", $"http://127.0.0.1:{Utils.FreePort()}/pc/");
        Assert.Equal(PcUpdateChecker.CheckOutcome.NetworkError, (await PcUpdateChecker.CheckDetailedAsync("1.0.0", true)).outcome);

        Environment.SetEnvironmentVariable("UPDATE_URL", TestEnv.Cabinet + "pc/");
        // Checking with the server's own release version yields UpToDate and no release.
        var (same, none) = await PcUpdateChecker.CheckDetailedAsync(TestEnv.State.ReleaseVersion, false);
        Assert.Equal(PcUpdateChecker.CheckOutcome.UpToDate, same);
        Assert.Null(none);

        var (outcome, rel) = await PcUpdateChecker.CheckDetailedAsync("1.4.2", true);
        Assert.Equal(PcUpdateChecker.CheckOutcome.UpdateAvailable, outcome);
        Assert.Equal(TestEnv.State.ReleaseVersion, rel!.Version);

        long received = 0;
        // SyncProgress calls the callback directly, so received holds the last reported count once
        // the download returns; it must equal the setup file size.
        var path = await PcUpdateChecker.DownloadSetupAsync(rel, new SyncProgress(p => received = p.Received));
        Assert.NotNull(path);
        Assert.Equal(TestEnv.State.SetupFile.Length, received);
        Assert.True(PcUpdateChecker.InstallSetup(path, rel));

        var bytes = File.ReadAllBytes(path);
        // Flipping one bit in the last byte must make InstallSetup reject the file, so it checks
        // content against the release data and not just that the file exists.
        bytes[^1] ^= 1;
        File.WriteAllBytes(path, bytes);
        Assert.False(PcUpdateChecker.InstallSetup(path, rel));

        // Cleanup for the release version must delete the downloaded setup file.
        PcUpdateChecker.CleanupUpdateDir(rel.Version);
        Assert.False(File.Exists(path));
    }

    /// <summary>
    /// Runs the callback on the reporting thread, unlike Progress&lt;T&gt;, which posts to the
    /// captured synchronization context.
    /// </summary>
    private sealed class SyncProgress(Action<(long Received, long Total)> report) : IProgress<(long Received, long Total)>
    {
        public void Report((long Received, long Total) value) => report(value);
    }
}
