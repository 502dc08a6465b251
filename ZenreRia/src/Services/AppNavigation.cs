/*
 * Holds one nullable delegate per destination, which pages assign. Each Raise method calls its
 * delegate when it is set and otherwise shows a coming-soon toast naming the feature. Song-based
 * entries pass the song through; the parameterless ones just open a page.
 */
using System.Windows;
using EvteNor.Models;

namespace ZenreRia.Services;

/// <summary>全局导航：由各页面注册入口，未注册时提示即将上线。</summary>
public static class AppNavigation
{
    /// <summary>
    /// Assigning one of these replaces any earlier handler, and setting it back to null restores
    /// the fallback toast.
    /// </summary>
    public static Action<Song>? Clip;               // 片段 / 剪辑
    public static Action<Song>? ConvertSong;        // 格式转换
    public static Action<Song>? AddToPlaylist;      // 加入播放列表
    public static Action? Settings;
    public static Action? Space;                    // 我的空间
    public static Action? Store;                    // 知予商店
    public static Action? Account;                  // 账号钱包
    public static Action? Ai;                       // AI 工具箱
    public static Action? Converter;                // 格式转换页

    public static void RaiseClip(Song song)
    {
        if (Clip is not null)
        {
            Clip(song);
            return;
        }

        // For example, with Clip unassigned, RaiseClip shows the toast "片段 / 波形 即将上线".
        Fallback("片段 / 波形");
    }

    public static void RaiseConvert(Song song)
    {
        if (ConvertSong is not null)
        {
            ConvertSong(song);
            return;
        }

        // Uses the same fallback label as RaiseConverter, so both unregistered conversion entries
        // show the same toast.
        Fallback("格式转换");
    }

    public static void RaiseAddToPlaylist(Song song)
    {
        if (AddToPlaylist is not null)
        {
            AddToPlaylist(song);
            return;
        }

        Fallback("加入播放列表");
    }

    public static void RaiseSettings()
    {
        if (Settings is not null)
        {
            Settings();
            return;
        }

        Fallback("设置");
    }

    public static void RaiseConverter()
    {
        if (Converter is not null)
        {
            Converter();
            return;
        }

        Fallback("格式转换");
    }

    public static void RaiseSpace()
    {
        if (Space is not null)
        {
            Space();
            return;
        }

        Fallback("云空间");
    }

    public static void RaiseStore()
    {
        if (Store is not null)
        {
            Store();
            return;
        }

        Fallback("知予商店");
    }

    public static void RaiseAccount()
    {
        if (Account is not null)
        {
            Account();
            return;
        }

        Fallback("账号中心");
    }

    public static void RaiseAi()
    {
        if (Ai is not null)
        {
            Ai();
            return;
        }

        Fallback("AI 工具箱");
    }

    /// <summary>
    /// Any exception from the toast service is swallowed, so an unregistered entry never throws
    /// into the caller.
    /// </summary>
    private static void Fallback(string feature)
    {
        try
        {
            Helpers.AppServices.Dialog.Toast($"{feature} 即将上线");
        }
        catch
        {
        }
    }
}
