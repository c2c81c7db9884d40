/*
 * Walks a folder tree and builds a sorted list of media items. A first pass pairs each .cdg file
 * with an .mp3 of the same path and makes karaoke items; a second pass classifies every other
 * file, skipping .cdg files and paired audio. Audio items get tag metadata from the injected
 * reader and artwork from embedded pictures, a same-named image, or the folder's preferred cover
 * image, in that order. The file list, a case-insensitive set of it and the folder artwork lookup
 * are built once per scan and shared by both passes.
 */
using EvvaDex.Core.Media;

namespace EvvaDex.Core.Catalogue;

public sealed class FileSystemMediaCatalogueScanner : IMediaCatalogueScanner
{
    /// <summary>
    /// Order matters: it ranks extensions when choosing folder artwork and sets which sibling image
    /// is tried first.
    /// </summary>
    private static readonly string[] ArtworkExtensions =
    [
        ".jpg", ".jpeg", ".png", ".gif", ".bmp"
    ];

    /// <summary>
    /// Only images with one of these base names count as folder artwork, and earlier names win.
    /// </summary>
    private static readonly string[] FolderArtworkNames =
    [
        "cover", "folder", "front", "album", "artwork"
    ];

    /// <summary>
    /// System files and reparse points are skipped, so linked folders are not followed;
    /// inaccessible entries are ignored rather than throwing.
    /// </summary>
    private static readonly EnumerationOptions SafeEnumerationOptions = new()
    {
        RecurseSubdirectories = true,
        IgnoreInaccessible = true,
        ReturnSpecialDirectories = false,
        AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint,
    };

    private readonly IAudioMetadataReader _metadataReader;

    public FileSystemMediaCatalogueScanner()
        : this(new AtlAudioMetadataReader())
    {
    }

    public FileSystemMediaCatalogueScanner(IAudioMetadataReader metadataReader)
    {
        _metadataReader = metadataReader ?? throw new ArgumentNullException(nameof(metadataReader));
    }

    public IReadOnlyList<MediaItem> Scan(string rootFolder)
        => Scan(rootFolder, CancellationToken.None);

    public IReadOnlyList<MediaItem> Scan(string rootFolder, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootFolder);
        cancellationToken.ThrowIfCancellationRequested();

        var normalizedRoot = Path.GetFullPath(rootFolder);
        if (!Directory.Exists(normalizedRoot))
        {
            throw new DirectoryNotFoundException($"The media folder does not exist: {normalizedRoot}");
        }

        var files = Directory
            .EnumerateFiles(normalizedRoot, "*", SafeEnumerationOptions)
            .Select(path =>
            {
                // Runs lazily as ToArray pulls each path, so cancellation is also checked during
                // enumeration.
                cancellationToken.ThrowIfCancellationRequested();
                return Path.GetFullPath(path);
            })
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // TryGetValue on this set returns the path as stored, so a lookup for Song.mp3 yields the
        // actual spelling such as song.MP3.
        var knownFiles = files.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var folderArtwork = BuildFolderArtworkLookup(files);
        var pairedAudioFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var items = new List<MediaItem>();

        foreach (var cdgFile in files.Where(IsCdgFile))
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Only an .mp3 companion is paired; a .cdg with no matching .mp3 produces no item at
            // all.
            var companionAudioFile = Path.ChangeExtension(cdgFile, ".mp3");
            if (!knownFiles.TryGetValue(companionAudioFile, out var audioFile))
            {
                continue;
            }

