/*
 * Runs RadioBrowserDirectory against a LoopbackServer and checks RadioLibrary's storage rules. The
 * directory is built with a server-list function that returns fixed URIs, so each test controls
 * which hosts are tried and in what order. The sample JSON mixes numbers sent as strings and as
 * numbers, an ftp URL and a non-object element, so parsing has to tolerate each.
 */
using EvvaDex.Core;
using EvvaDex.Infrastructure;

namespace EvvaDex.Tests;

public sealed class RadioTests
{
    /// <summary>
    /// Entry b, with only an ftp URL, is expected to be skipped, and the bare string must be
    /// ignored rather than failing the whole list.
    /// </summary>
    private const string Stations = """
        [
          {"stationuuid":"a","name":"Alpha FM","url_resolved":"http://stream.test/a","countrycode":"GB","bitrate":"128","lastcheckok":"1","clickcount":"50"},
          {"stationuuid":"b","name":"Broken","url":"ftp://stream.test/b","lastcheckok":1},
          {"stationuuid":"c","name":"Charlie","url":"https://stream.test/c","country":"Atlantis","lastcheckok":0,"clickcount":900},
          "not an object"
        ]
        """;

    /// <summary>
    /// Passes the given URIs straight through as the directory's server list.
    /// </summary>
    private static RadioBrowserDirectory Directory(params Uri[] servers) =>
        new(new HttpClient(), _ => Task.FromResult<IReadOnlyList<Uri>>(servers));

    [Fact]
    public async Task StationsAsync_AsksByCountryGenreAndName_ThenByTagInTheSameCountryAndPage_ReadsNumbersSentAsStrings_SkipsBrokenEntries()
    {
        using var server = new LoopbackServer(_ => LoopbackReply.Text("application/json", Stations));
        using var directory = Directory(server.Root);

        // The name is sent trimmed and lower-cased, and the country code upper-cased.
        var stations = await directory.StationsAsync(new RadioQuery("gb", "jazz", " Smooth "), false, default);
        // The fourth argument, 100, appears as offset=100 in the request.
        await directory.StationsAsync(new RadioQuery("gb", null, "Smooth", 100), false, default);

        // Two calls make three requests. The first asks by country, exact tag and name together.
        // The second has no genre, so it asks by name and then by tag using the name, keeping the
        // country and offset.
        Assert.Equal(["/json/stations/search?hidebroken=true&order=clickcount&reverse=true&limit=100&offset=0&countrycode=GB&tagExact=true&tag=jazz&name=smooth",
            "/json/stations/search?hidebroken=true&order=clickcount&reverse=true&limit=100&offset=100&countrycode=GB&name=smooth",
            "/json/stations/search?hidebroken=true&order=clickcount&reverse=true&limit=100&offset=100&countrycode=GB&tag=smooth"], server.Requests);
        // Only the first call's results are checked: b is dropped and a and c keep their order.
        Assert.Equal(["a", "c"], stations.Select(s => s.Id));
        var alpha = stations[0];
        // Alpha's string-encoded numbers parse and its GB code becomes a country name. Charlie
        // keeps its own country field, and lastcheckok 0 marks it not working.
        Assert.Equal((128, true, 50L, "United Kingdom"), (alpha.Bitrate, alpha.Working, alpha.Popularity, alpha.Country));
        Assert.Equal(("Atlantis", false, 900L), (stations[1].Country, stations[1].Working, stations[1].Popularity));
    }

    [Fact]
    public async Task CategoriesAsync_NamesCountryCodes_AndKeepsTagsInOrder()
    {
        using var server = new LoopbackServer(path => LoopbackReply.Text("application/json", path.StartsWith("/json/countrycodes")
            ? """[{"name":"GB","stationcount":"10"},{"name":"XYZ","stationcount":3},{"name":"DE","stationcount":5}]"""
            : """[{"name":"rock","stationcount":"7"},{"name":""},{"name":"jazz","stationcount":2}]"""));
        using var directory = Directory(server.Root);

        var countries = await directory.CategoriesAsync(true, false, default);
        var tags = await directory.CategoriesAsync(false, false, default);

        // The unknown code XYZ is dropped, and the rest sort by display name, Germany before
        // United Kingdom.
        Assert.Equal([new RadioCategory("Germany", "DE", 5), new RadioCategory("United Kingdom", "GB", 10)], countries);
        // Tags keep the server's order, and the entry with an empty name is dropped.
        Assert.Equal([new RadioCategory("rock", "rock", 7), new RadioCategory("jazz", "jazz", 2)], tags);
    }

