/*
 * Decides which URLs the in-app cloud WebView may load: only those whose scheme, host and port
 * match the configured HTTPS origin, or blob URLs that wrap such a URL. Other http(s) links, plus
 * alipays and weixin links for payment, may be handed to outside apps; every check refuses URLs
 * carrying user info.
 */
using System;

namespace EvteNor.Services;

/// <summary>
/// 应用内云端 WebView 的页面边界。只信任解析后的云端 origin 及它签发的 blob；
/// 其他网址和支付链接交给系统应用打开。
/// </summary>
public sealed class CloudPagePolicy
{
    public Uri Origin { get; }

    public CloudPagePolicy(string baseUrl)
    {
        Origin = new Uri(baseUrl.TrimEnd('/') + "/");
        if (Origin.Scheme != Uri.UriSchemeHttps || Origin.UserInfo.Length > 0)
            throw new ArgumentException("应用内云端页面需要 HTTPS 地址", nameof(baseUrl));
    }

    public bool IsTrusted(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        // The path is not compared, so any page on the origin passes.
        return uri.Scheme == Origin.Scheme
               && uri.Host.Equals(Origin.Host, StringComparison.OrdinalIgnoreCase)
               && uri.Port == Origin.Port
               && uri.UserInfo.Length == 0;
    }

    public bool IsStore(string? url)
        => IsTrusted(url) && new Uri(url!).AbsolutePath.TrimEnd('/') == "/store";

    /// <summary>系统浏览器只接收普通 HTTP(S)；内嵌用户口令的 URL 不外开。</summary>
    public static bool CanOpenExternally(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
           && uri.Scheme is var s && (s == Uri.UriSchemeHttps || s == Uri.UriSchemeHttp)
           && uri.UserInfo.Length == 0;

    public static bool CanOpenPayment(string? url)
        => CanOpenExternally(url)
           || (Uri.TryCreate(url, UriKind.Absolute, out var payment)
               && payment.Scheme is "alipays" or "weixin"
               && payment.UserInfo.Length == 0);

    public bool IsTrustedBlob(string? url)
        => url?.StartsWith("blob:", StringComparison.OrdinalIgnoreCase) == true
           && IsTrusted(url[5..]);
}
