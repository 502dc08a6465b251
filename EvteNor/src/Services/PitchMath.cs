/*
 * Converts a transposition in semitones, clamped to ±12, into a playback pitch factor and into
 * display text.
 */
using System;

namespace EvteNor.Services;

/// <summary>
/// 移调（半音）换算，范围 ±12。
/// </summary>
public static class PitchMath
{
    public const int MaxSemitones = 12;

    public static int Clamp(int semitones) => Math.Clamp(semitones, -MaxSemitones, MaxSemitones);

    /// <summary>音高倍率：2^(n/12)，+12 为 2.0。</summary>
    public static double Factor(int semitones) => Math.Pow(2, Clamp(semitones) / 12.0);

    public static string Display(int semitones)
    {
        var n = Clamp(semitones);
        // The +0;-0 format always shows a sign, so 5 gives "+5 半音" and -3 gives "-3 半音";
        // out-of-range input such as 20 shows as +12.
        return n == 0 ? "原调" : $"{n:+0;-0} 半音";
    }

    /// <summary>列表徽标：原调为空串。</summary>
    public static string Badge(int semitones)
    {
        var n = Clamp(semitones);
        return n == 0 ? string.Empty : $"{n:+0;-0}";
    }
}