    [Fact]
    public async Task StationsAsync_UsesNextServer_WhenOneFails()
    {
        using var server = new LoopbackServer(path => path.StartsWith("/down/")
            ? LoopbackReply.Text("text/plain", "busy", 503)
            : LoopbackReply.Text("application/json", Stations));
        // Both servers share one loopback listener and are told apart by their path prefix.
        using var directory = Directory(new Uri(server.Root, "down/"), new Uri(server.Root, "up/"));

        var stations = await directory.StationsAsync(new RadioQuery(null, null, null), false, default);

        Assert.Equal(2, stations.Count);
        // Each logged path is cut after its first segment, for example "/down/json/..." becomes
        // "/down/", showing the failing server was tried first and the next one after it.
        Assert.Equal(["/down/", "/up/"], server.Requests.Select(p => p[..(p.IndexOf('/', 1) + 1)]));
    }

    private static RadioStation Station(string id) => new(id, "Station " + id, new Uri("http://stream.test/" + id));

    [Fact]
    public void RadioLibrary_RoundTripsThroughJson_RestoresEmptyFromNothing_AndRefusesGarbage()
    {
        var library = new RadioLibrary();
        library.SaveCustom(Station("x") with { Custom = true, Logo = new Uri("https://logo.test/x.png"), Tags = "news" });
        library.ToggleFavourite(Station("y"));
        library.Played(Station("z"));

        var restored = RadioLibrary.Restore(library.Serialize());

        Assert.Equal(library.Custom, restored.Custom);
        Assert.Equal(library.Favourites, restored.Favourites);
        Assert.Equal(library.Recent, restored.Recent);
        // Null and empty input both restore an empty library.
        foreach (var saved in new[] { null, "" })
            Assert.Empty(RadioLibrary.Restore(saved).Custom);
        // Malformed JSON throws rather than silently resetting the library.
        Assert.ThrowsAny<System.Text.Json.JsonException>(() => RadioLibrary.Restore("{not json"));
    }

    [Fact]
    public void RadioLibrary_FavouritesToggle_AndStopAtTheLimit()
    {
        var library = new RadioLibrary();
        // 200 favourites reach the limit.
        for (var i = 0; i < 200; i++) Assert.True(library.ToggleFavourite(Station("f" + i)));

        // A 201st favourite is refused.
        Assert.False(library.ToggleFavourite(Station("extra")));
        // Toggling an existing favourite still removes it, which frees a slot for the refused
        // station.
        Assert.True(library.ToggleFavourite(Station("f7")));
        Assert.DoesNotContain(library.Favourites, s => s.Id == "f7");
        Assert.True(library.ToggleFavourite(Station("extra")));
    }

    [Fact]
    public void RadioLibrary_SaveCustom_ReplacesSameId_AndStopsAtTheLimit()
    {
        var library = new RadioLibrary();
        // Custom stations share the same limit of 200.
        for (var i = 0; i < 200; i++) Assert.True(library.SaveCustom(Station("c" + i)));

        Assert.False(library.SaveCustom(Station("extra")));
        // Saving an existing id replaces that station even when the list is full, so the count
        // stays 200.
        Assert.True(library.SaveCustom(Station("c3") with { Name = "Edited" }));
        Assert.Equal(200, library.Custom.Count);
        Assert.Equal("Edited", library.Custom.Single(s => s.Id == "c3").Name);
    }

    [Fact]
    public void RadioLibrary_PlayedPutsTheStationFirstOnce_RemoveCustomAlsoLeavesFavouritesAndRecent()
    {
        var library = new RadioLibrary();
        var station = Station("mine") with { Custom = true };
        library.SaveCustom(station);
        library.ToggleFavourite(station);
        library.Played(station);
        library.Played(Station("other"));
        library.Played(station);
        // Playing a station again moves it to the front without duplicating it: mine, other, mine
        // gives mine then other.
        Assert.Equal(["mine", "other"], library.Recent.Select(s => s.Id));

        // Removing a custom station also removes it from the favourites and the recent list.
        library.RemoveCustom("mine");

        Assert.Empty(library.Custom);
        Assert.Empty(library.Favourites);
        Assert.Equal(["other"], library.Recent.Select(s => s.Id));
    }
}
