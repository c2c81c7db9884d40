/*
 * Wraps the list of album groups that a grouping returns.
 */
namespace EvvaDex.Core.Catalogue;

public sealed record AlbumGroupingResult(IReadOnlyList<AlbumGroup> Groups);
