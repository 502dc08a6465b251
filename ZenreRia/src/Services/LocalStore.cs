/*
 * Reads and writes JSON objects as files in the data directory. Loading never throws; saving may.
 */
using EvteNor.Serialization;
using ZenreRia.Helpers;

namespace ZenreRia.Services;

/// <summary>
/// 本机 JSON 存储：AppInfo.DataDirectory 下的文件，格式为 SolratraJson.Options。
/// </summary>
public static class LocalStore
{
    /// <summary>文件不存在或无法读取时返回 null。</summary>
    public static T? Load<T>(string file) where T : class
    {
        try
        {
            var path = Path.Combine(AppInfo.DataDirectory, file);
            return File.Exists(path) ? SolratraJson.Deserialize<T>(File.ReadAllText(path)) : null;
        }
        catch (Exception ex)
        {
            App.Log("LocalStore", ex);
            return null;
        }
    }

    /// <summary>先写临时文件再替换，写到一半退出不会损坏原文件。</summary>
    public static void Save<T>(string file, T value)
    {
        var path = Path.Combine(AppInfo.DataDirectory, file);
        var temp = path + ".tmp";
        File.WriteAllText(temp, SolratraJson.Serialize(value));
        // If the write above throws, the original file is untouched. A leftover .tmp is
        // overwritten by the next Save.
        File.Move(temp, path, overwrite: true);
    }
}
