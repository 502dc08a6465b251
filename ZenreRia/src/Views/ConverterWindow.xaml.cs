/*
 * Shared window that converts a user-picked list of audio files into one format in an output
 * folder. Start_Click walks the list and runs Convert for each file on the thread pool. It records
 * each outcome in a history list, newest first, then saves the history as JSON and imports the
 * successful outputs into the library. The history is loaded once per window and kept in _history.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using WpfKeyEventArgs = System.Windows.Input.KeyEventArgs;
using ZenreRia.ViewModels;

namespace ZenreRia.Views;

/// <summary>
/// One conversion history record; properties absent from stored JSON stay empty strings, not null.
/// </summary>
internal sealed class ConverterHistoryEntry
{
    public string Name { get; set; } = string.Empty;
    public string Time { get; set; } = string.Empty;
    public bool Ok { get; set; }
    public string Path { get; set; } = string.Empty;
    public string Error { get; set; } = string.Empty;
}

/// <summary>
/// 格式转换：把选中的音频转成 MP3、AAC（.m4a）或 WAV 存到指定文件夹，结果加入曲库并记入转换记录。
/// 全应用共用一个窗口；功能开关关闭时不打开。
/// </summary>
public partial class ConverterWindow : Window
{
    private const string HistoryFile = "converter-history.json";
    private const int HistoryLimit = 100;
    private static ConverterWindow? _shared;

    private readonly List<string> _files = new();
    private List<ConverterHistoryEntry> _history;

    public static async void Open()
    {
        if (_shared is not null)
        {
            _shared.Activate();
            return;
        }
        // The feature check runs before any window exists. A disabled or member-only feature shows
        // a message and opens nothing.
        if (!await Services.FeatureGateService.Shared.AccessAsync("player.converter"))
        {
            await Helpers.AppServices.Dialog.ShowMessageAsync("格式转换", "格式转换功能暂未开放");
            return;
        }
        _shared = new ConverterWindow { Owner = Application.Current.MainWindow };
        _shared.Closed += (s, _) => { if (_shared == s) _shared = null; };
        _shared.Show();
    }

    private ConverterWindow()
    {
        InitializeComponent();
        OutputBox.Text = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
        _history = LoadHistory();
        HistoryList.ItemsSource = _history;
    }

    private static string HistoryPath => Path.Combine(Helpers.AppInfo.DataDirectory, HistoryFile);

    private static List<ConverterHistoryEntry> LoadHistory()
    {
        try
        {
            // A missing file, or one containing JSON null, gives an empty list. Malformed JSON is
            // caught; other I/O errors are not.
            return File.Exists(HistoryPath)
                ? JsonSerializer.Deserialize<List<ConverterHistoryEntry>>(File.ReadAllText(HistoryPath)) ?? new()
                : new();
        }
        catch (JsonException)
        {
            return new();
        }
    }

    private void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择音频文件",
            Multiselect = true,
            Filter = "音频文件|*.mp3;*.m4a;*.aac;*.flac;*.wav;*.wma;*.aif;*.aiff|所有文件|*.*",
        };
        if (dialog.ShowDialog(this) != true) return;
        foreach (var file in dialog.FileNames)
            if (!_files.Contains(file)) _files.Add(file);
        // The list shows file names only and is rebuilt from _files on every add.
        FileList.ItemsSource = _files.Select(Path.GetFileName).ToList();
    }

    private void ClearFiles_Click(object sender, RoutedEventArgs e)
    {
        _files.Clear();
        FileList.ItemsSource = null;
    }

    private void FormatBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // WAV is uncompressed, so it has no bitrate.
        if (BitrateBox is not null) BitrateBox.IsEnabled = FormatBox.SelectedIndex != 2;
    }

    private void ChooseFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "选择输出文件夹" };
        if (dialog.ShowDialog(this) == true) OutputBox.Text = dialog.FolderName;
    }

    private async void Start_Click(object sender, RoutedEventArgs e)
    {
        var folder = OutputBox.Text.Trim();
        if (_files.Count == 0 || folder.Length == 0)
        {
            StatusText.Text = "请先添加文件并选择输出文件夹";
            return;
        }
        var format = FormatBox.SelectedIndex;
        // The selected item's Tag holds kilobits per second: Tag "192" gives 192000. The value is
        // read even when WAV leaves the box disabled.
        var bitrate = int.Parse((string)((ComboBoxItem)BitrateBox.SelectedItem).Tag) * 1000;
        // The loop works on a copy, so files added or cleared during a run do not affect it.
        var files = _files.ToList();
        var converted = new List<string>();
        StartButton.IsEnabled = false;
        Progress.Value = 0;
        for (var i = 0; i < files.Count; i++)
        {
            var input = files[i];
            StatusText.Text = $"正在转换 {i + 1}/{files.Count}：{Path.GetFileName(input)}";
            var entry = new ConverterHistoryEntry { Name = Path.GetFileName(input), Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm") };
            try
            {
                // Each conversion runs off the UI thread. The await returns to the UI thread, so
                // status and progress update between files.
                entry.Path = await Task.Run(() => Convert(input, folder, format, bitrate));
                entry.Ok = true;
                converted.Add(entry.Path);
            }
            catch (Exception ex)
            {
                entry.Error = ex.Message;
            }
            // Inserting at 0 keeps the newest entry first. Trimming at HistoryLimit after the loop
            // therefore drops the oldest entries.
            _history.Insert(0, entry);
            Progress.Value = (i + 1d) / files.Count;
        }
        if (_history.Count > HistoryLimit) _history.RemoveRange(HistoryLimit, _history.Count - HistoryLimit);
        File.WriteAllText(HistoryPath, JsonSerializer.Serialize(_history));
        // The history is a plain List with no change notifications, so the view is refreshed by
        // hand.
        HistoryList.Items.Refresh();
        // Only successful outputs are imported; failed files leave nothing to add.
        Helpers.AppServices.Library.EnsureImported(converted);
        Helpers.AppServices.Library.RefreshViews();
        StatusText.Text = $"完成：成功 {converted.Count} 个，失败 {files.Count - converted.Count} 个";
        StartButton.IsEnabled = true;
    }

    /// <returns>输出文件路径。</returns>
    private static string Convert(string input, string folder, int format, int bitrate)
    {
        var ext = format switch { 0 => ".mp3", 1 => ".m4a", _ => ".wav" };
        Directory.CreateDirectory(folder);
        var baseName = Path.GetFileNameWithoutExtension(input);
        var output = Path.Combine(folder, baseName + ext);
        // Picks a free name. If song.mp3 exists it tries song (1).mp3, then song (2).mp3, and so
        // on.
        for (var n = 1; File.Exists(output); n++) output = Path.Combine(folder, $"{baseName} ({n}){ext}");

        // The input is decoded through Media Foundation. The reader is disposed whether Convert
        // returns or throws.
        using var reader = new NAudio.Wave.MediaFoundationReader(input);
        // Format 0 encodes MP3 and 1 encodes AAC at the given bitrate. Any other value writes
        // uncompressed WAV and ignores the bitrate.
        switch (format)
        {
            case 0:
                NAudio.Wave.MediaFoundationEncoder.EncodeToMp3(reader, output, bitrate);
                break;
            case 1:
                NAudio.Wave.MediaFoundationEncoder.EncodeToAac(reader, output, bitrate);
                break;
            default:
                NAudio.Wave.WaveFileWriter.CreateWaveFile(output, reader);
                break;
        }
        return output;
    }

    private void Window_KeyDown(object sender, WpfKeyEventArgs e)
    {
        if (e.Key == System.Windows.Input.Key.Escape) Close();
    }
}
