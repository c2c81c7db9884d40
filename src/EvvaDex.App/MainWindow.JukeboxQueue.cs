/*
 * Handles the jukebox and standard queue screens. It covers choosing or restoring an album artwork
 * override, queueing or playing library tracks from mouse, keyboard and button input, and
 * rebuilding the queue views and playback panel whenever the queue changes. A single click on a
 * jukebox card does not queue at once: it waits one system double-click interval in
 * _pendingJukeboxCardClicks, and a second click cancels that wait and plays the track instead. The
 * press and release handlers share the _jukeboxPointerDown fields, so a release only acts on the
 * press recorded just before it. Artwork for the queue and the playback panel loads
 * asynchronously, and each new request cancels the one before it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvvaDex.Core.Catalogue;
using EvvaDex.Core.Media;
using EvvaDex.Core.Playback;
using EvvaDex.Core.Queue;
using Microsoft.Win32;
using DBNull = System.DBNull;
using Binding = System.Windows.Data.Binding;
using Panel = System.Windows.Controls.Panel;

namespace EvvaDex.App;

public partial class MainWindow
{
    private async void JukeboxChooseAlbumArtworkButton_Click(object sender, RoutedEventArgs e)
    {
        // Needs a ready store and a selected album; otherwise the click does nothing.
        if (!_storeReady || _selectedJukeboxAlbum is not { } album)
        {
            return;
        }

        var dialog = new OpenFileDialog
        {
            Title = $"Choose artwork for {album.Title}",
            CheckFileExists = true,
            Multiselect = false,
            Filter = "Image files|*.jpg;*.jpeg;*.png;*.bmp|JPEG files|*.jpg;*.jpeg|PNG files|*.png|All files|*.*"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // The status is shown before the await so it stays visible while the import runs.
        StatusText.Text = $"Preparing artwork for {album.Title} without changing the original image…";

        try
        {
            // The override is recorded only after the import returns a path, so a failed import
            // leaves the album's artwork setting unchanged.
            var managedArtworkPath = await ManualArtworkImporter.ImportAsync(dialog.FileName);
            // The album key is captured before the rebuild so the detail view can be reopened on
            // the rebuilt card, matched by key. The key is only kept if the detail panel was
            // visible.
            var albumKeyToRestore = JukeboxAlbumDetailPanel.Visibility == Visibility.Visible
                ? _selectedJukeboxAlbum?.Album.Key
                : null;
            _store.SetArtworkOverride(album.Album.Key, managedArtworkPath);

            RebuildJukeboxBrowseModels();
            ApplyJukeboxFilter();

            // The detail view is reopened only when it was open before and an album card with the
            // same ordinal key exists after the rebuild.
            if (!string.IsNullOrWhiteSpace(albumKeyToRestore) &&
                _allJukeboxAlbumCards.FirstOrDefault(card => string.Equals(card.Album.Key, albumKeyToRestore, StringComparison.Ordinal)) is { } refreshedAlbum)
            {
                ShowJukeboxAlbumDetail(refreshedAlbum);
            }

            StatusText.Text = $"Artwork updated for {album.Title}. Your music and original image were not changed.";
        }
        catch (Exception ex)
        {
            // Any exception from the import or the store is caught and its message shown, so the
            // handler never lets an error escape.
            StatusText.Text = $"That artwork could not be used: {ex.Message}";
        }
    }

    private void JukeboxRestoreAlbumArtworkButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_storeReady || _selectedJukeboxAlbum is not { } album)
        {
            return;
        }

        // Removing the override makes the rebuilt browse models fall back to embedded or folder
        // artwork.
        _store.RemoveArtworkOverride(album.Album.Key);
        RebuildJukeboxBrowseModels();
        ApplyJukeboxFilter();
        // The card is looked up again by key because the rebuild creates new card objects, and the
        // detail view must show the refreshed artwork.
        var refreshedAlbum = _allJukeboxAlbumCards.First(card => string.Equals(card.Album.Key, album.Album.Key, StringComparison.Ordinal));
        ShowJukeboxAlbumDetail(refreshedAlbum);
        StatusText.Text = $"{album.Title} is using its automatic embedded or folder artwork again.";
    }

    /// <summary>
    /// Maps a zero-based index to a letter and a digit from 1 to 9. For example, index 0 gives A1,
    /// 8 gives A9, 9 gives B1, and 40 gives E5 (40 / 9 = 4 → E, 40 % 9 = 4 → 5). The letter is
    /// clamped at Z from index 225 onward, so indexes of 234 and above repeat Z1 to Z9.
    /// </summary>
    private static string CreateJukeboxSelectionCode(int index)
    {
        var letterIndex = Math.Min(25, index / 9);
        var digit = (index % 9) + 1;
        return $"{(char)('A' + letterIndex)}{digit}";
    }

    private void JukeboxAddSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        // Only a selected JukeboxTrackCard can be queued; an empty selection just reports the
        // problem.
        if (JukeboxLibraryList.SelectedItem is not JukeboxTrackCard selectedCard)
        {
            StatusText.Text = "Choose a record before adding it to Your Selections.";
            return;
        }

        QueueJukeboxCard(selectedCard);
    }

    /// <summary>
    /// Records the press so the matching release can tell a click from a drag or a double-click.
    /// The card is selected on press so the highlight appears at once.
    /// </summary>
    private void JukeboxLibraryList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ListBox list)
        {
            return;
        }

        var card = ResolveJukeboxCard(list, e.OriginalSource);
        _jukeboxPointerDownList = list;
        _jukeboxPointerDownCard = card;
        _jukeboxPointerDownPosition = e.GetPosition(list);
        // A press counts as a double-click only if it is the second click and the first click's
        // queueing is still pending for the same file path.
        _jukeboxPointerDownWasDoubleClick = card is not null &&
            e.ClickCount == 2 &&
            _pendingJukeboxCardClicks.ContainsKey(card.Media.FilePath);

        // Presses outside any item container clear the recorded list, so the release handler
        // ignores them.
        if (card is null)
        {
            _jukeboxPointerDownList = null;
            return;
        }

        // A third or later click in a row resets all press state, so its release neither queues
        // nor plays.
        if (e.ClickCount > 2)
        {
            _jukeboxPointerDownCard = null;
            _jukeboxPointerDownList = null;
            _jukeboxPointerDownWasDoubleClick = false;
            return;
        }

        list.SelectedItem = card;

        // The first click's pending timer is cancelled here so the track is not also added to the
        // queue when it starts playing.
        if (_jukeboxPointerDownWasDoubleClick)
        {
            CancelPendingJukeboxCardClick(card.Media.FilePath);
        }
    }

    /// <summary>
    /// The press state is copied and cleared first, so every release uses up the press no matter
    /// which early return it takes.
    /// </summary>
    private void JukeboxLibraryList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var list = _jukeboxPointerDownList;
        var pressedCard = _jukeboxPointerDownCard;
        var pressedPosition = _jukeboxPointerDownPosition;
        var wasDoubleClick = _jukeboxPointerDownWasDoubleClick;
        _jukeboxPointerDownList = null;
        _jukeboxPointerDownCard = null;
        _jukeboxPointerDownWasDoubleClick = false;

        // The release must reach the same list that received the press.
        if (list is null || !ReferenceEquals(sender, list))
        {
            return;
        }

        var releasedCard = ResolveJukeboxCard(list, e.OriginalSource);
        // Press and release must land on cards with the same file path, compared
        // case-insensitively; otherwise it is not a click.
        if (pressedCard is null ||
            releasedCard is null ||
            !StringComparer.OrdinalIgnoreCase.Equals(pressedCard.Media.FilePath, releasedCard.Media.FilePath))
        {
            return;
        }

        var releasedPosition = e.GetPosition(list);
        // Movement larger than the system drag threshold counts as a drag. For example, with a
        // 4-pixel horizontal threshold, a 5-pixel move does nothing.
        if (Math.Abs(releasedPosition.X - pressedPosition.X) > SystemParameters.MinimumHorizontalDragDistance ||
            Math.Abs(releasedPosition.Y - pressedPosition.Y) > SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // A double-click plays the track straight away rather than adding it to the queue.
        if (wasDoubleClick)
        {
            CancelPendingJukeboxCardClick(releasedCard.Media.FilePath);
            PlayItem(releasedCard.Media, null);
            return;
        }

        // A plain single click only schedules queueing, so a second click can still turn it into a
        // play.
        ScheduleJukeboxCardQueue(releasedCard);
    }

    private void JukeboxLibraryList_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter on a list with a selected track card is handled here.
        if (sender is not ListBox { } list || e.Key != Key.Enter || list.SelectedItem is not JukeboxTrackCard card)
        {
            return;
        }

        // Ctrl+Enter plays at once and drops any pending click for that file; plain Enter queues
        // the card.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            CancelPendingJukeboxCardClick(card.Media.FilePath);
            PlayItem(card.Media, null);
        }
        else
        {
            QueueJukeboxCard(card);
        }

        // Marking the key as handled stops the Enter press from being processed further.
        e.Handled = true;
    }

    /// <summary>
    /// Walks from the element that was hit up to its ListBoxItem and returns that item's card, or
    /// null when the hit is outside an item or the item holds something else.
    /// </summary>
    private static JukeboxTrackCard? ResolveJukeboxCard(ItemsControl sourceList, object? source)
    {
        if (source is not DependencyObject sourceObject ||
            ItemsControl.ContainerFromElement(sourceList, sourceObject) is not ListBoxItem container)
        {
            return null;
        }

        return container.DataContext as JukeboxTrackCard;
    }

    /// <summary>
    /// Puts off queueing by the system double-click time, keyed by file path. Scheduling the same
    /// file again replaces and stops any earlier pending timer.
    /// </summary>
    private void ScheduleJukeboxCardQueue(JukeboxTrackCard card)
    {
        var key = card.Media.FilePath;
        CancelPendingJukeboxCardClick(key);

        // The timer runs at Background dispatcher priority, so its tick is handled after more
        // urgent UI work.
        var timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(System.Windows.Forms.SystemInformation.DoubleClickTime)
        };
        // The handler is kept in a variable so it can be detached later when the click is
        // completed or cancelled.
        EventHandler tickHandler = (_, _) => CompletePendingJukeboxCardClick(key, timer);
        timer.Tick += tickHandler;

        _pendingJukeboxCardClicks[key] = new PendingJukeboxCardClick(card, timer, tickHandler);
        timer.Start();
    }

    /// <summary>
    /// Runs when a pending click's timer ticks. If the dictionary holds no entry for the key, or
    /// holds one with a different timer, this timer is stale and is only stopped.
    /// </summary>
    private void CompletePendingJukeboxCardClick(string key, System.Windows.Threading.DispatcherTimer timer)
    {
        if (!_pendingJukeboxCardClicks.TryGetValue(key, out var pending) || !ReferenceEquals(pending.Timer, timer))
        {
            timer.Stop();
            return;
        }

        // The entry is removed before queueing so the cancel call inside QueueJukeboxCard finds
        // nothing left to do.
        _pendingJukeboxCardClicks.Remove(key);
        pending.Timer.Stop();
        pending.Timer.Tick -= pending.TickHandler;
        QueueJukeboxCard(pending.Card);
    }

    /// <summary>
    /// Does nothing when no click is pending for the key; otherwise it stops the timer and detaches
    /// its handler so it never fires.
    /// </summary>
    private void CancelPendingJukeboxCardClick(string key)
    {
        if (_pendingJukeboxCardClicks.Remove(key, out var pending))
        {
            pending.Timer.Stop();
            pending.Timer.Tick -= pending.TickHandler;
        }
    }

    private void CancelAllPendingJukeboxCardClicks()
    {
        // The keys are copied to an array first because cancelling removes entries from the
        // dictionary while it is being looped over.
        foreach (var key in _pendingJukeboxCardClicks.Keys.ToArray())
        {
            CancelPendingJukeboxCardClick(key);
        }

        // Clearing the press state as well stops a release still in progress from queueing or
        // playing anything.
        _jukeboxPointerDownCard = null;
        _jukeboxPointerDownList = null;
        _jukeboxPointerDownWasDoubleClick = false;
    }

    /// <summary>
    /// Any pending click for the same file is dropped first, so a button or Enter press during the
    /// double-click wait does not add the track twice.
    /// </summary>
    private void QueueJukeboxCard(JukeboxTrackCard card)
    {
        CancelPendingJukeboxCardClick(card.Media.FilePath);

        // Both the catalogue flag and the file's current presence on disk are checked before
        // queueing.
        if (!card.Media.IsAvailable || !File.Exists(card.Media.FilePath))
        {
            StatusText.Text = "That record is currently unavailable. Rescan or reconnect its drive first.";
            return;
        }

        var entry = _queue.Add(card.Media, null, false);
        // The new entry is selected and scrolled into view only if the jukebox queue view already
        // holds a card with its id; otherwise that step is skipped.
        var queuedCard = JukeboxQueueItems.FirstOrDefault(item => item.Id == entry.Id);
        if (queuedCard is not null)
        {
            JukeboxQueueList.SelectedItem = queuedCard;
            JukeboxQueueList.ScrollIntoView(queuedCard);
        }

        StatusText.Text = $"Added {card.Title} ({card.SelectionCode}) to Your Selections.";
    }

    private void LibraryList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        // Double-clicks are ignored unless they land on an item that holds a MediaItem.
        if (e.OriginalSource is not DependencyObject source ||
            ItemsControl.ContainerFromElement(LibraryList, source) is not ListBoxItem container ||
            container.DataContext is not MediaItem item)
        {
            return;
        }

        LibraryList.SelectedItem = item;
        // In karaoke mode a double-click adds the track to the singer queue; in other modes it
        // plays the track at once.
        if (_currentMode == HostMode.Karaoke)
        {
            AddSelectedStandardQueueItem();
            e.Handled = true;
        }
        else
        {
            PlayItem(item, null);
        }
    }

    private void AddSelectedToQueueButton_Click(object sender, RoutedEventArgs e) =>
        AddSelectedStandardQueueItem();

    /// <summary>
    /// Queues the selected library item. In karaoke mode a singer name is attached, and the
    /// validator must accept the track as karaoke.
    /// </summary>
    private void AddSelectedStandardQueueItem()
    {
        if (LibraryList.SelectedItem is not MediaItem item)
        {
            StatusText.Text = "Select something in the library before adding it to the queue.";
            return;
        }

        if (!item.IsAvailable || !File.Exists(item.FilePath))
        {
            StatusText.Text = "That media file is currently missing. Rescan or reconnect its drive first.";
            return;
        }

        string? singerName = null;
        if (_currentMode == HostMode.Karaoke)
        {
            // The singer name is trimmed, and a name that is empty after trimming becomes null.
            singerName = SingerNameBox.Text.Trim();
            if (singerName.Length == 0)
            {
                singerName = null;
            }

            if (KaraokeRequestValidator.Validate(item, singerName) == KaraokeRequestValidation.NotKaraoke)
            {
                StatusText.Text = "Only karaoke tracks can be added to the singer rotation.";
                // After a rejected track the search filter is applied again before returning.
                ApplySearchFilter();
                return;
            }
        }

        // The third argument is true only in karaoke mode, the same condition that allows a singer
        // name.
        _queue.Add(item, singerName, _currentMode == HostMode.Karaoke);
        StatusText.Text = string.IsNullOrWhiteSpace(singerName)
            ? $"Added {item.Title} to the queue."
            : $"Added {item.Title} for {singerName}; singer rotation has been updated.";
    }

    /// <summary>
    /// The queue is saved only when the store is ready and no playlist is being edited. Edits wait
    /// for Save Playlist, as the summary text says, while the views are still refreshed.
    /// </summary>
    private void Queue_Changed(object? sender, EventArgs e)
    {
        if (_storeReady && !IsEditingJukeboxPlaylist)
        {
            _store.SaveQueue(_queue.Items);
        }
        RefreshQueueView();
        UpdateJukeboxPlaylistEditorSummary();
    }

    /// <summary>
    /// Rebuilds the plain queue list from _queue.Items, then updates the jukebox cards, summaries,
    /// playback panel, stage, karaoke host list and media player.
    /// </summary>
    private void RefreshQueueView()
    {
        QueueItems.Clear();
        foreach (var item in _queue.Items)
        {
            QueueItems.Add(item);
        }

        RefreshJukeboxQueueArtworkCards();
        QueueSummary.Text = $"{QueueItems.Count:N0} request(s) — automatically saved";
        if (JukeboxQueueSummary is not null)
        {
            // The jukebox summary has four forms, chosen by whether a playlist is being edited and
            // whether the queue is empty.
            JukeboxQueueSummary.Text = IsEditingJukeboxPlaylist
                ? QueueItems.Count == 0
                    ? "Playlist editor is empty"
                    : $"{QueueItems.Count:N0} playlist track(s) — press Save Playlist"
                : QueueItems.Count == 0
                    ? "No selections waiting"
                    : $"{QueueItems.Count:N0} selection(s) waiting — automatically saved";
        }
        UpdateJukeboxPlaybackPanel();
        UpdateStagePresentation();
        RefreshKaraokeHostQueue();
        UpdateMediaPlayerPlayback();
    }

    /// <summary>
    /// Cancels any artwork load still running and releases the old cards before rebuilding, so a
    /// load in progress cannot work on discarded cards.
    /// </summary>
    private void RefreshJukeboxQueueArtworkCards()
    {
        CancelJukeboxQueueArtworkLoading();
        _jukeboxArtworkLoader.Release(JukeboxQueueItems);
        JukeboxQueueItems.Clear();

        var position = 1;
        foreach (var entry in _queue.Items)
        {
            // Positions start at 1 and follow queue order.
            JukeboxQueueItems.Add(new JukeboxQueueCard(entry, position++, ResolveJukeboxPlaybackArtworkPath(entry.Media)));
        }

        // Queue artwork is loaded only for the Neon Midnight theme and only when there are cards
        // to show.
        if (!IsNeonMidnightSelected || JukeboxQueueItems.Count == 0)
        {
            return;
        }

        // Artwork loads for at most the first 96 cards.
        var cards = JukeboxQueueItems.Take(96).Cast<IJukeboxArtworkCard>().ToArray();
        _jukeboxQueueArtworkCancellation = new CancellationTokenSource();
        // The load is not awaited; the token lets the next rebuild cancel it.
        _ = LoadJukeboxQueueArtworkAsync(cards, _jukeboxQueueArtworkCancellation.Token);
    }

    private async Task LoadJukeboxQueueArtworkAsync(IReadOnlyList<IJukeboxArtworkCard> cards, CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation is the expected way a load ends when the queue is rebuilt, so it is
            // caught and ignored.
            await _jukeboxArtworkLoader.LoadAsync(cards, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // A newer queue replaced these cards.
        }
    }

    private void CancelJukeboxQueueArtworkLoading()
    {
        // Cancel and dispose run on the same source, and the field is then nulled so a repeat call
        // does nothing.
        _jukeboxQueueArtworkCancellation?.Cancel();
        _jukeboxQueueArtworkCancellation?.Dispose();
        _jukeboxQueueArtworkCancellation = null;
    }

    private void UpdateJukeboxPlaybackPanel()
    {
        // Returns without changes while the named panel controls are not available.
        if (JukeboxNowPlayingText is null || JukeboxPlayPauseButton is null)
        {
            return;
        }

        // The presenter works out titles, artists, button text, artwork paths and whether the
        // controls are usable, from the current item, the queue and the playback flags.
        var state = JukeboxPlaybackPanelPresenter.Create(
            _currentItem,
            _queue.Items,
            _playbackIsActive,
            _playbackIsPaused,
            JukeboxShuffleToggle?.IsChecked == true,
            IsEditingJukeboxPlaylist,
            ResolveJukeboxPlaybackArtworkPath);

        JukeboxNowPlayingText.Text = state.CurrentTitle;
        JukeboxNowPlayingArtistText.Text = state.CurrentArtist;
        JukeboxUpNextText.Text = state.NextTitle;
        JukeboxUpNextArtistText.Text = state.NextArtist;
        // The album title falls back to the item's format when the album title is blank.
        JukeboxNeonNowPlayingAlbumText.Text = _currentItem is null
            ? "READY FOR YOUR SELECTION"
            : string.IsNullOrWhiteSpace(_currentItem.AlbumTitle) ? _currentItem.Format : _currentItem.AlbumTitle.Trim();
        // Uses the first parsed genre in upper case, or the format when no genre parses.
        JukeboxNeonNowPlayingGenreText.Text = _currentItem is null
            ? "JUKEBOX"
            : JukeboxGenreText.Parse(_currentItem.Genre).FirstOrDefault()?.ToUpperInvariant() ?? _currentItem.Format;
        JukeboxPlayPauseButton.Content = state.PlayButtonText;
        // The walnut button shows a pause symbol only while the text is PAUSE; both RESUME and
        // start show the play symbol.
        JukeboxWalnutPlayPauseButton.Content = state.PlayButtonText == "PAUSE" ? "Ⅱ" : "▶";
        // The playback controls stay disabled until a media player exists.
        JukeboxPlayPauseButton.IsEnabled = _mediaPlayer is not null && state.CanUsePlaybackControls;
        JukeboxStopButton.IsEnabled = _mediaPlayer is not null && (_playbackIsActive || _playbackIsPaused);
        JukeboxPlaybackSlider.IsEnabled = _mediaPlayer is not null && _currentItem is not null;
        // The accessible names follow the button text, so screen readers announce the current
        // action.
        AutomationProperties.SetName(JukeboxPlayPauseButton, state.PlayButtonText switch
        {
            "PAUSE" => "Pause playback",
            "RESUME" => "Resume playback",
            _ => "Start playback"
        });
        AutomationProperties.SetName(JukeboxWalnutPlayPauseButton, state.PlayButtonText switch
        {
            "PAUSE" => "Pause playback",
            "RESUME" => "Resume playback",
            _ => "Start playback"
        });

        QueueJukeboxPlaybackArtwork(state.CurrentArtworkPath, state.NextArtworkPath);
    }

    /// <summary>
    /// Prefers the artwork on the matching track card, matched by case-insensitive file path, and
    /// falls back to the item's own artwork path.
    /// </summary>
    private string ResolveJukeboxPlaybackArtworkPath(MediaItem item) =>
        _allJukeboxTrackCards.FirstOrDefault(card => string.Equals(card.Media.FilePath, item.FilePath, StringComparison.OrdinalIgnoreCase))?.ArtworkPath
        ?? item.ArtworkPath;

    private void QueueJukeboxPlaybackArtwork(string? currentArtworkPath, string? nextArtworkPath)
    {
        // When both requested paths are the same as the last request, compared case-insensitively,
        // nothing reloads and the images already shown stay.
        if (string.Equals(_jukeboxCurrentArtworkRequestPath, currentArtworkPath, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(_jukeboxNextArtworkRequestPath, nextArtworkPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        CancelJukeboxPlaybackArtworkLoading();
        _jukeboxCurrentArtworkRequestPath = currentArtworkPath;
        _jukeboxNextArtworkRequestPath = nextArtworkPath;
        // The images are cleared at once so artwork from an older track is not left showing while
        // the new artwork loads.
        JukeboxNowPlayingImage.Source = null;
        JukeboxUpNextImage.Source = null;

        // Each request takes a new generation number, which lets a finished load check that it is
        // still the latest.
        var generation = ++_jukeboxPlaybackArtworkGeneration;
        _jukeboxPlaybackArtworkCancellation = new CancellationTokenSource();
        _ = LoadJukeboxPlaybackArtworkAsync(currentArtworkPath, nextArtworkPath, generation, _jukeboxPlaybackArtworkCancellation.Token);
    }

    private async Task LoadJukeboxPlaybackArtworkAsync(
        string? currentArtworkPath,
        string? nextArtworkPath,
        long generation,
        CancellationToken cancellationToken)
    {
        try
        {
            // The current and next images load at the same time, and both must finish before
            // either is shown.
            var currentTask = _jukeboxArtworkLoader.LoadAsync(currentArtworkPath, cancellationToken);
            var nextTask = _jukeboxArtworkLoader.LoadAsync(nextArtworkPath, cancellationToken);
            await Task.WhenAll(currentTask, nextTask);

            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }

            await Dispatcher.InvokeAsync(() =>
            {
                // The check runs again on the UI thread, because a newer request may have started
                // between the await and this callback.
                if (!cancellationToken.IsCancellationRequested && generation == _jukeboxPlaybackArtworkGeneration)
                {
                    JukeboxNowPlayingImage.Source = currentTask.Result;
                    JukeboxUpNextImage.Source = nextTask.Result;
                }
            });
        }
        catch (OperationCanceledException)
        {
            // Current track changed before artwork finished.
        }
    }

    private void CancelJukeboxPlaybackArtworkLoading()
    {
        _jukeboxPlaybackArtworkCancellation?.Cancel();
        _jukeboxPlaybackArtworkCancellation?.Dispose();
        _jukeboxPlaybackArtworkCancellation = null;
    }

    private void PlayNextButton_Click(object sender, RoutedEventArgs e)
    {
        // A manual skip is refused while an automatic advance is already pending.
        if (_automaticAdvancePending)
        {
            StatusText.Text = "The current song is finishing before the next queued request starts.";
            return;
        }

        PlayNextFromQueue();
    }

    /// <summary>
    /// Takes the next entry from the queue and plays it, returning false when editing blocks it or
    /// the queue is empty. Repeat and shuffle apply only in Jukebox mode.
    /// </summary>
    private bool PlayNextFromQueue()
    {
        if (IsEditingJukeboxPlaylist)
        {
            StatusText.Text = "Finish or cancel playlist editing before starting the queue.";
            return false;
        }

        var isJukebox = _currentMode == HostMode.Jukebox;
        var repeatPlaylist = isJukebox && JukeboxRepeatToggle.IsChecked == true;
        var shuffleQueue = isJukebox && JukeboxShuffleToggle.IsChecked == true;

        // When shuffling, the id of the last shuffled entry is passed along with Random.Shared;
        // without shuffle both arguments are null.
        var nextEntry = _queue.TakeNext(
            shuffleQueue,
            repeatPlaylist,
            shuffleQueue ? Random.Shared : null,
            shuffleQueue ? _lastShuffledJukeboxQueueEntryId : null);
        if (nextEntry is null)
        {
            // An empty queue forgets the last shuffled id, so a later shuffle starts fresh.
            _lastShuffledJukeboxQueueEntryId = null;
            StatusText.Text = "The session queue is empty.";
            UpdateStagePresentation();
            return false;
        }

        // The id is remembered only for shuffled picks.
        _lastShuffledJukeboxQueueEntryId = shuffleQueue ? nextEntry.Id : null;
        return PlayItem(nextEntry.Media, nextEntry.SingerName);
    }

    private void JukeboxPlaybackOptionToggle_Click(object sender, RoutedEventArgs e)
    {
        // Turning shuffle off drops the remembered id.
        if (JukeboxShuffleToggle.IsChecked != true)
        {
            _lastShuffledJukeboxQueueEntryId = null;
        }

        var repeat = JukeboxRepeatToggle.IsChecked == true ? "on" : "off";
        var shuffle = JukeboxShuffleToggle.IsChecked == true ? "on" : "off";
        StatusText.Text = $"Jukebox playback options: repeat {repeat}, shuffle {shuffle}. These apply to queue playback only.";
        UpdateJukeboxPlaybackPanel();
        UpdateStagePresentation();
    }

    private void RemoveQueueButton_Click(object sender, RoutedEventArgs e)
    {
        if (QueueList.SelectedItem is QueueEntry selected)
        {
            // Removal goes through the queue model, which owns the entries; the list view is not
            // edited directly.
            _queue.Remove(selected.Id);
            StatusText.Text = "Removed " + selected.Media.Title + " from the queue.";
        }
    }

    private void JukeboxRemoveQueueButton_Click(object sender, RoutedEventArgs e)
    {
        if (JukeboxQueueList.SelectedItem is JukeboxQueueCard selected)
        {
            var entry = selected.Entry;
            _queue.Remove(entry.Id);
            StatusText.Text = $"Removed {entry.Media.Title} from Your Selections.";
        }
    }

    /// <summary>
    /// An offset of -1 moves the entry toward the front of the queue and +1 toward the back.
    /// </summary>
    private void MoveQueueUpButton_Click(object sender, RoutedEventArgs e) => MoveSelectedQueueEntry(-1);

    private void MoveQueueDownButton_Click(object sender, RoutedEventArgs e) => MoveSelectedQueueEntry(1);

    private void JukeboxMoveQueueUpButton_Click(object sender, RoutedEventArgs e) => MoveSelectedJukeboxQueueEntry(-1);

    private void MoveSelectedQueueEntry(int offset)
    {
        if (QueueList.SelectedItem is not QueueEntry selected)
        {
            return;
        }

        // The selection is restored by id only when the move succeeds.
        if (_queue.Move(selected.Id, offset))
        {
            QueueList.SelectedItem = QueueItems.FirstOrDefault(item => item.Id == selected.Id);
        }
    }

    private void MoveSelectedJukeboxQueueEntry(int offset)
    {
        if (JukeboxQueueList.SelectedItem is not JukeboxQueueCard selected)
        {
            return;
        }

        var entry = selected.Entry;
        if (_queue.Move(entry.Id, offset))
        {
            // The selection is found again by entry id, because the jukebox cards are rebuilt as
            // new objects when the queue changes.
            JukeboxQueueList.SelectedItem = JukeboxQueueItems.FirstOrDefault(item => item.Id == entry.Id);
        }
    }

    private void ClearQueueButton_Click(object sender, RoutedEventArgs e)
    {
        // An empty queue returns without asking for confirmation.
        if (_queue.Items.Count == 0)
        {
            return;
        }

        if (MessageBox.Show(this, "Clear every waiting request from the session queue?", "Clear queue", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
        {
            _queue.Clear();
            // Clearing also forgets the last shuffled id.
            _lastShuffledJukeboxQueueEntryId = null;
            StatusText.Text = "The waiting queue has been cleared.";
        }
    }
}
