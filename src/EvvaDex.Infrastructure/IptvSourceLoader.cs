/*
 * Turns a user-entered source into an IptvPlaylist: ValidateSource accepts an http(s) or file
 * address, CanRemember decides whether it may be stored, and LoadAsync reads the content from
 * OpenAsync line by line. Each #EXTINF line is paired with the next non-comment line and passed to
 * Channel, with Attributes parsing the key="value" pairs. Entries that cannot become a channel are
 * counted rather than thrown on.
 */
using System.IO.Compression;
using System.Net;
using System.Text.RegularExpressions;
using EvvaDex.Core;

namespace EvvaDex.Infrastructure;

/// <summary>Loads an M3U/M3U8 playlist from a file or an http(s) address.</summary>
public sealed partial class IptvSourceLoader
{
    /// <summary>
    /// Undoes transfer compression; gzip files sent as plain bytes are caught later by OpenAsync's
    /// signature check.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.All }) { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Matched as substrings of lower-cased query names, so apikey or access_token also count.
    /// </summary>
    private static readonly string[] SecretParameters = ["pass", "pwd", "token", "key", "secret", "auth"];

    public static Uri ValidateSource(string? input)
    {
        var text = input?.Trim() ?? "";
        if (text.Length == 0) throw new ArgumentException("Enter a playlist address or choose a file.");
        // A fully qualified path becomes a file URI only when the text is not already an absolute
        // URI; anything else leaves source null and fails on the next line.
        if (!Uri.TryCreate(text, UriKind.Absolute, out var source) && Path.IsPathFullyQualified(text)) source = new Uri(Path.GetFullPath(text));
        if (source is null || source.Scheme is not ("http" or "https" or "file")) throw new ArgumentException("Use an http(s) address or a playlist file.");
        if (source.UserInfo.Length > 0) throw new ArgumentException("Addresses with a user name or password are not supported.");
        return source;
    }

    /// <summary>Only a requested address that carries no credentials is saved in plain settings.</summary>
    public static bool CanRemember(Uri source, bool requested) =>
        requested && source.UserInfo.Length == 0 && !source.Query.TrimStart('?').Split('&')
            .Select(p => p.Split('=')[0].ToLowerInvariant()).Any(n => SecretParameters.Any(n.Contains));

    public async Task<IptvPlaylist> LoadAsync(Uri source, CancellationToken token)
    {
        using var reader = new StreamReader(await OpenAsync(source, token));
        var channels = new List<IptvChannel>();
        Uri? guide = null;
        var skipped = 0;
        string? entry = null;
        // Skips are counted for an #EXTINF replaced before its address, an address with no pending
        // #EXTINF, a pair Channel rejects, and an #EXTINF left at the end; other # lines keep the
        // pending entry.
        while (await reader.ReadLineAsync(token) is { } raw)
        {
            var line = raw.Trim();
            if (line.StartsWith("#EXTM3U", StringComparison.OrdinalIgnoreCase))
            {
                var attributes = Attributes(line);
                // url-tvg wins over x-tvg-url, and only the first address of a comma-separated
                // list is kept.
                var address = (attributes.GetValueOrDefault("url-tvg") ?? attributes.GetValueOrDefault("x-tvg-url"))?.Split(',')[0].Trim();
                // A header without a usable http(s) guide keeps the previous value.
                guide = Uri.TryCreate(address, UriKind.Absolute, out var g) && g.Scheme is "http" or "https" ? g : guide;
            }
            else if (line.StartsWith("#EXTINF", StringComparison.OrdinalIgnoreCase))
            {
                if (entry is not null) skipped++;
                entry = line;
            }
            else if (line.Length > 0 && !line.StartsWith('#'))
            {
                var channel = entry is null ? null : Channel(entry, line);
                if (channel is null) skipped++; else channels.Add(channel);
                entry = null;
            }
        }
        if (entry is not null) skipped++;
        return new IptvPlaylist(channels) { GuideSource = guide, SkippedEntries = skipped };
    }

    private static IptvChannel? Channel(string entry, string address)
    {
        var attributes = Attributes(entry);
        var quoted = false;
        var comma = -1;
        // Finds the first comma outside double quotes, so group-title="UK, News",BBC One yields
        // the name BBC One; tvg-name fills an empty name.
        for (var i = 0; i < entry.Length && comma < 0; i++)
            if (entry[i] == '"') quoted = !quoted; else if (entry[i] == ',' && !quoted) comma = i;
        var tvgName = attributes.GetValueOrDefault("tvg-name") is { Length: > 0 } n ? n : null;
        var name = comma < 0 ? "" : entry[(comma + 1)..].Trim();
        if (name.Length == 0) name = tvgName ?? "";
        // An entry with no name, or with a stream that is not an absolute URI of any scheme, is
        // dropped.
        if (name.Length == 0 || !Uri.TryCreate(address, UriKind.Absolute, out var stream)) return null;
        var logo = Uri.TryCreate(attributes.GetValueOrDefault("tvg-logo"), UriKind.Absolute, out var l) ? l : null;
        var tvgId = attributes.GetValueOrDefault("tvg-id") is { Length: > 0 } id ? id : null;
        return new IptvChannel(name, stream, attributes.GetValueOrDefault("group-title") ?? "", logo, tvgId) { TvgName = tvgName };
    }

    private static Dictionary<string, string> Attributes(string line)
    {
        var attributes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Keys match case-insensitively and TryAdd keeps the first of duplicates; unquoted values
        // are not matched by the pattern.
        foreach (Match match in AttributePattern().Matches(line)) attributes.TryAdd(match.Groups[1].Value, match.Groups[2].Value.Trim());
        return attributes;
    }

    [GeneratedRegex("([\\w-]+)=\"([^\"]*)\"")]
    private static partial Regex AttributePattern();

    /// <summary>Opens a file or downloads an address; gzip content is unpacked.</summary>
    internal static async Task<Stream> OpenAsync(Uri source, CancellationToken token)
    {
        Stream stream;
        if (source.IsFile) stream = File.OpenRead(source.LocalPath);
        else
        {
            using var response = await Http.GetAsync(source, token);
            response.EnsureSuccessStatusCode();
            stream = new MemoryStream(await response.Content.ReadAsByteArrayAsync(token));
        }
        // Checks the first two bytes for the gzip signature 1F 8B, then rewinds, which relies on
        // the file or memory stream being seekable.
        var head = new byte[2];
        var read = await stream.ReadAtLeastAsync(head, 2, false, token);
        stream.Position = 0;
        // The caller owns the returned stream; LoadAsync's StreamReader disposes it.
        return read == 2 && head[0] == 0x1f && head[1] == 0x8b ? new GZipStream(stream, CompressionMode.Decompress) : stream;
    }
}
