/*
 * Shared test helper, plus tests for lyrics loading and syncing, folder browsing, the song and
 * playlist models, JSON persistence and audio math. TempDir gives each test its own disposable
 * directory. The lyrics tests write files into it, load the text through LyricsLoader, parse it
 * with LrcParser and feed playback times into LyricsPresenter. The other classes call static
 * helpers or model methods on hand-built songs and compare the results.
 */
using System.Text;
using EvteNor.Infrastructure;
using EvteNor.Models;
using EvteNor.Serialization;
using EvteNor.Services;

namespace EvteNor.Tests;

/// <summary>
/// Creates a fresh directory under the system temp folder on construction and deletes it, with
/// everything inside, on Dispose. Tests hold it in a using so the files go away afterwards.
/// </summary>
public sealed class TempDir : IDisposable
{
    /// <summary>
    /// A GUID in "N" form (32 hex digits, no hyphens) gives every instance its own folder, so tests
    /// running in parallel never share files.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "evtenor-" + Guid.NewGuid().ToString("N"));

    public TempDir() => Directory.CreateDirectory(Path);

    /// <summary>
    /// name may contain subfolders, such as "a/song.flac". Missing parent folders are created
    /// first, and the full path is returned.
    /// </summary>
    public string File(string name, byte[] bytes)
    {
        var path = System.IO.Path.Combine(Path, name);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllBytes(path, bytes);
        return path;
    }

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

public class LyricsTests
{
    /// <summary>
    /// The ti tag is not a timed line, and the last line carries two stamps. Parsing therefore
    /// yields four lines, at 1.0, 5.5, 9.0 and 12.0 seconds.
    /// </summary>
    private const string Lrc = "[ti:Song]\n[00:01.00]first\n[00:05.50]second\n[00:09.00][00:12.00]third";

    [Fact]
    public void SiblingLrcIsReadParsedAndFollowedToTheActiveLine()
    {
        using var dir = new TempDir();
        var audio = dir.File("a/song.flac", new byte[] { 1 });
        dir.File("a/song.lrc", Encoding.UTF8.GetBytes(Lrc));
        // No LyricsPath is set, so the loader finds song.lrc beside song.flac by the shared base
        // name.
        var text = new LyricsLoader(SystemIOFileSystem.Instance).TextFor(new Song { FilePath = audio });

        var presenter = new LyricsPresenter();
        presenter.Load(LrcParser.Parse(text!));

        Assert.Equal(4, presenter.Lines.Count);
        // Before the first tick no line is active.
        Assert.Equal(-1, presenter.ActiveIndex);
        Assert.True(presenter.Tick(6.0));
        Assert.Equal("second", presenter.Lines[presenter.ActiveIndex].Text);
        Assert.True(presenter.Lines[1].IsActive);
        // 7.0 s still falls within "second", so nothing changes and Tick returns false.
        Assert.False(presenter.Tick(7.0));
        Assert.True(presenter.Tick(12.5));
        Assert.Equal(3, presenter.ActiveIndex);
        Assert.False(presenter.Lines[1].IsActive);
        Assert.True(presenter.Lines[3].IsActive);
    }

    [Fact]
    public void RecordedGb18030LyricsFallBackFromUtf8()
    {
        using var dir = new TempDir();
        // These bytes are written in GB18030, not UTF-8, so reading the text back correctly needs
        // the loader's GB18030 fallback.
        var lyrics = dir.File("other.lrc", EncodingSupport.Gb18030.GetBytes("[00:02.00]你好世界"));
        // An explicit LyricsPath with a different name is used, rather than looking next to an
        // audio file that does not exist.
        var song = new Song { FilePath = System.IO.Path.Combine(dir.Path, "x.mp3"), LyricsPath = lyrics };

        var lines = LrcParser.Parse(new LyricsLoader(SystemIOFileSystem.Instance).TextFor(song)!);

        Assert.Equal("你好世界", Assert.Single(lines).Text);
    }

