/*
 * Finds audio files under chosen folders, turns each into a ScannedTrack from its tags, and
 * separately probes a single file's health. Scan first walks every folder depth-first into one
 * path list, then inspects each path and reports progress per file. Inspect and CheckHealthAsync
 * also work alone on single files, and shared attribute checks drop hidden, offline and
 * reparse-point entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NAudio.Wave;
using EvteNor.Models;
using EvteNor.Paths;

namespace ZenreRia.Services;

public static class WindowsMusicScanner
{
    public const int MinimumDurationMs = 10 * 1000;
    /// <summary>
    /// Entries are lowercase without a dot; lookups lowercase the extension first, so ordinal
    /// comparison is enough.
    /// </summary>
    public static readonly HashSet<string> SupportedExtensions = new(StringComparer.Ordinal)
    {
        "mp3", "m4a", "aac", "flac", "wav", "aiff", "aif", "alac", "m4b", "mp4", "ogg", "oga", "opus", "ape", "wv"
    };

    public static List<ScannedTrack> Scan(IEnumerable<string> folders, Action<double>? progress = null)
    {
        var files = new List<string>();
        foreach (var folder in folders)
        {
            // Missing folders are skipped; a folder given twice, or one nested in another given
            // folder, is walked again, so its files appear more than once.
            if (Directory.Exists(folder)) EnumerateAudioFiles(folder, files);
        }
        var imported = new List<ScannedTrack>();
        for (var index = 0; index < files.Count; index++)
        {
            var track = Inspect(files[index], enforceMinimumDuration: true);
            if (track is not null) imported.Add(track);
            progress?.Invoke(files.Count == 0 ? 1 : (index + 1d) / files.Count);
        }
        // Gives a final 1 even when no files were found and the loop never ran.
        progress?.Invoke(1);
        return imported;
    }

    private static void EnumerateAudioFiles(string directory, List<string> output)
    {
        IEnumerable<string> entries;
        // An unreadable directory is skipped silently; its files are listed before any subfolder
        // is entered.
        try { entries = Directory.EnumerateFiles(directory); }
        catch { return; }
        foreach (var file in entries)
        {
            var ext = Path.GetExtension(file).TrimStart('.').ToLowerInvariant();
            if (SupportedExtensions.Contains(ext) && !IsSkippable(file)) output.Add(PathOps.Normalize(file));
        }
        IEnumerable<string> directories;
        try { directories = Directory.EnumerateDirectories(directory); }
        catch { return; }
        // Hidden folders and reparse points such as links or junctions are not entered, which also
        // keeps the walk out of link loops.
        foreach (var child in directories.ToList())
        {
            try
            {
                var attributes = File.GetAttributes(child);
                if (attributes.HasFlag(FileAttributes.Hidden) || attributes.HasFlag(FileAttributes.ReparsePoint)) continue;
            }
            catch { continue; }
            EnumerateAudioFiles(child, output);
        }
    }

    private static bool IsSkippable(string file)
    {
        // Attributes that cannot be read count as skippable too.
        try
        {
            var attributes = File.GetAttributes(file);
            if (attributes.HasFlag(FileAttributes.Hidden)) return true;
            if (attributes.HasFlag(FileAttributes.Offline) || attributes.HasFlag(FileAttributes.ReparsePoint)) return true;
        }
        catch { return true; }
        return false;
    }

    public static ScannedTrack? Inspect(string path, bool enforceMinimumDuration)
    {
        if (IsSkippable(path)) return null;
        try
        {
            // Any failure to parse the file returns null instead of throwing.
            using var tagFile = TagLib.File.Create(path, TagLib.ReadStyle.Average);
            // Duration comes from tag properties and is truncated to whole milliseconds; the
            // ten-second floor applies only when asked for, as Scan does.
            var durationMs = (int)tagFile.Properties.Duration.TotalMilliseconds;
            if (enforceMinimumDuration && durationMs < MinimumDurationMs) return null;
            var title = SafeTrim(tagFile.Tag.Title);
            var artist = SafeTrim(tagFile.Tag.Performers?.FirstOrDefault());
            var album = SafeTrim(tagFile.Tag.Album);
            // An empty title falls back to the file name without extension; a missing artist or
            // album gets fixed placeholder text.
            if (string.IsNullOrEmpty(title)) title = Path.GetFileNameWithoutExtension(path);
            if (string.IsNullOrEmpty(artist)) artist = "未知歌手";
            if (string.IsNullOrEmpty(album)) album = "未知专辑";
            return new ScannedTrack(path, title, artist, album, durationMs);
        }
        catch { return null; }
    }

    private static string SafeTrim(string? value) => (value ?? string.Empty).Trim();

    /// <summary>
    /// Every file-level failure maps to Missing. The decode probe waits at least one second
    /// whatever timeout is passed.
    /// </summary>
    public static async Task<SongHealth> CheckHealthAsync(string path, double timeoutSeconds = 8)
    {
        if (string.IsNullOrWhiteSpace(path)) return SongHealth.Missing;

        try
        {
            var fileInfo = new FileInfo(path);
            if (!fileInfo.Exists) return SongHealth.Missing;
            if ((fileInfo.Attributes & FileAttributes.Directory) != 0) return SongHealth.Missing;
            if (fileInfo.Length <= 0) return SongHealth.Missing;
            // Opening with FileShare.ReadWrite tests read access even while another process is
            // writing the file.
            using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // OK
            }
        }
        catch
        {
            return SongHealth.Missing;
        }

        var decodeTask = Task.Run(() => DecodeProbe(path));
        var completed = await Task.WhenAny(decodeTask, Task.Delay(TimeSpan.FromSeconds(Math.Max(1, timeoutSeconds))))
            .ConfigureAwait(false);
        // On timeout the probe keeps running in the background and the result is Unknown rather
        // than Broken.
        if (completed != decodeTask) return SongHealth.Unknown;
        return await decodeTask.ConfigureAwait(false);
    }

    private static SongHealth DecodeProbe(string path)
    {
        try
        {
            using var reader = new MediaFoundationReader(path);
            if (!double.IsFinite(reader.TotalTime.TotalSeconds) || reader.TotalTime.TotalSeconds <= 0) return SongHealth.Broken;
            var format = reader.WaveFormat;
            if (format.SampleRate <= 0 || format.Channels <= 0) return SongHealth.Broken;
            // Reads one buffer of at least four times 4,096 bytes, for example 16,384 for 16-bit
            // stereo; any data read means Ok.
            var buffer = new byte[Math.Max(format.BlockAlign, 4096) * 4];
            var read = reader.Read(buffer, 0, buffer.Length);
            return read > 0 ? SongHealth.Ok : SongHealth.Broken;
        }
        catch
        {
            return SongHealth.Broken;
        }
    }
}
