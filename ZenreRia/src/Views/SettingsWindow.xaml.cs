/*
 * Shows the settings as one shared window: Open activates the existing instance or creates one
 * owned by the main window, and the Closed handler clears the static reference. The buttons
 * forward to the library and cloud view models in AppServices. The folder list is a copied
 * snapshot, so it is reloaded after a folder is added.
 */
using System.Diagnostics;
using System.Windows;
using Microsoft.Win32;
using ZenreRia.Helpers;

namespace ZenreRia.Views;

/// <summary>
/// 设置：受管文件夹、本机备份导出 / 导入、检查更新与版本信息。全应用共用一个窗口。
/// </summary>
public partial class SettingsWindow : Window
{
    private static SettingsWindow? _shared;

    public static void Open()
    {
        if (_shared is not null)
        {
            _shared.Activate();
            return;
        }
        _shared = new SettingsWindow { Owner = Application.Current.MainWindow };
        // The reference is cleared only if the window that closed is still the shared one.
        _shared.Closed += (s, _) => { if (_shared == s) _shared = null; };
        _shared.Show();
    }

    private SettingsWindow()
    {
        InitializeComponent();
        VersionText.Text = $"版本 v{AppInfo.VersionName}";
        RefreshFolders();
    }

    private void RefreshFolders() => FolderList.ItemsSource = AppServices.Library.Folders.ToList();

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "选择音乐文件夹" };
        if (dialog.ShowDialog(this) != true) return;
        AppServices.Library.AddFolderAndScan(dialog.FolderName);
        RefreshFolders();
    }

    private void Rescan_Click(object sender, RoutedEventArgs e) => AppServices.Library.Rescan();

    private async void ExportBackup_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            Title = "导出备份",
            Filter = "备份包 (*.zip)|*.zip",
            FileName = $"曲库备份-{DateTime.Now:yyyyMMdd}.zip",
        };
        if (dialog.ShowDialog(this) == true) await AppServices.Cloud.ExportBackupAsync(dialog.FileName);
    }

    private async void ImportBackup_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Title = "导入备份", Filter = "备份包 (*.zip)|*.zip" };
        if (dialog.ShowDialog(this) == true) await AppServices.Cloud.ImportBackupAsync(dialog.FileName);
    }

    private async void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens unless the application's main window is a MainWindow.
        if (Application.Current.MainWindow is not MainWindow main) return;
        // The overlay shows in the main window, which this window would cover.
        Close();
        await main.UpdateOverlay.CheckAsync();
    }

    private void OfficialSite_Click(object sender, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo(AppInfo.OfficialSiteUrl) { UseShellExecute = true });
}
