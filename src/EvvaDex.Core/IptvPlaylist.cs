/*
 * A channel list, with an optional guide address and a count of skipped entries.
 */
namespace EvvaDex.Core;

public sealed record IptvPlaylist(IReadOnlyList<IptvChannel> Channels)
{
	public Uri? GuideSource { get; init; }

	public int SkippedEntries { get; init; }
}
