/*
 * Drives CabinetApi through each sign-in path against the cabinet server at TestEnv.Cabinet: bot
 * pair code, pair session, e-mail and password, registration with captcha and mailed code, login
 * by mailed code, a rejected token, and a login that only gets through the login tunnel. The codes
 * a user would get by bot or mail are fetched from the server's control routes with the plain
 * TestEnv.Http client. Each test starts from SignedOut, and failures are checked as
 * CabinetException with the HTTP status, often to show that a code or session works only once.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ServiceLib.Common;
using ServiceLib.Services.ZalbeLorCabinet;
using Demo = CabinetServer.State;

namespace ServiceLib.Tests;

public class CabinetAuthTests
{
    /// <summary>
    /// Posts body to a control route and returns the "code" string from its JSON reply; a reply
    /// without "code" throws.
    /// </summary>
    private static async Task<string> ControlCodeAsync(string path, object body)
        => (await (await TestEnv.Http.PostAsJsonAsync(TestEnv.Cabinet + path, body)).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString()!;

    /// <summary>
    /// The e-mail goes into the query string, so it is escaped.
    /// </summary>
    private static async Task<string> LastMailCodeAsync(string email)
        => (await TestEnv.Http.GetFromJsonAsync<JsonElement>(TestEnv.Cabinet + "control/last-code?email=" + Uri.EscapeDataString(email))).GetProperty("code").GetString()!;

    private static CabinetApi SignedOut()
    {
        // Reading TestEnv.Cabinet lets its getter run before the client is made; Logout then drops
        // a sign-in left by another test, which matters because sign-in is shared between
        // CabinetApi instances.
        _ = TestEnv.Cabinet;
        var api = new CabinetApi();
        api.Logout();
        return api;
    }

    [Fact]
    public async Task BotCodeSignsInOnceAndListsThisPc()
    {
        var api = SignedOut();
        var code = await ControlCodeAsync("control/pair-code", new { email = Demo.DemoEmail });
        api.HandleAuthResponse(await api.RedeemPairCodeAsync(code));
        // A fresh instance reports signed in, so HandleAuthResponse stores the session where every
        // CabinetApi reads it.
        Assert.True(new CabinetApi().IsLoggedIn);
        // Pairing also lists this machine's Hwid among the account's devices.
        Assert.Contains((await api.GetDevicesAsync()).Devices!, d => d.Hwid == api.Hwid);

        // A pair code works once; the second redemption gets 404.
        var again = await Assert.ThrowsAsync<CabinetException>(() => api.RedeemPairCodeAsync(code));
        Assert.Equal(404, again.StatusCode);
    }

    [Fact]
    public async Task PairSessionGivesNullUntilConfirmedThen404()
    {
        var api = SignedOut();
        var s = await api.CreatePairSessionAsync();
        Assert.True(s.ExpiresIn > 60);
        // Until the control route confirms the session, polling gives null instead of throwing.
        Assert.Null(await api.PollPairSessionAsync(s.SessionId));

        await TestEnv.ControlAsync("control/pair-session", new { session_id = s.SessionId, email = Demo.DemoEmail });
        var auth = await api.PollPairSessionAsync(s.SessionId);
        api.HandleAuthResponse(auth!);
        Assert.Equal(Demo.DemoEmail, api.Email);

        // Once a poll has returned the sign-in, the session is gone and polling gets 404.
        var gone = await Assert.ThrowsAsync<CabinetException>(() => api.PollPairSessionAsync(s.SessionId));
        Assert.Equal(404, gone.StatusCode);
    }

    [Fact]
    public async Task EmailSignInChecksPassword()
    {
        var api = SignedOut();
        var wrong = await Assert.ThrowsAsync<CabinetException>(() => api.EmailLoginAsync(Demo.DemoEmail, "wrong-password"));
        Assert.Equal(401, wrong.StatusCode);
        // A 401 leaves the client signed out.
        Assert.False(api.IsLoggedIn);

        api.HandleAuthResponse(await api.EmailLoginAsync(Demo.DemoEmail, Demo.DemoPassword));
        Assert.Equal("Демо", api.DisplayName);
        Assert.NotNull(await api.GetBalanceAsync());
    }

    [Fact]
    public async Task RegistrationNeedsCaptchaAndEmailCode()
    {
        var api = SignedOut();
        var email = $"new-{Guid.NewGuid():N}@example.com";
        var page = await TestEnv.Http.GetStringAsync(TestEnv.Cabinet + "captcha");
        // The captcha page hands its token to the app through a chrome.webview.postMessage call;
        // the token is taken from that call.
        var token = Regex.Match(page, @"chrome\.webview\.postMessage\('(\w+)'\)").Groups[1].Value;

        // A made-up token gets 400; the real one is accepted once, and a second registration with
        // it also gets 400.
        var noCaptcha = await Assert.ThrowsAsync<CabinetException>(() => api.EmailRegisterAsync("Пользователь", email, "password-1", null, "forged"));
        Assert.Equal(400, noCaptcha.StatusCode);
        await api.EmailRegisterAsync("Пользователь", email, "password-1", null, token);
        var reused = await Assert.ThrowsAsync<CabinetException>(() => api.EmailRegisterAsync("Пользователь", "x" + email, "password-1", null, token));
        Assert.Equal(400, reused.StatusCode);

        // Registration does not sign in: login gets 403 until the e-mail is verified.
        var unverified = await Assert.ThrowsAsync<CabinetException>(() => api.EmailLoginAsync(email, "password-1"));
        Assert.Equal(403, unverified.StatusCode);
        await Assert.ThrowsAsync<CabinetException>(() => api.VerifyEmailCodeAsync(email, "000000x"));

        // LastMailCodeAsync reads the latest mailed code, so verification uses the resent one.
        await api.ResendVerifyCodeAsync(email);
        api.HandleAuthResponse(await api.VerifyEmailCodeAsync(email, await LastMailCodeAsync(email)));
        Assert.Equal(email, api.Email);
        // The stand-in answers unpaid: the trial the window asks for next is refused.
        Assert.Equal(403, (await Assert.ThrowsAsync<CabinetException>(() => api.ActivateTrialAsync())).StatusCode);
        api.HandleAuthResponse(await api.EmailLoginAsync(email, "password-1"));
        Assert.False((await api.GetSubscriptionInfoAsync()).HasSubscription);
    }

    [Fact]
    public async Task CodeByEmailSignsInOnce()
    {
        var api = SignedOut();
        await api.SendLoginCodeAsync(Demo.DemoEmail);
        var code = await LastMailCodeAsync(Demo.DemoEmail);
        api.HandleAuthResponse(await api.LoginByCodeAsync(Demo.DemoEmail, code));
        Assert.True(api.IsLoggedIn);
        // The mailed code is spent by the first login.
        await Assert.ThrowsAsync<CabinetException>(() => api.LoginByCodeAsync(Demo.DemoEmail, code));
    }

    [Fact]
    public async Task RejectedSessionRaisesSessionExpired()
    {
        var api = SignedOut();
        // Stores a token the server never issued, so the next authorised call gets 401.
        api.HandleAuthResponse(new AuthResponse { AccessToken = "revoked", Email = Demo.DemoEmail });
        var raised = 0;
        Action onExpired = () => raised++;
        // SessionExpired is static, so the handler is removed in finally; left attached it would
        // count events from other tests.
        CabinetApi.SessionExpired += onExpired;
        try
        {
            var ex = await Assert.ThrowsAsync<CabinetException>(() => api.GetSubscriptionInfoAsync());
            Assert.Equal(401, ex.StatusCode);
            Assert.Equal(1, raised);
        }
        finally
        {
            CabinetApi.SessionExpired -= onExpired;
        }
    }

    /// <summary>The direct way to the cabinet: open, or blocked by sending everything to a dead local port.</summary>
    private sealed class Blocker(int deadPort) : IWebProxy
    {
        /// <summary>
        /// Volatile because the test flips it while HttpClient reads it on other threads.
        /// </summary>
        public volatile bool Blocked;
        public ICredentials? Credentials { get; set; }
        /// <summary>
        /// While Blocked, IsBypassed is false and every request is sent to deadPort, a free port
        /// with nothing listening, so the direct way fails; otherwise every host is bypassed and
        /// requests go direct.
        /// </summary>
        public Uri GetProxy(Uri destination) => new($"http://127.0.0.1:{deadPort}");
        public bool IsBypassed(Uri host) => !Blocked;
    }

    [Fact]
    public async Task AClientMadeBeforeTheLoginWindowSignsInThroughTheLoginTunnel()
    {
        // HttpClient.DefaultProxy is process-wide, so the original is kept and restored in
        // finally.
        var (original, blocker) = (HttpClient.DefaultProxy, new Blocker(Utils.FreePort()));
        HttpClient.DefaultProxy = blocker;
        // The vless link's host and port are the cabinet server's own, so a tunnel built from it
        // ends at the cabinet.
        Environment.SetEnvironmentVariable("EMERGENCY_VLESS", $"vless://00000000-0000-0000-0000-000000000000@127.0.0.1:{new Uri(TestEnv.Cabinet).Port}?security=none#Reserve");
        var core = 0;
        try
        {
            // The main window's client has talked to the cabinet before a logout opens the login window.
            var api = SignedOut();
            // A request while the direct way is open makes this client talk to the cabinet before
            // the block, as the main window's client would.
            await api.CreatePairSessionAsync();
            blocker.Blocked = true;
            LoginTunnel.Enabled = true;
            AuthResponse? auth = null;
            // Up to 40 tries 250 ms apart (about 10 s of waiting) while the tunnel's core starts;
            // HttpRequestException means the cabinet is not yet reachable.
            for (var i = 0; i < 40 && auth == null; i++)
            {
                try { auth = await api.EmailLoginAsync(Demo.DemoEmail, Demo.DemoPassword); }
                catch (HttpRequestException) { await Task.Delay(250); }
            }
            Assert.Equal(Demo.DemoEmail, auth?.Email);
            // The core's listening port is read from its config so the end of the test can check
            // the core has stopped.
            core = (int)JsonNode.Parse(File.ReadAllText(Utils.DataPath("core-config.json")))!["inbounds"]![0]!["port"]!;

            LoginTunnel.Enabled = false;
            // With the tunnel off and the direct way still blocked the request fails, which shows
            // the login went through the tunnel.
            await Assert.ThrowsAsync<HttpRequestException>(() => api.CreatePairSessionAsync());
        }
        finally
        {
            // Cleanup runs even when an assertion fails: tunnel off and stopped, proxy restored,
            // block lifted, variable cleared.
            LoginTunnel.Enabled = false;
            await LoginTunnel.Stop();
            HttpClient.DefaultProxy = original;
            blocker.Blocked = false;
            Environment.SetEnvironmentVariable("EMERGENCY_VLESS", null);
        }
        // After LoginTunnel.Stop nothing may listen on the core's port.
        Assert.False(await Utils.ListensAsync(core));
    }
}
