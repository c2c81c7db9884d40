/*
 * Carries the tag values one reader produced for a file; Failed differs from Empty only in
 * ReadSucceeded being false, so callers can tell an unreadable file from an untagged one.
 */
namespace EvvaDex.Core.Catalogue;

public sealed record AudioMetadata(
    string? TaggedTitle = null,
    string? Artist = null,
    string? AlbumTitle = null,
    string? AlbumArtist = null,
    int? TrackNumber = null,
    int? DiscNumber = null,
    int? Year = null,
    string? ArtworkPath = null,
    bool ReadSucceeded = true)
{
    public static AudioMetadata Empty { get; } = new();

    public static AudioMetadata Failed { get; } = new(ReadSucceeded: false);

    public string? Genre { get; init; }
}
