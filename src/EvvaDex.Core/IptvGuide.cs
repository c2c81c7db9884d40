/*
 * Finds a channel's programmes by tvg id or, failing that, by tvg name and then by channel name
 * through the display-name map, and picks the current and next programme.
 */
namespace EvvaDex.Core;

/// <summary>An XMLTV guide: programmes by channel id, and channel ids by display name.</summary>
public sealed class IptvGuide(IReadOnlyDictionary<string, IReadOnlyList<IptvProgramme>> programmes, IReadOnlyDictionary<string, string> channelsByName)
{
	public IReadOnlyList<IptvProgramme> ForChannel(IptvChannel channel)
	{
		if (channel.TvgId is { } id && programmes.TryGetValue(id, out var items)) return items;
		foreach (var name in new[] { channel.TvgName, channel.Name })
			if (name is not null && channelsByName.TryGetValue(name, out var channelId) && programmes.TryGetValue(channelId, out items)) return items;
		return [];
	}

	public static (IptvProgramme? Current, IptvProgramme? Next) NowNext(IReadOnlyList<IptvProgramme> items, DateTimeOffset now)
	{
		var current = items.FirstOrDefault(p => p.Start <= now && now < p.End);
		// Next is the earliest start at or after the current programme's end, or after now when
		// nothing is on: with 10:00–11:00 and 11:00–12:00 at 10:30, next starts at 11:00.
		return (current, items.Where(p => p.Start >= (current?.End ?? now)).MinBy(p => p.Start));
	}
}
