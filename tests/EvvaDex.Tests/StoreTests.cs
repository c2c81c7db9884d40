/*
 * Tests SqliteEvvaDexStore against a fresh database file inside a per-test TempFolder. It covers
 * folder scans, rescans that mark vanished items missing, and removing a folder. It also covers
 * case-insensitive settings and artwork overrides, session recovery, and queue and playlist round
 * trips. The constructor creates the store and calls Initialize before any test runs, and Dispose
 * deletes the folder.
 */
using EvvaDex.Core.Media;
using EvvaDex.Core.Queue;
using EvvaDex.Infrastructure.Storage;

namespace EvvaDex.Tests;

public sealed class StoreTests : IDisposable
{
    private readonly TempFolder _temp = new();
    private readonly SqliteEvvaDexStore _store;

    public StoreTests()
    {
        // The database sits in a data subfolder that TempFolder has not created.
        _store = new SqliteEvvaDexStore(Path.Combine(_temp.Root, "data", "evvadex.db"));
        _store.Initialize();
    }

    public void Dispose() => _temp.Dispose();

    [Fact]
    public void SavedScanLoadsBackAndRescanMarksMissingItems()
    {
        var root = Path.Combine(_temp.Root, "Music");
        var song = Song(root, "b") with { Artist = "Ann", TrackNumber = 2, Genre = "Pop" };
        var karaoke = new MediaItem("a", Path.Combine(root, "a.mp3"), MediaKind.Karaoke, Path.Combine(root, "a.cdg"));
        _store.SaveScan(root, [song, karaoke]);

        // LoadCatalogue returns a before b, not in the order they were saved.
        Assert.Equal([karaoke, song], _store.LoadCatalogue());
        var folder = Assert.Single(_store.LoadLibraryFolderInfo());
        // The tuple is path, total items, available items and missing items for the folder.
        Assert.Equal((root, 2, 2, 0), (folder.Path, folder.ItemCount, folder.AvailableItemCount, folder.MissingItemCount));

        _store.SaveScan(root, [song]);

        // Rescanning without a keeps it as an unavailable item instead of deleting it, giving 2
        // items, 1 available and 1 missing.
        Assert.False(_store.LoadCatalogue().Single(item => item.Title == "a").IsAvailable);
        folder = Assert.Single(_store.LoadLibraryFolderInfo());
        Assert.Equal((2, 1, 1), (folder.ItemCount, folder.AvailableItemCount, folder.MissingItemCount));
        Assert.Equal([root], _store.LoadLibraryFolders());
    }

    [Fact]
    public void RescanWithFailedTagReadKeepsStoredTags()
    {
        var root = Path.Combine(_temp.Root, "Music");
        var tagged = Song(root, "b") with { Artist = "Ann", Year = 1999, ArtworkPath = "art.jpg" };
        _store.SaveScan(root, [tagged]);

        // A scan whose tag read failed keeps the stored Artist, Year and ArtworkPath.
        _store.SaveScan(root, [Song(root, "b") with { MetadataReadSucceeded = false }]);
        Assert.Equal(tagged, Assert.Single(_store.LoadCatalogue()));

        // A successful read with no tags replaces the stored tags.
        _store.SaveScan(root, [Song(root, "b")]);
        Assert.Equal(Song(root, "b"), Assert.Single(_store.LoadCatalogue()));
    }

    [Fact]
    public void ForgetLibraryFolderRemovesOnlyThatFolder()
    {
        var kept = Path.Combine(_temp.Root, "Kept");
        var gone = Path.Combine(_temp.Root, "Gone");
        _store.SaveScan(kept, [Song(kept, "k")]);
        _store.SaveScan(gone, [Song(gone, "g1"), Song(gone, "g2")]);

        // The folder path matches case-insensitively, and the return value is the number of items
        // removed, here 2.
        Assert.Equal(2, _store.ForgetLibraryFolder(gone.ToUpperInvariant()));

        Assert.Equal([kept], _store.LoadLibraryFolderInfo().Select(folder => folder.Path));
        Assert.Equal(["k"], _store.LoadCatalogue().Select(item => item.Title));
    }

