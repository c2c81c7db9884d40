using System.Collections.Generic;
using System.Linq;

namespace EvvaDex.App;

using EvvaDex.Core.Media;

/// <summary>
/// Presentation-independent visibility rules for the main library catalogue.
/// Missing files are hidden unless explicitly requested. Mode and explicit
/// kind selection are applied after that so a hidden item still cannot
/// become visible through those controls.
/// </summary>
public static class StandardLibraryCatalogueFilter
{
    public static IReadOnlyList<MediaItem> Apply(
        IEnumerable<MediaItem> items,
        HostMode mode,
        bool showMissing,
        string? searchText,
        MediaKind? selectedKind)
    {
        ArgumentNullException.ThrowIfNull(items);

        // The transient checkbox controls whether missing files are shown.
        IEnumerable<MediaItem> visible = showMissing
            ? items
            : items.Where(item => item.IsAvailable);

        // Karaoke mode keeps only karaoke items and ignores selectedKind entirely.
        if (mode == HostMode.Karaoke)
        {
            visible = visible.Where(item => item.Kind == MediaKind.Karaoke);
        }
        else if (selectedKind is { } kind)
        {
            visible = visible.Where(item => item.Kind == kind);
        }

        var normalizedSearch = searchText?.Trim();

        // Null or whitespace-only search text applies no text filter; otherwise the trimmed text
        // must appear in the title or file name, ignoring case.
        if (!string.IsNullOrWhiteSpace(normalizedSearch))
        {
            visible = visible.Where(item =>
                item.Title.Contains(normalizedSearch, StringComparison.CurrentCultureIgnoreCase) ||
                item.FileName.Contains(normalizedSearch, StringComparison.CurrentCultureIgnoreCase));
        }

        // Materialize once so the deferred filters do not run again each time the result is
        // enumerated.
        return visible.ToArray();
    }
}
