/*
 * Holds the player state that is saved to and restored from JSON: repeat mode, volume, managed
 * folders, the last playlist and song, and the position. The two identifiers are stored only as
 * strings, and typed Guid properties read and write through them.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EvteNor.Models;

/// <summary>
/// 播放状态（以 JSON 持久化）。
/// </summary>
public sealed class PlaybackState
{
    /// <summary>播放模式，取值 0..3，对应 <see cref="Models.RepeatMode"/>。</summary>
    [JsonPropertyName("repeatMode")]
    public int RepeatMode { get; set; } = (int)Models.RepeatMode.ListLoop;

    [JsonPropertyName("volume")]
    public double Volume { get; set; } = 1.0;

    /// <summary>
    /// 受管文件夹路径（绝对）。
    /// </summary>
    [JsonPropertyName("folders")]
    public List<string> Folders { get; set; } = new();

    /// <summary>
    /// Omitted from JSON when null, so an unset selection leaves no key.
    /// </summary>
    [JsonPropertyName("lastPlaylistIDString")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LastPlaylistIDString { get; set; }

    [JsonPropertyName("lastSongIDString")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? LastSongIDString { get; set; }

    /// <summary>
    /// JsonIgnore keeps this typed view out of JSON, so only the string form is persisted.
    /// </summary>
    [JsonIgnore]
    public Guid? LastPlaylistID
    {
        // Null, empty or malformed text reads as null instead of throwing, so a damaged saved id
        // means no last selection.
        get => Guid.TryParse(LastPlaylistIDString, out var id) ? id : null;
        set => LastPlaylistIDString = value?.ToString();
    }

    [JsonIgnore]
    public Guid? LastSongID
    {
        get => Guid.TryParse(LastSongIDString, out var id) ? id : null;
        set => LastSongIDString = value?.ToString();
    }

    /// <summary>
    /// The position is in milliseconds.
    /// </summary>
    [JsonPropertyName("positionMs")]
    public int PositionMs { get; set; }

    /// <summary>
    /// 启动时默认的播放状态。
    /// </summary>
    public static PlaybackState Default => new()
    {
        RepeatMode = (int)Models.RepeatMode.ListLoop,
        Volume = 1.0,
        Folders = [],
        PositionMs = 0,
    };
}
