/*
 * Data shapes exchanged with the cloud service, plus its error type. Every class is a plain
 * settable bag for JSON. Non-null strings default to empty and lists to empty instances, so a
 * field missing from a response reads as empty rather than null, while nullable members mark
 * values that may be absent. The AI and points types carry JsonPropertyName attributes for their
 * snake_case fields; other properties bind by their own names.
 */
using System.Net;
using System.Net.Http;
using System.Text.Json.Serialization;
using EvteNor.Cloud;

namespace ZenreRia.Services;

/// <summary>
/// 云端接口错误：保留 HTTP 状态码（CloudClient 据此在 401 时刷新令牌重试）与服务端的 code。
/// </summary>
public sealed class CloudApiException : HttpRequestException
{
    /// <summary>
    /// Passing status to the HttpRequestException base exposes it through StatusCode, which is how
    /// callers tell a 401 from other failures. The inner exception is always null.
    /// </summary>
    public CloudApiException(string message, string? code, HttpStatusCode status)
        : base(message, null, status)
    {
        Code = code;
    }

    public string? Code { get; }
}

// ---- 账号与会话 ----

public sealed class CloudUser
{
    public string Id { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Bio { get; set; } = string.Empty;
    public bool IsMember { get; set; }
}

public sealed class QrLoginTicket
{
    public string QrId { get; set; } = string.Empty;
    public string PollToken { get; set; } = string.Empty;
    /// <summary>手机扫码确认的地址。</summary>
    public string Url { get; set; } = string.Empty;
}

public sealed class QrLoginPoll
{
    /// <summary>pending / confirmed / expired / cancelled。</summary>
    public string Status { get; set; } = string.Empty;
    /// <summary>
    /// AccessToken, RefreshToken and User are nullable, so a poll answer that leaves them out still
    /// deserializes. Callers must check them, not just Status.
    /// </summary>
    public string? AccessToken { get; set; }
    public string? RefreshToken { get; set; }
    public CloudUser? User { get; set; }
}

public sealed class DeviceSessionList
{
    public List<DeviceSession> Sessions { get; set; } = new();
}

public sealed class DeviceSession
{
    public string Id { get; set; } = string.Empty;
    public string Platform { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    /// <summary>
    /// The timestamp is kept as the raw string from the server; nothing here parses it.
    /// </summary>
    public string LastSeenAt { get; set; } = string.Empty;
    public bool Current { get; set; }
}

public sealed class CloudUsage
{
    /// <summary>
    /// Byte counts are long, so quotas beyond the int range fit. AccountWindow formats both with
    /// CloudClient.FormatBytes.
    /// </summary>
    public long UsedBytes { get; set; }
    public long QuotaBytes { get; set; }
    public int FileCount { get; set; }
}

public sealed class SiteSupport
{
    public string Email { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
}

// ---- 商店（计费）----

public sealed class StorePlansBundle
{
    public List<StorePlan> Plans { get; set; } = new();
}

public sealed class StorePlan
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Price is text, kept as received; no numeric amount is stored.
    /// </summary>
    public string Price { get; set; } = string.Empty;
}

public sealed class PlanPurchaseInfo
{
    public string PlanId { get; set; } = string.Empty;
    public bool Available { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// PayUrl stays null when the response has none, while Message defaults to empty.
    /// </summary>
    public string? PayUrl { get; set; }
}

public sealed class FeatureSnapshot
{
    /// <summary>功能键 → 开关。</summary>
    public Dictionary<string, FeatureFlag> Features { get; set; } = new();
}

public sealed class FeatureFlag
{
    /// <summary>
    /// Enabled gates the feature for everyone. MemberOnly adds a membership requirement on top, as
    /// AccessAsync combines them.
    /// </summary>
    public bool Enabled { get; set; }
    public bool MemberOnly { get; set; }
}

public sealed class MemberBenefits
{
    public List<string> Items { get; set; } = new();
}

// ---- 文件传输与分享 ----

public sealed class CloudTransferProgress
{
    public string Title { get; set; } = string.Empty;
    public string Detail { get; set; } = string.Empty;
    /// <summary>0..1。</summary>
    public double Fraction { get; set; }
}

public sealed class PrepareUploadResponse
{
    public bool AlreadyExists { get; set; }
    public string? UploadUrl { get; set; }
    /// <summary>
    /// UploadUrl and UploadHeaders are nullable, while UploadId always defaults to empty.
    /// </summary>
    public Dictionary<string, string>? UploadHeaders { get; set; }
    public string UploadId { get; set; } = string.Empty;
}

public sealed class CloudShareResult
{
    public string Code { get; set; } = string.Empty;
    public string? InviteUrl { get; set; }
    public string? Url { get; set; }
}

public sealed class CloudSharePreview
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
}

public sealed class CloudClaimResult
{
    /// <summary>
    /// Document is nullable. Files names each shared file only by hash and extension, both of which
    /// may be null.
    /// </summary>
    public CloudLibraryDocument? Document { get; set; }
    public List<CloudSharedFile> Files { get; set; } = new();
}

public sealed class CloudSharedFile
{
    public string? Sha256 { get; set; }
    public string? Ext { get; set; }
}

public sealed class PromoBanner
{
    /// <summary>
    /// Enabled is bool?, so an omitted flag stays null and can be told apart from an explicit
    /// false.
    /// </summary>
    public bool? Enabled { get; set; }
    public string? Title { get; set; }
    public string? Subtitle { get; set; }
    public string? Button { get; set; }
    public string? Theme { get; set; }
    public string? Link { get; set; }
}

// ---- AI 与积分（snake_case）----

public sealed class AiCapabilitiesResponse
{
    public List<AiCapability> Capabilities { get; set; } = new();
}

public sealed class AiCapability
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public bool Enabled { get; set; }
    /// <summary>
    /// Quote is nullable, so a capability can arrive without a price.
    /// </summary>
    public AiQuote? Quote { get; set; }
}

public sealed class AiQuote
{
    [JsonPropertyName("quote_id")]
    public string QuoteId { get; set; } = string.Empty;
    /// <summary>
    /// Points has no attribute and binds by its own name, unlike quote_id.
    /// </summary>
    public int Points { get; set; }
}

public sealed class AiTask
{
    public string Id { get; set; } = string.Empty;
    [JsonPropertyName("task_type")]
    public string TaskType { get; set; } = string.Empty;
    [JsonPropertyName("capability_id")]
    public string CapabilityId { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public bool Hidden { get; set; }
    [JsonPropertyName("created_at")]
    public string CreatedAt { get; set; } = string.Empty;
    [JsonPropertyName("draft_version")]
    public int DraftVersion { get; set; }
    public List<AiTrack> Tracks { get; set; } = new();
}

public sealed class AiTaskListResponse
{
    public List<AiTask> Items { get; set; } = new();
    [JsonPropertyName("next_cursor")]
    public string? NextCursor { get; set; }
}

public sealed class AiDraftResponse
{
    [JsonPropertyName("draft_version")]
    public int DraftVersion { get; set; }
}

public sealed class ClipListResponse
{
    public List<ClipItem> Items { get; set; } = new();
}

public sealed class ClipItem
{
    public string Id { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public AiTrack? Track { get; set; }
}

public sealed class AiTrack
{
    [JsonPropertyName("content_url")]
    public string? ContentUrl { get; set; }
    /// <summary>
    /// Mime falls back to audio/mpeg only when the JSON omits it. An explicit JSON null would
    /// replace the default.
    /// </summary>
    public string Mime { get; set; } = "audio/mpeg";
}

public sealed class PointsSummary
{
    public int Available { get; set; }
}

public sealed class PointsLedgerListResponse
{
    public List<PointsLedger> Items { get; set; } = new();
    [JsonPropertyName("next_cursor")]
    public string? NextCursor { get; set; }
}

public sealed class PointsLedger
{
    /// <summary>
    /// Delta is a signed int, so ledger entries can carry negative values.
    /// </summary>
    public int Delta { get; set; }
    public string Reason { get; set; } = string.Empty;
    [JsonPropertyName("created_at")]
    public string CreatedAt { get; set; } = string.Empty;
}

public sealed class CheckinResult
{
    public int Awarded { get; set; }
    public int Available { get; set; }
}

public sealed class RedeemPointsResult
{
    public int Points { get; set; }
    public int Available { get; set; }
}