    [Fact]
    public void SettingsAreKeyedCaseInsensitivelyAndRefuseNull()
    {
        Assert.Null(_store.GetSetting("volume"));
        // Keys are trimmed and compared case-insensitively, so the second call overwrites the
        // first.
        _store.SetSetting(" Volume ", "40");
        _store.SetSetting("VOLUME", "55");

        Assert.Equal("55", _store.GetSetting("volume"));
        Assert.Throws<ArgumentNullException>(() => _store.SetSetting("volume", null!));
    }

    [Fact]
    public void SessionRecoveryTrackerSpotsAnUncleanExit()
    {
        var tracker = new SessionRecoveryTracker(_store);

        // The first BeginSession finds no earlier session. A second tracker starting before
        // MarkCleanExit reports an unclean exit. After MarkCleanExit the next start is clean
        // again.
        Assert.False(tracker.BeginSession());
        Assert.True(new SessionRecoveryTracker(_store).BeginSession());
        tracker.MarkCleanExit();
        Assert.False(tracker.BeginSession());
    }

    [Fact]
    public void ArtworkOverridesAreSetReplacedAndRemoved()
    {
        _store.SetArtworkOverride("TAG-Ann-Blue", "first.jpg");
        _store.SetArtworkOverride("tag-ann-blue", "cover.png");

        // Stored override paths are made absolute against the current directory.
        var expected = Path.GetFullPath("cover.png");
        Assert.Equal(expected, _store.GetArtworkOverride("TAG-ANN-BLUE"));
        Assert.Equal(expected, Assert.Single(_store.LoadArtworkOverrides()).Value);
        Assert.True(_store.RemoveArtworkOverride("Tag-Ann-Blue"));
        Assert.False(_store.RemoveArtworkOverride("Tag-Ann-Blue"));
        Assert.Null(_store.GetArtworkOverride("TAG-Ann-Blue"));
    }

    [Fact]
    public void QueueAndPlaylistsRoundTripWithCatalogueTags()
    {
        var root = Path.Combine(_temp.Root, "Music");
        _store.SaveScan(root, [Song(root, "b") with { Artist = "Ann" }]);
        var first = new QueueEntry(Guid.NewGuid(), Song(root, "b"), "Kim", DateTimeOffset.UtcNow);
        var second = new QueueEntry(Guid.NewGuid(), Song(root, "z"), null, DateTimeOffset.UtcNow.AddMinutes(1));

        _store.SaveQueue([second, first]);
        // The second save replaces the queue rather than appending to it.
        _store.SaveQueue([first, second]);

        // Loaded entries pick up catalogue tags, so first gains Artist Ann, while second is not in
        // the catalogue and comes back as saved.
        Assert.Equal([first with { Media = first.Media with { Artist = "Ann" } }, second], _store.LoadQueue());

        _store.SavePlaylist(" Party ", [first, second]);
        _store.SavePlaylist("PARTY", [second]);
        _store.SavePlaylist("Chill", []);

        // Playlist names are trimmed, matched case-insensitively keeping the first spelling, and
        // sorted. An empty playlist is still listed.
        Assert.Equal(["Chill", "Party"], _store.LoadPlaylistNames());
        var loaded = Assert.Single(_store.LoadPlaylist("party"));
        Assert.Equal((second.Media, second.SingerName, second.RequestedAt), (loaded.Media, loaded.SingerName, loaded.RequestedAt));
        // The second save replaced Party's contents, and loaded entries get fresh ids.
        Assert.NotEqual(second.Id, loaded.Id);
        Assert.Empty(_store.LoadPlaylist("none"));
    }

    private static MediaItem Song(string root, string name) => new(name, Path.Combine(root, name + ".mp3"), MediaKind.Audio);
}
