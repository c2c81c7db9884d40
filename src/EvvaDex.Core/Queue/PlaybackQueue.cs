/*
 * Holds the ordered list of queued requests and changes it through add, take, move, remove and
 * replace calls, most of which raise Changed afterwards. Each entry is an immutable record with
 * its own Guid and a UTC request time. SingerRotationPlanner reorders entries round-robin by
 * singer, and the queue applies that order when a caller asks for rotation. TakeNext removes the
 * front entry, or a random one when shuffling, and can put it back at the end for repeat.
 */
namespace EvvaDex.Core.Queue;

public sealed class PlaybackQueue
{
    /// <summary>
    /// List order is play order; index 0 is taken next unless shuffling.
    /// </summary>
    private readonly List<QueueEntry> _items = [];

    public event EventHandler? Changed;

    public IReadOnlyList<QueueEntry> Items => _items;

    public QueueEntry Add(Media.MediaItem media, string? singerName = null, bool useSingerRotation = false)
    {
        ArgumentNullException.ThrowIfNull(media);
        // A blank singer name becomes null and any other name is trimmed; RequestedAt later drives
        // rotation order.
        var entry = new QueueEntry(Guid.NewGuid(), media, string.IsNullOrWhiteSpace(singerName) ? null : singerName.Trim(), DateTimeOffset.UtcNow);
        _items.Add(entry);
        if (useSingerRotation)
        {
            // Rotation reorders the whole queue, including entries added earlier.
            ApplySingerRotation();
        }
        OnChanged();
        return entry;
    }

    public IReadOnlyList<QueueEntry> AddRange(
        IEnumerable<Media.MediaItem> mediaItems,
        string? singerName = null,
        bool useSingerRotation = false)
    {
        ArgumentNullException.ThrowIfNull(mediaItems);

        var normalizedSingerName = string.IsNullOrWhiteSpace(singerName) ? null : singerName.Trim();
        var addedEntries = new List<QueueEntry>();

        foreach (var media in mediaItems)
        {
            ArgumentNullException.ThrowIfNull(media);
            var entry = new QueueEntry(
                Guid.NewGuid(),
                media,
                normalizedSingerName,
                DateTimeOffset.UtcNow);
            _items.Add(entry);
            addedEntries.Add(entry);
        }

        // Empty input adds nothing, skips rotation and raises no Changed.
        if (addedEntries.Count == 0)
        {
            return addedEntries;
        }

        if (useSingerRotation)
        {
            ApplySingerRotation();
        }

        OnChanged();
        return addedEntries;
    }

    public IReadOnlyList<QueueEntry> AppendCopies(IEnumerable<QueueEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        // ToArray builds every copy before the list is touched, so a null element throws with
        // nothing appended; copies get new ids and times and are never rotated.
        var copies = entries
            .Select(entry =>
            {
                ArgumentNullException.ThrowIfNull(entry);

                return new QueueEntry(
                    Guid.NewGuid(),
                    entry.Media,
                    entry.SingerName,
                    DateTimeOffset.UtcNow);
            })
            .ToArray();

        if (copies.Length == 0)
        {
            return copies;
        }

        _items.AddRange(copies);
        OnChanged();
        return copies;
    }

    /// <summary>
    /// Unlike Replace, raises no Changed and does not check elements for null.
    /// </summary>
    public void Restore(IEnumerable<QueueEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        _items.Clear();
        _items.AddRange(entries);
    }

    public QueueEntry? TakeNext(bool shuffle = false, bool repeat = false, Random? random = null, Guid? avoidEntryId = null)
    {
        if (_items.Count == 0)
        {
            return null;
        }

        var index = 0;
        if (shuffle)
        {
            // The avoided id is skipped only when there are at least two items. Example: items X
            // and Y with avoidEntryId equal to X's id leave Y's index as the only candidate.
            var candidates = avoidEntryId is { } skippedEntryId && _items.Count > 1
                ? Enumerable.Range(0, _items.Count)
                    .Where(index => _items[index].Id != skippedEntryId)
                    .ToArray()
                : Enumerable.Range(0, _items.Count).ToArray();
            // Empty only when every entry carries the avoided id, so the filter is dropped.
            if (candidates.Length == 0)
            {
                candidates = Enumerable.Range(0, _items.Count).ToArray();
            }

            index = candidates[(random ?? Random.Shared).Next(candidates.Length)];
        }

        var entry = _items[index];
        _items.RemoveAt(index);
        if (repeat)
        {
            // With repeat, the taken entry goes to the back, keeping its id and request time.
            _items.Add(entry);
        }
        OnChanged();
        return entry;
    }

