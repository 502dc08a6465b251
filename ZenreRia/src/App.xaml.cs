/*
 * WPF application class that opens the main window at startup and runs AppServices.Shutdown on
 * exit before the base handler. It also offers a static error log that other code, such as
 * AppSettings, writes to.
 */
using System.Windows;
using ZenreRia.Helpers;
using ZenreRia.Views;

namespace ZenreRia;

/// <summary>
/// 程序入口：打开主窗口，退出时保存状态并释放音频。
/// </summary>
public partial class App : Application
{
    private static readonly object LogGate = new();

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        AppServices.Shutdown();
        base.OnExit(e);
    }

    /// <summary>追加一行到 DataDirectory 下的 app.log；写日志失败不影响调用方。</summary>
    public static void Log(string area, Exception exception)
    {
        try
        {
            // The lock keeps appends from different threads from interleaving, and any failure is
            // swallowed.
            lock (LogGate)
            {
                File.AppendAllText(Path.Combine(AppInfo.DataDirectory, "app.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{area}] {exception}{Environment.NewLine}");
            }
        }
        catch
        {
        }
    }
}
