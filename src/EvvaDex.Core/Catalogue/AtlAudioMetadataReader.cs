/*
 * Reads tags from one audio file through ATL.Track and turns them into an AudioMetadata, trimming
 * blank text to null and dropping non-positive numbers. Embedded pictures go to an
 * EmbeddedArtworkCache, and the cached file's path becomes ArtworkPath. Any exception while
 * reading the tags yields AudioMetadata.Failed instead of propagating.
 */
namespace EvvaDex.Core.Catalogue;

public sealed class AtlAudioMetadataReader : IAudioMetadataReader
{
    private readonly EmbeddedArtworkCache _artworkCache;

    public AtlAudioMetadataReader()
        : this(cacheFolder: null)
    {
    }

    /// <summary>
    /// A null cacheFolder makes the cache use its default folder under local application data.
    /// </summary>
    public AtlAudioMetadataReader(string? cacheFolder)
    {
        _artworkCache = new EmbeddedArtworkCache(cacheFolder);
    }

    public AudioMetadata Read(string audioFilePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(audioFilePath);

        try
        {
            var track = new ATL.Track(Path.GetFullPath(audioFilePath), loadFromStorage: true);
            // Artwork failures are absorbed inside this call, so a bad picture never turns a
            // readable tag into Failed.
            var artworkPath = FindAndCacheEmbeddedArtwork(track);

            return new AudioMetadata(
                TaggedTitle: NormalizeText(track.Title),
                Artist: NormalizeText(track.Artist),
                AlbumTitle: NormalizeText(track.Album),
                AlbumArtist: NormalizeText(track.AlbumArtist),
                TrackNumber: PositiveOrNull(track.TrackNumber),
                DiscNumber: PositiveOrNull(track.DiscNumber),
                Year: PositiveOrNull(track.Year),
                ArtworkPath: artworkPath,
                ReadSucceeded: true)
            {
                Genre = NormalizeText(track.Genre),
            };
        }
        catch
        {
            return AudioMetadata.Failed;
        }
    }

    private string? FindAndCacheEmbeddedArtwork(ATL.Track track)
    {
        try
        {
            // OrderBy is stable, so front covers come first and other pictures keep their tag
            // order; the first picture the cache accepts wins, and unsupported or oversized ones
            // fall through to the next.
            foreach (var picture in track.EmbeddedPictures.OrderBy(picture =>
                picture.PicType == ATL.PictureInfo.PIC_TYPE.Front ? 0 : 1))
            {
                var stored = _artworkCache.Store(picture.PictureData);
                if (stored is not null)
                {
                    return stored;
                }
            }
        }
        catch
        {
        }

        return null;
    }

    private static string? NormalizeText(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    private static int? PositiveOrNull(int? value)
        => value is > 0 ? value : null;
}
