/*
 * Defines the plain data shapes of a library document as stored in the cloud or a backup zip,
 * serialized through SolratraJson so property names become camelCase. Songs and playlists refer to
 * each other by UUID text, and timestamps are kept as text. CloudLibraryMerger reads these into
 * the local models, while BackupPackage writes and reads the whole document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using EvteNor.Models;

namespace EvteNor.Cloud;

/// <summary>
/// 云端 / 备份包中的曲库文档。时间字段为 ISO-8601 UTC 文本。
/// </summary>
public sealed class CloudLibraryDocument
{
    public string Format { get; set; } = "solratra-library";
    public int FormatVersion { get; set; } = 1;
    public string ExportedAt { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public List<CloudSong> Songs { get; set; } = new();
    public List<CloudPlaylist> Playlists { get; set; } = new();
    public PlaybackState? PlaybackState { get; set; }

    /// <summary>
    /// The timestamp is current UTC time to whole seconds, with a literal T and a trailing Z;
    /// invariant culture keeps the output the same whatever the machine's locale.
    /// </summary>
    public static CloudLibraryDocument Empty(string platform) => new()
    {
        ExportedAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
        Platform = platform,
    };
}

/// <summary>
/// 云端歌曲；Uuid 即本机 <see cref="Song.Id"/>，PlayStartMs / PlayEndMs 为 -1 表示未设置。
/// </summary>
public sealed class CloudSong
{
    public string Uuid { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string DisplayTitle { get; set; } = string.Empty;
    public string Artist { get; set; } = string.Empty;
    public string Album { get; set; } = string.Empty;
    public int DurationMs { get; set; }
    /// <summary>
    /// When this is null or empty the merger cannot link the song to a fetched file, so a song
    /// missing locally is not added.
    /// </summary>
    public string? FileSha256 { get; set; }
    public string? FileExt { get; set; }
    public long? FileSize { get; set; }
    public string? LyricsSha256 { get; set; }
    /// <summary>
    /// The merger turns any negative value into a null clip bound, so the default -1 leaves the
    /// bound unset.
    /// </summary>
    public int PlayStartMs { get; set; } = -1;
    public int PlayEndMs { get; set; } = -1;
    public string CreatedAt { get; set; } = string.Empty;
    public string UpdatedAt { get; set; } = string.Empty;
    /// <summary><see cref="SongHealthExtensions.RawValue"/> 的文本。</summary>
    public string Health { get; set; } = "unknown";
}

public sealed class CloudPlaylist
{
    public string Uuid { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int SortType { get; set; }
    /// <summary>
    /// Song UUIDs in playlist order; the merger drops those that match no known song.
    /// </summary>
    public List<string> SongUuids { get; set; } = new();
    public string CreatedAt { get; set; } = string.Empty;
    public string UpdatedAt { get; set; } = string.Empty;
    /// <summary>
    /// The merger processes playlists in ascending order of this value, which sets the order new
    /// ones are appended in.
    /// </summary>
    public int OrderIndex { get; set; }
    public CloudBgStyle? BgStyle { get; set; }
}

public sealed class CloudBgStyle
{
    public string Color { get; set; } = "#1B2C6B";
    public string? Color2 { get; set; }
    public double Opacity { get; set; } = 1.0;
    public bool Gradient { get; set; }
}
