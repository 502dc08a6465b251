/*
 * Tests the rules that order songs, rearrange playlists and choose what plays next. SongSorter and
 * PlaylistReorder are static helpers, checked against small lists whose order is known.
 * PlaybackQueue keeps state, so each test sets a repeat mode, starts at a chosen song, then drives
 * the queue with user and end-of-track events. After each event it checks the PlaybackAction
 * returned, whose positions are indexes into the song list handed to the queue.
 */
using EvteNor.Models;
using EvteNor.Services;

namespace EvteNor.Tests;

public class SongSorterTests
{
    /// <summary>
    /// daysAgo sets DateAdded back from now, so a larger value means an older song.
    /// </summary>
    private static Song S(string title, string artist = "", int daysAgo = 0)
        => new() { Title = title, Artist = artist, DateAdded = DateTime.UtcNow.AddDays(-daysAgo) };

    [Fact]
    public void NaturalPutsTwoBeforeTenAndUsesTheDisplayTitle()
    {
        var shown = new Song { Title = "zzz", DisplayTitle = "Track 1" };
        // DisplayTitle takes precedence over Title when shown, so the "zzz" song sorts as "Track
        // 1".
        var sorted = SongSorter.Natural(new[] { S("track 10"), S("Track 2"), shown, S("track 002b") });
        // Letter case is ignored and digit runs compare by value. 002 equals 2, so "track 002b"
        // lands right after "Track 2" and before "track 10".
        Assert.Equal(new[] { "Track 1", "Track 2", "track 002b", "track 10" }, sorted.Select(s => s.ShownTitle));
    }

    [Fact]
    public void EachSortTypeOrdersAsTheMenuSays()
    {
        var a = S("b-song", "Zed", daysAgo: 5);
        var b = S("a-song", "Amy", daysAgo: 1);
        var c = S("c-song", "Amy", daysAgo: 3);
        var songs = new List<Song> { a, b, c };
        // The playlist's own order, which Default follows.
        var order = new List<Guid> { c.Id, a.Id, b.Id };

        Assert.Equal(new[] { c, a, b }, SongSorter.ApplySort(songs, PlaylistSortType.Default, order));
        // By title: a-song (b), b-song (a), c-song (c).
        Assert.Equal(new[] { b, a, c }, SongSorter.ApplySort(songs, PlaylistSortType.Title, order));
        // Both Amy songs come before Zed.
        Assert.Equal(new[] { b, c, a }, SongSorter.ApplySort(songs, PlaylistSortType.Artist, order));
        // Newest first: 1, then 3, then 5 days ago.
        Assert.Equal(new[] { b, c, a }, SongSorter.ApplySort(songs, PlaylistSortType.DateAdded, order));
        // A sort value that matches no sort type falls back to the playlist order.
        Assert.Equal(new[] { c, a, b }, SongSorter.ApplySort(songs, 99, order));
    }

    [Fact]
    public void DefaultKeepsRepeatedIdsWhereThePlaylistHasThem()
    {
        var a = S("a");
        var b = S("b");
        // The playlist lists a twice. Default returns one song per entry, in playlist order,
        // duplicates included.
        var result = SongSorter.ApplySort(new List<Song> { b, a, a }, PlaylistSortType.Default, new List<Guid> { a.Id, b.Id, a.Id });
        Assert.Equal(new[] { a, b, a }, result);
    }
}

public class PlaylistReorderTests
{
    /// <summary>
    /// Builds a playlist of count fresh ids in order and returns it with the ids, for checking
    /// positions.
    /// </summary>
    private static (Playlist, Guid[]) Make(int count)
    {
        var ids = Enumerable.Range(0, count).Select(_ => Guid.NewGuid()).ToArray();
        var playlist = new Playlist();
        playlist.SongIDStrings.AddRange(ids.Select(i => i.ToString()));
        return (playlist, ids);
    }

    private static Guid[] Order(Playlist p) => p.SongIDs.ToArray();

