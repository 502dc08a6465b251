/*
 * Describes one library song as stored in JSON, including metadata, health status, a display title
 * and an optional play clip in milliseconds. GetPlaybackWindow turns the clip and a file length in
 * seconds into a validated window. HasTrimmedPlayback, PlayableDurationMs and
 * NormalizePlaybackClip all call it with DurationMs converted to seconds, so they share its rules
 * for trimming.
 */
using System;
using System.Text.Json.Serialization;

namespace EvteNor.Models;

/// <summary>
/// 单首歌曲。
/// </summary>
public sealed class Song
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>
    /// 文件路径。
    /// </summary>
    [JsonPropertyName("filePath")]
    public string FilePath { get; set; } = string.Empty;

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;

    [JsonPropertyName("artist")]
    public string Artist { get; set; } = string.Empty;

    [JsonPropertyName("album")]
    public string Album { get; set; } = string.Empty;

    [JsonPropertyName("durationMs")]
    public int DurationMs { get; set; }

    [JsonPropertyName("dateAdded")]
    public DateTime DateAdded { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("available")]
    public bool Available { get; set; } = true;

    [JsonPropertyName("lyricsPath")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LyricsPath { get; set; }

    [JsonPropertyName("playStartMs")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? PlayStartMs { get; set; }

    [JsonPropertyName("playEndMs")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? PlayEndMs { get; set; }

    /// <summary>
    /// 健康状态：未知、正常、丢失或损坏。
    /// JSON 中以小写字符串存储。
    /// </summary>
    [JsonPropertyName("health")]
    [JsonConverter(typeof(SongHealthJsonConverter))]
    public SongHealth Health { get; set; } = SongHealth.Unknown;

    /// <summary>
    /// 用户自定义的显示标题。
    /// </summary>
    [JsonPropertyName("displayTitle")]
    public string DisplayTitle { get; set; } = string.Empty;

    /// <summary>
    /// 健康状态徽标文本（丢失/损坏），其余状态为 null。
    /// </summary>
    [JsonIgnore]
    public string? HealthBadgeLabel => Health.BadgeLabel();

    /// <summary>
    /// 是否为问题状态 (<see cref="SongHealthExtensions.IsProblem"/>)。
    /// </summary>
    [JsonIgnore]
    public bool HasHealthProblem => Health.IsProblem();

    /// <summary>
    /// 状态未知且文件不可用时标记为丢失。
    /// </summary>
    public void NormalizeHealthFromAvailability()
    {
        // Only an Unknown status is changed, so an existing Ok status stays even when the file is
        // unavailable.
        if (Health == SongHealth.Unknown && !Available)
        {
            Health = SongHealth.Missing;
        }
    }

    /// <summary>
    /// 显示用标题：优先 <see cref="DisplayTitle"/>，为空时为 <see cref="Title"/>。
    /// </summary>
    [JsonIgnore]
    public string ShownTitle => string.IsNullOrEmpty(DisplayTitle) ? Title : DisplayTitle;

    /// <summary>
    /// 显示标题是否生效（非空且与主标题不同）。
    /// </summary>
    [JsonIgnore]
    public bool HasRemark =>
        !string.IsNullOrEmpty(DisplayTitle) && DisplayTitle != Title;

    /// <summary>
    /// 计算播放窗口（秒）；未设置或裁剪无效时返回完整文件窗口。
    /// </summary>
    public PlaybackWindow GetPlaybackWindow(double fileDuration)
    {
        // A non-finite, zero or negative file length becomes 0, which means the length is unknown
        // below.
        double fd = double.IsFinite(fileDuration) && fileDuration > 0 ? fileDuration : 0;
        // Negative offsets count as 0. A missing end falls back to the whole file.
        double ps = Math.Max(0, PlayStartMs ?? 0) / 1000.0;
        double pe = PlayEndMs.HasValue ? Math.Max(0, PlayEndMs.Value) / 1000.0 : fd;
        // The start is clamped into the file only when the length is known. For example, a start
        // of 250000 ms on a 200 s file becomes 200 s.
        double start = fd > 0 ? Math.Min(Math.Max(0, ps), fd) : Math.Max(0, ps);
        double end = Math.Max(0, pe);
        if (fd > 0)
        {
            end = Math.Min(end, fd);
        }
        // A window counts as trimmed only if the length is known and at least 1 s, the kept span
        // is at least 1 s, and more than 50 ms is cut from either end. With a 200 s file and a
        // start of 10000 ms, the window is 10 to 200 s and is trimmed. A start of 0 and an end of
        // 200020 ms clamp to 0 to 200 s, which is not trimmed.
        if (fd >= 1.0 && end - start >= 1.0 && (start > 0.05 || fd - end > 0.05))
        {
            return new PlaybackWindow(start, end, true);
        }
        // Otherwise the whole file is used. When the length is unknown, the end is the stored end
        // in seconds, or 0.
        return new PlaybackWindow(0, fd > 0 ? fd : Math.Max(end, 0), false);
    }

    /// <summary>
    /// 是否设置了有效的裁剪区间。
    /// </summary>
    [JsonIgnore]
    public bool HasTrimmedPlayback => GetPlaybackWindow(DurationMs / 1000.0).IsTrimmed;

    /// <summary>
    /// 可播放时长（毫秒）：裁剪时为区间长度，否则为 <see cref="DurationMs"/>。
    /// </summary>
    [JsonIgnore]
    public int PlayableDurationMs
    {
        get
        {
            var window = GetPlaybackWindow(DurationMs / 1000.0);
            if (window.IsTrimmed)
            {
                // The window length is rounded to whole milliseconds. A 10 to 200 s window gives
                // 190000.
                return Math.Max(0, (int)Math.Round(window.Length * 1000.0));
            }
            return DurationMs;
        }
    }
    /// <summary>
    /// Rewrites the stored clip into the clamped window, or clears it when no trim applies. For
    /// example, a start of 10000 ms and an end of 250000 ms on a 200000 ms song become 10000 and
    /// 200000.
    /// </summary>
    public void NormalizePlaybackClip()
    {
        // Without a known duration the clip cannot be checked, so any stored offsets are dropped.
        if (DurationMs <= 0)
        {
            PlayStartMs = null;
            PlayEndMs = null;
            return;
        }
        var window = GetPlaybackWindow(DurationMs / 1000.0);
        if (window.IsTrimmed)
        {
            PlayStartMs = (int)Math.Round(window.Start * 1000.0);
            PlayEndMs = (int)Math.Round(window.End * 1000.0);
        }
        else
        {
            PlayStartMs = null;
            PlayEndMs = null;
        }
    }
}
