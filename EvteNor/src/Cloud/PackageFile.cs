namespace EvteNor.Cloud;

/// <summary>
/// 云包中打包的单个文件。
/// </summary>
public sealed record PackageFile(string Sha, string Ext, string SourcePath);
