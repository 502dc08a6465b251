/*
 * Derives folder views from song file paths alone: the parent folder of each song's normalized
 * path is the only input. CommonRoot finds the deepest folder shared by all songs. Contents lists
 * one folder's direct songs and its immediate subfolders, each with a recursive song count.
 * SongsUnder gathers every song below a folder. The subfolder tests use the folder path plus "/"
 * as a prefix, and results are sorted with the natural string comparer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvteNor.Abstractions;
using EvteNor.Models;
using EvteNor.Paths;

namespace EvteNor.Services;

/// <summary>
/// 文件夹树的计算。
/// 只读、无状态，方法全是 static pure。
/// </summary>
public static class FolderTree
{
    /// <summary>曲目所在的父文件夹。</summary>
    public static string? ParentOf(string path)
        => PathOps.GetParent(PathOps.Normalize(path));

    /// <summary>
    /// 所有曲目父文件夹按路径段计算的最长公共前缀。
    /// 结果为空、"/" 或裸盘符时返回 null。
    /// </summary>
    public static string? CommonRoot(IEnumerable<string> paths)
    {
        var folders = paths.Where(p => !string.IsNullOrEmpty(p))
                           .Select(p => ParentOf(p))
                           .Where(p => !string.IsNullOrEmpty(p) && p != "/" && !PathOps.IsDriveRoot(p))
                           .ToList();
        if (folders.Count == 0) return null;

        // Example: parents "/a/b" and "/a/c" split into ["", "a", "b"] and ["", "a", "c"]; the
        // loop keeps "" and "a", which join back to "/a".
        var parts = folders.Select(p => p!.Split('/')).ToList();
        var minLength = parts.Min(s => s.Length);
        if (minLength <= 0) return null;

        var common = new List<string>();
        for (int i = 0; i < minLength; i++)
        {
            var segment = parts[0][i];
            if (parts.Any(s => s[i] != segment)) break;
            common.Add(segment);
        }

        var root = string.Join("/", common);
        // Parents "/a" and "/b" share only the leading empty segment, which joins to "", so no
        // root exists.
        if (string.IsNullOrEmpty(root) || root == "/" || PathOps.IsDriveRoot(root)) return null;
        return root;
    }

    /// <summary>
    /// 一级文件夹树下指定文件夹的内容，供「按文件夹浏览」模式展示：
    /// 直属该文件夹的曲目、以及其下一级文件夹（带曲目数）。
    ///
    /// 按 FilePath 切父路径判定 —— 不依赖 song.Folders 的写入顺序。
    /// </summary>
    public static (List<FolderInfo> Folders, List<Song> Songs) Contents(
        IReadOnlyList<Song> songs, string folder)
    {
        folder = PathOps.Normalize(folder);
        // The trailing "/" keeps "/music2" from counting as inside "/music".
        var prefix = folder + "/";

        // Only songs whose parent equals the folder exactly count as its direct tracks.
        var tracks = songs.Where(s => ParentOf(s.FilePath) == folder)
                          .OrderBy(s => s.ShownTitle, NaturalStringComparer.Instance)
                          .ToList();

        var subPaths = new HashSet<string>(StringComparer.Ordinal);
        foreach (var song in songs)
        {
            var parent = ParentOf(song.FilePath)!;
            if (parent == folder || !parent.StartsWith(prefix, StringComparison.Ordinal)) continue;

            // Only the first segment below the folder is kept, so with folder "/m" a song in
            // "/m/a/b" adds subfolder "/m/a".
            var rel = parent[prefix.Length..];
            var firstSeg = rel.Split('/', 2)[0];
            if (!string.IsNullOrEmpty(firstSeg)) subPaths.Add(prefix + firstSeg);
        }

        var subs = subPaths
            .Select(path =>
            {
                var dirPrefix = path + "/";
                // Counts every song at or below the subfolder, not just its direct tracks.
                var count = songs.Count(s =>
                {
                    var parent = ParentOf(s.FilePath);
                    return parent == path || parent!.StartsWith(dirPrefix, StringComparison.Ordinal);
                });
                return new FolderInfo(path, PathOps.GetFileName(path), count);
            })
            .OrderBy(f => f.Name, NaturalStringComparer.Instance)
            .ToList();

        return (subs, tracks);
    }

    /// <summary>
    /// 某文件夹「递归下」的全部曲目（自然排序）。
    /// 以文件夹路径加 "/" 为前缀识别子孙曲目。
    /// </summary>
    public static List<Song> SongsUnder(string folder, IReadOnlyList<Song> songs)
    {
        folder = PathOps.Normalize(folder);
        var prefix = folder + "/";
        return songs.Where(s =>
            {
                var parent = ParentOf(s.FilePath);
                return parent == folder || parent!.StartsWith(prefix, StringComparison.Ordinal);
            })
            .OrderBy(s => s.ShownTitle, NaturalStringComparer.Instance)
            .ToList();
    }
}