    [Fact]
    public void ClearLeavesNoLyricsAndNoActiveLine()
    {
        var presenter = new LyricsPresenter();
        presenter.Load(LrcParser.Parse("[00:00.50]a"));
        presenter.Tick(1);
        presenter.Clear();
        Assert.False(presenter.HasLyrics);
        Assert.Equal(-1, presenter.ActiveIndex);
        // With the lines cleared, a tick has nothing to activate and returns false.
        Assert.False(presenter.Tick(1));
    }
}

public class FolderTreeTests
{
    private static Song At(string path, string title) => new() { FilePath = path, Title = title };

    private static readonly List<Song> Songs = new()
    {
        At("D:/Music/track 10.mp3", "track 10"),
        At("D:/Music/track 2.mp3", "track 2"),
        At("D:/Music/Pop/a.mp3", "a"),
        At("D:/Music/Pop/2020/b.mp3", "b"),
        At("D:/Music/Rock/c.mp3", "c"),
    };

    [Fact]
    public void ContentsListsDirectTracksNaturallyAndSubfoldersWithRecursiveCounts()
    {
        // The root is given with backslashes and a trailing separator, yet it matches the
        // forward-slash paths.
        var (folders, songs) = FolderTree.Contents(Songs, "D:\\Music\\");

        // Natural order compares runs of digits as numbers, so 2 comes before 10.
        Assert.Equal(new[] { "track 2", "track 10" }, songs.Select(s => s.Title));
        // Pop counts a.mp3 and 2020/b.mp3, because folder counts include every subfolder.
        Assert.Equal(new[] { ("Pop", 2), ("Rock", 1) }, folders.Select(f => (f.Name, f.SongCount)));
    }

    [Fact]
    public void SongsUnderIncludesDescendantsButNotLookalikeFolders()
    {
        // "Popular" starts with "Pop" but is a different folder, so z must not appear.
        var songs = Songs.Append(At("D:/Music/Popular/z.mp3", "z")).ToList();
        Assert.Equal(new[] { "a", "b" }, FolderTree.SongsUnder("D:/Music/Pop", songs).Select(s => s.Title));
    }

    [Fact]
    public void CommonRootIsTheSharedParentAndNullForADriveOnly()
    {
        Assert.Equal("D:/Music", FolderTree.CommonRoot(Songs.Select(s => s.FilePath)));
        // These paths share only the drive C:, which is not returned as a root.
        Assert.Null(FolderTree.CommonRoot(new[] { "C:/a/x.mp3", "C:/b/y.mp3" }));
    }
}

public class SongModelTests
{
    [Fact]
    public void PlaybackWindowIsTrimmedOnlyForAMeaningfulClip()
    {
        var clip = new Song { PlayStartMs = 10_000, PlayEndMs = 170_000 };
        // Window in seconds for a 180-second track: 10 to 170, and trimmed.
        Assert.Equal(new PlaybackWindow(10, 170, true), clip.GetPlaybackWindow(180));

        var nearlyFull = new Song { PlayStartMs = 30, PlayEndMs = 179_980 };
        // 30 ms at the start and 20 ms at the end are too small to count, so the whole track plays
        // untrimmed.
        Assert.Equal(new PlaybackWindow(0, 180, false), nearlyFull.GetPlaybackWindow(180));

        var pastEnd = new Song { PlayStartMs = 5_000, PlayEndMs = 999_000 };
        // An end past the track is clamped to 180. The 5-second start still makes the window
        // trimmed.
        Assert.Equal(new PlaybackWindow(5, 180, true), pastEnd.GetPlaybackWindow(180));
    }

