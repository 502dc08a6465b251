/*
 * Keeps a maximized window inside the current monitor's work area by answering WM_GETMINMAXINFO.
 * Apply attaches a message hook once the window has a handle, and the hook rewrites the maximized
 * position and size in place.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ZenreRia.Helpers;

internal static class WindowChromeFix
{
    private const int WM_GETMINMAXINFO = 0x0024;
    private const uint MONITOR_DEFAULTTONEAREST = 2;
    private const int EdgeInset = 1;

    [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr hwnd, uint dwFlags);
    [DllImport("user32.dll", CharSet = CharSet.Auto)] private static extern bool GetMonitorInfo(IntPtr hMonitor, ref MONITORINFO lpmi);

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int x; public int y; }

    [StructLayout(LayoutKind.Sequential)]
    private struct RECT { public int left, top, right, bottom; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFO { public int cbSize; public RECT rcMonitor; public RECT rcWork; public int dwFlags; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MINMAXINFO
    {
        public POINT ptReserved, ptMaxSize, ptMaxPosition, ptMinTrackSize, ptMaxTrackSize;
    }

    public static void Apply(Window window)
    {
        window.SourceInitialized += (_, _) =>
        {
            var hwnd = new WindowInteropHelper(window).Handle;
            // The hook needs an HWND, which exists only from SourceInitialized onward.
            HwndSource.FromHwnd(hwnd)?.AddHook(WndProc);
        };
    }

    private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg != WM_GETMINMAXINFO) return IntPtr.Zero;
        ClampToWorkArea(hwnd, lParam);
        // Marked handled so WPF does not pass the message on after the struct is rewritten.
        handled = true;
        return IntPtr.Zero;
    }

    private static void ClampToWorkArea(IntPtr hwnd, IntPtr lParam)
    {
        var mmi = Marshal.PtrToStructure<MINMAXINFO>(lParam);
        var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        if (monitor == IntPtr.Zero) return;
        // cbSize must be set before the call, since the API uses it to know the struct size.
        var monitorInfo = new MONITORINFO { cbSize = Marshal.SizeOf<MONITORINFO>() };
        if (!GetMonitorInfo(monitor, ref monitorInfo)) return;
        var work = monitorInfo.rcWork;
        var origin = monitorInfo.rcMonitor;
        // Example: a 1920×1080 monitor at 0,0 with a 40 px taskbar at the bottom has work area
        // 0,0–1920,1040, giving position 0,0 and maximum size 1919×1039 after the one-pixel inset.
        mmi.ptMaxPosition.x = work.left - origin.left;
        mmi.ptMaxPosition.y = work.top - origin.top;
        mmi.ptMaxSize.x = work.right - work.left - EdgeInset;
        mmi.ptMaxSize.y = work.bottom - work.top - EdgeInset;
        mmi.ptMaxTrackSize.x = work.right - work.left - EdgeInset;
        mmi.ptMaxTrackSize.y = work.bottom - work.top - EdgeInset;
        Marshal.StructureToPtr(mmi, lParam, true);
    }
}
