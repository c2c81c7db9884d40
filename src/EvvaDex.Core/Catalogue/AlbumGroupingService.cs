/*
 * Groups the available audio items of a catalogue into albums and returns them sorted by
 * normalized artist, then title, then key. Each track is first given a folder family, which
 * collapses disc subfolders such as "CD1" and "CD2" into one parent. Tagged tracks are then keyed
 * by artist and album title. Untagged tracks either join the only tagged album in their folder or
 * fall back to per-folder or single-track groups. One assignment dictionary is filled by these two
 * steps in that order, and the grouping step then reads it to build each album's display title,
 * artist, year and artwork.
 */
using System.Globalization;
using EvvaDex.Core.Media;
using System.Text;
using System.Text.RegularExpressions;

namespace EvvaDex.Core.Catalogue;

public sealed partial class AlbumGroupingService
{
    private const string UnknownArtist = "Unknown Artist";
    private const string VariousArtists = "Various Artists";

    /// <summary>
    /// The unit separator control character joins the parts of every key, so the text inside a part
    /// is unlikely to be read as a boundary.
    /// </summary>
    private const char KeySeparator = '\u001F';

    /// <summary>
    /// Entries are compared against NormalizeKey output, which is uppercased with its whitespace
    /// collapsed, so "various  artists" matches but "V.A." does not, because punctuation is kept.
    /// </summary>
    private static readonly HashSet<string> CompilationArtistKeys = new(
    [
        "COMPILATION",
        "VA",
        "V A",
        "VARIOUS",
        "VARIOUS ARTIST",
        "VARIOUS ARTISTS"
    ], StringComparer.Ordinal);

    public AlbumGroupingResult Group(IEnumerable<MediaItem> catalogue)
    {
        ArgumentNullException.ThrowIfNull(catalogue);

        // The folder family is computed once per track here, and every later step reuses its Key,
        // DisplayTitle and InferredDiscNumber.
        var tracks = catalogue
            .Where(item => item.Kind == MediaKind.Audio && item.IsAvailable)
            .Select(item => new TrackDescriptor(item, GetFolderFamily(item.FilePath)))
            .ToArray();

        if (tracks.Length == 0)
        {
            return new AlbumGroupingResult(Array.Empty<AlbumGroup>());
        }

        // Tagged assignments must exist first, because attaching untagged tracks looks up the
        // album keys already present in each folder.
        var assignments = AssignTaggedTracks(tracks);
        AttachOrGroupUntaggedTracks(tracks, assignments);

        // Every key prefix (TAG, FOLDER, SINGLE) is only ever paired with one source, so the first
        // entry of a bucket gives the source for the whole group. The key is the last sort
        // criterion, which keeps the order stable when artist and title tie.
        var groups = assignments
            .GroupBy(pair => pair.Value.Key, StringComparer.Ordinal)
            .Select(bucket => CreateGroup(
                bucket.Key,
                bucket.First().Value.Source,
                bucket.Select(pair => pair.Key).ToArray()))
            .OrderBy(group => SortText(group.Artist), StringComparer.Ordinal)
            .ThenBy(group => SortText(group.Title), StringComparer.Ordinal)
            .ThenBy(group => group.Key, StringComparer.Ordinal)
            .ToArray();

        return new AlbumGroupingResult(groups);
    }

