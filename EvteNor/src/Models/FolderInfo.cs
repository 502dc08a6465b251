namespace EvteNor.Models;

/// <summary>
/// 受管文件夹信息。
/// </summary>
public sealed record FolderInfo(string Path, string Name, int SongCount);
