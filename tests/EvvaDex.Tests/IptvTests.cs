/*
 * Exercises the IPTV code against a LoopbackServer that answers each request from a function of
 * its path: M3U playlist parsing, XMLTV guide loading, and a provider client that logs in, lists
 * live, film and series entries and fetches seasons and short guides. Provider() imitates the
 * provider API by checking the credentials in the query string and choosing a JSON reply by its
 * action parameter, so the provider tests depend on the exact login they pass. Further checks
 * cover which addresses are refused or may be remembered and how group names are ordered.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Web;
using EvvaDex.Core;
using EvvaDex.Infrastructure;

namespace EvvaDex.Tests;

public sealed class IptvTests
{
    [Fact]
    public async Task PlaylistFromAddressGivesGuideGroupsLogosAndSkipsBrokenEntries()
    {
        // Four entries: two valid ones, one whose address line is not a URI and one with no
        // address line, the last two giving the two skipped entries. The Sport 2 group title holds
        // a comma inside its quotes, so the name must not be taken from the first comma.
        using var server = new LoopbackServer(_ => LoopbackReply.Text("audio/x-mpegurl", """
            #EXTM3U url-tvg="http://127.0.0.1:9/guide.xml"
            #EXTINF:-1 tvg-id="news1.example" tvg-name="News One" tvg-logo="http://127.0.0.1:9/logo.png" group-title="News",News One
            http://127.0.0.1:9/stream/news1.ts
            #EXTINF:-1 group-title="Sport, Live",Sport 2
            http://127.0.0.1:9/stream/sport.ts
            #EXTINF:-1 tvg-id="bad",Broken
            not an address
            #EXTINF:-1,No address
            """));
        var playlist = await new IptvSourceLoader().LoadAsync(new Uri(server.Root, "list.m3u"), CancellationToken.None);

        // The url-tvg attribute on the header line becomes the guide source.
        Assert.Equal(new Uri("http://127.0.0.1:9/guide.xml"), playlist.GuideSource);
        Assert.Equal(2, playlist.SkippedEntries);
        // Attributes an entry lacks come through as a null logo and id, and tvg-name is carried
        // apart from the display name.
        Assert.Equal(
            [new IptvChannel("News One", new Uri("http://127.0.0.1:9/stream/news1.ts"), "News", new Uri("http://127.0.0.1:9/logo.png"), "news1.example") { TvgName = "News One" },
             new IptvChannel("Sport 2", new Uri("http://127.0.0.1:9/stream/sport.ts"), "Sport, Live", null, null)],
            playlist.Channels);
        // Channels from a plain playlist count as live.
        Assert.True(playlist.Channels[0].IsLive);
    }

    [Fact]
    public async Task GzipGuideFileGivesNowNextAndScheduleByTvgIdOrDisplayName()
    {
        // The .gz file gets a random name in the system temp folder and is deleted in the finally
        // block even when an assertion fails.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml.gz");
        try
        {
            // The guide is written gzip-compressed, so the loader has to unpack it, and it carries
            // a DOCTYPE that loading has to get past.
            await using (var file = new GZipStream(File.Create(path), CompressionLevel.Fastest))
                await file.WriteAsync(Encoding.UTF8.GetBytes("""
                    <?xml version="1.0"?><!DOCTYPE tv SYSTEM "xmltv.dtd">
                    <tv><channel id="news1.example"><display-name>News One</display-name></channel>
                    <programme start="20240101140000 +0100" stop="20240101150000 +0100" channel="news1.example"><title>Weather</title></programme>
                    <programme start="20240101120000 +0000" stop="20240101130000 +0000" channel="news1.example">
                    <title>Headlines</title><desc>Top stories</desc><category>News</category></programme>
                    <programme start="20240101120000 +0000" stop="20240101130000 +0000" channel="other"><title>Other</title></programme></tv>
                    """));
            var guide = await new IptvGuideLoader().LoadAsync(new Uri(path), CancellationToken.None);
            var stream = new Uri("http://127.0.0.1:9/s.ts");

            // The channel is found by its tvg-id even though its name, Renamed, matches nothing in
            // the guide; the programme for channel other is left out.
            var schedule = guide.ForChannel(new IptvChannel("Renamed", stream, "", null, "news1.example"));
            var (now, next) = IptvGuide.NowNext(schedule, new DateTimeOffset(2024, 1, 1, 12, 30, 0, TimeSpan.Zero));
            // Weather comes first in the file but starts at 14:00 +0100, which is 13:00 UTC, after
            // Headlines at 12:00 UTC, so the schedule is ordered by instant, not by file order.
            Assert.Equal(["Headlines", "Weather"], schedule.Select(p => p.Title));
            // At 12:30 UTC Headlines is running and Weather is the next to start.
            Assert.Equal(("Headlines", "Weather"), (now?.Title, next?.Title));
            // Progress is elapsed time over length: 30 of 60 minutes gives 0.5.
            Assert.Equal(("News", "Top stories", 0.5), (now!.Category, now.Description, now.Progress(new DateTimeOffset(2024, 1, 1, 12, 30, 0, TimeSpan.Zero))));
            // Without a tvg-id, a channel whose TvgName equals the guide's display-name gets the
            // same schedule.
            Assert.Equal(schedule, guide.ForChannel(new IptvChannel("x", stream, "", null, null) { TvgName = "News One" }));
            // An unmatched tvg-id gives an empty list, not null or an exception.
            Assert.Empty(guide.ForChannel(new IptvChannel("Unknown", stream, "", null, "none")));
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task ProviderLibraryGivesScopedChannelsSeasonsAndGuideWithoutPassword()
    {
        using var server = Provider();
        // The password holds a slash so the test can check that it is escaped in stream paths and
        // kept out of keys and scopes.
        var login = new IptvProviderLogin(server.Root.AbsoluteUri, "viewer", "p4ss/word");
        var client = new IptvProviderClient();

        var library = await client.LoadLibraryAsync(login, CancellationToken.None);

        // The second live stream has an empty name and must be dropped, leaving one channel.
        var live = Assert.Single(library.Live.Channels);
        var movie = Assert.Single(library.Movies.Channels);
        var show = Assert.Single(library.Series);
        // The live channel's TvgId is built from its stream id, not taken from epg_channel_id.
        Assert.Equal(("News One", "News", true, "live:101"), (live.Name, live.Group, live.IsLive, live.TvgId));
        // Stream addresses take the form kind/username/password/id.extension under the server
        // root, with the slash in the password escaped as %2F; live streams get .ts.
        Assert.Equal(new Uri(server.Root, "live/viewer/p4ss%2Fword/101.ts"), live.Stream);
        // The film's extension comes from container_extension, and its category resolves to Films
        // even though the category list gives that id as a number.
        Assert.Equal(("Films", false, new Uri(server.Root, "movie/viewer/p4ss%2Fword/201.mp4")), (movie.Group, movie.IsLive, movie.Stream));
        Assert.Equal(new IptvSeries("301", "Show", "Drama", null), show);
        // Favourite keys start with v2, the login scope and a colon; the scope changes with the
        // username, and the next assertion checks that neither keys nor scope contain the
        // password.
        Assert.All(new[] { live, movie }, c => Assert.StartsWith("v2:" + IptvProviderClient.Scope(login) + ":", c.FavouriteKey));
        Assert.DoesNotContain("p4ss", live.FavouriteKey + movie.FavouriteKey + IptvProviderClient.Scope(login));
        Assert.NotEqual(IptvProviderClient.Scope(login), IptvProviderClient.Scope(login with { Username = "other" }));
        // The notice is built from exp_date in the login reply.
        Assert.Contains("expires", library.Notice);

        var season = Assert.Single(await client.LoadSeasonsAsync(login, show, CancellationToken.None));
        var episode = Assert.Single(season.Episodes);
        Assert.Equal((1, "Pilot", false), (season.Number, episode.Name, episode.IsLive));
        // Episodes take their extension from container_extension and, like films, are not live.
        Assert.Equal(new Uri(server.Root, "series/viewer/p4ss%2Fword/4001.mkv"), episode.Stream);

        // The provider sends title and description Base64 encoded and the assertion expects them
        // decoded; the start time arrives as a string of Unix seconds and the stop time as a
        // number.
        var programme = Assert.Single(await client.LoadGuideAsync(login, live, CancellationToken.None));
        Assert.Equal(("Headlines", "Top stories"), (programme.Title, programme.Description));
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1704110400), programme.Start);
        // The film is not live, and the server answers "[]" for any stream id other than 101, so
        // the result has to be empty either way.
        Assert.Empty(await client.LoadGuideAsync(login, movie, CancellationToken.None));
    }

    [Theory]
    [InlineData(200, """{"user_info":{"auth":0}}""", typeof(UnauthorizedAccessException))]
    [InlineData(401, "", typeof(UnauthorizedAccessException))]
    [InlineData(200, "<html>", typeof(JsonException))]
    [InlineData(200, "[]", typeof(InvalidOperationException))]
    public async Task ProviderLoginErrorsFollowTheViewsContract(int status, string body, Type expected)
    {
        using var server = new LoopbackServer(_ => LoopbackReply.Text("application/json", body, status));
        // ThrowsAnyAsync followed by IsAssignableFrom lets a subclass of the expected exception
        // pass.
        var error = await Assert.ThrowsAnyAsync<Exception>(() =>
            new IptvProviderClient().LoadLibraryAsync(new IptvProviderLogin(server.Root.AbsoluteUri, "viewer", "x"), CancellationToken.None));
        Assert.IsAssignableFrom(expected, error);
    }

    [Fact]
    public void AddressesCarryingCredentialsAreRefusedOrNotRemembered()
    {
        // An address with user information in it is refused, and so is the ftp scheme.
        Assert.Throws<ArgumentException>(() => IptvSourceLoader.ValidateSource("http://user:pw@127.0.0.1:9/list.m3u"));
        Assert.Throws<ArgumentException>(() => IptvSourceLoader.ValidateSource("ftp://127.0.0.1:9/list.m3u"));
        Assert.Throws<ArgumentException>(() => IptvProviderClient.ValidateServer("http://user:pw@127.0.0.1:9"));
        // A bare host and port is trimmed, given https and a trailing slash.
        Assert.Equal(new Uri("https://127.0.0.1:9/"), IptvProviderClient.ValidateServer(" 127.0.0.1:9 "));
        var plain = IptvSourceLoader.ValidateSource("http://127.0.0.1:9/list.m3u");
        // The second argument decides; with false the address is not remembered.
        Assert.True(IptvSourceLoader.CanRemember(plain, true));
        Assert.False(IptvSourceLoader.CanRemember(plain, false));
        // An address with username and password in its query is not remembered, even when the
        // second argument allows it.
        Assert.False(IptvSourceLoader.CanRemember(new Uri("http://127.0.0.1:9/get.php?username=u&password=p&type=m3u"), true));
    }

    [Fact]
    public void GroupOrderingKeepsLiveLineUpAndSortsOtherSections()
    {
        string[] groups = ["News", "", "sport", "Drama", "news"];
        // For live groups the first-seen order stays, the empty name is dropped and news is
        // dropped as a case-insensitive repeat of News.
        Assert.Equal(["News", "sport", "Drama"], IptvGroupOrdering.Order(groups, true));
        // Other sections get the same filtering but are sorted ignoring case, so sport comes after
        // News.
        Assert.Equal(["Drama", "News", "sport"], IptvGroupOrdering.Order(groups, false));
    }

    private static LoopbackServer Provider() => new(path =>
    {
        // Everything after the first '?' is parsed as the query; with no '?' IndexOf gives -1, the
        // slice starts at 0 and the whole path is parsed.
        var query = HttpUtility.ParseQueryString(path[(path.IndexOf('?') + 1)..]);
        // Wrong credentials get auth 0 with status 200, not an HTTP error.
        if (query["username"] != "viewer" || query["password"] != "p4ss/word") return LoopbackReply.Text("application/json", """{"user_info":{"auth":0}}""");
        return LoopbackReply.Text("application/json", query["action"] switch
        {
            null => """{"user_info":{"auth":1,"status":"Active","exp_date":"1767225600"},"server_info":{}}""",
            "get_live_categories" => """[{"category_id":"1","category_name":"News"}]""",
            "get_vod_categories" => """[{"category_id":5,"category_name":"Films"}]""",
            "get_series_categories" => """[{"category_id":"9","category_name":"Drama"}]""",
            "get_live_streams" => """[{"name":"News One","stream_id":101,"stream_icon":"","epg_channel_id":"news1.example","category_id":"1"},{"name":"","stream_id":102}]""",
            "get_vod_streams" => """[{"name":"Film","stream_id":"201","category_id":"5","container_extension":"mp4"}]""",
            "get_series" => """[{"name":"Show","series_id":301,"cover":null,"category_id":"9"}]""",
            "get_series_info" when query["series_id"] == "301" => """{"episodes":{"1":[{"id":"4001","episode_num":1,"title":"Pilot","container_extension":"mkv"}]}}""",
            "get_short_epg" when query["stream_id"] == "101" => """{"epg_listings":[{"title":"SGVhZGxpbmVz","description":"VG9wIHN0b3JpZXM=","start_timestamp":"1704110400","stop_timestamp":1704114000}]}""",
            _ => "[]",
        });
    });
}
