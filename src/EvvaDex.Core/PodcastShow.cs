/*
 * A podcast show as stored: feed address, details, episodes and last refresh time.
 */
namespace EvvaDex.Core;

public sealed record PodcastShow(
	string Id,
	string Title,
	string Author,
	string Description,
	Uri FeedUrl,
	IReadOnlyList<PodcastEpisode> Episodes,
	DateTimeOffset Refreshed);
