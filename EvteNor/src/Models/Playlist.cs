/*
 * Stores a playlist whose songs are kept in order as GUID strings. Membership checks, adding and
 * removal compare that text case-insensitively, while SongIDs parses it into Guids.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EvteNor.Models;

/// <summary>
/// 播放列表，歌曲以 GUID 字符串引用。
/// </summary>
public sealed class Playlist
{
    [JsonPropertyName("id")]
    public Guid Id { get; set; } = Guid.NewGuid();

    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;

    /// <summary>
    /// The list order is the playlist order. Entries are not validated on load, so any unparseable
    /// string stays here and is skipped by SongIDs.
    /// </summary>
    [JsonPropertyName("songIDStrings")]
    public List<string> SongIDStrings { get; set; } = new();

    [JsonPropertyName("createdAt")]
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    [JsonPropertyName("sortType")]
    public int SortType { get; set; }

    /// <summary>
    /// 歌单背景样式。
    /// </summary>
    [JsonPropertyName("bgStyle")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PlaylistBgStyle? BgStyle { get; set; }

    [JsonIgnore]
    public IEnumerable<Guid> SongIDs
    {
        get
        {
            // Enumerated lazily, so each pass re-reads the current list.
            foreach (string songId in SongIDStrings)
            {
                if (Guid.TryParse(songId, out var guid))
                {
                    yield return guid;
                }
            }
        }
    }

    /// <summary>
    /// 播放列表内是否包含指定歌曲。
    /// </summary>
    public bool Contains(Guid songId)
    {
        // Guid.ToString gives the lowercase hyphenated form. Entries in another Guid format, such
        // as braced ones, parse in SongIDs but do not match this text.
        string key = songId.ToString();
        foreach (string songIdString in SongIDStrings)
        {
            if (string.Equals(songIdString, key, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 追加歌曲至歌单尾部（不重复）。
    /// </summary>
    public void AddSong(Guid songId)
    {
        // This check keeps each song at most once, regardless of letter case.
        if (Contains(songId))
        {
            return;
        }

        SongIDStrings.Add(songId.ToString());
    }

    /// <summary>
    /// 从播放列表中移除歌曲（不影响文件）。
    /// </summary>
    public void RemoveSong(Guid songId)
    {
        string key = songId.ToString();
        // RemoveAll drops every matching entry, including duplicates. An id that is absent leaves
        // the list unchanged.
        SongIDStrings.RemoveAll(s => string.Equals(s, key, StringComparison.OrdinalIgnoreCase));
    }
}
