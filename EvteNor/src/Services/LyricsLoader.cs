/*
 * Finds and decodes a song's lyrics through the file-system abstraction. The recorded lyrics path
 * is tried first, and an empty or whitespace-only result falls back to the .lrc file beside the
 * audio file.
 */
using System.Text;
using EvteNor.Abstractions;
using EvteNor.Models;
using EvteNor.Paths;

namespace EvteNor.Services;

/// <summary>
/// 歌词查找与读取：优先记录的歌词路径，其次与音频同名的 .lrc；
/// 解码先试 UTF-8，出现替换字符时回退 GB18030。
/// </summary>
public sealed class LyricsLoader
{
    private readonly IFileSystem _fs;

    public LyricsLoader(IFileSystem fs) => _fs = fs;

    /// <summary>
    /// 查找并读取与曲目关联的歌词文本。
    /// 优先 song.LyricsPath，兜底为「与音频同名的 .lrc」。
    /// </summary>
    public string? TextFor(Song song)
    {
        // 优先用记录的歌词路径
        if (!string.IsNullOrEmpty(song.LyricsPath))
        {
            var read = Read(song.LyricsPath);
            if (read is { Length: > 0 } && !string.IsNullOrWhiteSpace(read)) return read;
        }

        var normalized = PathOps.Normalize(song.FilePath);
        // For "/m/a/song.mp3" this builds "/m/a/song.lrc".
        var bareLrc = PathOps.Combine(PathOps.GetParent(normalized),
                                      PathOps.GetFileNameWithoutExtension(normalized) + ".lrc");
        return Read(bareLrc);
    }

    /// <summary>
    /// 读取歌词文件并解码。先按 UTF-8 解码，出现替换字符则回退 GB18030。
    /// 文件不存在、读取失败或为空时返回 null。
    /// </summary>
    private string? Read(string path)
    {
        if (!_fs.FileExists(path)) return null;
        byte[] bytes;
        // Read errors are swallowed, so callers get null just as for a missing file.
        try { bytes = _fs.ReadAllBytes(path); } catch { return null; }
        if (bytes.Length == 0) return null;

        // UTF-8 尝试
        var text = Encoding.UTF8.GetString(bytes);
        // Invalid UTF-8 bytes decode to U+FFFD, which is taken as the sign of GB18030 text; a
        // UTF-8 file that really holds U+FFFD is also decoded again as GB18030.
        if (!text.Contains('\uFFFD')) return text;

        // 回退 GB18030
        EncodingSupport.Register();
        return EncodingSupport.Gb18030.GetString(bytes);
    }
}
