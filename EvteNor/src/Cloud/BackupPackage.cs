/*
 * Writes and reads a zip backup of the library. Export serializes the document into the
 * library.json entry with SolratraJson, then stores each audio file once under files/, named by
 * its hash and extension. Import reads that document back and extracts the files/ entries into a
 * folder. It returns the document with a hash-to-path map, which matches the shaToLocalPath shape
 * that CloudLibraryMerger.Merge takes. The entry names EntryName writes are what Import turns back
 * into map keys, so the two must stay in step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using EvteNor.Abstractions;
using EvteNor.Serialization;

namespace EvteNor.Cloud;

/// <summary>
/// 本机备份包：一个 zip，内含曲库文档 library.json 与 files/ 下按 "sha.扩展名" 命名的音频文件（每个只存一份）。
/// </summary>
public static class BackupPackage
{
    public const string DocumentEntry = "library.json";
    private const string FilesFolder = "files/";

    public sealed record ImportResult(CloudLibraryDocument Document, Dictionary<string, string> Files);

    public static void Export(CloudLibraryDocument document, List<PackageFile> files, string zipPath, IFileSystem fs)
    {
        var folder = Path.GetDirectoryName(zipPath);
        // A bare file name has no directory part, so no directory is created for it.
        if (!string.IsNullOrEmpty(folder)) fs.CreateDirectory(folder);

        using var stream = new FileStream(zipPath, FileMode.Create, FileAccess.Write);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create);
        // The document entry is written first, and its writer is disposed before any file entry is
        // opened, because a ZipArchive in Create mode allows only one open entry stream at a time.
        using (var writer = new StreamWriter(zip.CreateEntry(DocumentEntry).Open()))
        {
            writer.Write(SolratraJson.Serialize(document));
        }

        // Several songs can share one file, so the case-insensitive set keeps only the first entry
        // per name; a hash written as ABC and as abc is stored once.
        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in files)
        {
            var name = EntryName(file.Sha, file.Ext);
            if (!written.Add(name)) continue;
            // Audio is already compressed, so the entries are only stored.
            using var entry = zip.CreateEntry(FilesFolder + name, CompressionLevel.NoCompression).Open();
            entry.Write(fs.ReadAllBytes(file.SourcePath));
        }
    }

    /// <summary>把包中文件放进 dir（已存在的跳过），返回文档与 sha → 本机路径。</summary>
    public static ImportResult Import(string zipPath, string dir, IFileSystem fs)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        var docEntry = zip.GetEntry(DocumentEntry)
            ?? throw new InvalidDataException($"这不是有效的备份包：缺少 {DocumentEntry}");
        string json;
        using (var reader = new StreamReader(docEntry.Open()))
        {
            json = reader.ReadToEnd();
        }
        var document = SolratraJson.Deserialize<CloudLibraryDocument>(json)
            ?? throw new InvalidDataException($"备份包中的 {DocumentEntry} 无法读取");

        fs.CreateDirectory(dir);
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in zip.Entries)
        {
            if (!entry.FullName.StartsWith(FilesFolder, StringComparison.Ordinal)) continue;
            // Only the bare file name is used, so an entry cannot write outside dir.
            var name = Path.GetFileName(entry.FullName);
            // Skips the files/ folder entry itself, whose name ends in a slash and has no file
            // part.
            if (name.Length == 0) continue;
            var target = Path.Combine(dir, name);
            // An existing target is left as it is, since its name is the hash, but it still goes
            // into the map.
            if (!fs.FileExists(target))
            {
                using var source = entry.Open();
                using var buffer = new MemoryStream();
                source.CopyTo(buffer);
                fs.WriteAllBytes(target, buffer.ToArray());
            }
            // Stripping the extension leaves the hash; for example, files/ab12.mp3 maps key ab12
            // to the path dir/ab12.mp3.
            map[Path.GetFileNameWithoutExtension(name)] = target;
        }
        return new ImportResult(document, map);
    }

    /// <summary>
    /// With no extension the entry is the bare hash, so no trailing dot appears.
    /// </summary>
    private static string EntryName(string sha, string ext)
        => string.IsNullOrEmpty(ext) ? sha : $"{sha}.{ext}";
}