            // Recorded so the second pass does not list the same audio again as a plain audio
            // item.
            pairedAudioFiles.Add(audioFile);
            items.Add(new MediaItem(
                Title: TitleFromPath(audioFile),
                FilePath: audioFile,
                Kind: MediaKind.Karaoke,
                CompanionFilePath: cdgFile));
        }

        foreach (var file in files)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (pairedAudioFiles.Contains(file) || IsCdgFile(file))
            {
                continue;
            }

            // Files MediaClassifier does not recognise are left out of the catalogue.
            if (!MediaClassifier.TryClassify(file, out var kind))
            {
                continue;
            }

            items.Add(kind == MediaKind.Audio
                ? CreateAudioItem(file, knownFiles, folderArtwork)
                : new MediaItem(TitleFromPath(file), file, kind));
        }

        cancellationToken.ThrowIfCancellationRequested();

        // Titles compare with the current culture for display order; ties break on path so the
        // result is the same from run to run.
        return items
            .OrderBy(item => item.Title, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.FilePath, StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static bool IsCdgFile(string path)
        => string.Equals(Path.GetExtension(path), ".cdg", StringComparison.OrdinalIgnoreCase);

    private MediaItem CreateAudioItem(
        string filePath,
        HashSet<string> knownFiles,
        IReadOnlyDictionary<string, string> folderArtwork)
    {
        var metadata = ReadMetadataSafely(filePath);
        // Embedded artwork takes precedence; local images are searched only when the reader
        // returned no ArtworkPath.
        var artworkPath = metadata.ArtworkPath ?? FindLocalArtwork(filePath, knownFiles, folderArtwork);

        // The reader is injected, so its values are trimmed and filtered again here rather than
        // trusted as already normalized; Title always comes from the file name, not the tags.
        return new MediaItem(
            Title: TitleFromPath(filePath),
            FilePath: filePath,
            Kind: MediaKind.Audio)
        {
            TaggedTitle = NormalizeText(metadata.TaggedTitle),
            Artist = NormalizeText(metadata.Artist),
            AlbumTitle = NormalizeText(metadata.AlbumTitle),
            AlbumArtist = NormalizeText(metadata.AlbumArtist),
            Genre = NormalizeText(metadata.Genre),
            TrackNumber = PositiveOrNull(metadata.TrackNumber),
            DiscNumber = PositiveOrNull(metadata.DiscNumber),
            Year = PositiveOrNull(metadata.Year),
            ArtworkPath = NormalizePath(artworkPath),
            MetadataReadSucceeded = metadata.ReadSucceeded,
        };
    }

    /// <summary>
    /// Turns both an exception and a null result into AudioMetadata.Failed, so one unreadable file
    /// cannot abort the scan.
    /// </summary>
    private AudioMetadata ReadMetadataSafely(string filePath)
    {
        try
        {
            return _metadataReader.Read(filePath) ?? AudioMetadata.Failed;
        }
        catch
        {
            return AudioMetadata.Failed;
        }
    }

    private static string? FindLocalArtwork(
        string audioFilePath,
        HashSet<string> knownFiles,
        IReadOnlyDictionary<string, string> folderArtwork)
    {
        foreach (var extension in ArtworkExtensions)
        {
            // A sibling shares the audio file's path and base name, for example Track.mp3 finds
            // Track.jpg before Track.png.
            var siblingCandidate = Path.ChangeExtension(audioFilePath, extension);
            if (knownFiles.TryGetValue(siblingCandidate, out var siblingArtwork))
            {
                return siblingArtwork;
            }
        }

        // Uses the same directory key as BuildFolderArtworkLookup so the lookup matches.
        var directoryPath = Path.GetDirectoryName(audioFilePath) ?? string.Empty;
        return folderArtwork.TryGetValue(directoryPath, out var artworkPath) ? artworkPath : null;
    }

    /// <summary>
    /// Picks at most one cover per directory: with cover.png and folder.jpg, name rank 0 beats 1;
    /// with cover.jpg and cover.png, extension rank decides; a final path sort breaks ties. Folders
    /// whose images have no listed name get no entry.
    /// </summary>
    private static IReadOnlyDictionary<string, string> BuildFolderArtworkLookup(IEnumerable<string> files)
    {
        var lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var candidates = files
            .Where(IsSupportedArtworkFile)
            .GroupBy(path => Path.GetDirectoryName(path) ?? string.Empty, StringComparer.OrdinalIgnoreCase);

        foreach (var group in candidates)
        {
            var preferred = group
                .Select(path => new
                {
                    Path = path,
                    NameRank = Array.FindIndex(
                        FolderArtworkNames,
                        name => string.Equals(
                            Path.GetFileNameWithoutExtension(path),
                            name,
                            StringComparison.OrdinalIgnoreCase)),
                    ExtensionRank = Array.FindIndex(
                        ArtworkExtensions,
                        extension => string.Equals(
                            Path.GetExtension(path),
                            extension,
                            StringComparison.OrdinalIgnoreCase)),
                })
                .Where(candidate => candidate.NameRank >= 0)
                .OrderBy(candidate => candidate.NameRank)
                .ThenBy(candidate => candidate.ExtensionRank)
                .ThenBy(candidate => candidate.Path, StringComparer.OrdinalIgnoreCase)
                .Select(candidate => candidate.Path)
                .FirstOrDefault();

            if (preferred is not null)
            {
                lookup[group.Key] = preferred;
            }
        }

        return lookup;
    }

    private static bool IsSupportedArtworkFile(string path)
        => ArtworkExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    private static string? NormalizeText(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// Relative paths resolve against the current directory.
    /// </summary>
    private static string? NormalizePath(string? path)
        => string.IsNullOrWhiteSpace(path) ? null : Path.GetFullPath(path);

    private static int? PositiveOrNull(int? value)
        => value is > 0 ? value : null;

    private static string TitleFromPath(string path)
        => Path.GetFileNameWithoutExtension(path);
}
