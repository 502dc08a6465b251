/*
 * Provides path helpers that work only on strings in forward-slash form. Normalize is the base
 * step. The parent, file-name, extension and combine helpers all pass through it, so their results
 * follow the same slash, drive-letter and trailing-slash rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace EvteNor.Paths;

/// <summary>
/// 路径规范化/工具方法（平台无关纯字符串逻辑，把反斜杠统一为正斜杠）。
/// </summary>
public static partial class PathOps
{
    /// <summary>
    /// Matches exactly one letter, a colon and an optional single slash across the whole string.
    /// </summary>
    [GeneratedRegex(@"^[A-Za-z]:/?$")]
    private static partial Regex DriveRootRegex();

    /// <summary>
    /// 盘符根（如 "C:" / "C:/"），不可再向上。
    /// </summary>
    public static bool IsDriveRoot(string path)
        => !string.IsNullOrEmpty(path) && DriveRootRegex().IsMatch(path);

    /// <summary>
    /// 规范化路径：空返回 string.Empty；反斜杠 → 正斜杠；盘符转大写；合并连续斜杠；去除尾部斜杠。
    /// </summary>
    public static string Normalize(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return string.Empty;
        }

        // Backslashes are converted first, so the later steps only have to handle '/'. For
        // example, "c:\\Music\\" ends as "C:/Music".
        string result = path.Replace('\\', '/');

        // 盘符转大写（前两个字符）
        if (result.Length >= 2 && char.IsLetter(result[0]) && result[1] == ':')
        {
            char drive = char.ToUpperInvariant(result[0]);
            result = drive + result[1..];
        }

        // 合并相邻斜杠
        var sb = new List<char>(result.Length);
        for (int i = 0; i < result.Length; i++)
        {
            // Repeated slashes collapse to one, so "a//b" becomes "a/b" and a leading "//server"
            // becomes "/server".
            if (result[i] == '/' && i > 0 && sb.Count > 0 && sb[^1] == '/')
            {
                continue; // 跳过连续斜杠
            }
            sb.Add(result[i]);
        }
        result = new string(sb.ToArray());

        // 去除尾部斜杠
        while (result.Length > 1 && result[^1] == '/')
        {
            result = result[..^1];
        }

        return result;
    }

    /// <summary>
    /// 父目录；无父目录（或已在盘符根）返回空串。
    /// </summary>
    public static string GetParent(string path)
    {
        path = Normalize(path);
        // "C:/Music" gives "C:", while "C:", "/a" and "/" all give an empty string.
        int lastSeparator = path.LastIndexOf('/');
        if (lastSeparator < 0)
        {
            return string.Empty;
        }
        return path[..lastSeparator];
    }

    /// <summary>
    /// 文件名（最后一段）。
    /// </summary>
    public static string GetFileName(string path)
    {
        path = Normalize(path);
        int idx = path.LastIndexOf('/');
        return idx >= 0 ? path[(idx + 1)..] : path;
    }

    /// <summary>
    /// 文件名（无扩展名）。
    /// </summary>
    public static string GetFileNameWithoutExtension(string path)
    {
        string name = GetFileName(path);
        int dot = name.LastIndexOf('.');
        // Requiring dot > 0 keeps a name such as ".hidden" whole instead of returning an empty
        // string.
        return dot > 0 ? name[..dot] : name;
    }

    /// <summary>
    /// 扩展名（小写，无点）；无扩展名返回空串。
    /// </summary>
    public static string GetExtension(string path)
    {
        string name = GetFileName(path);
        int dot = name.LastIndexOf('.');
        // A trailing dot, as in "a.", gives an empty string. A leading dot is allowed here, so
        // ".mp3" gives "mp3".
        return dot >= 0 && dot < name.Length - 1 ? name[(dot + 1)..].ToLowerInvariant() : string.Empty;
    }

    /// <summary>
    /// 拼接多段路径。
    /// </summary>
    public static string Combine(params string[] parts)
    {
        // Empty parts are dropped before Path.Combine. A later rooted part still makes
        // Path.Combine discard the parts before it.
        var cleaned = parts.Where(p => !string.IsNullOrEmpty(p)).ToArray();
        if (cleaned.Length == 0)
        {
            return string.Empty;
        }
        return Normalize(Path.Combine(cleaned));
    }
}
