/*
 * Lists the file and directory operations that the backup and merge code call through an injected
 * instance.
 */
namespace EvteNor.Abstractions;

/// <summary>
/// 文件系统访问接口，便于替换为测试实现。
/// </summary>
public interface IFileSystem
{
    bool FileExists(string path);

    bool DirectoryExists(string path);

    byte[] ReadAllBytes(string path);

    void WriteAllBytes(string path, byte[] bytes);

    void CopyFile(string source, string destination, bool overwrite);

    void CreateDirectory(string path);

    void DeleteFile(string path);
}
