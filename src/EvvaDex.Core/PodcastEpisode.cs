namespace EvvaDex.Core;

/// <param name="Id">64 lowercase hex characters, stable across feed refreshes: downloads and progress are keyed by it.</param>
public sealed record PodcastEpisode(
	string Id,
	string Title,
	string ShowTitle,
	string Description,
	Uri? Artwork,
	PodcastMediaKind Kind,
	Uri MediaUrl,
	string MimeType,
	long? Length);
