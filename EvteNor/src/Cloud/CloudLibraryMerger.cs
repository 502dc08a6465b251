/*
 * Merges a cloud or backup document into the local library. Songs found by UUID get the document's
 * metadata, and document songs whose file was fetched locally are added. Playlists named by the
 * document are then created or overwritten. Songs must be merged first, because playlist
 * membership is filtered against the id map built there. Local song and playlist objects are
 * updated in place, while the returned lists are fresh copies with new items appended. Each
 * touched song's Available flag is recomputed through the injected IFileSystem.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EvteNor.Abstractions;
using EvteNor.Models;
using EvteNor.Paths;

namespace EvteNor.Cloud;

/// <summary>
/// 把云端 / 备份文档合并进本机曲库，返回新列表；文档没提到的本机歌曲与歌单保持不变。
/// </summary>
public sealed class CloudLibraryMerger
{
    private readonly IFileSystem _fs;

    public CloudLibraryMerger(IFileSystem fs) => _fs = fs;

    /// <param name="shaToLocalPath">已取回到本机的文件：sha256 → 本机路径。</param>
    public (List<Song>, List<Playlist>) Merge(
        List<Song> localSongs, List<Playlist> localPlaylists,
        CloudLibraryDocument document, Dictionary<string, string> shaToLocalPath)
    {
        var songs = localSongs.ToList();
        var byId = new Dictionary<Guid, Song>();
        // TryAdd keeps the first song when local ids repeat.
        foreach (var song in songs) byId.TryAdd(song.Id, song);

        foreach (var cloud in document.Songs)
        {
            // Entries whose Uuid is not a GUID are ignored.
            if (!Guid.TryParse(cloud.Uuid, out var id)) continue;
            // Only a non-empty hash that has a retrieved file yields a path; otherwise fetched
            // stays null.
            string? fetched = cloud.FileSha256 is { Length: > 0 } sha && shaToLocalPath.TryGetValue(sha, out var p) ? p : null;

            if (byId.TryGetValue(id, out var local))
            {
                Apply(local, cloud);
                // A local file that still exists wins over the fetched copy; the fetched path is
                // used only to replace a missing one.
                if (fetched is not null && !_fs.FileExists(local.FilePath))
                {
                    local.FilePath = PathOps.Normalize(fetched);
                }
                local.Available = _fs.FileExists(local.FilePath);
            }
            else if (fetched is not null)
            {
                // A document song unknown locally is added only when its file was fetched; without
                // a file it is skipped.
                var song = new Song
                {
                    Id = id,
                    FilePath = PathOps.Normalize(fetched),
                    DateAdded = ParseTime(cloud.CreatedAt),
                };
                Apply(song, cloud);
                song.Available = _fs.FileExists(song.FilePath);
                songs.Add(song);
                // Registering the new id lets later playlists reference it, and a repeated Uuid in
                // the document then updates this song instead of adding a second.
                byId[id] = song;
            }
        }

        var playlists = localPlaylists.ToList();
        // Ascending OrderIndex decides the order in which new playlists are appended.
        foreach (var cloud in document.Playlists.OrderBy(p => p.OrderIndex))
        {
            if (!Guid.TryParse(cloud.Uuid, out var id)) continue;
            var playlist = playlists.FirstOrDefault(p => p.Id == id);
            if (playlist is null)
            {
                playlist = new Playlist { Id = id, CreatedAt = ParseTime(cloud.CreatedAt) };
                playlists.Add(playlist);
            }
            // Name, sort type, style and membership are replaced outright, so the document
            // overrides local edits to any playlist it names.
            playlist.Name = cloud.Name;
            playlist.SortType = cloud.SortType;
            playlist.BgStyle = cloud.BgStyle is { } bg
                ? new PlaylistBgStyle { Color = bg.Color, Color2 = bg.Color2, Opacity = bg.Opacity, Gradient = bg.Gradient }
                : null;
            // Ids missing from the merged song map are dropped, and kept ids are rewritten in
            // Guid's standard lowercase hyphenated text.
            playlist.SongIDStrings = cloud.SongUuids
                .Select(u => Guid.TryParse(u, out var songId) ? songId : Guid.Empty)
                .Where(byId.ContainsKey)
                .Select(g => g.ToString())
                .ToList();
        }

        return (songs, playlists);
    }

    private static void Apply(Song song, CloudSong cloud)
    {
        song.Title = cloud.Title;
        song.DisplayTitle = cloud.DisplayTitle;
        song.Artist = cloud.Artist;
        song.Album = cloud.Album;
        song.DurationMs = cloud.DurationMs;
        // A negative cloud value clears the clip bound; for example, -1 becomes null.
        song.PlayStartMs = cloud.PlayStartMs < 0 ? null : cloud.PlayStartMs;
        song.PlayEndMs = cloud.PlayEndMs < 0 ? null : cloud.PlayEndMs;
        song.Health = SongHealthExtensions.Parse(cloud.Health);
    }

    /// <summary>
    /// Text without an offset is read as UTC, and unparseable text falls back to the current time.
    /// </summary>
    private static DateTime ParseTime(string text)
        => DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
               DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value)
            ? value.UtcDateTime
            : DateTime.UtcNow;
}
