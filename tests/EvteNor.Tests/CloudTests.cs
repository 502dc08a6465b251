/*
 * Tests that a cloud library document merges into local songs and playlists, and that a backup zip
 * round-trips that document. The merger tests build the document with the Cloud helper and pass a
 * map from file hash to an already fetched path. The backup tests export to a zip inside a TempDir
 * and import it into another folder there. Every case uses the real file system instance, so files
 * are written to and read back from disk.
 */
using System.Globalization;
using System.IO.Compression;
using EvteNor.Cloud;
using EvteNor.Infrastructure;
using EvteNor.Models;

namespace EvteNor.Tests;

public class CloudLibraryMergerTests
{
    private readonly CloudLibraryMerger _merger = new(SystemIOFileSystem.Instance);

    /// <summary>
    /// Every cloud song built here has a 10-second start and a PlayEndMs of -1. The first test
    /// expects that -1 to come back as a null end on the local song.
    /// </summary>
    private static CloudSong Cloud(Guid id, string title, string? sha) => new()
    {
        Uuid = id.ToString(), Title = title, DisplayTitle = title, Artist = "A", Album = "B",
        DurationMs = 200_000, FileSha256 = sha, FileExt = "mp3", PlayStartMs = 10_000, PlayEndMs = -1,
        Health = "ok", CreatedAt = "2024-05-01T00:00:00Z",
    };

    [Fact]
    public void CloudSongsUpdateByUuidAndArriveOnFetchedFiles()
    {
        using var dir = new TempDir();
        var fetchedForLocal = dir.File("aa.mp3", new byte[] { 1 });
        var fetchedNew = dir.File("bb.mp3", new byte[] { 2 });
        // This local song's Id matches the first cloud entry. It starts unavailable, with a file
        // that does not exist and a 5-second end, and the merge must overwrite all three.
        var gone = new Song { Title = "old", FilePath = Path.Combine(dir.Path, "missing.mp3"), Available = false, PlayEndMs = 5_000 };
        var untouched = new Song { Title = "keep", FilePath = "/x/keep.mp3" };
        var newId = Guid.NewGuid();
        // Three entries: one updates gone by uuid, one is new and has a fetched file, and one has
        // a hash with no fetched file.
        var document = new CloudLibraryDocument
        {
            Songs = { Cloud(gone.Id, "renamed", "AA"), Cloud(newId, "new", "bb"), Cloud(Guid.NewGuid(), "no file", "cc") },
        };
        // The map ignores letter case, so the uppercase hash "AA" still finds the file stored
        // under "aa".
        var files = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["aa"] = fetchedForLocal, ["bb"] = fetchedNew };

        var (songs, _) = _merger.Merge(new List<Song> { gone, untouched }, new List<Playlist>(), document, files);

        // Two local songs plus the one new song that has a file gives 3. The "cc" song, which has
        // no file, is not added.
        Assert.Equal(3, songs.Count);
        Assert.Equal(("renamed", 10_000, (int?)null, SongHealth.Ok, true), (gone.ShownTitle, gone.PlayStartMs, gone.PlayEndMs, gone.Health, gone.Available));
        // Stored paths use forward slashes, so the expected value turns Windows separators into
        // slashes.
        Assert.Equal(fetchedForLocal.Replace('\\', '/'), gone.FilePath);
        var added = songs.Single(s => s.Id == newId);
        Assert.Equal(("new", fetchedNew.Replace('\\', '/'), true), (added.Title, added.FilePath, added.Available));
        // The cloud CreatedAt string becomes DateAdded as a UTC DateTime.
        Assert.Equal(new DateTime(2024, 5, 1, 0, 0, 0, DateTimeKind.Utc), added.DateAdded);
        // A local song the document does not name is left exactly as it was.
        Assert.Equal(("keep", "/x/keep.mp3"), (untouched.Title, untouched.FilePath));
    }

    [Fact]
    public void CloudPlaylistsReplaceOrAppendAndKeepOnlyPresentSongs()
    {
        var song = new Song { Title = "s" };
        // This playlist's one song id matches no song, and its name and sort type differ from the
        // cloud copy that replaces it.
        var replaced = new Playlist { Name = "old", SortType = 2, SongIDStrings = { Guid.NewGuid().ToString() } };
        var other = new Playlist { Name = "other", SongIDStrings = { "kept-as-is" } };
        var newId = Guid.NewGuid();
        var document = new CloudLibraryDocument
        {
            Playlists =
            {
                new CloudPlaylist { Uuid = newId.ToString(), Name = "new", OrderIndex = 5, SongUuids = { song.Id.ToString().ToUpperInvariant() } },
                new CloudPlaylist
                {
                    Uuid = replaced.Id.ToString(), Name = "cloud", SortType = 1, OrderIndex = 0,
                    SongUuids = { Guid.NewGuid().ToString(), song.Id.ToString() },
                    BgStyle = new CloudBgStyle { Color = "#111111", Gradient = true, Color2 = "#222222", Opacity = 0.5 },
                },
            },
        };

        var (_, playlists) = _merger.Merge(new List<Song> { song }, new List<Playlist> { replaced, other }, document, new());

        // The replaced playlist keeps its place, the untouched one follows, and the new one is
        // appended at the end.
        Assert.Equal(new[] { "cloud", "other", "new" }, playlists.Select(p => p.Name));
        // Sort type and background style are taken from the cloud copy.
        Assert.Equal((1, "#222222", 0.5), (replaced.SortType, replaced.BgStyle!.Color2, replaced.BgStyle.Opacity));
        Assert.Equal(new[] { song.Id }, replaced.SongIDs);
        Assert.Equal(new[] { song.Id }, playlists[2].SongIDs);
        Assert.Equal(newId, playlists[2].Id);
        // A playlist absent from the document keeps even an entry that is not a song id.
        Assert.Equal(new[] { "kept-as-is" }, other.SongIDStrings);
    }
}

