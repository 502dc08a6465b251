/*
 * Shows a song health report as a modal window, with missing and broken songs in separate groups.
 * Each row has links to relocate the file (missing songs only), open its folder, or remove it.
 * Render rebuilds every row from the report's two lists, so Remove edits those lists and
 * re-renders. Export, remove-all and recheck all work on the same kept report object.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using EvteNor.Models;
using ZenreRia.Helpers;
using ZenreRia.ViewModels;

namespace ZenreRia.Views;

/// <summary>
/// 文件健康报告：分「丢失 / 损坏」两组，每项可重新定位 / 打开文件夹 / 移除；
/// 可导出问题清单到剪贴板；可「移除全部失效项并关闭」。
/// </summary>
public partial class HealthReportWindow : Window
{
    private readonly SongHealthReport _report;

    public static void ShowReport(SongHealthReport report)
    {
        // When there is no running application, Owner stays null and the dialog opens unowned.
        new HealthReportWindow(report) { Owner = Application.Current?.MainWindow }.ShowDialog();
    }

    public HealthReportWindow(SongHealthReport report)
    {
        _report = report;
        InitializeComponent();
        WindowChromeFix.Apply(this);
        // Render uses controls named in the XAML, so it can only run after InitializeComponent.
        Render();
    }

    private void Render()
    {
        SummaryText.Text = _report.SummaryText;
        // With zero problems, the all-good message shows and the export and remove-all buttons are
        // disabled, so neither can act on an empty report.
        bool hasAny = _report.ProblemCount > 0;
        AllGoodText.Visibility = hasAny ? Visibility.Collapsed : Visibility.Visible;
        ExportButton.IsEnabled = hasAny;
        RemoveAllButton.IsEnabled = hasAny;

        MissingTitle.Text = $"丢失（{_report.Missing.Count}）";
        BrokenTitle.Text = $"损坏（{_report.Broken.Count}）";

        MissingGroup.Visibility = _report.Missing.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        BrokenGroup.Visibility = _report.Broken.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Clearing first lets Render run more than once, as Remove does, without duplicating rows.
        MissingItems.Children.Clear();
        foreach (var s in _report.Missing) MissingItems.Children.Add(BuildRow(s, showRelocate: true));
        BrokenItems.Children.Clear();
        foreach (var s in _report.Broken) BrokenItems.Children.Add(BuildRow(s, showRelocate: false));
    }

    private FrameworkElement BuildRow(Song song, bool showRelocate)
    {
        // The star column gives the title all the remaining width, so a long title is trimmed with
        // an ellipsis while the auto-sized link column keeps its full width. The tooltip shows the
        // full path.
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var title = new TextBlock
        {
            Text = song.ShownTitle,
            Foreground = (Brush)FindResource("PrimaryTextBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            VerticalAlignment = VerticalAlignment.Center,
            ToolTip = song.FilePath
        };
        Grid.SetColumn(title, 0);
        grid.Children.Add(title);

        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        if (showRelocate)
            panel.Children.Add(LinkButton("重新定位", () => Relocate(song)));
        panel.Children.Add(LinkButton("打开文件夹", () => Reveal(song)));
        panel.Children.Add(LinkButton("移除", () => Remove(song)));
        Grid.SetColumn(panel, 1);
        grid.Children.Add(panel);
        return grid;
    }

    private Button LinkButton(string text, Action onClick)
    {
        var b = new Button
        {
            Content = text,
            Style = (Style)FindResource("GhostButton"),
            Padding = new Thickness(6, 2, 6, 2),
            Margin = new Thickness(4, 0, 0, 0),
            Foreground = (Brush)FindResource("SecondaryTextBrush")
        };
        b.Click += (_, _) => onClick();
        return b;
    }

    private void Relocate(Song song)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "重新定位文件",
            Filter = "音频文件 (*.*)|*.*"
        };
        // The result is true only when a file was picked. Cancelling leaves the song unchanged.
        if (dialog.ShowDialog(this) != true) return;

        // A false result from RelocateSong is reported as the chosen file already belonging to
        // another song in the library.
        StatusText.Text = AppServices.Library.RelocateSong(song.Id, dialog.FileName)
            ? $"已重新定位「{song.ShownTitle}」"
            : "该文件已被曲库中的另一首歌使用";
    }

    private static void Reveal(Song song)
    {
        if (!File.Exists(song.FilePath)) return; // 丢失项无文件可定位
        try
        {
            // The /select switch opens the containing folder with the file highlighted. The full
            // path is quoted so that spaces in it survive.
            Process.Start(new ProcessStartInfo("explorer.exe",
                $"/select,\"{Path.GetFullPath(song.FilePath)}\"") { UseShellExecute = true });
        }
        catch { }
    }

    private void Remove(Song song)
    {
        AppServices.Library.RemoveFromCurrentListOrLibrary(song.Id);
        StatusText.Text = $"已移除「{song.ShownTitle}」";
        // Removing from both lists means no check is needed for which group the row came from.
        // Render then redraws the counts and rows from the updated lists.
        _report.Missing.Remove(song);
        _report.Broken.Remove(song);
        Render();
    }

    private void Export_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(_report.ToProblemList());
            StatusText.Text = "问题清单已复制到剪贴板";
        }
        catch
        {
            StatusText.Text = "复制失败";
        }
    }

    private void RemoveAll_Click(object sender, RoutedEventArgs e)
    {
        // Missing ids come first, then broken ones. The count shown is the combined total; for
        // example, 3 missing and 2 broken gives 5.
        var ids = _report.Missing.Select(s => s.Id).Concat(_report.Broken.Select(s => s.Id)).ToList();
        AppServices.Library.BatchRemoveRecords(ids);
        StatusText.Text = $"已移除全部失效项（{ids.Count} 首）";
        Close();
    }

    private void Recheck_Click(object sender, RoutedEventArgs e)
    {
        // The ids are read before Close so that the new check covers the same songs as this
        // report.
        var ids = _report.AllIds;
        Close();
        AppServices.Library.CheckHealth(ids);
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
