/*
 * Plays one song at a time through a NAudio chain that OpenAsync builds. The MediaFoundationReader
 * feeds WindowEndSampleProvider, which ends at the clip end, then a fade stage, a pitch shifter
 * and a volume stage, and finally a shared-mode WasapiOut. _reader and _output are set and cleared
 * together, so a non-null _output means a loaded song. Each load first tears down the previous
 * chain through StopAndClear, and a version counter drops loads that newer ones have overtaken.
 * Ends and failures come back through PlaybackStopped, while the system media controls only mirror
 * status and forward their buttons.
 */
using System.IO;
using System.Windows;
using System.Windows.Threading;
using EvteNor.Models;
using EvteNor.Services;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using Windows.Foundation;
using Windows.Media;
using Windows.Storage.Streams;
using WinMediaPlayer = Windows.Media.Playback.MediaPlayer;

namespace ZenreRia.Services;

/// <summary>
/// 主播放器：NAudio 播放歌曲的播放窗口（片段），移调、音量、淡入；系统媒体控件（SMTC）显示与按键。
/// 所有事件都在界面线程上触发。
/// </summary>
public sealed class AudioPlaybackService : IDisposable
{
    private const int FadeInMs = 400;

    private readonly Dispatcher _dispatcher = Application.Current.Dispatcher;
    private readonly WinMediaPlayer _smtcHost = new();
    private readonly SystemMediaTransportControls _smtc;

    private MediaFoundationReader? _reader;
    private SmbPitchShiftingSampleProvider? _pitch;
    private VolumeSampleProvider? _volumeProvider;
    private WasapiOut? _output;
    /// <summary>
    /// Start and End of the clip in seconds within the file. Every successful load sets it, and
    /// seeking, Play and the end cut all read it.
    /// </summary>
    private PlaybackWindow _window;
    /// <summary>
    /// _volume and _pitchSemitones outlive each chain. The setters store them even when nothing is
    /// loaded, and OpenAsync applies them to the new providers.
    /// </summary>
    private double _volume = 1;
    private int _pitchSemitones;
    /// <summary>
    /// Every OpenAsync increments it. After its await, a load compares its own value to learn
    /// whether a newer load began meanwhile.
    /// </summary>
    private int _loadVersion;

    public AudioPlaybackService()
    {
        // The MediaPlayer only hosts the media controls; its own command handling is turned off.
        _smtcHost.CommandManager.IsEnabled = false;
        _smtc = _smtcHost.SystemMediaTransportControls;
        _smtc.IsEnabled = true;
        _smtc.IsPlayEnabled = true;
        _smtc.IsPauseEnabled = true;
        _smtc.IsNextEnabled = true;
        _smtc.IsPreviousEnabled = true;
        // Marshals ButtonPressed onto the UI dispatcher without blocking the raising thread, so
        // subscribers always see it on the UI thread.
        _smtc.ButtonPressed += (sender, args) =>
            _dispatcher.BeginInvoke(() => SmtcButtonPressed?.Invoke(sender, args));
    }

    /// <summary>播到播放窗口末尾（或文件末尾）。</summary>
    public event EventHandler? NaturalEnded;

    /// <summary>播放中解码或输出失败。</summary>
    public event EventHandler? ItemFailed;

    public event TypedEventHandler<SystemMediaTransportControls, SystemMediaTransportControlsButtonPressedEventArgs>? SmtcButtonPressed;

    /// <summary>文件内的播放位置（毫秒）。</summary>
    public int PositionMs => (int)(_reader?.CurrentTime.TotalMilliseconds ?? 0);

    public void SetVolume(double volume)
    {
        // Out-of-range input is clamped rather than rejected: 1.5 becomes 1 and -0.2 becomes 0.
        _volume = Math.Clamp(volume, 0, 1);
        if (_volumeProvider is not null) _volumeProvider.Volume = (float)_volume;
    }

    public void SetPitchSemitones(int semitones)
    {
        _pitchSemitones = PitchMath.Clamp(semitones);
        if (_pitch is not null) _pitch.PitchFactor = (float)PitchMath.Factor(_pitchSemitones);
    }

