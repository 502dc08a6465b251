/*
 * Rearranges a playlist's stored id strings in place, either moving one song next to another or
 * lifting a selection out as a block and reinserting it. Entries are matched by parsing each
 * string as a GUID, so text that fails to parse never matches a move.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvteNor.Models;

namespace EvteNor.Services;

/// <summary>
/// 批量移动的目标位置。
/// </summary>
public enum BatchMoveTarget
{
    /// <summary>移到最前。</summary>
    Top,
    /// <summary>移到最后。</summary>
    Bottom,
    /// <summary>移到其余歌曲中的指定序号之前。</summary>
    Index,
}

/// <summary>
/// 歌单内的手动排序（改写 <see cref="Playlist.SongIDStrings"/>）。返回 false 表示没有变化。
/// </summary>
public static class PlaylistReorder
{
    /// <summary>把 source 移到 target 之前（after=false）或之后（after=true）。</summary>
    public static bool Move(Playlist playlist, Guid source, Guid target, bool after)
    {
        var list = playlist.SongIDStrings;
        int from = IndexOf(list, source);
        // Moving a song onto itself, or naming an id not in the list, changes nothing.
        if (from < 0 || IndexOf(list, target) < 0 || source == target) return false;

        var before = list.ToList();
        var entry = list[from];
        list.RemoveAt(from);
        // The target is looked up again after removal because later indices shift down by one; for
        // [A,B,C,D], moving A after C leaves [B,C,D], finds C at 1, inserts at 2 and gives
        // [B,C,A,D].
        int to = IndexOf(list, target);
        list.Insert(after ? to + 1 : to, entry);
        // Moving A before B when it is already there gives an identical list, so the method
        // returns false.
        return !before.SequenceEqual(list);
    }

    /// <summary>把选中的歌作为一整块移动，块内保持原有先后顺序。</summary>
    public static bool MoveRange(Playlist playlist, IReadOnlyList<Guid> ids, BatchMoveTarget target, int index)
    {
        var list = playlist.SongIDStrings;
        var selected = new HashSet<Guid>(ids);
        // Every entry whose id is selected joins the block, including repeats of the same id.
        var block = list.Where(s => IsSelected(s, selected)).ToList();
        if (block.Count == 0) return false;

        var rest = list.Where(s => !IsSelected(s, selected)).ToList();
        // Index counts positions among the unselected songs and is clamped to their range; for
        // [A,B,C,D] with B and D at index 1, rest is [A,C] and the result is [A,B,D,C].
        int at = target switch
        {
            BatchMoveTarget.Top => 0,
            BatchMoveTarget.Bottom => rest.Count,
            _ => Math.Clamp(index, 0, rest.Count),
        };
        rest.InsertRange(at, block);
        if (rest.SequenceEqual(list)) return false;

        list.Clear();
        list.AddRange(rest);
        return true;
    }

    private static bool IsSelected(string entry, HashSet<Guid> selected)
        => Guid.TryParse(entry, out var id) && selected.Contains(id);

    private static int IndexOf(List<string> list, Guid id)
        => list.FindIndex(s => Guid.TryParse(s, out var parsed) && parsed == id);
}
