/*
 * Exercises the podcast code against a LoopbackServer. It covers feed parsing into a show whose
 * episode ids are stable hashes, and refusal of failed statuses. It also checks downloads saved
 * under the episode id in an owned folder, directory search mapping, and the library's JSON round
 * trip. Each test instance creates its own temp folder and deletes it in Dispose, so downloaded
 * files never carry over between tests.
 */
using EvvaDex.Core;
using EvvaDex.Infrastructure;

namespace EvvaDex.Tests;

public sealed class PodcastTests : IDisposable
{
    /// <summary>
    /// Of the four items, only the first and last have an http or https enclosure; the test expects
    /// the other two to be dropped.
    /// </summary>
    private const string Feed = """
        <?xml version="1.0" encoding="UTF-8"?>
        <rss version="2.0" xmlns:itunes="http://www.itunes.com/dtds/podcast-1.0.dtd">
          <channel>
            <title>Test Show</title>
            <itunes:author>Test Author</itunes:author>
            <description>About the show</description>
            <itunes:image href="https://img.test/show.jpg"/>
            <item>
              <guid>ep-1</guid>
              <title>Episode One</title>
              <description>First</description>
              <enclosure url="https://media.test/one.mp3" type="audio/mpeg" length="1234"/>
            </item>
            <item><title>No enclosure</title></item>
            <item>
              <title>Not web</title>
              <enclosure url="ftp://media.test/x.mp3" type="audio/mpeg"/>
            </item>
            <item>
              <title>Episode Two</title>
              <itunes:image href="https://img.test/two.jpg"/>
              <enclosure url="http://media.test/two.mp4" type="video/mp4"/>
            </item>
          </channel>
        </rss>
        """;

    /// <summary>
    /// xUnit builds a new class instance for every test, so each test gets a separate folder.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("evvadex-podcast-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public async Task FeedAsync_ReadsShowAndPlayableEpisodes_WithStableIds()
    {
        using var server = new LoopbackServer(_ => LoopbackReply.Text("application/rss+xml", Feed));
        using var http = new PodcastHttp(null);
        var address = new Uri(server.Root, "feed.xml");

        var show = await http.FeedAsync(address, default);
        // Fetching the same feed twice shows the ids come from the feed content rather than being
        // random.
        var again = await http.FeedAsync(address, default);

        Assert.Equal(("Test Show", "Test Author", "About the show", address), (show.Title, show.Author, show.Description, show.FeedUrl));
        Assert.Equal(show.Id, again.Id);
        Assert.Equal(show.Episodes.Select(e => e.Id), again.Episodes.Select(e => e.Id));
        // Each episode id is exactly 64 lowercase hex characters.
        Assert.All(show.Episodes, e => Assert.Matches("^[0-9a-f]{64}$", e.Id));
        Assert.Equal(["Episode One", "Episode Two"], show.Episodes.Select(e => e.Title));
        var (one, two) = (show.Episodes[0], show.Episodes[1]);
        Assert.Equal((PodcastMediaKind.Audio, "audio/mpeg", 1234L, "Test Show"), (one.Kind, one.MimeType, one.Length, one.ShowTitle));
        // The first episode has no image of its own and takes the show's artwork.
        Assert.Equal(new Uri("https://img.test/show.jpg"), one.Artwork);
        // Length is null when the enclosure has no length attribute, and the video/mp4 type maps
        // to the Video kind.
        Assert.Equal((PodcastMediaKind.Video, new Uri("http://media.test/two.mp4"), (long?)null), (two.Kind, two.MediaUrl, two.Length));
        Assert.Equal(new Uri("https://img.test/two.jpg"), two.Artwork);
    }

    [Fact]
    public async Task FeedAsync_ThrowsOnAFailedStatus()
    {
        using var server = new LoopbackServer(_ => LoopbackReply.Text("text/html", "<html>gone</html>", 404));
        using var http = new PodcastHttp(null);

        await Assert.ThrowsAsync<HttpRequestException>(() => http.FeedAsync(new Uri(server.Root, "feed.xml"), default));
    }

    /// <summary>
    /// Builds an episode with a fixed 64-character id so that only the media URL varies between
    /// tests.
    /// </summary>
    private static PodcastEpisode Episode(Uri media) =>
        new(new string('a', 64), "Episode", "Show", "", null, PodcastMediaKind.Audio, media, "audio/mpeg", null);

