/*
 * Holds the figures and data for syncing one playlist. An estimate carries song, unreadable,
 * upload and cloud counts plus byte totals, and a plan extends it with the document to push and
 * the files to upload.
 */
using System;
using System.Collections.Generic;

namespace EvteNor.Cloud;

/// <summary>
/// 同步一张歌单前的统计。
/// </summary>
public class PlaylistSyncEstimate
{
    public Guid PlaylistId { get; set; }
    public string Name { get; set; } = string.Empty;
    public int SongCount { get; set; }
    public int UnreadableCount { get; set; }
    public int UploadCount { get; set; }
    public int CloudCount { get; set; }
    public long TotalBytes { get; set; }
    public long UploadBytes { get; set; }
}

/// <summary>
/// 同步计划：要推送的文档、全部可读歌曲与其中云端还没有的歌曲。
/// </summary>
public sealed class PlaylistSyncPlan : PlaylistSyncEstimate
{
    public CloudLibraryDocument Document { get; set; } = new();
    public List<PlaylistSyncUpload> Uploads { get; set; } = new();
    public List<PlaylistSyncUpload> PendingUploads { get; set; } = new();
}

/// <summary>
/// 一首待上传的歌曲文件。
/// </summary>
public sealed class PlaylistSyncUpload
{
    public CloudSong Song { get; set; } = new();
    public string FilePath { get; set; } = string.Empty;
    public long Size { get; set; }
    /// <summary>
    /// A missing hash or extension reads as an empty string rather than null.
    /// </summary>
    public string Sha256 => Song.FileSha256 ?? string.Empty;
    public string Ext => Song.FileExt ?? string.Empty;
    /// <summary>
    /// Falls back to Title when DisplayTitle is empty.
    /// </summary>
    public string Title => string.IsNullOrEmpty(Song.DisplayTitle) ? Song.Title : Song.DisplayTitle;
}
