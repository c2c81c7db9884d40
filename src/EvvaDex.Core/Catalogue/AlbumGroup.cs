/*
 * An album built from media items, with its labels, source, year, artwork and tracks; TrackCount
 * counts Tracks.
 */
using EvvaDex.Core.Media;

namespace EvvaDex.Core.Catalogue;

public sealed record AlbumGroup(
    string Key,
    string Title,
    string Artist,
    AlbumGroupSource Source,
    bool IsCompilation,
    int? Year,
    string? ArtworkPath,
    IReadOnlyList<MediaItem> Tracks)
{
    public int TrackCount => Tracks.Count;
}
