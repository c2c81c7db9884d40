using System;
using System.Collections.Generic;
using System.Linq;
using EvvaDex.Core.Catalogue;
using EvvaDex.Core.Media;
using EvvaDex.Core.Queue;

namespace EvvaDex.App;

/// <summary>One song in the Karaoke host’s searchable song panel.</summary>
/// <returns>An immutable display row backed by the supplied catalogue item.</returns>
public sealed record KaraokeSongRow(MediaItem Media, string Title, string Artist, string FileType);

/// <summary>A compact row in the visible Karaoke rotation, sing-next port, and “Up next” list.</summary>
/// <returns>An immutable display row whose ordinal is independent of the hidden master queue.</returns>
public sealed record KaraokeRotationRow(Guid Id, int Number, string Singer, string Title, string Artist, bool IsKaraoke)
{
    public string DisplayText => $"{Number}. {Singer}  ·  {Title} — {Artist}";
}

/// <summary>Host-local layout persisted with Karaoke mode while masters retain their normal geometry.</summary>
/// <returns>A record with independently adjustable column and row divisions.</returns>
public sealed record KaraokeHostLayoutSettings
{
    /// <summary>
    /// The three deck defaults sum to 1, as do the two library defaults; Normalize uses the same
    /// values as fallbacks.
    /// </summary>
    public double NowSingingRatio { get; init; } = 0.3630573248407643;

    public double SoundDeskRatio { get; init; } = 0.3184713375796178;

    public double LyricsPreviewRatio { get; init; } = 0.3184713375796178;

    public double SongLibraryRatio { get; init; } = 0.5726495726495727;

    public double RotationRatio { get; init; } = 0.4273504273504274;

    public double DeckRatio { get; init; } = 0.30;

    public KaraokeHostLayoutSettings Normalize()
    {
        var deckColumns = NormalizeWeights(
            [NowSingingRatio, SoundDeskRatio, LyricsPreviewRatio],
            [0.3630573248407643, 0.3184713375796178, 0.3184713375796178]);
        var libraryColumns = NormalizeWeights(
            [SongLibraryRatio, RotationRatio],
            [0.5726495726495727, 0.4273504273504274]);

        // DeckRatio stays within 0.15–0.80; a non-finite value resets to 0.30.
        return this with
        {
            NowSingingRatio = deckColumns[0],
            SoundDeskRatio = deckColumns[1],
            LyricsPreviewRatio = deckColumns[2],
            SongLibraryRatio = libraryColumns[0],
            RotationRatio = libraryColumns[1],
            DeckRatio = double.IsFinite(DeckRatio) ? Math.Clamp(DeckRatio, 0.15, 0.80) : 0.30
        };
    }

    /// <summary>
    /// Rescales the weights so they sum to 1, with each at least 1% of the largest before the final
    /// division. For [2, 1, 0], the 0 becomes its default 0.318, then [1, 0.5, 0.159], which sums
    /// to 1.659 and gives about [0.603, 0.301, 0.096].
    /// </summary>
    private static double[] NormalizeWeights(double[] values, double[] defaults)
    {
        // Mutates the array passed in; the callers pass fresh collection-expression arrays.
        for (var i = 0; i < values.Length; i++)
        {
            if (!double.IsFinite(values[i]) || values[i] <= 0)
            {
                values[i] = defaults[i];
            }
        }
        var largest = values.Max();
        for (var i = 0; i < values.Length; i++) values[i] = Math.Max(values[i] / largest, 0.01);
        var sum = values.Sum();
        for (var i = 0; i < values.Length; i++) values[i] /= sum;
        return values;
    }
}

/// <summary>
/// Pure projection from persisted queue/catalogue snapshots into the fixed-shape host presentation.
/// </summary>
public static class KaraokeHostCatalogue
{
    /// <param name="media">Imported, missing, or manually scanned media.</param>
    /// <returns>A presentation-only projection; file type never grants control capabilities.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="media" /> was <see langword="null" />.</exception>
    public static KaraokeSongRow CreateSong(MediaItem media)
    {
        ArgumentNullException.ThrowIfNull(media);
        // A blank title falls back to the file name, so "Artist - Title" file names still yield
        // both fields.
        var parsed = JukeboxBrowseText.Parse(FirstUseful(media.Title, System.IO.Path.GetFileNameWithoutExtension(media.FilePath)));
        return new KaraokeSongRow(
            media,
            FirstUseful(media.TaggedTitle, parsed.SongTitle, "Untitled song"),
            FirstUseful(media.Artist, parsed.Artist, "Unknown artist"),
            media.Format);
    }

    /// <summary>Applies AND search across metadata and common “Artist - Title” filename text.</summary>
    /// <param name="catalogue">Read-only canonical snapshot.</param>
    /// <param name="artistQuery">Blank means no artist filter.</param>
    /// <param name="titleQuery">Blank means no title filter.</param>
    /// <returns>A stable title/artist ordered view suitable for repeated refreshes.</returns>
    public static IReadOnlyList<KaraokeSongRow> Filter(IEnumerable<MediaItem> catalogue, string artistQuery, string titleQuery, bool hideMissing = true)
    {
        ArgumentNullException.ThrowIfNull(catalogue);
        // Only Karaoke-kind media is listed; missing files are hidden unless hideMissing is false.
        return catalogue
            .Where(media => media.Kind == MediaKind.Karaoke && (!hideMissing || media.IsAvailable))
            .Select(CreateSong)
            .Where(row => JukeboxBrowseText.MatchesSearch(artistQuery, row.Artist)
                          && JukeboxBrowseText.MatchesSearch(titleQuery, row.Title))
            .OrderBy(row => JukeboxBrowseText.Parse(row.Title).BrowseText, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(row => row.Artist, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(row => row.Media.FilePath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>Creates the sequential singer presentation without exposing durable queue order or IDs beyond the row key.</summary>
    /// <param name="queue">Ordered submissions; ordinals are rebuilt during rendering and are never persisted.</param>
    /// <returns>One row per master queue entry, in the same order.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="queue" /> was <see langword="null" />.</exception>
    public static IReadOnlyList<KaraokeRotationRow> QueueRows(IEnumerable<QueueEntry> queue)
    {
        ArgumentNullException.ThrowIfNull(queue);
        // Number is the 1-based position in the sequence given, recomputed on every call.
        return queue.Select((entry, index) =>
        {
            var song = CreateSong(entry.Media);
            var isKaraoke = entry.Media.Kind == MediaKind.Karaoke;
            var singer = SingerLabel(entry.Media, entry.SingerName);
            return new KaraokeRotationRow(entry.Id, index + 1, singer, song.Title, song.Artist, isKaraoke);
        }).ToArray();
    }

    /// <summary>True karaoke rows show a singer; all other imported media uses a restrained “Music” label.</summary>
    /// <param name="media">The queued media.</param>
    /// <param name="singerName">The durable optional karaoke roster association.</param>
    /// <returns>Trimmed presentation text, never empty.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="media" /> was <see langword="null" />.</exception>
    public static string SingerLabel(MediaItem media, string singerName)
    {
        ArgumentNullException.ThrowIfNull(media);
        // Non-karaoke media always shows "Music", whatever singer name is stored.
        if (media.Kind != MediaKind.Karaoke)
        {
            return "Music";
        }
        return FirstUseful(singerName, "No singer assigned");
    }

    private static string FirstUseful(params string?[] values)
    {
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim() ?? string.Empty;
    }
}
