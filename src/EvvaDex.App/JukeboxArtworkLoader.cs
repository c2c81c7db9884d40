/*
 * Loads artwork files into small frozen WPF bitmaps and hands them to cards, keeping an LRU cache
 * keyed by path without regard to case and validated by file length and last-write time. A load
 * first tries the cache, then waits on a per-path gate (one of 32 shared by hash), checks the
 * cache again, takes one of four global decode slots and decodes on a thread-pool thread. After
 * decoding it reads the file identity again and caches and publishes only if it is unchanged.
 * Cancellation leaves the card as it was.
 */
namespace EvvaDex.App;

public sealed class JukeboxArtworkLoader
{
    /// <summary>
    /// This 20 MiB cap on the encoded file is checked both when reading the identity and again
    /// before decoding.
    /// </summary>
    private const long MaximumEncodedBytes = 20L * 1024 * 1024;
    private const int MaximumCachedImages = 96;
    /// <summary>
    /// Paths are mapped onto these gates by hash, so two different paths can share a gate; that
    /// only makes them wait for each other.
    /// </summary>
    private const int PathDecodeGateCount = 32;

    /// <summary>
    /// At most four decodes run at once across all paths.
    /// </summary>
    private readonly SemaphoreSlim _decodeSlots = new(4, 4);
    private readonly SemaphoreSlim[] _pathDecodeGates = Enumerable.Range(0, PathDecodeGateCount)
        .Select(static _ => new SemaphoreSlim(1, 1))
        .ToArray();
    private readonly object _cacheLock = new();
    private readonly Dictionary<string, CacheEntry> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The first node is the least recently used path; this list is kept in step with _cache under
    /// _cacheLock.
    /// </summary>
    private readonly LinkedList<string> _leastRecentlyUsed = new();

    public async Task LoadAsync(
        IEnumerable<IJukeboxArtworkCard> cards,
        CancellationToken cancellationToken)
    {
        // Blank paths are skipped; the query is deferred, so WhenAll enumerates it and starts
        // every load at once, leaving throttling to the gates and decode slots.
        var loadTasks = cards
            .Where(card => !string.IsNullOrWhiteSpace(card.ArtworkPath))
            .Select(card => LoadCardAsync(card, cancellationToken));

        await Task.WhenAll(loadTasks);
    }

    public async Task<System.Windows.Media.Imaging.BitmapSource?> LoadAsync(
        string? artworkPath,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(artworkPath))
        {
            return null;
        }

