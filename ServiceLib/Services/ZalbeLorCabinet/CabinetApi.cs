/*
 * Every cabinet request goes through SendAsync. It joins BaseUrl and the path, adds the device
 * headers and the bearer token of the stored session, serialises the body with the shared options,
 * and turns a non-success status into CabinetException. The session is read from session.json in
 * the constructor, replaced and saved by HandleAuthResponse, and cleared by Logout. IsLoggedIn
 * only checks that a token is present. A 401 on a call that carried a token raises the static
 * SessionExpired event before the throw.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ServiceLib.Common;

namespace ServiceLib.Services.ZalbeLorCabinet;

/// <summary>The cabinet's HTTP client. Members are grouped by topic in the CabinetApi.*.cs parts.</summary>
public partial class CabinetApi
{
    /// <summary>The server rejected the stored session (401 on an authorised call).</summary>
    public static event Action? SessionExpired;

    /// <summary>
    /// Web defaults plus snake_case, so AccessToken maps to access_token. Null properties are left
    /// out of request bodies. The same options load and save the session file.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    private const string SessionFile = "session.json";
    private readonly HttpClient _http;
    private SessionData _session;

    public CabinetApi(HttpClient? http = null)
    {
        // A supplied client is used as given. The default one goes through LoginTunnel.Proxy and
        // gives up after 20 seconds.
        _http = http ?? new HttpClient(new HttpClientHandler { Proxy = LoginTunnel.Proxy }) { Timeout = TimeSpan.FromSeconds(20) };
        BaseUrl = ConfiguredBaseUrl();
        // When LoadJson returns null, the session starts empty, that is, signed out.
        _session = Utils.LoadJson<SessionData>(SessionFile, Json) ?? new SessionData();
    }

    /// <summary>The cabinet's address; the CABINET_URL setting overrides the production one.</summary>
    public string BaseUrl { get; }

    /// <summary>The address a new client takes, for those that only need the address.</summary>
    internal static string ConfiguredBaseUrl() => Utils.Setting("CABINET_URL", "https://cabinet.example/").TrimEnd('/') + "/";

    public string? Email => _session.Email;
    public string? DisplayName => _session.DisplayName;
    public bool IsLoggedIn => !string.IsNullOrEmpty(_session.AccessToken);

    /// <summary>A stable id of this PC, sent with each request.</summary>
    public string Hwid { get; } = Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes($"{Environment.MachineName}|{Environment.UserName}|{Environment.OSVersion.Platform}")))[..32].ToLowerInvariant();

    public void HandleAuthResponse(AuthResponse auth)
    {
        // The session is replaced as a whole and saved at once, so the sign-in is loaded again on
        // the next start.
        _session = new SessionData
        {
            AccessToken = auth.AccessToken,
            Email = auth.Email,
            DisplayName = auth.DisplayName
        };
        Utils.SaveJson(SessionFile, _session, Json);
    }

    public void Logout()
    {
        _session = new SessionData();
        // The in-memory session is already cleared. A failure to delete the file is only logged,
        // not rethrown.
        try { File.Delete(Utils.DataPath(SessionFile)); }
        catch (Exception ex) { Logging.SaveLog("CabinetApi.Logout", ex); }
    }

    /// <summary>Sends one request; a non-success reply throws <see cref="CabinetException"/>.</summary>
    internal async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body = null, CancellationToken ct = default)
    {
        // BaseUrl always ends in '/', so "auth/x" and "/auth/x" both give one slash before
        // "auth/x".
        using var req = new HttpRequestMessage(method, BaseUrl + path.TrimStart('/'));
        req.Headers.Add("X-Hwid", Hwid);
        req.Headers.Add("X-Device-Model", Environment.MachineName);
        req.Headers.Add("X-Platform", OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux");
        // The token is read once, so the 401 check below refers to the token actually sent on this
        // request.
        var token = _session.AccessToken;
        if (!string.IsNullOrEmpty(token))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null)
            req.Content = JsonContent.Create(body, body.GetType(), options: Json);

        using var resp = await _http.SendAsync(req, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            // A 401 on a request without a token, such as a refused sign-in, only throws.
            if (resp.StatusCode == HttpStatusCode.Unauthorized && !string.IsNullOrEmpty(token))
                SessionExpired?.Invoke();
            throw new CabinetException((int)resp.StatusCode, text);
        }
        // An empty body yields default(JsonElement), whose ValueKind is Undefined. This is why
        // callers check ValueKind before reading.
        if (string.IsNullOrWhiteSpace(text))
            return default;
        using var doc = JsonDocument.Parse(text);
        // Clone detaches the element from the document, which is disposed when the method returns.
        return doc.RootElement.Clone();
    }

    internal async Task<T> SendAsync<T>(HttpMethod method, string path, object? body = null, CancellationToken ct = default)
        => (await SendAsync(method, path, body, ct)).Deserialize<T>(Json)!;

    internal Task<JsonElement> GetAsync(string path, CancellationToken ct = default) => SendAsync(HttpMethod.Get, path, null, ct);

    internal Task<T> GetAsync<T>(string path) => SendAsync<T>(HttpMethod.Get, path);

    /// <summary>
    /// A null body becomes an empty object, so every POST sends "{}" as JSON.
    /// </summary>
    internal Task<JsonElement> PostAsync(string path, object? body = null)
        => SendAsync(HttpMethod.Post, path, body ?? new { });

    internal Task<T> PostAsync<T>(string path, object? body = null, CancellationToken ct = default)
        => SendAsync<T>(HttpMethod.Post, path, body ?? new { }, ct);

    private sealed class SessionData
    {
        public string? AccessToken { get; set; }
        public string? Email { get; set; }
        public string? DisplayName { get; set; }
    }
}

/// <summary>The reply of every sign-in route.</summary>
public class AuthResponse
{
    public string AccessToken { get; set; } = "";
    public string? Email { get; set; }
    public string? DisplayName { get; set; }
}
