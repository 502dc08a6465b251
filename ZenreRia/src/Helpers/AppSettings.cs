/*
 * Loads the app's settings from a JSON file in the data directory, falling back to defaults on any
 * problem.
 */
using EvteNor.Serialization;

namespace ZenreRia.Helpers;

/// <summary>
/// settings.json（AppInfo.DataDirectory）中的设置；文件缺失或无法读取时用默认值。
/// </summary>
public sealed class AppSettings
{
    /// <summary>云端服务地址；指向 stubs/CloudStub 时为 http://127.0.0.1:5080。</summary>
    public string CloudBaseUrl { get; set; } = AppInfo.UpdateBaseUrl;

    public static AppSettings Load()
    {
        try
        {
            var path = Path.Combine(AppInfo.DataDirectory, "settings.json");
            var settings = File.Exists(path) ? SolratraJson.Deserialize<AppSettings>(File.ReadAllText(path)) : null;
            // A file that parses but has a blank CloudBaseUrl is treated like a missing one, so
            // defaults are used.
            if (settings is not null && !string.IsNullOrWhiteSpace(settings.CloudBaseUrl)) return settings;
        }
        catch (Exception ex)
        {
            // Read errors are logged and defaults returned, so Load does not throw.
            App.Log("Settings", ex);
        }
        return new AppSettings();
    }
}