    [Fact]
    public void MovePlacesTheSongBeforeOrAfterTheTarget()
    {
        var (p, id) = Make(4);
        // id0 moves before id2: order becomes 1, 0, 2, 3.
        Assert.True(PlaylistReorder.Move(p, id[0], id[2], after: false));
        Assert.Equal(new[] { id[1], id[0], id[2], id[3] }, Order(p));

        // id3 moves after id1: order becomes 1, 3, 0, 2.
        Assert.True(PlaylistReorder.Move(p, id[3], id[1], after: true));
        Assert.Equal(new[] { id[1], id[3], id[0], id[2] }, Order(p));
    }

    [Fact]
    public void MoveReportsNoChange()
    {
        var (p, id) = Make(3);
        // Unknown source, unknown target, the same song as both, and a song already just before
        // its target: each returns false.
        Assert.False(PlaylistReorder.Move(p, Guid.NewGuid(), id[0], after: false));
        Assert.False(PlaylistReorder.Move(p, id[0], Guid.NewGuid(), after: false));
        Assert.False(PlaylistReorder.Move(p, id[1], id[1], after: true));
        Assert.False(PlaylistReorder.Move(p, id[0], id[1], after: false));
        Assert.Equal(id, Order(p));
    }

    [Fact]
    public void MoveRangeMovesTheSelectionAsOneBlockInPlaylistOrder()
    {
        var (p, id) = Make(5);
        // Selection order is ignored. id1 and id3 move to the top in the order they already have
        // in the playlist.
        Assert.True(PlaylistReorder.MoveRange(p, new[] { id[3], id[1] }, BatchMoveTarget.Top, 0));
        Assert.Equal(new[] { id[1], id[3], id[0], id[2], id[4] }, Order(p));

        // Starting from 1, 3, 0, 2, 4, songs 1 and 0 go to the end and keep their playlist order,
        // 1 then 0.
        Assert.True(PlaylistReorder.MoveRange(p, new[] { id[1], id[0] }, BatchMoveTarget.Bottom, 0));
        Assert.Equal(new[] { id[3], id[2], id[4], id[1], id[0] }, Order(p));

        // id4 ends up at index 1.
        Assert.True(PlaylistReorder.MoveRange(p, new[] { id[4] }, BatchMoveTarget.Index, 1));
        Assert.Equal(new[] { id[3], id[4], id[2], id[1], id[0] }, Order(p));
    }

    [Fact]
    public void MoveRangeReportsNoChange()
    {
        var (p, id) = Make(3);
        // Already at the top, already at the bottom, and an unknown id: each returns false and
        // nothing moves.
        Assert.False(PlaylistReorder.MoveRange(p, new[] { id[0] }, BatchMoveTarget.Top, 0));
        Assert.False(PlaylistReorder.MoveRange(p, new[] { id[2] }, BatchMoveTarget.Bottom, 0));
        Assert.False(PlaylistReorder.MoveRange(p, new[] { Guid.NewGuid() }, BatchMoveTarget.Top, 0));
        Assert.Equal(id, Order(p));
    }
}

public class PlaybackQueueTests
{
    private static List<Song> Songs(int count) => Enumerable.Range(0, count).Select(i => new Song { Title = "s" + i }).ToList();

    /// <summary>
    /// Sets the mode first, then starts at songs[index] without a fade.
    /// </summary>
    private static PlaybackQueue Playing(List<Song> songs, int index, RepeatMode mode)
    {
        var queue = new PlaybackQueue();
        queue.SetMode(mode);
        queue.StartPlayback(songs[index].Id, songs, fade: false);
        return queue;
    }

