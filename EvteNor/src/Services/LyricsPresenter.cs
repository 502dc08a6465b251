/*
 * Drives the on-screen lyric list. Load wraps each parsed line in a bindable item. Each Tick takes
 * the playback position, asks LrcParser for the current line index, and moves the IsActive
 * highlight from the old item to the new one. The item collection and the raw line list must stay
 * in step, which is why Load goes through Clear first.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace EvteNor.Services;

/// <summary>
/// 歌词列表中的一行；<see cref="IsActive"/> 变化时通知界面高亮。
/// </summary>
public sealed class LyricsLineItem : INotifyPropertyChanged
{
    private bool _isActive;

    public LyricsLineItem(LrcLine line) => Line = line;

    public LrcLine Line { get; }

    public string Text => Line.Text;

    public bool IsActive
    {
        get => _isActive;
        set
        {
            // Raising the event only on a real change avoids redundant highlight refreshes.
            if (_isActive == value) return;
            _isActive = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsActive)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>
/// 跟随播放进度的歌词：按文件内秒数计算当前行并标记高亮。
/// </summary>
public sealed class LyricsPresenter
{
    /// <summary>
    /// Kept for the LrcParser lookup; Load stores the caller's list itself, not a copy.
    /// </summary>
    private List<LrcLine> _lines = new();

    public ObservableCollection<LyricsLineItem> Lines { get; } = new();

    public bool HasLyrics => Lines.Count > 0;

    /// <summary>当前高亮行，无则为 -1。</summary>
    public int ActiveIndex { get; private set; } = -1;

    public void Clear()
    {
        _lines = new List<LrcLine>();
        Lines.Clear();
        ActiveIndex = -1;
    }

    public void Load(List<LrcLine> lines)
    {
        Clear();
        _lines = lines;
        foreach (var line in lines) Lines.Add(new LyricsLineItem(line));
    }

    /// <returns>当前行发生变化时为 true。</returns>
    public bool Tick(double fileSeconds)
    {
        // Seconds are truncated to whole milliseconds; for example, 12.3456 s gives 12345 ms.
        var index = LrcParser.ActiveLineIndex(_lines, (int)(fileSeconds * 1000));
        if (index == ActiveIndex) return false;
        // The range checks let an index of -1, or one outside the items, pass without touching any
        // item.
        if (ActiveIndex >= 0 && ActiveIndex < Lines.Count) Lines[ActiveIndex].IsActive = false;
        ActiveIndex = index;
        if (index >= 0 && index < Lines.Count) Lines[index].IsActive = true;
        return true;
    }
}