    [Fact]
    public void NormalizePlaybackClipKeepsRealClipsAndClearsTheRest()
    {
        var song = new Song { DurationMs = 180_000, PlayStartMs = 10_000, PlayEndMs = 170_000 };
        song.NormalizePlaybackClip();
        Assert.Equal((10_000, 170_000), (song.PlayStartMs, song.PlayEndMs));
        // 170_000 - 10_000 = 160_000 ms of playable audio.
        Assert.Equal(160_000, song.PlayableDurationMs);

        var near = new Song { DurationMs = 180_000, PlayStartMs = 0, PlayEndMs = 180_000 };
        // A clip that covers the whole track is cleared to null.
        near.NormalizePlaybackClip();
        Assert.Null(near.PlayStartMs);
        Assert.Null(near.PlayEndMs);

        var unknown = new Song { DurationMs = 0, PlayStartMs = 1_000, PlayEndMs = 5_000 };
        // With a duration of 0 the clip cannot be checked against the track, so it is cleared.
        unknown.NormalizePlaybackClip();
        Assert.Null(unknown.PlayStartMs);
    }

    [Fact]
    public void PlaylistMatchesIdsInAnyLetterCase()
    {
        var id = Guid.NewGuid();
        var playlist = new Playlist { SongIDStrings = { id.ToString().ToUpperInvariant(), "not-a-guid" } };

        // Entries are compared as GUIDs, so the uppercase string matches.
        Assert.True(playlist.Contains(id));
        playlist.AddSong(id);
        // AddSong adds nothing for an id already present in another letter case, so the count
        // stays 2.
        Assert.Equal(2, playlist.SongIDStrings.Count);
        // SongIDs skips strings that are not GUIDs.
        Assert.Equal(new[] { id }, playlist.SongIDs);

        playlist.SongIDStrings.Add(id.ToString());
        // RemoveSong drops every entry for the id, in both letter cases, and leaves the unrelated
        // string.
        playlist.RemoveSong(id);
        Assert.Equal(new[] { "not-a-guid" }, playlist.SongIDStrings);
    }

    [Fact]
    public void RepeatModeCyclesThroughAllFourAndBack()
    {
        var mode = RepeatMode.Sequential;
        var seen = new List<RepeatMode>();
        for (var i = 0; i < 4; i++) seen.Add(mode = mode.Cycle());
        Assert.Equal(new[] { RepeatMode.ListLoop, RepeatMode.Shuffle, RepeatMode.SingleLoop, RepeatMode.Sequential }, seen);
        // An undefined value cycles back to Sequential.
        Assert.Equal(RepeatMode.Sequential, ((RepeatMode)42).Cycle());
    }
}

public class SerializationTests
{
    [Fact]
    public void SongsPlaylistsAndStateRoundTripWithLowercaseHealthAndUtcDates()
    {
        // This is the local time of a known UTC instant, so the expected JSON holds in any time
        // zone.
        var local = new DateTime(2024, 3, 1, 12, 30, 15, DateTimeKind.Utc).ToLocalTime();
        var song = new Song { Title = "t", Health = SongHealth.Broken, DateAdded = local, PlayStartMs = 1000 };
        var playlist = new Playlist { Name = "p", SongIDStrings = { song.Id.ToString() }, BgStyle = new PlaylistBgStyle { Color2 = "#000000" } };
        var state = new PlaybackState { LastSongID = song.Id, PositionMs = 42_500, Folders = { "D:/Music" } };

        var json = SolratraJson.Serialize(new List<Song> { song });
        // Health is written in lowercase, and dates are written as UTC with a Z suffix.
        Assert.Contains("\"health\":\"broken\"", json);
        Assert.Contains("\"dateAdded\":\"2024-03-01T12:30:15Z\"", json);

        var back = SolratraJson.Deserialize<List<Song>>(json)!.Single();
        Assert.Equal((song.Id, SongHealth.Broken, DateTimeKind.Utc), (back.Id, back.Health, back.DateAdded.Kind));
        Assert.Equal(local.ToUniversalTime(), back.DateAdded);
        Assert.Equal(1000, back.PlayStartMs);

        var playlistBack = SolratraJson.Deserialize<List<Playlist>>(SolratraJson.Serialize(new List<Playlist> { playlist }))!.Single();
        Assert.Equal(("p", "#000000"), (playlistBack.Name, playlistBack.BgStyle!.Color2));
        Assert.Equal(new[] { song.Id }, playlistBack.SongIDs);

        var stateBack = SolratraJson.Deserialize<PlaybackState>(SolratraJson.Serialize(state))!;
        Assert.Equal((song.Id, 42_500, "D:/Music"), (stateBack.LastSongID!.Value, stateBack.PositionMs, stateBack.Folders.Single()));
    }

