/*
 * Keeps the music library's song and playlist lists, what the main area shows, the multi-song
 * selection, scans and imports, a one-step batch undo and file health checks, and saves them to
 * songs.json, playlists.json and state.json through LocalStore. Most changes follow the same path:
 * change the lists, call the matching Persist method, then call RefreshMainArea. RefreshMainArea
 * rebuilds the folder-browser and flat song lists, trims the selection to the visible songs and
 * raises the bound properties. PlaylistsChanged is raised separately when the playlist sidebar
 * needs redrawing. Folder scans, imports and health checks work on pool threads and return to the
 * dispatcher before they apply results to _songs, and scans and imports share one gate so only one
 * runs at a time. Startup loads the lists and the saved playback state before anything else reads
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using EvteNor.Models;
using EvteNor.Paths;
using EvteNor.Serialization;
using EvteNor.Services;
using ZenreRia.Helpers;
using ZenreRia.Services;

namespace ZenreRia.ViewModels;

public sealed class LibraryViewModel : BindableBase
{
    /// <summary>
    /// Receives play requests together with a queue, and SaveState reads the current song, playback
    /// time, mode and volume back from it.
    /// </summary>
    private readonly PlayerViewModel _player;
    /// <summary>
    /// _songs is the whole library; the other two are computed lists that only RefreshMainArea
    /// assigns, for the folder browser and the flat list.
    /// </summary>
    private List<Song> _songs = new(), _browserSongs = new(), _flatSongs = new();
    private List<FolderInfo> _browserFolders = new();
    private List<Playlist> _playlists = new();
    /// <summary>
    /// Scan roots: Rescan scans all of them, ImportPaths appends dropped directories, and SaveState
    /// stores this same list object.
    /// </summary>
    private List<string> _folders = new();
    /// <summary>
    /// Null means the all-songs view; otherwise it holds the id of the shown playlist, which
    /// SelectedPlaylist resolves on each read.
    /// </summary>
    private Guid? _selectedPlaylistId;
    /// <summary>
    /// Folder open in the browser; null means the library root.
    /// </summary>
    private string? _currentFolder;
    private bool _isScanning;
    private double _scanProgress;

    /// <summary>
    /// Raised at the end of every RaiseSelectionChanged, so each RefreshMainArea also fires it.
    /// </summary>
    public event EventHandler? SelectionChanged;

    public LibraryViewModel(PlayerViewModel player)
    {
        _player = player;
    }

    public List<Song> Songs => _songs;
    public List<Playlist> Playlists => _playlists;
    public List<string> Folders => _folders;
    public event EventHandler? PlaylistsChanged;
    /// <summary>
    /// Called off the UI thread, the event is queued with BeginInvoke and handlers run later on the
    /// dispatcher thread. On the UI thread, or with no Application, it fires inline.
    /// </summary>
    private void RaisePlaylistsChanged()
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(() => PlaylistsChanged?.Invoke(this, EventArgs.Empty)));
            return;
        }

        PlaylistsChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The setter goes through SelectAllSongs or SelectPlaylist, so the open folder resets and the
    /// main area refreshes. It does not check that the id names an existing playlist.
    /// </summary>
    public Guid? SelectedPlaylistID { get => _selectedPlaylistId; set { if (value is null) SelectAllSongs(); else SelectPlaylist(value.Value); } }
    /// <summary>
    /// Reports Default when no playlist is shown.
    /// </summary>
    public int CurrentSortType => SelectedPlaylist?.SortType ?? PlaylistSortType.Default;
    /// <summary>
    /// Reordering needs a playlist with the Default sort type; with no playlist CurrentSortType
    /// still reports Default but reordering stays off.
    /// </summary>
    public bool CanReorderSongs => SelectedPlaylist?.SortType == PlaylistSortType.Default;
    public bool IsScanning { get => _isScanning; private set => SetProperty(ref _isScanning, value); }
    /// <summary>
    /// Set on the UI thread around scans and imports; the scan progress callback also writes it
    /// from the worker thread.
    /// </summary>
    public double ScanProgress { get => _scanProgress; private set => SetProperty(ref _scanProgress, value); }

    /// <summary>
    /// Looked up on every read, so after a deletion it returns null for an id that is no longer in
    /// _playlists.
    /// </summary>
    public Playlist? SelectedPlaylist => _selectedPlaylistId is null
        ? null
        : _playlists.FirstOrDefault(p => p.Id == _selectedPlaylistId);

    /// <summary>
    /// Recomputed from every song path on each read, and a single refresh reads it several times. A
    /// null root turns the folder browser off.
    /// </summary>
    public string? LibraryRoot => FolderTree.CommonRoot(_songs.Select(s => s.FilePath));
    /// <summary>
    /// The browser appears only in the all-songs view, and only when FolderTree finds a common
    /// root.
    /// </summary>
    public bool ShowsFolderBrowser => _selectedPlaylistId is null && LibraryRoot is not null;
    public bool NeedsOnboarding => _folders.Count == 0;

    /// <summary>
    /// With root R, the root view shows R's last segment. With _currentFolder at R/Rock/Live it
    /// shows Rock/Live, because the root plus a slash is stripped. With no root it shows the fixed
    /// all-songs label.
    /// </summary>
    public string Breadcrumb
    {
        get
        {
            var root = LibraryRoot;
            if (root is null) return "全部歌曲";
            return _currentFolder is null || _currentFolder == root
                ? PathOps.GetFileName(root)
                : _currentFolder.Replace(root + "/", string.Empty);
        }
    }

    /// <summary>
    /// These three setters notify bindings; RefreshMainArea assigns whole lists to them.
    /// </summary>
    public List<FolderInfo> BrowserFolders { get => _browserFolders; private set => SetProperty(ref _browserFolders, value); }
    public List<Song> BrowserSongs { get => _browserSongs; private set => SetProperty(ref _browserSongs, value); }
    public List<Song> FlatSongs { get => _flatSongs; private set => SetProperty(ref _flatSongs, value); }

    /// <summary>
    /// Songs and playlists must be loaded before RestoreState, which checks the saved playlist and
    /// song ids against them. RefreshMainArea runs last so the restored selection is shown. A null
    /// from LocalStore.Load becomes an empty list.
    /// </summary>
    public void Startup()
    {
        _songs = LocalStore.Load<List<Song>>("songs.json") ?? new List<Song>();
        foreach (var song in _songs)
            song.NormalizeHealthFromAvailability();   // 旧曲库文件迁移：没有 health 字段按 available 推
        _playlists = LocalStore.Load<List<Playlist>>("playlists.json") ?? new List<Playlist>();
        var state = LocalStore.Load<PlaybackState>("state.json");
        _folders = state?.Folders ?? new List<string>();
        RestoreState(state);
        RefreshMainArea();
    }

    /// <summary>Replaces the entire library.</summary>
    public void ReplaceLibrary(List<Song> songs, List<Playlist> playlists)
    {
        // The passed lists are kept by reference. Health is normalized as in Startup before both
        // files are rewritten.
        _songs = songs;
        _playlists = playlists;
        foreach (var song in _songs)
            song.NormalizeHealthFromAvailability();
        PersistSongs();
        PersistPlaylists();
        RefreshMainArea();
    }

    public void SelectAllSongs()
    {
        _selectedPlaylistId = null;
        _currentFolder = null;
        RefreshMainArea();
    }

    public void SelectPlaylist(Guid id)
    {
        _selectedPlaylistId = id;
        _currentFolder = null;
        RefreshMainArea();
    }

    /// <summary>
    /// The path is not checked against LibraryRoot here; GoUp and Rescan set _currentFolder back to
    /// null when it falls outside the root.
    /// </summary>
    public void OpenFolder(string path)
    {
        _currentFolder = path;
        RefreshMainArea();
    }

    /// <summary>
    /// With root R and current folder R/a/b, one call opens R/a and a second returns to the root
    /// view (null). A parent that does not start with R also goes back to the root view.
    /// </summary>
    public void GoUp()
    {
        if (_currentFolder is null) return;
        var root = LibraryRoot;
        var parent = PathOps.GetParent(_currentFolder);
        _currentFolder = root is null || parent == root || !parent.StartsWith(root)
            ? null
            : parent;
        RefreshMainArea();
    }

    /// <summary>
    /// Songs marked unavailable are ignored. The queue is rebuilt from the current view on every
    /// call, and HasOtherCurrent tells the player whether a song was already loaded.
    /// </summary>
    public void PlaySong(Song song)
    {
        if (!song.Available) return;
        _player.Play(song, QueueForPlayback(), HasOtherCurrent());
    }

    public void PlayFirstAvailable()
    {
        // Picks the first available song from the same queue PlaySong uses, so inside a playlist
        // the playlist's sort applies. If nothing is available, nothing plays.
        var first = QueueForPlayback().FirstOrDefault(s => s.Available);
        if (first is not null) PlaySong(first);
    }

    private bool HasOtherCurrent() => _player.CurrentSong is not null;

    /// <summary>
    /// Playlist view gives the playlist's sorted songs. A browser opened on a subfolder gives
    /// FolderTree.SongsUnder for that folder. Otherwise, at the browser root or without a browser,
    /// it gives the whole library in natural order.
    /// </summary>
    private List<Song> QueueForPlayback()
    {
        if (SelectedPlaylist is { } playlist) return OrderedSongs(playlist);
        if (ShowsFolderBrowser && _currentFolder is not null)
            return FolderTree.SongsUnder(_currentFolder, _songs);
        return SongSorter.Natural(_songs);
    }

    private List<Song> DisplayedSongs()
    {
        if (SelectedPlaylist is null) return SongSorter.Natural(_songs);
        return OrderedSongs(SelectedPlaylist);
    }

    /// <summary>
    /// Ids in SongIDs with no song record are dropped before sorting, but ApplySort still receives
    /// the full id list as its reference order. ToDictionary throws on a repeated song Id, so Ids
    /// must stay unique in _songs.
    /// </summary>
    private List<Song> OrderedSongs(Playlist playlist)
    {
        var map = _songs.ToDictionary(s => s.Id);
        var matched = playlist.SongIDs.Where(map.ContainsKey).Select(id => map[id]).ToList();
        return SongSorter.ApplySort(matched, playlist.SortType, playlist.SongIDs.ToList());
    }

    public List<Guid> OrderedSongIds(Playlist playlist) => OrderedSongs(playlist).Select(s => s.Id).ToList();

    public void RefreshViews() => RefreshMainArea();

    /// <summary>
    /// Call this after any change to _songs, _playlists, the shown playlist or _currentFolder. It
    /// is the only place the three song lists are reassigned and the derived view properties are
    /// raised.
    /// </summary>
    private void RefreshMainArea()
    {
        if (ShowsFolderBrowser)
        {
            var root = LibraryRoot!;
            // A null _currentFolder means the browser shows the root.
            var folder = _currentFolder ?? root;
            (BrowserFolders, BrowserSongs) = FolderTree.Contents(_songs, folder);
        }
        else
        {
            BrowserFolders = new();
            BrowserSongs = new();
        }

        // FlatSongs is filled even while the browser shows, so the selection trim below keeps
        // songs from either list.
        FlatSongs = DisplayedSongs();

        // Visible set = every song the user could currently interact with.
        var visible = new HashSet<Guid>(FlatSongs.Select(s => s.Id));
        foreach (var s in BrowserSongs) visible.Add(s.Id);

        // Selected ids that left both lists are dropped, for example after a deletion or after
        // switching to another folder or playlist.
        _selectedSongIds.RemoveWhere(id => !visible.Contains(id));
        if (_selectionAnchor is { } anchor && !visible.Contains(anchor)) _selectionAnchor = null;

        // Selection mode ends on any refresh that leaves nothing selected, including a refresh
        // that comes right after EnterSelectionMode(null) before any song is picked.
        if (SelectionMode && _selectedSongIds.Count == 0) SelectionMode = false;

        // These properties are computed and have no notifying setters, so they are raised here by
        // name.
        RaisePropertyChanged(nameof(ShowsFolderBrowser));
        RaisePropertyChanged(nameof(Breadcrumb));
        RaisePropertyChanged(nameof(NeedsOnboarding));
        RaisePropertyChanged(nameof(LibraryRoot));
        RaisePropertyChanged(nameof(SelectedPlaylist));
        RaisePropertyChanged(nameof(SelectedPlaylistID));
        RaisePropertyChanged(nameof(CurrentSortType));
        RaisePropertyChanged(nameof(CanReorderSongs));
        RaiseSelectionChanged();
    }

    /// <summary>
    /// SelectionMode and CanUndoBatch change without notifying setters, so their bindings update
    /// only when this runs.
    /// </summary>
    private void RaiseSelectionChanged()
    {
        RaisePropertyChanged(nameof(SelectedSongIDs));
        RaisePropertyChanged(nameof(SelectionCount));
        RaisePropertyChanged(nameof(SelectionMode));
        RaisePropertyChanged(nameof(CanUndoBatch));
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    // Overlapping scans of the same folders duplicate songs, so scanning is serialized.
    private int _scanGate;               // 0 = idle, 1 = busy (Interlocked)
    /// <summary>
    /// Set by a Rescan that found the gate busy; ExitScan clears it and starts one more pass. Only
    /// Rescan sets it, so an ImportPaths call refused while busy is not repeated.
    /// </summary>
    private int _scanPending;            // 1 = a folder change arrived while busy

    /// <summary>
    /// CompareExchange moves the gate from 0 to 1 atomically, so when two callers race only one
    /// gets true; the other shows a toast and gets false.
    /// </summary>
    private bool TryEnterScan()
    {
        if (Interlocked.CompareExchange(ref _scanGate, 1, 0) != 0)
        {
            ToastOnUi("正在扫描或导入曲库，稍后自动重试");
            return false;
        }
        return true;
    }

    /// <summary>
    /// The gate is released before the pending flag is read, so the queued Rescan can take the gate
    /// again. Exchange also clears the flag, so one pending request leads to exactly one extra
    /// pass.
    /// </summary>
    private void ExitScan()
    {
        Interlocked.Exchange(ref _scanGate, 0);
        if (Interlocked.Exchange(ref _scanPending, 0) == 1)
            OnUi(Rescan);   // a change arrived while busy — pick it up with a fresh serialized pass
    }

    // Every Dispatcher hop swallows dying-process failures. Library work must never crash the process.
    private static void OnUi(Action action)
    {
        try
        {
            var dispatcher = Application.Current?.Dispatcher;
            // With no Application or dispatcher the action is dropped, whereas RunOnUi runs it
            // inline in that case.
            if (dispatcher is null) return;
            if (dispatcher.CheckAccess()) action();
            else dispatcher.BeginInvoke(action);
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// The path is normalized before the duplicate check, so stored folders are compared in
    /// normalized form. Rescan then scans every folder, not only the new one.
    /// </summary>
    public void AddFolderAndScan(string path)
    {
        path = PathOps.Normalize(path);
        if (!_folders.Contains(path)) _folders.Add(path);
        Rescan();
    }

    /// <summary>
    /// Steps: take the gate or mark a pending rescan, copy _folders so the worker never reads the
    /// live list, scan on the thread pool, then on the UI thread merge with markMissing, reset an
    /// open folder that left the root, save and refresh. The failure path and the finally block
    /// both clear IsScanning and call ExitScan, so the gate is released however the pass ends.
    /// </summary>
    public void Rescan()
    {
        if (_folders.Count == 0) return;
        if (!TryEnterScan()) { Interlocked.Exchange(ref _scanPending, 1); return; }
        IsScanning = true;
        ScanProgress = 0;
        var folders = _folders.ToList();
        ThreadPool.QueueUserWorkItem(_ =>
        {
            List<ScannedTrack> tracks;
            try
            {
                // The progress callback runs on the worker thread and sets ScanProgress from
                // there.
                tracks = WindowsMusicScanner.Scan(folders, p => ScanProgress = p);
            }
            catch (Exception ex)
            {
                App.Log("Library", ex);
                OnUi(() => { IsScanning = false; ExitScan(); ToastOnUi("扫描失败：" + ex.Message); });
                return;
            }

            OnUi(() =>
            {
                try
                {
                    Upsert(tracks, markMissing: true);
                    var root = LibraryRoot;
                    // The merge can move the common root; an open folder that no longer starts
                    // with it falls back to the root view.
                    if (root is not null && _currentFolder is not null && !_currentFolder.StartsWith(root))
                        _currentFolder = null;
                    PersistSongs();
                    RefreshMainArea();
                }
                catch (Exception ex)
                {
                    App.Log("Library", ex);
                    ToastOnUi("扫描结果写入失败：" + ex.Message);
                }
                finally
                {
                    IsScanning = false;
                    ExitScan();
                }
            });
        });
    }

    /// <summary>
    /// Merges scanned tracks into _songs by file path. A known path keeps its song record,
    /// including its Id and playlist membership, and only tags, duration, availability and health
    /// are refreshed; an unknown path becomes a new Song. ToDictionary throws if two songs share a
    /// FilePath, which RelocateSong refuses to create.
    /// </summary>
    private void Upsert(List<ScannedTrack> tracks, bool markMissing)
    {
        var byPath = _songs.ToDictionary(s => s.FilePath);
        var scannedPaths = new HashSet<string>(tracks.Select(t => t.FilePath));

        foreach (var track in tracks)
        {
            if (byPath.TryGetValue(track.FilePath, out var existing))
            {
                existing.Title = track.Title;
                existing.Artist = track.Artist;
                existing.Album = track.Album;
                // A zero duration from the scanner keeps the stored length. The clip is normalized
                // again only when a new length arrives.
                if (track.DurationMs > 0)
                {
                    existing.DurationMs = track.DurationMs;
                    existing.NormalizePlaybackClip();
                }
                existing.Available = true;
                // 文件能被枚举到 ⇒ 标记为 Ok。
                existing.Health = SongHealth.Ok;
                // An empty display title takes the tag title; a non-empty one, such as a user
                // rename, survives the rescan.
                if (existing.DisplayTitle.Length == 0) existing.DisplayTitle = track.Title;
            }
            else
            {
                byPath[track.FilePath] = new Song
                {
                    FilePath = track.FilePath,
                    Title = track.Title, DisplayTitle = track.Title,
                    Artist = track.Artist, Album = track.Album,
                    DurationMs = track.DurationMs, Available = true,
                    Health = SongHealth.Ok
                };
            }
        }

        var merged = byPath.Values.ToList();
        // With markMissing, each song the scan did not return is checked on disk, including songs
        // outside the scanned folders. A song whose file is gone becomes unavailable and Missing;
        // a Missing song whose file is back becomes Unknown, not Ok.
        if (markMissing)
        {
            foreach (var song in merged)
            {
                if (scannedPaths.Contains(song.FilePath)) continue;
                song.Available = File.Exists(song.FilePath);
                if (!song.Available)
                {
                    song.Health = SongHealth.Missing;
                }
                else if (song.Health == SongHealth.Missing)
                {
                    // 之前在盘上消失、现在文件又存在 ⇒ 回到未检查状态，等显式体检。
                    song.Health = SongHealth.Unknown;
                }
            }
        }
        // _songs is replaced by the merged list in natural order.
        _songs = SongSorter.Natural(merged);
    }

    /// <summary>
    /// A name that is blank after trimming gets the default name. The new playlist is selected at
    /// once, so the main area switches to it.
    /// </summary>
    public Guid CreatePlaylist(string rawName)
    {
        var name = rawName.Trim();
        var playlist = new Playlist { Name = name.Length == 0 ? "新列表" : name };
        _playlists.Add(playlist);
        PersistPlaylists();
        SelectPlaylist(playlist.Id);
        RaisePlaylistsChanged();
        return playlist.Id;
    }

    /// <summary>
    /// An unknown id or a blank name leaves the playlist unchanged.
    /// </summary>
    public void RenamePlaylist(Guid id, string rawName)
    {
        var name = rawName.Trim();
        var playlist = _playlists.FirstOrDefault(p => p.Id == id);
        if (playlist is null || name.Length == 0) return;
        playlist.Name = name;
        PersistPlaylists();
        RefreshMainArea();
        RaisePlaylistsChanged();
    }

    /// <summary>
    /// The playlist's songs stay in the library. If the deleted playlist was showing, the view
    /// returns to all songs.
    /// </summary>
    public void DeletePlaylist(Guid id)
    {
        _playlists.RemoveAll(p => p.Id == id);
        if (_selectedPlaylistId == id) SelectAllSongs();
        PersistPlaylists();
        RaisePlaylistsChanged();
    }

    /// <summary>
    /// The moved playlist ends up just before the target. [A,B,C,D] moving A onto C: A is removed,
    /// giving [B,C,D], the target index 2 drops to 1, and inserting gives [B,A,C,D]. Moving D onto
    /// B gives [A,D,B,C].
    /// </summary>
    public void MovePlaylist(Guid id, Guid targetId)
    {
        if (id == targetId) return;
        var sourceIndex = _playlists.FindIndex(p => p.Id == id);
        var targetIndex = _playlists.FindIndex(p => p.Id == targetId);
        if (sourceIndex < 0 || targetIndex < 0) return;

        var playlist = _playlists[sourceIndex];
        _playlists.RemoveAt(sourceIndex);
        if (targetIndex > sourceIndex) targetIndex--;
        _playlists.Insert(targetIndex, playlist);
        PersistPlaylists();
        RaisePlaylistsChanged();
    }

    /// <summary>
    /// The refresh re-sorts FlatSongs and raises CanReorderSongs again, which is true only for the
    /// Default sort type.
    /// </summary>
    public void SetSortType(Guid playlistId, int type)
    {
        var playlist = _playlists.FirstOrDefault(p => p.Id == playlistId);
        if (playlist is null) return;
        playlist.SortType = type;
        PersistPlaylists();
        RefreshMainArea();
        RaisePlaylistsChanged();
    }

    /// <summary>
    /// An unknown playlist id changes nothing, but the files are still saved and the events still
    /// raised.
    /// </summary>
    public void AddSongToPlaylist(Guid songId, Guid playlistId)
    {
        _playlists.FirstOrDefault(p => p.Id == playlistId)?.AddSong(songId);
        PersistPlaylists();
        RefreshMainArea();
        RaisePlaylistsChanged();
    }

    /// <summary>
    /// Does nothing in the all-songs view; the song record always stays in the library.
    /// </summary>
    public void RemoveFromCurrentList(Guid songId)
    {
        if (_selectedPlaylistId is null) return;
        _playlists.FirstOrDefault(p => p.Id == _selectedPlaylistId)?.RemoveSong(songId);
        PersistPlaylists();
        RefreshMainArea();
        RaisePlaylistsChanged();
    }

    /// <summary>Reorders <paramref name="sourceId"/> ahead of/behind <paramref name="targetId"/> in the
    /// current playlist.</summary>
    public bool TryReorderSong(Guid sourceId, Guid targetId, bool after)
    {
        // Returns false without saving when no playlist is shown or PlaylistReorder.Move reports
        // no change. Only the order inside the playlist changes, and PlaylistsChanged is not
        // raised.
        var playlist = SelectedPlaylist;
        if (playlist is null) return false;

        var moved = PlaylistReorder.Move(playlist, sourceId, targetId, after);
        if (!moved) return false;
        PersistPlaylists();
        RefreshMainArea();
        return true;
    }

    /// <summary>
    /// A blank name resets the display title to the tag title.
    /// </summary>
    public void RenameSong(Guid songId, string rawName)
    {
        var song = _songs.FirstOrDefault(s => s.Id == songId);
        if (song is null) return;
        var name = rawName.Trim();
        song.DisplayTitle = name.Length == 0 ? song.Title : name;
        PersistSongs();
        RefreshMainArea();
    }

    /// <summary>
    /// A measured length that is null or under 1000 ms is ignored and the stored DurationMs kept.
    /// Negative start or end values become 0 before NormalizePlaybackClip runs.
    /// </summary>
    public void SetPlaybackClip(Guid songId, int startMs, int endMs, int? measuredMs)
    {
        var song = _songs.FirstOrDefault(s => s.Id == songId);
        if (song is null) return;
        if (measuredMs is >= 1000) song.DurationMs = measuredMs.Value;
        song.PlayStartMs = Math.Max(0, startMs);
        song.PlayEndMs = Math.Max(0, endMs);
        song.NormalizePlaybackClip();
        PersistSongs();
        RefreshMainArea();
    }

    public void AttachLyrics(Guid songId, string path)
    {
        var song = _songs.FirstOrDefault(s => s.Id == songId);
        if (song is null) return;
        // The lyrics path is stored normalized, like song file paths.
        song.LyricsPath = PathOps.Normalize(path);
        PersistSongs();
        RefreshMainArea();
    }

    /// <summary>
    /// Points the song at a new file. Availability and health follow File.Exists at this moment: Ok
    /// when the file is present, Missing when it is not.
    /// </summary>
    public void AttachCloudFile(Guid songId, string filePath)
    {
        var song = _songs.FirstOrDefault(s => s.Id == songId);
        if (song is null) return;
        song.FilePath = PathOps.Normalize(filePath);
        song.Available = File.Exists(song.FilePath);
        song.Health = song.Available ? SongHealth.Ok : SongHealth.Missing;
        PersistSongs();
        RefreshMainArea();
    }

    /// <summary>
    /// Moves the file to the Recycle Bin when it exists, then removes the record from the library
    /// and from every playlist. It takes no snapshot and leaves _pendingUndo as it was.
    /// </summary>
    public void DeleteSong(Guid songId)
    {
        var song = _songs.FirstOrDefault(s => s.Id == songId);
        if (song is null) return;

        if (File.Exists(song.FilePath))
            RecycleBinHelper.SendToRecycleBin(song.FilePath);

        _songs.RemoveAll(s => s.Id == songId);
        foreach (var playlist in _playlists)
            playlist.RemoveSong(songId);
        PersistSongs();
        PersistPlaylists();
        RefreshMainArea();
        RaisePlaylistsChanged();
    }

    /// <summary>
    /// On the worker, each path is one of three cases: a directory is scanned and recorded as a new
    /// folder; an existing file is inspected without the minimum-duration rule; anything else
    /// counts as skipped. A file that Inspect rejects also counts as skipped. A folder, one file
    /// and one missing path give one folder scan, one track and a skip count of 1.
    /// </summary>
    public void ImportPaths(List<string> paths, Guid? targetPlaylistId)
    {
        if (!TryEnterScan()) return;
        IsScanning = true;
        ScanProgress = 0;

        ThreadPool.QueueUserWorkItem(_ =>
        {
            var tracks = new List<ScannedTrack>();
            var newFolders = new List<string>();
            var skip = 0;

            try
            {
                foreach (var raw in paths)
                {
                    var path = PathOps.Normalize(raw);
                    if (Directory.Exists(path))
                    {
                        if (!newFolders.Contains(path)) newFolders.Add(path);
                        // Each directory is scanned in its own call, with the same progress
                        // callback.
                        tracks.AddRange(WindowsMusicScanner.Scan(new[] { path }, p => ScanProgress = p));
                    }
                    else if (File.Exists(path))
                    {
                        // Dropped files are imported regardless of extension.
                        var track = WindowsMusicScanner.Inspect(path, enforceMinimumDuration: false);
                        if (track is not null) tracks.Add(track);
                        else skip++;
                    }
                    else
                    {
                        skip++;
                    }
                }
            }
            catch (Exception ex)
            {
                App.Log("Library", ex);
                OnUi(() => { IsScanning = false; ExitScan(); ToastOnUi("导入失败：" + ex.Message); });
                return;
            }

            OnUi(() =>
            {
                try
                {
                    ApplyImported(tracks, newFolders, skip, targetPlaylistId);
                }
                catch (Exception ex)
                {
                    App.Log("Library", ex);
                    ToastOnUi("导入结果写入失败：" + ex.Message);
                }
                finally
                {
                    IsScanning = false;
                    ExitScan();
                }
            });
        });
    }

    /// <summary>
    /// Runs on the UI thread. New folders become scan roots and are saved through SaveState. The
    /// tracks are merged without marking anything missing, and their ids can be added to a target
    /// playlist.
    /// </summary>
    private void ApplyImported(List<ScannedTrack> tracks, List<string> newFolders, int skip, Guid? targetPlaylistId)
    {
        foreach (var folder in newFolders)
        {
            if (!_folders.Contains(folder)) _folders.Add(folder);
        }

        // Directly imported paths are NOT missing-markers; only a folder
        // rescan is allowed to flip Available.
        Upsert(tracks, markMissing: false);
        // Ids are looked up in the merged library by path, one per distinct path, so the toast
        // counts distinct imported files. The same file dropped twice plus a folder of three other
        // tracks gives four ids.
        var ids = tracks.Select(t => t.FilePath).Distinct().Select(p => _songs.FirstOrDefault(s => s.FilePath == p)?.Id)
            .Where(id => id.HasValue).Select(id => id!.Value).ToList();

        // A target id with no matching playlist imports into the library only, and the toast then
        // names the library.
        if (targetPlaylistId is { } playlistId)
        {
            if (_playlists.FirstOrDefault(p => p.Id == playlistId) is { } playlist)
            {
                foreach (var id in ids) playlist.AddSong(id);
                PersistPlaylists();
            }
        }

        PersistSongs();
        SaveState();
        RefreshMainArea();
        RaisePlaylistsChanged();

        var target = targetPlaylistId is { } tid ? _playlists.FirstOrDefault(p => p.Id == tid)?.Name : null;
        var toast = target is not null ? $"已导入 {ids.Count} 首到「{target}」" : $"已导入 {ids.Count} 首到曲库";
        if (skip > 0) toast += $" · 跳过 {skip} 个不支持的文件";
        ToastOnUi(toast);
    }

    /// <summary>
    /// Dispatcher.Invoke blocks a worker caller until the toast call returns; on the UI thread it
    /// runs directly.
    /// </summary>
    private static void ToastOnUi(string message)
    {
        var app = Application.Current;
        if (app is null) return;
        app.Dispatcher.Invoke(() => AppServices.Dialog.Toast(message));
    }

    /// <summary>
    /// Resolves paths to song ids on the calling thread, without the scan gate, and adds unknown
    /// files that exist to the library. Known songs come first in input order, then the new ones;
    /// duplicates are dropped, and paths that match no song and do not exist are skipped. [known B,
    /// new A, known B] returns [B, A]. Only songs.json is saved, and the main area is not
    /// refreshed.
    /// </summary>
    public List<Guid> EnsureImported(List<string> paths)
    {
        var ids = new List<Guid>();
        var fresh = new List<ScannedTrack>();
        foreach (var raw in paths)
        {
            var path = PathOps.Normalize(raw);
            var existing = _songs.FirstOrDefault(s => s.FilePath == path);
            if (existing is not null)
            {
                if (!ids.Contains(existing.Id)) ids.Add(existing.Id);
            }
            else if (File.Exists(path))
            {
                var track = WindowsMusicScanner.Inspect(path, enforceMinimumDuration: false);
                if (track is not null) fresh.Add(track);
            }
        }

        if (fresh.Count > 0)
        {
            Upsert(fresh, markMissing: false);
            foreach (var track in fresh)
            {
                var id = _songs.FirstOrDefault(s => s.FilePath == track.FilePath)?.Id;
                if (id is { } value && !ids.Contains(value)) ids.Add(value);
            }
            PersistSongs();
        }

        return ids;
    }

    // ---- Selection state — recomputed from the active source on every refresh.
    private readonly HashSet<Guid> _selectedSongIds = new();
    /// <summary>
    /// Fixed end of a range selection. Single, toggle and preselect choices set it; SelectRange
    /// leaves it where it is.
    /// </summary>
    private Guid? _selectionAnchor;

    public IReadOnlyCollection<Guid> SelectedSongIDs => _selectedSongIds;
    public int SelectionCount => _selectedSongIds.Count;
    /// <summary>
    /// Changed only by the selection methods and RefreshMainArea, and raised only through
    /// RaiseSelectionChanged.
    /// </summary>
    public bool SelectionMode { get; private set; }

    // ---- Batch undo (in-memory, single-level) -------------------------------
    private sealed class BatchSnapshot
    {
        /// <summary>
        /// Both lists are stored as JSON text, so later edits to the live Song and Playlist objects
        /// cannot change the snapshot.
        /// </summary>
        public string SongsJson { get; init; } = string.Empty;
        public string PlaylistsJson { get; init; } = string.Empty;
    }

    /// <summary>
    /// Holds one level only: each CommitBatch replaces it and UndoBatch clears it.
    /// </summary>
    private BatchSnapshot? _pendingUndo;
    private bool _canUndoBatch;
    public bool CanUndoBatch => _canUndoBatch;

    /// <summary>
    /// The order on screen: the browser songs when the browser shows, otherwise the flat list.
    /// </summary>
    public List<Guid> VisibleOrder()
        => (ShowsFolderBrowser ? BrowserSongs : FlatSongs).Select(s => s.Id).ToList();

    public bool IsSelected(Guid songId) => _selectedSongIds.Contains(songId);

    public void SelectSingle(Guid songId)
    {
        _selectedSongIds.Clear();
        _selectedSongIds.Add(songId);
        _selectionAnchor = songId;
        RaiseSelectionChanged();
    }

    public void ToggleSelect(Guid songId)
    {
        // HashSet.Add returns false for an id already present, which then removes it. The anchor
        // moves to the clicked song either way.
        if (!_selectedSongIds.Add(songId)) _selectedSongIds.Remove(songId);
        _selectionAnchor = songId;
        RaiseSelectionChanged();
    }

    public void SelectRange(Guid songId, IReadOnlyList<Guid> order)
    {
        // With order [a,b,c,d,e], anchor c and a click on e, indexes 2 and 4 select c, d and e. A
        // later click on a selects a, b and c, because the anchor stays at c.
        var anchorIndex = _selectionAnchor is { } a ? IndexOfId(order, a) : -1;
        var targetIndex = IndexOfId(order, songId);
        // With no anchor, or with the anchor or target missing from order, this becomes a single
        // selection.
        if (anchorIndex < 0 || targetIndex < 0)
        {
            SelectSingle(songId);
            return;
        }

        _selectedSongIds.Clear();
        var lo = Math.Min(anchorIndex, targetIndex);
        var hi = Math.Max(anchorIndex, targetIndex);
        for (var i = lo; i <= hi; i++) _selectedSongIds.Add(order[i]);
        RaiseSelectionChanged();
    }

    private static int IndexOfId(IReadOnlyList<Guid> order, Guid id)
    {
        for (var i = 0; i < order.Count; i++) if (order[i] == id) return i;
        return -1;
    }

    public void SetSelection(IEnumerable<Guid> ids)
    {
        _selectedSongIds.Clear();
        foreach (var id in ids) _selectedSongIds.Add(id);
        _selectionAnchor = _selectedSongIds.FirstOrDefault();
        // FirstOrDefault on an empty set yields Guid.Empty, so the anchor is reset to null in that
        // case.
        if (_selectedSongIds.Count == 0) _selectionAnchor = null;
        RaiseSelectionChanged();
    }

    public void ClearSelection()
    {
        // Returning early keeps an empty clear from raising selection events.
        if (_selectedSongIds.Count == 0) return;
        _selectedSongIds.Clear();
        _selectionAnchor = null;
        RaiseSelectionChanged();
    }

    public void EnterSelectionMode(Guid? preselect = null)
    {
        SelectionMode = true;
        // Without a preselect id, the current selection is kept.
        if (preselect is { } id)
        {
            _selectedSongIds.Clear();
            _selectedSongIds.Add(id);
            _selectionAnchor = id;
        }
        RaiseSelectionChanged();
    }

    public void ExitSelectionMode()
    {
        // When selection mode is already off and nothing is selected, no events are raised.
        if (!SelectionMode && _selectedSongIds.Count == 0) return;
        SelectionMode = false;
        _selectedSongIds.Clear();
        _selectionAnchor = null;
        RaiseSelectionChanged();
    }

    /// <summary>Bulk-edit strip toggle: enters cleanly when idle, exits cleanly otherwise.</summary>
    public void ToggleSelectionMode()
    {
        if (SelectionMode) { ExitSelectionMode(); return; }
        EnterSelectionMode(null);
    }

    /// <summary>Selected ids ordered by visible order.</summary>
    public List<Guid> SelectedIDsInOrder(IReadOnlyList<Guid> order)
        => order.Where(_selectedSongIds.Contains).ToList();

    private BatchSnapshot MakeSnapshot() => new()
    {
        SongsJson = SolratraJson.Serialize(_songs),
        PlaylistsJson = SolratraJson.Serialize(_playlists)
    };

    /// <summary>
    /// Must receive a snapshot taken before the change. It saves both files and arms undo but
    /// raises no change for CanUndoBatch; the RefreshMainArea each caller runs next does that
    /// through RaiseSelectionChanged.
    /// </summary>
    private void CommitBatch(BatchSnapshot snapshot)
    {
        PersistSongs();
        PersistPlaylists();
        _pendingUndo = snapshot;
        _canUndoBatch = true;
        RaisePlaylistsChanged();
    }

    /// <summary>
    /// Both lists are rebuilt from the snapshot as new objects, so references to the old Song or
    /// Playlist instances no longer belong to the library. If either deserialization gives null,
    /// nothing changes and the snapshot is kept. Only records come back; files BatchDelete sent to
    /// the Recycle Bin stay there.
    /// </summary>
    public void UndoBatch()
    {
        if (_pendingUndo is null) return;
        var songs = SolratraJson.Deserialize<List<Song>>(_pendingUndo.SongsJson);
        var playlists = SolratraJson.Deserialize<List<Playlist>>(_pendingUndo.PlaylistsJson);
        if (songs is null || playlists is null) return;
        _songs = songs;
        _playlists = playlists;
        _pendingUndo = null;
        _canUndoBatch = false;
        PersistSongs();
        PersistPlaylists();
        RefreshMainArea();
        RaisePlaylistsChanged();
    }

    /// <summary>Remove the selected songs from the current custom playlist only (records stay in library).</summary>
    public void BatchRemoveFromCurrentList(IReadOnlyList<Guid> ids)
    {
        // Ends selection mode before committing, so the refresh shows the normal list.
        var playlist = SelectedPlaylist;
        if (playlist is null || ids.Count == 0) return;
        var snapshot = MakeSnapshot();
        foreach (var id in ids) playlist.RemoveSong(id);
        ExitSelectionMode();
        CommitBatch(snapshot);
        RefreshMainArea();
    }

    /// <summary>Remove song records from the library (and every playlist). Does not touch disk files.</summary>
    public void BatchRemoveRecords(IReadOnlyList<Guid> ids)
    {
        // Only the records go; files stay on disk.
        if (ids.Count == 0) return;
        var snapshot = MakeSnapshot();
        foreach (var id in ids) RemoveSongRecord(id);
        ExitSelectionMode();
        CommitBatch(snapshot);
        RefreshMainArea();
    }

    /// <summary>Send the selected files to the Recycle Bin and remove their records. Returns a user message when files were skipped.</summary>
    public string? BatchDelete(IReadOnlyList<Guid> ids)
    {
        // A song whose file could not be recycled keeps its record, and its title is listed in the
        // returned message. A song whose file is already gone loses only its record, and unknown
        // ids are skipped. With three ids and one recycle call throwing, two records are removed
        // and the message names one song.
        if (ids.Count == 0) return null;
        var snapshot = MakeSnapshot();
        var failed = new List<string>();
        foreach (var id in ids)
        {
            var song = _songs.FirstOrDefault(s => s.Id == id);
            if (song is null) continue;
            if (File.Exists(song.FilePath))
            {
                try { RecycleBinHelper.SendToRecycleBin(song.FilePath); }
                catch { failed.Add(song.ShownTitle); continue; }
            }
            RemoveSongRecord(id);
        }

        ExitSelectionMode();
        CommitBatch(snapshot);
        RefreshMainArea();

        return failed.Count == 0
            ? null
            : "部分文件无法移到回收站：" + string.Join("、", failed);
    }

    public void BatchAddToPlaylist(IReadOnlyList<Guid> ids, Guid playlistId)
    {
        var playlist = _playlists.FirstOrDefault(p => p.Id == playlistId);
        // Unlike the removal batches, this leaves selection mode on.
        if (playlist is null || ids.Count == 0) return;
        var snapshot = MakeSnapshot();
        foreach (var id in ids) playlist.AddSong(id);
        CommitBatch(snapshot);
        RefreshMainArea();
    }

    public void BatchMoveInCurrentList(IReadOnlyList<Guid> ids, BatchMoveTarget target, int index = 0)
    {
        var playlist = SelectedPlaylist;
        if (playlist is null) return;
        // The snapshot is built first but dropped when MoveRange reports no change, so a move that
        // does nothing keeps the earlier undo.
        var snapshot = MakeSnapshot();
        if (!PlaylistReorder.MoveRange(playlist, ids, target, index)) return;
        CommitBatch(snapshot);
        RefreshMainArea();
    }

    /// <summary>
    /// Removes the record from the library and from every playlist but leaves the file on disk;
    /// callers save both lists.
    /// </summary>
    private void RemoveSongRecord(Guid id)
    {
        _songs.RemoveAll(s => s.Id == id);
        foreach (var playlist in _playlists) playlist.RemoveSong(id);
    }

    /// <summary>
    /// HasHealthReport and HasHealthNotice are raised only when SetProperty reports a real change.
    /// </summary>
    public SongHealthReport? HealthReport { get => _healthReport; private set { if (SetProperty(ref _healthReport, value)) RaisePropertyChanged(nameof(HasHealthReport)); } }
    public bool HasHealthReport => _healthReport is not null;
    public SongHealthNotice? HealthNotice { get => _healthNotice; private set { if (SetProperty(ref _healthNotice, value)) RaisePropertyChanged(nameof(HasHealthNotice)); } }
    public bool HasHealthNotice => _healthNotice is not null;
    public void ClearHealthNotice() => HealthNotice = null;
    public bool IsCheckingHealth { get => _isCheckingHealth; private set => SetProperty(ref _isCheckingHealth, value); }
    public double HealthCheckProgress { get => _healthCheckProgress; private set => SetProperty(ref _healthCheckProgress, value); }
    public int HealthCheckDone { get => _healthCheckDone; private set => SetProperty(ref _healthCheckDone, value); }
    public int HealthCheckTotal { get => _healthCheckTotal; private set => SetProperty(ref _healthCheckTotal, value); }

    private bool _isCheckingHealth;
    private double _healthCheckProgress;
    private int _healthCheckDone;
    private int _healthCheckTotal;
    private SongHealthReport? _healthReport;
    private SongHealthNotice? _healthNotice;
    /// <summary>
    /// Belongs to the running batch check. CancelHealthCheck and the finishing run set it to null,
    /// and the finishing run compares it by reference to tell whether a newer run replaced it.
    /// </summary>
    private CancellationTokenSource? _healthCheckCts;

    /// <summary>
    /// Counts library songs whose id is in the playlist, so an id listed twice counts once and an
    /// id without a record is not counted.
    /// </summary>
    public int ProblemCountIn(Playlist playlist)
    {
        var ids = new HashSet<Guid>(playlist.SongIDs);
        return _songs.Count(s => ids.Contains(s.Id) && s.HasHealthProblem);
    }

    public int LibraryProblemCount => _songs.Count(s => s.HasHealthProblem);

    /// <summary>
    /// Runs apart from the batch check and is not cancelled by it. An unknown id is probed with an
    /// empty path; ApplyHealth then changes nothing, but a notice is still shown with the fallback
    /// title.
    /// </summary>
    public async Task<SongHealth> CheckSingleHealthAsync(Guid songId)
    {
        var path = _songs.FirstOrDefault(s => s.Id == songId)?.FilePath ?? string.Empty;
        var result = await WindowsMusicScanner.CheckHealthAsync(path);
        ApplyHealth(songId, result);
        PersistSongs();
        var title = _songs.FirstOrDefault(s => s.Id == songId)?.ShownTitle ?? "这首歌";
        HealthNotice = new SongHealthNotice(songId, title, result);
        RefreshMainArea();
        return result;
    }

    /// <summary>
    /// Cancels any running check and starts a new one. The id-to-path map is copied on the UI
    /// thread, so the worker never reads _songs. At most four probes run at once: with ten ids,
    /// four start and each finished probe starts the next until all ten are done. Each result is
    /// applied on the UI thread as it comes in.
    /// </summary>
    public void CheckHealth(IReadOnlyList<Guid> songIds)
    {
        if (songIds.Count == 0) return;
        CancelHealthCheck();
        var ids = songIds.ToList();
        IsCheckingHealth = true;
        HealthCheckDone = 0;
        HealthCheckTotal = ids.Count;
        HealthCheckProgress = 0;

        var cts = new CancellationTokenSource();
        _healthCheckCts = cts;

        var paths = _songs.ToDictionary(s => s.Id, s => s.FilePath);

        _ = Task.Run(async () =>
        {
            var results = new Dictionary<Guid, SongHealth>();
            var pending = new List<Task<(Guid id, SongHealth health)>>();
            var next = 0;

            while (next < ids.Count && pending.Count < 4)
                pending.Add(Probe(ids[next++], paths, cts.Token));

            while (pending.Count > 0)
            {
                var finished = await Task.WhenAny(pending);
                pending.Remove(finished);
                var (id, health) = await finished;
                // After a cancel the loop stops without applying this result or starting more
                // probes; probes already running are not awaited.
                if (cts.IsCancellationRequested) break;

                results[id] = health;
                // done is copied to a local, so the queued UI callback shows the count at this
                // moment rather than a later one.
                var done = results.Count;
                RunOnUi(() =>
                {
                    ApplyHealth(id, health);
                    HealthCheckDone = done;
                    HealthCheckProgress = (double)done / ids.Count;
                    RefreshMainArea();
                });

                if (next < ids.Count) pending.Add(Probe(ids[next++], paths, cts.Token));
            }

            RunOnUi(() =>
            {
                // A newer run that started after this one was cancelled owns the state and the
                // report.
                if (_healthCheckCts is not null && _healthCheckCts != cts) return;
                // After a cancel with no newer run, _healthCheckCts is already null, so this step
                // still runs and reports only the results gathered before the cancel.
                IsCheckingHealth = false;
                _healthCheckCts = null;
                PersistSongs();
                PublishHealthResult(ids, results);
                RefreshMainArea();
                RaisePlaylistsChanged();
            });
        }, cts.Token);
    }

    /// <summary>
    /// An id missing from the map is probed with an empty path. The token only stops a probe that
    /// has not started yet; CheckHealthAsync does not receive it.
    /// </summary>
    private static Task<(Guid, SongHealth)> Probe(Guid id, IReadOnlyDictionary<Guid, string> paths, CancellationToken token)
        => Task.Run(async () =>
        {
            var path = paths.TryGetValue(id, out var p) ? p : string.Empty;
            return (id, await WindowsMusicScanner.CheckHealthAsync(path));
        }, token);

    public void CancelHealthCheck()
    {
        // Signals the running worker and drops its source, so the worker's final step finds either
        // null or a newer source.
        _healthCheckCts?.Cancel();
        _healthCheckCts = null;
        if (IsCheckingHealth) IsCheckingHealth = false;
    }

    private void PublishHealthResult(IReadOnlyList<Guid> ids, IReadOnlyDictionary<Guid, SongHealth> results)
    {
        // One requested id with a result gives a notice for that song; anything else builds a
        // report. The report total covers all requested ids, but the counts cover only those with
        // results: five ids with two results after a cancel give a total of 5 and two counted
        // songs.
        if (ids.Count == 1 && results.TryGetValue(ids[0], out var singleHealth))
        {
            var title = _songs.FirstOrDefault(s => s.Id == ids[0])?.ShownTitle ?? "这首歌";
            HealthNotice = new SongHealthNotice(ids[0], title, singleHealth);
            return;
        }

        var missing = new List<Song>();
        var broken = new List<Song>();
        var ok = 0;
        var unknown = 0;

        foreach (var id in ids)
        {
            if (!results.TryGetValue(id, out var health)) continue;
            switch (health)
            {
                case SongHealth.Missing:
                    if (_songs.FirstOrDefault(s => s.Id == id) is { } missingSong) missing.Add(missingSong);
                    break;
                case SongHealth.Broken:
                    if (_songs.FirstOrDefault(s => s.Id == id) is { } brokenSong) broken.Add(brokenSong);
                    break;
                case SongHealth.Ok:
                    ok++;
                    break;
                default:
                    unknown++;
                    break;
            }
        }

        HealthReport = new SongHealthReport(ids.Count, ok, unknown, missing, broken, ids.ToList());
    }

    /// <summary>
    /// Missing and Ok also set Available, so PlaySong, which checks Available, follows the result
    /// of the check.
    /// </summary>
    private void ApplyHealth(Guid id, SongHealth health)
    {
        var song = _songs.FirstOrDefault(s => s.Id == id);
        if (song is null) return;
        song.Health = health;
        // Broken and Unknown leave Available as it was.
        if (health == SongHealth.Missing) song.Available = false;
        else if (health == SongHealth.Ok) song.Available = true;
    }

    /// <summary>
    /// Returns false for an unknown id or a blank path. The new path is marked available and Ok
    /// without a File.Exists check, and the open notice and report are cleared.
    /// </summary>
    public bool RelocateSong(Guid songId, string newPath)
    {
        var song = _songs.FirstOrDefault(s => s.Id == songId);
        if (song is null || string.IsNullOrWhiteSpace(newPath)) return false;
        var path = PathOps.Normalize(newPath);
        // A file that another song already uses is refused, so every FilePath stays unique for
        // Upsert.
        if (_songs.Any(s => s.Id != songId && s.FilePath == path)) return false;
        song.FilePath = path;
        song.Available = true;
        song.Health = SongHealth.Ok;
        PersistSongs();
        RefreshMainArea();
        HealthNotice = null;
        HealthReport = null;
        return true;
    }

    public void RemoveFromCurrentListOrLibrary(Guid songId)
    {
        // From problem report: if in playlist, remove from that list only; otherwise from library.
        if (SelectedPlaylist is { } playlist)
        {
            playlist.RemoveSong(songId);
            // The id also leaves the selection here, before RefreshMainArea would trim it.
            _selectedSongIds.Remove(songId);
            PersistPlaylists();
        }
        else
        {
            RemoveSongRecord(songId);
            _selectedSongIds.Remove(songId);
            PersistSongs();
            PersistPlaylists();
        }
        HealthNotice = null;
        RefreshMainArea();
        RaisePlaylistsChanged();
    }

    /// <summary>
    /// Runs the action inline on the UI thread or when no Application exists. Unlike OnUi,
    /// exceptions are not caught.
    /// </summary>
    private static void RunOnUi(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess()) dispatcher.BeginInvoke(action);
        else action();
    }

    public void SetPlaylistBgStyle(Guid playlistId, PlaylistBgStyle style)
    {
        var playlist = _playlists.FirstOrDefault(p => p.Id == playlistId);
        if (playlist is null) return;
        // Only this playlist's style changes; ApplyBgStyleToAllPlaylists sets the same style on
        // all of them.
        playlist.BgStyle = style;
        PersistPlaylists();
        RefreshMainArea();
        RaisePlaylistsChanged();
    }

    public void ApplyBgStyleToAllPlaylists(PlaylistBgStyle style)
    {
        foreach (var p in _playlists) p.BgStyle = style;
        PersistPlaylists();
        RefreshMainArea();
        RaisePlaylistsChanged();
    }

    /// <summary>
    /// Both methods write the whole list on every call.
    /// </summary>
    public void PersistSongs() => LocalStore.Save("songs.json", _songs);
    public void PersistPlaylists() => LocalStore.Save("playlists.json", _playlists);

    /// <summary>
    /// Reads state.json first, so fields not set here keep their stored values. Folders receives
    /// the live _folders list.
    /// </summary>
    public void SaveState()
    {
        var state = LocalStore.Load<PlaybackState>("state.json") ?? new PlaybackState();
        state.LastPlaylistID = _selectedPlaylistId;
        state.LastSongID = _player.CurrentSong?.Id;
        state.PositionMs = GetCurrentFilePositionMs();
        state.RepeatMode = (int)_player.Mode;
        state.Volume = _player.Volume;
        state.Folders = _folders;
        LocalStore.Save("state.json", state);
    }

    private int GetCurrentFilePositionMs()
    {
        if (_player.CurrentSong is not { } song) return 0;
        // The playback time is added to the clip start and the sum multiplied by 1000. A clip
        // start of 30 and a playback time of 12.5 give 42500; negative results become 0.
        var window = song.GetPlaybackWindow(song.DurationMs / 1000.0);
        return Math.Max(0, (int)((window.Start + _player.PlaybackTime) * 1000));
    }

    private void RestoreState(PlaybackState? state)
    {
        // A volume of 0.4 is kept, while 1.5 or NaN becomes 1. The saved playlist is selected
        // again only if it still exists, and the saved song is restored only if it exists and is
        // available.
        if (state is null) return;
        // A NaN, infinite or out-of-range volume falls back to 1, and an undefined repeat mode
        // falls back to ListLoop.
        _player.Volume = double.IsFinite(state.Volume) && state.Volume is >= 0 and <= 1 ? state.Volume : 1;
        var mode = (RepeatMode)(Enum.IsDefined(typeof(RepeatMode), state.RepeatMode) ? state.RepeatMode : (int)RepeatMode.ListLoop);
        _player.SetInitialMode(mode);

        if (state.LastPlaylistID is { } pid && _playlists.Any(p => p.Id == pid))
            _selectedPlaylistId = pid;

        if (state.LastSongID is { } sid &&
            _songs.FirstOrDefault(s => s.Id == sid && s.Available) is { } song)
        {
            // The queue is the playlist's ordered songs when the restored song is in that
            // playlist, otherwise the whole library in stored order.
            var queue = SelectedPlaylist is { } playlist
                ? OrderedSongs(playlist).Any(s => s.Id == song.Id) ? OrderedSongs(playlist) : _songs
                : _songs;
            _player.Restore(song, state.PositionMs, queue);
        }
    }

}
