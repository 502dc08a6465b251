// Stand-in for the cloud server the program talks to (the real service can't be had here).
// Sign-in codes and QR confirmations are printed on this console instead of mailed or scanned;
// billing always answers unpaid; AI tasks are recorded and stay queued. See README.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http.Features;
using CloudStub;
using EvteNor.Cloud;
using EvteNor.Serialization;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o =>
{
    o.SerializerOptions.PropertyNamingPolicy = SolratraJson.Options.PropertyNamingPolicy;
    o.SerializerOptions.PropertyNameCaseInsensitive = true;
});
var app = builder.Build();

var root = app.Environment.ContentRootPath;
var store = new StateStore(Path.Combine(root, "data"));
var configDir = Path.Combine(root, "config");
JsonNode Config(string name) => JsonNode.Parse(File.ReadAllText(Path.Combine(configDir, name)))!;

var codes = new ConcurrentDictionary<string, (string Code, DateTime Expires)>(StringComparer.OrdinalIgnoreCase);
var qrTickets = new ConcurrentDictionary<string, QrTicket>();
var uploads = new ConcurrentDictionary<string, PendingUpload>();
// Store page token → user id; such a token opens /store only and is no device session.
var storeTokens = new ConcurrentDictionary<string, string>();

IResult Fail(int status, string detail, string code) => Results.Json(new { detail, code }, statusCode: status);
string BaseUrl(HttpContext ctx) => $"{ctx.Request.Scheme}://{ctx.Request.Host}";

StubSession? SessionOf(HttpContext ctx, string? token = null)
{
    token ??= ctx.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..] : null;
    if (string.IsNullOrEmpty(token)) return null;
    return store.Read(s => s.Sessions.FirstOrDefault(x => x.AccessToken == token));
}

// Runs body with the signed-in user inside the state lock; 401 without a valid access token.
IResult WithUser(HttpContext ctx, Func<StubUser, StubSession, IResult> body)
{
    var session = SessionOf(ctx);
    if (session is null) return Fail(401, "登录已失效，请重新登录", "unauthorized");
    return store.Change(s =>
    {
        session.LastSeenAt = StubState.Now();
        var user = s.Users.First(u => u.Id == session.UserId);
        return body(user, session);
    });
}

object UserJson(StubUser u) => new { id = u.Id, email = u.Email, phone = u.Phone, displayName = u.DisplayName, bio = u.Bio, isMember = false };

object StartSession(StubState s, StubUser user, JsonElement body)
{
    var session = new StubSession
    {
        UserId = user.Id,
        AccessToken = StubState.NewToken(),
        RefreshToken = StubState.NewToken(),
        Platform = Str(body, "platform") ?? "",
        DeviceName = Str(body, "deviceName") ?? "",
        LastSeenAt = StubState.Now(),
    };
    s.Sessions.Add(session);
    return new { accessToken = session.AccessToken, refreshToken = session.RefreshToken, user = UserJson(user) };
}

bool TakeCode(string? email, string? code)
{
    if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(code)) return false;
    if (!codes.TryGetValue(email, out var entry) || entry.Expires < DateTime.UtcNow || entry.Code != code.Trim()) return false;
    codes.TryRemove(email, out _);
    return true;
}

StubUser UserByEmail(StubState s, string email)
{
    var user = s.Users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
    if (user is null)
    {
        user = new StubUser { Email = email, DisplayName = email.Split('@')[0] };
        s.Users.Add(user);
    }
    return user;
}

// ---- sign-in ----

app.MapPost("/api/auth/code/request", (JsonElement body) =>
{
    var email = Str(body, "email");
    if (string.IsNullOrWhiteSpace(email) || !email.Contains('@')) return Fail(400, "邮箱格式不正确", "invalid_email");
    var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
    codes[email.Trim()] = (code, DateTime.UtcNow.AddMinutes(10));
    Console.WriteLine($"[CloudStub] 验证码 {email}: {code}（{Str(body, "purpose")}，10 分钟内有效）");
    return Results.Json(new { ok = true });
});

