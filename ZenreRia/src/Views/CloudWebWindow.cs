/*
 * Provides an abstract WPF window that hosts a WebView2 page for cloud features. It has a
 * self-drawn caption bar and an overlay that shows loading and error states. The constructor
 * builds the layout and subscribes to the cloud client's session event. On Loaded,
 * InitializeCoreAsync creates or reuses one process-wide CoreWebView2Environment, attaches the
 * navigation, new-window and web-message handlers, and then opens either a URL queued by
 * NavigateTo or the one from BuildUrlAsync. IsTrusted and IsInAppExternal route every navigation:
 * pages on the cloud API origin stay in the window, other http/https pages stay only when
 * AllowExternalInApp is true, and everything else goes to the shell. Subclasses supply the title
 * and start URL, and can hook token injection, page-ready, web-message and session-change
 * callbacks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using ZenreRia.Helpers;
using ZenreRia.Services;

namespace ZenreRia.Views;

/// <summary>
/// 云功能 WebView2 窗口基类。
/// </summary>
public abstract class CloudWebWindow : Window
{
    /// <summary>
    /// Its CoreWebView2 is null until InitializeCoreAsync has awaited EnsureCoreWebView2Async, so
    /// every access is gated by CoreReady or a null check.
    /// </summary>
    protected readonly WebView2 Web = new();

    /// <summary>
    /// Set only after every CoreWebView2 handler is attached; ReloadAsync, NavigateTo and
    /// PushSessionAsync check it before touching the core.
    /// </summary>
    protected bool CoreReady { get; private set; }
    /// <summary>
    /// Once set, ReloadAsync just re-shows the runtime error and NavigateTo does nothing.
    /// </summary>
    protected bool RuntimeMissing { get; private set; }

    /// <summary>
    /// Static, so all windows derived from this class share one environment and one user data
    /// folder; it stays null until the first call to GetSharedEnvironmentAsync.
    /// </summary>
    private static CoreWebView2Environment? _sharedEnv;

    private readonly Border _overlay;
    private readonly TextBlock _overlayText;
    private readonly Button _retryButton;
    private readonly TextBlock _runtimeHint;
    private readonly TextBlock _titleText;
    private readonly Button _backButton;
    /// <summary>
    /// Only the most recent URL passed to NavigateTo before the core was ready survives;
    /// InitializeCoreAsync consumes it instead of calling ReloadAsync.
    /// </summary>
    private string? _pendingUrl;

    protected CloudWebWindow()
    {
        Width = 1040;
        Height = 740;
        MinWidth = 720;
        MinHeight = 560;
        // PageTitle is abstract and read inside the base constructor, so the override runs before
        // the subclass constructor body and must not rely on fields set there.
        Title = PageTitle;
        Background = (Brush)Application.Current.Resources["WindowBackgroundBrush"];
        FontFamily = new FontFamily("Microsoft YaHei UI");
        UseLayoutRounding = true;

        // CaptionHeight 40 matches the fixed 40-pixel title row below, so that whole strip drags
        // the window; clickable elements in it need SetChromeHit.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 40,
            ResizeBorderThickness = new Thickness(6),
            GlassFrameThickness = new Thickness(0),
            CornerRadius = new CornerRadius(0),
            UseAeroCaptionButtons = false,
        });

        WindowChromeFix.Apply(this);

        var root = new Grid();
        Content = root;

        // ---- 自绘标题栏 ----
        var titlebar = new Grid { Background = (Brush)Application.Current.Resources["TitleBarGlassBrush"] };

        var titleStack = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        titleStack.Children.Add(new TextBlock
        {
            Text = "\uE8A9",
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 13,
            Foreground = (Brush)Application.Current.Resources["AccentBrush"],
            VerticalAlignment = VerticalAlignment.Center
        });
        _titleText = new TextBlock
        {
            Text = PageTitle,
            Foreground = Brushes.White,
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        titleStack.Children.Add(_titleText);

        // 页面内部返回（仅对外部页启用）。
        _backButton = CaptionButton("\uE72B", (_, _) => GoBack(), false);
        _backButton.ToolTip = "返回商店";
        _backButton.FontSize = 12;
        _backButton.Margin = new Thickness(0, 0, 4, 0);
        _backButton.Visibility = Visibility.Collapsed;
        // Inserted at index 0 so it sits left of the icon and title; UpdateBackButton alone
        // decides when it becomes visible.
        titleStack.Children.Insert(0, _backButton);
        titlebar.Children.Add(titleStack);

        var titleRight = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right
        };
        // Makes the right-hand button panel receive mouse input instead of starting a window drag.
        SetChromeHit(titleRight);
        titleRight.Children.Add(CaptionButton("\uE921", (_, _) => WindowState = WindowState.Minimized));
        titleRight.Children.Add(CaptionButton("\uE922", (_, _) => WindowState = WindowState == WindowState.Maximized
            ? WindowState.Normal
            : WindowState.Maximized));
        titleRight.Children.Add(CaptionButton("\uE8BB", (_, _) => Close(), close: true));
        titlebar.Children.Add(titleRight);

        // Row 0 is the fixed 40-pixel title bar; row 1 takes the remaining height for the WebView
        // and the overlay.
        Grid.SetRow(titlebar, 0);
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(40) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // 背景星云（ContentControl + NebulaBackdrop 样式，IsHitTestVisible=false）。
        var backdrop = new ContentControl
        {
            Style = (Style)Application.Current.Resources["NebulaBackdrop"],
            IsHitTestVisible = false
        };
        Grid.SetRow(backdrop, 0);
        Grid.SetRowSpan(backdrop, 2);
        // The backdrop spans both rows with ZIndex -1 so it renders behind the title bar and page
        // content.
        Panel.SetZIndex(backdrop, -1);
        root.Children.Add(backdrop);

        root.Children.Add(titlebar);
        Grid.SetRow(Web, 1);
        root.Children.Add(Web);

        // ---- 加载/错误遮罩：覆盖在 WebView 之上，独立可见 ----
        _overlay = new Border
        {
            Background = (Brush)Application.Current.Resources["ModalGlassBrush"],
            Visibility = Visibility.Visible
        };
        var stack = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        stack.Children.Add(new ProgressBar
        {
            IsIndeterminate = true,
            Width = 120,
            Height = 4,
            Foreground = (Brush)Application.Current.Resources["BrandGradientBrush"],
            Background = (Brush)Application.Current.Resources["TrackFillBrush"]
        });
        _overlayText = new TextBlock
        {
            Foreground = (Brush)Application.Current.Resources["SecondaryTextBrush"],
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 520,
            TextAlignment = TextAlignment.Center,
        };
        _retryButton = new Button
        {
            Content = "重试",
            Style = (Style)Application.Current.Resources["GhostButton"],
            Margin = new Thickness(0, 16, 0, 0),
            // 启动时加载成功之前 _overlay 一直可见；若此时就露出「重试」，容易被
            // 当成报错弹窗误导用户。_retryButton 显隐统一交给 ShowLoading/ShowError。
            Visibility = Visibility.Collapsed,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Retry rebuilds the start URL through ReloadAsync rather than reloading the current page.
        _retryButton.Click += async (_, _) => await ReloadAsync();
        _runtimeHint = new TextBlock
        {
            Text = "若反复失败，请安装 WebView2 Runtime（微软官方运行时）后重启应用。",
            Foreground = (Brush)Application.Current.Resources["TertiaryTextBrush"],
            FontSize = 11,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 10, 0, 0),
            Visibility = Visibility.Collapsed,
            TextAlignment = TextAlignment.Center,
        };
        stack.Children.Add(_overlayText);
        stack.Children.Add(_retryButton);
        stack.Children.Add(_runtimeHint);
        _overlay.Child = stack;
        Grid.SetRow(_overlay, 1);
        root.Children.Add(_overlay);

        // Core setup waits for Loaded; the async lambda relies on InitializeCoreAsync catching its
        // own exceptions.
        Loaded += async (_, _) => await InitializeCoreAsync();
        AppServices.CloudClient.SessionChanged += SessionChangedHandler;
        // Unsubscribing on Closed stops the shared cloud client from keeping a closed window alive
        // through this handler.
        Closed += (_, _) => AppServices.CloudClient.SessionChanged -= SessionChangedHandler;
    }

    /// <summary>跨窗口共享 CoreWebView2Environment。</summary>
    internal static async Task<CoreWebView2Environment> GetSharedEnvironmentAsync()
    {
        // Returns the cached environment; only the first call creates the WebView2 user data
        // folder under AppInfo.DataDirectory.
        if (_sharedEnv != null) return _sharedEnv;
        string udf = Path.Combine(AppInfo.DataDirectory, "WebView2");
        Directory.CreateDirectory(udf);
        // A null browser folder asks WebView2 to use the installed runtime.
        _sharedEnv = await CoreWebView2Environment.CreateAsync(null, udf);
        return _sharedEnv;
    }

    protected async Task InitializeCoreAsync()
    {
        try
        {
            // A missing runtime surfaces here as WebView2RuntimeNotFoundException and is handled
            // by the first catch below.
            _sharedEnv = await GetSharedEnvironmentAsync();
            await Web.EnsureCoreWebView2Async(_sharedEnv);
            var core = Web.CoreWebView2;
            core.Settings.AreDefaultContextMenusEnabled = true;
            core.Settings.AreDevToolsEnabled = false;

            // The script is registered for every document, but ScopeToCloudOrigin wraps it so its
            // body runs only when the page origin equals the cloud origin.
            string? injectScript = TokenInjectScript();
            if (!string.IsNullOrEmpty(injectScript))
                await core.AddScriptToExecuteOnDocumentCreatedAsync(ScopeToCloudOrigin(injectScript));

            core.NewWindowRequested += (_, e) =>
            {
                string target = e.Uri;
                // Empty or about:blank targets return without setting Handled, leaving WebView2's
                // default new-window behaviour in place.
                if (string.IsNullOrEmpty(target) || target == "about:blank") return;
                e.Handled = true;                        // 不弹出新窗口。
                if (IsTrusted(target))
                    core.Navigate(target);               // 云端站 → 当前窗口内导航
                else if (AllowExternalInApp && IsInAppExternal(target))
                    core.Navigate(target);               // 允许的外部页 → 当前窗口内导航
                else
                    LaunchExternal(target);              // 其他 → 默认浏览器打开
            };

            // Navigate calls made in NewWindowRequested also pass through here, so one routing
            // rule covers both paths.
            core.NavigationStarting += (_, e) =>
            {
                string target = e.Uri;
                if (string.IsNullOrEmpty(target) || target == "about:blank") return; // 首帧空导航，放行不闪遮罩
                // && binds tighter than ||, so this reads IsTrusted(target) || (AllowExternalInApp
                // && IsInAppExternal(target)).
                if (IsTrusted(target) || AllowExternalInApp && IsInAppExternal(target))
                {
                    ShowLoading("正在加载…");
                }
                else
                {
                    // Cancelling keeps the current page; LaunchExternal then opens only the
                    // schemes it accepts and drops the rest.
                    e.Cancel = true;
                    LaunchExternal(target);
                }
            };

            core.WebMessageReceived += (_, e) =>
            {
                // Only messages whose source passes IsTrusted reach OnWebMessage; non-string
                // messages make TryGetWebMessageAsString throw and are dropped.
                if (!IsTrusted(e.Source)) return;
                string? message = null;
                try { message = e.TryGetWebMessageAsString(); } catch { /* swallow */ }
                if (message != null)
                    OnWebMessage(message);
            };

            core.NavigationCompleted += (_, e) =>
            {
                if (e.IsSuccess)
                {
                    HideOverlay();
                    OnPageReady();
                }
                // A navigation cancelled in NavigationStarting (handed to the browser) leaves the
                // loaded page in place.
                else if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
                {
                    // A load error shows Retry without the runtime hint; UpdateBackButton runs for
                    // success and failure alike.
                    ShowError("页面加载失败，请检查网络后重试。", false);
                }
                UpdateBackButton();
            };

            // Set before the navigation below so NavigateTo takes its direct path instead of
            // re-queuing.
            CoreReady = true;

            if (_pendingUrl != null)
            {
                string url = _pendingUrl;
                _pendingUrl = null;
                NavigateTo(url);
            }
            else
            {
                await ReloadAsync();
            }
        }
        catch (WebView2RuntimeNotFoundException)
        {
            RuntimeMissing = true;
            ShowError("本机缺少 WebView2 Runtime，无法在应用内打开页面。", runtime: true);
        }
        catch (Exception ex)
        {
            // RuntimeMissing stays false here, and since CoreReady is also false, a later
            // ReloadAsync returns without changing the overlay.
            ShowError("应用内浏览器初始化失败：" + ex.Message, runtime: true);
        }
    }

    /// <summary>
    /// Returning null or empty skips injection; an override supplies a script body for
    /// ScopeToCloudOrigin to wrap.
    /// </summary>
    protected virtual string? TokenInjectScript() => null;

    private static string ScopeToCloudOrigin(string script)
    {
        string origin = new Uri(AppServices.CloudClient.BaseUrl).GetLeftPart(UriPartial.Authority);
        // JsonSerializer.Serialize turns the origin into a quoted, escaped JavaScript string
        // literal.
        return "if (location.origin === " + JsonSerializer.Serialize(origin) + ") {\n" + script + "\n}";
    }

    protected virtual void OnPageReady() { }

    /// <summary>
    /// Falls back to an empty string when the client holds no access token.
    /// </summary>
    protected static string CurrentAccessToken => AppServices.CloudClient.AccessToken ?? "";

    protected async Task PushSessionAsync()
    {
        if (!CoreReady || Web.CoreWebView2 == null) return;
        // The token is pushed only while the current page passes IsTrusted, so an external page
        // loaded in the window never receives it.
        if (!IsTrusted(Web.CoreWebView2.Source)) return;
        try
        {
            string script = CloudSessionBridge.PushScript(CurrentAccessToken);
            await Web.CoreWebView2.ExecuteScriptAsync(script);
        }
        catch { /* swallow */ }
    }

    protected virtual void OnWebMessage(string message) { }

    /// <summary>
    /// 解析站内会话消息：须为 JSON，且 kind=session。
    /// 用于阻止「消息 JSON 体内含字面量 kind=session」子串绕过结构化校验。
    /// </summary>
    public static bool TryParseWebSession(string? message, out string access, out string refresh)
    {
        access = "";
        refresh = "";
        // Anything not starting with '{' is rejected before parsing, so JSON arrays, scalars and
        // plain text fail fast.
        if (string.IsNullOrEmpty(message) || message[0] != '{') return false;

        try
        {
            using var doc = JsonDocument.Parse(message);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return false;
            if (!root.TryGetProperty("kind", out var kind) || kind.ValueKind != JsonValueKind.String) return false;
            if (kind.GetString() != "session") return false;
            // Both token properties must be present; the kind check above has already required a
            // JSON string equal to "session".
            if (!root.TryGetProperty("accessToken", out var a) || !root.TryGetProperty("refreshToken", out var r)) return false;

            access = a.GetString() ?? "";
            refresh = r.GetString() ?? "";
            // Both tokens must be non-empty;
            // {"kind":"session","accessToken":"a","refreshToken":""} returns false even though
            // access has already been set to "a".
            return access.Length > 0 && refresh.Length > 0;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    protected async Task ReloadAsync()
    {
        if (RuntimeMissing)
        {
            ShowError("本机缺少 WebView2 Runtime，无法在应用内打开页面。", runtime: true);
            return;
        }
        if (!CoreReady) return;
        try
        {
            // The loading text is shown before awaiting BuildUrlAsync, so a slow URL build still
            // covers the page; any exception from it or from Navigate becomes a retryable error.
            ShowLoading("正在打开…");
            string url = await BuildUrlAsync();
            Web.CoreWebView2.Navigate(url);
        }
        catch (Exception ex)
        {
            ShowError("打开页面失败：" + ex.Message, false);
        }
    }

    protected void NavigateTo(string url)
    {
        // Without a runtime there is no core to queue for, so the URL is discarded.
        if (RuntimeMissing) return;
        if (!CoreReady || Web.CoreWebView2 == null)
        {
            _pendingUrl = url;
            return;
        }
        ShowLoading("正在打开…");
        Web.CoreWebView2.Navigate(url);
    }

    /// <summary>可信站判定：与云端 API 源同协议、同主机、同端口。</summary>
    protected bool IsTrusted(string url)
    {
        // Relative or malformed URLs are never treated as cloud pages.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        var baseUri = new Uri(AppServices.CloudClient.BaseUrl);
        return uri.Scheme == baseUri.Scheme && uri.Host == baseUri.Host && uri.Port == baseUri.Port;
    }

    private static void LaunchExternal(string url)
    {
        try
        {
            // new Uri throws on relative or malformed input, and the empty catch swallows that.
            string scheme = new Uri(url).Scheme;
            // Only these four schemes are handed to the shell; any other scheme is silently
            // ignored.
            if (scheme == "http" || scheme == "https" || scheme == "alipays" || scheme == "weixin")
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
        }
        catch { }
    }

    /// <summary>允许留在应用内的外部 HTTP(S) 页（不含用户信息）。</summary>
    private static bool IsInAppExternal(string url)
    {
        return Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
               (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp) &&
               uri.UserInfo.Length == 0;
    }

    private void GoBack()
    {
        // Going back needs a history entry in the WebView; otherwise the click has no effect.
        if (Web.CoreWebView2?.CanGoBack == true)
            Web.CoreWebView2.GoBack();
    }

    private void UpdateBackButton()
    {
        string? current = Web.CoreWebView2?.Source;
        // The button appears only while external pages are allowed and the current page fails
        // IsTrusted.
        bool showBack = AllowExternalInApp && !string.IsNullOrEmpty(current) && !IsTrusted(current);
        _backButton.Visibility = showBack ? Visibility.Visible : Visibility.Collapsed;
    }

    protected void ShowLoading(string text)
    {
        _overlayText.Text = text;
        // Loading hides both Retry and the runtime hint, so neither lingers from an earlier error.
        _retryButton.Visibility = Visibility.Collapsed;
        _runtimeHint.Visibility = Visibility.Collapsed;
        _overlay.Visibility = Visibility.Visible;
    }

    protected void ShowError(string text, bool runtime)
    {
        _overlayText.Text = text;
        _retryButton.Visibility = Visibility.Visible;
        // Retry is always offered on error; the hint appears only when runtime is true.
        _runtimeHint.Visibility = runtime ? Visibility.Visible : Visibility.Collapsed;
        _overlay.Visibility = Visibility.Visible;
    }

    private void HideOverlay()
    {
        _overlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// With the default false, every navigation outside the cloud origin leaves the app.
    /// </summary>
    protected virtual bool AllowExternalInApp => false;

    protected abstract string PageTitle { get; }
    /// <summary>
    /// Called by ReloadAsync for the first load and for each Retry.
    /// </summary>
    protected abstract Task<string> BuildUrlAsync();

    /// <summary>
    /// A named method, not a lambda, so the same delegate can be removed in the Closed handler.
    /// </summary>
    private void SessionChangedHandler(object? sender, CloudSessionChangedEventArgs e) => OnSessionChanged(e);
    protected virtual void OnSessionChanged(CloudSessionChangedEventArgs e) { }

    private static void SetChromeHit(UIElement e) => WindowChrome.SetIsHitTestVisibleInChrome(e, true);

    private static ControlTemplate MakeCaptionTemplate(bool close, Brush hoverBg)
    {
        var tpl = new ControlTemplate(typeof(Button));
        // The border is named "Bd" so the hover trigger's setter can target it inside the
        // template.
        var border = new FrameworkElementFactory(typeof(Border), "Bd");
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
        cp.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(cp);
        tpl.VisualTree = border;

        var hover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty, hoverBg, "Bd"));
        tpl.Triggers.Add(hover);

        // The close button also gets a white foreground on hover, on top of its background change.
        if (close)
        {
            var cHover = new Trigger { Property = UIElement.IsMouseOverProperty, Value = true };
            cHover.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            tpl.Triggers.Add(cHover);
        }

        return tpl;
    }

    private static Button CaptionButton(string glyph, RoutedEventHandler onClick, bool close = false)
    {
        // Each caption button is 46 by 38 and draws its glyph in the icon font passed in as
        // content.
        var btn = new Button
        {
            Content = glyph,
            Width = 46,
            Height = 38,
            FontFamily = new FontFamily("Segoe MDL2 Assets"),
            FontSize = 10,
            Background = Brushes.Transparent,
            Foreground = Brushes.White,
        };
        btn.Click += onClick;
        // The close button hovers with an opaque brush; the others use white at alpha 31 of 255,
        // about 12% opacity.
        var hoverBg = close
            ? new SolidColorBrush(Color.FromRgb(232, 17, 35))
            : new SolidColorBrush(Color.FromArgb(31, 255, 255, 255));
        btn.Template = MakeCaptionTemplate(close, hoverBg);
        // Without this, clicks on the button in the caption area would start a window drag
        // instead.
        SetChromeHit(btn);
        return btn;
    }
}
