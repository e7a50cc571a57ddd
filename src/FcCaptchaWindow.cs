using System.Windows;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace v2rayN.Views;

/// <summary>
/// The cabinet's captcha page ({BaseUrl}captcha) in WebView2. The page hands its token over with
/// window.chrome.webview.postMessage(token); the window then closes with the Token set. Failed is
/// set when WebView2 or the page cannot be opened.
/// </summary>
public class FcCaptchaWindow : Window
{
    private readonly WebView2 _web = new();

    public string? Token { get; private set; }
    public bool Failed { get; private set; }

    public FcCaptchaWindow()
    {
        Title = "Проверка «я не робот»";
        Width = 420;
        Height = 560;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = (Brush)Application.Current.FindResource("FdBgWindowBrush");
        DarkTitleBar.Apply(this);
        Content = _web;
        Loaded += async (_, _) => await OpenAsync();
        Closed += (_, _) => _web.Dispose();
    }

    private async Task OpenAsync()
    {
        try
        {
            // The browser profile lives in the app's data folder; the app folder may be read-only.
            var env = await CoreWebView2Environment.CreateAsync(null, Utils.DataPath("WebView2"));
            await _web.EnsureCoreWebView2Async(env);
            var core = _web.CoreWebView2;
            core.WebMessageReceived += (_, e) =>
            {
                string? token;
                try { token = e.TryGetWebMessageAsString(); }
                catch (ArgumentException) { return; } // not a string: not the token
                if (string.IsNullOrEmpty(token)) return;
                Token = token;
                DialogResult = true;
            };
            core.NavigationCompleted += (_, e) =>
            {
                if (e.IsSuccess) return;
                Logging.SaveLog($"Captcha: navigation failed ({e.WebErrorStatus})");
                Fail();
            };
            core.Navigate(new CabinetApi().BaseUrl + "captcha");
        }
        catch (Exception ex)
        {
            Logging.SaveLog("Captcha", ex);
            Fail();
        }
    }

    private void Fail()
    {
        Failed = true;
        Close();
    }
}
