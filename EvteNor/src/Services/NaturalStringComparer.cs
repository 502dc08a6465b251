using System;
using System.Collections.Generic;

namespace EvteNor.Services;

/// <summary>
/// 自然排序：数字段按数值比较，"track 2" 排在 "track 10" 之前；文字段不区分大小写。
/// </summary>
public sealed class NaturalStringComparer : IComparer<string>
{
    public static NaturalStringComparer Instance { get; } = new();

    public int Compare(string? x, string? y)
    {
        if (ReferenceEquals(x, y)) return 0;
        if (x is null) return -1;
        if (y is null) return 1;

        int i = 0, j = 0;
        while (i < x.Length && j < y.Length)
        {
            if (char.IsDigit(x[i]) && char.IsDigit(y[j]))
            {
                int si = i, sj = j;
                while (i < x.Length && char.IsDigit(x[i])) i++;
                while (j < y.Length && char.IsDigit(y[j])) j++;
                // Leading zeros are ignored; a longer run of significant digits is the larger number.
                var a = x.AsSpan(si, i - si).TrimStart('0');
                var b = y.AsSpan(sj, j - sj).TrimStart('0');
                if (a.Length != b.Length) return a.Length.CompareTo(b.Length);
                int digits = a.SequenceCompareTo(b);
                if (digits != 0) return digits;
            }
            else
            {
                int c = char.ToUpperInvariant(x[i]).CompareTo(char.ToUpperInvariant(y[j]));
                if (c != 0) return c;
                i++;
                j++;
            }
        }

        if (i < x.Length || j < y.Length) return (x.Length - i).CompareTo(y.Length - j);
        // Equal under these rules ("a01" and "a1", "A" and "a"): fall back to ordinal for a stable order.
        return string.CompareOrdinal(x, y);
    }
}
