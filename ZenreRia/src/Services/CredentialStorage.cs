/*
 * Keeps the cloud access and refresh tokens in one file under the data directory. The tokens are
 * serialized as JSON and encrypted with DPAPI for the current Windows user, with no extra entropy.
 * Load, Save and Clear each catch and log every exception instead of throwing.
 */
using System.Security.Cryptography;
using System.Text;
using EvteNor.Serialization;
using ZenreRia.Helpers;

namespace ZenreRia.Services;

/// <summary>
/// 云端令牌：以 DPAPI（当前 Windows 用户）加密后存于 DataDirectory。
/// </summary>
public static class CredentialStorage
{
    private const string FileName = "credentials.bin";

    private sealed class Tokens
    {
        public string? Access { get; set; }
        public string? Refresh { get; set; }
    }

    private static string FilePath => Path.Combine(AppInfo.DataDirectory, FileName);

    public static (string? access, string? refresh) Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return (null, null);
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.CurrentUser);
            var tokens = SolratraJson.Deserialize<Tokens>(Encoding.UTF8.GetString(bytes));
            // A body that deserializes to null yields (null, null), the same as a missing file.
            return (tokens?.Access, tokens?.Refresh);
        }
        catch (Exception ex)
        {
            // A file written by another user or a damaged file reads as signed out.
            App.Log("Credentials", ex);
            return (null, null);
        }
    }

    public static void Save(string? access, string? refresh)
    {
        try
        {
            var json = SolratraJson.Serialize(new Tokens { Access = access, Refresh = refresh });
            // Rewrites the whole file each time. A failure is only logged, so the caller gets no
            // signal that nothing was stored.
            File.WriteAllBytes(FilePath, ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser));
        }
        catch (Exception ex)
        {
            App.Log("Credentials", ex);
        }
    }

    public static void Clear()
    {
        try
        {
            // File.Delete does not throw for a missing file, so clearing when signed out is
            // harmless.
            File.Delete(FilePath);
        }
        catch (Exception ex)
        {
            App.Log("Credentials", ex);
        }
    }
}
