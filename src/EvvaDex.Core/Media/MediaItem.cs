/*
 * An immutable record of one library file: its path, kind, optional companion file and
 * availability, plus optional tag fields set through init.
 */
namespace EvvaDex.Core.Media;

public sealed record MediaItem(
    string Title,
    string FilePath,
    MediaKind Kind,
    string? CompanionFilePath = null,
    bool IsAvailable = true)
{
    public string FileName => Path.GetFileName(FilePath);

    /// <summary>
    /// GetDirectoryName gives null for a root path, which becomes an empty string here.
    /// </summary>
    public string FolderPath => Path.GetDirectoryName(FilePath) ?? string.Empty;

    public string? TaggedTitle { get; init; }

    public string? Artist { get; init; }

    public string? AlbumTitle { get; init; }

    public string? AlbumArtist { get; init; }

    public string? Genre { get; init; }

    public int? TrackNumber { get; init; }

    public int? DiscNumber { get; init; }

    public int? Year { get; init; }

    public string? ArtworkPath { get; init; }

    /// <summary>
    /// Defaults to true, so items built without reading tags count as read.
    /// </summary>
    public bool MetadataReadSucceeded { get; init; } = true;

    /// <summary>
    /// Example: song.flac gives FLAC, a path without an extension gives an empty string, and every
    /// Karaoke item gives MP3+G.
    /// </summary>
    public string Format => Kind == MediaKind.Karaoke
        ? "MP3+G"
        : Path.GetExtension(FilePath).TrimStart('.').ToUpperInvariant();

    public bool HasCompanionFile => !string.IsNullOrWhiteSpace(CompanionFilePath);
}
