/*
 * Builds the app's shared services once from the main window and exposes them as static
 * properties; all stay null until Initialize runs, except Settings, which loads itself on first
 * read. Initialize builds each object after the ones it takes and maps navigation callbacks to
 * window openers. Shutdown saves library state and releases audio, but only after a completed
 * Initialize.
 */
using System;
using System.Linq;
using System.Windows;
using ZenreRia.Services;
using ZenreRia.ViewModels;
using ZenreRia.Views;

namespace ZenreRia.Helpers;

public static class AppServices
{
    public static AudioPlaybackService Audio { get; private set; } = null!;
    public static PlayerViewModel Player { get; private set; } = null!;
    public static LibraryViewModel Library { get; private set; } = null!;
    public static CloudClient CloudClient { get; private set; } = null!;
    public static CloudViewModel Cloud { get; private set; } = null!;
    public static PromoBannerViewModel Promo { get; private set; } = null!;
    public static UpdateService Updater { get; private set; } = null!;
    public static AppSettings Settings
    {
        get => _settings ??= AppSettings.Load();
        private set => _settings = value;
    }
    private static AppSettings? _settings;
    public static DialogService Dialog { get; private set; } = null!;
    public static bool Initialized { get; private set; }

    public static void Initialize(Window mainWindow)
    {
        // A second call returns without rebuilding anything, so existing view models and their
        // state survive.
        if (Initialized) return;
        Settings ??= AppSettings.Load();
        Audio = new AudioPlaybackService();
        Player = new PlayerViewModel(Audio);
        Library = new LibraryViewModel(Player);
        CloudClient = new CloudClient(Settings.CloudBaseUrl);
        Updater = new UpdateService(Settings.CloudBaseUrl);
        // The window is captured in a closure and passed as a function, not as a value.
        Dialog = new DialogService(() => mainWindow);
        Cloud = new CloudViewModel(CloudClient, Library, Dialog);
        Promo = new PromoBannerViewModel(CloudClient);
        // Library startup and the two loads start here; the promo load and the feature-gate check
        // are not awaited, and the check's task is discarded.
        Library.Startup();
        Promo.LoadAsync();
        _ = FeatureGateService.Shared.AccessAsync("player.converter");
        RegisterNavigation();
        // Set last: if any constructor above throws, the flag stays false and a later call starts
        // over.
        Initialized = true;
    }

    private static void RegisterNavigation()
    {
        AppNavigation.Clip = song => ClipEditorWindow.ShowFor(song);
        AppNavigation.ConvertSong = _ => ConverterWindow.Open();
        AppNavigation.Converter = () => ConverterWindow.Open();
        AppNavigation.Settings = () => SettingsWindow.Open();
        AppNavigation.Space = () => SpaceWindow.Open();
        AppNavigation.Store = () => StoreWindow.Open();
        AppNavigation.Account = () => AccountWindow.Open();
        AppNavigation.Ai = () => Views.Ai.AiToolboxWindow.Open("music");
        AppNavigation.AddToPlaylist = ShowAddToPlaylist;
    }

    /// <summary>
    /// Shows a modal list of the library's playlists, each item tagged with its Guid, and adds the
    /// song only when the dialog returns true with an item selected; a double-click sets
    /// DialogResult, which closes the dialog as a confirm.
    /// </summary>
    private static void ShowAddToPlaylist(EvteNor.Models.Song song)
    {
        var list = new System.Windows.Controls.ListBox
        {
            Style = (Style)Application.Current.Resources["DarkListBox"],
            ItemContainerStyle = (Style)Application.Current.Resources["DarkListBoxItem"],
            MinWidth = 300,
            MaxHeight = 320
        };
        foreach (var playlist in Library.Playlists)
            list.Items.Add(new System.Windows.Controls.ListBoxItem { Content = playlist.Name, Tag = playlist.Id });
        var dialog = new DialogWindow();
        dialog.SetTitle("加入播放列表");
        dialog.SetBody(list);
        dialog.ConfigureButtons("加入", true);
        list.MouseDoubleClick += (_, _) => dialog.DialogResult = true;
        if (dialog.ShowDialog() == true && list.SelectedItem is System.Windows.Controls.ListBoxItem { Tag: Guid id })
        {
            Library.AddSongToPlaylist(song.Id, id);
            // The name is looked up after adding, so a playlist that is not found just gives null
            // in the toast text.
            var name = Library.Playlists.FirstOrDefault(pl => pl.Id == id)?.Name;
            Dialog.Toast($"已加入「{name}」");
        }
    }

    public static void Shutdown()
    {
        if (!Initialized) return;
        // Each step has its own catch so a failed save still lets audio be disposed.
        try { Library.SaveState(); } catch { }
        try { Audio.Dispose(); } catch { }
    }
}
