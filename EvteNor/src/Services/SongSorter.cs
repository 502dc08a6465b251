/*
 * Produces a new sorted song list for a playlist view. The title, artist and date-added sort types
 * use fixed orderings, and any other value follows the playlist's stored id order. The input list
 * itself is never reordered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvteNor.Models;

namespace EvteNor.Services;

/// <summary>
/// 曲目排序规则。
/// </summary>
public static class SongSorter
{
    /// <summary>按显示标题自然排序（"2" 在 "10" 之前）。</summary>
    public static List<Song> Natural(IEnumerable<Song> songs)
        => songs.OrderBy(s => s.ShownTitle, NaturalStringComparer.Instance).ToList();

    /// <summary>
    /// 按歌单排序方式排列；<see cref="PlaylistSortType.Default"/> 与未知取值按 order（歌单顺序）排列，
    /// 同一 ID 出现几次就排几次，不在 order 中的歌放在末尾。
    /// </summary>
    public static List<Song> ApplySort(List<Song> songs, int sortType, List<Guid> order)
    {
        switch (sortType)
        {
            case PlaylistSortType.Title:
                return Natural(songs);
            case PlaylistSortType.Artist:
                return songs.OrderBy(s => s.Artist, NaturalStringComparer.Instance)
                            .ThenBy(s => s.ShownTitle, NaturalStringComparer.Instance)
                            .ToList();
            case PlaylistSortType.DateAdded:
                // Newest additions come first.
                return songs.OrderByDescending(s => s.DateAdded).ToList();
        }

        // Each id keeps a queue of its song objects, so an id listed twice in order takes
        // successive instances.
        var byId = new Dictionary<Guid, Queue<Song>>();
        foreach (var song in songs)
        {
            if (!byId.TryGetValue(song.Id, out var queue)) byId[song.Id] = queue = new Queue<Song>();
            queue.Enqueue(song);
        }

        var result = new List<Song>(songs.Count);
        // For example, order [X,Y,X] with songs [X1,Y1,X2,Z1] yields X1, Y1, X2, then Z1 from the
        // trailing pass; an id in order with no songs left is skipped.
        foreach (var id in order)
        {
            if (byId.TryGetValue(id, out var queue) && queue.Count > 0) result.Add(queue.Dequeue());
        }
        // Songs the order does not name keep their given order at the end.
        foreach (var song in songs)
        {
            // Peek with reference equality appends each leftover instance exactly once, in its
            // input position.
            if (byId.TryGetValue(song.Id, out var queue) && queue.Count > 0 && ReferenceEquals(queue.Peek(), song))
                result.Add(queue.Dequeue());
        }
        return result;
    }
}
