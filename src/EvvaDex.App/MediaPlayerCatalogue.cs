using EvvaDex.Core.Catalogue;
using EvvaDex.Core.Media;

namespace EvvaDex.App;

/// <summary>
/// Filters and orders the catalogue available to the desktop media player. A pure function keeps
/// this projection independent of filesystems, databases and WPF so it is deterministic in tests.
/// </summary>
public static class MediaPlayerCatalogue
{
    /// <summary>
    /// Returns playable catalogue entries after applying the player filters.
    /// </summary>
    /// <param name="catalogue">The full catalogue.</param>
    /// <param name="search">Query across title, artist, album and file name.</param>
    /// <param name="kind">Optional media kind. Unknown values are treated as no filter.</param>
    /// <param name="sort">Optional order: artist or title; defaults to title.</param>
    /// <param name="showMissing">When false, unavailable files are hidden.</param>
    /// <returns>A stable, materialised catalogue projection.</returns>
    public static IReadOnlyList<MediaItem> Filter(
        IEnumerable<MediaItem> catalogue,
        string? search = null,
        string? kind = null,
        string? sort = null,
        bool showMissing = false)
    {
        ArgumentNullException.ThrowIfNull(catalogue);

        var selectedKind = kind?.Trim().ToLowerInvariant();
        var order = sort?.Trim().ToLowerInvariant();

        // Only audio and video are ever returned, whatever the kind filter says. A kind value
        // other than "music" or "video" after trimming and lowercasing, such as "all", keeps both.
        var matches = catalogue
            .Where(media => media.Kind is MediaKind.Audio or MediaKind.Video)
            .Where(media => showMissing || media.IsAvailable)
            .Where(media => selectedKind switch
            {
                "music" => media.Kind == MediaKind.Audio,
                "video" => media.Kind == MediaKind.Video,
                _ => true
            })
            .Select(media => (media, details: Describe(media)))
            .Where(item => JukeboxBrowseText.MatchesSearch(search, item.details.Title, item.details.Artist, item.details.Album, item.media.FileName));

        // Any sort value other than "artist" after trimming and lowercasing orders by title.
        var ordered = order == "artist"
            ? matches
                .OrderBy(item => item.details.Artist, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(item => item.details.Title, StringComparer.CurrentCultureIgnoreCase)
            : matches
                .OrderBy(item => item.details.Title, StringComparer.CurrentCultureIgnoreCase);

        // Ties on the display keys are broken by file path. The case-insensitive pass comes first,
        // then the ordinal one, so paths differing only by case still get a fixed order and the
        // result is deterministic.
        return ordered
            .ThenBy(item => item.media.FilePath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(item => item.media.FilePath, StringComparer.Ordinal)
            .Select(item => item.media)
            .ToArray();
    }

    internal static (string Title, string Artist, string Album) Describe(MediaItem media)
    {
        // The title falls back from Title to the file name without extension, then to "Untitled".
        // Only audio has that fallback parsed for song title and artist, which are used only when
        // the tags are blank. A blank artist or album becomes an empty string.
        var fallback = FirstUseful(media.Title, Path.GetFileNameWithoutExtension(media.FilePath), "Untitled");
        var parsed = media.Kind == MediaKind.Audio ? JukeboxBrowseText.Parse(fallback) : null;
        return (
            FirstUseful(media.TaggedTitle, parsed?.SongTitle, fallback),
            FirstUseful(media.Artist, parsed?.Artist),
            FirstUseful(media.AlbumTitle));
    }

    /// <summary>
    /// Returns the first value that is not null, empty or whitespace, trimmed. Returns an empty
    /// string when none qualifies.
    /// </summary>
    private static string FirstUseful(params string?[] values)
        => values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
}