    public bool Remove(Guid id)
    {
        // Removes every entry with this id, not only the first.
        var removed = _items.RemoveAll(entry => entry.Id == id) > 0;
        if (removed)
        {
            OnChanged();
        }
        return removed;
    }

    public bool Move(Guid id, int offset)
    {
        var currentIndex = _items.FindIndex(entry => entry.Id == id);
        if (currentIndex < 0)
        {
            return false;
        }

        // Example: three items, entry at index 1, offset -5 gives target 0; an entry already at
        // the edge, or offset 0, returns false.
        var targetIndex = Math.Clamp(currentIndex + offset, 0, _items.Count - 1);
        if (targetIndex == currentIndex)
        {
            return false;
        }

        var entry = _items[currentIndex];
        _items.RemoveAt(currentIndex);
        // The target stays valid after RemoveAt, since it is at most the new count.
        _items.Insert(targetIndex, entry);
        OnChanged();
        return true;
    }

    public void Clear()
    {
        // Clearing an empty queue raises no Changed.
        if (_items.Count == 0)
        {
            return;
        }

        _items.Clear();
        OnChanged();
    }

    public void Replace(IEnumerable<QueueEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        _items.Clear();
        _items.AddRange(entries);
        OnChanged();
    }

    /// <summary>
    /// Raises no Changed itself; Add and AddRange raise it afterwards.
    /// </summary>
    public void ApplySingerRotation()
    {
        var arranged = SingerRotationPlanner.Arrange(_items);
        _items.Clear();
        _items.AddRange(arranged);
    }

    private void OnChanged() => Changed?.Invoke(this, EventArgs.Empty);
}

public sealed record QueueEntry(Guid Id, Media.MediaItem Media, string? SingerName, DateTimeOffset RequestedAt)
{
    /// <summary>
    /// Names the singer when set, otherwise tells karaoke without a singer apart from other
    /// requests.
    /// </summary>
    public string SingerDisplay => string.IsNullOrWhiteSpace(SingerName)
        ? Media.Kind == Core.Media.MediaKind.Karaoke ? "No singer assigned" : "Jukebox request"
        : $"Singer: {SingerName.Trim()}";
}

public static class SingerRotationPlanner
{
    /// <summary>
    /// Places named entries round-robin, one per singer per pass, then appends unnamed entries in
    /// request order. Singers are ordered by their earliest request, and names match after
    /// trimming, ignoring case in the current culture. Example: A at t1, A at t2, B at t3 and an
    /// unnamed entry at t4 give A1, B3, A2, then the unnamed entry. OrderBy is stable, so equal
    /// times keep input order.
    /// </summary>
    public static IReadOnlyList<QueueEntry> Arrange(IEnumerable<QueueEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);

        var ordered = entries.OrderBy(entry => entry.RequestedAt).ToArray();
        var namedGroups = ordered
            .Where(entry => !string.IsNullOrWhiteSpace(entry.SingerName))
            .GroupBy(entry => entry.SingerName!.Trim(), StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(group => group.Min(entry => entry.RequestedAt))
            .Select(group => new Queue<QueueEntry>(group.OrderBy(entry => entry.RequestedAt)))
            .ToArray();

        var arranged = new List<QueueEntry>(ordered.Length);
        // Each pass takes at most one entry per singer until every singer's queue is empty.
        while (namedGroups.Any(queue => queue.Count > 0))
        {
            foreach (var queue in namedGroups)
            {
                if (queue.TryDequeue(out var entry))
                {
                    arranged.Add(entry);
                }
            }
        }

        arranged.AddRange(ordered.Where(entry => string.IsNullOrWhiteSpace(entry.SingerName)));
        return arranged;
    }
}
