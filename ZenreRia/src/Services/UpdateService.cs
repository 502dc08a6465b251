/*
 * Checks an update endpoint for a newer Windows build and downloads its installer. CheckAsync maps
 * the endpoint's answer to an UpdateOutcome and, when an update exists, returns the
 * UpdateChannelInfo. DownloadAsync takes that info to fetch, hash and store the installer in the
 * temp folder. Both methods share one HttpClient and the base URL, which is stored without a
 * trailing slash.
 */
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using EvteNor.Serialization;
using ZenreRia.Helpers;

namespace ZenreRia.Services;

public enum UpdateOutcome
{
    Available,
    Latest,
    NoChannel,
    Failed,
}

/// <summary>更新通道上的新版本。</summary>
public sealed class UpdateChannelInfo
{
    public string VersionName { get; set; } = string.Empty;
    public long Size { get; set; }
    /// <summary>
    /// Null for a missing, zero or negative size.
    /// </summary>
    public string? SizeText => Size > 0 ? CloudClient.FormatBytes(Size) : null;
    public string? PublishDate { get; set; }
    public bool ForceUpdate { get; set; }
    public List<string> Changelog { get; set; } = new();
    public string DownloadUrl { get; set; } = string.Empty;
    public string Sha256 { get; set; } = string.Empty;
}

public sealed record UpdateCheckResult(UpdateOutcome Outcome, UpdateChannelInfo? Info = null, string? Message = null);

/// <summary>
/// Windows 更新通道：GET {base}/api/app/update 答 200（有新版）、204（已是最新）或 404（无通道）。
/// </summary>
public sealed class UpdateService
{
    private readonly HttpClient _http = new();
    private readonly string _baseUrl;

    public UpdateService(string baseUrl) => _baseUrl = baseUrl.TrimEnd('/');

    public async Task<UpdateCheckResult> CheckAsync()
    {
        try
        {
            // The app id is escaped for the query string; the numeric version code is sent as is.
            var url = $"{_baseUrl}/api/app/update?appId={Uri.EscapeDataString(AppInfo.AppId)}&versionCode={AppInfo.VersionCode}";
            using var response = await _http.GetAsync(url);
            switch (response.StatusCode)
            {
                case HttpStatusCode.NoContent:
                    return new UpdateCheckResult(UpdateOutcome.Latest);
                case HttpStatusCode.NotFound:
                    return new UpdateCheckResult(UpdateOutcome.NoChannel);
            }
            // Any other non-success code, e.g. 500, becomes Failed with the number in the message.
            // Only success codes other than 204 reach the body parse.
            if (!response.IsSuccessStatusCode)
                return new UpdateCheckResult(UpdateOutcome.Failed, Message: $"检查更新失败（{(int)response.StatusCode}）");
            var info = JsonSerializer.Deserialize<UpdateChannelInfo>(await response.Content.ReadAsStringAsync(), SolratraJson.Options);
            return info is null
                ? new UpdateCheckResult(UpdateOutcome.Failed, Message: "更新信息为空")
                : new UpdateCheckResult(UpdateOutcome.Available, info);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException)
        {
            return new UpdateCheckResult(UpdateOutcome.Failed, Message: "检查更新失败：" + ex.Message);
        }
    }

    /// <summary>下载安装包到临时文件并校验 sha256，返回文件路径。</summary>
    public async Task<string> DownloadAsync(UpdateChannelInfo info, IProgress<double> progress, CancellationToken cancellationToken)
    {
        // An absolute URL is used as is. A relative one is joined to the base with exactly one
        // slash, so "/files/setup.exe" becomes base + "/files/setup.exe".
        var url = info.DownloadUrl.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? info.DownloadUrl
            : _baseUrl + "/" + info.DownloadUrl.TrimStart('/');
        var target = Path.Combine(Path.GetTempPath(), $"solratra-setup-{info.VersionName}.exe");
        // ResponseHeadersRead returns once headers arrive, so the body streams in chunks instead
        // of being buffered whole.
        using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // Content-Length wins, with info.Size as the fallback. When neither is positive, only the
        // final Report(1) is sent.
        var total = response.Content.Headers.ContentLength ?? info.Size;
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        try
        {
            await using (var source = await response.Content.ReadAsStreamAsync(cancellationToken))
            await using (var file = new FileStream(target, FileMode.Create, FileAccess.Write))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancellationToken)) > 0)
                {
                    await file.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                    // Each chunk is hashed as it is written, so the digest covers exactly the
                    // bytes on disk.
                    sha.AppendData(buffer, 0, read);
                    received += read;
                    if (total > 0) progress.Report(Math.Min(1, (double)received / total));
                }
            }
            // The await using blocks have already closed the file, so the delete below can
            // succeed. ToHexString yields uppercase hex, hence the case-insensitive compare.
            var actual = Convert.ToHexString(sha.GetHashAndReset());
            if (!string.Equals(actual, info.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("安装包校验失败，请重新下载");
            progress.Report(1);
            return target;
        }
        catch
        {
            // Any failure, including cancellation or a hash mismatch, removes the partial file. A
            // failed delete is ignored so that the original exception is rethrown.
            try { File.Delete(target); } catch { }
            throw;
        }
    }
}