app.MapPost("/api/auth/code/verify", (JsonElement body) =>
{
    var email = Str(body, "email")?.Trim();
    if (!TakeCode(email, Str(body, "code"))) return Fail(400, "验证码错误或已过期", "invalid_code");
    return Results.Json(store.Change(s => StartSession(s, UserByEmail(s, email!), body)));
});

app.MapPost("/api/auth/register", (JsonElement body) =>
{
    var email = Str(body, "email")?.Trim();
    var phone = Str(body, "phone")?.Trim() ?? "";
    var password = Str(body, "password") ?? "";
    if (phone.Length == 0 || password.Length < 6) return Fail(400, "请填写手机号和至少 6 位密码", "invalid_credentials");
    if (!TakeCode(email, Str(body, "code"))) return Fail(400, "验证码错误或已过期", "invalid_code");
    return store.Change(s =>
    {
        if (s.Users.Any(u => u.Phone == phone)) return Fail(409, "该手机号已注册", "phone_taken");
        var user = UserByEmail(s, email!);
        user.Phone = phone;
        (user.PasswordHash, user.PasswordSalt) = StubState.HashPassword(password);
        return Results.Json(StartSession(s, user, body));
    });
});

app.MapPost("/api/auth/login", (JsonElement body) => store.Change(s =>
{
    var phone = Str(body, "phone")?.Trim() ?? "";
    var user = s.Users.FirstOrDefault(u => u.Phone.Length > 0 && u.Phone == phone);
    if (user is null || user.PasswordHash.Length == 0
        || StubState.HashPassword(Str(body, "password") ?? "", user.PasswordSalt).Hash != user.PasswordHash)
        return Fail(401, "手机号或密码错误", "invalid_credentials");
    return Results.Json(StartSession(s, user, body));
}));

app.MapPost("/api/auth/credentials/set", (HttpContext ctx, JsonElement body) => WithUser(ctx, (user, session) =>
{
    var phone = Str(body, "phone")?.Trim() ?? "";
    var password = Str(body, "password") ?? "";
    if (phone.Length == 0 || password.Length < 6) return Fail(400, "请填写手机号和至少 6 位密码", "invalid_credentials");
    if (store.Read(s => s.Users.Any(u => u.Phone == phone && u.Id != user.Id))) return Fail(409, "该手机号已注册", "phone_taken");
    user.Phone = phone;
    (user.PasswordHash, user.PasswordSalt) = StubState.HashPassword(password);
    session.AccessToken = StubState.NewToken();
    session.RefreshToken = StubState.NewToken();
    return Results.Json(new { accessToken = session.AccessToken, refreshToken = session.RefreshToken, user = UserJson(user) });
}));

