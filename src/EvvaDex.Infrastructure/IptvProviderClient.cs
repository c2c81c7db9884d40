/*
 * Talks to a provider's player_api.php. ValidateServer normalises the server address that every
 * request starts from, and GetAsync sends the login with an action and parses the JSON reply. The
 * load methods turn those replies into channels, series, seasons and guide entries. Each channel
 * gets the account's scope hash and a kind-prefixed TvgId, so favourites stay stable and
 * LoadGuideAsync can recognise live channels. Lenient helpers read fields that may be strings or
 * numbers and drop entries without an id or name.
 */
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using EvvaDex.Core;

namespace EvvaDex.Infrastructure;

/// <summary>A provider login through the Xtream-style player_api.php interface.</summary>
public sealed class IptvProviderClient
{
    /// <summary>
    /// One client is shared by every login; each request gives up after 30 seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public static Uri ValidateServer(string server)
    {
        var text = server.Trim();
        if (!text.Contains("://", StringComparison.Ordinal)) text = "https://" + text;
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") || uri.Host.Length == 0)
            throw new ArgumentException("Enter the server address, for example https://provider.example:8080.");
        if (uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new ArgumentException("Enter only the server address; the username and password go in their own fields.");
        return new Uri(uri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/");
    }

    /// <summary>A stable favourites scope for one account: a hash of server and username, never the password.</summary>
    public static string Scope(IptvProviderLogin? login) => login is null ? "" :
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(ValidateServer(login.Server).AbsoluteUri.ToLowerInvariant() + "\n" + login.Username)));

    public async Task<IptvProviderLibrary> LoadLibraryAsync(IptvProviderLogin login, CancellationToken token)
    {
        using var account = await GetAsync(login, null, token);
        if (account.RootElement.ValueKind != JsonValueKind.Object || !account.RootElement.TryGetProperty("user_info", out var user) || user.ValueKind != JsonValueKind.Object)
            throw new InvalidOperationException("The reply has no account information.");
        // auth must read 1 (a JSON true counts). A missing status passes, and any status other
        // than Active, ignoring case, rejects the login.
        if (Text(user, "auth") != "1" || Text(user, "status") is { } status && !status.Equals("Active", StringComparison.OrdinalIgnoreCase))
            throw new UnauthorizedAccessException("Login rejected or account inactive.");
        // exp_date is Unix seconds given as text; zero, negative or unreadable values give no
        // notice.
        var notice = long.TryParse(Text(user, "exp_date"), out var expiry) && expiry > 0
            ? $"Account expires {DateTimeOffset.FromUnixTimeSeconds(expiry).ToLocalTime():d}." : "";
        var scope = Scope(login);
        var server = ValidateServer(login.Server);
        // Maps category ids to names, where the first name wins for a repeated id, then fetches
        // the item list; the caller disposes that document.
        async Task<(Dictionary<string, string> Groups, JsonDocument Items)> ListAsync(string kind, string streams)
        {
            using var categories = await GetAsync(login, $"get_{kind}_categories", token);
            var groups = Items(categories.RootElement).Where(c => Text(c, "category_id") is not null)
                .GroupBy(c => Text(c, "category_id")!).ToDictionary(c => c.Key, c => Text(c.First(), "category_name") ?? "");
            return (groups, await GetAsync(login, streams, token));
        }
        // Drops items without stream_id or with a blank name. TvgId is kind:id, such as live:42,
        // and the group is empty for an unknown category.
        IptvChannel[] Channels((Dictionary<string, string> Groups, JsonDocument Items) list, string kind, string path, string? extension, bool live)
        {
            using var items = list.Items;
            return Items(items.RootElement).Select(i => (Item: i, Id: Text(i, "stream_id"), Name: Text(i, "name"))).Where(i => i.Id is not null && !string.IsNullOrWhiteSpace(i.Name))
                .Select(i => new IptvChannel(i.Name!, StreamAddress(server, login, path, i.Id!, extension ?? Text(i.Item, "container_extension") ?? "mp4"),
                    list.Groups.GetValueOrDefault(Text(i.Item, "category_id") ?? "", ""), Address(Text(i.Item, "stream_icon")), kind + ":" + i.Id)
                    { IdentityScope = scope, IsLive = live }).ToArray();
        }
        // Live streams always get the ts extension; films use container_extension, or mp4 when it
        // is absent.
        var live = Channels(await ListAsync("live", "get_live_streams"), "live", "live", "ts", true);
        var movies = Channels(await ListAsync("vod", "get_vod_streams"), "movie", "movie", null, false);
        // Requests run one after another: the account, then categories and items for live, films
        // and series, seven requests in all.
        var (seriesGroups, seriesItems) = await ListAsync("series", "get_series");
        using (seriesItems)
        {
            // Series keep series_id as their Id for LoadSeasonsAsync, and cover becomes the poster
            // only when it is an http(s) address.
            var series = Items(seriesItems.RootElement).Select(i => (Item: i, Id: Text(i, "series_id"), Name: Text(i, "name"))).Where(i => i.Id is not null && !string.IsNullOrWhiteSpace(i.Name))
                .Select(i => new IptvSeries(i.Id!, i.Name!, seriesGroups.GetValueOrDefault(Text(i.Item, "category_id") ?? "", ""), Address(Text(i.Item, "cover")))).ToArray();
            return new IptvProviderLibrary(new IptvPlaylist(live), new IptvPlaylist(movies), series, notice);
        }
    }