public class BackupPackageTests
{
    [Fact]
    public void ExportThenImportGivesBackTheDocumentAndTheFileBytes()
    {
        using var dir = new TempDir();
        var audio = dir.File("src/song.flac", new byte[] { 7, 8, 9 });
        var song = new CloudSong { Uuid = Guid.NewGuid().ToString(), Title = "t", FileSha256 = "abc", FileExt = "flac", PlayStartMs = 1_000 };
        var document = new CloudLibraryDocument
        {
            Platform = "windows",
            Songs = { song },
            Playlists = { new CloudPlaylist { Uuid = Guid.NewGuid().ToString(), Name = "p", SongUuids = { song.Uuid } } },
        };
        var zip = Path.Combine(dir.Path, "out/backup.zip");
        var fs = SystemIOFileSystem.Instance;

        // The same file is listed twice. The entry count checked below shows it is stored once,
        // beside the document.
        BackupPackage.Export(document, new List<PackageFile> { new("abc", "flac", audio), new("abc", "flac", audio) }, zip, fs);
        // Import unpacks into lib and returns the document plus a map from hash to the unpacked
        // file path.
        var result = BackupPackage.Import(zip, Path.Combine(dir.Path, "lib"), fs);

        using (var archive = ZipFile.OpenRead(zip)) Assert.Equal(2, archive.Entries.Count);
        var back = Assert.Single(result.Document.Songs);
        // PlayEndMs was never set on the exported song and reads back as -1.
        Assert.Equal((song.Uuid, "t", 1_000, -1), (back.Uuid, back.Title, back.PlayStartMs, back.PlayEndMs));
        Assert.Equal("p", Assert.Single(result.Document.Playlists).Name);
        // The file map ignores letter case, so "ABC" reaches the entry stored for "abc".
        Assert.Equal(new byte[] { 7, 8, 9 }, File.ReadAllBytes(result.Files["ABC"]));

        // Importing again keeps the file already in place.
        File.WriteAllBytes(result.Files["abc"], new byte[] { 1 });
        BackupPackage.Import(zip, Path.Combine(dir.Path, "lib"), fs);
        Assert.Equal(new byte[] { 1 }, File.ReadAllBytes(result.Files["abc"]));
    }

    [Fact]
    public void AnEmptyDocumentIsStampedInGregorianUtcUnderAnyCulture()
    {
        var culture = CultureInfo.CurrentCulture;
        // The default calendar of th-TH is not Gregorian, so a stamp formatted with the current
        // culture would show a different year.
        CultureInfo.CurrentCulture = new CultureInfo("th-TH");
        try
        {
            var stamp = CloudLibraryDocument.Empty("windows").ExportedAt;
            Assert.Matches(@"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\dZ$", stamp);
            var parsed = DateTime.Parse(stamp, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
            // The stamp must lie within a minute of UtcNow. A local time labelled Z would be off
            // by the time zone offset.
            Assert.InRange((DateTime.UtcNow - parsed).Duration(), TimeSpan.Zero, TimeSpan.FromMinutes(1));
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void AZipWithoutTheDocumentIsRefused()
    {
        using var dir = new TempDir();
        var zip = Path.Combine(dir.Path, "other.zip");
        // An archive with a file entry but no library.json entry.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            archive.CreateEntry("files/abc.mp3");

        var error = Assert.Throws<InvalidDataException>(() => BackupPackage.Import(zip, dir.Path, SystemIOFileSystem.Instance));
        // The error message names the missing library.json entry.
        Assert.Contains("library.json", error.Message);
    }
}