app.MapPost("/api/auth/password/reset", (JsonElement body) =>
{
    var email = Str(body, "email")?.Trim();
    var phone = Str(body, "phone")?.Trim() ?? "";
    var password = Str(body, "password") ?? "";
    if (password.Length < 6) return Fail(400, "密码至少 6 位", "weak_password");
    if (!TakeCode(email, Str(body, "code"))) return Fail(400, "验证码错误或已过期", "invalid_code");
    return store.Change(s =>
    {
        var user = s.Users.FirstOrDefault(u => u.Phone == phone && string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
        if (user is null) return Fail(404, "手机号与邮箱不匹配", "user_not_found");
        (user.PasswordHash, user.PasswordSalt) = StubState.HashPassword(password);
        // A reset signs every device out.
        s.Sessions.RemoveAll(x => x.UserId == user.Id);
        return Results.Json(new { ok = true });
    });
});

app.MapPost("/api/auth/qr/create", (HttpContext ctx, JsonElement body) =>
{
    var ticket = new QrTicket(Guid.NewGuid().ToString("N"), StubState.NewToken(), body.Clone(), DateTime.UtcNow.AddMinutes(5));
    qrTickets[ticket.QrId] = ticket;
    var url = $"{BaseUrl(ctx)}/qr/confirm?qrId={ticket.QrId}";
    Console.WriteLine($"[CloudStub] 扫码登录：打开 {url}&email=你的邮箱 确认");
    return Results.Json(new { qrId = ticket.QrId, pollToken = ticket.PollToken, url });
});

app.MapGet("/qr/confirm", (string qrId, string? email) =>
{
    if (!qrTickets.TryGetValue(qrId, out var ticket) || ticket.Status != "pending" || ticket.Expires < DateTime.UtcNow)
        return Results.Content("二维码无效或已过期", "text/plain; charset=utf-8", statusCode: 404);
    if (string.IsNullOrWhiteSpace(email) || !email.Contains('@'))
        return Results.Content("请在链接后加上 &email=你的邮箱", "text/plain; charset=utf-8", statusCode: 400);
    ticket.Login = store.Change(s => StartSession(s, UserByEmail(s, email.Trim()), ticket.Device));
    ticket.Status = "confirmed";
    return Results.Content($"已确认 {email} 登录，可以回到播放器了", "text/plain; charset=utf-8");
});

app.MapGet("/api/auth/qr/status", (string qrId, string pollToken) =>
{
    if (!qrTickets.TryGetValue(qrId, out var ticket) || ticket.PollToken != pollToken) return Fail(404, "二维码不存在", "qr_not_found");
    if (ticket.Status == "pending" && ticket.Expires < DateTime.UtcNow) ticket.Status = "expired";
    if (ticket.Status != "confirmed") return Results.Json(new { status = ticket.Status });
    // The tokens are handed over once.
    qrTickets.TryRemove(qrId, out _);
    var login = JsonSerializer.SerializeToNode(ticket.Login)!.AsObject();
    login["status"] = "confirmed";
    return Results.Json(login);
});

app.MapPost("/api/auth/qr/cancel", (JsonElement body) =>
{
    if (Str(body, "qrId") is { } id && qrTickets.TryGetValue(id, out var ticket) && ticket.PollToken == Str(body, "pollToken"))
        ticket.Status = "cancelled";
    return Results.Json(new { ok = true });
});

app.MapPost("/api/auth/refresh", (JsonElement body) => store.Change(s =>
{
    var refresh = Str(body, "refreshToken");
    var session = s.Sessions.FirstOrDefault(x => !string.IsNullOrEmpty(refresh) && x.RefreshToken == refresh);
    if (session is null) return Fail(401, "登录已失效，请重新登录", "invalid_refresh_token");
    // Rotation: the refresh token used here stops working.
    session.AccessToken = StubState.NewToken();
    session.RefreshToken = StubState.NewToken();
    session.LastSeenAt = StubState.Now();
    return Results.Json(new { accessToken = session.AccessToken, refreshToken = session.RefreshToken });
}));

app.MapPost("/api/auth/logout", (HttpContext ctx) =>
{
    var session = SessionOf(ctx);
    if (session is not null) store.Change(s => s.Sessions.RemoveAll(x => x.Id == session.Id));
    return Results.Json(new { ok = true });
});

// ---- account ----

app.MapGet("/api/me", (HttpContext ctx) => WithUser(ctx, (user, _) => Results.Json(UserJson(user))));

app.MapPost("/api/me/profile", (HttpContext ctx, JsonElement body) => WithUser(ctx, (user, _) =>
{
    user.DisplayName = Str(body, "displayName")?.Trim() ?? user.DisplayName;
    user.Bio = Str(body, "bio") ?? user.Bio;
    return Results.Json(UserJson(user));
}));

app.MapGet("/api/me/sessions", (HttpContext ctx) => WithUser(ctx, (user, current) => Results.Json(new
{
    sessions = store.Read(s => s.Sessions.Where(x => x.UserId == user.Id).Select(x => new
    {
        id = x.Id, platform = x.Platform, deviceName = x.DeviceName, lastSeenAt = x.LastSeenAt, current = x.Id == current.Id,
    }).ToList()),
})));

app.MapPost("/api/me/sessions/{id}/revoke", (HttpContext ctx, string id) => WithUser(ctx, (user, _) =>
{
    var removed = store.Read(s => s.Sessions.RemoveAll(x => x.UserId == user.Id && x.Id == id));
    return removed == 0 ? Fail(404, "设备不存在", "session_not_found") : Results.Json(new { ok = true });
}));

app.MapPost("/api/me/sessions/revoke-others", (HttpContext ctx) => WithUser(ctx, (user, current) =>
    Results.Json(new { revoked = store.Read(s => s.Sessions.RemoveAll(x => x.UserId == user.Id && x.Id != current.Id)) })));

app.MapGet("/api/me/usage", (HttpContext ctx) => WithUser(ctx, (user, _) => Results.Json(new
{
    usedBytes = user.Files.Values.Sum(f => f.Size),
    quotaBytes = Config("site.json")["quotaBytes"]!.GetValue<long>(),
    fileCount = user.Files.Count,
})));

app.MapGet("/api/me/clips", (HttpContext ctx) => WithUser(ctx, (user, _) => Results.Json(new
{
    // Clips come from finished music tasks; this stand-in generates nothing, so none finish.
    items = user.Tasks.Where(t => t.Status == "succeeded").Select(t => new { id = t.Id, title = t.CapabilityId }).ToList(),
})));

// ---- site, store (billing answers unpaid) and features ----

app.MapGet("/api/site", () => Results.Json(Config("site.json")["support"]));
app.MapGet("/api/site/member-benefits", () => Results.Json(Config("site.json")["memberBenefits"]));
app.MapGet("/api/store/plans", () => Results.Json(Config("site.json")["plans"]));

app.MapGet("/api/store/plans/{id}/purchase", (string id) =>
{
    var known = Config("site.json")["plans"]!["plans"]!.AsArray().Any(p => (string?)p!["id"] == id);
    return known
        ? Results.Json(new { planId = id, available = false, message = "本机替身不提供支付" })
        : Fail(404, "套餐不存在", "plan_not_found");
});

app.MapPost("/api/store/webview-token", (HttpContext ctx) => WithUser(ctx, (user, _) =>
{
    var token = StubState.NewToken();
    storeTokens[token] = user.Id;
    return Results.Json(new { token });
}));

app.MapPost("/api/membership/redeem", (HttpContext ctx) => WithUser(ctx, (_, _) => Fail(400, "卡密无效或已被使用", "invalid_card_key")));

app.MapGet("/api/features", () => Results.Json(new { features = Config("features.json") }));
app.MapGet("/api/promo/banner", () => Results.Json(Config("promo-banner.json")));

// ---- update channel ----

app.MapGet("/api/app/update", (HttpContext ctx, string appId, int versionCode) =>
{
    var update = Config("update.json");
    if ((string?)update["appId"] != appId) return Results.NotFound();
    var file = (string?)update["file"] ?? "";
    var path = Path.Combine(configDir, file);
    if (update["versionCode"]!.GetValue<int>() <= versionCode || file.Length == 0 || !File.Exists(path)) return Results.NoContent();
    using var stream = File.OpenRead(path);
    return Results.Json(new
    {
        versionCode = update["versionCode"]!.GetValue<int>(),
        versionName = (string?)update["versionName"],
        size = stream.Length,
        publishDate = (string?)update["publishDate"],
        forceUpdate = update["forceUpdate"]!.GetValue<bool>(),
        changelog = update["changelog"],
        downloadUrl = $"{BaseUrl(ctx)}/api/app/download",
        sha256 = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(),
    });
});

app.MapGet("/api/app/download", () =>
{
    var path = Path.Combine(configDir, (string?)Config("update.json")["file"] ?? "");
    return File.Exists(path) ? Results.File(path, "application/octet-stream", Path.GetFileName(path)) : Results.NotFound();
});

// ---- files: prepare, upload, confirm, download (deduplicated by sha256) ----

app.MapPost("/api/files/prepare", (HttpContext ctx, JsonElement body) => WithUser(ctx, (user, _) =>
{
    var sha = (Str(body, "sha256") ?? "").ToLowerInvariant();
    var ext = Str(body, "ext") ?? "";
    if (sha.Length != 64) return Fail(400, "文件校验值无效", "invalid_sha256");
    if (File.Exists(store.BlobPath(sha)))
    {
        user.Files[sha] = new StubFile(ext, new FileInfo(store.BlobPath(sha)).Length);
        return Results.Json(new { alreadyExists = true, uploadId = "" });
    }
    var id = Guid.NewGuid().ToString("N");
    uploads[id] = new PendingUpload(user.Id, sha, ext);
    return Results.Json(new
    {
        alreadyExists = false,
        uploadUrl = $"{BaseUrl(ctx)}/api/files/upload/{id}",
        uploadHeaders = new Dictionary<string, string> { ["Content-Type"] = "application/octet-stream" },
        uploadId = id,
    });
}));

app.MapPut("/api/files/upload/{id}", async (HttpContext ctx, string id) =>
{
    // The upload URL itself is the permission, as with a signed storage URL.
    if (!uploads.ContainsKey(id)) return Fail(404, "上传地址无效", "upload_not_found");
    // Song files may be larger than the web server's default body limit.
    ctx.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = null;
    await using (var file = File.Create(Path.Combine(store.DataDir, "uploads", id)))
        await ctx.Request.Body.CopyToAsync(file);
    return Results.Ok();
});

app.MapPost("/api/files/confirm", (HttpContext ctx, JsonElement body) => WithUser(ctx, (user, _) =>
{
    var id = Str(body, "uploadId") ?? "";
    var part = Path.Combine(store.DataDir, "uploads", id);
    if (!uploads.TryGetValue(id, out var upload) || upload.UserId != user.Id || !File.Exists(part))
        return Fail(404, "上传不存在", "upload_not_found");
    string actual;
    using (var stream = File.OpenRead(part)) actual = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    uploads.TryRemove(id, out var _);
    if (actual != upload.Sha)
    {
        File.Delete(part);
        return Fail(400, "文件校验失败，请重新上传", "sha256_mismatch");
    }
    File.Move(part, store.BlobPath(upload.Sha), overwrite: true);
    user.Files[upload.Sha] = new StubFile(upload.Ext, new FileInfo(store.BlobPath(upload.Sha)).Length);
    return Results.Json(new { ok = true });
}));

app.MapGet("/api/files/download/{sha}", (HttpContext ctx, string sha) => WithUser(ctx, (user, _) =>
{
    sha = sha.ToLowerInvariant();
    return user.Files.ContainsKey(sha) && File.Exists(store.BlobPath(sha))
        ? Results.File(store.BlobPath(sha), "application/octet-stream")
        : Fail(404, "云端没有这个文件", "file_not_found");
}));

// ---- library sync ----

app.MapPost("/api/sync/push", (HttpContext ctx, CloudLibraryDocument document) => WithUser(ctx, (user, _) =>
{
    var library = user.Library;
    foreach (var song in document.Songs)
    {
        library.Songs.RemoveAll(x => string.Equals(x.Uuid, song.Uuid, StringComparison.OrdinalIgnoreCase));
        library.Songs.Add(song);
    }
    foreach (var playlist in document.Playlists)
    {
        library.Playlists.RemoveAll(x => string.Equals(x.Uuid, playlist.Uuid, StringComparison.OrdinalIgnoreCase));
        library.Playlists.Add(playlist);
    }
    library.ExportedAt = StubState.Now();
    return Results.Json(new { songs = library.Songs.Count, playlists = library.Playlists.Count });
}));

app.MapGet("/api/sync/pull", (HttpContext ctx) => WithUser(ctx, (user, _) => Results.Json(new { document = user.Library })));

// ---- shares ----

app.MapPost("/api/shares", (HttpContext ctx, SharePayload body) => WithUser(ctx, (user, _) =>
{
    if (body.Payload?.Playlist is null) return Fail(400, "分享内容为空", "empty_share");
    var share = new StubShare { OwnerId = user.Id, Playlist = body.Payload.Playlist, Songs = body.Payload.Songs, Title = body.Payload.Playlist.Name };
    var taken = store.Read(s => s.Shares.Select(x => x.Code).ToHashSet());
    do share.Code = new string(Enumerable.Range(0, 6).Select(_ => (char)('A' + RandomNumberGenerator.GetInt32(26))).ToArray());
    while (taken.Contains(share.Code));
    store.Read(s => { s.Shares.Add(share); return 0; });
    return Results.Json(new { code = share.Code, inviteUrl = $"/s/{share.Code}", url = $"{BaseUrl(ctx)}/s/{share.Code}" });
}));

StubShare? ShareByCode(string code) => store.Read(s => s.Shares.FirstOrDefault(x => x.Code == code.ToUpperInvariant()));

// Looking at a share needs no sign-in; claiming it does.
app.MapGet("/api/shares/by-code/{code}", (string code) =>
{
    var share = ShareByCode(code);
    return share is null ? Fail(404, "分享码不存在", "share_not_found") : Results.Json(new { id = share.Id, title = share.Title });
});

app.MapPost("/api/shares/{id}/claim", (HttpContext ctx, string id) => WithUser(ctx, (user, _) =>
{
    var share = store.Read(s => s.Shares.FirstOrDefault(x => x.Id == id));
    if (share is null) return Fail(404, "分享不存在", "share_not_found");
    var files = new List<object>();
    foreach (var song in share.Songs.Where(x => x.FileSha256 is { Length: > 0 }))
    {
        var sha = song.FileSha256!.ToLowerInvariant();
        if (!File.Exists(store.BlobPath(sha))) continue;
        user.Files[sha] = new StubFile(song.FileExt ?? "", new FileInfo(store.BlobPath(sha)).Length);
        files.Add(new { sha256 = sha, ext = song.FileExt });
    }
    var document = CloudLibraryDocument.Empty("share");
    document.Songs = share.Songs;
    document.Playlists = new List<CloudPlaylist> { share.Playlist };
    return Results.Json(new { document, files });
}));

// ---- points (code redemption is billing: always refused) ----

app.MapGet("/api/points", (HttpContext ctx) => WithUser(ctx, (user, _) => Results.Json(new { available = user.Points })));

app.MapGet("/api/points/ledgers", (HttpContext ctx, string? cursor) => WithUser(ctx, (user, _) =>
{
    var (page, next) = Page(user.Ledger.AsEnumerable().Reverse().ToList(), cursor);
    return Results.Json(new { items = page.Select(l => new { delta = l.Delta, reason = l.Reason, created_at = l.CreatedAt }), next_cursor = next });
}));

app.MapPost("/api/points/checkin", (HttpContext ctx) => WithUser(ctx, (user, _) =>
{
    var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
    if (user.LastCheckin == today) return Fail(409, "今天已经签到过了", "already_checked_in");
    const int award = 10;
    user.LastCheckin = today;
    user.Points += award;
    user.Ledger.Add(new StubLedger(award, "每日签到", StubState.Now()));
    return Results.Json(new { awarded = award, available = user.Points });
}));

app.MapPost("/api/points/redeem", (HttpContext ctx) => WithUser(ctx, (_, _) => Fail(400, "兑换码无效或已被使用", "invalid_code")));

// ---- AI tasks (recorded per user; nothing is generated, so they stay queued) ----

JsonNode? Capability(string? id) => Config("ai-capabilities.json")["capabilities"]!.AsArray()
    .FirstOrDefault(c => (string?)c!["id"] == id && c["enabled"]!.GetValue<bool>());

object TaskJson(StubTask t) => new
{
    id = t.Id, task_type = t.TaskType, capability_id = t.CapabilityId, status = t.Status, hidden = t.Hidden,
    created_at = t.CreatedAt, draft_version = t.DraftVersion, tracks = Array.Empty<object>(),
};

app.MapGet("/api/ai/capabilities", (HttpContext ctx) => WithUser(ctx, (_, _) => Results.Json(Config("ai-capabilities.json"))));

app.MapPost("/api/ai/quote", (HttpContext ctx, JsonElement body) => WithUser(ctx, (user, _) =>
{
    if (Capability(Str(body, "capability_id")) is not { } capability) return Fail(404, "该能力暂不可用", "capability_unavailable");
    var points = capability["quote"]!["points"]!.GetValue<int>();
    var quoteId = Guid.NewGuid().ToString("N");
    user.Quotes[quoteId] = points;
    return Results.Json(new { quote_id = quoteId, points });
}));

app.MapPost("/api/ai/tasks", (HttpContext ctx, JsonElement body) => WithUser(ctx, (user, _) =>
{
    var requestId = Str(body, "client_request_id") ?? "";
    if (user.Tasks.FirstOrDefault(t => requestId.Length > 0 && t.ClientRequestId == requestId) is { } existing)
        return Results.Json(TaskJson(existing));
    var capabilityId = Str(body, "capability_id");
    if (Capability(capabilityId) is null) return Fail(404, "该能力暂不可用", "capability_unavailable");
    if (Str(body, "quote_id") is not { } quoteId || !user.Quotes.Remove(quoteId, out var points))
        return Fail(400, "报价已失效，请重新报价", "invalid_quote");
    if (user.Points < points) return Fail(402, "积分不足", "insufficient_points");
    user.Points -= points;
    var task = new StubTask
    {
        ClientRequestId = requestId, TaskType = Str(body, "task_type") ?? "", CapabilityId = capabilityId!,
        CreatedAt = StubState.Now(), Points = points,
    };
    user.Tasks.Add(task);
    user.Ledger.Add(new StubLedger(-points, "AI 任务 " + capabilityId, task.CreatedAt));
    return Results.Json(TaskJson(task));
}));

app.MapGet("/api/ai/tasks", (HttpContext ctx, string? type, string? status, string? cursor, bool? include_hidden_active) =>
    WithUser(ctx, (user, _) =>
    {
        var tasks = user.Tasks.AsEnumerable().Reverse()
            .Where(t => string.IsNullOrEmpty(type) || t.TaskType == type)
            .Where(t => string.IsNullOrEmpty(status) || t.Status == status)
            .Where(t => !t.Hidden || (include_hidden_active == true && t.Status is "queued" or "running"))
            .ToList();
        var (page, next) = Page(tasks, cursor);
        return Results.Json(new { items = page.Select(TaskJson), next_cursor = next });
    }));

app.MapGet("/api/ai/tasks/{id}", (HttpContext ctx, string id) => WithUser(ctx, (user, _) =>
    user.Tasks.FirstOrDefault(t => t.Id == id) is { } task ? Results.Json(TaskJson(task)) : Fail(404, "任务不存在", "task_not_found")));

app.MapPost("/api/ai/tasks/{id}/hide", (HttpContext ctx, string id, JsonElement body) => WithUser(ctx, (user, _) =>
{
    if (user.Tasks.FirstOrDefault(t => t.Id == id) is not { } task) return Fail(404, "任务不存在", "task_not_found");
    task.Hidden = body.TryGetProperty("hidden", out var hidden) && hidden.GetBoolean();
    return Results.Json(TaskJson(task));
}));

app.MapPut("/api/ai/tasks/{id}/document-draft", (HttpContext ctx, string id, JsonElement body) => WithUser(ctx, (user, _) =>
{
    if (user.Tasks.FirstOrDefault(t => t.Id == id) is not { } task) return Fail(404, "任务不存在", "task_not_found");
    var version = body.TryGetProperty("draft_version", out var v) ? v.GetInt32() : -1;
    if (version != task.DraftVersion) return Fail(409, "草稿已在别处修改，请刷新后再保存", "draft_conflict");
    task.DraftContent = Str(body, "draft_content") ?? "";
    task.DraftVersion++;
    return Results.Json(new { draft_version = task.DraftVersion });
}));

app.MapGet("/api/ai/tracks/{taskId}/{index:int}", (HttpContext ctx, string taskId, int index, string? token) =>
{
    // Track URLs carry the access token in the query, as the program plays them without headers.
    var session = SessionOf(ctx, token);
    if (session is null) return Fail(401, "登录已失效，请重新登录", "unauthorized");
    var owns = store.Read(s => s.Users.First(u => u.Id == session.UserId).Tasks.Any(t => t.Id == taskId && t.Status == "succeeded"));
    return owns ? Fail(404, "音轨不存在", "track_not_found") : Fail(404, "任务尚未完成", "task_not_finished");
});

// ---- pages for the program's web windows ----

app.MapGet("/space", (string? view) => Results.Content(HtmlPage("云空间", view ?? "home"), "text/html; charset=utf-8"));
app.MapGet("/store", (string? t) =>
{
    // The store window injects no script: the page knows its user from the token in its address.
    var user = t is not null && storeTokens.TryGetValue(t, out var userId) ? store.Read(s => s.Users.FirstOrDefault(u => u.Id == userId)) : null;
    return Results.Content(HtmlPage("会员商店", "store", JsonSerializer.Serialize(user is null ? null : UserJson(user))), "text/html; charset=utf-8");
});
app.MapGet("/s/{code}", (string code) => ShareByCode(code) is { } share
    ? Results.Content(HtmlShell(share.Title, $"<p>分享码：{share.Code}</p><p>在播放器的「领取分享…」中输入分享码即可领取。</p>"), "text/html; charset=utf-8")
    : Results.Content("分享码不存在", "text/plain; charset=utf-8", statusCode: 404));

Console.WriteLine("[CloudStub] 本机云端替身已启动；数据保存在 " + store.DataDir);
app.Run();

static string? Str(JsonElement body, string name)
    => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
        ? value.GetString()
        : null;

static (List<T> Page, string? Next) Page<T>(List<T> items, string? cursor)
{
    const int size = 20;
    var start = int.TryParse(cursor, out var c) ? Math.Max(0, c) : 0;
    var page = items.Skip(start).Take(size).ToList();
    return (page, start + size < items.Count ? (start + size).ToString() : null);
}

// user: the page's user as JSON ("null" when its token is unknown); without it the page asks
// the program's injected SolratraNative for a token, and again whenever the program says the
// session changed.
static string HtmlPage(string title, string view, string? user = null) => HtmlShell(title, $$"""
<p>本机云端替身页面 · 视图：{{System.Net.WebUtility.HtmlEncode(view)}}</p><p id="who">正在读取登录状态…</p>
<script>
var who = document.getElementById('who');
function show(me) { who.textContent = me ? '已登录：' + (me.displayName || me.email) + '（' + me.email + '）· 非会员' : '未登录'; }
async function refresh() {
  var token = window.SolratraNative && window.SolratraNative.getToken ? window.SolratraNative.getToken() : '';
  if (!token) { show(null); return; }
  var res = await fetch('/api/me', { headers: { Authorization: 'Bearer ' + token } });
  if (!res.ok) { who.textContent = '登录已失效'; if (window.SolratraNative.reportSessionLost) window.SolratraNative.reportSessionLost(); return; }
  show(await res.json());
}
{{(user is null ? "window.SolratraNativeSessionChanged = refresh;\nrefresh();" : $"show({user});")}}
</script>
""");

static string HtmlShell(string title, string body) => $$"""
<!doctype html>
<html lang="zh-CN"><head><meta charset="utf-8"><title>{{System.Net.WebUtility.HtmlEncode(title)}}</title>
<style>body{font-family:sans-serif;background:#12141c;color:#f2f4fa;padding:32px}p{color:#a9b0c4}</style></head>
<body><h1>{{System.Net.WebUtility.HtmlEncode(title)}}</h1>{{body}}</body></html>
""";

namespace CloudStub
{
    public sealed class QrTicket(string qrId, string pollToken, JsonElement device, DateTime expires)
    {
        public string QrId { get; } = qrId;
        public string PollToken { get; } = pollToken;
        public JsonElement Device { get; } = device;
        public DateTime Expires { get; } = expires;
        public string Status { get; set; } = "pending";
        public object? Login { get; set; }
    }

    public sealed record PendingUpload(string UserId, string Sha, string Ext);

    public sealed class SharePayload
    {
        public ShareContent? Payload { get; set; }
    }

    public sealed class ShareContent
    {
        public CloudPlaylist? Playlist { get; set; }
        public List<CloudSong> Songs { get; set; } = new();
    }
}