        // A throwaway target lets the card pipeline serve a single path; the result stays null
        // when the file is missing, empty, too large, undecodable, changed during the decode, or
        // the request was cancelled.
        var target = new SingleArtworkTarget(artworkPath);
        await LoadCardAsync(target, cancellationToken);
        return target.ArtworkImage;
    }

    public void Release(IEnumerable<IJukeboxArtworkCard> cards)
    {
        foreach (var card in cards)
        {
            // Only the cards' references are cleared; cached bitmaps stay in the cache until
            // evicted or invalidated.
            card.SetArtwork(null);
        }
    }

    public void Invalidate(string? artworkPath)
    {
        if (string.IsNullOrWhiteSpace(artworkPath))
        {
            return;
        }

        lock (_cacheLock)
        {
            // Both structures are updated under the lock so the dictionary and the LRU list never
            // disagree.
            _cache.Remove(artworkPath);
            _leastRecentlyUsed.Remove(artworkPath);
        }
    }

    private async Task LoadCardAsync(
        IJukeboxArtworkCard card,
        CancellationToken cancellationToken)
    {
        var artworkPath = card.ArtworkPath;
        if (string.IsNullOrWhiteSpace(artworkPath) ||
            !TryGetFileIdentity(artworkPath, out var identity))
        {
            return;
        }

        // This fast path takes no gate, so cache hits never wait behind a decode in progress.
        if (TryGetCached(artworkPath, identity, out var cachedImage))
        {
            if (!cancellationToken.IsCancellationRequested)
            {
                card.SetArtwork(cachedImage);
            }

            return;
        }

        var pathGate = GetPathDecodeGate(artworkPath);
        var pathGateAcquired = false;
        SemaphoreSlim? decodeSlot = null;
        try
        {
            // If cancellation throws here, pathGateAcquired is still false and the finally block
            // does not release a gate this call never held.
            await pathGate.WaitAsync(cancellationToken);
            pathGateAcquired = true;

            // A previous request for this same path may have populated or
            // invalidated the cache while this request waited.
            if (!TryGetFileIdentity(artworkPath, out identity))
            {
                return;
            }

            if (TryGetCached(artworkPath, identity, out cachedImage))
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    card.SetArtwork(cachedImage);
                }

                return;
            }

            // The slot is taken only after the path gate, so callers queued for the same path do
            // not occupy decode slots while they wait.
            await _decodeSlots.WaitAsync(cancellationToken);
            decodeSlot = _decodeSlots;

            // The token only stops Task.Run from starting; a decode already running finishes,
            // which is why cancellation is checked again below.
            var decodedImage = await Task.Run(
                () => Decode(artworkPath),
                cancellationToken);

            if (decodedImage is null || cancellationToken.IsCancellationRequested)
            {
                return;
            }

            // Only cache and publish if the file has not changed while the
            // background decode was running.
            if (!TryGetFileIdentity(artworkPath, out var completedIdentity) ||
                completedIdentity != identity)
            {
                return;
            }

            // The identity stored is the one read before decoding, which equals completedIdentity
            // at this point.
            AddToCache(artworkPath, identity, decodedImage);
            card.SetArtwork(decodedImage);
        }
        catch (OperationCanceledException)
        {
            // The track or browsing set changed. Do not overwrite current UI
            // state with an obsolete artwork result.
        }
        finally
        {
            // decodeSlot is assigned only after WaitAsync succeeds, so a slot is released only
            // when it was actually acquired.
            decodeSlot?.Release();
            if (pathGateAcquired)
            {
                pathGate.Release();
            }
        }
    }

    private SemaphoreSlim GetPathDecodeGate(string path)
    {
        // Masking the sign bit keeps the hash non-negative, so the modulo yields an index from 0
        // to 31; the same comparer as the cache makes paths differing only in case share a gate.
        var hashCode = StringComparer.OrdinalIgnoreCase.GetHashCode(path) & int.MaxValue;
        return _pathDecodeGates[hashCode % _pathDecodeGates.Length];
    }

    private static bool TryGetFileIdentity(
        string path,
        out ArtworkFileIdentity identity)
    {
        try
        {
            var fileInfo = new FileInfo(path);
            // Refresh loads the file's attributes now, so Exists and Length describe the file at
            // the time of this call.
            fileInfo.Refresh();

            // Missing, empty or oversized files get no identity, so they are neither looked up in
            // the cache nor decoded.
            if (!fileInfo.Exists ||
                fileInfo.Length <= 0 ||
                fileInfo.Length > MaximumEncodedBytes)
            {
                identity = default;
                return false;
            }

            // A rewrite that changes either the length or the write time makes earlier cache
            // entries stale; one that keeps both is not detected.
            identity = new ArtworkFileIdentity(
                fileInfo.Length,
                fileInfo.LastWriteTimeUtc.Ticks);

            return true;
        }
        catch (Exception exception) when (
            exception is IOException or
            UnauthorizedAccessException or
            NotSupportedException or
            ArgumentException)
        {
            identity = default;
            return false;
        }
    }

    private static System.Windows.Media.Imaging.BitmapSource? Decode(string path)
    {
        try
        {
            var fileInfo = new FileInfo(path);
            if (!fileInfo.Exists ||
                fileInfo.Length <= 0 ||
                fileInfo.Length > MaximumEncodedBytes)
            {
                return null;
            }

            // Copy the encoded bytes before handing them to WPF. This releases
            // the file immediately, so MP3 and FLAC tags can be updated while
            // the obsolete image remains in memory.
            byte[] imageBytes;
            using (var fileStream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            {
                // The length comes from the open stream; if the file shrinks before reading
                // finishes, ReadExactly throws EndOfStreamException, an IOException, and the
                // decode returns null.
                imageBytes = new byte[checked((int)fileStream.Length)];
                fileStream.ReadExactly(imageBytes);
            }

            using var imageStream = new MemoryStream(imageBytes, writable: false);

            var bitmap = new System.Windows.Media.Imaging.BitmapImage();
            bitmap.BeginInit();
            // OnLoad decodes fully inside EndInit, so the MemoryStream can be disposed when this
            // method returns.
            bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            bitmap.CreateOptions =
                System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile;

            // The jukebox displays small cards. Decoding a bounded preview
            // avoids holding thousands of full-size album-art bitmaps in memory.
            bitmap.DecodePixelWidth = 320;
            bitmap.StreamSource = imageStream;
            bitmap.EndInit();

            // The product is taken in long to avoid int overflow; at width 320 the pixel limit is
            // exceeded only when the height passes 312,500.
            if (bitmap.PixelWidth <= 0 ||
                bitmap.PixelHeight <= 0 ||
                (long)bitmap.PixelWidth * bitmap.PixelHeight > 100_000_000)
            {
                return null;
            }

            // Freezing lets the bitmap, created on a thread-pool thread, be used from the UI
            // thread.
            bitmap.Freeze();
            return bitmap;
        }
        catch (Exception exception) when (
            exception is IOException or
            FileFormatException or
            UnauthorizedAccessException or
            NotSupportedException or
            ArgumentException or
            InvalidOperationException)
        {
            return null;
        }
    }

    private bool TryGetCached(
        string path,
        ArtworkFileIdentity identity,
        out System.Windows.Media.Imaging.BitmapSource? artwork)
    {
        lock (_cacheLock)
        {
            if (!_cache.TryGetValue(path, out var entry))
            {
                artwork = null;
                return false;
            }

            // A mismatched identity means the file changed since caching, so the entry is dropped
            // and the caller decodes again.
            if (entry.Identity != identity)
            {
                _cache.Remove(path);
                _leastRecentlyUsed.Remove(path);
                artwork = null;
                return false;
            }

            artwork = entry.Artwork;
            // Moving the path to the end marks it most recently used.
            _leastRecentlyUsed.Remove(path);
            _leastRecentlyUsed.AddLast(path);
            return true;
        }
    }

    private void AddToCache(
        string path,
        ArtworkFileIdentity identity,
        System.Windows.Media.Imaging.BitmapSource artwork)
    {
        lock (_cacheLock)
        {
            _cache[path] = new CacheEntry(identity, artwork);
            // Removing before adding keeps each path in the list once, even when an existing entry
            // is overwritten.
            _leastRecentlyUsed.Remove(path);
            _leastRecentlyUsed.AddLast(path);

            // For example, the 97th distinct path evicts the first node; the new path sits at the
            // end, so it is evicted last.
            while (_cache.Count > MaximumCachedImages &&
                _leastRecentlyUsed.First is { } oldest)
            {
                var evictedPath = oldest.Value;
                _leastRecentlyUsed.RemoveFirst();
                _cache.Remove(evictedPath);
            }
        }
    }

    /// <summary>
    /// Record struct equality compares both fields, which is what the identity checks above rely
    /// on.
    /// </summary>
    private readonly record struct ArtworkFileIdentity(
        long Length,
        long LastWriteTimeUtcTicks);

    private sealed record CacheEntry(
        ArtworkFileIdentity Identity,
        System.Windows.Media.Imaging.BitmapSource Artwork);

    /// <summary>
    /// Receives the result of a single load so the path-based LoadAsync can reuse LoadCardAsync.
    /// </summary>
    private sealed class SingleArtworkTarget : IJukeboxArtworkCard
    {
        public SingleArtworkTarget(string artworkPath) => ArtworkPath = artworkPath;

        public string ArtworkPath { get; }

        public System.Windows.Media.Imaging.BitmapSource? ArtworkImage { get; private set; }

        public void SetArtwork(System.Windows.Media.Imaging.BitmapSource? artwork) =>
            ArtworkImage = artwork;
    }
}
