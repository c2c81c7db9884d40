using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using BitmapCacheOption = System.Windows.Media.Imaging.BitmapCacheOption;
using BitmapCreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions;
using BitmapDecoder = System.Windows.Media.Imaging.BitmapDecoder;
using BitmapEncoder = System.Windows.Media.Imaging.BitmapEncoder;
using BitmapFrame = System.Windows.Media.Imaging.BitmapFrame;
using EvvaDex.Infrastructure.Storage;
using PngBitmapEncoder = System.Windows.Media.Imaging.PngBitmapEncoder;

namespace EvvaDex.App;

/// <summary>
/// Imports a user-supplied image into the app-data artwork cache.
///
/// The source bytes are fully decoded and re-encoded as a normal image before
/// the cached path is returned. This deliberately discards executable/container
/// trailers.
/// </summary>
public static class ManualArtworkImporter
{
    /// <summary>
    /// 20L * 1024 * 1024 = 20,971,520 bytes. It is a long so it compares directly with
    /// FileInfo.Length and keeps the checked int cast below in range.
    /// </summary>
    private const long MaximumEncodedBytes = 20L * 1024 * 1024;

    public static Task<string> ImportAsync(
        string sourcePath,
        CancellationToken cancellationToken = default)
        => Task.Run(() => Import(sourcePath, cancellationToken), cancellationToken);

    private static string Import(string sourcePath, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        var source = new FileInfo(sourcePath);
        if (!source.Exists || source.Length <= 0 || source.Length > MaximumEncodedBytes)
        {
            throw new InvalidDataException("Choose a JPEG or PNG image smaller than 20 MB.");
        }

        // Own and cache an immutable copy. A second reopen after hashing could be
        // swapped between those two calls; this intentionally uses one byte source.
        byte[] imageBytes;
        using (var sourceStream = new FileStream(
                   sourcePath,
                   FileMode.Open,
                   FileAccess.Read,
                   FileShare.Read | FileShare.Write | FileShare.Delete))
        {
            // The length comes from the opened stream, not the earlier FileInfo check. The checked
            // cast throws rather than wraps, and ReadExactly throws if the stream ends early.
            imageBytes = new byte[checked((int)sourceStream.Length)];
            sourceStream.ReadExactly(imageBytes);
        }

        cancellationToken.ThrowIfCancellationRequested();
        BitmapFrame image;
        using (var memory = new MemoryStream(imageBytes, writable: false))
        {
            // OnLoad decodes every pixel now, so the frame stays usable for encoding after the
            // MemoryStream is disposed.
            var decoder = BitmapDecoder.Create(
                memory,
                BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile,
                BitmapCacheOption.OnLoad);
            image = decoder.Frames.FirstOrDefault() ??
                throw new InvalidDataException("That file does not contain a readable image.");

            // Long math avoids int overflow: 50,000 x 50,000 is 2.5e9 pixels, over the 100,000,000
            // cap.
            if (image.PixelWidth <= 0 || image.PixelHeight <= 0 ||
                (long)image.PixelWidth * image.PixelHeight > 100_000_000)
            {
                throw new InvalidDataException("That image is too large to use safely.");
            }
        }

        // The name hashes the source bytes, not the PNG output. Identical source files share one
        // target and hit the early return.
        var sha256 = Convert.ToHexStringLower(SHA256.HashData(imageBytes));
        var folder = Path.Combine(AppDataPaths.ArtworkFolder, "manual");
        Directory.CreateDirectory(folder);
        var targetPath = Path.Combine(folder, sha256 + ".png");
        if (File.Exists(targetPath))
        {
            return targetPath;
        }

        // A fresh GUID per call keeps concurrent imports of the same content from sharing a temp
        // file. CreateNew fails instead of overwriting one.
        var temporaryPath = Path.Combine(folder, "." + sha256 + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(image);
                encoder.Save(stream);
            }

            // With overwrite false, a target created meanwhile makes Move throw an IOException,
            // which is handled below.
            File.Move(temporaryPath, targetPath, overwrite: false);
            return targetPath;
        }
        catch (IOException) when (File.Exists(targetPath))
        {
            // Another import won the race with identical content: treat it as a
            // cache hit rather than surfacing an unnecessary failure to the UI.
            return targetPath;
        }
        finally
        {
            // This runs on success too. After a completed Move the temp path no longer exists.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }
}