    public void Play()
    {
        if (_output is null) return;
        // At the window end the output would stop again at once: play the clip from its start.
        if (_reader!.CurrentTime.TotalSeconds >= _window.End) SeekClipRelative(0);
        _output.Play();
        _smtc.PlaybackStatus = MediaPlaybackStatus.Playing;
    }

    public void Pause()
    {
        if (_output is null) return;
        _output.Pause();
        _smtc.PlaybackStatus = MediaPlaybackStatus.Paused;
    }

    /// <summary>跳到播放窗口内的第 seconds 秒。</summary>
    public void SeekClipRelative(double seconds)
    {
        if (_reader is null) return;
        // With a window of 30–90 s, seconds 70 gives 100, clamped to 90, and -5 gives 25, raised
        // to 30. Math.Max keeps the upper bound from falling below Start, which would make
        // Math.Clamp throw.
        var target = Math.Clamp(_window.Start + seconds, _window.Start, Math.Max(_window.Start, _window.End));
        _reader.CurrentTime = TimeSpan.FromSeconds(target);
    }

    public void ReplayFromClipStart()
    {
        SeekClipRelative(0);
        Play();
    }

    /// <returns>文件无法打开时为 false。</returns>
    public async Task<bool> LoadAndPlayAsync(Song song, bool play, bool fade)
    {
        // A true result can also come from a load that a newer one overtook. Fade starts the audio
        // silent and raises it over FadeInMs.
        if (!await OpenAsync(song, startMs: null, fade)) return false;
        if (play) Play();
        return true;
    }

    /// <summary>载入并停在 posMs（文件内位置，不在播放窗口内时为窗口开头），不播放。</summary>
    public Task<bool> LoadAndShowAsync(Song song, int posMs) => OpenAsync(song, posMs, fade: false);

    public void StopAndClear()
    {
        var output = _output;
        _output = null;
        if (output is not null)
        {
            // Unsubscribing before Stop keeps this deliberate stop from reaching
            // OnPlaybackStopped, where it would be reported as a natural end.
            output.PlaybackStopped -= OnPlaybackStopped;
            output.Stop();
            output.Dispose();
        }
        // The reader is disposed only after the output that reads from it has stopped.
        _reader?.Dispose();
        _reader = null;
        _pitch = null;
        _volumeProvider = null;
    }

    public void UpdateSmtcDisplay(Song song, byte[]? artwork, bool playing)
    {
        var updater = _smtc.DisplayUpdater;
        updater.Type = MediaPlaybackType.Music;
        updater.MusicProperties.Title = song.ShownTitle;
        updater.MusicProperties.Artist = song.Artist;
        updater.MusicProperties.AlbumTitle = song.Album;
        // Missing or empty artwork sets the thumbnail to null, so the previous song's image does
        // not linger.
        updater.Thumbnail = artwork is { Length: > 0 }
            ? RandomAccessStreamReference.CreateFromStream(new MemoryStream(artwork).AsRandomAccessStream())
            : null;
        updater.Update();
        _smtc.PlaybackStatus = playing ? MediaPlaybackStatus.Playing : MediaPlaybackStatus.Paused;
    }

    public void ClearSmtc()
    {
        // ClearAll changes only the updater; the Update call that follows pushes the empty
        // display.
        _smtc.DisplayUpdater.ClearAll();
        _smtc.DisplayUpdater.Update();
        _smtc.PlaybackStatus = MediaPlaybackStatus.Closed;
    }

    public void Dispose()
    {
        StopAndClear();
        _smtcHost.Dispose();
    }

