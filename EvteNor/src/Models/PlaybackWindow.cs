/*
 * Describes the played span of a song in seconds.
 */
using System;

namespace EvteNor.Models;

/// <summary>
/// 歌曲实际播放窗口（单位：秒）。
/// </summary>
public readonly record struct PlaybackWindow(double Start, double End, bool IsTrimmed)
{
    public double Length => Math.Max(0, End - Start);
}
