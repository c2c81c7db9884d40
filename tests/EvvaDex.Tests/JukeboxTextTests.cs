/*
 * Checks the text helpers behind jukebox browsing: turning a raw title into browse text, initial
 * letter, artist and song, matching multi-term searches, splitting genre tags, and counting genre
 * buckets with an unknown bucket.
 */
using EvvaDex.Core.Catalogue;

namespace EvvaDex.Tests;

public sealed class JukeboxTextTests
{
    [Theory]
    [InlineData("  07. Émile - Été  ", "Émile - Été", 'E', "Émile", "Été")]
    [InlineData("05 - Ann - Blue Sky", "Ann - Blue Sky", 'A', "Ann", "Blue Sky")]
    [InlineData("SC1234 - Ann - Blue Sky", "Ann - Blue Sky", 'A', "Ann", "Blue Sky")]
    [InlineData("01-the_artist-some_song", "the_artist-some_song", 'T', "the artist", "some song")]
    [InlineData("2 Unlimited - No Limit", "Unlimited - No Limit", 'U', "2 Unlimited", "No Limit")]
    [InlineData("Ann - Featuring Bo", "Ann - Featuring Bo", 'A', "", "Ann - Featuring Bo")]
    [InlineData("1999", "1999", null, "", "1999")]
    public void ParseStripsPrefixesAndSplitsArtistFromSong(string title, string browse, char? initial, string artist, string song)
        => Assert.Equal(new JukeboxBrowseDetails(browse, initial, artist, song), JukeboxBrowseText.Parse(title));

    [Fact]
    public void SearchNeedsEveryTermInSomeValueIgnoringCaseAndAccents()
    {
        // A blank query matches anything.
        Assert.True(JukeboxBrowseText.MatchesSearch("  ", "anything"));
        // Every term has to match some value, ignoring case and accents; null values may appear
        // among them.
        Assert.True(JukeboxBrowseText.MatchesSearch("emile ETE", null!, "Émile", "Été"));
        Assert.False(JukeboxBrowseText.MatchesSearch("emile rock", "Émile", "Été"));
    }

    [Fact]
    public void GenreTextSplitsMultiGenreTags()
    {
        // Semicolons, bars and the ˵ character all split genres; runs of spaces collapse, empty
        // parts go, and a repeat differing only in case is dropped in favour of the first
        // spelling.
        Assert.Equal(["Rock", "Hip Hop", "Pop"], JukeboxGenreText.Parse(" Rock; Hip   Hop |ROCK˵Pop;;"));
        Assert.Empty(JukeboxGenreText.Parse("  "));
        Assert.True(JukeboxGenreText.Contains("Rock; Hip Hop", " hip hop "));
        // Contains compares whole genres, so part of one does not match.
        Assert.False(JukeboxGenreText.Contains("Rock; Hip Hop", "Hip"));
    }

    [Fact]
    public void GenreIndexCountsBucketsWithUnknownLastAndFiltersByThem()
    {
        string?[][] items = [["Rock; Pop"], ["rock", "Jazz"], ["Unknown", null], [], ["N/A; other"]];

        Assert.Equal(
            [new("Jazz", 1), new("Pop", 1), new("Rock", 2), new JukeboxGenreBucket(null, 3)],
            JukeboxGenreIndex.Build(items));
        Assert.True(JukeboxGenreIndex.Matches(items[1], "ROCK", selectUnknown: false));
        Assert.False(JukeboxGenreIndex.Matches(items[1], null, selectUnknown: false));
        // With selectUnknown set the genre argument is not used: an item with only unknown genres
        // matches and one with known genres does not.
        Assert.True(JukeboxGenreIndex.Matches(items[4], "Rock", selectUnknown: true));
        Assert.False(JukeboxGenreIndex.Matches(items[0], null, selectUnknown: true));
    }
}
