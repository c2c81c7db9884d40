/*
 * Fetches podcast RSS feeds and episode media over one HttpClient. FeedAsync buffers the feed
 * through OpenAsync, parses the channel, and maps each item through Episode. Shows and episodes
 * get ids from SHA-256 hashes of the feed address, so refetching the same feed yields the same
 * ids.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using EvvaDex.Core;

namespace EvvaDex.Infrastructure;

/// <summary>HTTP for podcasts: publisher RSS feeds and episode media.</summary>
public sealed class PodcastHttp : IDisposable
{
    /// <summary>
    /// 16 MiB; a larger feed body makes the buffering in OpenAsync throw.
    /// </summary>
    private const long FeedLimit = 16 * 1024 * 1024;
    private static readonly XNamespace Itunes = "http://www.itunes.com/dtds/podcast-1.0.dtd";
    private readonly HttpClient _client;
    /// <summary>
    /// Dispose disposes this client whether it was passed in or created here.
    /// </summary>
    public PodcastHttp(HttpClient? client) => _client = client ?? new HttpClient();

    /// <summary>Media returns once headers arrive, with no size cap; otherwise the body is buffered up to the feed limit. A failed status throws.</summary>
    public async Task<HttpResponseMessage> OpenAsync(Uri uri, CancellationToken token, bool media)
    {
        var response = await _client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        // On success the caller owns and must dispose the response; on any failure it is disposed
        // here before rethrowing.
        try
        {
            response.EnsureSuccessStatusCode();
            if (!media) await response.Content.LoadIntoBufferAsync(FeedLimit, token).ConfigureAwait(false);
            return response;
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }

    public async Task<PodcastShow> FeedAsync(Uri feed, CancellationToken token)
    {
        using var response = await OpenAsync(feed, token, false).ConfigureAwait(false);
        await using var stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        // DTDs are ignored rather than processed, and a document with no channel element under its
        // root is refused.
        using var reader = XmlReader.Create(stream, new() { DtdProcessing = DtdProcessing.Ignore, Async = true });
        var document = await XDocument.LoadAsync(reader, LoadOptions.None, token).ConfigureAwait(false);
        var channel = document.Root?.Element("channel") ?? throw new InvalidDataException("Not an RSS feed.");
        var title = Text(channel.Element("title"));
        // itunes:image is preferred over the RSS image/url, and each must pass PodcastFeed.IsHttp.
        var image = WebUri(channel.Element(Itunes + "image")?.Attribute("href")?.Value) ?? WebUri(channel.Element("image")?.Element("url")?.Value);
        // Items without a usable enclosure come back null and are dropped by OfType; DistinctBy
        // keeps the first item for each id.
        var episodes = channel.Elements("item").Select(item => Episode(feed, title, image, item)).OfType<PodcastEpisode>().DistinctBy(e => e.Id).ToArray();
        return new PodcastShow(Hash(feed.AbsoluteUri), title, Text(channel.Element(Itunes + "author")), Text(channel.Element("description") ?? channel.Element(Itunes + "summary")), feed, episodes, DateTimeOffset.UtcNow);
    }

    private static PodcastEpisode? Episode(Uri feed, string show, Uri? image, XElement item)
    {
        var enclosure = item.Element("enclosure");
        var media = WebUri(enclosure?.Attribute("url")?.Value);
        if (enclosure is null || media is null) return null;
        var type = enclosure.Attribute("type")?.Value.Trim() ?? "";
        // NumberStyles.None rejects signs and separators; zero or unparsable lengths become null.
        long? length = long.TryParse(enclosure.Attribute("length")?.Value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var bytes) && bytes > 0 ? bytes : null;
        var guid = Text(item.Element("guid"));
        // The id hashes the feed address, a newline and the guid, or the media URL when the guid
        // is empty; a type not starting with video/, even an empty one, counts as Audio.
        return new PodcastEpisode(
            Hash(feed.AbsoluteUri + "\n" + (guid.Length > 0 ? guid : media.AbsoluteUri)),
            Text(item.Element("title")),
            show,
            Text(item.Element("description") ?? item.Element(Itunes + "summary")),
            WebUri(item.Element(Itunes + "image")?.Attribute("href")?.Value) ?? image,
            type.StartsWith("video/", StringComparison.OrdinalIgnoreCase) ? PodcastMediaKind.Video : PodcastMediaKind.Audio,
            media,
            type,
            length);
    }

    private static string Text(XElement? element) => element?.Value.Trim() ?? "";
    private static Uri? WebUri(string? value) => Uri.TryCreate(value?.Trim(), UriKind.Absolute, out var uri) && PodcastFeed.IsHttp(uri) ? uri : null;
    /// <summary>
    /// Yields 64 lowercase hex characters.
    /// </summary>
    private static string Hash(string value) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));

    public void Dispose() => _client.Dispose();
}