    /// <remarks>A load that a later one has overtaken disposes its reader and reports success.</remarks>
    private async Task<bool> OpenAsync(Song song, int? startMs, bool fade)
    {
        // The old chain is torn down before the await. While the new file opens, nothing plays,
        // and Play and Pause return early.
        StopAndClear();
        var version = ++_loadVersion;
        MediaFoundationReader reader;
        try
        {
            var path = Path.GetFullPath(song.FilePath);
            // Opening the file runs on the thread pool to keep the UI responsive. A missing or
            // unreadable file is logged and reported as false.
            reader = await Task.Run(() => new MediaFoundationReader(path));
        }
        catch (Exception ex)
        {
            App.Log("Audio", ex);
            return false;
        }
        // A newer call has already run StopAndClear and owns the fields, so this reader is dropped
        // without touching them. Returning true keeps the caller from treating the song as an
        // unreadable file.
        if (version != _loadVersion)
        {
            reader.Dispose();
            return true;
        }

        try
        {
            _window = song.GetPlaybackWindow(reader.TotalTime.TotalSeconds);
            // A requested position counts only inside [Start, End). With a window of 30–90 s,
            // startMs 45000 starts at 45 s, while 120000 or null starts at 30 s.
            var start = startMs is { } ms && ms / 1000.0 >= _window.Start && ms / 1000.0 < _window.End
                ? ms / 1000.0
                : _window.Start;
            reader.CurrentTime = TimeSpan.FromSeconds(start);

            // With initiallySilent set, the fader outputs silence until BeginFadeIn ramps it up
            // over FadeInMs. Without fade, audio passes through unchanged.
            var fader = new FadeInOutSampleProvider(new WindowEndSampleProvider(reader, _window.End), initiallySilent: fade);
            if (fade) fader.BeginFadeIn(FadeInMs);
            // The pitch stage uses an FFT size of 4096 with oversampling 16 and starts at the
            // stored semitone shift.
            _pitch = new SmbPitchShiftingSampleProvider(fader, 4096, 16, (float)PitchMath.Factor(_pitchSemitones));
            _volumeProvider = new VolumeSampleProvider(_pitch) { Volume = (float)_volume };
            // Created on the UI thread, so NAudio raises PlaybackStopped back on it.
            var output = new WasapiOut(AudioClientShareMode.Shared, true, 100);
            output.Init(_volumeProvider);
            output.PlaybackStopped += OnPlaybackStopped;
            // The fields are assigned only after the whole chain is built. A failure anywhere
            // above leaves _reader and _output null, as StopAndClear left them.
            _reader = reader;
            _output = output;
            return true;
        }
        catch (Exception ex)
        {
            App.Log("Audio", ex);
            reader.Dispose();
            _pitch = null;
            _volumeProvider = null;
            return false;
        }
    }

    private void OnPlaybackStopped(object? sender, StoppedEventArgs e)
    {
        // Only the current output reports; one that was replaced has been unsubscribed.
        if (!ReferenceEquals(sender, _output)) return;
        _dispatcher.BeginInvoke(() =>
        {
            // NAudio supplies an exception when playback broke off. Without one, the source ran
            // out, which WindowEndSampleProvider makes happen at the clip end.
            if (e.Exception is not null)
            {
                App.Log("Audio", e.Exception);
                ItemFailed?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                NaturalEnded?.Invoke(this, EventArgs.Empty);
            }
        });
    }

    /// <summary>读到播放窗口末尾时结束（返回 0），输出随即停止并触发 PlaybackStopped。</summary>
    private sealed class WindowEndSampleProvider : ISampleProvider
    {
        private readonly MediaFoundationReader _reader;
        private readonly ISampleProvider _source;
        private readonly long _endBytes;
        private readonly int _bytesPerSample;

        public WindowEndSampleProvider(MediaFoundationReader reader, double endSeconds)
        {
            _reader = reader;
            _source = reader.ToSampleProvider();
            // Bytes per sample in the reader's own stream format, never below 1. It converts the
            // byte distance to the end into a sample count.
            _bytesPerSample = Math.Max(1, reader.WaveFormat.BitsPerSample / 8);
            // End of the window as a byte offset in the reader's stream. For example, at 176400
            // bytes per second, an end of 90 s gives 15876000.
            _endBytes = (long)(endSeconds * reader.WaveFormat.AverageBytesPerSecond);
        }

        public WaveFormat WaveFormat => _source.WaveFormat;

        public int Read(float[] buffer, int offset, int count)
        {
            // For 16-bit stereo, 1000 bytes left is 500 samples. Rounding down to whole 2-channel
            // frames keeps 500, and Read never asks for more than count. Returning 0 ends the
            // stream, so the output stops.
            var remaining = (_endBytes - _reader.Position) / _bytesPerSample;
            if (remaining <= 0) return 0;
            // Whole frames only, so channels stay aligned.
            var channels = WaveFormat.Channels;
            var wanted = (int)Math.Min(count, remaining / channels * channels);
            return wanted <= 0 ? 0 : _source.Read(buffer, offset, wanted);
        }
    }
}