    public async Task<IReadOnlyList<IptvProgramme>> LoadGuideAsync(IptvProviderLogin login, IptvChannel channel, CancellationToken token)
    {
        // Only live channels from LoadLibraryAsync carry a live: id; cutting its five characters
        // leaves the stream id.
        if (channel.TvgId?.StartsWith("live:", StringComparison.Ordinal) != true) return [];
        using var reply = await GetAsync(login, "get_short_epg&stream_id=" + Uri.EscapeDataString(channel.TvgId[5..]), token);
        if (reply.RootElement.ValueKind != JsonValueKind.Object || !reply.RootElement.TryGetProperty("epg_listings", out var listings)) return [];
        // Listings without readable start and stop Unix times are dropped; titles and descriptions
        // are base64-decoded when they decode, and are otherwise kept as sent.
        return Items(listings).Select(l => (Item: l, Start: FromUnixSeconds(Text(l, "start_timestamp")), End: FromUnixSeconds(Text(l, "stop_timestamp"))))
            .Where(l => l.Start is not null && l.End is not null)
            .Select(l => new IptvProgramme(Decode(Text(l.Item, "title")), l.Start!.Value, l.End!.Value, "", Decode(Text(l.Item, "description"))))
            .OrderBy(p => p.Start).ToArray();
    }

    public async Task<IReadOnlyList<IptvSeason>> LoadSeasonsAsync(IptvProviderLogin login, IptvSeries series, CancellationToken token)
    {
        using var reply = await GetAsync(login, "get_series_info&series_id=" + Uri.EscapeDataString(series.Id), token);
        // A reply without an episodes object gives no seasons rather than an error.
        if (reply.RootElement.ValueKind != JsonValueKind.Object || !reply.RootElement.TryGetProperty("episodes", out var seasons) || seasons.ValueKind != JsonValueKind.Object) return [];
        var server = ValidateServer(login.Server);
        var scope = Scope(login);
        // Season keys that are not integers are skipped. Episodes without an id are dropped, the
        // rest are sorted by episode_num (0 when unreadable), and untitled ones are named "Episode
        // n".
        return seasons.EnumerateObject().Where(s => int.TryParse(s.Name, out _)).Select(s => new IptvSeason(int.Parse(s.Name, CultureInfo.InvariantCulture),
                Items(s.Value).Select(e => (Item: e, Id: Text(e, "id"), Number: int.TryParse(Text(e, "episode_num"), out var n) ? n : 0)).Where(e => e.Id is not null).OrderBy(e => e.Number)
                    .Select(e => new IptvChannel(Text(e.Item, "title") ?? $"Episode {e.Number}", StreamAddress(server, login, "series", e.Id!, Text(e.Item, "container_extension") ?? "mp4"),
                        series.Name, series.Poster, "episode:" + e.Id) { IdentityScope = scope, IsLive = false }).ToArray()))
            .OrderBy(s => s.Number).ToArray();
    }

    private static async Task<JsonDocument> GetAsync(IptvProviderLogin login, string? action, CancellationToken token)
    {
        // Username and password are escaped into the query, but action is appended as given, so
        // callers escape any ids they put in it.
        var address = new Uri(ValidateServer(login.Server), "player_api.php?username=" + Uri.EscapeDataString(login.Username) +
            "&password=" + Uri.EscapeDataString(login.Password) + (action is null ? "" : "&action=" + action));
        using var response = await Http.GetAsync(address, token);
        // Only the login check reports a rejected login; the season list's handler catches HttpRequestException, not this.
        if (action is null && response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw new UnauthorizedAccessException("Login rejected.");
        // Any other failure status throws HttpRequestException.
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync(token);
        return await JsonDocument.ParseAsync(body, cancellationToken: token);
    }

    private static Uri StreamAddress(Uri server, IptvProviderLogin login, string path, string id, string extension) =>
        new(server, $"{path}/{Uri.EscapeDataString(login.Username)}/{Uri.EscapeDataString(login.Password)}/{Uri.EscapeDataString(id)}.{Uri.EscapeDataString(extension)}");

    // Providers send ids and numbers as strings or numbers alike.
    private static string? Text(JsonElement item, string name) =>
        item.ValueKind == JsonValueKind.Object && item.TryGetProperty(name, out var value) ? value.ValueKind switch
        {
            JsonValueKind.String => value.GetString(),
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => "1",
            _ => null,
        } : null;

    /// <summary>
    /// Anything but an array yields no items, so a null or object reply becomes an empty list.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement list) => list.ValueKind == JsonValueKind.Array ? list.EnumerateArray() : [];

    /// <summary>
    /// Only absolute http or https addresses are kept as logos and posters; anything else becomes
    /// null.
    /// </summary>
    private static Uri? Address(string? value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" ? uri : null;

    /// <summary>
    /// Unreadable or missing seconds give null, and that drops the listing.
    /// </summary>
    private static DateTimeOffset? FromUnixSeconds(string? value) => long.TryParse(value, out var seconds) ? DateTimeOffset.FromUnixTimeSeconds(seconds) : null;

    private static string Decode(string? value)
    {
        // Sized for the decoded bytes: 8 characters decode to at most 6, and the buffer holds 9.
        // Text that is not valid base64 comes back unchanged.
        var buffer = new byte[(value?.Length ?? 0) * 3 / 4 + 3];
        return value is null ? "" : Convert.TryFromBase64String(value, buffer, out var written) ? Encoding.UTF8.GetString(buffer, 0, written) : value;
    }
}
