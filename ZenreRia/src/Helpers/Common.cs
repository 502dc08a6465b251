/*
 * Holds small shared helpers: app constants and data folders, script text that hands a session
 * token to a hosted web page, a millisecond formatter, and thin wrappers that expose model values
 * for binding. The bridge's message strings are what the page posts back, so the host has to
 * compare incoming messages against these same constants.
 */
using System;
using System.IO;
using System.Windows;

namespace ZenreRia.Helpers;

public static class AppInfo
{
    public const string VersionName = "1.8.12";
    public const int VersionCode = 33;
    public const string AppId = "com.solratra.player.win";
    public const string UpdateBaseUrl = "https://bf.player-vendor.example";
    public const string OfficialSiteUrl = "https://gw.player-vendor.example/";
    /// <summary>
    /// Each read builds the path under local app data and creates the folder if absent, so callers
    /// can write into it at once.
    /// </summary>
    public static string DataDirectory
    {
        get
        {
            var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ElreVia");
            Directory.CreateDirectory(root);
            return root;
        }
    }
    public static string CloudLibraryDirectory
    {
        get
        {
            var root = Path.Combine(DataDirectory, "CloudLibrary");
            Directory.CreateDirectory(root);
            return root;
        }
    }
}

public static class CloudSessionBridge
{
    public const string RefreshMessage = "solratra:refresh";
    public const string SessionLostMessage = "solratra:session-lost";
    public const string LogoutMessage = "solratra:logout";

    /// <summary>
    /// Defines a page global whose getToken returns the token baked in as a string literal and
    /// whose three callbacks post the fixed messages through the WebView2 channel; each body sits
    /// in a try, so a page without that channel ignores the calls.
    /// </summary>
    public static string InjectScript(string token) =>
        "(function () {\n" +
        "  try {\n" +
        "    window.SolratraNative = {\n" +
        "      __nativeManaged: true,\n" +
        "      getToken: function () { return " + Literal(token) + "; },\n" +
        "      requestTokenRefresh: function () {\n" +
        "        try { window.chrome.webview.postMessage(" + Literal(RefreshMessage) + "); } catch (e) {}\n" +
        "      },\n" +
        "      reportSessionLost: function () {\n" +
        "        try { window.chrome.webview.postMessage(" + Literal(SessionLostMessage) + "); } catch (e) {}\n" +
        "      },\n" +
        "      logout: function () {\n" +
        "        try { window.chrome.webview.postMessage(" + Literal(LogoutMessage) + "); } catch (e) {}\n" +
        "      }\n" +
        "    };\n" +
        "  } catch (e) {}\n" +
        "})();";

    /// <summary>
    /// Swaps in a new token without reloading: it replaces getToken only if the injected object
    /// exists, then calls the page's change hook if one is defined.
    /// </summary>
    public static string PushScript(string token) =>
        "(function () {\n" +
        "  try {\n" +
        "    var t = " + Literal(token) + ";\n" +
        "    if (window.SolratraNative) window.SolratraNative.getToken = function () { return t; };\n" +
        "    if (typeof window.SolratraNativeSessionChanged === 'function') window.SolratraNativeSessionChanged();\n" +
        "  } catch (e) {}\n" +
        "})();";

    /// <summary>
    /// JSON-serializing the string gives a quoted, escaped literal, so quotes or backslashes in a
    /// token cannot break the script; null becomes an empty string.
    /// </summary>
    private static string Literal(string? value) =>
        System.Text.Json.JsonSerializer.Serialize(value ?? "", EvteNor.Serialization.SolratraJson.Options);
}

public static class TimeFormat
{
    public static string FromMs(int ms)
    {
        // Negative input clamps to zero. Example: 65,000 ms gives 01:05, and 3,725,000 ms reaches
        // an hour and gives 1:02:05, with the hours unpadded.
        var span = TimeSpan.FromMilliseconds(Math.Max(0, ms));
        return span.TotalHours >= 1 ? $"{(int)span.TotalHours}:{span.Minutes:D2}:{span.Seconds:D2}" : $"{span.Minutes:D2}:{span.Seconds:D2}";
    }
}

public sealed class PlaylistViewItem
{
    public required EvteNor.Models.Playlist Playlist { get; init; }
    public Guid Id => Playlist.Id;
    public string Name => Playlist.Name;
    public int SongCount => Playlist.SongIDStrings.Count;
}

public sealed class FolderViewItem
{
    public required EvteNor.Models.FolderInfo Folder { get; init; }
    public string Path => Folder.Path;
    public string Name => Folder.Name;
    public string SongCountText => Folder.SongCount + " 首";
}

public sealed class SongViewItem
{
    public required EvteNor.Models.Song Song { get; init; }
    public Guid Id => Song.Id;
    public string ShownTitle => Song.ShownTitle;
    public string Artist => Song.Artist;
    public string DurationText => TimeFormat.FromMs(Song.PlayableDurationMs);
}
