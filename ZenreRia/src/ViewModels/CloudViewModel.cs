/*
 * Connects the local library view model to a cloud account client. It covers email-code login,
 * card redemption, single-playlist analysis and sync, backing up and sharing playlists or single
 * songs, previewing and claiming share codes, pulling selected cloud songs, and exporting or
 * importing backup packages. Most operations hash local files with SHA-256 and build a
 * CloudLibraryDocument. They then upload or download files keyed by hash and extension, and hand
 * the document and a hash-to-path map to CloudLibraryMerger, whose result replaces the library.
 * Busy and TransferProgress are the shared UI state. _syncedPlaylistIds records playlists synced
 * this session and gates CreateShareAsync.
 */
using System.Windows;
using System.Windows.Threading;
using EvteNor.Cloud;
using EvteNor.Models;
using EvteNor.Serialization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Globalization;
using EvteNor.Abstractions;
using EvteNor.Infrastructure;
using ZenreRia.Helpers;
using ZenreRia.Services;

namespace ZenreRia.ViewModels;

/// <summary>
/// Public cloud operations check login and membership first. On refusal they show a toast and
/// return null, false or zero instead of throwing.
/// </summary>
public sealed class CloudViewModel : BindableBase
{
    private readonly CloudClient _client;
    private readonly LibraryViewModel _library;
    private readonly IDialogService _dialog;
    /// <summary>
    /// Built here with the real file system, so every merge below touches actual files on disk.
    /// </summary>
    private readonly CloudLibraryMerger _merger;
    /// <summary>
    /// Raised on entry and lowered in a finally block by the long operations. No method here reads
    /// it before starting work, so it only drives the UI.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Held in memory only. It gains an id when ExecutePlaylistSyncAsync succeeds and is emptied on
    /// any logout, so it starts empty each session.
    /// </summary>
    private readonly HashSet<Guid> _syncedPlaylistIds = [];

    public CloudViewModel(CloudClient client, LibraryViewModel library, IDialogService dialog)
    {
        _client = client;
        _library = library;
        _dialog = dialog;
        _merger = new CloudLibraryMerger(SystemIOFileSystem.Instance);
        // Session changes raised by the client, including ones this class did not start, flow into
        // OnSessionChanged.
        _client.SessionChanged += OnSessionChanged;
    }

    private void OnSessionChanged(object? sender, CloudSessionChangedEventArgs e)
    {
        // Only a logout forgets which playlists were synced. Other kinds of change keep the set
        // and just refresh the bindings.
        if (e.Kind == CloudSessionChangeKind.Logout)
        {
            _syncedPlaylistIds.Clear();
        }
        // 无论哪种变化，都通知界面刷新云空间头部（登录状态、会员状态）。
        RefreshIdentity();
    }

    /// <summary>
    /// These three read straight from the client and raise no change events themselves. After any
    /// client state change, RefreshIdentity must run or the bindings go stale.
    /// </summary>
    public bool IsLoggedIn => _client.IsLoggedIn;
    public bool IsMember => _client.IsMember;
    public CloudUser? CurrentUser => _client.CurrentUser;

    public bool Busy
    {
        get => _busy;
        private set => SetProperty(ref _busy, value);
    }

    private CloudTransferProgress? _transferProgress;

    public CloudTransferProgress? TransferProgress
    {
        get => _transferProgress;
        private set => SetProperty(ref _transferProgress, value);
    }

    /// <summary>
    /// Exposes the live set, not a snapshot, so later syncs and logouts show through it.
    /// </summary>
    public IReadOnlyCollection<Guid> SyncedPlaylistIds => _syncedPlaylistIds;

    public bool IsPlaylistSynced(Guid playlistId) => _syncedPlaylistIds.Contains(playlistId);

    private void RefreshIdentity()
    {
        RaisePropertyChanged(nameof(IsLoggedIn));
        RaisePropertyChanged(nameof(IsMember));
        RaisePropertyChanged(nameof(CurrentUser));
    }

