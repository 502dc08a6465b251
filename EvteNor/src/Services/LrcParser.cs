/*
 * Turns LRC text into time-sorted lines and picks the line to highlight at a playback position.
 * Each time tag on a row yields its own entry, sharing the row's tag-free text, and untimed text
 * rows get time -1. Entries are numbered after sorting, and ActiveLineIndex relies on that order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace EvteNor.Services;

/// <summary>
/// 一行歌词及其开始时间（毫秒）。<see cref="Index"/> 是按时间排序后的序号。
/// </summary>
public sealed record LrcLine(int Index, int TimeMs, string Text);

/// <summary>
/// LRC 歌词解析：[mm:ss.xx]歌词，一行可带多个时间标签。
/// 只解析时间戳与文本，丢弃 [ti:][ar:] 等元数据标签。
/// </summary>
public static partial class LrcParser
{
    [GeneratedRegex(@"\[(\d{1,3}):(\d{1,2})(?:[.:](\d{1,3}))?\]")]
    private static partial Regex TimeTagRegex();

    /// <returns>按时间排序的歌词行；无时间戳的纯文本行时间为 -1</returns>
    public static List<LrcLine> Parse(string content)
    {
        var tagRegex = TimeTagRegex();
        var lines = new List<(int time, string text)>();

        var rows = content.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        for (int i = 0; i < rows.Length; i++)
        {
            var row = rows[i];
            var matches = tagRegex.Matches(row);
            if (matches.Count == 0)
            {
                // 纯文本行（无时间戳）时间记为 -1
                var plain = row.Trim();
                // Metadata rows like "[ti:...]" match no time tag and start with "[", so they are
                // dropped.
                if (plain.Length > 0 && !plain.StartsWith('[')) lines.Add((-1, plain));
                continue;
            }

            var text = row;
            // Tags are removed from last to first so the earlier match indices stay valid.
            for (int m = matches.Count - 1; m >= 0; m--)
                text = text.Remove(matches[m].Index, matches[m].Length);
            text = text.Trim();

            foreach (Match match in matches)
            {
                int min = int.Parse(match.Groups[1].Value);
                int sec = int.Parse(match.Groups[2].Value);
                int ms = 0;
                if (match.Groups[3].Success)
                {
                    var frac = match.Groups[3].Value;
                    // The fraction is scaled by its digit count: "[01:02.45]" gives 60000 + 2000 +
                    // 450 = 62450 ms, while ".5" means 500 ms.
                    ms = frac.Length switch
                    {
                        1 => int.Parse(frac) * 100,
                        2 => int.Parse(frac) * 10,
                        _ => int.Parse(frac.Length > 3 ? frac[..3] : frac),
                    };
                }
                lines.Add((min * 60000 + sec * 1000 + ms, text));
            }
        }

        // LINQ OrderBy is stable, so untimed -1 lines come first in file order and equal times
        // keep their row order.
        return lines.OrderBy(l => l.time)
                    .Select((l, index) => new LrcLine(index, l.time, l.text))
                    .ToList();
    }

    /// <summary>根据当前播放进度（毫秒）计算高亮行索引：最后一个 time ≤ positionMs 的行。</summary>
    public static int ActiveLineIndex(IReadOnlyList<LrcLine> lines, int positionMs)
    {
        int active = -1;
        foreach (var l in lines)
        {
            if (l.TimeMs < 0) continue;
            // Example: for times -1, 0, 5000 and 9000 at position 6000, the result is index 2; a
            // position before the first timed line yields -1.
            if (l.TimeMs > positionMs) break;
            active = l.Index;
        }
        return active;
    }
}
