/*
 * Stores embedded artwork bytes as files named by their SHA-256 hash plus an extension picked from
 * the leading signature bytes, so identical pictures from many tracks share one cached file. Store
 * returns that path, or null for empty, oversized or unrecognised data.
 */
namespace EvvaDex.Core.Catalogue;

internal sealed class EmbeddedArtworkCache
{
    /// <summary>
    /// Caps accepted artwork at 20 MiB; larger pictures return null without touching disk.
    /// </summary>
    private const int MaximumArtworkBytes = 20 * 1024 * 1024;
    private readonly string _cacheFolder;

    public EmbeddedArtworkCache(string? cacheFolder = null)
    {
        _cacheFolder = Path.GetFullPath(cacheFolder ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "EvvaDex",
            "Artwork",
            "embedded"));
    }

    public string? Store(ReadOnlySpan<byte> artworkBytes)
    {
        if (artworkBytes.IsEmpty || artworkBytes.Length > MaximumArtworkBytes)
        {
            return null;
        }

        var extension = DetectImageExtension(artworkBytes);
        if (extension is null)
        {
            return null;
        }

        Directory.CreateDirectory(_cacheFolder);

        var hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(artworkBytes));
        var destinationPath = Path.Combine(_cacheFolder, hash + extension);
        // The same content always maps to the same name, so an existing file is reused without
        // rewriting.
        if (File.Exists(destinationPath))
        {
            return destinationPath;
        }

        // The unique dot-prefixed temporary name keeps concurrent writers apart, and the later
        // move makes the final file appear only once fully written.
        var temporaryPath = Path.Combine(_cacheFolder, $".{hash}-{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllBytes(temporaryPath, artworkBytes);
            try
            {
                // With overwrite false, a lost race fails rather than replacing; that failure is
                // swallowed only when the destination now exists, and any other IOException
                // escapes to the caller.
                File.Move(temporaryPath, destinationPath, overwrite: false);
            }
            catch (IOException) when (File.Exists(destinationPath))
            {
                // Another scan may have written the same content concurrently.
            }

            return destinationPath;
        }
        finally
        {
            // After a successful move the temporary file is gone, so this only cleans up after a
            // failed write or a lost race.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Checks run in order and the first match wins; anything else returns null so Store rejects
    /// it.
    /// </summary>
    private static string? DetectImageExtension(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
        {
            return ".jpg";
        }

        if (bytes.Length >= 8 && bytes[0] == 0x89 && bytes[1] == (byte)'P' && bytes[2] == (byte)'N' && bytes[3] == (byte)'G' && bytes[4] == 0x0D && bytes[5] == 0x0A && bytes[6] == 0x1A && bytes[7] == 0x0A)
        {
            return ".png";
        }

        if (bytes.Length >= 6 && bytes[0] == (byte)'G' && bytes[1] == (byte)'I' && bytes[2] == (byte)'F' && bytes[3] == (byte)'8' && (bytes[4] == (byte)'7' || bytes[4] == (byte)'9') && bytes[5] == (byte)'a')
        {
            return ".gif";
        }

        if (bytes.Length >= 2 && bytes[0] == (byte)'B' && bytes[1] == (byte)'M')
        {
            return ".bmp";
        }

        return null;
    }
}