    [Fact]
    public async Task DownloadAsync_SavesTheEpisodeUnderItsId()
    {
        // 200,000 bytes cycling through 0 to 255, so the byte-for-byte comparison catches any
        // truncation or reordering.
        var body = Enumerable.Range(0, 200_000).Select(i => (byte)i).ToArray();
        using var server = new LoopbackServer(_ => new LoopbackReply(200, "audio/mpeg", body));
        using var downloads = new PodcastDownloads();
        var episode = Episode(new Uri(server.Root, "one.mp3"));
        var reports = new List<double?>();

        await downloads.DownloadAsync(episode, _folder, new SyncProgress(reports), default);

        Assert.Equal(body, File.ReadAllBytes(PodcastDownloads.PathFor(_folder, episode.Id)));
        // The last progress report is 1, meaning the download completed.
        Assert.Equal(1d, reports[^1]);
        Assert.True(PodcastDownloads.Available(episode, new PodcastProgress { Downloaded = true, DownloadRoot = _folder }));
        // Exactly one file remains in the owned folder, so nothing besides the saved episode is
        // left behind.
        Assert.Single(Directory.GetFiles(PodcastDownloads.OwnedRoot(_folder)));
    }

    [Theory]
    [InlineData("html")]
    [InlineData("short")]
    public async Task DownloadAsync_RefusesAndLeavesNoFile(string fault)
    {
        // "html" serves a web page where audio is expected; "short" declares 5000 bytes, sends
        // 1000, and then the server aborts.
        using var server = new LoopbackServer(_ => fault == "html"
            ? LoopbackReply.Text("text/html", "<html>sign in</html>")
            : new LoopbackReply(200, "audio/mpeg", new byte[1000], Length: 5000));
        using var downloads = new PodcastDownloads();

        await Assert.ThrowsAsync<IOException>(() => downloads.DownloadAsync(Episode(new Uri(server.Root, "one.mp3")), _folder, new SyncProgress([]), default));

        // Either failure must leave the owned folder without any file.
        Assert.Empty(Directory.GetFiles(PodcastDownloads.OwnedRoot(_folder)));
    }

    [Fact]
    public async Task ApplePodcastDirectory_MapsResultsWithAFeed()
    {
        using var server = new LoopbackServer(_ => LoopbackReply.Text("application/json", """
            {"resultCount":3,"results":[
              {"collectionName":"First","artistName":"A","feedUrl":"https://feeds.test/first.xml"},
              {"collectionName":"No feed","artistName":"B"},
              {"collectionName":"Second","feedUrl":"http://feeds.test/second.rss"}]}
            """));
        // The BaseAddress points the directory's requests at the loopback server.
        using var directory = new ApplePodcastDirectory(new HttpClient { BaseAddress = server.Root });

        var shows = await directory.SearchAsync("true crime", default);

        // The entry without a feedUrl is dropped, and the remaining results keep their order.
        Assert.Equal([new PodcastDiscovery("First", new Uri("https://feeds.test/first.xml")), new PodcastDiscovery("Second", new Uri("http://feeds.test/second.rss"))], shows);
        Assert.Contains("media=podcast", server.Requests.Single());
        // The space in the search term is sent percent-encoded as %20.
        Assert.Contains("term=true%20crime", server.Requests.Single());
    }

    [Fact]
    public void PodcastLibrary_RoundTripsShowsFollowingAndProgress_UpdateKeepsProgress()
    {
        var episode = Episode(new Uri("https://media.test/one.mp3"));
        var show = new PodcastShow("show", "Show", "Author", "About", new Uri("https://feeds.test/show.xml"), [episode], DateTimeOffset.UnixEpoch);
        var library = new PodcastLibrary { Speed = 1.5, DownloadFolder = _folder };
        library.Update(show);
        library.Following.Add(show.Id);
        var state = library.State(episode.Id);
        (state.Seconds, state.Duration, state.Downloaded, state.DownloadRoot) = (61, 600, true, _folder);

        var restored = PodcastLibrary.Restore(library.Serialize());
        // Updating with a renamed show that has no episodes must not lose the progress recorded
        // for its earlier episode.
        restored.Update(show with { Title = "Renamed", Episodes = [] });

        Assert.Equal((1.5, _folder), (restored.Speed, restored.DownloadFolder));
        Assert.Equal(["Renamed"], restored.Shows.Select(s => s.Title));
        Assert.Contains("show", restored.Following);
        var kept = restored.State(episode.Id);
        Assert.Equal((61d, 600d, true, _folder), (kept.Seconds, kept.Duration, kept.Downloaded, kept.DownloadRoot));
        // The episode record survives Serialize and Restore equal by value.
        Assert.Equal(episode, PodcastLibrary.Restore(library.Serialize()).Shows[0].Episodes[0]);
        // An empty string restores an empty library instead of throwing.
        Assert.Empty(PodcastLibrary.Restore("").Shows);
    }

    /// <summary>
    /// Records reports synchronously, unlike Progress&lt;T&gt;, which posts them to a context, so
    /// the list is complete as soon as DownloadAsync returns.
    /// </summary>
    private sealed class SyncProgress(List<double?> reports) : IProgress<double?>
    {
        public void Report(double? value) => reports.Add(value);
    }
}