    [Fact]
    public void StartPlaybackLoadsTheSongAtItsPosition()
    {
        var songs = Songs(3);
        var queue = new PlaybackQueue();
        // The third value carries the fade flag that was passed in.
        Assert.Equal(new PlaybackAction(PlaybackActionKind.LoadAndPlay, 1, true), queue.StartPlayback(songs[1].Id, songs, fade: true));
        Assert.Same(songs[1], queue.CurrentSong);
        // An id that is not in the list starts nothing and returns null.
        Assert.Null(queue.StartPlayback(Guid.NewGuid(), songs, fade: false));
        // With a song current, PressPlay returns no action.
        Assert.Null(queue.PressPlay(hasCurrent: true));
    }

    [Fact]
    public void PressPlayWithNothingCurrentStartsTheFirstAvailableSong()
    {
        // A queue that has nothing to play answers PressPlay with ClearPlayback.
        Assert.Equal(new PlaybackAction(PlaybackActionKind.ClearPlayback), new PlaybackQueue().PressPlay(hasCurrent: false));

        var songs = Songs(2);
        var queue = Playing(songs, 0, RepeatMode.ListLoop);
        // Two failures in a row in a two-song queue clear playback.
        queue.HandleItemFailed();
        Assert.Equal(PlaybackActionKind.ClearPlayback, queue.HandleItemFailed().Kind);
        songs[0].Available = false;
        // After clearing, the queue still holds its list. PressPlay starts at the first available
        // song, skipping the unavailable song 0.
        Assert.Equal(new PlaybackAction(PlaybackActionKind.LoadAndPlay, 1), queue.PressPlay(hasCurrent: false));
    }

    [Theory]
    [InlineData(RepeatMode.ListLoop, PlaybackActionKind.LoadAndPlay, 0)]
    [InlineData(RepeatMode.SingleLoop, PlaybackActionKind.LoadAndPlay, 0)]
    [InlineData(RepeatMode.Sequential, PlaybackActionKind.Pause, 2)]
    public void UserNextPastTheEndWrapsOnlyInLoopModes(RepeatMode mode, PlaybackActionKind kind, int position)
    {
        var queue = Playing(Songs(3), 2, mode);
        // Past the last of three songs, both loop modes wrap to 0, while Sequential pauses at 2.
        Assert.Equal(new PlaybackAction(kind, position), queue.UserNext(hasCurrent: true));
    }

    [Theory]
    [InlineData(RepeatMode.ListLoop, PlaybackActionKind.LoadAndPlay, 2)]
    [InlineData(RepeatMode.Sequential, PlaybackActionKind.Pause, 0)]
    public void UserPreviousPastTheStartWrapsOnlyInLoopModes(RepeatMode mode, PlaybackActionKind kind, int position)
    {
        var queue = Playing(Songs(3), 0, mode);
        // clipSeconds is how far into the clip playback is. At 1 s, Previous steps back rather
        // than restarting the song.
        Assert.Equal(new PlaybackAction(kind, position), queue.UserPrevious(hasCurrent: true, clipSeconds: 1));
    }

    [Fact]
    public void UserPreviousMoreThanThreeSecondsInRestartsTheClip()
    {
        var queue = Playing(Songs(3), 1, RepeatMode.ListLoop);
        // More than 3 s in restarts the clip. At exactly 3 s, Previous goes to the song before.
        Assert.Equal(PlaybackActionKind.SeekOnly, queue.UserPrevious(hasCurrent: true, clipSeconds: 3.5).Kind);
        Assert.Equal(new PlaybackAction(PlaybackActionKind.LoadAndPlay, 0), queue.UserPrevious(hasCurrent: true, clipSeconds: 3));
    }

    [Fact]
    public void NaturalEndReplaysInSingleLoopAndPausesAfterTheLastInSequential()
    {
        var songs = Songs(2);
        Assert.Equal(PlaybackActionKind.ReplayFromClipStart, Playing(songs, 1, RepeatMode.SingleLoop).NaturalEnd().Kind);
        Assert.Equal(PlaybackActionKind.Pause, Playing(songs, 1, RepeatMode.Sequential).NaturalEnd().Kind);
        // Sequential moves on when the song is not the last.
        Assert.Equal(new PlaybackAction(PlaybackActionKind.LoadAndPlay, 1), Playing(songs, 0, RepeatMode.Sequential).NaturalEnd());
    }

