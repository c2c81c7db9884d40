/*
 * Checks PlaybackQueue ordering and bookkeeping: singer rotation, taking the next entry with
 * repeat and shuffle, and how moves, removals, copies and restores alter the list and raise
 * Changed.
 */
using EvvaDex.Core.Media;
using EvvaDex.Core.Queue;

namespace EvvaDex.Tests;

public sealed class QueueTests
{
    [Fact]
    public void SingerRotationLetsSingersTakeTurnsAheadOfUnassignedRequests()
    {
        var queue = new PlaybackQueue();
        queue.AddRange([Song("a1"), Song("a2")], " Ann ");
        queue.Add(Song("jukebox"));
        queue.Add(Song("b1"), "Bob", useSingerRotation: true);
        queue.Add(Song("a3"), "ANN", useSingerRotation: true);

        // Bob's rotation entry slots in after a1, and Ann's third song after her second. The
        // unassigned jukebox song stays last. " Ann " and "ANN" count as the same singer, stored
        // trimmed as "Ann".
        Assert.Equal(["a1", "b1", "a2", "a3", "jukebox"], queue.Items.Select(entry => entry.Media.Title));
        Assert.Equal("Ann", queue.Items[0].SingerName);
    }

    [Fact]
    public void TakeNextPlaysInOrderRepeatsAndShuffleAvoidsTheLastEntry()
    {
        var queue = new PlaybackQueue();
        var changes = 0;
        queue.Changed += (_, _) => changes++;
        var first = queue.Add(Song("1"));
        var second = queue.Add(Song("2"));

        Assert.Same(first, queue.TakeNext());
        // With repeat, the taken entry stays in the queue, so second remains as its only item.
        Assert.Same(second, queue.TakeNext(repeat: true));
        Assert.Same(second, Assert.Single(queue.Items));
        var other = queue.Add(Song("3"));
        for (var seed = 0; seed < 20; seed++)
        {
            // Across 20 seeds, shuffle never returns the entry named by avoidEntryId; Replace
            // restores both entries before each round.
            Assert.Same(other, queue.TakeNext(shuffle: true, repeat: true, random: new Random(seed), avoidEntryId: second.Id));
            queue.Replace([second, other]);
        }

        queue.Clear();
        Assert.Null(queue.TakeNext());
        // 46 counts the Changed events raised by the adds, takes, replaces and the Clear above.
        Assert.Equal(46, changes);
    }

    [Fact]
    public void MoveRemoveCopyAndRestoreKeepTheQueueConsistent()
    {
        var queue = new PlaybackQueue();
        var a = queue.Add(Song("a"), "Kim");
        var b = queue.Add(Song("b"));
        var changes = 0;
        queue.Changed += (_, _) => changes++;

        // Moving to index 5 in a two-item list puts the entry last. A move that leaves it where it
        // already is, or an unknown id, returns false.
        Assert.True(queue.Move(a.Id, 5));
        Assert.False(queue.Move(a.Id, 1));
        Assert.False(queue.Move(Guid.NewGuid(), -1));
        Assert.Equal([b, a], queue.Items);
        var copy = Assert.Single(queue.AppendCopies([a]));
        Assert.Equal((a.Media, a.SingerName), (copy.Media, copy.SingerName));
        // A copy keeps the media and singer but gets a new id.
        Assert.NotEqual(a.Id, copy.Id);
        Assert.True(queue.Remove(b.Id));
        Assert.False(queue.Remove(b.Id));
        Assert.Empty(queue.AddRange([]));
        queue.Restore([b]);

        Assert.Equal([b], queue.Items);
        Assert.Equal(3, changes);
    }

    private static MediaItem Song(string title) => new(title, title + ".mp3", MediaKind.Karaoke);
}
