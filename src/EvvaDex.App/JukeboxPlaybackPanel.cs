/*
 * Builds the playback panel's display state from the current item, the waiting queue and the
 * playback flags. The current section depends on whether an item exists and whether it is playing
 * or paused. The next section takes the first matching case of these: playlist editing, an empty
 * queue, shuffle, and otherwise the head of the queue. Titles and artists come from GetDisplay.
 * Artwork comes from the optional resolver and falls back to the item's own path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvvaDex.Core.Catalogue;
using EvvaDex.Core.Media;
using EvvaDex.Core.Queue;

namespace EvvaDex.App;

/// <summary>
/// A playback-panel model: the current record, the upcoming record, and the state of the
/// visible playback controls.
/// </summary>
public sealed record JukeboxPlaybackPanelState(
    string CurrentTitle,
    string CurrentArtist,
    string? CurrentArtworkPath,
    string NextTitle,
    string NextArtist,
    string? NextArtworkPath,
    string PlayButtonText,
    bool CanUsePlaybackControls);

public static class JukeboxPlaybackPanelPresenter
{
    public static JukeboxPlaybackPanelState Create(
        MediaItem? currentItem,
        IReadOnlyList<QueueEntry> waitingQueue,
        bool isPlaying,
        bool isPaused,
        bool shuffleEnabled,
        bool isEditingPlaylist,
        Func<MediaItem, string?>? artworkPathResolver = null)
    {
        ArgumentNullException.ThrowIfNull(waitingQueue);

        // An item that is neither playing nor paused shows "PLAYBACK STOPPED", with its title
        // reported as ready to restart.
        var hasCurrent = currentItem is not null && (isPlaying || isPaused);
        (string Title, string Artist)? currentDisplay = currentItem is null ? null : GetDisplay(currentItem);

        var currentTitle = hasCurrent
            ? currentDisplay!.Value.Title
            : currentItem is null ? "NOTHING PLAYING" : "PLAYBACK STOPPED";
        var currentArtist = hasCurrent
            ? currentDisplay!.Value.Artist
            : currentItem is null ? "CHOOSE A RECORD TO BEGIN" : $"{currentDisplay!.Value.Title} IS READY TO RESTART";

        string nextTitle, nextArtist;
        string? nextArtworkPath;
        // Branch order matters: while editing, the queue contents are hidden even if it is empty
        // or shuffled.
        if (isEditingPlaylist)
        {
            nextTitle = "PLAYLIST EDITOR ACTIVE";
            nextArtist = "SAVE OR CANCEL THE PLAYLIST BEFORE PLAYBACK";
            nextArtworkPath = null;
        }
        else if (waitingQueue.Count == 0)
        {
            nextTitle = "NO FURTHER SELECTIONS";
            nextArtist = "CHOOSE A RECORD TO ADD IT TO THE QUEUE";
            nextArtworkPath = null;
        }
        else if (shuffleEnabled)
        {
            // One waiting entry gives "RANDOM FROM 1 SELECTION", and 1200 gives "RANDOM FROM 1,200
            // SELECTIONS" (the digit grouping follows the current culture).
            nextTitle = $"RANDOM FROM {waitingQueue.Count:N0} SELECTION{(waitingQueue.Count == 1 ? string.Empty : "S")}";
            nextArtist = "SHUFFLE WILL CHOOSE WHEN THE CURRENT TRACK FINISHES";
            nextArtworkPath = null;
        }
        else
        {
            var upcoming = waitingQueue[0].Media;
            var upcomingDisplay = GetDisplay(upcoming);
            nextTitle = upcomingDisplay.Title;
            // An unavailable head of queue is still shown, with a suffix marking it.
            nextArtist = upcoming.IsAvailable ? upcomingDisplay.Artist : $"{upcomingDisplay.Artist} — UNAVAILABLE";
            nextArtworkPath = ResolveArtworkPath(upcoming, artworkPathResolver);
        }

        return new(
            currentTitle,
            currentArtist,
            currentItem is null ? null : ResolveArtworkPath(currentItem, artworkPathResolver),
            nextTitle,
            nextArtist,
            nextArtworkPath,
            isPlaying ? "PAUSE" : isPaused ? "RESUME" : "PLAY",
            !isEditingPlaylist && (currentItem is not null || waitingQueue.Count > 0));
    }

    private static string? ResolveArtworkPath(
        MediaItem item,
        Func<MediaItem, string?>? artworkPathResolver)
    {
        // If the resolver is missing or returns null, the item's stored ArtworkPath is used.
        return artworkPathResolver?.Invoke(item) ?? item.ArtworkPath;
    }

    private static (string Title, string Artist) GetDisplay(MediaItem item)
    {
        var parsed = JukeboxBrowseText.Parse(item.Title);
        // The tagged title comes first, then the song title parsed from the raw title, then the
        // raw title, then a fixed fallback.
        var title = FirstUseful(item.TaggedTitle, parsed.SongTitle, item.Title, "UNTITLED TRACK");
        var artist = FirstUseful(item.Artist, parsed.Artist, "ARTIST NOT LISTED");

        return (title, artist);
    }

    private static string FirstUseful(params string?[] values)
    {
        // Returns the first value that is not blank, trimmed, or an empty string if every value is
        // blank.
        return values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value))?.Trim()
            ?? string.Empty;
    }
}