    [Fact]
    public void DeserializeGivesNullForBadInputAndUnknownHealthForOddText()
    {
        // Malformed or empty JSON gives null instead of throwing.
        Assert.Null(SolratraJson.Deserialize<List<Song>>("{not json"));
        Assert.Null(SolratraJson.Deserialize<PlaybackState>(""));
        // The health text "Missing" reads as Unknown. A date with a +08:00 offset is converted to
        // UTC, so 08:00+08:00 becomes midnight.
        var song = SolratraJson.Deserialize<Song>("{\"Title\":\"x\",\"health\":\"Missing\",\"dateAdded\":\"2024-01-01T08:00:00+08:00\"}")!;
        Assert.Equal(("x", SongHealth.Unknown), (song.Title, song.Health));
        Assert.Equal(new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc), song.DateAdded);
    }
}

public class AudioMathTests
{
    /// <summary>
    /// Each sample becomes two bytes, in BitConverter's native byte order.
    /// </summary>
    private static byte[] Pcm16(params short[] samples)
        => samples.SelectMany(s => BitConverter.GetBytes(s)).ToArray();

    [Fact]
    public void EnvelopeTakesThePeakOfEveryChannelPerBucket()
    {
        // 4 stereo frames into 2 buckets: frames 0-1 and 2-3.
        var envelope = new WaveformEnvelope(totalFrames: 4, channels: 2, buckets: 2);
        // Bucket 0 peaks at 16384 / 32768 = 0.5, from frame 0. Bucket 1 peaks at full scale 1.0,
        // from the -32768 in frame 3.
        var pcm = Pcm16(100, -16384, 8192, 0, 0, 0, -32768, 32767);

        // Split mid-sample to check that a carried byte is not lost.
        envelope.AddPcm16(pcm.AsSpan(0, 5));
        envelope.AddPcm16(pcm.AsSpan(5));

        Assert.Equal(4, envelope.FramesRead);
        Assert.Equal(new[] { 0.5f, 1f }, envelope.Peaks);
    }

    [Fact]
    public void FramesPastTheAnnouncedLengthLandInTheLastBucket()
    {
        var envelope = new WaveformEnvelope(totalFrames: 2, channels: 1, buckets: 2);
        envelope.AddPcm16(Pcm16(0, 0, 0, 16384));
        // Only 2 frames were announced, but frames 2 and 3 still count. The 16384 in frame 3 gives
        // 0.5 in the last bucket.
        Assert.Equal(new[] { 0f, 0.5f }, envelope.Peaks);
    }

    [Fact]
    public void PitchIsClampedToAnOctaveEachWay()
    {
        // Semitone steps are clamped to the range -12 to 12.
        Assert.Equal((12, -12, 3), (PitchMath.Clamp(20), PitchMath.Clamp(-13), PitchMath.Clamp(3)));
        Assert.Equal(2.0, PitchMath.Factor(12), 6);
        // Factor is 2 raised to steps/12 after clamping, so -40 acts as -12 and gives 0.5.
        Assert.Equal(0.5, PitchMath.Factor(-40), 6);
        Assert.Equal(Math.Pow(2, 1 / 12.0), PitchMath.Factor(1), 6);
        // Badge is empty at zero and otherwise shows the value with its sign.
        Assert.Equal((string.Empty, "+2", "-3"), (PitchMath.Badge(0), PitchMath.Badge(2), PitchMath.Badge(-3)));
        // Display also clamps, so 99 is shown as +12.
        Assert.Equal(("原调", "+12 半音"), (PitchMath.Display(0), PitchMath.Display(99)));
    }
}