    [Fact]
    public void ShufflePicksAnotherAvailableSong()
    {
        var songs = Songs(4);
        songs[3].Available = false;
        var queue = Playing(songs, 0, RepeatMode.Shuffle);
        for (var i = 0; i < 20; i++)
        {
            // Records the current song's index before each step, so the new pick can be checked to
            // differ.
            var before = queue.Songs.ToList().IndexOf(queue.CurrentSong!);
            // Alternates user Next and natural end. Both must pick a different available song and
            // never the unavailable index 3.
            var action = i % 2 == 0 ? queue.UserNext(hasCurrent: true) : queue.NaturalEnd();
            Assert.Equal(PlaybackActionKind.LoadAndPlay, action.Kind);
            Assert.NotEqual(before, action.Position);
            Assert.NotEqual(3, action.Position);
        }
    }

    [Fact]
    public void UnavailableSongsAreSkipped()
    {
        var songs = Songs(4);
        songs[1].Available = songs[2].Available = false;
        var queue = Playing(songs, 0, RepeatMode.ListLoop);
        // With 1 and 2 unavailable, Next from 0 jumps to 3, the end of 3 wraps to 0, and Previous
        // from 0 wraps back to 3.
        Assert.Equal(new PlaybackAction(PlaybackActionKind.LoadAndPlay, 3), queue.UserNext(hasCurrent: true));
        Assert.Equal(new PlaybackAction(PlaybackActionKind.LoadAndPlay, 0), queue.NaturalEnd());
        Assert.Equal(new PlaybackAction(PlaybackActionKind.LoadAndPlay, 3), queue.UserPrevious(hasCurrent: true, clipSeconds: 0));
    }

    [Fact]
    public void FailuresMoveOnWithoutReplayingAndARunOverTheWholeQueueClears()
    {
        var songs = Songs(3);
        var queue = Playing(songs, 0, RepeatMode.SingleLoop);
        // SingleLoop does not replay a failed song. Each failure moves on to the next song.
        Assert.Equal(new PlaybackAction(PlaybackActionKind.LoadAndPlay, 1), queue.HandleItemFailed());
        Assert.Equal(new PlaybackAction(PlaybackActionKind.LoadAndPlay, 2), queue.HandleItemFailed());
        // The third failure has tried every song, so playback clears and no song is current.
        Assert.Equal(PlaybackActionKind.ClearPlayback, queue.HandleItemFailed().Kind);
        Assert.Null(queue.CurrentSong);
    }

    [Fact]
    public void AFailureWithNoOtherAvailableSongClears()
    {
        var songs = Songs(3);
        songs[1].Available = songs[2].Available = false;
        // Only song 0 is available, and it failed, so nothing is left to play.
        Assert.Equal(PlaybackActionKind.ClearPlayback, Playing(songs, 0, RepeatMode.ListLoop).HandleItemFailed().Kind);
        Assert.Equal(PlaybackActionKind.ClearPlayback, new PlaybackQueue().UserNext(hasCurrent: false).Kind);
    }

    [Fact]
    public void RestorePreparesTheSongWithoutPlaying()
    {
        var songs = Songs(3);
        var queue = new PlaybackQueue();
        // Restore makes songs[2] current and returns prepare-only at position 2, without playing.
        Assert.Equal(new PlaybackAction(PlaybackActionKind.PrepareOnlyNoPlay, 2), queue.Restore(songs[2], 5000, songs));
        Assert.Same(songs[2], queue.CurrentSong);
        // A fresh queue's default mode wraps from the last song to the first.
        Assert.Equal(new PlaybackAction(PlaybackActionKind.LoadAndPlay, 0), queue.UserNext(hasCurrent: true));
    }
}
