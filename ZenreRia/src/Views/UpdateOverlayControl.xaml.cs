/*
 * Runs an update overlay through three steps: check, download and install. CheckAsync asks the
 * updater for an outcome and fills the panel. Only an Available outcome stores _info and shows the
 * download button, and with silentIfLatest set the overlay is made visible only in that case.
 * Download_Click fetches the installer with progress reporting and a cancellation source that
 * Cancel_Click can trigger; the saved file path then allows Install_Click to launch the installer
 * through the shell. Buttons are shown and hidden at each step so that only the action valid for
 * the current state is offered.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ZenreRia.Helpers;
using ZenreRia.Services;

namespace ZenreRia.Views;

public partial class UpdateOverlayControl : UserControl
{
    /// <summary>
    /// _info is set by an Available result and required by Download_Click; _downloadedFile is reset
    /// whenever a new version is found.
    /// </summary>
    private UpdateChannelInfo? _info;
    private string? _downloadedFile;
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Prevents overlapping checks; it is reset in finally, even on failure.
    /// </summary>
    private bool _checking;

    public UpdateOverlayControl() => InitializeComponent();

    /// <summary>显示面板并检查更新（窗口加载完成后调用）。</summary>
    public async Task CheckAsync(bool silentIfLatest = false)
    {
        if (_checking) return;
        // If the services are not ready, the method returns without showing anything.
        if (!AppServices.Initialized) return;

        // In silent mode the current visibility is left unchanged.
        if (!silentIfLatest) Visibility = Visibility.Visible;
        _checking = true;
        // Every section is hidden before the result arrives, so content from a previous check is
        // never shown.
        UpdateInfoPanel.Visibility = Visibility.Collapsed;
        ProgressPanel.Visibility = Visibility.Collapsed;
        DownloadBtn.Visibility = Visibility.Collapsed;
        InstallBtn.Visibility = Visibility.Collapsed;
        CancelBtn.Visibility = Visibility.Collapsed;
        StatusText.Text = "正在检查更新…";

        try
        {
            var result = await AppServices.Updater.CheckAsync();
            switch (result.Outcome)
            {
                case UpdateOutcome.Available:
                    _info = result.Info!;
                    _downloadedFile = null;
                    NewVersionText.Text = $"发现新版本 v{_info.VersionName}";
                    // Empty parts are dropped. A SizeText of "35 MB" with an empty PublishDate and
                    // ForceUpdate false gives just "35 MB".
                    MetaText.Text = string.Join(" · ", new[]
                    {
                        _info.SizeText, _info.PublishDate,
                        _info.ForceUpdate ? "强制更新" : null
                    }.Where(s => !string.IsNullOrEmpty(s)));
                    // An empty changelog shows a placeholder; otherwise each line gets a bullet
                    // prefix.
                    ChangelogText.Text = _info.Changelog.Count == 0
                        ? "（无版本说明）"
                        : string.Join("\n", _info.Changelog.Select(l => "· " + l));
                    UpdateInfoPanel.Visibility = Visibility.Visible;
                    StatusText.Text = "下载后可立即重启安装。";
                    DownloadBtn.Visibility = Visibility.Visible;
                    // Makes the overlay visible even in silent mode, since an update was found.
                    Visibility = Visibility.Visible;
                    break;

                case UpdateOutcome.Latest:
                    // The updater's message is used when present, with the current version
                    // appended in both cases.
                    StatusText.Text = string.IsNullOrEmpty(result.Message)
                        ? $"当前已是最新版本（v{AppInfo.VersionName}）"
                        : $"{result.Message}（v{AppInfo.VersionName}）";
                    break;

                case UpdateOutcome.NoChannel:
                    StatusText.Text = result.Message ?? "Windows 更新通道尚未发布";
                    break;

                // Covers every other outcome with the updater's message or a generic failure text.
                default:
                    StatusText.Text = result.Message ?? "检查更新失败";
                    break;
            }
        }
        catch (Exception ex)
        {
            // Exceptions from the updater are shown as status text, not raised.
            StatusText.Text = "检查更新失败：" + ex.Message;
        }
        finally
        {
            _checking = false;
        }
    }

    private async void Download_Click(object sender, RoutedEventArgs e)
    {
        if (_info is null) return;
        DownloadBtn.Visibility = Visibility.Collapsed;
        CancelBtn.Visibility = Visibility.Visible;
        ProgressPanel.Visibility = Visibility.Visible;
        StatusText.Text = "正在下载安装包…";

        _cts = new CancellationTokenSource();
        // Created on the UI thread, the Progress instance reports through the captured context, so
        // its handler can set controls. A value of 0.425 shows as "42.5%".
        var progress = new Progress<double>(value =>
        {
            ProgressBar.Value = value;
            ProgressText.Text = (value * 100).ToString("0.#") + "%";
        });

        try
        {
            _downloadedFile = await AppServices.Updater.DownloadAsync(_info, progress, _cts.Token);
            StatusText.Text = "下载完成，点击「重启并安装」。";
            InstallBtn.Visibility = Visibility.Visible;
            CancelBtn.Visibility = Visibility.Collapsed;
            // Set explicitly because the last progress report may have been below 100%.
            ProgressText.Text = "100%";
        }
        catch (OperationCanceledException)
        {
            StatusText.Text = "已取消下载。";
            ProgressPanel.Visibility = Visibility.Collapsed;
            DownloadBtn.Visibility = Visibility.Visible;
            CancelBtn.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // On failure the progress panel stays visible with its last value, and the download
            // button is offered again.
            StatusText.Text = "下载失败：" + ex.Message;
            DownloadBtn.Visibility = Visibility.Visible;
            CancelBtn.Visibility = Visibility.Collapsed;
        }
    }

    private void Install_Click(object sender, RoutedEventArgs e)
    {
        // The file is checked again because it may have been removed between the download and this
        // click.
        if (string.IsNullOrEmpty(_downloadedFile) || !File.Exists(_downloadedFile))
        {
            StatusText.Text = "安装包已失效，请重新下载。";
            return;
        }
        try
        {
            // UseShellExecute lets the shell open the downloaded file the same way as a
            // double-click.
            Process.Start(new ProcessStartInfo
            {
                FileName = _downloadedFile,
                UseShellExecute = true
            });
            StatusText.Text = "安装程序已启动，安装完成后应用将自动重启。";
            InstallBtn.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            StatusText.Text = "启动安装程序失败：" + ex.Message;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        // Only signals the token; the OperationCanceledException branch in Download_Click restores
        // the buttons. Before any download has started, it does nothing.
        _cts?.Cancel();
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Only hides the overlay; the stored state remains, and the next CheckAsync resets the
        // panels.
        Visibility = Visibility.Collapsed;
    }
}
