using System.Text.Json;
using System.Text.Json.Nodes;
using ServiceLib.Common;

namespace ServiceLib.Services.ZalbeLorCabinet;

/// <summary>
/// Points Claude Code alone at the local proxy: the HTTP(S)_PROXY entries of the "env" block of its
/// settings file (~/.claude/settings.json; the CLAUDE_SETTINGS setting moves it). Everything else in
/// that file stays as it was, and the system proxy is not touched.
/// </summary>
public static class ClaudeCodeProxy
{
    private const string Local = "http://127.0.0.1:";
    private static readonly string[] Keys = ["HTTPS_PROXY", "HTTP_PROXY"];
    private static readonly object Gate = new();

    private static string SettingsPath => Utils.Setting("CLAUDE_SETTINGS",
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".claude", "settings.json"));

    public static bool IsEnabled() => Ours(Current());

    /// <summary>null on success, else the message for the user.</summary>
    public static string? Enable(int port) => Change(env =>
    {
        foreach (var key in Keys)
            env[key] = Local + port;
    }, "Не удалось включить");

    public static string? Disable() => Change(env =>
    {
        foreach (var key in Keys)
            if (Ours(env[key]))
                env.Remove(key);
    }, "Не удалось выключить");

    /// <summary>Keeps an enabled proxy on the core's current port.</summary>
    public static void Sync(int port)
    {
        var now = Current();
        if (Ours(now) && now != Local + port)
            Enable(port);
    }

    private static string? Change(Action<JsonObject> edit, string failure)
    {
        try
        {
            lock (Gate)
            {
                var root = Read() ?? new JsonObject();
                if (root["env"] is not JsonObject env)
                    root["env"] = env = new JsonObject();
                edit(env);
                if (env.Count == 0)
                    root.Remove("env");
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                File.WriteAllText(SettingsPath, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
            }
            return null;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("ClaudeCodeProxy", ex);
            return $"{failure}: настройки Claude Code ({SettingsPath}) — {ex.Message}";
        }
    }

    /// <summary>The proxy Claude Code is pointed at now, or null.</summary>
    private static string? Current()
    {
        try
        {
            lock (Gate)
                return Read()?["env"]?["HTTPS_PROXY"] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
        }
        catch (Exception ex)
        {
            Logging.SaveLog("ClaudeCodeProxy.Read", ex);
            return null;
        }
    }

    private static JsonObject? Read()
        => File.Exists(SettingsPath) ? JsonNode.Parse(File.ReadAllText(SettingsPath))?.AsObject() : null;

    private static bool Ours(JsonNode? value) => value is JsonValue v && v.TryGetValue<string>(out var s) && Ours(s);

    private static bool Ours(string? value) => value?.StartsWith(Local, StringComparison.Ordinal) == true;
}
