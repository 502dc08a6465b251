/*
 * Hosts the store page in one shared in-app window. Open only opens it for a logged-in client,
 * while OpenPurchaseLink navigates it straight to a given link. Each URL build fetches a webview
 * token and puts it in the query. A pay-success message from the page raises PaySucceeded,
 * refreshes account and usage data in the background and shows a toast. Session notices that
 * change the token close the window on logout and otherwise reload it, at most once every two
 * seconds.
 */
using System.Windows;
using ZenreRia.Helpers;

namespace ZenreRia.Views;

/// <summary>
/// 会员商店 / 付费页（云端 /store）应用内窗口。
/// </summary>
public sealed class StoreWindow : CloudWebWindow
{
    private static StoreWindow? _shared;

    protected override bool AllowExternalInApp => true;

    /// <summary>支付成功后广播。</summary>
    public static event Action? PaySucceeded;

    /// <summary>
    /// When logged out, only a message is shown and no window is created; an open window is brought
    /// to the front and reloaded.
    /// </summary>
    public static async void Open()
    {
        if (!AppServices.CloudClient.IsLoggedIn)
        {
            await AppServices.Dialog.ShowMessageAsync("请先登录云空间", "登录知予云账号后即可开通会员、扩容云空间或购买 AI 点数。");
            return;
        }
        if (_shared is not null)
        {
            _shared.Activate();
            await _shared.ReloadAsync();
            return;
        }
        _shared = new StoreWindow();
        _shared.Closed += (s, _) => { if (_shared == s) _shared = null; };
        _shared.Show();
    }

    /// <summary>新人礼包等链接：复用或新建 Store 窗口并导航到该 URL。</summary>
    public static void OpenPurchaseLink(string url)
    {
        // A blank link does nothing.
        if (string.IsNullOrWhiteSpace(url)) return;
        // Unlike Open, this path does not check the login state.
        if (_shared is null)
        {
            _shared = new StoreWindow();
            _shared.Closed += (s, _) => { if (_shared == s) _shared = null; };
            _shared.Show();
        }
        else
        {
            // A minimized window is restored first so that activating it makes it visible.
            if (_shared.WindowState == WindowState.Minimized)
                _shared.WindowState = WindowState.Normal;
            _shared.Activate();
        }
        _shared.NavigateTo(url);
    }

    private StoreWindow()
    {
        Width = 1000; Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        WindowWorkArea.Fit(this);
    }

    protected override string PageTitle => "会员商店";

    protected override async Task<string> BuildUrlAsync()
    {
        // The token is escaped because it travels as a query-string value.
        var tok = await AppServices.CloudClient.GetWebviewTokenAsync();
        return $"{AppServices.CloudClient.BaseUrl}/store?t={Uri.EscapeDataString(tok)}";
    }

    protected override void OnWebMessage(string message)
    {
        // Only this exact message is handled; every other message is ignored.
        if (message != "solratra:pay-success") return;
        PaySucceeded?.Invoke();
        // Account and usage data are refreshed on the thread pool without waiting, and failures
        // are ignored so they cannot affect the toast.
        _ = Task.Run(async () =>
        {
            try
            {
                await AppServices.CloudClient.GetMeAsync();
                await AppServices.CloudClient.GetUsageAsync();
            }
            catch { }
        });
        // Dispatcher.Invoke runs the toast on the UI thread, whichever thread delivered the
        // message.
        Dispatcher.Invoke(() => AppServices.Dialog.Toast("支付成功，权益已到账"));
    }

    protected override void OnSessionChanged(CloudSessionChangedEventArgs e)
    {
        // Only notices that change the token (refresh, login, logout) affect the store page.
        if (!e.TokenChanged) return;
        if (!e.IsLoggedIn)
        {
            Close();
            return;
        }
        // 2 秒内的重复会话通知只处理一次，避免反复重载购物页。
        var now = DateTime.UtcNow;
        // Example: notices at 0 s and 1.5 s cause one reload; a third at 2.1 s causes another.
        if ((now - _lastSessionSyncHandled).TotalSeconds < 2)
            return;
        _lastSessionSyncHandled = now;
        _ = ReloadAsync();
    }

    /// <summary>
    /// Starts at DateTime.MinValue, so the first token-changing notice always triggers a reload.
    /// </summary>
    private DateTime _lastSessionSyncHandled = DateTime.MinValue;
}
