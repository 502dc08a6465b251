/*
 * Hosts one cloud web page in WebView2 and keeps that page's login in step with the app's cloud
 * session. The view is set up once on the first Loaded. The current access token is injected for
 * every new document and pushed again after each successful navigation and each token change.
 * Navigations and popups on the cloud's scheme, host and port stay in the view. Others are
 * cancelled and, for a few schemes, handed to the system shell. The page posts messages asking the
 * app to refresh, repair, log out or adopt a web session. Each handler updates the client first,
 * then pushes the resulting token back into the page.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using ZenreRia.Helpers;
using ZenreRia.Services;

namespace ZenreRia.Views.Ai;

/// <summary>
/// AI 工具箱的应用内网页：复用登录窗共享的 WebView2 用户数据目录（会话隔离、同样的 401 自愈）。
/// 仅信任云端域名内导航；微信/支付跳转至外部浏览器。
/// </summary>
public partial class AiWebPage : UserControl
{
    private readonly string _path;
    /// <summary>
    /// Set once the handlers are attached. It gates `PushSessionAsync` and tells Retry to reload
    /// rather than re-initialize.
    /// </summary>
    private bool _ready;
    /// <summary>
    /// Blocks re-initialization after the WebView2 runtime was not found, until Retry clears it.
    /// </summary>
    private bool _runtimeMissing;
    /// <summary>
    /// Guards against a second `InitializeAsync` starting while the first is still awaiting.
    /// </summary>
    private bool _initializing;
    /// <summary>
    /// The token last handed to the page; each session handler updates it before pushing.
    /// </summary>
    private string _injectedToken = "";
    /// <summary>
    /// Time of the last handled session-lost message, used to throttle repairs.
    /// </summary>
    private DateTime _lastSessionLostHandled = DateTime.MinValue;

    public AiWebPage(string path, string title)
    {
        InitializeComponent();
        _path = path;
        BusyText.Text = "正在打开 " + title + "…";

        Loaded += async (_, _) =>
        {
            // Removing before adding stops repeated Loaded events from stacking duplicate
            // subscriptions.
            AppServices.CloudClient.SessionChanged -= OnSessionChanged;
            AppServices.CloudClient.SessionChanged += OnSessionChanged;
            await InitializeAsync();
        };
        // Leaving a tab unloads the page, so it stops listening until it is shown again.
        Unloaded += (_, _) => AppServices.CloudClient.SessionChanged -= OnSessionChanged;
    }

    private async Task InitializeAsync()
    {
        // Loaded fires on every tab visit, so this runs once; a visit during a pending run leaves
        // it to finish. A missing runtime is not retried until Retry clears the flag.
        if (_ready || _runtimeMissing || _initializing) return;
        _initializing = true;
        try
        {
            var env = await CloudWebWindow.GetSharedEnvironmentAsync();
            await Web.EnsureCoreWebView2Async(env);
            var core = Web.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = true;
            core.Settings.AreDevToolsEnabled = false;

            _injectedToken = AppServices.CloudClient.AccessToken ?? "";
            // Registered before the first navigation so every document created later starts with
            // this token. Later tokens reach the page only through `PushSessionAsync`.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(CloudSessionBridge.InjectScript(_injectedToken));

            core.NewWindowRequested += (_, e) =>
            {
                string? target = e.Uri;
                // Empty and blank targets are left to WebView2's default handling.
                if (string.IsNullOrEmpty(target) || target == "about:blank") return;
                // Marking the event handled suppresses the popup window. Trusted targets load in
                // this same view instead.
                e.Handled = true;
                if (IsTrusted(target)) core.Navigate(target);
                else LaunchExternal(target);
            };
            core.NavigationStarting += (_, e) =>
            {
                if (string.IsNullOrEmpty(e.Uri) || e.Uri == "about:blank") return;
                // The busy overlay shown here is cleared by NavigationCompleted.
                if (IsTrusted(e.Uri)) ShowBusy();
                else { e.Cancel = true; LaunchExternal(e.Uri); }
            };
            core.WebMessageReceived += (_, e) =>
            {
                string? msg = null;
                // Non-string messages make this call throw. `msg` then stays null and matches none
                // of the known messages.
                try { msg = e.TryGetWebMessageAsString(); } catch { }
                if (msg == CloudSessionBridge.RefreshMessage) _ = RefreshAndPushAsync();
                else if (msg == CloudSessionBridge.SessionLostMessage) _ = RepairAndPushAsync();
                else if (msg == CloudSessionBridge.LogoutMessage) _ = LogoutFromPageAsync();
                else if (CloudWebWindow.TryParseWebSession(msg, out var access, out var refresh))
                    _ = AdoptAndPushAsync(access, refresh);
            };
            core.NavigationCompleted += (_, e) =>
            {
                if (e.IsSuccess)
                {
                    HideOverlays();
                    // Re-pushes after each load, because the injected script still carries the
                    // token from when it was registered.
                    _injectedToken = AppServices.CloudClient.AccessToken ?? "";
                    _ = PushSessionAsync();
                }
                // A navigation cancelled in NavigationStarting leaves the loaded page in place.
                else if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                    ShowError("页面加载失败，请检查网络后重试。");
            };

            // Set before navigating so the first NavigationCompleted can push the session.
            _ready = true;
            Web.CoreWebView2.Navigate(ResolveUrl(_path));
        }
        catch (WebView2RuntimeNotFoundException)
        {
            _runtimeMissing = true;
            ShowError("本机缺少 WebView2 Runtime，无法在应用内打开页面。");
        }
        catch (Exception ex)
        {
            // Other failures leave both flags false, so Retry or the next Loaded runs
            // initialization again.
            ShowError("应用内浏览器初始化失败：" + ex.Message);
        }
        finally { _initializing = false; }
    }

    private void OnSessionChanged(object? sender, CloudSessionChangedEventArgs e)
    {
        // Session events that do not change the token are ignored.
        if (!e.TokenChanged) return;
        _injectedToken = AppServices.CloudClient.AccessToken ?? "";
        _ = PushSessionAsync();
    }

    private async Task PushSessionAsync()
    {
        // Does nothing before initialization has finished.
        if (!_ready || Web.CoreWebView2 == null) return;
        try
        {
            await Web.CoreWebView2.ExecuteScriptAsync(
                CloudSessionBridge.PushScript(AppServices.CloudClient.AccessToken ?? ""));
        }
        catch { /* 可达性抖动，忽略 */ }
    }

    private async Task RefreshAndPushAsync()
    {
        // A failed refresh is ignored, and whatever token the client then holds is pushed.
        try { await AppServices.CloudClient.RefreshSessionAsync(); } catch { }
        _injectedToken = AppServices.CloudClient.AccessToken ?? "";
        await PushSessionAsync();
    }

    /// <summary>网页反馈 session-lost 时主动自愈（401 偶发 / 非 JSON 响应被误判）。</summary>
    private async Task RepairAndPushAsync()
    {
        var now = DateTime.UtcNow;
        // For example, messages at 0 s and 2 s trigger one repair, and a message at 3 s triggers
        // another.
        if ((now - _lastSessionLostHandled).TotalSeconds < 3) return;
        _lastSessionLostHandled = now;
        // When logged out, nothing is repaired or pushed.
        if (!AppServices.CloudClient.IsLoggedIn) return;
        try { await AppServices.CloudClient.EnsureFreshAccessTokenAsync(); } catch { }
        _injectedToken = AppServices.CloudClient.AccessToken ?? "";
        await PushSessionAsync();
    }

    private async Task LogoutFromPageAsync()
    {
        var client = AppServices.CloudClient;
        if (!client.IsLoggedIn) return;
        try { await client.LogoutAsync(); } catch { }
        _injectedToken = client.AccessToken ?? "";
        // Pushes the client's token after logout so the page reflects the new session state.
        await PushSessionAsync();
    }

    private async Task AdoptAndPushAsync(string access, string refresh)
    {
        bool ok;
        try { ok = await AppServices.CloudClient.AdoptWebSessionAsync(access, refresh); }
        catch { ok = false; }
        // A rejected or failed adoption leaves both the client and the page unchanged.
        if (!ok) return;
        _injectedToken = AppServices.CloudClient.AccessToken ?? "";
        await PushSessionAsync();
    }

    private static bool IsTrusted(string url)
    {
        // Relative or malformed URLs are never trusted.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var target)) return false;
        var baseUri = new Uri(AppServices.CloudClient.BaseUrl);
        // Only scheme, host and port are compared; the path and query do not matter.
        return target.Scheme == baseUri.Scheme
            && target.Host == baseUri.Host
            && target.Port == baseUri.Port;
    }

    private static void LaunchExternal(string url)
    {
        try
        {
            var scheme = new Uri(url).Scheme;
            // Any other scheme is silently dropped, and a URL that fails to parse lands in the
            // catch.
            if (scheme is "http" or "https" or "alipays" or "weixin")
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch { /* 无效 URL */ }
    }

    private static string ResolveUrl(string target)
        => AppServices.CloudClient.BaseUrl + (target.StartsWith("/") ? target : "/" + target);

    private void Retry_Click(object sender, RoutedEventArgs e)
    {
        // Before setup succeeds, Retry clears the runtime flag so a newly installed runtime is
        // tried again. If a run is still pending, the call returns at once.
        if (!_ready) { _runtimeMissing = false; _ = InitializeAsync(); return; }
        ShowBusy();
        // Once set up, Retry simply reloads the page's start URL.
        Web.CoreWebView2?.Navigate(ResolveUrl(_path));
    }

    private void ShowBusy()
    {
        ErrorPanel.Visibility = Visibility.Collapsed;
        BusyPanel.Visibility = Visibility.Visible;
    }

    private void ShowError(string text)
    {
        ErrorText.Text = text;
        BusyPanel.Visibility = Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Visible;
    }

    private void HideOverlays()
    {
        BusyPanel.Visibility = Visibility.Collapsed;
        ErrorPanel.Visibility = Visibility.Collapsed;
    }
}
