/*
 * Streams an XMLTV document and builds an IptvGuide. Each channel element maps its display names
 * to its id, and each programme element with readable start and stop times is filed under its
 * channel id. Only those two elements are materialised; all other nodes are stepped over.
 */
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using EvvaDex.Core;

namespace EvvaDex.Infrastructure;

/// <summary>Loads an XMLTV guide from a file or an http(s) address; gzip is accepted.</summary>
public sealed class IptvGuideLoader
{
    public async Task<IptvGuide> LoadAsync(Uri source, CancellationToken token)
    {
        await using var stream = await IptvSourceLoader.OpenAsync(source, token);
        var programmes = new Dictionary<string, List<IptvProgramme>>(StringComparer.OrdinalIgnoreCase);
        var names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, Async = true });
        await reader.MoveToContentAsync();
        while (!reader.EOF)
        {
            token.ThrowIfCancellationRequested();
            // Stepping over an element moves into its children, so channels and programmes inside
            // the root element are still reached.
            if (reader.NodeType != XmlNodeType.Element || reader.Name is not ("channel" or "programme")) { await reader.ReadAsync(); continue; }
            // Reading the element advances the reader past it, so this path needs no ReadAsync of
            // its own.
            var element = (XElement)await XNode.ReadFromAsync(reader, token);
            var id = (string?)element.Attribute(element.Name == "channel" ? "id" : "channel");
            if (string.IsNullOrEmpty(id)) continue;
            // The first channel to claim a display name keeps it; names are trimmed and matched
            // without regard to case.
            if (element.Name == "channel")
                foreach (var name in element.Elements("display-name")) names.TryAdd(name.Value.Trim(), id);
            else if (Time((string?)element.Attribute("start")) is { } start && Time((string?)element.Attribute("stop")) is { } end)
            {
                if (!programmes.TryGetValue(id, out var list)) programmes[id] = list = [];
                list.Add(new IptvProgramme((string?)element.Element("title") ?? "", start, end,
                    (string?)element.Element("category") ?? "", (string?)element.Element("desc") ?? ""));
            }
        }
        // Each channel's programmes are sorted by start, so NowNext picks the earliest-starting
        // programme that covers now.
        return new IptvGuide(programmes.ToDictionary(p => p.Key, p => (IReadOnlyList<IptvProgramme>)p.Value.OrderBy(i => i.Start).ToArray(), StringComparer.OrdinalIgnoreCase), names);
    }

    // XMLTV times: "20240101120000 +0000"; without an offset the time is UTC.
    private static DateTimeOffset? Time(string? value)
    {
        if (value is null || value.Length < 14 || !DateTime.TryParseExact(value[..14], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time)) return null;
        var zone = value[14..].Trim();
        // A five-character zone gives the offset: +0545 is 545, so 5 h 45 min, and -0500 gives
        // minus 5 h; anything else counts as UTC.
        var offset = zone.Length == 5 && int.TryParse(zone[1..], out var hhmm) ? new TimeSpan(hhmm / 100, hhmm % 100, 0) * (zone[0] == '-' ? -1 : 1) : TimeSpan.Zero;
        // The parsed time has no kind, so any offset can be attached.
        return new DateTimeOffset(time, offset);
    }
}