    private static Dictionary<TrackDescriptor, GroupAssignment> AssignTaggedTracks(
        IReadOnlyList<TrackDescriptor> tracks)
    {
        var taggedTracks = tracks
            .Where(track => HasText(track.Media.AlbumTitle))
            .ToArray();

        // For each location (album title plus folder family), this collects the distinct
        // normalized album artists, so a location with two of them can be treated as a
        // compilation.
        var albumArtistsByLocation = taggedTracks
            .Where(track => HasText(track.Media.AlbumArtist))
            .GroupBy(
                track => AlbumLocationKey(track),
                StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.Select(track => NormalizeKey(track.Media.AlbumArtist))
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(value => value, StringComparer.Ordinal)
                    .ToArray(),
                StringComparer.Ordinal);

        // Tagged tracks without an album artist are tallied separately by their own artist. Blank
        // artists are dropped so they do not count as a distinct value.
        var trackArtistsByLocation = taggedTracks
            .Where(track => !HasText(track.Media.AlbumArtist))
            .GroupBy(
                track => AlbumLocationKey(track),
                StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group.Select(track => NormalizeKey(track.Media.Artist))
                    .Where(HasText)
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(value => value, StringComparer.Ordinal)
                    .ToArray(),
                StringComparer.Ordinal);

        var assignments = new Dictionary<TrackDescriptor, GroupAssignment>();

        foreach (var track in taggedTracks)
        {
            var albumKey = NormalizeKey(DisplayAlbumTitle(track));
            var artistKey = NormalizeKey(track.Media.AlbumArtist);
            var locationKey = AlbumLocationKey(track);

            albumArtistsByLocation.TryGetValue(locationKey, out var knownArtists);
            // With several album artists at one location, every track there, including tracks
            // without an album artist, gets a folder-scoped compilation key. For example, album
            // "Hits" with album artists "A" and "B" yields TAG␟COMPILATION␟folder␟HITS for all its
            // tracks.
            if (knownArtists is { Length: > 1 })
            {
                artistKey = $"COMPILATION{KeySeparator}{track.Folder.Key}";
            }

            if (!HasText(artistKey))
            {
                // A single album artist known at the location is lent to the tracks there that
                // lack one, so they join the same group.
                if (knownArtists is { Length: 1 })
                {
                    artistKey = knownArtists[0];
                }
                else if (trackArtistsByLocation.TryGetValue(locationKey, out var artistsAtLocation) &&
                         artistsAtLocation.Length > 1)
                {
                    artistKey = $"COMPILATION{KeySeparator}{track.Folder.Key}";
                }
                else
                {
                    // This branch is reached when the location holds at most one distinct track
                    // artist, so the track's own artist decides the group.
                    artistKey = NormalizeKey(track.Media.Artist);
                }
            }

            if (!HasText(artistKey))
            {
                // Unknown-artist albums are scoped to the folder, so two untitled-artist albums
                // with the same title in different folders stay apart.
                artistKey = $"UNKNOWN{KeySeparator}{track.Folder.Key}";
            }

            // Apart from the compilation and unknown cases, the key carries no folder, so the same
            // artist and album in different folders merge into one group.
            var key = $"TAG{KeySeparator}{artistKey}{KeySeparator}{albumKey}";
            assignments.Add(
                track,
                new GroupAssignment(key, AlbumGroupSource.EmbeddedTags));
        }

        return assignments;
    }

    private static string AlbumLocationKey(TrackDescriptor track)
        => $"{NormalizeKey(DisplayAlbumTitle(track))}{KeySeparator}{track.Folder.Key}";

    private static void AttachOrGroupUntaggedTracks(
        IReadOnlyList<TrackDescriptor> tracks,
        Dictionary<TrackDescriptor, GroupAssignment> assignments)
    {
        // For each folder family, this lists the distinct album keys already assigned to its
        // tagged tracks.
        var albumKeysByFolderKey = assignments
            .GroupBy(pair => pair.Key.Folder.Key, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => group
                    .Select(pair => pair.Value.Key)
                    .Distinct(StringComparer.Ordinal)
                    .ToArray(),
                StringComparer.Ordinal);

        var untaggedTracks = tracks
            .Where(track => !assignments.ContainsKey(track))
            .ToArray();

        foreach (var track in untaggedTracks)
        {
            // An untagged track joins a tagged album only when its folder holds exactly one. With
            // two or more, it is left for the folder fallback below.
            if (albumKeysByFolderKey.TryGetValue(track.Folder.Key, out var albumKeysInFolder) &&
                albumKeysInFolder.Length == 1)
            {
                assignments.Add(
                    track,
                    new GroupAssignment(albumKeysInFolder[0], AlbumGroupSource.EmbeddedTags));
            }
        }

        var remainingTracks = untaggedTracks
            .Where(track => !assignments.ContainsKey(track))
            .ToArray();

        foreach (var folderBucket in remainingTracks.GroupBy(
                     track => track.Folder.Key,
                     StringComparer.Ordinal))
        {
            var bucketTracks = folderBucket.ToArray();

            // GroupBy never yields empty buckets, so a bucket holds either two or more tracks or
            // exactly the one read below.
            if (bucketTracks.Length >= 2)
            {
                var key = $"FOLDER{KeySeparator}{folderBucket.Key}";
                foreach (var track in bucketTracks)
                {
                    assignments.Add(
                        track,
                        new GroupAssignment(key, AlbumGroupSource.FolderFallback));
                }

                continue;
            }

            var singleTrack = bucketTracks[0];
            // A lone track is keyed by its normalized file path, so it forms its own single-track
            // group.
            var singleKey = $"SINGLE{KeySeparator}{NormalizePath(singleTrack.Media.FilePath)}";
            assignments.Add(
                singleTrack,
                new GroupAssignment(singleKey, AlbumGroupSource.SingleTrack));
        }
    }

