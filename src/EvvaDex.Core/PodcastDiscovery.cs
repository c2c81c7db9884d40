/*
 * A search hit: a show title and its feed address.
 */
namespace EvvaDex.Core;

public sealed record PodcastDiscovery(string Title, Uri FeedUrl);
