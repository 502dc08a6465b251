/*
 * Implements the file-system abstraction by forwarding each call to System.IO, shared through one
 * static instance. The write and copy operations first create any missing parent directory of the
 * target, so callers need not prepare folders beforehand.
 */
using System.IO;
using EvteNor.Abstractions;

namespace EvteNor.Infrastructure;

/// <summary>
/// 基于 System.IO 的文件/目录读取、写入、复制、删除与创建实现。
/// </summary>
public sealed class SystemIOFileSystem : IFileSystem
{
    public static SystemIOFileSystem Instance { get; } = new();

    public bool FileExists(string path) => File.Exists(path);

    public bool DirectoryExists(string path) => Directory.Exists(path);

    public byte[] ReadAllBytes(string path) => File.ReadAllBytes(path);

    public void WriteAllBytes(string path, byte[] bytes)
    {
        // A bare file name has no directory part, so folder creation is skipped and the relative
        // path is used as given.
        string? dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        File.WriteAllBytes(path, bytes);
    }

    public void CopyFile(string source, string destination, bool overwrite)
    {
        string? dir = Path.GetDirectoryName(destination);
        if (!string.IsNullOrEmpty(dir))
        {
            Directory.CreateDirectory(dir);
        }
        File.Copy(source, destination, overwrite);
    }

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    public void DeleteFile(string path) => File.Delete(path);
}
