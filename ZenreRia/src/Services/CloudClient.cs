/*
 * Wraps the cloud service's HTTP API for the desktop client: sign-in and device sessions, profile
 * and membership, store data, audio upload and download, library sync, shares, AI tasks and
 * points. Most endpoint methods go through SendAsync, which uses RawSendAsync to build a JSON
 * request with the bearer token and device header, and on a 401 refreshes the tokens once and
 * retries. The access token, refresh token and current user are shared state. CommitSession,
 * TryRefreshAsync and ClearLocalSession change them, persist them through CredentialStorage and
 * bump a revision counter, which lets a refresh or web-session adoption that runs at the same time
 * notice that the session changed under it. Each change is announced through SessionChanged,
 * marshalled to the WPF dispatcher when one exists.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvteNor.Cloud;
using ZenreRia.Helpers;
using Microsoft.Win32;
using EvteNor.Serialization;

namespace ZenreRia.Services;

/// <summary>
/// Each instance holds at most one session, made of an access token, a refresh token and a user.
/// Only the refresh flight is taken under a lock. The token and user fields are plain assignments,
/// and only the revision counter uses atomic updates.
/// </summary>
public sealed class CloudClient
{
    /// <summary>
    /// A single client created with default settings serves every request in this class, including
    /// the upload PUT and direct downloads.
    /// </summary>
    private readonly HttpClient _http = new();
    /// <summary>
    /// Stored without a trailing slash. Every path appended to it starts with '/', so the trimming
    /// keeps URLs free of a double slash.
    /// </summary>
    private string _baseUrl;
    private string? _accessToken;
    private string? _refreshToken;
    /// <summary>
    /// Bumped on every login, refresh, profile publish and logout. Callers capture it before
    /// awaiting and compare afterwards to detect a session change that happened in between.
    /// </summary>
    private int _sessionRevision;
    /// <summary>
    /// The refresh currently in progress, if any. Concurrent 401s await this same task instead of
    /// each spending the refresh token.
    /// </summary>
    private Task<bool>? _refreshFlight;
    private readonly object _refreshGate = new();

    public CloudClient(string baseUrl)
    {
        // Tokens saved by an earlier run are restored here, so IsLoggedIn can be true before any
        // request. CurrentUser stays null until GetMeAsync or a login fills it.
        _baseUrl = baseUrl.TrimEnd('/');
        var (access, refresh) = CredentialStorage.Load();
        _accessToken = access;
        _refreshToken = refresh;
    }

    public event EventHandler<CloudSessionChangedEventArgs>? SessionChanged;
    /// <summary>
    /// Read with Volatile so a thread polling the counter sees increments made on other threads by
    /// Interlocked.
    /// </summary>
    public int SessionRevision => Volatile.Read(ref _sessionRevision);

    public CloudUser? CurrentUser { get; private set; }
    /// <summary>
    /// True whenever an access token is present, whether or not the server still accepts it;
    /// EnsureFreshAccessTokenAsync is the call that checks with the server.
    /// </summary>
    public bool IsLoggedIn => !string.IsNullOrEmpty(_accessToken);
    public bool IsMember => CurrentUser?.IsMember == true;
    public string? AccessToken => _accessToken;
    public string BaseUrl => _baseUrl;

    /// <summary>
    /// Only later requests use the new host. The tokens already held are kept and are sent with
    /// authenticated requests to it.
    /// </summary>
    public void SetBaseUrl(string baseUrl)
    {
        _baseUrl = baseUrl.TrimEnd('/');
    }

    /// <summary>
    /// Computed once per process, the first time the class is used, and sent as X-Device-Id and as
    /// deviceId in login payloads.
    /// </summary>
    private static readonly string DeviceId = LoadOrCreateDeviceId();

    private static string LoadOrCreateDeviceId()
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(@"Software\ElreVia");
            // An empty stored value is treated as missing, so a new ID replaces it.
            if (key?.GetValue("DeviceId") is string existing && existing.Length > 0)
                return existing;
            // The "N" format gives 32 hex digits with no hyphens.
            var id = Guid.NewGuid().ToString("N");
            key?.SetValue("DeviceId", id);
            return id;
        }
        catch
        {
            // If the registry cannot be opened or written, the ID is random for this process only
            // and changes on every run.
            return Guid.NewGuid().ToString("N");
        }
    }

    /// <summary>
    /// Serializes request bodies and deserializes responses in RawSendAsync, so every endpoint
    /// shares one naming and converter setup.
    /// </summary>
    private JsonSerializerOptions JsonOptions => SolratraJson.Options;

    /// <summary>
    /// Installs a complete new session: tokens, user, persisted credentials and a published event.
    /// Login paths, QR login and web-session adoption all finish here.
    /// </summary>
    private void CommitSession(
        string access,
        string refresh,
        CloudUser user,
        CloudSessionChangeKind kind)
    {
        // Bumped before the fields change, so a revision captured earlier by TryRefreshAsync or
        // AdoptWebSessionAsync no longer matches once the new tokens are visible.
        Interlocked.Increment(ref _sessionRevision);
        _accessToken = access;
        _refreshToken = refresh;
        CurrentUser = user;
        CredentialStorage.Save(access, refresh);
        // PublishSession bumps the revision again, so one commit moves it by two: from 4, this
        // line sees 5 and the event carries 6.
        PublishSession(kind, tokenChanged: true);
    }

    /// <summary>
    /// Raises SessionChanged with a snapshot of the login state and the new revision number.
    /// </summary>
    private void PublishSession(
        CloudSessionChangeKind kind,
        bool tokenChanged)
    {
        // Incremented even when no one is subscribed, so revision comparisons still register the
        // change.
        var revision = Interlocked.Increment(ref _sessionRevision);
        // The delegate is copied to a local first, so an unsubscribe that happens between the null
        // check and the call cannot leave a null handler to invoke.
        var handler = SessionChanged;
        if (handler is null)
        {
            return;
        }

        var args = new CloudSessionChangedEventArgs(
            kind,
            IsLoggedIn,
            tokenChanged,
            revision);
        // Application.Current is null outside a running WPF application. Then the handler runs on
        // the calling thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        try
        {
            // BeginInvoke only queues the handler on the UI thread and returns. This method does
            // not wait for it, and the catch below does not see exceptions the handler throws
            // later.
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(new Action(() => handler(this, args)));
            }
            else
            {
                // On the UI thread, or when there is no dispatcher, the handler runs inline.
                // Anything it throws is swallowed, so a failing subscriber cannot abort a login or
                // refresh that already committed.
                handler(this, args);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Asks the server to send a verification code, by default for registration. The request is
    /// unauthenticated and the parsed reply is discarded.
    /// </summary>
    public async Task RequestCodeAsync(
        string email,
        string purpose = "register",
        string phone = "")
    {
        await SendAsync<object>(
            HttpMethod.Post,
            "/api/auth/code/request",
            new
            {
                email,
                purpose,
                phone,
            },
            authenticated: false);
    }

    /// <summary>
    /// Phone-and-password login; the platform, machine name and DeviceId go along so the server can
    /// list this device under its sessions.
    /// </summary>
    public async Task<CloudUser> LoginAsync(
        string phone,
        string password)
        => await ApplyLoginAsync(
            "/api/auth/login",
            new
            {
                phone,
                password,
                platform = "windows",
                deviceName = Environment.MachineName,
                deviceId = DeviceId,
            },
            authenticated: false);

    public async Task<CloudUser> RegisterAsync(
        string phone,
        string password,
        string email,
        string code)
        => await ApplyLoginAsync(
            "/api/auth/register",
            new
            {
                phone,
                password,
                email,
                code,
                platform = "windows",
                deviceName = Environment.MachineName,
                deviceId = DeviceId,
            },
            authenticated: false);

    /// <summary>
    /// Code-based login: a code previously sent by RequestCodeAsync is exchanged for a full session
    /// through ApplyLoginAsync.
    /// </summary>
    public async Task<CloudUser> VerifyCodeAsync(string email, string code)
        => await ApplyLoginAsync(
            "/api/auth/code/verify",
            new
            {
                email,
                code,
                platform = "windows",
                deviceName = Environment.MachineName,
                deviceId = DeviceId,
            },
            authenticated: false);

    /// <summary>
    /// Sent with the current bearer token, but ApplyLoginAsync calls RawSendAsync directly, so a
    /// 401 here is thrown without a refresh attempt. On success, the returned tokens replace the
    /// current session.
    /// </summary>
    public async Task<CloudUser> SetCredentialsAsync(string phone, string password)
        => await ApplyLoginAsync(
            "/api/auth/credentials/set",
            new
            {
                phone,
                password,
            },
            authenticated: true);

    public async Task ResetPasswordAsync(
        string phone,
        string email,
        string code,
        string password)
    {
        await SendAsync<object>(
            HttpMethod.Post,
            "/api/auth/password/reset",
            new
            {
                phone,
                email,
                code,
                password,
            },
            authenticated: false);
    }

    /// <summary>
    /// Starts a QR login for this device. The ticket's QrId and PollToken are what PollQrLoginAsync
    /// and CancelQrLoginAsync send back.
    /// </summary>
    public Task<QrLoginTicket> CreateQrLoginAsync()
        => SendAsync<QrLoginTicket>(
            HttpMethod.Post,
            "/api/auth/qr/create",
            new
            {
                platform = "windows",
                deviceName = Environment.MachineName,
                deviceId = DeviceId,
            },
            authenticated: false);

    /// <summary>
    /// The query string is assembled by hand, with each value escaped separately so characters such
    /// as '&amp;' or '=' in the ticket cannot break the parameters.
    /// </summary>
    public Task<QrLoginPoll> PollQrLoginAsync(QrLoginTicket ticket)
        => SendAsync<QrLoginPoll>(
            HttpMethod.Get,
            "/api/auth/qr/status?qrId="
            + Uri.EscapeDataString(ticket.QrId)
            + "&pollToken="
            + Uri.EscapeDataString(ticket.PollToken),
            body: null,
            authenticated: false);

    /// <summary>
    /// Best-effort: any failure, including a network error, is ignored so closing the QR view never
    /// throws.
    /// </summary>
    public async Task CancelQrLoginAsync(QrLoginTicket ticket)
    {
        try
        {
            await SendAsync<object>(
                HttpMethod.Post,
                "/api/auth/qr/cancel",
                new
                {
                    qrId = ticket.QrId,
                    pollToken = ticket.PollToken,
                },
                authenticated: false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Called with a poll result once the QR login is approved. All three parts must be present
    /// before anything is stored, so a partial poll leaves the current session untouched.
    /// </summary>
    public CloudUser ApplyQrSession(QrLoginPoll poll)
    {
        if (string.IsNullOrEmpty(poll.AccessToken)
            || string.IsNullOrEmpty(poll.RefreshToken)
            || poll.User == null)
        {
            throw new InvalidOperationException("二维码登录信息不完整");
        }

        CommitSession(
            poll.AccessToken,
            poll.RefreshToken,
            poll.User,
            CloudSessionChangeKind.Login);
        return CurrentUser!;
    }

    /// <summary>
    /// Lists the account's device sessions. Like the other /api/me calls, it goes through the 401
    /// refresh-and-retry path.
    /// </summary>
    public async Task<List<DeviceSession>> GetSessionsAsync()
    {
        var response = await SendAsync<DeviceSessionList>(
            HttpMethod.Get,
            "/api/me/sessions",
            null,
            authenticated: true);
        return response.Sessions;
    }

    /// <summary>
    /// The session ID is escaped into the path, so IDs with '/' or '?' stay in a single path
    /// segment.
    /// </summary>
    public Task RevokeSessionAsync(string sessionId)
        => SendAsync<object>(
            HttpMethod.Post,
            $"/api/me/sessions/{Uri.EscapeDataString(sessionId)}/revoke",
            new { },
            authenticated: true);

    public Task RevokeOtherSessionsAsync()
        => SendAsync<object>(
            HttpMethod.Post,
            "/api/me/sessions/revoke-others",
            new { },
            authenticated: true);

    /// <summary>
    /// Shared by every login-style endpoint. It goes straight to RawSendAsync, so a 401 from the
    /// server surfaces to the caller and never triggers a token refresh.
    /// </summary>
    private async Task<CloudUser> ApplyLoginAsync(
        string path,
        object payload,
        bool authenticated = false)
    {
        var response = await RawSendAsync<LoginResponse>(
            HttpMethod.Post,
            path,
            payload,
            authenticated);
        CommitSession(
            response.AccessToken,
            response.RefreshToken,
            response.User,
            CloudSessionChangeKind.Login);
        return CurrentUser!;
    }

    public async Task LogoutAsync()
    {
        try
        {
            // The refresh token goes in the body when one is held; otherwise no body is sent.
            // Because the call is authenticated, an expired access token may be refreshed first.
            await SendAsync<object>(
                HttpMethod.Post,
                "/api/auth/logout",
                string.IsNullOrEmpty(_refreshToken) ? null : new { refreshToken = _refreshToken },
                authenticated: true);
        }
        catch
        {
        }
        // Runs whether or not the server call succeeded, so logging out locally never depends on
        // the network.
        ClearLocalSession();
        // ClearLocalSession has already bumped the revision and this bumps it again. Subscribers
        // see IsLoggedIn false in the event.
        PublishSession(
            CloudSessionChangeKind.Logout,
            tokenChanged: true);
    }

    /// <summary>
    /// Wipes the in-memory and persisted session without raising an event; the caller publishes.
    /// </summary>
    private void ClearLocalSession()
    {
        _accessToken = null;
        _refreshToken = null;
        CurrentUser = null;
        CredentialStorage.Clear();
        // Incremented after clearing, so a refresh already in flight finds a different revision
        // and discards its tokens instead of reviving the session.
        Interlocked.Increment(ref _sessionRevision);
    }

    public async Task<CloudUser> GetMeAsync()
    {
        // Replaces CurrentUser with the server's copy but publishes nothing, unlike
        // UpdateProfileAsync.
        CurrentUser = await SendAsync<CloudUser>(
            HttpMethod.Get,
            "/api/me",
            null,
            authenticated: true);
        return CurrentUser;
    }

    public async Task<CloudUser> UpdateProfileAsync(
        string displayName,
        string bio)
    {
        CurrentUser = await SendAsync<CloudUser>(
            HttpMethod.Post,
            "/api/me/profile",
            new
            {
                displayName,
                bio,
            },
            authenticated: true);
        // Published with tokenChanged false, so listeners can refresh profile display without
        // treating it as a new login.
        PublishSession(
            CloudSessionChangeKind.ProfileUpdated,
            tokenChanged: false);
        return CurrentUser;
    }

    public async Task<CloudUsage> GetUsageAsync()
        => await SendAsync<CloudUsage>(
            HttpMethod.Get,
            "/api/me/usage",
            null,
            authenticated: true);

    public async Task<SiteSupport> FetchSiteSupportAsync()
        => await SendAsync<SiteSupport>(
            HttpMethod.Get,
            "/api/site",
            null,
            authenticated: false);

    public async Task<string> GetWebviewTokenAsync()
    {
        var response = await SendAsync<WebviewTokenResponse>(
            HttpMethod.Post,
            "/api/store/webview-token",
            new { },
            authenticated: true);
        return response.Token;
    }

    public async Task<CloudUser> RedeemAsync(string cardKey)
        => await SendAsync<CloudUser>(
            HttpMethod.Post,
            "/api/membership/redeem",
            new { cardKey },
            authenticated: true);

    public async Task<StorePlansBundle> GetStorePlansAsync()
        => await SendAsync<StorePlansBundle>(
            HttpMethod.Get,
            "/api/store/plans?scene=desktop",
            null,
            authenticated: false);

    public async Task<PlanPurchaseInfo> GetPlanPurchaseAsync(string planId)
        => await SendAsync<PlanPurchaseInfo>(
            HttpMethod.Get,
            $"/api/store/plans/{Uri.EscapeDataString(planId)}/purchase",
            null,
            authenticated: false);

    /// <summary>
    /// Whether the bearer token is attached is decided when the call starts: logged-out callers get
    /// the anonymous snapshot.
    /// </summary>
    public async Task<FeatureSnapshot> GetFeatureSnapshotAsync()
        => await SendAsync<FeatureSnapshot>(
            HttpMethod.Get,
            "/api/features",
            null,
            authenticated: IsLoggedIn);

    public async Task<MemberBenefits> GetMemberBenefitsAsync()
        => await SendAsync<MemberBenefits>(
            HttpMethod.Get,
            "/api/site/member-benefits",
            null,
            authenticated: false);

    /// <summary>
    /// Upload runs in three steps. Prepare asks by hash whether the server already has the file; if
    /// not, the file is PUT to the URL the server returns; confirm then registers it by uploadId.
    /// The size argument also sets Content-Length, and 0 falls back to the file's length.
    /// </summary>
    public async Task UploadFileAsync(
        string localPath,
        string sha256,
        string ext,
        long size,
        IProgress<CloudTransferProgress>? progress = null,
        string? title = null)
    {
        var displayTitle = string.IsNullOrWhiteSpace(title)
            ? Path.GetFileName(localPath)
            : title;
        var prepare = await SendAsync<PrepareUploadResponse>(
            HttpMethod.Post,
            "/api/files/prepare",
            new
            {
                sha256,
                ext,
                size,
                kind = "audio",
            },
            authenticated: true);

        // The server has already matched the hash, so nothing is uploaded and progress jumps
        // straight to complete.
        if (prepare is not null && prepare.AlreadyExists)
        {
            progress?.Report(new CloudTransferProgress
            {
                Title = displayTitle,
                Detail = "云端已存在",
                Fraction = 1,
            });
            return;
        }

        // A null prepare response also ends here, since prepare?.UploadUrl is then null.
        if (prepare?.UploadUrl is null)
            throw new InvalidOperationException("上传地址无效");

        await using var fileStream = File.OpenRead(localPath);
        // When the caller passes 0, the file's length is used so progress fractions and
        // Content-Length stay meaningful.
        var total = size > 0 ? size : fileStream.Length;
        long sent = 0;
        // The lambda adds up the bytes HttpClient reads from the file. For example, with total
        // 10485760, after 2621440 bytes it reports "2.5 MB / 10.0 MB" and a fraction of 0.25.
        await using var progressStream = new ProgressReadStream(
            fileStream,
            read =>
            {
                sent += read;
                progress?.Report(new CloudTransferProgress
                {
                    Title = displayTitle,
                    Detail = $"{FormatBytes(sent)} / {FormatBytes(total)}",
                    Fraction = total > 0 ? Math.Clamp((double)sent / total, 0, 1) : 0,
                });
            });

        // Sent with _http directly to the server-provided URL, so no bearer token or X-Device-Id
        // is attached; only the headers listed in UploadHeaders are added.
        using var putRequest = new HttpRequestMessage(
            HttpMethod.Put,
            prepare.UploadUrl);
        putRequest.Content = new StreamContent(progressStream);
        // The declared length is total, so a caller-supplied size must match the file's byte count
        // for the PUT body to be complete.
        putRequest.Content.Headers.ContentLength = total;
        if (prepare.UploadHeaders is not null)
        {
            foreach (var (name, value) in prepare.UploadHeaders)
                putRequest.Content.Headers.TryAddWithoutValidation(name, value);
        }

        using var putResponse = await _http.SendAsync(putRequest);
        if (!putResponse.IsSuccessStatusCode)
            throw new InvalidOperationException("音乐上传失败");

        // The reply is parsed as JsonElement and ignored; only a failure status matters, and it is
        // thrown as an error.
        await SendAsync<JsonElement>(
            HttpMethod.Post,
            "/api/files/confirm",
            new { uploadId = prepare.UploadId },
            authenticated: true);
    }

    /// <summary>
    /// A read-only pass-through stream that reports each positive read count to the callback;
    /// seeking and length come from the inner stream.
    /// </summary>
    private sealed class ProgressReadStream(
        Stream inner,
        Action<long> onRead) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => inner.CanSeek;
        public override bool CanWrite => false;
        public override long Length => inner.Length;

        public override long Position
        {
            get => inner.Position;
            set => inner.Position = value;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var read = inner.Read(buffer, offset, count);
            // A zero count means end of stream and is not reported, so the callback sees only
            // bytes that actually moved.
            if (read > 0)
                onRead(read);
            return read;
        }

        public override async Task<int> ReadAsync(
            byte[] buffer,
            int offset,
            int count,
            CancellationToken cancellationToken)
        {
            var read = await inner.ReadAsync(
                buffer,
                offset,
                count,
                cancellationToken);
            if (read > 0)
                onRead(read);
            return read;
        }

        public override ValueTask<int> ReadAsync(
            Memory<byte> buffer,
            CancellationToken cancellationToken = default)
        {
            // The Memory overload has its own async helper so that HttpClient's Memory-based reads
            // also reach the callback rather than a base implementation.
            return ReadForwardAsync(buffer, cancellationToken);
        }

        private async ValueTask<int> ReadForwardAsync(
            Memory<byte> buffer,
            CancellationToken cancellationToken)
        {
            var read = await inner.ReadAsync(buffer, cancellationToken);
            if (read > 0)
                onRead(read);
            return read;
        }

        /// <summary>
        /// Nothing is buffered for writing, so Flush has no work.
        /// </summary>
        public override void Flush() { }

        public override long Seek(long offset, SeekOrigin origin)
            => inner.Seek(offset, origin);

        public override void SetLength(long value)
            => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count)
            => throw new NotSupportedException();

        /// <summary>
        /// Disposing the wrapper disposes the file stream as well.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public async Task PushDocumentAsync(CloudLibraryDocument document)
    {
        await SendAsync<JsonElement>(
            HttpMethod.Post,
            "/api/sync/push",
            document,
            authenticated: true);
    }

    public async Task<CloudLibraryDocument> PullDocumentAsync()
    {
        // A reply without a document yields PullResponse's default empty document for the
        // "windows" platform instead of null.
        var response = await SendAsync<PullResponse>(
            HttpMethod.Get,
            "/api/sync/pull",
            null,
            authenticated: true);
        return response.Document;
    }

    /// <summary>
    /// The caller's JSON is nested under a "payload" property of the request body.
    /// </summary>
    public async Task<CloudShareResult> CreateShareAsync(JsonElement payload)
    {
        return await SendAsync<CloudShareResult>(
            HttpMethod.Post,
            "/api/shares",
            new { payload },
            authenticated: true);
    }

    public async Task<CloudSharePreview> GetSharePreviewAsync(string code)
    {
        // Codes are upper-cased before lookup, so "ab12" and "AB12" reach the same share.
        // UrlEncode turns spaces into '+'.
        return await SendAsync<CloudSharePreview>(
            HttpMethod.Get,
            $"/api/shares/by-code/{WebUtility.UrlEncode(code.ToUpperInvariant())}",
            null,
            authenticated: true);
    }

    public async Task<(CloudClaimResult Result, List<CloudSharedFile> Downloadable)> ClaimShareAsync(
        string id)
    {
        var result = await SendAsync<CloudClaimResult>(
            HttpMethod.Post,
            $"/api/shares/{id}/claim",
            new { },
            authenticated: true);
        // The second tuple element is the same Files list carried by the result, exposed
        // separately for callers that only need the downloadable entries.
        return (result, result.Files);
    }

    /// <summary>
    /// Downloads a file by hash into the cloud library folder and returns its path. The file is
    /// written to a .part file, renamed into place only after the whole body has arrived, and the
    /// partial file is deleted on any failure.
    /// </summary>
    public async Task<string> DownloadToCloudLibraryAsync(
        string sha256,
        string ext,
        IProgress<CloudTransferProgress>? progress = null,
        string? title = null,
        long? expectedBytes = null)
    {
        // Files are named by content hash and extension, for example "<sha256>.mp3", so an
        // identical file is never fetched twice.
        var target = Path.Combine(
            AppInfo.CloudLibraryDirectory,
            $"{sha256}.{ext}");
        if (File.Exists(target))
        {
            progress?.Report(new CloudTransferProgress
            {
                Title = string.IsNullOrWhiteSpace(title) ? $"{sha256}.{ext}" : title,
                Detail = "本机已存在",
                Fraction = 1,
            });
            return target;
        }
        var temp = target + ".part";
        try
        {
            // Loops at most twice: only a 401 on the first attempt followed by a successful
            // refresh goes round again.
            for (int attempt = 0; ; attempt++)
            {
                using var request = new HttpRequestMessage(
                    HttpMethod.Get,
                    $"{_baseUrl}/api/files/download/{sha256}");
                // The token is read anew on each attempt, so the retry carries the access token
                // that RefreshSessionAsync just stored.
                if (!string.IsNullOrEmpty(_accessToken))
                {
                    request.Headers.Authorization =
                        new AuthenticationHeaderValue("Bearer", _accessToken);
                }
                request.Headers.TryAddWithoutValidation("X-Device-Id", DeviceId);

                // ResponseHeadersRead returns once the headers arrive, so the body is streamed to
                // disk instead of being buffered in memory.
                using var response = await _http.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead);
                // The order of the checks matters: RefreshSessionAsync is called only for a
                // first-attempt 401. A second 401 falls through to the error below.
                if (response.StatusCode == HttpStatusCode.Unauthorized
                    && attempt == 0
                    && await RefreshSessionAsync())
                {
                    // The using declarations dispose this response and request before the next
                    // iteration builds new ones.
                    continue;
                }
                if (!response.IsSuccessStatusCode)
                    throw await BuildErrorAsync(response);

                var reportedTotal = response.Content.Headers.ContentLength;
                // The header length takes priority over the caller's estimate. If both are
                // missing, total is 0, which shows only the received byte count with a fraction of
                // 0 until the final report.
                var total = reportedTotal ?? expectedBytes ?? 0;
                var displayTitle = string.IsNullOrWhiteSpace(title)
                    ? $"{sha256}.{ext}"
                    : title;
                long received = 0;
                await using var source = await response.Content.ReadAsStreamAsync();
                await using (var destination = new FileStream(
                    temp,
                    FileMode.Create,
                    FileAccess.Write,
                    FileShare.None,
                    81920,
                    useAsync: true))
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await source.ReadAsync(buffer)) > 0)
                    {
                        await destination.WriteAsync(buffer.AsMemory(0, read));
                        received += read;
                        progress?.Report(new CloudTransferProgress
                        {
                            Title = displayTitle,
                            Detail = total > 0
                                ? $"{FormatBytes(received)} / {FormatBytes(total)}"
                                : FormatBytes(received),
                            Fraction = total > 0
                                ? Math.Clamp((double)received / total, 0, 1)
                                : 0,
                        });
                    }
                }
                // A final report at fraction 1 is always sent, even when the total was unknown and
                // earlier reports stayed at 0.
                progress?.Report(new CloudTransferProgress
                {
                    Title = displayTitle,
                    Detail = total > 0
                        ? $"{FormatBytes(received)} / {FormatBytes(total)}"
                        : FormatBytes(received),
                    Fraction = 1,
                });
                // Written under the .part name first, so the target path appears only once
                // complete; overwrite covers a copy that another caller finished in the meantime.
                File.Move(temp, target, overwrite: true);
                return target;
            }
        }
        catch
        {
            try
            {
                // Deletion failures are ignored so that the original exception, not a cleanup
                // error, reaches the caller.
                if (File.Exists(temp))
                    File.Delete(temp);
            }
            catch
            {
            }
            throw;
        }
    }

    /// <summary>
    /// Wraps RawSendAsync with one-time recovery from an HttpRequestException carrying a 401 on
    /// authenticated calls. The retry passes retryAfterRefresh false, so each call makes at most
    /// two attempts.
    /// </summary>
    private async Task<T> SendAsync<T>(
        HttpMethod method,
        string path,
        object? body,
        bool authenticated,
        bool retryAfterRefresh = true)
    {
        // Records which access token this attempt carried, to tell afterwards whether someone else
        // replaced it during the request.
        var tokenUsed = authenticated ? _accessToken : null;
        try
        {
            return await RawSendAsync<T>(method, path, body, authenticated);
        }
        catch (HttpRequestException ex)
            when (ex.StatusCode == HttpStatusCode.Unauthorized
                  && authenticated
                  && retryAfterRefresh)
        {
            // Another thread already refreshed or logged in while this request was in flight.
            // Retrying with the new token avoids spending the refresh token a second time.
            if (!string.Equals(_accessToken, tokenUsed, StringComparison.Ordinal))
            {
                return await SendAsync<T>(
                    method,
                    path,
                    body,
                    authenticated,
                    retryAfterRefresh: false);
            }

            // A false result, such as when no refresh token is held or the server refuses,
            // rethrows the original 401.
            if (await RefreshSessionAsync())
            {
                return await SendAsync<T>(
                    method,
                    path,
                    body,
                    authenticated,
                    retryAfterRefresh: false);
            }
            throw;
        }
    }

    /// <summary>
    /// 接管网页端传来的会话令牌（刷新令牌交接）：写入并校验，失败则保持原会话不变。
    /// </summary>
    public async Task<bool> AdoptWebSessionAsync(string? access, string? refresh)
    {
        // Missing tokens return false without touching the current session.
        if (string.IsNullOrEmpty(access) || string.IsNullOrEmpty(refresh))
            return false;
        // The revision and the old session are captured first, so a failed check can restore them
        // unless the session has moved on since.
        var revision = SessionRevision;
        var previousAccess = _accessToken;
        var previousRefresh = _refreshToken;
        var previousUser = CurrentUser;
        // The new tokens are installed before the check because SendAsync reads them from these
        // fields.
        _accessToken = access;
        _refreshToken = refresh;
        try
        {
            // This call may itself refresh on a 401, in which case the fields already hold newer
            // tokens.
            var user = await SendAsync<CloudUser>(
                HttpMethod.Get,
                "/api/me",
                null,
                authenticated: true);
            // The current fields are preferred over the arguments so tokens that a refresh
            // produced during the check are the ones committed.
            CommitSession(
                _accessToken ?? access,
                _refreshToken ?? refresh,
                user,
                CloudSessionChangeKind.Login);
            return true;
        }
        catch
        {
            // Restores only when no session change happened meanwhile. For example, if the check
            // triggered a refresh that bumped the revision, the refreshed state is kept even
            // though the call reports false.
            if (SessionRevision == revision)
            {
                _accessToken = previousAccess;
                _refreshToken = previousRefresh;
                CurrentUser = previousUser;
            }
            return false;
        }
    }

    /// <summary>刷新会话（单航班合并并发的 401）。</summary>
    public Task<bool> RefreshSessionAsync()
    {
        // If RefreshOneAsync completes synchronously, for example with no refresh token, its
        // finally clears _refreshFlight before ??= stores the finished task. The check below then
        // clears that stale entry so later 401s can start a new refresh.
        Task<bool> flight;
        // The lock keeps two threads that hit 401 together from both starting a refresh.
        lock (_refreshGate) flight = _refreshFlight ??= RefreshOneAsync();
        // CompareExchange clears the field only if it still holds this task, so a newer flight
        // started by another thread is left alone.
        if (flight.IsCompleted)
            Interlocked.CompareExchange(ref _refreshFlight, null, flight);
        return flight;
    }

    /// <summary>
    /// Returns false without a request when no token is held. Otherwise it asks the server for the
    /// user, which includes SendAsync's refresh-and-retry.
    /// </summary>
    public async Task<bool> EnsureFreshAccessTokenAsync()
    {
        if (!IsLoggedIn)
            return false;
        try
        {
            await GetMeAsync();
            return true;
        }
        catch (HttpRequestException ex)
            when (ex.StatusCode == HttpStatusCode.Unauthorized)
        {
            // A 401 that survives the refresh attempt means the session is no longer accepted.
            return false;
        }
        catch
        {
            // Network failures should not evict an otherwise current token.
            return true;
        }
    }

    /// <summary>
    /// The finally clears the shared flight once this refresh finishes, so the next 401 after it
    /// starts a fresh refresh.
    /// </summary>
    private async Task<bool> RefreshOneAsync()
    {
        try
        {
            return await TryRefreshAsync();
        }
        finally
        {
            _refreshFlight = null;
        }
    }

    /// <summary>
    /// Exchanges the refresh token for a new pair. It returns true when new tokens were stored, or
    /// when the session had already changed by the time the reply arrived and is still logged in.
    /// </summary>
    private async Task<bool> TryRefreshAsync()
    {
        var refreshUsed = _refreshToken;
        var revision = SessionRevision;
        if (string.IsNullOrEmpty(refreshUsed))
            return false;
        try
        {
            // The request is posted directly rather than through SendAsync, so a 401 from the
            // refresh endpoint cannot recurse into another refresh. It carries no bearer token or
            // device header.
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                _baseUrl + "/api/auth/refresh")
            {
                Content = JsonContent.Create(new
                {
                    refreshToken = refreshUsed,
                }),
            };
            using var response = await _http.SendAsync(request);
            // A refused refresh returns false and leaves the stored tokens as they were; callers
            // then rethrow their original 401.
            if (!response.IsSuccessStatusCode)
                return false;
            var tokens = await response.Content.ReadFromJsonAsync<RefreshResponse>();
            if (tokens is null)
                return false;
            // If a login, logout or other refresh happened while this request was out, the reply
            // belongs to an outdated session and is dropped.
            if (SessionRevision != revision
                || !string.Equals(
                    _refreshToken,
                    refreshUsed,
                    StringComparison.Ordinal))
            {
                // The caller can still retry when some other session is in place, and gets false
                // after a logout.
                return IsLoggedIn;
            }
            _accessToken = tokens.AccessToken;
            _refreshToken = tokens.RefreshToken;
            // New tokens are persisted before the event, so a listener that reads stored
            // credentials sees the refreshed pair.
            CredentialStorage.Save(_accessToken, _refreshToken);
            PublishSession(
                CloudSessionChangeKind.TokenRefreshed,
                tokenChanged: true);
            return true;
        }
        catch
        {
            // Network or parse failures count as a failed refresh rather than throwing into the
            // request that triggered it.
            return false;
        }
    }

    /// <summary>
    /// Performs one request with no retry. The body is serialized with the shared options and sent
    /// as UTF-8 JSON; any status outside 2xx becomes the exception from BuildErrorAsync; a body
    /// that deserializes to null throws.
    /// </summary>
    private async Task<T> RawSendAsync<T>(
        HttpMethod method,
        string path,
        object? body,
        bool authenticated)
    {
        using var request = new HttpRequestMessage(method, _baseUrl + path);
        // The bearer header is attached only when asked for and a token is present, so a
        // logged-out authenticated call goes out without one and lets the server answer.
        if (authenticated && !string.IsNullOrEmpty(_accessToken))
        {
            request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", _accessToken);
        }
        request.Headers.TryAddWithoutValidation("X-Device-Id", DeviceId);
        // A null body sends no content at all, which GET requests rely on. An empty anonymous
        // object sends "{}".
        if (body is not null)
        {
            request.Content = new StringContent(
                JsonSerializer.Serialize(body, JsonOptions),
                Encoding.UTF8,
                "application/json");
        }
        using var response = await _http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
        {
            throw await BuildErrorAsync(response);
        }
        var result = JsonSerializer.Deserialize<T>(
            await response.Content.ReadAsByteArrayAsync(),
            JsonOptions);
        // A JSON null reply is treated as an error, so callers never receive a null T.
        return result ?? throw new InvalidOperationException("云端返回为空");
    }

    /// <summary>
    /// 优先取响应中的人类可读 detail，否则退回原始文本或状态码描述。
    /// </summary>
    private static async Task<CloudApiException> BuildErrorAsync(HttpResponseMessage response)
    {
        // For a reply of {"detail":"x","code":"y"} the message is "x" and the code "y". Plain text
        // becomes the message as it is. An empty body with status 503 gets the fallback message
        // carrying 503.
        var raw = await response.Content.ReadAsStringAsync();
        var message = raw;
        string? code = null;
        try
        {
            if (!string.IsNullOrWhiteSpace(raw))
            {
                using var doc = JsonDocument.Parse(raw);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    // Only string values are taken. A non-string detail leaves the raw text as the
                    // message, and the code stays null.
                    if (doc.RootElement.TryGetProperty("detail", out var detail)
                        && detail.ValueKind == JsonValueKind.String)
                    {
                        message = detail.GetString() ?? raw;
                    }
                    if (doc.RootElement.TryGetProperty("code", out var codeProp)
                        && codeProp.ValueKind == JsonValueKind.String)
                    {
                        code = codeProp.GetString();
                    }
                }
            }
        }
        catch (JsonException)
        {
            // 非 JSON 响应（如 429 页）直接使用原始文本
        }
        if (string.IsNullOrWhiteSpace(message))
        {
            message = $"云端请求失败（{(int)response.StatusCode}）";
        }
        return new CloudApiException(message, code, response.StatusCode);
    }

    /// <summary>
    /// Fetches raw bytes with an optional bearer token but without the device header. Failures
    /// throw through EnsureSuccessStatusCode instead of BuildErrorAsync, and there is no refresh
    /// retry.
    /// </summary>
    private async Task<byte[]> SendByteArrayAsync(
        HttpMethod method,
        string path,
        bool authenticated)
    {
        using var request = new HttpRequestMessage(method, _baseUrl + path);
        if (authenticated && !string.IsNullOrEmpty(_accessToken))
        {
            request.Headers.Authorization =
                new AuthenticationHeaderValue("Bearer", _accessToken);
        }
        using var response = await _http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsByteArrayAsync();
    }

    /// <summary>
    /// Adds '&amp;' only when the builder already has content, so the first pair is never prefixed.
    /// </summary>
    internal static void AppendQueryPair(StringBuilder sb, string pair) { if (sb.Length > 0) sb.Append('&'); sb.Append(pair); }

    /// <summary>
    /// Uses binary units and the current culture's decimal separator: 1023 gives "1023 B", 1536
    /// gives "1.5 KB", 1048576 gives "1.0 MB", and gigabytes show two decimals.
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return bytes + " B";
        if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0") + " KB";
        if (bytes < 1024L * 1024 * 1024) return (bytes / 1024.0 / 1024.0).ToString("0.0") + " MB";
        return (bytes / 1024.0 / 1024.0 / 1024.0).ToString("0.00") + " GB";
    }

    /// <summary>
    /// A successful fetch refreshes the local cache. Any failure, network or server, returns
    /// whatever LocalStore last saved under the cache file instead of throwing.
    /// </summary>
    public async Task<PromoBanner?> FetchPromoBannerAsync()
    {
        try
        {
            var banner = await SendAsync<PromoBanner>(
                HttpMethod.Get, "/api/promo/banner", null, authenticated: false);
            if (banner is not null)
            {
                LocalStore.Save(PromoBannerCacheFile, banner);
            }
            return banner;
        }
        catch
        {
            return LocalStore.Load<PromoBanner>(PromoBannerCacheFile);
        }
    }

    private const string PromoBannerCacheFile = "promo-banner.json";

    public async Task<AiCapabilitiesResponse> GetAiCapabilitiesAsync()
        => await SendAsync<AiCapabilitiesResponse>(
            HttpMethod.Get,
            "/api/ai/capabilities",
            null,
            authenticated: true);

    /// <summary>
    /// Asks for a price before creating a task. template_id is left out of the body entirely when
    /// empty rather than sent as an empty string.
    /// </summary>
    public async Task<AiQuote> QuoteAsync(
        string capabilityId,
        string? templateId,
        Dictionary<string, object> input)
    {
        var payload = new Dictionary<string, object>
        {
            ["capability_id"] = capabilityId,
            ["input"] = input,
        };
        if (!string.IsNullOrEmpty(templateId))
            payload["template_id"] = templateId;
        return await SendAsync<AiQuote>(
            HttpMethod.Post,
            "/api/ai/quote",
            payload,
            authenticated: true);
    }

    /// <summary>
    /// Submits a task under a quote. clientRequestId travels with it as client_request_id, and as
    /// with QuoteAsync, template_id appears only when given.
    /// </summary>
    public async Task<AiTask> CreateTaskAsync(
        string clientRequestId,
        string capabilityId,
        string capabilityVersion,
        string quoteId,
        string? templateId,
        string taskType,
        Dictionary<string, object> input)
    {
        var payload = new Dictionary<string, object>
        {
            ["client_request_id"] = clientRequestId,
            ["capability_id"] = capabilityId,
            ["capability_version"] = capabilityVersion,
            ["quote_id"] = quoteId,
            ["task_type"] = taskType,
            ["input"] = input,
        };
        if (!string.IsNullOrEmpty(templateId))
            payload["template_id"] = templateId;
        return await SendAsync<AiTask>(
            HttpMethod.Post,
            "/api/ai/tasks",
            payload,
            authenticated: true);
    }

    /// <summary>
    /// The optional filters become a query string. For example, type "music" with cursor "c1" gives
    /// "/api/ai/tasks?type=music&amp;cursor=c1", and with no filters no '?' is added.
    /// </summary>
    public async Task<AiTaskListResponse> ListTasksAsync(
        string? type = null,
        string? status = null,
        string? cursor = null,
        bool includeHiddenActive = false)
    {
        var query = new StringBuilder();
        if (!string.IsNullOrEmpty(type))
            query.Append("type=").Append(Uri.EscapeDataString(type));
        if (!string.IsNullOrEmpty(status))
            AppendQueryPair(query, "status=" + Uri.EscapeDataString(status));
        if (!string.IsNullOrEmpty(cursor))
            AppendQueryPair(query, "cursor=" + Uri.EscapeDataString(cursor));
        if (includeHiddenActive)
            AppendQueryPair(query, "include_hidden_active=true");
        var path = "/api/ai/tasks" + (query.Length > 0 ? "?" + query : "");
        return await SendAsync<AiTaskListResponse>(
            HttpMethod.Get,
            path,
            null,
            authenticated: true);
    }

    public async Task<AiTask> GetTaskAsync(string taskId)
        => await SendAsync<AiTask>(
            HttpMethod.Get,
            $"/api/ai/tasks/{Uri.EscapeDataString(taskId)}",
            null,
            authenticated: true);

    /// <summary>
    /// The draft is saved with PUT, together with the caller's draft_version number.
    /// </summary>
    public async Task<AiDraftResponse> SaveDocumentDraftAsync(
        string taskId,
        string draftContent,
        int draftVersion)
    {
        var payload = new Dictionary<string, object>
        {
            ["draft_content"] = draftContent,
            ["draft_version"] = draftVersion,
        };
        return await SendAsync<AiDraftResponse>(
            HttpMethod.Put,
            $"/api/ai/tasks/{Uri.EscapeDataString(taskId)}/document-draft",
            payload,
            authenticated: true);
    }

    /// <summary>
    /// The same endpoint hides or unhides a task depending on the flag; the reply is ignored.
    /// </summary>
    public async Task HideTaskAsync(string taskId, bool hidden)
    {
        await SendAsync<JsonElement>(
            HttpMethod.Post,
            $"/api/ai/tasks/{Uri.EscapeDataString(taskId)}/hide",
            new Dictionary<string, object> { ["hidden"] = hidden },
            authenticated: true);
    }

    public async Task<List<ClipItem>> GetClipsAsync()
    {
        var response = await SendAsync<ClipListResponse>(
            HttpMethod.Get,
            "/api/me/clips",
            null,
            authenticated: true);
        return response.Items;
    }

    /// <summary>
    /// Builds a URL that authenticates by query string instead of a header. A relative ContentUrl
    /// "tracks/7" becomes base + "/tracks/7?token=…", and download adds "&amp;download=1". A
    /// missing token leaves an empty token value.
    /// </summary>
    public string BuildTrackUrl(AiTrack track, bool download = false)
    {
        var url = track.ContentUrl ?? string.Empty;
        // Any URL beginning with "http", including https, is treated as absolute and used as it
        // is.
        if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
            url = _baseUrl + (url.StartsWith('/') ? url : "/" + url);
        // An existing query string is extended with '&' rather than starting a second '?'.
        var separator = url.Contains('?') ? '&' : '?';
        url = $"{url}{separator}token={Uri.EscapeDataString(_accessToken ?? "")}";
        if (download)
            url += "&download=1";
        return url;
    }

    /// <summary>
    /// Returns the bytes and a MIME type. The header's type wins, falling back to the track's own
    /// Mime. The URL carries the token, and a 401 is not retried.
    /// </summary>
    public async Task<(byte[], string)> DownloadTrackAsync(AiTrack track)
    {
        var url = BuildTrackUrl(track, download: true);
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        using var response = await _http.SendAsync(request);
        if (!response.IsSuccessStatusCode)
            throw await BuildErrorAsync(response);
        return (
            await response.Content.ReadAsByteArrayAsync(),
            response.Content.Headers.ContentType?.MediaType ?? track.Mime);
    }

    public async Task<PointsSummary> GetPointsAsync()
        => await SendAsync<PointsSummary>(
            HttpMethod.Get,
            "/api/points",
            null,
            authenticated: true);

    /// <summary>
    /// Without a cursor the first page is requested; a cursor continues from a previous page.
    /// </summary>
    public async Task<PointsLedgerListResponse> GetLedgersAsync(string? cursor = null)
    {
        var path = "/api/points/ledgers"
            + (string.IsNullOrEmpty(cursor) ? "" : "?cursor=" + Uri.EscapeDataString(cursor));
        return await SendAsync<PointsLedgerListResponse>(
            HttpMethod.Get,
            path,
            null,
            authenticated: true);
    }

    public async Task<CheckinResult> CheckinAsync()
        => await SendAsync<CheckinResult>(
            HttpMethod.Post,
            "/api/points/checkin",
            new { },
            authenticated: true);

    public async Task<RedeemPointsResult> RedeemPointsAsync(string code)
        => await SendAsync<RedeemPointsResult>(
            HttpMethod.Post,
            "/api/points/redeem",
            new Dictionary<string, object> { ["code"] = code },
            authenticated: true);

    /// <summary>
    /// Response shapes used only inside this class. Their property defaults give empty values
    /// instead of nulls when the server leaves a field out.
    /// </summary>
    private sealed class PullResponse
    {
        public CloudLibraryDocument Document { get; set; } =
            CloudLibraryDocument.Empty("windows");
    }

    private sealed class RefreshResponse
    {
        public string AccessToken { get; set; } = string.Empty;
        public string RefreshToken { get; set; } = string.Empty;
    }

    private sealed class LoginResponse
    {
        public string AccessToken { get; set; } = string.Empty;
        public string RefreshToken { get; set; } = string.Empty;
        public CloudUser User { get; set; } = new();
    }

    private sealed class WebviewTokenResponse
    {
        public string Token { get; set; } = string.Empty;
    }
}