    private static AlbumGroup CreateGroup(
        string key,
        AlbumGroupSource source,
        IReadOnlyList<TrackDescriptor> descriptors)
    {
        // Tracks are ordered by disc, then track number, then title, then path. Missing disc or
        // track numbers sort last through int.MaxValue.
        TrackDescriptor[] orderedTracks = descriptors
            .OrderBy(EffectiveDiscNumber)
            .ThenBy(track => PositiveOrLast(track.Media.TrackNumber))
            .ThenBy(track => SortText(DisplayTrackTitle(track.Media)), StringComparer.Ordinal)
            .ThenBy(track => NormalizePath(track.Media.FilePath), StringComparer.Ordinal)
            .ToArray();

        var artistValues = descriptors
            .Select(track => track.Media.AlbumArtist)
            .Where(HasText)
            .ToArray();

        var normalizedArtists = descriptors
            .Select(track => NormalizeKey(track.Media.Artist))
            .Where(HasText)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        var albumScopedArtists = artistValues
            .Select(NormalizeKey)
            .Distinct(StringComparer.Ordinal)
            .ToArray();

        var displayArtistSource = PickDisplayValue(artistValues);
        var normalizedAlbumArtist = NormalizeKey(displayArtistSource);
        var hasMultipleAlbumScopedArtists = albumScopedArtists.Length > 1;
        // The group is a compilation when it has more than one track artist, more than one album
        // artist, or a compilation-style album artist. For example, an album tagged "Band" with
        // one track by "Band feat. X" is flagged, yet its display artist stays "Band" below,
        // because an album artist is present.
        var isCompilation = normalizedArtists.Length > 1 ||
                            hasMultipleAlbumScopedArtists ||
                            CompilationArtistKeys.Contains(normalizedAlbumArtist);

        string displayTitle;
        string displayArtist;

        if (source == AlbumGroupSource.EmbeddedTags)
        {
            displayTitle = PickDisplayValue(descriptors.Select(DisplayAlbumTitle));
            // The display artist is chosen in this order: several album artists give Various
            // Artists; a single compilation-style album artist also gives Various Artists; any
            // other album artist is used as is; without an album artist, the compilation flag or
            // else the most common track artist decides.
            displayArtist = hasMultipleAlbumScopedArtists
                ? VariousArtists
                : HasText(displayArtistSource)
                    ? CompilationArtistKeys.Contains(normalizedAlbumArtist)
                        ? VariousArtists
                        : displayArtistSource
                    : isCompilation
                        ? VariousArtists
                        : PickDisplayValue(descriptors.Select(track => track.Media.Artist));
        }
        else if (source == AlbumGroupSource.FolderFallback)
        {
            // Folder-fallback groups take their title from the folder family name, such as "Hits"
            // for a "Hits/CD2" folder.
            displayTitle = PickDisplayValue(descriptors.Select(track => track.Folder.DisplayTitle));
            displayArtist = isCompilation
                ? VariousArtists
                : PickDisplayValue(descriptors.Select(track => track.Media.Artist));
        }
        else
        {
            displayTitle = DisplayTrackTitle(orderedTracks[0].Media);
            displayArtist = PickDisplayValue(new[] { orderedTracks[0].Media.Artist });
        }

        // If no title was found, the title of the first ordered track is used. Every group has at
        // least one track, so index zero exists.
        if (!HasText(displayTitle))
        {
            displayTitle = DisplayTrackTitle(orderedTracks[0].Media);
        }

        if (!HasText(displayArtist))
        {
            displayArtist = UnknownArtist;
        }

        // The artwork comes from the first track in disc and track order that has a non-blank
        // path.
        var artworkPath = orderedTracks
            .Select(track => track.Media.ArtworkPath?.Trim())
            .FirstOrDefault(HasText);

        // The most frequent positive year wins, and ties go to the earliest. For example, 2001,
        // 2001, 1999 gives 2001, while 1999, 2001 gives 1999. With no positive year,
        // FirstOrDefault gives null.
        var albumYear = descriptors
            .Select(track => track.Media.Year)
            .Where(value => value.HasValue && value.Value > 0)
            .GroupBy(value => value)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key)
            .Select(group => group.Key)
            .FirstOrDefault();

