/*
 * Decides what the player should do next without touching the player itself. Each call updates the
 * queue's own song list, current index and failure counter, then returns a PlaybackAction whose
 * Position indexes Songs. StartPlayback and Restore replace the list with a copy of the caller's
 * context. Next, previous, natural end and failure all go through Step, which follows the repeat
 * mode and skips songs whose Available flag is false. Callers pass hasCurrent so the queue knows
 * whether the player actually holds a song.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvteNor.Models;

namespace EvteNor.Services;

/// <summary>
/// 播放器要执行的动作。
/// </summary>
public enum PlaybackActionKind
{
    /// <summary>加载并播放 <see cref="PlaybackAction.Position"/> 处的歌曲。</summary>
    LoadAndPlay,
    /// <summary>当前歌曲从片段开头重播。</summary>
    ReplayFromClipStart,
    /// <summary>只回到片段开头，播放状态不变。</summary>
    SeekOnly,
    Pause,
    /// <summary>载入当前歌曲但不播放（启动恢复）。</summary>
    PrepareOnlyNoPlay,
    /// <summary>停止并清空当前歌曲。</summary>
    ClearPlayback,
}

/// <summary>
/// 队列给出的动作；Position 是 <see cref="PlaybackQueue.Songs"/> 中的序号。
/// </summary>
public readonly record struct PlaybackAction(PlaybackActionKind Kind, int Position = -1, bool Fade = false);

/// <summary>
/// 播放队列：按播放模式决定下一首、上一首、播完与失败后的动作。不可用的歌曲会被跳过。
/// </summary>
public sealed class PlaybackQueue
{
    /// <summary>上一首：片段内超过此秒数时只回到开头。</summary>
    public const double RestartThresholdSeconds = 3;

    private readonly Random _random = new();
    private List<Song> _songs = new();
    /// <summary>
    /// -1 means there is no current song; Clear resets the index to it.
    /// </summary>
    private int _index = -1;
    private RepeatMode _mode = RepeatMode.ListLoop;
    /// <summary>
    /// Counts consecutive HandleItemFailed calls; every other entry point resets it to zero.
    /// </summary>
    private int _failuresInRow;

    public Song? CurrentSong => _index >= 0 && _index < _songs.Count ? _songs[_index] : null;

    public IReadOnlyList<Song> Songs => _songs;

    public void SetMode(RepeatMode mode) => _mode = mode;

    public PlaybackAction? StartPlayback(Guid songId, IReadOnlyList<Song> context, bool fade)
    {
        // The context is copied, so later changes to the caller's list cannot shift positions.
        var songs = context.ToList();
        int position = songs.FindIndex(s => s.Id == songId);
        // A song id missing from the context returns null and leaves the previous queue untouched.
        if (position < 0) return null;
        _songs = songs;
        _failuresInRow = 0;
        return Load(position, fade);
    }

    public PlaybackAction? PressPlay(bool hasCurrent)
    {
        // Null tells the caller to keep the song the player already holds.
        if (hasCurrent) return null;
        int first = _songs.FindIndex(s => s.Available);
        if (first < 0) return Clear();
        _failuresInRow = 0;
        return Load(first, fade: false);
    }

    public PlaybackAction UserNext(bool hasCurrent)
    {
        _failuresInRow = 0;
        return Step(hasCurrent, forward: true, endAction: PlaybackActionKind.Pause);
    }

    public PlaybackAction UserPrevious(bool hasCurrent, double clipSeconds)
    {
        _failuresInRow = 0;
        // More than three seconds into the clip, Previous restarts the current song instead; at 5
        // s it seeks to the clip start, at 2 s it steps to the prior song.
        if (hasCurrent && CurrentSong is not null && clipSeconds > RestartThresholdSeconds)
            return new PlaybackAction(PlaybackActionKind.SeekOnly, _index);
        return Step(hasCurrent, forward: false, endAction: PlaybackActionKind.Pause);
    }

    public PlaybackAction Restore(Song song, int positionMs, IReadOnlyList<Song> context)
    {
        _songs = context.ToList();
        _index = _songs.IndexOf(song);
        // When the song is not in the context, the queue shrinks to that one song so that
        // CurrentSong is still set.
        if (_index < 0)
        {
            _songs = new List<Song> { song };
            _index = 0;
        }
        _failuresInRow = 0;
        return new PlaybackAction(PlaybackActionKind.PrepareOnlyNoPlay, _index);
    }

    public PlaybackAction NaturalEnd()
    {
        _failuresInRow = 0;
        // SingleLoop repeats only on natural end; user Next and Previous still move on through
        // Step.
        if (_mode == RepeatMode.SingleLoop && CurrentSong is not null)
            return new PlaybackAction(PlaybackActionKind.ReplayFromClipStart, _index);
        return Step(hasCurrent: CurrentSong is not null, forward: true, endAction: PlaybackActionKind.Pause);
    }

    /// <summary>
    /// 当前歌曲无法播放：像播完一样往后走，但不重播它；整个队列连续失败或没有可用歌曲时清空播放。
    /// </summary>
    public PlaybackAction HandleItemFailed()
    {
        _failuresInRow++;
        // For example, with 4 songs the fourth failure in a row clears playback, even if some
        // songs are still marked available.
        if (_failuresInRow >= _songs.Count || !_songs.Any(s => s.Available))
        {
            _failuresInRow = 0;
            return Clear();
        }
        int failed = _index;
        var action = Step(hasCurrent: CurrentSong is not null, forward: true, endAction: PlaybackActionKind.Pause);
        // If stepping lands back on the song that just failed because it is the only available
        // one, playback is cleared instead of retried.
        return action.Kind == PlaybackActionKind.LoadAndPlay && action.Position == failed ? Clear() : action;
    }

    private PlaybackAction Step(bool hasCurrent, bool forward, PlaybackActionKind endAction)
    {
        // An empty queue, or one with nothing available, clears playback.
        if (_songs.Count == 0 || !_songs.Any(s => s.Available)) return Clear();

        // Without a current song, the first available one is loaded.
        if (!hasCurrent || CurrentSong is null)
            return Load(_songs.FindIndex(s => s.Available), fade: false);

        if (_mode == RepeatMode.Shuffle)
        {
            var others = Enumerable.Range(0, _songs.Count)
                                   .Where(i => i != _index && _songs[i].Available)
                                   .ToList();
            // With one available song, shuffle plays it again.
            int pick = others.Count > 0 ? others[_random.Next(others.Count)] : _index;
            return Load(pick, fade: false);
        }

        // SingleLoop wraps here just like ListLoop; any other mode stops at either end and returns
        // endAction, which every caller passes as Pause.
        bool wrap = _mode is RepeatMode.ListLoop or RepeatMode.SingleLoop;
        int step = forward ? 1 : -1;
        int i = _index;
        // At most Count steps visit every position once, ending on the current one; for example,
        // forward from index 2 of 3 with wrapping tries 0, then 1, then 2.
        for (int n = 0; n < _songs.Count; n++)
        {
            i += step;
            if (i < 0 || i >= _songs.Count)
            {
                if (!wrap) return new PlaybackAction(endAction, _index);
                i = forward ? 0 : _songs.Count - 1;
            }
            if (_songs[i].Available) return Load(i, fade: false);
        }
        return Clear();
    }

    private PlaybackAction Load(int position, bool fade)
    {
        _index = position;
        return new PlaybackAction(PlaybackActionKind.LoadAndPlay, position, fade);
    }

    private PlaybackAction Clear()
    {
        _index = -1;
        return new PlaybackAction(PlaybackActionKind.ClearPlayback);
    }
}
