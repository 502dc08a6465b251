/*
 * Three small Windows helpers. WindowWorkArea shrinks a window to the desktop work area.
 * RecycleBinHelper deletes a file through the shell so that it lands in the Recycle Bin.
 * ShortcutService is a process-wide throttle that lets one track action through per 300 ms.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;

namespace ZenreRia.Helpers;

public static class WindowWorkArea
{
    /// <summary>窗口不超出当前工作区（任务栏之外的区域）。</summary>
    public static void Fit(Window window)
    {
        // Only Width and Height are clamped. Left and Top stay as they are.
        var area = SystemParameters.WorkArea;
        if (window.Width > area.Width) window.Width = area.Width;
        if (window.Height > area.Height) window.Height = area.Height;
    }
}

public static class RecycleBinHelper
{
    private const uint FO_DELETE = 3;
    private const ushort FOF_SILENT = 0x0004;
    private const ushort FOF_NOCONFIRMATION = 0x0010;
    private const ushort FOF_ALLOWUNDO = 0x0040;
    private const ushort FOF_NOERRORUI = 0x0400;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct SHFILEOPSTRUCT
    {
        public IntPtr hwnd;
        public uint wFunc;
        public string pFrom;
        public string? pTo;
        public ushort fFlags;
        public int fAnyOperationsAborted;
        public IntPtr hNameMappings;
        public string? lpszProgressTitle;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHFileOperation(ref SHFILEOPSTRUCT operation);

    /// <summary>把文件移到回收站；失败时抛出异常。</summary>
    public static void SendToRecycleBin(string path)
    {
        // No hwnd is set. FOF_ALLOWUNDO sends the delete to the Recycle Bin instead of removing
        // the file. The other flags suppress confirmation, progress and error dialogs, so failures
        // surface only through the two checks below.
        var operation = new SHFILEOPSTRUCT
        {
            wFunc = FO_DELETE,
            // The list of paths ends with two NUL characters.
            pFrom = Path.GetFullPath(path) + "\0\0",
            fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI,
        };
        var result = SHFileOperation(ref operation);
        if (result != 0) throw new Win32Exception(result, $"无法移到回收站：{path}");
        if (operation.fAnyOperationsAborted != 0) throw new IOException($"已取消移到回收站：{path}");
    }
}

/// <summary>
/// 媒体键与快捷键共用的切歌闸门：短时间内的第二次切歌动作被忽略。
/// </summary>
public static class ShortcutService
{
    private const long MinIntervalMs = 300;
    private static readonly object Gate = new();
    /// <summary>
    /// Starts at half of long.MinValue so the first call always passes. With this value, now minus
    /// it is about 4.6e18 and cannot overflow. A rejected call leaves the timestamp alone, so it
    /// never extends the wait.
    /// </summary>
    private static long _lastActionAt = long.MinValue / 2;

    public static bool TryBeginTrackAction()
    {
        lock (Gate)
        {
            var now = Environment.TickCount64;
            if (now - _lastActionAt < MinIntervalMs) return false;
            _lastActionAt = now;
            return true;
        }
    }
}
