/*
 * Hosts the cloud space web page in one shared in-app window and keeps the page's login session in
 * step with the desktop client. Each static Open method goes through OpenCore, which reuses the
 * live window if the token it injected still equals the client's current token; otherwise it
 * closes that window and builds a new one. _injectedToken records the token handed to the page.
 * Each handler for page messages and session changes first refreshes, repairs, adopts or logs out
 * through CloudClient, then updates that field and pushes the session back with PushSessionAsync.
 */
using System.Windows;
using ZenreRia.Helpers;
using ZenreRia.Services;

namespace ZenreRia.Views;

/// <summary>
/// 云空间应用内窗口（桌面端无系统浏览器跳转）。
/// 单例复用同一会话：已登录时直接打开不丢失；仅在账号切换时重建。
/// </summary>
public sealed class SpaceWindow : CloudWebWindow
{
    /// <summary>
    /// The single live window. Its own Closed handler clears it.
    /// </summary>
    private static SpaceWindow? _shared;

    /// <summary>
    /// 页面当前注入的 access_token，作为账号切换检测的判据。
    /// </summary>
    private string? _injectedToken;
    private string _target; // /space?view=invite 等相对路径或绝对 http(s) URL，见 ResolveUrl

    /// <summary>
    /// Taken from AppServices when the window is constructed.
    /// </summary>
    private readonly CloudClient _client = AppServices.CloudClient;

    /// <summary>最近一次处理内嵌页会话失效的时间（用于去重）。</summary>
    private DateTime _lastSessionLostHandled = DateTime.MinValue;

    private SpaceWindow(string target)
    {
        // Recorded at construction so that OpenCore has a value to compare before the page has
        // loaded.
        _injectedToken = CurrentAccessToken;
        _target = target;
        Width = 1040; Height = 740;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowWorkArea.Fit(this);
    }

    protected override string PageTitle => "云空间";

    /// <summary>打开 / 聚焦云空间窗口（已登录时直接复用同一会话）。</summary>
    public static void Open() => OpenCore("/space?client=player");

    /// <summary>直接进入「邀请好友」页面（复制你的邀请链接）。</summary>
    public static void OpenInvite() => OpenCore("/space?view=invite");

    /// <summary>打开指定链接；空时落到邀请页。</summary>
    public static void OpenLink(string? link)
    {
        // A null or whitespace-only link opens the invite page.
        var target = (link ?? "").Trim();
        OpenCore(string.IsNullOrEmpty(target) ? "/space?view=invite" : target);
    }

    private static void OpenCore(string target)
    {
        // 打开时顺带触发一次令牌续期，不等待结果。
        _ = AppServices.CloudClient.EnsureFreshAccessTokenAsync();
        // The token is read right away, before the renewal started above has finished, so the
        // comparison uses the token as it stands now.
        var tok = AppServices.CloudClient.AccessToken ?? "";
        if (_shared is not null)
        {
            // A window is reused only if its session token is unchanged and it is still loaded; in
            // every other case it is closed and replaced.
            if (_shared._injectedToken == tok && _shared.IsLoaded)
            {
                // 同一会话：聚焦窗口，目标变化时重新加载。
                _shared.Activate();
                if (_shared._target != target)
                {
                    _shared._target = target;
                    _ = _shared.ReloadAsync();
                }
                return;
            }
            _shared.Close();
            _shared = null;
        }

        _shared = new SpaceWindow(target);
        // The sender check keeps a late Closed event from a replaced window from clearing the
        // newer one.
        _shared.Closed += (s, _) => { if (_shared == s) _shared = null; };
        _shared.Show();
    }

    protected override string TokenInjectScript() => CloudSessionBridge.InjectScript(_injectedToken);

    protected override void OnPageReady()
    {
        _injectedToken = CurrentAccessToken;
        _ = PushSessionAsync();
    }

    protected override void OnSessionChanged(CloudSessionChangedEventArgs e)
    {
        // When the token is unchanged, only the session is pushed; when it has changed, the new
        // token is recorded first.
        if (!e.TokenChanged) { _ = PushSessionAsync(); return; }
        _injectedToken = CurrentAccessToken;
        _ = PushSessionAsync();
    }

    /// <summary>处理内嵌页发来的消息：刷新、会话失效、登出与网页登录会话。</summary>
    protected override void OnWebMessage(string message)
    {
        // The fixed control messages are checked first; any other message is then tried as a web
        // login session.
        if (message == CloudSessionBridge.RefreshMessage) { _ = RefreshAndPushAsync(); return; }
        if (message == CloudSessionBridge.SessionLostMessage) { _ = RepairAndPushAsync(); return; }
        if (message == CloudSessionBridge.LogoutMessage) { _ = LogoutFromPageAsync(); return; }
        if (TryParseWebSession(message, out var access, out var refresh))
        {
            _ = AdoptAndPushAsync(access, refresh);
        }
    }

    /// <summary>接收网页登录产生的新会话并推送回页面。</summary>
    private async Task AdoptAndPushAsync(string access, string refresh)
    {
        bool ok;
        // Any exception counts as a failure, and nothing is pushed to the page.
        try { ok = await _client.AdoptWebSessionAsync(access, refresh); }
        catch { ok = false; }
        if (!ok) return;
        _injectedToken = CurrentAccessToken;
        await PushSessionAsync();
    }

    private async Task RefreshAndPushAsync()
    {
        // The push happens even if the refresh fails, so the page receives whatever session the
        // client still holds.
        try { await _client.RefreshSessionAsync(); } catch { }
        _injectedToken = CurrentAccessToken;
        await PushSessionAsync();
    }

    /// <summary>内嵌页报告会话失效：强制续期后把当前会话推回页面。</summary>
    private async Task RepairAndPushAsync()
    {
        var now = DateTime.UtcNow;
        // 3 秒内只处理一次。
        if ((now - _lastSessionLostHandled).TotalSeconds < 3) return;
        _lastSessionLostHandled = now;
        // The timestamp is updated even when logged out, so repeated reports with no session also
        // do nothing for 3 s.
        if (!_client.IsLoggedIn) return;
        try { await _client.EnsureFreshAccessTokenAsync(); } catch { }
        _injectedToken = CurrentAccessToken;
        await PushSessionAsync();
    }

    private async Task LogoutFromPageAsync()
    {
        // After logout the page is sent whatever session remains, so it can show its logged-out
        // state.
        if (!_client.IsLoggedIn) return;
        try { await _client.LogoutAsync(); } catch { }
        _injectedToken = CurrentAccessToken;
        await PushSessionAsync();
    }

    /// <summary>
    /// Absolute URLs pass through unchanged. "space?x" becomes BaseUrl + "/space?x", and "/space?x"
    /// is appended as it is.
    /// </summary>
    protected override Task<string> BuildUrlAsync() => Task.FromResult(ResolveUrl(_target));

    /// <summary>绝对 http(s) URL 原样加载；相对路径拼接到云端 BaseUrl。</summary>
    private static string ResolveUrl(string target) =>
        target.StartsWith("http://") || target.StartsWith("https://")
            ? target
            : AppServices.CloudClient.BaseUrl + (target.StartsWith("/") ? target : "/" + target);
}
