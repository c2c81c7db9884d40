/*
 * Three named options recording where an album grouping came from.
 */
namespace EvvaDex.Core.Catalogue;

public enum AlbumGroupSource
{
	EmbeddedTags,
	FolderFallback,
	SingleTrack
}
