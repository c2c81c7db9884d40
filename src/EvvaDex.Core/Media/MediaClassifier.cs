/*
 * Maps a path's extension, ignoring case, to audio or video, and returns false for any other
 * extension or for none.
 */
namespace EvvaDex.Core.Media;

public static class MediaClassifier
{
    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".aac", ".aiff", ".flac", ".m4a", ".mp3", ".ogg", ".opus", ".wav", ".wma",
    };

    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".avi", ".m4v", ".mkv", ".mov", ".mp4", ".mpeg", ".mpg", ".webm", ".wmv",
    };

    public static bool TryClassify(string filePath, out MediaKind kind)
    {
        // Null, empty or whitespace paths throw instead of returning false.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        var extension = Path.GetExtension(filePath);

        if (AudioExtensions.Contains(extension))
        {
            kind = MediaKind.Audio;
            return true;
        }

        if (VideoExtensions.Contains(extension))
        {
            kind = MediaKind.Video;
            return true;
        }

        // On false, kind is still set to Audio, so callers must go by the return value; Karaoke is
        // never produced here.
        kind = MediaKind.Audio;
        return false;
    }
}
