/*
 * Wraps one MediaPlayer that previews AI results from a URL. Callers load a URL, then drive Play,
 * Pause, Seek and Stop. They redraw on Changed, which fires on end, failure and seek, and on
 * position or duration changes of the playback session.
 */
using Windows.Media.Core;
using Windows.Media.Playback;

namespace ZenreRia.Services;

/// <summary>
/// AI 结果预览播放器：独立 MediaPlayer，按 URL 播放预览音频。
/// </summary>
public sealed class AiPreviewPlayer : IDisposable
{
    private readonly MediaPlayer _player = new()
    {
        AudioCategory = MediaPlayerAudioCategory.Media,
        AutoPlay = false,
    };

    /// <summary>
    /// The session handlers are attached on the first LoadUrl only, so later loads do not add
    /// duplicate subscriptions.
    /// </summary>
    private bool _hooked;

    public event Action? Changed;

    public bool IsPlaying => _player.PlaybackSession.PlaybackState == MediaPlaybackState.Playing;

    public double PositionSec => _player.PlaybackSession.Position.TotalSeconds;

    public double DurationSec => _player.PlaybackSession.NaturalDuration.TotalSeconds;

    public AiPreviewPlayer()
    {
        _player.MediaEnded += (_, _) =>
        {
            // Rewinds to the start when the preview ends, so the next Play restarts it.
            _player.PlaybackSession.Position = TimeSpan.Zero;
            Changed?.Invoke();
        };
        _player.MediaFailed += (_, _) => Changed?.Invoke();
    }

    public void LoadUrl(string url)
    {
        var source = MediaSource.CreateFromUri(new Uri(url));
        _player.Source = new MediaPlaybackItem(source);

        if (!_hooked)
        {
            _hooked = true;
            _player.PlaybackSession.PositionChanged += (s, _) => Changed?.Invoke();
            _player.PlaybackSession.NaturalDurationChanged += (s, _) => Changed?.Invoke();
        }
    }

    public void Play() => _player.Play();

    public void Pause() => _player.Pause();

    public void Seek(double seconds)
    {
        // Negative seconds clamp to 0; for example, Seek(-3) lands at 0.
        _player.PlaybackSession.Position = TimeSpan.FromSeconds(Math.Max(0, seconds));
        Changed?.Invoke();
    }

    public void Stop()
    {
        _player.Pause();
        _player.PlaybackSession.Position = TimeSpan.Zero;
    }

    public void Dispose()
    {
        _player.Pause();
        _player.Source = null;
        _player.Dispose();
    }
}
