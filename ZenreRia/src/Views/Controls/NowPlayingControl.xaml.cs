/*
 * Shows the current song's title, artist and album beside a lyrics list that follows playback and
 * scrolls the active line toward the middle of the view. A host calls Update with the song and the
 * track-local position in seconds. A different Song instance, compared by reference, resets the
 * header and starts an asynchronous lyrics load, and every call advances the presenter. Scrolling
 * is animated through the ScrollOffset dependency property, whose change callback forwards each
 * value to LyricsScroll, because the viewer's own vertical offset is read-only and cannot be
 * animated. A cancellation source plus the _currentSong check keep a slow load for an earlier song
 * from replacing newer lyrics.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using EvteNor.Abstractions;
using EvteNor.Infrastructure;
using EvteNor.Models;
using EvteNor.Services;
using ZenreRia.Services;

namespace ZenreRia.Views.Controls;

public partial class NowPlayingControl : UserControl
{
    public static readonly DependencyProperty ArtworkProperty =
        DependencyProperty.Register(nameof(Artwork), typeof(byte[]), typeof(NowPlayingControl),
            new PropertyMetadata(null));

    /// <summary>
    /// Serves as the animation target for lyric scrolling, with a default of 0.0; every change is
    /// pushed to the viewer by OnScrollOffsetChanged.
    /// </summary>
    public static readonly DependencyProperty ScrollOffsetProperty =
        DependencyProperty.Register(nameof(ScrollOffset), typeof(double), typeof(NowPlayingControl),
            new PropertyMetadata(0.0, OnScrollOffsetChanged));

    public byte[]? Artwork
    {
        get => (byte[]?)GetValue(ArtworkProperty);
        set => SetValue(ArtworkProperty, value);
    }

    public double ScrollOffset
    {
        get => (double)GetValue(ScrollOffsetProperty);
        set => SetValue(ScrollOffsetProperty, value);
    }

    private static void OnScrollOffsetChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // The null check covers property changes raised before InitializeComponent has connected
        // the named scroll viewer.
        if (d is NowPlayingControl ctrl && ctrl.LyricsScroll is not null)
            ctrl.LyricsScroll.ScrollToVerticalOffset((double)e.NewValue);
    }

    /// <summary>
    /// _presenter holds the line collection bound to LyricsItems and the active index; _loader
    /// reads lyric text through the file system.
    /// </summary>
    private readonly LyricsPresenter _presenter = new();
    private readonly LyricsLoader _loader = new(SystemIOFileSystem.Instance);
    /// <summary>
    /// Belongs to the most recent lyrics load; each new load cancels it before replacing it.
    /// </summary>
    private CancellationTokenSource? _loadCts;
    private Song? _currentSong;

    public NowPlayingControl()
    {
        InitializeComponent();
        // ItemsSource is assigned only once, so later Clear and Load calls appear in the list only
        // if they change this same Lines object rather than replace it.
        LyricsItems.ItemsSource = _presenter.Lines;
        Loaded += OnLoaded;
    }

    /// <summary>传入当前曲目与轨道局部秒数，自动加载歌词并跟随高亮。</summary>
    public void Update(Song? song, double filePositionSec)
    {
        // Reference comparison means that passing a new but equal Song instance reloads the
        // lyrics. A repeated call with the song already shown only ticks, while Update(null, 0)
        // resets the header to its placeholder texts and clears the lyrics.
        if (!ReferenceEquals(song, _currentSong))
        {
            _currentSong = song;
            ApplyHeader(song);
            _ = LoadLyricsAsync(song);
        }

        // Scrolling is requested only when Tick returns true, not on every position update.
        if (_presenter.Tick(filePositionSec))
            ScrollToActive(animated: true);
    }

    private void ApplyHeader(Song? song)
    {
        // A null or empty ShownTitle falls back to the default title. A null song puts a prompt in
        // the artist line and clears the album.
        TitleText.Text = song?.ShownTitle is { Length: > 0 } t ? t : "知予播放器";
        ArtistText.Text = song is null ? "选择一首歌曲" : song.Artist;
        AlbumText.Text = song?.Album ?? string.Empty;
    }

    private async Task LoadLyricsAsync(Song? song)
    {
        // The previous source is cancelled before it is replaced, so a load still in flight finds
        // its token cancelled.
        _loadCts?.Cancel();
        _loadCts = new CancellationTokenSource();
        var token = _loadCts.Token;

        // Clearing first means the old song's lyrics never stay visible while the new text is
        // read; the empty state shows in the meantime.
        _presenter.Clear();
        SetLyricsVisibility(hasLyrics: false, emptyText: "暂无歌词");
        // A running scroll animation stops and the offset returns to 0, so the next animation
        // starts from the top.
        BeginAnimation(ScrollOffsetProperty, null);
        ScrollOffset = 0;
        LyricsScroll.ScrollToTop();

        if (song is null) return;

        List<LrcLine> lines;
        try
        {
            // 歌词读取是阻塞 IO，丢到线程池
            var lrc = await Task.Run(() => _loader.TextFor(song), token).ConfigureAwait(true);
            // The token catches a newer load that has started, and the reference check catches a
            // song change.
            if (token.IsCancellationRequested || !ReferenceEquals(song, _currentSong)) return;
            lines = string.IsNullOrEmpty(lrc) ? new List<LrcLine>() : LrcParser.Parse(lrc);
        }
        catch (OperationCanceledException) { return; }
        catch { lines = new List<LrcLine>(); }

        // Repeated here because the catch path reaches this point without passing the earlier
        // check.
        if (token.IsCancellationRequested || !ReferenceEquals(song, _currentSong)) return;

        _presenter.Load(lines);
        // Visibility comes from HasLyrics, so text that parses to zero lines keeps the empty
        // state.
        SetLyricsVisibility(hasLyrics: _presenter.HasLyrics, emptyText: "暂无歌词");
    }

    private void SetLyricsVisibility(bool hasLyrics, string emptyText)
    {
        LyricsScroll.Visibility = hasLyrics ? Visibility.Visible : Visibility.Collapsed;
        EmptyState.Visibility = hasLyrics ? Visibility.Collapsed : Visibility.Visible;
        if (!hasLyrics) EmptyState.Text = emptyText;
    }

    private void ScrollToActive(bool animated)
    {
        var index = _presenter.ActiveIndex;
        // A negative or out-of-range index means there is no line to scroll to.
        if (index < 0 || index >= LyricsItems.Items.Count) return;

        // 等待容器布局就绪再定位；滚动偏移经 ScrollOffsetProperty 回调落实
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, new Action(() =>
        {
            // If no container has been generated for the index, the scroll is skipped.
            if (LyricsItems.ItemContainerGenerator.ContainerFromIndex(index) is not FrameworkElement container)
                return;

            var pos = container.TransformToVisual(LyricsItems).Transform(new Point(0, 0));
            // Centres the line. With the item at Y=400, a viewport of 300 and an item height of
            // 40, the result is 400 − (300 − 40)/2 = 270, which the next line clamps to the range
            // 0..ScrollableHeight (200 if that is the limit).
            var targetOffset = pos.Y - (LyricsScroll.ViewportHeight - container.ActualHeight) / 2.0;
            targetOffset = Math.Max(0, Math.Min(targetOffset, LyricsScroll.ScrollableHeight));
            if (!animated)
            {
                // Both values are set so that the stored offset matches the viewer and the next
                // animation starts from the right place.
                ScrollOffset = targetOffset;
                LyricsScroll.ScrollToVerticalOffset(targetOffset);
                return;
            }

            // The animation starts from the current ScrollOffset, including a value from a running
            // animation, so a line change in mid-scroll carries on without a jump.
            var anim = new DoubleAnimation(
                fromValue: ScrollOffset,
                toValue: targetOffset,
                duration: TimeSpan.FromMilliseconds(280))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            // BeginAnimation replaces any animation already running on the property.
            BeginAnimation(ScrollOffsetProperty, anim);
        }));
    }

    /// <summary>
    /// Runs on every Loaded event, so the entrance animation plays again whenever the control is
    /// added back to the visual tree.
    /// </summary>
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // 进场：先下移 18 像素后滑回原位，叠加透明度 0→1
        RootGrid.RenderTransform = new TranslateTransform(0, 18);

        // Opacity and offset share the same duration and easing, so the fade and the slide finish
        // together.
        RootGrid.BeginAnimation(
            UIElement.OpacityProperty,
            new DoubleAnimation(fromValue: 0, toValue: 1, duration: TimeSpan.FromMilliseconds(320))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });

        (RootGrid.RenderTransform as TranslateTransform)?.BeginAnimation(
            TranslateTransform.YProperty,
            new DoubleAnimation(fromValue: 18, toValue: 0, duration: TimeSpan.FromMilliseconds(320))
            { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
    }
}
