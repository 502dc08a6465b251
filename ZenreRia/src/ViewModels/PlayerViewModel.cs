/*
 * Links UI commands, the playback queue and the audio service. Each command asks PlaybackQueue for
 * a PlaybackAction, and ApplyPlayAction carries it out against AudioPlaybackService, updating
 * artwork, IsPlaying and the media-control display. Audio-service events (natural end, item
 * failure, media-control buttons) enter the same path, so every transition goes through one
 * switch. Tick turns the audio position into clip-relative time and duration. Per-song pitch is
 * stored in a dictionary and pushed to the audio service when that song is current or being
 * loaded.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Windows.Foundation;
using Windows.Media;
using EvteNor.Models;
using EvteNor.Services;
using ZenreRia.Helpers;
using ZenreRia.Services;

namespace ZenreRia.ViewModels;

/// <summary>播放控制的运行状态（对应 Swift PlayerViewModel）。</summary>
public sealed class PlayerViewModel : BindableBase
{
    private readonly AudioPlaybackService _audio;
    /// <summary>
    /// Created and owned here; its current song backs CurrentSong and all properties derived from
    /// it.
    /// </summary>
    private readonly PlaybackQueue _queue;

    private bool _isPlaying;
    private byte[]? _artwork;
    private double _playbackTime;
    private double _playbackDuration;
    private double _volume = 1d;            // 0...1，对应 AudioService.volume
    private RepeatMode _mode = RepeatMode.ListLoop;

    public PlayerViewModel(AudioPlaybackService audio)
    {
        _audio = audio;
        _queue = new PlaybackQueue();

        // Natural end and load failure both ask the queue for the next action instead of acting on
        // the audio directly.
        _audio.NaturalEnded += (_, _) => OnNaturalEnded();
        _audio.ItemFailed += (_, _) => OnItemFailed();
        _audio.SmtcButtonPressed += OnSmtcButtonPressed;
    }

    public Song? CurrentSong => _queue.CurrentSong;
    public bool HasCurrent => CurrentSong is not null;
    public Guid? CurrentSongId => CurrentSong?.Id;

    public bool IsPlaying
    {
        get => _isPlaying;
        private set => SetProperty(ref _isPlaying, value);
    }

    public double Volume
    {
        get => _volume;
        set
        {
            // For example, setting 1.4 stores 1 and setting -0.2 stores 0. The audio service and
            // IsMuted are updated only when the stored value actually changes.
            var clamped = Math.Clamp(value, 0d, 1d);
            if (SetProperty(ref _volume, clamped))
            {
                _audio.SetVolume(clamped);
                RaisePropertyChanged(nameof(IsMuted));
            }
        }
    }

    /// <summary>
    /// Anything below 1% counts as muted, so 0.005 reports muted even though the audio volume is
    /// not exactly 0.
    /// </summary>
    public bool IsMuted => _volume < 0.01;

    public RepeatMode Mode
    {
        get => _mode;
        private set
        {
            // Keeps the queue's mode in step with the bound value; ModeLabel is derived, so it
            // needs its own notification.
            if (SetProperty(ref _mode, value))
            {
                _queue.SetMode(value);
                RaisePropertyChanged(nameof(ModeLabel));
            }
        }
    }

    public string ModeLabel => _mode.GetLabel();

    public byte[]? Artwork
    {
        get => _artwork;
        private set => SetProperty(ref _artwork, value);
    }

    public double PlaybackTime
    {
        get => _playbackTime;
        private set => SetProperty(ref _playbackTime, value);
    }

    public double PlaybackDuration
    {
        get => _playbackDuration;
        private set => SetProperty(ref _playbackDuration, value);
    }

    // ----- 播放面板 tick（5Hz）：刷新进度条与时间标签 -----

    public void Tick()
    {
        var song = CurrentSong;
        if (song is null)
        {
            return;
        }

        // 播放头换算为片段内的秒数，并钳在片段长度之内
        var position = _audio.PositionMs / 1000d;
        var window = song.GetPlaybackWindow(song.DurationMs / 1000d);
        var time = position - window.Start;
        var duration = window.IsTrimmed ? window.Length : song.DurationMs / 1000d;

        // With no known duration only the lower bound applies, so the time still advances instead
        // of being clamped.
        PlaybackTime = duration > 0
            ? Math.Clamp(time, 0d, duration)
            : Math.Max(0d, time);
        PlaybackDuration = Math.Max(0d, duration);
    }

    // ----- 播放命令 -----

    /// <summary>立即播放指定歌曲（歌曲点击等）。songs 为画面上下文；fade=true 表示软切点击（Swift playNow）。</summary>
    public void Play(Song song, IReadOnlyList<Song> context, bool fade)
    {
        // A null action from the queue means nothing to do, so the audio is left untouched.
        if (_queue.StartPlayback(song.Id, context, fade) is not PlaybackAction action)
        {
            return;
        }

        ApplyPlayAction(action);
    }

    /// <summary>恢复播放（工具栏播放键；对应 Swift playPause）。</summary>
    public void Resume()
    {
        // When the queue gives no action, the current item is simply resumed.
        if (_queue.PressPlay(HasCurrent) is not PlaybackAction action)
        {
            // 队列未给出指令：直接继续播放
            _audio.Play();
            IsPlaying = true;
            return;
        }

        ApplyPlayAction(action);
    }

    public void Pause()
    {
        _audio.Pause();
        IsPlaying = false;
    }

    public void Toggle()
    {
        if (IsPlaying)
        {
            Pause();
        }
        else
        {
            Resume();
        }
    }

    public void Next() => ApplyPlayAction(_queue.UserNext(HasCurrent));

    /// <summary>
    /// The queue receives the current clip-relative time as well as whether a song is loaded.
    /// </summary>
    public void Previous() => ApplyPlayAction(_queue.UserPrevious(HasCurrent, _playbackTime));

    /// <summary>seek 窗口内秒（UI 进度条拖动）。</summary>
    public void Seek(double seconds)
    {
        _audio.SeekClipRelative(seconds);
        // Set at once so the slider does not jump back before the next Tick reads the new
        // position.
        PlaybackTime = seconds;
    }

    public void CycleMode() => Mode = _mode.Cycle();

    // ----- 每曲移调（对应 Swift AudioService.songPitches）-----

    public event EventHandler? PitchChanged;

    /// <summary>+1 触发工具条重绘（绑定到半音活跃态）。</summary>
    public int PitchVersion { get; private set; }

    public int GetPitch(Guid songId) => _pitchBySong.TryGetValue(songId, out var v) ? v : 0;

    public string PitchBadge(Guid songId) => PitchMath.Badge(GetPitch(songId));

    public void SetPitch(Guid songId, int semitones)
    {
        var clamped = PitchMath.Clamp(semitones);
        // A zero shift removes the entry, so GetPitch falls back to 0 and the dictionary holds
        // only shifted songs.
        if (clamped == 0)
        {
            _pitchBySong.Remove(songId);
        }
        else
        {
            _pitchBySong[songId] = clamped;
        }

        // Only the current song's pitch reaches the audio service here; other songs get theirs
        // through ApplyPitchFor when they load.
        if (CurrentSong is { } song && song.Id == songId)
        {
            _audio.SetPitchSemitones(clamped);
        }

        // Bumped on every call, even when the value is unchanged, so bindings on PitchVersion
        // always redraw.
        PitchVersion++;
        RaisePropertyChanged(nameof(PitchVersion));
        PitchChanged?.Invoke(this, EventArgs.Empty);
    }

    private readonly Dictionary<Guid, int> _pitchBySong = new();

    /// <summary>
    /// Saved by Restore and read by the PrepareOnlyNoPlay branch of the action that Restore
    /// applies.
    /// </summary>
    private int _restorePositionMs;

    private void ApplyPitchFor(Song song) => _audio.SetPitchSemitones(GetPitch(song.Id));

    public void SetInitialMode(RepeatMode mode)
    {
        // Writes the field directly instead of through Mode's setter, so both notifications are
        // raised even when the value equals the default.
        _mode = mode;
        _queue.SetMode(mode);
        RaisePropertyChanged(nameof(Mode));
        RaisePropertyChanged(nameof(ModeLabel));
    }

    /// <summary>启动恢复（对应 Swift applyPersistedPlayback）。</summary>
    public void Restore(Song song, int positionMs, IReadOnlyList<Song> context)
    {
        var action = _queue.Restore(song, positionMs, context);
        _restorePositionMs = positionMs;
        // With startPlaying false, a LoadAndPlay action refreshes the bindings without loading
        // audio, so restoring does not start playback.
        ApplyPlayAction(action, startPlaying: false);
    }

    // ----- 队列事件 -----

    private void OnNaturalEnded() => ApplyPlayAction(_queue.NaturalEnd());

    private void OnItemFailed() => ApplyPlayAction(_queue.HandleItemFailed());

    // ----- SMTC 按钮（对应 Swift handleSmtcButton）-----

    private void OnSmtcButtonPressed(
        SystemMediaTransportControls sender,
        SystemMediaTransportControlsButtonPressedEventArgs args)
    {
        // An exception escaping this handler would reach the media controls' thread, so it is
        // logged here instead.
        try
        {
            switch (args.Button)
            {
                case SystemMediaTransportControlsButton.Play:
                    // Each button runs its command only when ShortcutService.TryBeginTrackAction
                    // returns true; otherwise the press is dropped.
                    if (ShortcutService.TryBeginTrackAction())
                    {
                        Resume();
                    }

                    break;

                case SystemMediaTransportControlsButton.Pause:
                    if (ShortcutService.TryBeginTrackAction())
                    {
                        Pause();
                    }

                    break;

                case SystemMediaTransportControlsButton.Next:
                    if (ShortcutService.TryBeginTrackAction())
                    {
                        Next();
                    }

                    break;

                case SystemMediaTransportControlsButton.Previous:
                    if (ShortcutService.TryBeginTrackAction())
                    {
                        Previous();
                    }

                    break;
            }
        }
        catch (Exception ex)
        {
            App.Log("Smtc", ex);
        }
    }

    // ----- 播放动作执行 -----

    private async void ApplyPlayAction(PlaybackAction action, bool startPlaying = true)
    {
        // Because the method is async void, this catch is where a failed load or seek ends up. It
        // logs the error, clears IsPlaying and shows a retry toast.
        try
        {
            await ApplyPlayActionCore(action, startPlaying);
        }
        catch (Exception ex)
        {
            App.Log("Player", ex);
            IsPlaying = false;
            ToastOnUi("播放出错了，请重试");
        }
    }

    private async Task ApplyPlayActionCore(PlaybackAction action, bool startPlaying)
    {
        switch (action.Kind)
        {
            case PlaybackActionKind.LoadAndPlay:
            {
                var songs = _queue.Songs;
                // The queue's list may have changed since the action was built, so an out-of-range
                // index is handled as a failed item.
                if (action.Position < 0 || action.Position >= songs.Count)
                {
                    SkipUnavailable("播放队列已变化");
                    return;
                }

                var song = songs[action.Position];
                // Artwork is read before the load so that it is ready for the media-control
                // display.
                Artwork = ArtworkService.ReadArtwork(song.FilePath);

                if (startPlaying)
                {
                    // The pitch is set before loading so the new song starts with its own shift.
                    ApplyPitchFor(song);
                    var played = await _audio.LoadAndPlayAsync(song, true, action.Fade);
                    if (!played)
                    {
                        SkipUnavailable($"「{song.ShownTitle}」无法打开，已跳过");
                        return;
                    }

                    // A later load overtook this one; it shows its own song.
                    if (!ReferenceEquals(CurrentSong, song)) return;

                    IsPlaying = true;
                }

                // These also run when startPlaying is false, showing the song with IsPlaying
                // unchanged.
                UpdateCurrentBindings();
                _audio.UpdateSmtcDisplay(song, Artwork, IsPlaying);
                break;
            }

            case PlaybackActionKind.ReplayFromClipStart:
                _audio.ReplayFromClipStart();
                IsPlaying = true;
                if (CurrentSong is not null)
                {
                    _audio.UpdateSmtcDisplay(CurrentSong, Artwork, true);
                }

                break;

            case PlaybackActionKind.SeekOnly:
                // Seeks to the start of the clip window, not of the file, and leaves the play
                // state as it is.
                _audio.SeekClipRelative(0d);
                PlaybackTime = 0d;
                break;

            case PlaybackActionKind.Pause:
                _audio.Pause();
                IsPlaying = false;
                break;

            case PlaybackActionKind.PrepareOnlyNoPlay:
                if (CurrentSong is { } prepared)
                {
                    Artwork = ArtworkService.ReadArtwork(prepared.FilePath);
                    ApplyPitchFor(prepared);
                    // Loads the restored song at the saved position without starting it.
                    var loaded = await _audio.LoadAndShowAsync(prepared, _restorePositionMs);
                    if (!loaded)
                    {
                        IsPlaying = false;
                        ToastOnUi($"「{prepared.ShownTitle}」无法打开");
                    }
                    else
                    {
                        IsPlaying = false;
                        UpdateCurrentBindings();
                        _audio.UpdateSmtcDisplay(prepared, Artwork, false);
                    }
                }

                break;

            case PlaybackActionKind.ClearPlayback:
                // Stops the audio and clears the media controls and artwork. The bindings refresh
                // then reads CurrentSong from the queue again.
                _audio.StopAndClear();
                _audio.ClearSmtc();
                Artwork = null;
                IsPlaying = false;
                UpdateCurrentBindings();
                break;
        }
    }

    /// <summary>跳过一首无法播放的歌曲（toast + 按播放失败推进队列）。</summary>
    private void SkipUnavailable(string message)
    {
        // Shows the toast first, then advances the queue as for a failed item. If the next song
        // also fails, the cycle repeats through SkipUnavailable.
        ToastOnUi(message);
        ApplyPlayAction(_queue.HandleItemFailed());
    }

    private static void ToastOnUi(string message)
    {
        try
        {
            // Without a running Application there is nowhere to show the toast, so it is dropped.
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is null)
            {
                return;
            }

            if (dispatcher.CheckAccess())
            {
                AppServices.Dialog.Toast(message);
            }
            else
            {
                // Calls from other threads are posted to the UI dispatcher asynchronously.
                dispatcher.BeginInvoke(() => AppServices.Dialog.Toast(message));
            }
        }
        catch
        {
            // 播放收尾路径不因弹窗失败中断
        }
    }

    // ----- Swift notifyCurrentSongAppliedToLibrary 的 UI 对等 -----

    private void UpdateCurrentBindings()
    {
        RaisePropertyChanged(nameof(CurrentSong));
        RaisePropertyChanged(nameof(HasCurrent));
        RaisePropertyChanged(nameof(CurrentSongId));
        // Tick refreshes the time and duration for the newly current song and returns early when
        // there is none.
        Tick();
    }
}
