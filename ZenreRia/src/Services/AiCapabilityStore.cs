/*
 * Caches the server's AI capability table behind one lock, so menu code can read the
 * audio-separation entry and its point price synchronously. RefreshAsync fills the cache when the
 * cloud client is logged in and clears it otherwise. Reset only clears it. Both raise Changed
 * after the lock is released, so handlers can read the properties without waiting. A refresh that
 * arrives while another is in flight returns at once.
 */
using System;
using System.Threading.Tasks;
using ZenreRia.Helpers;

namespace ZenreRia.Services;

/// <summary>
/// AI 能力表缓存：播放器右键菜单查人声分离价格/可用性用。
/// </summary>
public static class AiCapabilityStore
{
    /// <summary>缓存更新或清空后触发（供菜单等 UI 订阅）。</summary>
    public static event EventHandler? Changed;

    /// <summary>
    /// Guards both _response and _loading; every read and write of either happens inside it.
    /// </summary>
    private static readonly object Gate = new();
    private static AiCapabilitiesResponse? _response;
    /// <summary>
    /// True while a fetch is in flight. A second concurrent RefreshAsync sees it and returns
    /// without fetching or raising Changed.
    /// </summary>
    private static bool _loading;

    /// <summary>清空缓存。</summary>
    public static void Reset()
    {
        lock (Gate)
        {
            _response = null;
        }

        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>拉取能力表并填充缓存；未登录时清空缓存。重入时忽略第二次拉取。</summary>
    public static async Task RefreshAsync()
    {
        var client = AppServices.CloudClient;
        if (client is null || !client.IsLoggedIn)
        {
            Reset();
            return;
        }

        lock (Gate)
        {
            if (_loading)
            {
                return;
            }

            _loading = true;
        }

        try
        {
            var fetched = await client.GetAiCapabilitiesAsync();
            lock (Gate)
            {
                _response = fetched;
            }
        }
        catch
        {
            // 网络失败静默忽略；不清旧缓存，下次再试（避免网络抖动把价格信息清掉）
        }
        finally
        {
            lock (Gate)
            {
                _loading = false;
            }
        }

        // Raised even when the fetch threw, so subscribers re-read whatever cache survived.
        Changed?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>缓存中的「音频分离」能力条目（按 audio_separate/audio-separate 查找，仅取已开启且有价格的）；未加载返回 null。</summary>
    public static AiCapability? AudioSeparate
    {
        get
        {
            lock (Gate)
            {
                // Returns the first entry whose id matches either spelling, is enabled and has a
                // positive point quote. A missing quote counts as 0, so such an entry is skipped.
                return _response?.Capabilities.FirstOrDefault(c =>
                        c.Id is "audio_separate" or "audio-separate"
                        && c.Enabled
                        && (c.Quote?.Points ?? 0) > 0);
            }
        }
    }

    /// <summary>「人声分离 / 伴奏提取」单首积分价；缓存未加载或能力不可用时为 0。</summary>
    public static int AudioSeparatePoints => AudioSeparate?.Quote?.Points ?? 0;

    /// <summary>能力表中是否有可用的音频分离能力。</summary>
    public static bool HasAudioSeparate => AudioSeparate is not null;
}
