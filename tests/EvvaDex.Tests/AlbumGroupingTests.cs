/*
 * Runs AlbumGroupingService.Group over hand-built MediaItems under a temporary root and checks
 * each group's title, artist, source, compilation flag, count and track order. The cases cover
 * disc folders merging into one album, untagged tracks joining or forming folder albums,
 * unplayable items left out, and album artists deciding compilations.
 */
using EvvaDex.Core.Catalogue;
using EvvaDex.Core.Media;

namespace EvvaDex.Tests;

public sealed class AlbumGroupingTests
{
    /// <summary>
    /// Absolute paths under the temp folder keep file paths valid on every platform; no files are
    /// created.
    /// </summary>
    private static readonly string Root = Path.Combine(Path.GetTempPath(), "evvadex-library");

    [Fact]
    public void GroupsTagAlbumsAcrossDiscFoldersWithCompilationsAndSinglesInTrackOrder()
    {
        var groups = Group(
            Track("Blue/CD2/01.mp3", album: "Blue CD2", artist: "Ann", track: 1),
            Track("Blue/CD1/02.mp3", album: "Blue CD1", artist: "Ann", track: 2),
            Track("Blue/CD1/01.mp3", album: "Blue CD1", artist: "Ann", track: 1),
            Track("Hits/b.mp3", album: "Hits", artist: "Y", track: 2),
            Track("Hits/a.mp3", album: "Hits", artist: "X", track: 1),
            Track("Loose/one.mp3"));

        // The expected order puts non-compilations before compilations, each by title: Blue, one,
        // then Hits.
        Assert.Equal(
            [
                ("Blue", "Ann", AlbumGroupSource.EmbeddedTags, false, 3),
                ("one", "Unknown Artist", AlbumGroupSource.SingleTrack, false, 1),
                ("Hits", "Various Artists", AlbumGroupSource.EmbeddedTags, true, 2),
            ],
            groups.Select(group => (group.Title, group.Artist, group.Source, group.IsCompilation, group.TrackCount)));
        // Tags Blue CD1 and Blue CD2 in CD folders merge into one Blue album, ordered by disc and
        // then by track.
        Assert.Equal(["CD1/01", "CD1/02", "CD2/01"], groups[0].Tracks.Select(Name));
        Assert.Equal(["a", "b"], groups[2].Tracks.Select(track => track.Title));
    }

    [Fact]
    public void UntaggedTracksJoinTheFolderAlbumOrFallBackToTheFolderAndUnplayableItemsAreLeftOut()
    {
        var groups = Group(
            Track("Red/bonus.mp3") with { ArtworkPath = "bonus.jpg", Year = 1990 },
            Track("Red/02.mp3", album: "Red", artist: "Bo", track: 2) with { Year = 2001 },
            Track("Red/01.mp3", album: "Red", artist: "Bo", track: 1) with { Year = 2001, ArtworkPath = " red.jpg " },
            Track("Mix/p.mp3", artist: "P"),
            Track("Mix/q.mp3", artist: "Q"),
            Track("Gone/x.mp3", album: "Gone", available: false),
            Track("Film/clip.mp4", album: "Film", kind: MediaKind.Video));

        // Gone is unavailable and Film is video, so only Red and Mix remain.
        Assert.Equal(2, groups.Count);
        var red = Assert.Single(groups, group => group.Title == "Red");
        // Year and artwork come from the tagged tracks, with the artwork path trimmed, not from
        // the untagged bonus track.
        Assert.Equal((AlbumGroupSource.EmbeddedTags, "Bo", 2001, "red.jpg"), (red.Source, red.Artist, red.Year, red.ArtworkPath));
        // The untagged bonus track, which has no number, follows the numbered ones.
        Assert.Equal(["01", "02", "bonus"], red.Tracks.Select(track => track.Title));
        var mix = Assert.Single(groups, group => group.Title == "Mix");
        // Untagged tracks with different artists form a folder album marked as a compilation.
        Assert.Equal((AlbumGroupSource.FolderFallback, "Various Artists", true, 2), (mix.Source, mix.Artist, mix.IsCompilation, mix.TrackCount));
    }

    [Fact]
    public void AlbumArtistsDecideCompilations()
    {
        var groups = Group(
            Track("Duets/1.mp3", album: "Duets", artist: "A", albumArtist: "VA"),
            Track("Live/1.mp3", album: "Live", artist: "A", albumArtist: "A"),
            Track("Live/2.mp3", album: "Live", artist: "A", albumArtist: "B"),
            Track("Solo/1.mp3", album: "Solo", artist: "A feat. C", albumArtist: "A"));

        // Duets is a compilation through its VA album artist and Live through differing album
        // artists; Solo keeps album artist A despite the featured credit.
        Assert.Equal(
            [("Solo", "A", 1), ("Duets", "Various Artists", 1), ("Live", "Various Artists", 2)],
            groups.Select(group => (group.Title, group.Artist, group.TrackCount)));
        Assert.Equal([false, true, true], groups.Select(group => group.IsCompilation));
        Assert.Empty(new AlbumGroupingService().Group([]).Groups);
    }

    private static IReadOnlyList<AlbumGroup> Group(params MediaItem[] items) => new AlbumGroupingService().Group(items).Groups;

    /// <summary>
    /// Maps Root/Blue/CD1/01.mp3 to CD1/01: the path is taken relative to Blue, separators become
    /// '/', and the four-character .mp3 is dropped.
    /// </summary>
    private static string Name(MediaItem item) => Path.GetRelativePath(Path.Combine(Root, "Blue"), item.FilePath)
        .Replace(Path.DirectorySeparatorChar, '/')[..^4];

    /// <summary>
    /// Title is the file name without extension; tags default to null and the item to available
    /// audio.
    /// </summary>
    private static MediaItem Track(
        string path,
        string? album = null,
        string? artist = null,
        int? track = null,
        string? albumArtist = null,
        bool available = true,
        MediaKind kind = MediaKind.Audio)
        => new(Path.GetFileNameWithoutExtension(path), Path.Combine(Root, path), kind, IsAvailable: available)
        {
            AlbumTitle = album,
            Artist = artist,
            AlbumArtist = albumArtist,
            TrackNumber = track,
        };
}
