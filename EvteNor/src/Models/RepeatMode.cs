using System;

namespace EvteNor.Models;

/// <summary>
/// 播放模式，数值 0..3。
/// </summary>
public enum RepeatMode
{
    /// <summary>顺序播放。</summary>
    Sequential = 0,
    /// <summary>列表循环：播到末尾从头再来。</summary>
    ListLoop = 1,
    /// <summary>随机播放。</summary>
    Shuffle = 2,
    /// <summary>单曲循环。</summary>
    SingleLoop = 3,
}

/// <summary>
/// RepeatMode 辅助函数。
/// </summary>
public static class RepeatModeExtensions
{
    /// <summary>
    /// 中文显示标签。
    /// </summary>
    public static string GetLabel(this RepeatMode mode) => mode switch
    {
        RepeatMode.Sequential => "顺序播放",
        RepeatMode.ListLoop => "列表循环",
        RepeatMode.Shuffle => "随机播放",
        RepeatMode.SingleLoop => "单曲循环",
        _ => mode.ToString(),
    };

    /// <summary>
    /// 循环切换 顺序 → 列表循环 → 随机播放 → 单曲循环 → 顺序 ...
    /// </summary>
    public static RepeatMode Cycle(this RepeatMode mode)
    {
        // The order of this array, not the numeric values, defines the cycle.
        var values = new[]
        {
            RepeatMode.Sequential,
            RepeatMode.ListLoop,
            RepeatMode.Shuffle,
            RepeatMode.SingleLoop,
        };
        // An undefined value gives -1 here, so Cycle returns Sequential.
        int index = Array.IndexOf(values, mode);
        // Example: SingleLoop is index 3, and (3 + 1) % 4 = 0 gives Sequential.
        return values[(index + 1) % values.Length];
    }
}
