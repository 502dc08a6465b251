/*
 * Connects the library, player and cloud view models, all reached through AppServices, to the
 * sidebar, track area, status strip and player bar. The constructor subscribes to their change
 * events, and the lists are rebuilt in code rather than bound: RefreshSongs fills the folder and
 * song lists and then calls RefreshPlaylists, which rebuilds the playlist rows and ends with
 * RefreshHeader. A 200 ms timer polls the player to move the seek slider and the time labels. One
 * shared song context menu acts on the song captured when it opened. Drag and drop uses two
 * private formats carrying Guid ids, one for playlists and one for songs, and file drops import
 * paths.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using EvteNor.Models;
using EvteNor.Services;
using Microsoft.Win32;
using ZenreRia.Helpers;
using ZenreRia.Services;
using ZenreRia.ViewModels;

namespace ZenreRia.Views;

/// <summary>
/// 主窗口：侧栏（全部歌曲 / 播放列表）、曲目区（文件夹浏览或平铺列表）、状态条与播放条。
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Each drop handler checks for its own format with GetData, so data from the other list or
    /// from outside the program is ignored there.
    /// </summary>
    private const string SongDragFormat = "ZenreRia.SongId";
    private const string PlaylistDragFormat = "ZenreRia.PlaylistId";

    /// <summary>
    /// Each pair becomes an entry in a playlist's sort submenu, which checks the entry whose Type
    /// equals playlist.SortType.
    /// </summary>
    private static readonly (string Label, int Type)[] SortTypes =
    {
        ("歌单顺序", PlaylistSortType.Default),
        ("标题", PlaylistSortType.Title),
        ("歌手", PlaylistSortType.Artist),
        ("加入时间", PlaylistSortType.DateAdded),
    };

    /// <summary>
    /// A click applies style.Clone() rather than handing over this static instance itself.
    /// </summary>
    private static readonly (string Label, PlaylistBgStyle Style)[] BgPresets =
    {
        ("深蓝", new PlaylistBgStyle { Color = "#1B2C6B", Opacity = 0.6 }),
        ("暮紫渐变", new PlaylistBgStyle { Color = "#4A1D5C", Color2 = "#1B2C6B", Gradient = true, Opacity = 0.6 }),
        ("墨绿", new PlaylistBgStyle { Color = "#0F3D3E", Opacity = 0.6 }),
    };

    /// <summary>
    /// The constructor starts it and nothing here stops it, so OnTick runs every 200 ms for the
    /// life of the window.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(200) };
    /// <summary>
    /// A single menu serves every song row; its items act on _menuSong, which is set each time the
    /// menu opens.
    /// </summary>
    private readonly ContextMenu _songMenu = new();
    /// <summary>
    /// Kept as a field because SongList_ContextMenuOpening hides it whenever no playlist is
    /// selected.
    /// </summary>
    private readonly MenuItem _removeFromListItem;
    /// <summary>
    /// Kept as a field because UpdateAiMenuItem changes its visibility and its points label.
    /// </summary>
    private readonly MenuItem _aiSeparateItem;
    /// <summary>
    /// Holds the song whose row was under the pointer when the menu last opened; MenuAction clicks
    /// do nothing while it is null.
    /// </summary>
    private Song? _menuSong;
    /// <summary>
    /// This is the press point, in window coordinates, that IsDragging measures from.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// True from a press on the seek slider until the button is released there; while it is set,
    /// OnTick leaves the slider value alone and shows the slider's time instead of the playback
    /// time.
    /// </summary>
    private bool _seeking;
    /// <summary>
    /// This flag is set while RefreshPlaylists refills PlaylistList, so the selection changes that
    /// the refill causes are not sent back to Library.SelectPlaylist.
    /// </summary>
    private bool _syncingLists;
    /// <summary>
    /// Holds the volume to restore on unmute. It starts at 1, so unmuting with no saved value
    /// restores full volume.
    /// </summary>
    private double _volumeBeforeMute = 1;

    private LibraryViewModel Library => AppServices.Library;
    private PlayerViewModel Player => AppServices.Player;
    private CloudViewModel Cloud => AppServices.Cloud;

    public MainWindow()
    {
        InitializeComponent();
        // Initialize runs before any handler is attached and before the Library, Player or Cloud
        // properties are read.
        AppServices.Initialize(this);
        DataContext = new RootViewModel();

        // Both items are built before BuildSongMenu runs, because it inserts them at fixed
        // positions among the other entries.
        _removeFromListItem = MenuAction("从此列表移除", s => Library.RemoveFromCurrentList(s.Id));
        _aiSeparateItem = MenuAction("人声分离", _ => AppNavigation.RaiseAi());
        BuildSongMenu();
        SongList.ContextMenu = _songMenu;

        Library.PropertyChanged += OnLibraryChanged;
        Library.PlaylistsChanged += (_, _) => RefreshPlaylists();
        Library.SelectionChanged += (_, _) => SyncSelection();
        Player.PropertyChanged += OnPlayerChanged;
        Player.PitchChanged += (_, _) => RefreshPitchBadge();
        Cloud.PropertyChanged += (_, e) =>
        {
            // Only these two properties affect whether the transfer panel shows.
            if (e.PropertyName is nameof(CloudViewModel.Busy) or nameof(CloudViewModel.TransferProgress)) RefreshTransfer();
        };
        // BeginInvoke runs the update on this window's dispatcher, whatever thread raises Changed.
        AiCapabilityStore.Changed += (_, _) => Dispatcher.BeginInvoke(UpdateAiMenuItem);
        // Any session change refetches the AI capabilities; the task is discarded, so a failure is
        // not observed here.
        AppServices.CloudClient.SessionChanged += (_, _) => _ = AiCapabilityStore.RefreshAsync();

        _timer.Tick += (_, _) => OnTick();
        _timer.Start();
        PreviewKeyDown += OnPreviewKeyDown;
        // The slider handles a click away from its thumb itself (IsMoveToPointEnabled).
        SeekSlider.AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(Seek_MouseDown), handledEventsToo: true);
        // The capability refresh is fire-and-forget, while the update check is awaited with
        // silentIfLatest: true. The settings window calls the same check without that argument.
        Loaded += async (_, _) =>
        {
            _ = AiCapabilityStore.RefreshAsync();
            await UpdateOverlay.CheckAsync(silentIfLatest: true);
        };

        // Also fills the playlists and the header.
        RefreshSongs();
        // These set the initial state, since the handlers above only react to later changes.
        RefreshPlayerButtons();
        RefreshPitchBadge();
        UpdateAiMenuItem();
    }

    // ---- 顶栏 ----

    private void Space_Click(object sender, RoutedEventArgs e) => AppNavigation.RaiseSpace();
    private void Store_Click(object sender, RoutedEventArgs e) => AppNavigation.RaiseStore();
    private void Ai_Click(object sender, RoutedEventArgs e) => AppNavigation.RaiseAi();
    private void Converter_Click(object sender, RoutedEventArgs e) => AppNavigation.RaiseConverter();
    private void Account_Click(object sender, RoutedEventArgs e) => AppNavigation.RaiseAccount();
    private void Settings_Click(object sender, RoutedEventArgs e) => AppNavigation.RaiseSettings();
    private void Promo_Click(object sender, RoutedEventArgs e) => AppServices.Promo.OpenLink();

    /// <summary>
    /// The menu is built anew on each click and placed at the cloud button. Its items use the
    /// Func&lt;Task&gt; overload of Item, so the work is awaited inside the click handler.
    /// </summary>
    private void CloudMenu_Click(object sender, RoutedEventArgs e)
    {
        var menu = new ContextMenu { PlacementTarget = CloudMenuButton };
        menu.Items.Add(Item("领取分享…", ClaimShareAsync));
        menu.Items.Add(Item("云端曲库…", PullFromCloudAsync));
        menu.IsOpen = true;
    }

    /// <summary>
    /// Returns silently when the entered code is null or whitespace, or when no preview comes back.
    /// The claim happens only after the user confirms, and the text entered is passed unchanged to
    /// both calls.
    /// </summary>
    private async Task ClaimShareAsync()
    {
        var code = await AppServices.Dialog.PromptTextAsync("领取分享", "6 位分享码或分享链接");
        if (string.IsNullOrWhiteSpace(code)) return;
        var preview = await Cloud.PreviewShareAsync(code);
        if (preview is null) return;
        if (await AppServices.Dialog.ConfirmAsync("领取分享", $"「{preview.Title}」\n\n领取后加入本机曲库。", "领取"))
            await Cloud.ClaimShareAsync(code);
    }

    /// <summary>
    /// Shows one checkbox per cloud song, with its Uuid in Tag. After the user confirms, the
    /// checked Uuids are passed in display order. If nothing is checked, an empty list is still
    /// passed on.
    /// </summary>
    private async Task PullFromCloudAsync()
    {
        var document = await Cloud.FetchCloudLibraryAsync();
        if (document is null) return;
        if (document.Songs.Count == 0)
        {
            AppServices.Dialog.Toast("云端还没有歌曲");
            return;
        }
        var list = new StackPanel();
        foreach (var song in document.Songs)
        {
            // DisplayTitle is used when set; when it is null or empty, the plain Title is used.
            var title = string.IsNullOrEmpty(song.DisplayTitle) ? song.Title : song.DisplayTitle;
            list.Children.Add(new CheckBox
            {
                Content = $"{title} · {song.Artist}",
                Tag = song.Uuid,
                Margin = new Thickness(0, 3, 0, 3),
                Foreground = (Brush)FindResource("PrimaryTextBrush"),
            });
        }
        var dialog = new DialogWindow { Owner = this };
        dialog.SetTitle("云端曲库");
        dialog.SetBody(new ScrollViewer { Content = list, MaxHeight = 420, MinWidth = 360 });
        dialog.ConfigureButtons("拉取到本机", true);
        if (dialog.ShowDialog() != true) return;
        var selected = list.Children.OfType<CheckBox>().Where(c => c.IsChecked == true).Select(c => (string)c.Tag).ToList();
        await Cloud.PullSelectionAsync(selected);
    }

    // ---- 侧栏 ----

    private void AllSongs_Click(object sender, RoutedEventArgs e) => Library.SelectAllSongs();

    private async void NewPlaylist_Click(object sender, RoutedEventArgs e)
    {
        var name = await AppServices.Dialog.PromptTextAsync("新建播放列表", "列表名称");
        // Only null skips creation; any other text that comes back, including an empty string,
        // goes to CreatePlaylist.
        if (name is not null) Library.CreatePlaylist(name);
    }

    private void CheckLibrary_Click(object sender, RoutedEventArgs e)
    {
        // The report's remove acts on the shown list, so the whole library is shown.
        Library.SelectAllSongs();
        Library.CheckHealth(Library.Songs.Select(s => s.Id).ToList());
    }

    /// <summary>
    /// Rebuilds every row from scratch. Each row's Tag holds the PlaylistViewItem that the
    /// selection and drag handlers read, and the row for Library.SelectedPlaylistID is reselected
    /// while _syncingLists is set. A problem suffix appears only for counts above zero, for example
    /// a label ending "· 12 首 · 2 异常".
    /// </summary>
    private void RefreshPlaylists()
    {
        _syncingLists = true;
        PlaylistList.Items.Clear();
        foreach (var playlist in Library.Playlists)
        {
            var item = new PlaylistViewItem { Playlist = playlist };
            var problems = Library.ProblemCountIn(playlist);
            var row = new ListBoxItem
            {
                Tag = item,
                Content = $"{item.Name}  ·  {item.SongCount} 首" + (problems > 0 ? $"  ·  {problems} 异常" : ""),
                ContextMenu = PlaylistMenu(playlist),
            };
            PlaylistList.Items.Add(row);
            if (playlist.Id == Library.SelectedPlaylistID) PlaylistList.SelectedItem = row;
        }
        _syncingLists = false;
        var libraryProblems = Library.LibraryProblemCount;
        AllSongsButton.Content = $"♪ 全部歌曲  ·  {Library.Songs.Count} 首" + (libraryProblems > 0 ? $"  ·  {libraryProblems} 异常" : "");
        RefreshHeader();
    }

    /// <summary>
    /// Each row gets its own menu that captures its playlist. Because the menu is built during the
    /// refresh, the checked sort entry and the enabled state of the apply-to-all entry reflect the
    /// playlist at that moment.
    /// </summary>
    private ContextMenu PlaylistMenu(Playlist playlist)
    {
        var menu = new ContextMenu();
        menu.Items.Add(Item("重命名", async () =>
        {
            var name = await AppServices.Dialog.PromptTextAsync("重命名列表", playlist.Name);
            if (name is not null) Library.RenamePlaylist(playlist.Id, name);
        }));
        menu.Items.Add(Item("删除", async () =>
        {
            if (await AppServices.Dialog.ConfirmAsync("删除列表", $"删除列表「{playlist.Name}」？歌曲文件不受影响。", "删除"))
                Library.DeletePlaylist(playlist.Id);
        }));
        var sort = new MenuItem { Header = "排序方式" };
        foreach (var (label, type) in SortTypes)
        {
            var option = Item(label, () => Library.SetSortType(playlist.Id, type));
            option.IsChecked = playlist.SortType == type;
            sort.Items.Add(option);
        }
        menu.Items.Add(sort);
        var background = new MenuItem { Header = "背景" };
        foreach (var (label, style) in BgPresets)
            background.Items.Add(Item(label, () => Library.SetPlaylistBgStyle(playlist.Id, style.Clone())));
        var toAll = Item("应用到全部列表", () => Library.ApplyBgStyleToAllPlaylists(playlist.BgStyle!.Clone()));
        // The apply-to-all entry is enabled only when the playlist had a background style when the
        // menu was built.
        toAll.IsEnabled = playlist.BgStyle is not null;
        background.Items.Add(toAll);
        menu.Items.Add(background);
        menu.Items.Add(new Separator());
        // The check covers this playlist's songs in the order given by OrderedSongIds.
        menu.Items.Add(Item("体检此列表", () => Library.CheckHealth(Library.OrderedSongIds(playlist))));
        menu.Items.Add(Item("同步到云端", () => Cloud.SyncPlaylistAsync(playlist.Id)));
        menu.Items.Add(Item("分享", () => Cloud.CreateShareAsync(playlist.Id)));
        menu.Items.Add(Item("备份到云端", () => Cloud.BackupPlaylistAsync(playlist.Id)));
        return menu;
    }

    private void PlaylistList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingLists) return;
        // A cleared selection (SelectedItem null) selects nothing in the library.
        if (PlaylistList.SelectedItem is ListBoxItem { Tag: PlaylistViewItem item }) Library.SelectPlaylist(item.Id);
    }

    private void DragSource_MouseDown(object sender, MouseButtonEventArgs e) => _dragStart = e.GetPosition(this);

    /// <summary>
    /// A move drag starts only once the left button is held past the system drag distance while the
    /// pointer is over a playlist row. DoDragDrop does not return until the drop ends.
    /// </summary>
    private void PlaylistList_MouseMove(object sender, MouseEventArgs e)
    {
        if (!IsDragging(e) || ItemUnder<ListBoxItem>(e.OriginalSource) is not { Tag: PlaylistViewItem item }) return;
        DragDrop.DoDragDrop(PlaylistList, new DataObject(PlaylistDragFormat, item.Id), DragDropEffects.Move);
    }

    private void PlaylistList_Drop(object sender, DragEventArgs e)
    {
        // This handles only drops of a playlist id onto a playlist row; any other drop is left
        // unhandled.
        if (e.Data.GetData(PlaylistDragFormat) is Guid source
            && ItemUnder<ListBoxItem>(e.OriginalSource) is { Tag: PlaylistViewItem target })
        {
            Library.MovePlaylist(source, target.Id);
            e.Handled = true;
        }
    }

    // ---- 曲目区 ----

    private void OnLibraryChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            // Every refresh of the main area ends by setting a new FlatSongs list.
            case nameof(LibraryViewModel.FlatSongs):
                // The refresh is queued on the dispatcher rather than run inside the
                // PropertyChanged call.
                Dispatcher.BeginInvoke(RefreshSongs);
                break;
            case nameof(LibraryViewModel.HealthReport):
                // The report window opens only for a report that is not null.
                if (Library.HealthReport is { } report)
                    Dispatcher.BeginInvoke(() => HealthReportWindow.ShowReport(report));
                break;
            case nameof(LibraryViewModel.HealthNotice):
                // Only notices with AutoDismiss set get a timer; all others stay until they are
                // closed.
                if (Library.HealthNotice is { AutoDismiss: true } notice)
                    DismissLater(notice);
                break;
        }
    }

    /// <summary>
    /// A one-shot timer clears the notice after 3.5 s. It clears it only if the same instance is
    /// still current, so a newer notice raised in the meantime is not cleared by an older timer.
    /// </summary>
    private void DismissLater(SongHealthNotice notice)
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3.5) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (ReferenceEquals(Library.HealthNotice, notice)) Library.ClearHealthNotice();
        };
        timer.Start();
    }

    /// <summary>
    /// In folder-browser mode this shows the subfolders and BrowserSongs; otherwise it clears
    /// FolderList and shows FlatSongs. Rows are wrapped in new view items on every call, so
    /// SyncSelection has to reapply the selection afterwards.
    /// </summary>
    private void RefreshSongs()
    {
        var browsing = Library.ShowsFolderBrowser;
        FolderList.ItemsSource = browsing ? Library.BrowserFolders.Select(f => new FolderViewItem { Folder = f }).ToList() : null;
        var songs = browsing ? Library.BrowserSongs : Library.FlatSongs;
        SongList.ItemsSource = songs.Select(s => new SongViewItem { Song = s }).ToList();
        SyncSelection();
        RefreshPlaylists();
    }

    private void RefreshHeader()
    {
        var playlist = Library.SelectedPlaylist;
        // The header shows the selected playlist's name and falls back to the breadcrumb when no
        // playlist is selected.
        HeaderText.Text = playlist?.Name ?? Library.Breadcrumb;
        SongArea.Background = BgBrush(playlist?.BgStyle);
    }

    /// <summary>
    /// A null style gives a transparent brush. The gradient needs both Gradient set and a Color2;
    /// otherwise a solid brush of the first colour is made. Opacity is clamped, so 1.4 becomes 1
    /// and -0.2 becomes 0. The brush is frozen, which makes it unmodifiable.
    /// </summary>
    private static Brush BgBrush(PlaylistBgStyle? style)
    {
        if (style is null) return Brushes.Transparent;
        var first = ParseColor(style.Color);
        Brush brush = style.Gradient && style.Color2 is { } second
            ? new LinearGradientBrush(first, ParseColor(second), 45)
            : new SolidColorBrush(first);
        brush.Opacity = Math.Clamp(style.Opacity, 0, 1);
        brush.Freeze();
        return brush;
    }

    private static Color ParseColor(string text)
    {
        // Text that ColorConverter cannot parse gives transparent instead of throwing; other
        // exception types still propagate.
        try { return (Color)ColorConverter.ConvertFromString(text); }
        catch (FormatException) { return Colors.Transparent; }
    }

    private void Up_Click(object sender, RoutedEventArgs e) => Library.GoUp();
    private void PlayAll_Click(object sender, RoutedEventArgs e) => Library.PlayFirstAvailable();
    private void Undo_Click(object sender, RoutedEventArgs e) { if (Library.CanUndoBatch) Library.UndoBatch(); }
    private void SelectionMode_Click(object sender, RoutedEventArgs e) => Library.ToggleSelectionMode();
    private void ExitSelection_Click(object sender, RoutedEventArgs e) => Library.ExitSelectionMode();

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "选择音乐文件夹" };
        // The library scan starts only when the dialog returns true.
        if (dialog.ShowDialog(this) == true) Library.AddFolderAndScan(dialog.FolderName);
    }

    private void FolderList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (FolderList.SelectedItem is FolderViewItem folder) Library.OpenFolder(folder.Path);
    }

    private void SongList_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicks do nothing in selection mode or when they land outside a song row.
        if (!Library.SelectionMode && ItemUnder<ListBoxItem>(e.OriginalSource)?.DataContext is SongViewItem item)
            Library.PlaySong(item.Song);
    }

    private void SongList_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // The press point is recorded before the selection-mode check, so song dragging outside
        // selection mode still has a start point.
        _dragStart = e.GetPosition(this);
        if (!Library.SelectionMode || ItemUnder<ListBoxItem>(e.OriginalSource)?.DataContext is not SongViewItem item) return;
        // Shift takes precedence over Ctrl when both are held. A Shift range runs over the songs
        // in VisibleOrder.
        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) Library.SelectRange(item.Id, Library.VisibleOrder());
        else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) Library.ToggleSelect(item.Id);
        else Library.SelectSingle(item.Id);
        // The event is marked handled so the ListBox does not apply its own selection;
        // SyncSelection mirrors the library's selection into it instead.
        e.Handled = true;
    }

    private void SongList_MouseMove(object sender, MouseEventArgs e)
    {
        // Songs can be dragged only outside selection mode, and only when the current view allows
        // reordering.
        if (Library.SelectionMode || !Library.CanReorderSongs || !IsDragging(e)) return;
        if (ItemUnder<ListBoxItem>(e.OriginalSource)?.DataContext is SongViewItem item)
            DragDrop.DoDragDrop(SongList, new DataObject(SongDragFormat, item.Id), DragDropEffects.Move);
    }

    private void SongList_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(SongDragFormat) is not Guid source) return;
        // The event is marked handled as soon as the data is a song id, before the reorder checks,
        // so a refused drop is still consumed here.
        e.Handled = true;
        if (!Library.CanReorderSongs || ItemUnder<ListBoxItem>(e.OriginalSource) is not { DataContext: SongViewItem target } row) return;
        // A drop in the lower half of the row inserts after it. With a row height of 40, a drop at
        // Y 25 gives after, while Y 20 gives before, because 20 is not greater than 20.
        var after = e.GetPosition(row).Y > row.ActualHeight / 2;
        Library.TryReorderSong(source, target.Id, after);
    }

    private void SongArea_Drop(object sender, DragEventArgs e)
    {
        // Only a non-empty file drop imports, and it imports into the currently selected playlist
        // id.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] paths && paths.Length > 0)
            Library.ImportPaths(paths.ToList(), Library.SelectedPlaylistID);
    }

    private void SyncSelection()
    {
        // The ListBox selection is cleared first. It is refilled only in selection mode, so
        // outside that mode no row appears selected.
        SongList.SelectedItems.Clear();
        if (Library.SelectionMode)
        {
            // The SongViewItem cast holds because RefreshSongs fills SongList with SongViewItem
            // only.
            foreach (SongViewItem item in SongList.Items)
                if (Library.IsSelected(item.Id)) SongList.SelectedItems.Add(item);
        }
        var inPlaylist = Library.SelectedPlaylist is not null;
        BatchRemoveFromListButton.Visibility = inPlaylist ? Visibility.Visible : Visibility.Collapsed;
        BatchTopButton.Visibility = BatchBottomButton.Visibility = Library.CanReorderSongs ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// The ids come back in the order the rows are shown, not in the order they were clicked.
    /// </summary>
    private List<Guid> SelectedIds() => Library.SelectedIDsInOrder(Library.VisibleOrder());

    private void BatchRemoveFromList_Click(object sender, RoutedEventArgs e) => Library.BatchRemoveFromCurrentList(SelectedIds());
    private void BatchRemoveRecords_Click(object sender, RoutedEventArgs e) => Library.BatchRemoveRecords(SelectedIds());
    private void BatchTop_Click(object sender, RoutedEventArgs e) => Library.BatchMoveInCurrentList(SelectedIds(), BatchMoveTarget.Top);
    private void BatchBottom_Click(object sender, RoutedEventArgs e) => Library.BatchMoveInCurrentList(SelectedIds(), BatchMoveTarget.Bottom);
    private void BatchCheckHealth_Click(object sender, RoutedEventArgs e) => Library.CheckHealth(SelectedIds());

    private async void BatchDelete_Click(object sender, RoutedEventArgs e)
    {
        var ids = SelectedIds();
        // Nothing happens when no song is selected, and no file is touched until the user
        // confirms.
        if (ids.Count == 0) return;
        if (!await AppServices.Dialog.ConfirmAsync("删除文件", $"把选中的 {ids.Count} 首歌曲文件移到回收站？", "删除")) return;
        if (Library.BatchDelete(ids) is { } message) await AppServices.Dialog.ShowMessageAsync("删除文件", message);
    }

    private void BatchAddToPlaylist_Click(object sender, RoutedEventArgs e)
    {
        // The ids are captured when the menu opens, so changes to the selection while it is open
        // do not affect the add.
        var ids = SelectedIds();
        var menu = new ContextMenu { PlacementTarget = (UIElement)sender };
        foreach (var playlist in Library.Playlists)
            menu.Items.Add(Item(playlist.Name, () => Library.BatchAddToPlaylist(ids, playlist.Id)));
        // With no playlists, a disabled placeholder entry shows instead of an empty menu.
        if (menu.Items.Count == 0) menu.Items.Add(new MenuItem { Header = "还没有播放列表", IsEnabled = false });
        menu.IsOpen = true;
    }

    // ---- 歌曲菜单 ----

    private void BuildSongMenu()
    {
        _songMenu.Items.Add(MenuAction("加入播放列表", AppNavigation.RaiseAddToPlaylist));
        _songMenu.Items.Add(_removeFromListItem);
        _songMenu.Items.Add(MenuAction("片段与移调", AppNavigation.RaiseClip));
        _songMenu.Items.Add(MenuAction("格式转换", AppNavigation.RaiseConvert));
        _songMenu.Items.Add(MenuAction("重命名", async s =>
        {
            var name = await AppServices.Dialog.PromptTextAsync("重命名", s.ShownTitle);
            if (name is not null) Library.RenameSong(s.Id, name);
        }));
        _songMenu.Items.Add(MenuAction("添加歌词", s =>
        {
            var dialog = new OpenFileDialog { Title = "选择歌词文件", Filter = "LRC 歌词 (*.lrc)|*.lrc" };
            if (dialog.ShowDialog(this) == true) Library.AttachLyrics(s.Id, dialog.FileName);
        }));
        _songMenu.Items.Add(MenuAction("检查文件", s => _ = Library.CheckSingleHealthAsync(s.Id)));
        _songMenu.Items.Add(new Separator());
        _songMenu.Items.Add(MenuAction("备份到云端", s => _ = Cloud.BackupSongAsync(s)));
        _songMenu.Items.Add(MenuAction("分享", s => _ = Cloud.ShareSongAsync(s)));
        _songMenu.Items.Add(MenuAction("从云端下载到本机", s => _ = Cloud.SyncSongToLocalAsync(s)));
        _songMenu.Items.Add(_aiSeparateItem);
        _songMenu.Items.Add(new Separator());
        _songMenu.Items.Add(MenuAction("删除到回收站", async s =>
        {
            if (!await AppServices.Dialog.ConfirmAsync("删除歌曲", $"把「{s.ShownTitle}」移到回收站？", "删除")) return;
            try { Library.DeleteSong(s.Id); }
            catch (Exception ex) { await AppServices.Dialog.ShowMessageAsync("删除失败", ex.Message); }
        }));
    }

    private void SongList_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // A right-click outside a song row cancels the menu by marking the event handled, and
        // _menuSong keeps its previous value.
        if (ItemUnder<ListBoxItem>(e.OriginalSource)?.DataContext is not SongViewItem item)
        {
            e.Handled = true;
            return;
        }
        _menuSong = item.Song;
        _removeFromListItem.Visibility = Library.SelectedPlaylist is null ? Visibility.Collapsed : Visibility.Visible;
    }

    private void UpdateAiMenuItem()
    {
        _aiSeparateItem.Visibility = AiCapabilityStore.HasAudioSeparate ? Visibility.Visible : Visibility.Collapsed;
        // The points figure comes from AiCapabilityStore each time this is called.
        _aiSeparateItem.Header = $"人声分离 / 伴奏提取（{AiCapabilityStore.AudioSeparatePoints} 积分）";
    }

    /// <summary>
    /// _menuSong is read when the item is clicked, not when the item is built.
    /// </summary>
    private MenuItem MenuAction(string header, Action<Song> action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => { if (_menuSong is { } song) action(song); };
        return item;
    }

    private static MenuItem Item(string header, Action action)
    {
        var item = new MenuItem { Header = header };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>
    /// Uses an async handler so the returned task is awaited rather than dropped.
    /// </summary>
    private static MenuItem Item(string header, Func<Task> action)
    {
        var item = new MenuItem { Header = header };
        item.Click += async (_, _) => await action();
        return item;
    }

    // ---- 状态条 ----

    private void CancelHealth_Click(object sender, RoutedEventArgs e) => Library.CancelHealthCheck();
    private void CloseNotice_Click(object sender, RoutedEventArgs e) => Library.ClearHealthNotice();

    private void RefreshTransfer()
        => TransferPanel.Visibility = Cloud.Busy || Cloud.TransferProgress is { Fraction: < 1 } ? Visibility.Visible : Visibility.Collapsed;

    // ---- 播放条 ----

    private void OnPlayerChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(PlayerViewModel.IsPlaying) or nameof(PlayerViewModel.IsMuted)) RefreshPlayerButtons();
        // A song change can change the pitch badge, so the badge is refreshed too.
        if (e.PropertyName == nameof(PlayerViewModel.CurrentSong)) RefreshPitchBadge();
    }

    private void RefreshPlayerButtons()
    {
        ToggleButton.Content = Player.IsPlaying ? "⏸" : "▶";
        MuteButton.Content = Player.IsMuted ? "🔇" : "🔊";
    }

    private void RefreshPitchBadge()
        => PitchBadgeText.Text = Player.CurrentSongId is { } id ? Player.PitchBadge(id) : string.Empty;

    private void OnTick()
    {
        // Player.Tick runs first so the values read below are current. The audio position is
        // passed in seconds, so 83500 ms becomes 83.5.
        Player.Tick();
        NowPlaying.Update(Player.CurrentSong, AppServices.Audio.PositionMs / 1000.0);
        // The maximum is never set below 0.
        SeekSlider.Maximum = Math.Max(0, Player.PlaybackDuration);
        if (!_seeking) SeekSlider.Value = Player.PlaybackTime;
        // Times are passed in whole milliseconds: 83.5 s becomes 83500.
        TimeText.Text = TimeFormat.FromMs((int)((_seeking ? SeekSlider.Value : Player.PlaybackTime) * 1000));
        DurationText.Text = TimeFormat.FromMs((int)(Player.PlaybackDuration * 1000));
    }

    private void Previous_Click(object sender, RoutedEventArgs e) => Player.Previous();
    private void Toggle_Click(object sender, RoutedEventArgs e) => Player.Toggle();
    private void Next_Click(object sender, RoutedEventArgs e) => Player.Next();
    private void Mode_Click(object sender, RoutedEventArgs e) => Player.CycleMode();
    /// <summary>
    /// This is registered with handledEventsToo in the constructor, so it runs even when the slider
    /// handles the press itself.
    /// </summary>
    private void Seek_MouseDown(object sender, MouseButtonEventArgs e) => _seeking = true;

    private void Seek_MouseUp(object sender, MouseButtonEventArgs e)
    {
        _seeking = false;
        // With no current song, releasing the slider seeks nothing.
        if (Player.HasCurrent) Player.Seek(SeekSlider.Value);
    }

    private void Mute_Click(object sender, RoutedEventArgs e)
    {
        // Unmuting restores the saved volume. Muting first saves the current volume and then sets
        // it to 0.
        if (Player.IsMuted)
        {
            Player.Volume = _volumeBeforeMute;
            return;
        }
        _volumeBeforeMute = Player.Volume;
        Player.Volume = 0;
    }

    private void NowPlaying_Click(object sender, RoutedEventArgs e)
        => NowPlaying.Visibility = NowPlaying.IsVisible ? Visibility.Collapsed : Visibility.Visible;

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Shortcuts are skipped while a TextBox has focus, so typing a space does not toggle
        // playback.
        if (Keyboard.FocusedElement is TextBox) return;
        // Modifiers must match exactly; Ctrl+Shift+Left, for example, matches nothing.
        Action? action = (e.Key, Keyboard.Modifiers) switch
        {
            (Key.Space, ModifierKeys.None) => Player.Toggle,
            (Key.Left, ModifierKeys.Control) => Player.Previous,
            (Key.Right, ModifierKeys.Control) => Player.Next,
            _ => null,
        };
        if (action is null) return;
        // A matched key is marked handled even when TryBeginTrackAction refuses and the action
        // does not run.
        e.Handled = true;
        if (ShortcutService.TryBeginTrackAction()) action();
    }

    // ---- 拖放工具 ----

    private bool IsDragging(MouseEventArgs e)
    {
        // This returns true only with the left button held and the pointer past the system's
        // minimum drag distance on either axis, measured from _dragStart.
        if (e.LeftButton != MouseButtonState.Pressed) return false;
        var delta = e.GetPosition(this) - _dragStart;
        return Math.Abs(delta.X) > SystemParameters.MinimumHorizontalDragDistance
               || Math.Abs(delta.Y) > SystemParameters.MinimumVerticalDragDistance;
    }

    /// <summary>
    /// Walks up from the event source until it finds a T and returns null if none is found. Visual
    /// parents are used for visuals; logical parents are used for other elements, such as a Run
    /// inside text, which is not a Visual.
    /// </summary>
    private static T? ItemUnder<T>(object source) where T : DependencyObject
    {
        var current = source as DependencyObject;
        while (current is not null and not T)
            current = current is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(current)
                : LogicalTreeHelper.GetParent(current);
        return current as T;
    }
}
