/*
 * Fetches cloud feature flags once, shares that one task with every caller, and answers per-key
 * access from it.
 */
using ZenreRia.Helpers;

namespace ZenreRia.Services;

/// <summary>
/// 云端功能开关（GET /api/features）：只拉取一次并保留；拉取失败时功能照常可用。
/// </summary>
public sealed class FeatureGateService
{
    public static FeatureGateService Shared { get; } = new();

    private Task<FeatureSnapshot?>? _snapshot;

    /// <summary>功能开启时可用；仅会员可用的功能还要求当前账号是会员。</summary>
    public async Task<bool> AccessAsync(string key)
    {
        // A failed fetch caches null, so every key stays allowed for the process lifetime. Unknown
        // keys are allowed too.
        var snapshot = await (_snapshot ??= FetchAsync());
        if (snapshot is null || !snapshot.Features.TryGetValue(key, out var flag)) return true;
        return flag.Enabled && (!flag.MemberOnly || AppServices.CloudClient.IsMember);
    }

    private static async Task<FeatureSnapshot?> FetchAsync()
    {
        try
        {
            return await AppServices.CloudClient.GetFeatureSnapshotAsync();
        }
        catch (Exception ex)
        {
            App.Log("Features", ex);
            return null;
        }
    }
}