        return new AlbumGroup(
            Key: key,
            Title: displayTitle.Trim(),
            Artist: displayArtist.Trim(),
            Source: source,
            IsCompilation: isCompilation,
            Year: albumYear is > 0 ? albumYear : null,
            ArtworkPath: artworkPath,
            Tracks: orderedTracks.Select(track => track.Media).ToArray());
    }

    /// <summary>
    /// A tagged disc number wins. Otherwise the disc number inferred from the folder is used, and
    /// tracks with neither sort after all numbered discs.
    /// </summary>
    private static int EffectiveDiscNumber(TrackDescriptor track)
        => track.Media.DiscNumber is > 0
            ? track.Media.DiscNumber.Value
            : track.Folder.InferredDiscNumber ?? int.MaxValue;

    private static int PositiveOrLast(int? number)
        => number is > 0
            ? number.Value
            : int.MaxValue;

    /// <summary>
    /// The tagged title is preferred, and the item's plain Title is used only when the tag is
    /// blank.
    /// </summary>
    private static string DisplayTrackTitle(MediaItem item)
        => !HasText(item.TaggedTitle) ? item.Title.Trim() : item.TaggedTitle.Trim();

    /// <summary>
    /// A disc suffix is stripped only when the folder itself looked like a disc folder. This lets
    /// "Hits (Disc 1)" and "Hits (Disc 2)" share the album key "HITS". If stripping would leave
    /// nothing, the full title is kept.
    /// </summary>
    private static string DisplayAlbumTitle(TrackDescriptor track)
    {
        var title = track.Media.AlbumTitle?.Trim() ?? string.Empty;
        if (!track.Folder.InferredDiscNumber.HasValue)
        {
            return title;
        }

        var match = AlbumDiscSuffixPattern().Match(title);
        if (!match.Success)
        {
            return title;
        }

        var baseTitle = match.Groups["base"].Value
            .Trim('.', '-', '_', ' ', '(', ')', '[', ']', ':', '–', '—');
        return HasText(baseTitle) ? baseTitle : title;
    }

    /// <summary>
    /// Values are grouped by normalized form, and the largest group wins, with ties broken by
    /// ordinal order of the key. Within the winning group, case-insensitive order and then ordinal
    /// order pick the spelling. For example, "Abbey Road", "ABBEY ROAD", "abbey road" and "Help"
    /// give "ABBEY ROAD", since uppercase sorts first ordinally. Empty input gives an empty string.
    /// </summary>
    private static string PickDisplayValue(IEnumerable<string> values)
        => values
            .Where(HasText)
            .Select(value => value.Trim())
            .GroupBy(value => NormalizeKey(value), StringComparer.Ordinal)
            .OrderByDescending(group => group.Count())
            .ThenBy(group => group.Key, StringComparer.Ordinal)
            .Select(group => group
                .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                .ThenBy(value => value, StringComparer.Ordinal)
                .FirstOrDefault())
            .FirstOrDefault() ?? string.Empty;

    /// <summary>
    /// For "/music/Hits/CD2/01.flac", the disc folder has no base name, so the family is the parent
    /// "/MUSIC/HITS", titled "Hits", disc 2. For "/music/Hits CD2/", the key is the parent plus
    /// "HITS", so siblings "Hits CD1" and "Hits CD2" share it. Any other folder is its own family.
    /// </summary>
    private static FolderFamily GetFolderFamily(string filePath)
    {
        var directoryPath = Path.GetDirectoryName(filePath) ?? string.Empty;
        var directoryName = Path.GetFileName(Path.TrimEndingDirectorySeparator(directoryPath));
        var discMatch = DiscFolderPattern().Match(directoryName);

        if (!discMatch.Success || !int.TryParse(discMatch.Groups["disc"].Value, out var discNumber))
        {
            return new FolderFamily(
                NormalizePath(directoryPath),
                HasText(directoryName) ? directoryName : "Music",
                null);
        }

        var baseName = discMatch.Groups["base"].Value.Trim('.', '-', '_', ' ', '(', ')', '[', ']');
        var parentPath = Path.GetDirectoryName(directoryPath) ?? string.Empty;

        if (!HasText(baseName))
        {
            var parentName = Path.GetFileName(Path.TrimEndingDirectorySeparator(parentPath));
            return new FolderFamily(
                NormalizePath(parentPath),
                HasText(parentName) ? parentName : "Music",
                discNumber);
        }

        return new FolderFamily(
            $"{NormalizePath(parentPath)}{KeySeparator}{NormalizeKey(baseName)}",
            baseName,
            discNumber);
    }

    /// <summary>
    /// Paths are trimmed, have a trailing separator removed and alternate separators unified, and
    /// are uppercased invariantly, so case or separator differences do not split one folder into
    /// two.
    /// </summary>
    private static string NormalizePath(string path)
    {
        if (!HasText(path))
        {
            return string.Empty;
        }

        return Path.TrimEndingDirectorySeparator(path.Trim())
            .Replace(Path.AltDirectorySeparatorChar, Path.DirectorySeparatorChar)
            .ToUpperInvariant();
    }

    /// <summary>
    /// FormKC folds compatibility characters such as fullwidth letters. Runs of whitespace then
    /// collapse to one space, and letters are uppercased invariantly, so "  the   Beatles " becomes
    /// "THE BEATLES". Blank input gives an empty string.
    /// </summary>
    private static string NormalizeKey(string value)
    {
        if (!HasText(value))
        {
            return string.Empty;
        }

        var normalized = value.Normalize(NormalizationForm.FormKC).Trim();
        var builder = new StringBuilder(normalized.Length);
        var pendingSpace = false;

        foreach (var character in normalized)
        {
            if (char.IsWhiteSpace(character))
            {
                if (!pendingSpace)
                {
                    builder.Append(' ');
                }

                pendingSpace = true;
                continue;
            }

            builder.Append(char.ToUpper(character, CultureInfo.InvariantCulture));
            pendingSpace = false;
        }

        return builder.ToString();
    }

    private static string SortText(string value)
        => NormalizeKey(value);

    private static bool HasText(string? value)
        => !string.IsNullOrWhiteSpace(value);

    /// <summary>
    /// The pattern matches folder names that end in cd, disc or disk followed by one or two digits.
    /// An optional base name before the marker must be separated from it by whitespace, a dot, an
    /// underscore, a dash or an opening bracket.
    /// </summary>
    [GeneratedRegex(@"^(?:(?<base>.*?)[\s._\-\(\[]+)?(?:cd|disc|disk)[\s._-]*(?<disc>\d{1,2})[\s._\-\)\]]*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DiscFolderPattern();

    // Recognizes disc suffixes on album titles (e.g. "Almara i - CD2" -> "Almara i")
    [GeneratedRegex(@"^(?<base>.+?)[\s._\-–—:(\[]+(?:cd|disc|disk)[\s._-]*(?<disc>\d{1,2})[\s._\-–—:)\]]*$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex AlbumDiscSuffixPattern();

    /// <summary>
    /// TrackDescriptor is used as a dictionary key, so record value equality over Media and Folder
    /// decides whether two entries are the same track.
    /// </summary>
    private sealed record TrackDescriptor(MediaItem Media, FolderFamily Folder);

    /// <summary>
    /// InferredDiscNumber is null unless the track's own folder name matched the disc-folder
    /// pattern.
    /// </summary>
    private sealed record FolderFamily(
        string Key,
        string DisplayTitle,
        int? InferredDiscNumber);

    private sealed record GroupAssignment(
        string Key,
        AlbumGroupSource Source);
}
