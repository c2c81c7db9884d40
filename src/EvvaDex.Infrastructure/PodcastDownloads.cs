/*
 * Keeps podcast episode downloads in one fixed folder under a chosen parent, and queries an online
 * radio station directory over HTTP. PodcastDownloads maps a 64-hex-digit episode id to a
 * ".partial" file while bytes stream in, and renames it to ".episode" only after the size checks
 * pass. Deletion and usage totals rely on the same naming. RadioBrowserDirectory finds directory
 * servers through DNS and sends every request through one gate. It caches each raw JSON response
 * by request path and turns arrays into stations or categories.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvvaDex.Core;

namespace EvvaDex.Infrastructure;

/// <summary>Owned, confined storage for user-selected episodes.</summary>
public sealed class PodcastDownloads : IDisposable
{
    /// <summary>
    /// Every path this class touches sits in this one subfolder of the parent's full path, so a
    /// relative parent is resolved against the current directory.
    /// </summary>
    public static string OwnedRoot(string parent) => Path.Combine(Path.GetFullPath(parent), "EvvaDex Podcasts");
    /// <summary>
    /// The id must be exactly 64 hex digits in either case, so it cannot carry separators or "..".
    /// Any other id throws before the disk is touched. The root's existing ancestors are checked
    /// for links, and so is the file if it already exists.
    /// </summary>
    public static string PathFor(string parent, string id, bool partial = false)
    {
        if (id.Length != 64 || id.Any(c => !Uri.IsHexDigit(c))) throw new InvalidDataException("Invalid download identity.");
        var root = OwnedRoot(parent);
        CheckDirectory(root);
        var path = Path.Combine(root, id + (partial ? ".partial" : ".episode"));
        // Only a file that already exists is checked, so a path not yet created is returned
        // without this test.
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked download paths are not supported.");
        return path;
    }
    private static void CheckDirectory(string directory)
    {
        // Walks from the folder up to the drive root and skips levels that don't exist yet, so a
        // root not yet created passes.
        for (var item = new DirectoryInfo(directory); item is not null; item = item.Parent)
            if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Linked download folders are not supported.");
    }
    public static bool Available(PodcastEpisode episode, PodcastProgress state)
    {
        // Any exception from PathFor, such as a bad id or a linked folder, is turned into false
        // rather than surfacing to the caller.
        try { return state.Downloaded && state.DownloadRoot is { Length: > 0 } root && File.Exists(PathFor(root, episode.Id)); }
        catch { return false; }
    }
    private readonly PodcastHttp _http;
    /// <summary>
    /// With no helper given, a new PodcastHttp is created; Dispose disposes whichever one is held,
    /// including one passed in.
    /// </summary>
    public PodcastDownloads(PodcastHttp? http = null) => _http = http ?? new PodcastHttp(null);
    public async Task DownloadAsync(PodcastEpisode episode, string parent, IProgress<double?> progress, CancellationToken token)
    {
        var target = PathFor(parent, episode.Id);
        var partial = PathFor(parent, episode.Id, true);
        Directory.CreateDirectory(OwnedRoot(parent));
        // Caps the whole transfer at six hours while still honouring the caller's token; later
        // timeouts link to this one.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromHours(6));
        try
        {
            using var connect = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
            // The 30-second limit covers only opening the response; reading the body uses the
            // deadline and per-read limits.
            connect.CancelAfter(TimeSpan.FromSeconds(30));
            // Streaming playlists are rejected before any request, by declared type or by a URL
            // path ending in ".m3u8".
            if (episode.MimeType.Contains("mpegurl", StringComparison.OrdinalIgnoreCase) || episode.MediaUrl.AbsolutePath.EndsWith(".m3u8", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Streaming manifests cannot be downloaded as an episode.");
            using var response = await _http.OpenAsync(episode.MediaUrl, connect.Token, true).ConfigureAwait(false);
            var type = response.Content.Headers.ContentType?.MediaType;
            // The server's own content type is checked after connecting; when the header is
            // missing, this check passes.
            if (type is { } && (type.Contains("html", StringComparison.OrdinalIgnoreCase) || type.Contains("xml", StringComparison.OrdinalIgnoreCase) || type.Contains("mpegurl", StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException("This enclosure is not a downloadable media file.");
            // Prefers the response's Content-Length and falls back to the feed's length; both may
            // be absent, leaving null.
            var expected = response.Content.Headers.ContentLength ?? episode.Length;
            if (expected > 20L * 1024 * 1024 * 1024) throw new IOException("Episode exceeds the 20 GB download limit.");
            var drive = new DriveInfo(Path.GetPathRoot(target)!);
            // Needs the expected size plus 100 MiB of headroom, and counts an unknown size as 100
            // MiB. A 50 MiB episode needs 150 MiB free; an unknown one needs 200 MiB. The check is
            // skipped when the drive isn't ready.
            if (drive.IsReady && drive.AvailableFreeSpace < expected.GetValueOrDefault(100 * 1024 * 1024) + 100L * 1024 * 1024) throw new IOException("Not enough free disk space.");
            long total = 0;
            long lastReport = 0;
            // FileMode.Create truncates any partial file left by an earlier attempt, so a retry
            // always restarts from byte zero.
            await using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
            await using (var input = await response.Content.ReadAsStreamAsync(deadline.Token).ConfigureAwait(false))
            {
                var buffer = new byte[65536];
                while (true)
                {
                    // A fresh token for each read makes the 45 seconds a stall limit per read, not
                    // a limit on the whole body.
                    using var stall = CancellationTokenSource.CreateLinkedTokenSource(deadline.Token);
                    stall.CancelAfter(TimeSpan.FromSeconds(45));
                    var read = await input.ReadAsync(buffer, stall.Token).ConfigureAwait(false);
                    if (read == 0) break;
                    total += read;
                    // The count is checked before writing, so the chunk that crosses 20 GiB never
                    // reaches disk.
                    if (total > 20L * 1024 * 1024 * 1024) throw new IOException("Download limit reached.");
                    await output.WriteAsync(buffer.AsMemory(0, read), deadline.Token).ConfigureAwait(false);
                    // Reports are throttled to one per 150 ms. The value is total over expected:
                    // 30 MiB of 120 MiB reports 0.25. When the size is unknown or zero, the report
                    // is null.
                    if (Environment.TickCount64 - lastReport >= 150)
                    {
                        lastReport = Environment.TickCount64;
                        progress.Report(expected is > 0 ? total / (double)expected.Value : null);
                    }
                }
                await output.FlushAsync(deadline.Token).ConfigureAwait(false);
            }
            // An empty body fails, and so does a byte count that differs from a declared
            // Content-Length. A size known only from the feed is not compared.
            if (total == 0 || (response.Content.Headers.ContentLength is { } contentLength && total != contentLength)) throw new IOException("Incomplete episode download.");
            // Only a verified file gets the final name, and an existing episode file is
            // overwritten.
            File.Move(partial, target, true);
            progress.Report(1);
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            // On any failure, including cancellation, the partial file is removed.
            // OutOfMemoryException is not caught, so it propagates and leaves the partial file in
            // place.
            if (File.Exists(partial)) File.Delete(partial);
            // Only the caller's token yields a cancellation. The six-hour, connect and stall
            // timeouts fall through to the IOException below.
            if (token.IsCancellationRequested) throw new OperationCanceledException("Download cancelled.", token);
            // Messages from InvalidDataException and from exact IOException (not its subclasses)
            // are kept. Every other failure gets the generic retry text, with the original kept as
            // the inner exception.
            throw new IOException(failure is InvalidDataException || failure.GetType() == typeof(IOException) ? failure.Message : "Download failed or incomplete. Retry to restart safely.", failure);
        }
    }
    /// <summary>
    /// Removes both the finished and the partial file; missing files are ignored, but an invalid id
    /// throws from PathFor.
    /// </summary>
    public static void Delete(string parent, string id)
    {
        var file = PathFor(parent, id);
        if (File.Exists(file)) File.Delete(file);
        var partial = PathFor(parent, id, true);
        if (File.Exists(partial)) File.Delete(partial);
    }
    /// <summary>
    /// Counts only top-level files named by the id scheme with either extension, and ignores any
    /// other files. A root that doesn't exist counts as 0 after the link check.
    /// </summary>
    public static long Usage(string parent)
    {
        var root = OwnedRoot(parent);
        CheckDirectory(root);
        if (!Directory.Exists(root)) return 0;
        return Directory.EnumerateFiles(root, "*", SearchOption.TopDirectoryOnly)
            .Where(p => new[] { ".episode", ".partial" }.Contains(Path.GetExtension(p)) && Path.GetFileNameWithoutExtension(p).Length == 64 && Path.GetFileNameWithoutExtension(p).All(Uri.IsHexDigit))
            .Sum(p => new FileInfo(p).Length);
    }
    public void Dispose() => _http.Dispose();
}

public sealed class RadioBrowserDirectory : IRadioDirectory, IDisposable
{
    private readonly HttpClient _client;
    private readonly Func<CancellationToken, Task<IReadOnlyList<Uri>>> _discover;
    /// <summary>
    /// One permit serialises cache access, server discovery and requests; the plain Dictionary
    /// cache depends on this.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1);
    /// <summary>
    /// Null forces discovery on the next request; it is set after an hour or after every tried
    /// server fails.
    /// </summary>
    private IReadOnlyList<Uri>? _servers;
    private DateTimeOffset _serversAt;
    /// <summary>
    /// Keyed by the full relative path including the query, holding the time stored and the raw
    /// JSON text.
    /// </summary>
    private readonly Dictionary<string, (DateTimeOffset At, string Json)> _cache = [];
    public RadioBrowserDirectory() : this(new HttpClient(), DiscoverAsync) { }
    public RadioBrowserDirectory(HttpClient client, Func<CancellationToken, Task<IReadOnlyList<Uri>>> discover)
    {
        _client = client;
        _discover = discover;
        // These settings are applied to the client as given, so an injected client is changed too.
        _client.Timeout = TimeSpan.FromSeconds(8);
        _client.DefaultRequestHeaders.UserAgent.ParseAdd("EvvaDex/1.1.0 (+https://player.example)");
    }
    /// <summary>
    /// Resolves the pooled host name and shuffles the addresses. It reverse-resolves up to eight of
    /// them and keeps only names under the same domain, as https bases with a trailing slash so
    /// relative paths combine onto them. Lookups that fail with a socket error are skipped; if none
    /// remain, it throws.
    /// </summary>
    private static async Task<IReadOnlyList<Uri>> DiscoverAsync(CancellationToken token)
    {
        var addresses = await System.Net.Dns.GetHostAddressesAsync("all.api.radio-browser.info", token);
        var candidates = new List<Uri>();
        foreach (var address in addresses.Distinct().OrderBy(_ => Random.Shared.Next()).Take(8))
        {
            try
            {
                var reverse = await System.Net.Dns.GetHostEntryAsync(address).WaitAsync(token);
                var host = reverse.HostName.TrimEnd('.');
                if (host.EndsWith(".api.radio-browser.info", StringComparison.OrdinalIgnoreCase)) candidates.Add(new("https://" + host + "/"));
            }
            catch (System.Net.Sockets.SocketException) { }
        }
        if (candidates.Count == 0) throw new HttpRequestException("Radio directory unavailable");
        return candidates.Distinct().ToArray();
    }
    private async Task<string> GetAsync(string path, bool refresh, CancellationToken token)
    {
        await _gate.WaitAsync(token);
        try
        {
            // A stored body younger than 15 minutes is returned without a request unless refresh
            // is set.
            if (!refresh && _cache.TryGetValue(path, out var hit) && DateTimeOffset.UtcNow - hit.At < TimeSpan.FromMinutes(15)) return hit.Json;
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
            // One 25-second budget covers discovery and all server attempts together.
            deadline.CancelAfter(TimeSpan.FromSeconds(25));
            if (_servers == null || DateTimeOffset.UtcNow - _serversAt > TimeSpan.FromHours(1)) { _servers = await _discover(deadline.Token); _serversAt = DateTimeOffset.UtcNow; }
            // Tries at most the first three servers in order, and the first valid array wins.
            // HTTP, JSON and size errors, or a cancellation not from this deadline, move on to the
            // next server. Expiry of the deadline or the caller's cancellation propagates.
            foreach (var server in _servers.Take(3))
            {
                try
                {
                    using var response = await _client.GetAsync(new Uri(server, path), HttpCompletionOption.ResponseHeadersRead, deadline.Token);
                    response.EnsureSuccessStatusCode();
                    // The 2 MiB (2 × 1024 × 1024) cap is checked on the header first, then counted
                    // while reading, since the header may be absent or wrong.
                    if (response.Content.Headers.ContentLength is > 2097152) throw new InvalidDataException("Directory response too large");
                    await using var stream = await response.Content.ReadAsStreamAsync(deadline.Token);
                    using var data = new MemoryStream();
                    var buffer = new byte[8192];
                    int read;
                    while ((read = await stream.ReadAsync(buffer, deadline.Token)) != 0)
                    {
                        if (data.Length + read > 2097152) throw new InvalidDataException("Directory response too large");
                        data.Write(buffer, 0, read);
                    }
                    var json = Encoding.UTF8.GetString(data.ToArray());
                    // Parsing here only confirms a JSON array no deeper than 16 levels; the text
                    // itself is what gets cached and returned.
                    using (var document = System.Text.Json.JsonDocument.Parse(json, new() { MaxDepth = 16 }))
                        if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array) throw new System.Text.Json.JsonException();
                    // Bounds the cache at 32 entries by evicting the entry stored earliest before
                    // adding.
                    if (_cache.Count >= 32) _cache.Remove(_cache.MinBy(p => p.Value.At).Key);
                    _cache[path] = (DateTimeOffset.UtcNow, json);
                    return json;
                }
                catch (Exception ex) when (ex is HttpRequestException or System.Text.Json.JsonException or InvalidDataException || ex is OperationCanceledException && !deadline.IsCancellationRequested) { }
            }
            _servers = null;
            throw new HttpRequestException("Radio directory unavailable");
        }
        finally { _gate.Release(); }
    }
    public async Task<IReadOnlyList<RadioStation>> StationsAsync(RadioQuery query, bool refresh, CancellationToken token)
    {
        // The offset is clamped to 0–10000; results come 100 per page, most clicked first, with
        // broken stations hidden.
        var path = "json/stations/search?hidebroken=true&order=clickcount&reverse=true&limit=100&offset=" + Math.Clamp(query.Offset, 0, 10000);
        if (!string.IsNullOrEmpty(query.CountryCode)) path += "&countrycode=" + Uri.EscapeDataString(query.CountryCode.ToUpperInvariant());
        if (!string.IsNullOrEmpty(query.Genre)) path += "&tagExact=true&tag=" + Uri.EscapeDataString(query.Genre);
        var term = RadioStation.Text(query.Search, 100).Trim().ToLowerInvariant();
        var results = ParseStations(await GetAsync(path + (term.Length > 0 ? "&name=" + Uri.EscapeDataString(term) : ""), refresh, token));
        // With a search term and no genre, a second request treats the term as a tag. For "Jazz",
        // name=jazz and tag=jazz are both fetched. The results are merged, deduplicated by id,
        // sorted working first and then by popularity, and capped at 200.
        if (term.Length > 0 && string.IsNullOrEmpty(query.Genre))
        {
            var broader = ParseStations(await GetAsync(path + "&tag=" + Uri.EscapeDataString(term), refresh, token));
            results = results.Concat(broader).DistinctBy(s => s.Id).OrderByDescending(s => s.Working).ThenByDescending(s => s.Popularity).Take(200).ToArray();
        }
        return results;
    }
    /// <summary>
    /// A missing or non-string property yields an empty string; otherwise the text goes through
    /// RadioStation.Text with the given limit.
    /// </summary>
    internal static string Value(System.Text.Json.JsonElement item, string key, int limit = 200) => item.TryGetProperty(key, out var value) && value.ValueKind == System.Text.Json.JsonValueKind.String ? RadioStation.Text(value.GetString(), limit) : "";
    /// <summary>
    /// Accepts a JSON integer or an integer string parsed invariantly; anything else, including
    /// fractions, yields 0.
    /// </summary>
    private static long Number(System.Text.Json.JsonElement item, string key)
    {
        if (!item.TryGetProperty(key, out var value)) return 0;
        if (value.ValueKind == System.Text.Json.JsonValueKind.Number && value.TryGetInt64(out var number)) return number;
        if (value.ValueKind == System.Text.Json.JsonValueKind.String && long.TryParse(value.GetString(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out number)) return number;
        return 0;
    }
    /// <summary>
    /// Reads at most 200 array elements and skips non-objects. An entry is dropped if it has no
    /// usable audio URL (url_resolved, else url), no id, or a blank name. Duplicate ids keep their
    /// first occurrence.
    /// </summary>
    public static IReadOnlyList<RadioStation> ParseStations(string json)
    {
        using var document = System.Text.Json.JsonDocument.Parse(json, new() { MaxDepth = 16 });
        var stations = new List<RadioStation>();
        foreach (var item in document.RootElement.EnumerateArray().Take(200))
        {
            if (item.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
            var audio = RadioStation.WebUri(Value(item, "url_resolved", 4096)) ?? RadioStation.WebUri(Value(item, "url", 4096));
            var id = Value(item, "stationuuid", 100);
            var name = Value(item, "name");
            if (audio is null || id.Length == 0 || string.IsNullOrWhiteSpace(name)) continue;
            stations.Add(new RadioStation(id, name, audio)
            {
                Logo = RadioStation.WebUri(Value(item, "favicon", 4096)),
                Homepage = RadioStation.WebUri(Value(item, "homepage", 4096)),
                Country = CountryName(item),
                Language = Value(item, "language"),
                Tags = Value(item, "tags"),
                Codec = Value(item, "codec", 30),
                Bitrate = (int)Math.Clamp(Number(item, "bitrate"), 0, 10000),
                Working = Number(item, "lastcheckok") == 1,
                Popularity = Math.Max(0, Number(item, "clickcount"))
            });
        }
        return stations.DistinctBy(s => s.Id).OrderByDescending(s => s.Working).ThenByDescending(s => s.Popularity).ToArray();
    }
    /// <summary>
    /// A two-letter code becomes an English region name; an unknown code makes RegionInfo throw,
    /// and the "country" text, capped at 70 characters, is used instead.
    /// </summary>
    private static string CountryName(System.Text.Json.JsonElement item)
    {
        var code = Value(item, "countrycode", 2);
        if (code.Length == 2) { try { return new System.Globalization.RegionInfo(code).EnglishName; } catch (System.ArgumentException) { } }
        return Value(item, "country", 70);
    }
    /// <summary>
    /// Fetches up to 300 country codes or tags by station count. Country entries that aren't two
    /// letters are skipped, and unrecognised codes keep the code as their name. Countries are then
    /// sorted by name, while tags keep the server's order.
    /// </summary>
    public async Task<IReadOnlyList<RadioCategory>> CategoriesAsync(bool countries, bool refresh, CancellationToken token)
    {
        using var document = System.Text.Json.JsonDocument.Parse(await GetAsync("json/" + (countries ? "countrycodes" : "tags") + "?hidebroken=true&order=stationcount&reverse=true&limit=300", refresh, token));
        var categories = new List<RadioCategory>();
        foreach (var item in document.RootElement.EnumerateArray().Take(300))
        {
            if (item.ValueKind != System.Text.Json.JsonValueKind.Object) continue;
            var value = Value(item, "name", 100);
            if (value.Length == 0) continue;
            var name = value;
            if (countries) { if (value.Length != 2) continue; try { name = new System.Globalization.RegionInfo(value).EnglishName; } catch (System.ArgumentException) { } }
            categories.Add(new RadioCategory(name, value, (int)Math.Clamp(Number(item, "stationcount"), 0, int.MaxValue)));
        }
        return countries ? categories.OrderBy(s => s.Name).ToArray() : categories;
    }
    /// <summary>
    /// Disposes the client even when it was injected.
    /// </summary>
    public void Dispose() => _client.Dispose();
}