    /// <summary>
    /// The code is requested before the prompt opens, so a cancelled or blank prompt returns
    /// quietly after a code has already been sent. IsNullOrWhiteSpace also covers a null result
    /// from the prompt.
    /// </summary>
    public async Task LoginAsync(string email)
    {
        Busy = true;
        try
        {
            await _client.RequestCodeAsync(email);
            var code = await _dialog.PromptTextAsync("邮箱验证码登录", placeholder: "6 位数字验证码");
            if (string.IsNullOrWhiteSpace(code)) return;
            // Trimming lets a code pasted with surrounding spaces still verify.
            await _client.VerifyCodeAsync(email, code.Trim());
            RefreshIdentity();
            _dialog.Toast("登录成功");
        }
        catch (Exception ex)
        {
            await _dialog.ShowMessageAsync("登录失败", ex.Message);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// This has no Busy flag and no try block, so a failing client logout propagates to the caller.
    /// The set is cleared here directly rather than relying on the SessionChanged handler firing.
    /// </summary>
    public async Task LogoutAsync()
    {
        await _client.LogoutAsync();
        _syncedPlaylistIds.Clear();
        RefreshIdentity();
    }

    /// <summary>
    /// A blank key returns before Busy is set, with no message.
    /// </summary>
    public async Task RedeemAsync(string cardKey)
    {
        if (string.IsNullOrWhiteSpace(cardKey)) return;
        Busy = true;
        try
        {
            await _client.RedeemAsync(cardKey.Trim());
            RefreshIdentity();
            _dialog.Toast("兑换成功，会员或云空间额度已更新");
        }
        catch (Exception ex)
        {
            await _dialog.ShowMessageAsync("兑换失败", ex.Message);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// Read-only pass: it hashes every song in the playlist and compares against the cloud's hashes
    /// to return a plan, changing nothing locally or remotely. Every failure after the guards ends
    /// in a dialog and a null result.
    /// </summary>
    public async Task<PlaylistSyncPlan?> AnalyzePlaylistAsync(Guid playlistId)
    {
        if (!IsLoggedIn) { _dialog.Toast("请先登录"); return null; }
        if (!IsMember) { _dialog.Toast("开通会员后才能同步"); return null; }
        var playlist = _library.Playlists.FirstOrDefault(p => p.Id == playlistId);
        if (playlist is null) { _dialog.Toast("歌单不存在"); return null; }

        try
        {
            var cloud = await _client.PullDocumentAsync();
            // Cloud songs without a hash are dropped from the set. Comparison ignores case, so hex
            // in either case matches the lowercase hex from ComputeSha.
            var cloudShas = new HashSet<string>(cloud.Songs.Where(s => !string.IsNullOrEmpty(s.FileSha256)).Select(s => s.FileSha256!), StringComparer.OrdinalIgnoreCase);
            // ToDictionary throws on duplicate song ids. The outer catch reports that as an
            // analysis failure.
            var map = _library.Songs.ToDictionary(s => s.Id);
            // The id list is snapshotted so the count used in progress stays fixed across the
            // awaits.
            var ids = playlist.SongIDs.ToList();
            var uploads = new List<PlaylistSyncUpload>();
            var unreadable = 0;
            var processed = 0;
            foreach (var id in ids)
            {
                processed++;
                // An id missing from the library, a song flagged unavailable, or an absent file
                // all count as unreadable. A read or hash error in the try block below counts the
                // same way.
                if (!map.TryGetValue(id, out var song) || !song.Available || !File.Exists(song.FilePath))
                {
                    unreadable++;
                }
                else
                {
                    try
                    {
                        var sha = ComputeSha(song.FilePath);
                        var ext = Path.GetExtension(song.FilePath).TrimStart('.').ToLowerInvariant();
                        var size = new FileInfo(song.FilePath).Length;
                        uploads.Add(new PlaylistSyncUpload { Song = BuildCloudSong(song, sha, ext), FilePath = song.FilePath, Size = size });
                    }
                    catch { unreadable++; }
                }
                // song is null only when the id was not in the map, which is what the fallback
                // label covers. For example, the 3rd of 12 ids reports a fraction of 0.25.
                ReportProgress($"正在分析 {processed}/{ids.Count}", song?.ShownTitle ?? "不可读取", ids.Count > 0 ? (double)processed / ids.Count : 0);
                // Hashing is synchronous. Yielding gives the calling context a turn between files
                // so progress can render.
                await Task.Yield();
            }

            // An upload is pending only when its hash is absent from the cloud set, so identical
            // content already stored by any song is not sent again.
            var pendingUploads = uploads.Where(u => !cloudShas.Contains(u.Sha256)).ToList();
            // The document contains only readable songs. The playlist's cloud song list is cut to
            // those, in playlist order, so unreadable songs drop out of the cloud copy.
            var document = new CloudLibraryDocument
            {
                Format = "solratra-library",
                FormatVersion = 1,
                ExportedAt = Iso(DateTime.UtcNow),
                Platform = "windows",
                Songs = uploads.Select(u => u.Song).ToList(),
                Playlists = [new CloudPlaylist
                {
                    Uuid = playlist.Id.ToString(),
                    Name = playlist.Name,
                    SortType = playlist.SortType,
                    SongUuids = uploads.Select(u => u.Song.Uuid).ToList(),
                    CreatedAt = Iso(playlist.CreatedAt),
                    UpdatedAt = Iso(DateTime.UtcNow),
                    OrderIndex = _library.Playlists.IndexOf(playlist),
                    BgStyle = ToCloudBgStyle(playlist.BgStyle)
                }],
                PlaybackState = null
            };

            // Worked example: 10 ids, 2 unreadable and 8 readable, of which 5 hashes are already
            // in the cloud. That gives SongCount 8, UnreadableCount 2, UploadCount 3 and
            // CloudCount 5.
            var plan = new PlaylistSyncPlan
            {
                PlaylistId = playlist.Id,
                Name = playlist.Name,
                SongCount = uploads.Count,
                UnreadableCount = unreadable,
                TotalBytes = uploads.Sum(u => u.Size),
                UploadCount = pendingUploads.Count,
                UploadBytes = pendingUploads.Sum(u => u.Size),
                CloudCount = uploads.Count - pendingUploads.Count,
                Document = document,
                Uploads = uploads,
                PendingUploads = pendingUploads
            };
            // The final detail line is the same summary text the confirmation dialog shows.
            ReportProgress("分析完成", DescribePlan(plan), 1.0);
            return plan;
        }
        catch (Exception ex)
        {
            await _dialog.ShowMessageAsync("分析失败", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Runs a plan from AnalyzePlaylistAsync. Progress uses 0 to 0.7 for uploads and 0.7 to 1.0 for
    /// downloads. Busy is not set here. Any failure shows a dialog, returns false and leaves the
    /// synced set unchanged.
    /// </summary>
    public async Task<bool> ExecutePlaylistSyncAsync(PlaylistSyncPlan plan)
    {
        if (!IsLoggedIn) { _dialog.Toast("请先登录"); return false; }
        if (!IsMember) { _dialog.Toast("开通会员后才能同步"); return false; }
        try
        {
            // 1. 先上传本机独有的歌（秒传：云端已有的会跳过）。
            var uploadTotal = plan.PendingUploads.Count;
            var uploadIndex = 0;
            foreach (var item in plan.PendingUploads)
            {
                uploadIndex++;
                // Each upload gets its own slice of the 0 to 0.7 band. For example, item 2 of 4 at
                // half done reports 0.7 × (1 + 0.5) / 4 = 0.2625.
                var itemProgress = FileProgress(uploadIndex, uploadTotal, "上传", item.Title, start: 0, span: 0.7);
                await _client.UploadFileAsync(item.FilePath, item.Sha256, item.Ext, item.Size, itemProgress, item.Title);
                await Task.Yield();
            }
            // With nothing to upload, progress jumps straight to the start of the download band.
            if (uploadTotal == 0) ReportProgress("无需上传", "歌曲已全部在云端，正在更新歌单", 0.7);

            // 2. 再以歌单为存储单位上传曲目与歌单元数据。
            await _client.PushDocumentAsync(plan.Document);

            // 3. 拉回云端歌单的权威已存曲目清单；云端歌单存在就只下载它的曲目，否则回落本次计划。
            ReportProgress("更新云端歌单", "正在拉取歌单最新状态", 0.7);
            // The document is pulled again after the push so the song list used for downloading is
            // the one the server now holds for this playlist.
            var whole = await _client.PullDocumentAsync();
            var playlistUuid = plan.PlaylistId.ToString();
            var cloudPlaylist = whole.Playlists.FirstOrDefault(p => p.Uuid == playlistUuid);

            // 4. 只下载这张歌单的文件（而不是云端全部歌曲）。
            var songUuids = cloudPlaylist is not null
                ? new HashSet<string>(cloudPlaylist.SongUuids, StringComparer.OrdinalIgnoreCase)
                : plan.Document.Playlists.SelectMany(p => p.SongUuids).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // If the playlist is missing from the pulled document, the song ids from the plan's
            // own document are used instead.
            var songs = whole.Songs.Where(s => songUuids.Contains(s.Uuid)).ToList();
            // Only this playlist, or none when the cloud lacks it, is passed to the merger. Other
            // cloud playlists are left out of the merge.
            var filtered = new CloudLibraryDocument
            {
                Format = whole.Format,
                FormatVersion = whole.FormatVersion,
                ExportedAt = whole.ExportedAt,
                Platform = whole.Platform,
                Songs = songs,
                Playlists = cloudPlaylist is not null ? [cloudPlaylist] : [],
                PlaybackState = null
            };

            // The download band starts at 0.70 and spans 0.30, so it finishes at 1.0.
            var files = await DownloadSongsAsync(songs, "下载", start: 0.70, span: 0.30);
            // The merge takes the current library as input and its output replaces the whole
            // library.
            var (mergedSongs, mergedPlaylists) = _merger.Merge(_library.Songs, _library.Playlists, filtered, files);
            ApplyToLibrary(mergedSongs, mergedPlaylists);
            // The id is recorded only after the merge and replace succeed, which is what later
            // allows CreateShareAsync.
            _syncedPlaylistIds.Add(plan.PlaylistId);
            ReportProgress("同步完成", plan.Name, 1.0);
            _dialog.Toast($"歌单「{plan.Name}」同步完成");
            return true;
        }
        catch (Exception ex)
        {
            await _dialog.ShowMessageAsync("同步失败", ex.Message);
            return false;
        }
    }

    /// <summary>保持指定接口名称：先分析，再执行；带确认弹窗。</summary>
    public async Task SyncPlaylistAsync(Guid playlistId)
    {
        // A null plan means the guards or the analysis already told the user why.
        var plan = await AnalyzePlaylistAsync(playlistId);
        if (plan is null) return;
        // Declining the confirmation leaves the analysis progress showing and performs no upload.
        var confirmed = await _dialog.ConfirmAsync("同步歌单", $"{DescribePlan(plan)}\n\n是否开始同步这个歌单？", "开始同步");
        if (!confirmed) return;
        await ExecutePlaylistSyncAsync(plan);
    }

    /// <summary>
    /// Shows the plan's counts with byte totals formatted by FormatBytes.
    /// </summary>
    public static string DescribePlan(PlaylistSyncPlan plan)
        => $"可同步 {plan.SongCount} 首 · 总体积 {FormatBytes(plan.TotalBytes)}；" +
           $"需上传 {plan.UploadCount} 首（{FormatBytes(plan.UploadBytes)}）；" +
           $"已在云端 {plan.CloudCount} 首；不可读取 {plan.UnreadableCount} 首";

    /// <summary>
    /// All merge results go through here, so the library is always replaced wholesale, never
    /// patched.
    /// </summary>
    private void ApplyToLibrary(List<Song> songs, List<Playlist> playlists) => _library.ReplaceLibrary(songs, playlists);

    /// <summary>
    /// 把本机指定歌单生成一个可分享的链接（以歌单为单位）。
    /// 只分享歌单本身，不改动云空间里的其他歌单；歌单须已同步到云空间。
    /// </summary>
    /// <returns>分享结果；未开通会员/未同步/不存在时返回 null。</returns>
    public async Task<CloudShareResult?> CreateShareAsync(Guid playlistId, bool quiet = false)
    {
        // Sharing works only for playlists synced since the last logout or start-up, because the
        // synced set lives in memory.
        if (!IsMember) { _dialog.Toast("开通会员后才能分享"); return null; }
        if (!_syncedPlaylistIds.Contains(playlistId)) { _dialog.Toast("请先同步该歌单，再生成分享"); return null; }
        var playlist = _library.Playlists.FirstOrDefault(p => p.Id == playlistId);
        if (playlist is null) { _dialog.Toast("歌单不存在"); return null; }

        Busy = true;
        try
        {
            // 歌单（含其中歌曲）上传到云空间；接收方需要时可从云空间拉取文件。
            var document = await BuildPlaylistDocumentAsync(playlist);
            // The document is built before the files are uploaded. Its song list holds only
            // available songs whose files exist, and the upload step uses the same filter.
            await UploadPlaylistFilesAsync(playlist);
            // 只分享歌单本身：不带播放状态。
            var share = JsonSerializer.Deserialize<JsonElement>(JsonSerializer.Serialize(
                new { playlist = document.Playlists.Single(), songs = document.Songs }, SolratraJson.Options), SolratraJson.Options);
            // The share payload is an anonymous object holding the single playlist and its songs.
            // It is serialized with the library's JSON options and parsed back into a JsonElement.
            // Single() is safe because BuildPlaylistDocumentAsync always creates exactly one
            // playlist.
            var result = await _client.CreateShareAsync(share);
            // quiet suppresses only the success dialog. Guard toasts and failure dialogs still
            // appear.
            if (!quiet)
            {
                await _dialog.ShowMessageAsync("分享成功", $"分享码：{result.Code}\n链接：{ResolveShareUrl(result, _client.BaseUrl)}");
            }
            return result;
        }
        catch (Exception ex)
        {
            await _dialog.ShowMessageAsync("分享失败", ex.Message);
            return null;
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// 把分享结果里的可分享地址解析成可直接打开的绝对 URL。
    /// 服务端邀请链接优先；相对路径（以 "/" 开头）按当前服务地址拼接。
    /// </summary>
    public static string ResolveShareUrl(CloudShareResult result, string baseUrl)
    {
        // InviteUrl wins unless it is null or whitespace. If both are empty or null, the result is
        // an empty string.
        var raw = string.IsNullOrWhiteSpace(result.InviteUrl) ? result.Url : result.InviteUrl;
        if (string.IsNullOrEmpty(raw))
        {
            return string.Empty;
        }
        // 相对路径（以 "/" 开头）按当前服务地址拼接。
        if (raw.StartsWith('/') && !string.IsNullOrWhiteSpace(baseUrl))
        {
            // Trimming the base's trailing slash avoids a doubled slash. For example, a base
            // ending in "/" plus "/s/CODE" yields the base followed by a single "/s/CODE".
            return baseUrl.TrimEnd('/') + raw;
        }
        // Absolute addresses, or relative ones with no base, are returned as given.
        return raw;
    }

    /// <summary>
    /// 把本机一张歌单连同歌曲素材备份到当前账号云空间。
    /// 同步只会上传本次计划里的文件；备份整张歌单，会把该歌单当前的歌曲素材一起补上去。
    /// </summary>
    public async Task BackupPlaylistAsync(Guid playlistId)
    {
        // Unlike sync, this does not check login and does not compare against cloud hashes first.
        // Every available song in the playlist is passed to UploadFileAsync.
        if (!IsMember) { _dialog.Toast("开通会员后才能备份"); return; }
        Busy = true;
        try
        {
            // First throws if the id is gone. The catch below shows that as a backup failure.
            var playlist = _library.Playlists.First(p => p.Id == playlistId);
            var document = await BuildPlaylistDocumentAsync(playlist);
            await UploadPlaylistFilesAsync(playlist);
            // The document is pushed only after all files are uploaded, so it references files
            // already sent.
            await _client.PushDocumentAsync(document);
            _dialog.Toast($"列表「{playlist.Name}」已备份到云端");
        }
        catch (Exception ex)
        {
            await _dialog.ShowMessageAsync("备份失败", ex.Message);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// 把单首本机歌曲素材备份到当前账号云空间，不改动任何歌单。
    /// 已在云端（秒传）则跳过上传，只登记歌曲元数据与文件归属。
    /// </summary>
    public async Task BackupSongAsync(Song song)
    {
        // Pushes a document holding only this song and an empty playlist list.
        if (!IsMember) { _dialog.Toast("云端功能需要先开通会员"); return; }
        Busy = true;
        try
        {
            var cloud = await UploadSingleSongAsync(song);
            var document = new CloudLibraryDocument
            {
                ExportedAt = Iso(DateTime.UtcNow),
                Platform = "windows",
                Songs = [cloud],
                Playlists = [],
            };
            await _client.PushDocumentAsync(document);
            _dialog.Toast($"歌曲「{song.ShownTitle}」已备份到云端");
        }
        catch (Exception ex)
        {
            await _dialog.ShowMessageAsync("备份失败", ex.Message);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// 把单首本机歌曲素材上传到当前账号云空间，并生成一次性分享码。
    /// 必须先上传文件，否则接收方无法下载；分享的是一张只包含这首歌的歌单。
    /// 已在云端（秒传）则略过上传，直接生成分享码。
    /// </summary>
    public async Task ShareSongAsync(Song song)
    {
        // The shared playlist is built only for the share payload and is never added to the local
        // library.
        if (!IsMember) { _dialog.Toast("云端功能需要先开通会员"); return; }
        Busy = true;
        try
        {
            // 先把歌曲文件上传到云端（已在云端则秒传）。
            var cloud = await UploadSingleSongAsync(song);
            var now = Iso(DateTime.UtcNow);
            // A fresh lowercase uuid is made for each share, so sharing the same song twice
            // produces two different playlists.
            var playlist = new CloudPlaylist
            {
                Uuid = Guid.NewGuid().ToString().ToLowerInvariant(),
                Name = song.ShownTitle,
                SortType = PlaylistSortType.Default,
                SongUuids = [cloud.Uuid],
                CreatedAt = now,
                UpdatedAt = now,
            };
            // 不携带播放状态，接收方只会拿到这张单首歌曲的歌单。
            var share = JsonSerializer.Deserialize<JsonElement>(
                JsonSerializer.Serialize(new { playlist, songs = new[] { cloud } }, SolratraJson.Options), SolratraJson.Options);
            var result = await _client.CreateShareAsync(share);
            await _dialog.ShowMessageAsync("分享码已生成", $"歌曲「{song.ShownTitle}」\n\n分享码：{result.Code}\n链接：{ResolveShareUrl(result, _client.BaseUrl)}\n\n把分享码或链接发给朋友，对方登录后在云空间领取。");
        }
        catch (Exception ex)
        {
            await _dialog.ShowMessageAsync("分享失败", ex.Message);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>把云端已有的这首歌下载到本机（云端必须已有该歌曲）。</summary>
    public async Task SyncSongToLocalAsync(Song song)
    {
        // Looks up the cloud copy by the local song's id rather than by file hash.
        if (!IsMember) { _dialog.Toast("云端功能需要先开通会员"); return; }
        Busy = true;
        try
        {
            // Guid.ToString gives lowercase hyphenated text. The comparison here is an exact
            // string match, unlike the case-insensitive sets used elsewhere.
            var cloud = (await _client.PullDocumentAsync()).Songs.FirstOrDefault(s => s.Uuid == song.Id.ToString());
            // Both the hash and the extension are needed to name the downloaded file, so lacking
            // either counts as not in the cloud.
            if (cloud?.FileSha256 is null || cloud.FileExt is null)
            {
                throw new InvalidOperationException("云端还没有这首歌，请先备份后再同步到本机");
            }
            var path = await _client.DownloadToCloudLibraryAsync(cloud.FileSha256, cloud.FileExt, title: song.ShownTitle, expectedBytes: cloud.FileSize);
            // The downloaded path is attached to the existing song id instead of running a merge.
            _library.AttachCloudFile(song.Id, path);
            _dialog.Toast($"歌曲「{song.ShownTitle}」已从云端下载到本机");
        }
        catch (Exception ex)
        {
            await _dialog.ShowMessageAsync("同步失败", ex.Message);
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>把一首歌的文件上传到云空间（已在云端则秒传），并返回对应的元数据。</summary>
    private async Task<CloudSong> UploadSingleSongAsync(Song song)
    {
        // The same availability and existence test used when building documents, but here it
        // throws, so the callers' catch blocks show the message.
        if (!song.Available || !File.Exists(song.FilePath))
        {
            throw new InvalidOperationException("该歌曲文件不可用");
        }
        var sha = ComputeSha(song.FilePath);
        var ext = Path.GetExtension(song.FilePath).TrimStart('.').ToLowerInvariant();
        // No progress reporter is passed, so single-song uploads do not update TransferProgress.
        await _client.UploadFileAsync(song.FilePath, sha, ext, new FileInfo(song.FilePath).Length);
        return BuildCloudSong(song, sha, ext);
    }

    // ---- 分享连接（领取） ----

    /// <summary>
    /// 查看分享码/链接对应的曲库（只预览，不写入本机）。
    /// 支持裸分享码，或 <c>https://域名/s/&lt;分享码&gt;</c> 链接。
    /// </summary>
    public async Task<CloudSharePreview?> PreviewShareAsync(string codeOrUrl)
    {
        // Any input that does not normalize to exactly 6 characters is rejected before a network
        // call. A null or blank input becomes an empty string and fails here.
        var code = NormalizeShareCode(codeOrUrl);
        if (code.Length != 6)
        {
            _dialog.Toast("请输入 6 位分享码或分享链接");
            return null;
        }

        try
        {
            // 查看不校验登录与会员；这些校验放到领取阶段。
            return await _client.GetSharePreviewAsync(code);
        }
        catch (Exception ex)
        {
            await _dialog.ShowMessageAsync("查看失败", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 领取分享码对应的曲库：先把它落到本机在线文件库（复用同一份下载/去重管线），
    /// 再把其中的歌单合并进本机曲库。领取后歌单即为本机歌单，可直接播放与编辑。
    /// </summary>
    public async Task<bool> ClaimShareAsync(string codeOrUrl)
    {
        // Both a login and membership are required here, although preview needs neither.
        if (!IsLoggedIn) { _dialog.Toast("请先登录"); return false; }
        if (!IsMember) { _dialog.Toast("开通会员后才能领取分享"); return false; }
        var code = NormalizeShareCode(codeOrUrl);
        if (code.Length != 6)
        {
            _dialog.Toast("请输入 6 位分享码或分享链接");
            return false;
        }

        Busy = true;
        try
        {
            // The preview call resolves the code to the share's id, and the claim is made by that
            // id.
            var preview = await _client.GetSharePreviewAsync(code);
            var (claim, files) = await _client.ClaimShareAsync(preview.Id);
            // A claim without a document is turned into an exception so it reaches the same
            // failure dialog.
            if (claim.Document is null)
            {
                throw new InvalidOperationException("分享内容为空");
            }

            // 下载分享曲库携带的歌曲文件到本机在线文件库（内容寻址，已存在则跳过）。
            var attached = await DownloadSharedFilesAsync(files);

            // 用分享下来的歌单骨架合并本机曲库。
            var sharedShas = files.Select(f => f.Sha256).Where(s => !string.IsNullOrEmpty(s)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // 只保留分享文件包中的歌，并据此裁剪歌单曲目；否则领取"单曲分享"
            // （一张关联整张歌单、却只含一首歌的包）会把整张歌单一起建出来。没有曲目的歌单不建。
            var sharedSongs = claim.Document.Songs.Where(s => !string.IsNullOrEmpty(s.FileSha256) && sharedShas.Contains(s.FileSha256!)).ToList();
            // Example: the shared document lists a playlist of 20 songs, but the file bundle
            // carries one song's hash. sharedSongs then holds 1 song, the playlist is cut to that
            // song, and playlists left with no songs are dropped.
            var sharedUuids = sharedSongs.Select(s => s.Uuid).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // New CloudPlaylist objects are built rather than editing the claimed document's
            // playlists in place.
            var sharedPlaylists = claim.Document.Playlists
                .Select(p => new CloudPlaylist
                {
                    Uuid = p.Uuid, Name = p.Name, SortType = p.SortType,
                    SongUuids = p.SongUuids.Where(sharedUuids.Contains).ToList(),
                    CreatedAt = p.CreatedAt, UpdatedAt = p.UpdatedAt, OrderIndex = p.OrderIndex, BgStyle = p.BgStyle
                })
                .Where(p => p.SongUuids.Count > 0)
                .ToList();
            var document = new CloudLibraryDocument
            {
                Format = claim.Document.Format, FormatVersion = claim.Document.FormatVersion, ExportedAt = claim.Document.ExportedAt,
                Platform = claim.Document.Platform, Songs = sharedSongs, Playlists = sharedPlaylists,
                PlaybackState = null
            };
            // attached maps each bundle hash to its local path. Songs whose hash has no entry
            // there have no local file to merge.
            var (mergedSongs, mergedPlaylists) = _merger.Merge(_library.Songs, _library.Playlists, document, attached);
            ApplyToLibrary(mergedSongs, mergedPlaylists);

            // The completion line uses the title returned by the preview.
            ReportProgress("领取完成", preview.Title, 1.0);
            _dialog.Toast("领取成功，分享的歌单已加入曲库");
            return true;
        }
        catch (Exception ex)
        {
            await _dialog.ShowMessageAsync("领取失败", ex.Message);
            return false;
        }
        finally
        {
            Busy = false;
        }
    }

    /// <summary>
    /// 从 6 位分享码或分享链接里解析出分享码。
    /// 兼容裸分享码（可含空格/小写）、<c>/s/&lt;分享码&gt;</c> 路径链接以及 <c>?code=&lt;分享码&gt;</c> 查询参数。
    /// </summary>
    public static string NormalizeShareCode(string? raw)
    {
        // Null becomes an empty string, which the callers' length check rejects.
        var text = (raw ?? string.Empty).Trim();

        // 链接里 "/s/<分享码>" 紧跟分享码，样例：https://hostname/s/URWSYA?xxx
        var sIndex = text.IndexOf("/s/", StringComparison.OrdinalIgnoreCase);
        // A path segment is preferred over a query parameter. For example, "/s/abc123?x=1" leaves
        // "abc123?x=1", which the cut below reduces to "ABC123".
        if (sIndex >= 0)
        {
            text = text[(sIndex + 3)..];
        }
        else
        {
            // 兼容 ?code=<分享码> 查询参数。
            var codeIndex = text.IndexOf("code=", StringComparison.OrdinalIgnoreCase);
            // "code=" is found anywhere in the text. For example, "?code=xy12ab&t=1" leaves
            // "xy12ab&t=1" and ends as "XY12AB".
            if (codeIndex >= 0)
            {
                text = text[(codeIndex + 5)..];
            }
        }

        // 截掉其后的查询串、路径片段、fragment 或空白，余下即分享码本身。
        var end = text.IndexOfAny(['?', '/', '#', '&', ' ']);
        // Everything from the first "?", "/", "#", "&" or space onward is removed. Because the
        // text was already trimmed, only an inner space can trigger the space cut.
        if (end >= 0)
        {
            text = text[..end];
        }
        // Codes are compared in uppercase, so lowercase input matches.
        return text.ToUpperInvariant();
    }

    /// <summary>
    /// 从云端拉取（pull）当前账号上传到云空间的全部曲库文档。
    /// 未登录、未开通会员或拉取失败时返回 null 并提示用户。
    /// </summary>
    public async Task<CloudLibraryDocument?> FetchCloudLibraryAsync()
    {
        // Returns the full cloud document without writing anything locally.
        if (!IsLoggedIn) { _dialog.Toast("请先登录"); return null; }
        if (!IsMember) { _dialog.Toast("开通会员后才能拉取云端内容"); return null; }
        try
        {
            return await _client.PullDocumentAsync();
        }
        catch (Exception ex)
        {
            await _dialog.ShowMessageAsync("拉取失败", ex.Message);
            return null;
        }
    }

    /// <summary>
    /// 按选中的歌曲 UUID 集合从云端拉取数据：只拉取选中歌曲（文件 + 元数据）
    /// 及其所属歌单，合并进本机曲库。返回新拉取的歌曲数量（0 表示无需变更或取消）。
    /// </summary>
    public async Task<int> PullSelectionAsync(IReadOnlyCollection<string> songUuids)
    {
        // An empty selection returns zero before any network call and without a toast.
        if (!IsLoggedIn) { _dialog.Toast("请先登录"); return 0; }
        if (!IsMember) { _dialog.Toast("开通会员后才能拉取云端内容"); return 0; }
        if (songUuids.Count == 0) return 0;
        try
        {
            // Selected uuids match cloud song uuids regardless of case.
            var selected = new HashSet<string>(songUuids, StringComparer.OrdinalIgnoreCase);
            var cloud = await _client.PullDocumentAsync();
            var songs = cloud.Songs.Where(s => selected.Contains(s.Uuid)).ToList();
            if (songs.Count == 0)
            {
                _dialog.Toast("选中的歌曲不在云端");
                return 0;
            }
            // 只保留含选中歌曲的歌单，并只保留其中被选中的成员。
            var playlists = new List<CloudPlaylist>();
            // Each playlist keeps only its selected members, in their cloud order. Playlists with
            // no selected songs are skipped entirely.
            foreach (var pl in cloud.Playlists)
            {
                var members = pl.SongUuids.Where(selected.Contains).ToList();
                if (members.Count == 0) continue;
                playlists.Add(new CloudPlaylist
                {
                    Uuid = pl.Uuid, Name = pl.Name, SortType = pl.SortType,
                    SongUuids = members, CreatedAt = pl.CreatedAt, UpdatedAt = pl.UpdatedAt, OrderIndex = pl.OrderIndex, BgStyle = pl.BgStyle
                });
            }
            // 构造一个只含选中部分的文档，交给合并器：只下载并合并这些歌曲文件。
            var filtered = new CloudLibraryDocument
            {
                Format = cloud.Format, FormatVersion = cloud.FormatVersion, ExportedAt = cloud.ExportedAt,
                Platform = cloud.Platform, Songs = songs, Playlists = playlists,
                PlaybackState = null
            };
            // Downloads use the whole progress range, from 0 to 1.
            var files = await DownloadSongsAsync(songs, "下载", start: 0, span: 1.0);
            var (mergedSongs, mergedPlaylists) = _merger.Merge(_library.Songs, _library.Playlists, filtered, files);
            ApplyToLibrary(mergedSongs, mergedPlaylists);
            ReportProgress("拉取完成", $"{songs.Count} 首已加入本机曲库", 1.0);
            _dialog.Toast($"已拉取 {songs.Count} 首到本机");
            // The count is the number of selected songs found in the cloud, including those whose
            // files were already present locally.
            return songs.Count;
        }
        catch (Exception ex)
        {
            await _dialog.ShowMessageAsync("拉取失败", ex.Message);
            return 0;
        }
    }

    /// <summary>
    /// Builds a case-insensitive map from hash to local path. Each song's file is looked for first
    /// in the cloud library folder under "hash.ext", then in a library song with the same id whose
    /// file still hashes to that value, and is downloaded only if both fail. Songs lacking a hash
    /// or extension are skipped and get no entry. Only downloaded songs count toward progress.
    /// </summary>
    private async Task<Dictionary<string, string>> DownloadSongsAsync(IEnumerable<CloudSong> songs, string action, double start = 0, double span = 1.0)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var missing = new List<CloudSong>();
        foreach (var song in songs)
        {
            if (string.IsNullOrEmpty(song.FileSha256) || string.IsNullOrEmpty(song.FileExt)) continue;
            var cached = Path.Combine(AppInfo.CloudLibraryDirectory, $"{song.FileSha256}.{song.FileExt}");
            if (File.Exists(cached)) { result[song.FileSha256!] = cached; continue; }
            // 本机曲库里同一首歌的文件 SHA 仍匹配时，直接指向现有文件，避免重复下载。
            var existing = _library.Songs.FirstOrDefault(s => s.Id.ToString() == song.Uuid);
            // This hashes the whole existing file, so each candidate costs a full read.
            if (existing is not null && File.Exists(existing.FilePath) &&
                string.Equals(ComputeSha(existing.FilePath), song.FileSha256, StringComparison.OrdinalIgnoreCase))
            {
                result[song.FileSha256!] = existing.FilePath;
                continue;
            }
            missing.Add(song);
        }

        var total = missing.Count;
        var index = 0;
        foreach (var song in missing)
        {
            index++;
            var sha = song.FileSha256!;
            var ext = song.FileExt!;
            // The display title is preferred when present.
            var title = string.IsNullOrEmpty(song.DisplayTitle) ? song.Title : song.DisplayTitle;
            var fileProgress = FileProgress(index, total, action, title, start, span);
            result[sha] = await _client.DownloadToCloudLibraryAsync(sha, ext, progress: fileProgress, title: title, expectedBytes: song.FileSize);
        }
        // With nothing to download, progress jumps to the end of the band, for example 0.7 + 0.3 =
        // 1.0 during a playlist sync.
        if (total == 0) ReportProgress("无需下载", "歌曲文件已在本机", start + span);
        return result;
    }

    /// <summary>
    /// 下载分享曲库携带的歌曲文件到本机在线文件库（已存在则跳过）。
    /// </summary>
    private async Task<Dictionary<string, string>> DownloadSharedFilesAsync(List<CloudSharedFile> files)
    {
        // Same cache-first pattern as DownloadSongsAsync, but without the check against existing
        // library songs. Every download is labelled with a generic title and spans the full
        // progress range.
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var missing = new List<CloudSharedFile>();
        foreach (var item in files)
        {
            if (string.IsNullOrEmpty(item.Sha256) || string.IsNullOrEmpty(item.Ext)) continue;
            var cached = Path.Combine(AppInfo.CloudLibraryDirectory, $"{item.Sha256}.{item.Ext}");
            if (File.Exists(cached)) { result[item.Sha256!] = cached; continue; }
            missing.Add(item);
        }

        var total = missing.Count;
        var index = 0;
        foreach (var item in missing)
        {
            index++;
            var fileProgress = FileProgress(index, total, "领取下载", "分享歌曲", start: 0, span: 1.0);
            result[item.Sha256!] = await _client.DownloadToCloudLibraryAsync(item.Sha256!, item.Ext!, progress: fileProgress);
        }
        return result;
    }

    /// <summary>
    /// Hashes every available library song and passes the document, the file list and the
    /// destination to BackupPackage.Export. The export itself is called synchronously on the
    /// caller's thread.
    /// </summary>
    public async Task ExportBackupAsync(string destinationPath)
    {
        Busy = true;
        try
        {
            var document = await BuildDocumentAsync();
            var files = new List<PackageFile>();
            foreach (var song in _library.Songs)
            {
                if (!song.Available || !File.Exists(song.FilePath)) continue;
                var sha = ComputeSha(song.FilePath);
                var ext = Path.GetExtension(song.FilePath).TrimStart('.').ToLower();
                files.Add(new PackageFile(sha, ext, song.FilePath));
            }
            // Each PackageFile carries a hash, an extension and the source path, and the
            // document's songs are hashed from the same files.
            BackupPackage.Export(document, files, destinationPath, SystemIOFileSystem.Instance);
            _dialog.Toast("备份已导出");
        }
        catch (Exception ex)
        {
            await _dialog.ShowMessageAsync("导出失败", ex.Message);
        }
        finally { Busy = false; }
    }

    /// <summary>
    /// The import runs synchronously. The only await is the failure dialog, and the imported files
    /// map feeds the same merger as the cloud paths.
    /// </summary>
    public async Task ImportBackupAsync(string zipPath)
    {
        Busy = true;
        try
        {
            var result = BackupPackage.Import(zipPath, AppInfo.CloudLibraryDirectory, SystemIOFileSystem.Instance);
            var (songs, playlists) = _merger.Merge(_library.Songs, _library.Playlists, result.Document, result.Files);
            ApplyToLibrary(songs, playlists);
            _dialog.Toast("备份已导入并合并");
        }
        catch (Exception ex)
        {
            await _dialog.ShowMessageAsync("导入失败", ex.Message);
        }
        finally { Busy = false; }
    }

    /// <summary>
    /// Covers the whole library. Songs that are unavailable or missing on disk are left out of
    /// Songs, while playlist song lists keep every id. OrderIndex follows each playlist's position
    /// in the library.
    /// </summary>
    private async Task<CloudLibraryDocument> BuildDocumentAsync()
    {
        var cloudSongs = new List<CloudSong>();
        foreach (var song in _library.Songs)
        {
            if (!song.Available || !File.Exists(song.FilePath)) continue;
            var sha = ComputeSha(song.FilePath);
            var ext = Path.GetExtension(song.FilePath).TrimStart('.').ToLower();
            cloudSongs.Add(BuildCloudSong(song, sha, ext));
            await Task.Yield();
        }
        var cloudPlaylists = _library.Playlists.Select((p, index) => new CloudPlaylist
        {
            Uuid = p.Id.ToString(),
            Name = p.Name,
            SortType = p.SortType,
            SongUuids = p.SongIDs.Select(g => g.ToString()).ToList(),
            CreatedAt = Iso(p.CreatedAt),
            UpdatedAt = Iso(p.CreatedAt),
            OrderIndex = index,
            BgStyle = ToCloudBgStyle(p.BgStyle)
        }).ToList();

        return new CloudLibraryDocument
        {
            Format = "solratra-library",
            FormatVersion = 1,
            ExportedAt = Iso(DateTime.UtcNow),
            Platform = "windows",
            Songs = cloudSongs,
            Playlists = cloudPlaylists,
            PlaybackState = null
        };
    }

    /// <summary>把单张歌单（及其中可用的本机歌曲）生成待上传的曲库文档，不含其他歌单与播放状态。</summary>
    private async Task<CloudLibraryDocument> BuildPlaylistDocumentAsync(Playlist playlist)
    {
        // Songs are visited in playlist order, so the single playlist's SongUuids keep that order
        // minus any unusable songs.
        var map = _library.Songs.ToDictionary(s => s.Id);
        var cloudSongs = new List<CloudSong>();
        foreach (var id in playlist.SongIDs)
        {
            if (!map.TryGetValue(id, out var song) || !song.Available || !File.Exists(song.FilePath)) continue;
            var sha = ComputeSha(song.FilePath);
            var ext = Path.GetExtension(song.FilePath).TrimStart('.').ToLowerInvariant();
            cloudSongs.Add(BuildCloudSong(song, sha, ext));
            await Task.Yield();
        }
        return new CloudLibraryDocument
        {
            Format = "solratra-library",
            FormatVersion = 1,
            ExportedAt = Iso(DateTime.UtcNow),
            Platform = "windows",
            Songs = cloudSongs,
            Playlists = new List<CloudPlaylist>
            {
                new()
                {
                    Uuid = playlist.Id.ToString(),
                    Name = playlist.Name,
                    SortType = playlist.SortType,
                    SongUuids = cloudSongs.Select(s => s.Uuid).ToList(),
                    CreatedAt = Iso(playlist.CreatedAt),
                    UpdatedAt = Iso(DateTime.UtcNow),
                    OrderIndex = _library.Playlists.IndexOf(playlist),
                    BgStyle = ToCloudBgStyle(playlist.BgStyle)
                }
            },
            PlaybackState = null
        };
    }

    /// <summary>把该歌单中可用的本机歌曲上传到云空间（已在云端则由服务端秒传跳过）。</summary>
    private async Task UploadPlaylistFilesAsync(Playlist playlist)
    {
        // Uses the same skip rule as BuildPlaylistDocumentAsync, so the uploaded files match the
        // document's songs.
        var map = _library.Songs.ToDictionary(s => s.Id);
        foreach (var id in playlist.SongIDs)
        {
            if (!map.TryGetValue(id, out var song) || !song.Available || !File.Exists(song.FilePath)) continue;
            var sha = ComputeSha(song.FilePath);
            var ext = Path.GetExtension(song.FilePath).TrimStart('.').ToLowerInvariant();
            await _client.UploadFileAsync(song.FilePath, sha, ext, new FileInfo(song.FilePath).Length);
        }
    }

    /// <summary>
    /// Missing play start or end points are written as -1. Both timestamps come from the date the
    /// song was added.
    /// </summary>
    private static CloudSong BuildCloudSong(Song song, string sha, string ext)
    {
        return new CloudSong
        {
            Uuid = song.Id.ToString(),
            Title = song.Title,
            DisplayTitle = song.DisplayTitle,
            Artist = song.Artist,
            Album = song.Album,
            DurationMs = song.DurationMs,
            FileSha256 = sha,
            FileExt = ext,
            FileSize = new FileInfo(song.FilePath).Length,
            LyricsSha256 = null,
            PlayStartMs = song.PlayStartMs ?? -1,
            PlayEndMs = song.PlayEndMs ?? -1,
            CreatedAt = Iso(song.DateAdded),
            UpdatedAt = Iso(song.DateAdded),
            Health = song.Health.RawValue()
        };
    }

    /// <summary>
    /// Null stays null. Otherwise the four style values are copied one to one.
    /// </summary>
    private static CloudBgStyle? ToCloudBgStyle(PlaylistBgStyle? style)
    {
        if (style is null) return null;
        return new CloudBgStyle { Color = style.Color, Color2 = style.Color2, Opacity = style.Opacity, Gradient = style.Gradient };
    }

    /// <summary>
    /// A value that is not already UTC is converted with ToUniversalTime, which treats an
    /// Unspecified kind as local time. The output has second precision and a "Z" suffix.
    /// </summary>
    private static string Iso(DateTime value)
    {
        var utc = value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
        return utc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Returns 64 lowercase hex characters, reading the file as a stream rather than loading it
    /// whole.
    /// </summary>
    private static string ComputeSha(string path)
    {
        using var sha = SHA256.Create();
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Uses 1024-based units. For example, 1023 gives "1023 B" and 1536 gives "1.5 KB". The decimal
    /// separator follows the current culture.
    /// </summary>
    private static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024L * 1024) return $"{bytes / 1024.0:0.0} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / 1024.0 / 1024.0:0.0} MB";
        return $"{bytes / 1024.0 / 1024.0 / 1024.0:0.00} GB";
    }

    /// <summary>
    /// Maps one file's own 0 to 1 progress into its slice of [start, start + span]. For example,
    /// file 3 of 5 at 0.4 with start 0 and span 1 reports (2 + 0.4) / 5 = 0.48.
    /// </summary>
    private IProgress<CloudTransferProgress> FileProgress(int index, int total, string action, string name, double start, double span)
    {
        return new InlineProgress(progress =>
        {
            var local = Math.Clamp(progress.Fraction, 0, 1);
            // With a total of zero there are no slices, so the end of the band is reported.
            var fraction = total > 0 ? start + span * ((index - 1 + local) / total) : start + span;
            ReportProgress($"{action} {index}/{total} · {fraction * 100:0}%", $"{name} · {progress.Detail}", fraction);
        });
    }

    /// <summary>
    /// May be called from worker threads through the progress callbacks. Updates are marshalled to
    /// the UI dispatcher because TransferProgress is a bound property.
    /// </summary>
    private void ReportProgress(string title, string detail, double fraction)
    {
        var progress = new CloudTransferProgress { Title = title, Detail = detail, Fraction = Math.Clamp(fraction, 0, 1) };
        // Without a WPF application, as when none is running, the property is set on the current
        // thread.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(new Action(() => TransferProgress = progress));
            return;
        }
        TransferProgress = progress;
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, this calls the callback synchronously on whichever thread reports.
    /// ReportProgress is responsible for getting the update onto the UI thread.
    /// </summary>
    private sealed class InlineProgress(Action<CloudTransferProgress> report) : IProgress<CloudTransferProgress>
    {
        public void Report(CloudTransferProgress value) => report(value);
    }
}
