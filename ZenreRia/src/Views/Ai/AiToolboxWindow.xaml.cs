/*
 * Hosts a single shared toolbox window whose five tabs each show an embedded web page. Each page
 * is built on its first visit and kept, so coming back to a tab reuses the same page and web view.
 * `Open` either creates the window, with the requested tab applied once it has loaded, or brings
 * the existing window forward and switches tab. The points balance in the header is re-fetched on
 * load, on reopen, on every tab click and on any session change except a token refresh.
 */
using System.Windows;
using System.Windows.Controls;
using ZenreRia.Helpers;
using ZenreRia.Services;

namespace ZenreRia.Views.Ai;

public partial class AiToolboxWindow : Window
{
    /// <summary>
    /// The one open instance. The Closed handler set in `Open` nulls it, so the next `Open` builds
    /// a fresh window.
    /// </summary>
    private static AiToolboxWindow? _shared;
    /// <summary>
    /// Tab requested before the window exists. It is read once in Loaded, and null falls back to
    /// "document".
    /// </summary>
    private string? _pendingTab;
    /// <summary>
    /// Pages are created lazily by `Navigate` and then cached, so switching back keeps each page's
    /// loaded content.
    /// </summary>
    private AiWebPage? _musicPage;
    private AiWebPage? _docPage;
    private AiWebPage? _imagePage;
    private AiWebPage? _tasksPage;
    private AiWebPage? _pointsPage;

    public AiToolboxWindow()
    {
        InitializeComponent();
        WindowChromeFix.Apply(this);
        WindowWorkArea.Fit(this);
        Loaded += (_, _) =>
        {
            Navigate(_pendingTab ?? "document");
            _ = RefreshPointsAsync();
        };
        // The client is a static service, so the handler is removed on Closed to stop a closed
        // window from still receiving session events.
        AppServices.CloudClient.SessionChanged += OnSessionChanged;
        Closed += (_, _) => AppServices.CloudClient.SessionChanged -= OnSessionChanged;
    }

    private void OnSessionChanged(object? sender, CloudSessionChangedEventArgs e)
    {
        // A refreshed token keeps the same account, so the balance is not re-fetched for it.
        if (e.Kind == CloudSessionChangeKind.TokenRefreshed) return;
        _ = RefreshPointsAsync();
    }

    /// <summary>刷新顶栏积分余额（可用 = 总 − 冻结，与生成实际可扣一致）。</summary>
    private async Task RefreshPointsAsync()
    {
        // When logged out, a dash is shown instead of leaving a stale balance.
        if (!AppServices.CloudClient.IsLoggedIn)
        {
            PointsAvailableText.Text = "—";
            return;
        }
        try
        {
            var summary = await AppServices.CloudClient.GetPointsAsync();
            PointsAvailableText.Text = summary.Available.ToString();
        }
        catch
        {
            // Any failure of the points request, such as a network error, also shows a dash.
            PointsAvailableText.Text = "—";
        }
    }

    /// <summary>顶栏打开：已开则聚焦并切到指定子页。</summary>
    public static void Open(string? tab = null)
    {
        if (_shared == null)
        {
            // The object initializer sets the pending tab before `Show`, so the Loaded handler
            // sees it.
            _shared = new AiToolboxWindow { _pendingTab = tab };
            _shared.Closed += (_, _) => _shared = null;
            _shared.Show();
        }
        else
        {
            _shared.Activate();
            // A null tab leaves the current tab showing and only brings the window forward.
            if (tab != null) _shared.Navigate(tab);
            _ = _shared.RefreshPointsAsync();
        }
    }

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button b)
        {
            // The button's Tag holds the tab key; a missing Tag falls back to "document".
            Navigate(b.Tag?.ToString() ?? "document");
            // 切 tab 后刷新顶栏积分（从生图页跳兑换、跳任务等场景积分会变）。
            _ = RefreshPointsAsync();
        }
    }

    private void Navigate(string tag)
    {
        var selectedFill = (System.Windows.Media.Brush)Application.Current.Resources["RowSelectedFillBrush"];
        var secondaryText = (System.Windows.Media.Brush)Application.Current.Resources["SecondaryTextBrush"];
        foreach (var (btn, key) in new[]
        {
            (NavMusic, "music"), (NavDoc, "document"), (NavImage, "image"), (NavTasks, "tasks"), (NavPoints, "points"),
        })
        {
            var on = key == tag;
            btn.Background = on ? selectedFill : System.Windows.Media.Brushes.Transparent;
            btn.Foreground = on ? System.Windows.Media.Brushes.White : secondaryText;
            // The accent bar lives inside the button template and may not be found before the
            // template is applied. Hidden rather than Collapsed keeps its layout space.
            if (btn.Template?.FindName("NavBar", btn) is Border bar) bar.Visibility = on ? Visibility.Visible : Visibility.Hidden;
        }

        // For example, "image" highlights NavImage and shows the image page, creating it on the
        // first call. An unknown tag clears the host and leaves every button unselected.
        PageHost.Content = tag switch
        {
            "music" => _musicPage ??= new AiWebPage("/space?view=aimusic&embed=1", "AI 作曲"),
            "document" => _docPage ??= new AiWebPage("/space?view=aidoc&embed=1", "AI 文案"),
            "image" => _imagePage ??= new AiWebPage("/space?view=aiimage&embed=1", "AI 生图"),
            "tasks" => _tasksPage ??= new AiWebPage("/space?view=aitasks&embed=1", "我的生成"),
            "points" => _pointsPage ??= new AiWebPage("/space?view=aipoints&embed=1", "积分中心"),
            _ => null,
        };
    }

    private void Min_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    /// <summary>
    /// Toggles between maximized and normal.
    /// </summary>
    private void Max_Click(object sender, RoutedEventArgs e)
        => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
