/*
 * Manages saved playlists and starts local media playback, including key and tempo controls for
 * karaoke songs. The jukebox playlist editor converts the queue into a playlist. It can also open
 * a stored playlist for editing by swapping it into `_queue`, and it keeps a copy of the earlier
 * queue so that cancelling can put it back. While `_editingJukeboxPlaylistName` is set, `PlayItem`
 * refuses to play. `PlayItem` increments `_playbackGeneration` for each new item, so the identity
 * checks and the start-wait loop can tell when an async operation belongs to an item that has been
 * replaced. Karaoke tempo and pitch latency feed `CurrentPlaybackRate` and `CurrentSubtitleDelay`,
 * which are pushed to both the main player and any stage window.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using EvvaDex.Core.Media;
using EvvaDex.Core.Playback;
using EvvaDex.Core.Queue;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;

namespace EvvaDex.App;

/// <summary>
/// Primary Windows control surface for EvvaDex.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Shows the inline name editor. When a playlist is being edited, its name is pre-filled and
    /// selected, so Save with the same name updates it and typing over the name saves a copy.
    /// </summary>
    private void JukeboxCreatePlaylistButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_storeReady)
        {
            StatusText.Text = "The playlist store is not available.";
            return;
        }

        JukeboxPlaylistNameEditor.Visibility = Visibility.Visible;
        JukeboxPlaylistNameBox.Text = IsEditingJukeboxPlaylist
            ? _editingJukeboxPlaylistName
            : string.Empty;
        UpdateJukeboxPlaylistEditorSummary();
        UpdateJukeboxPlaylistWorkflowAppearance();
        JukeboxPlaylistNameBox.Focus();

        if (IsEditingJukeboxPlaylist)
        {
            JukeboxPlaylistNameBox.SelectAll();
        }
    }

    /// <summary>
    /// Does nothing while the editor is hidden or its controls are null. `N0` formats with the
    /// current culture: 1 gives "1 TRACK" and 1200 gives "1,200 TRACKS" in an English culture.
    /// </summary>
    private void UpdateJukeboxPlaylistEditorSummary()
    {
        if (JukeboxPlaylistNameEditor is null || JukeboxPlaylistNameEditor.Visibility != Visibility.Visible
            || JukeboxPlaylistEditorStatusText is null)
        {
            return;
        }

        int trackCount = _queue.Items.Count;
        string trackWord = trackCount == 1 ? "TRACK" : "TRACKS";
        if (trackCount == 0)
        {
            JukeboxPlaylistEditorStatusText.Text = IsEditingJukeboxPlaylist
                ? "THIS PLAYLIST IS EMPTY. ADD AT LEAST ONE TRACK BEFORE SAVING."
                : "ADD SOME TRACKS TO THE QUEUE FIRST.";
        }
        else
        {
            JukeboxPlaylistEditorStatusText.Text = IsEditingJukeboxPlaylist
                ? $"SAVE {trackCount:N0} {trackWord} TO “{_editingJukeboxPlaylistName}”, OR TYPE A NEW NAME TO CREATE A COPY."
                : $"CONVERTS THE {trackCount:N0} {trackWord} CURRENTLY IN THE QUEUE.";
        }
    }

    private void JukeboxSavePlaylistButton_Click(object sender, RoutedEventArgs e) =>
        SaveJukeboxPlaylistFromEditor();

    private void JukeboxCancelPlaylistButton_Click(object sender, RoutedEventArgs e) =>
        CloseJukeboxPlaylistEditor();

    private void JukeboxPlaylistNameBox_KeyDown(object sender, KeyEventArgs e)
    {
        // `Handled` is set so the key stops here instead of continuing through routed event
        // handling.
        if (e.Key == Key.Enter)
        {
            SaveJukeboxPlaylistFromEditor();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            CloseJukeboxPlaylistEditor();
            e.Handled = true;
        }
    }

    /// <summary>
    /// Chooses among three outcomes. A brand-new name creates a playlist; a name already in use
    /// asks before replacing it. When editing, the same name (ignoring case) overwrites the edited
    /// playlist. When editing, a new unused name saves a copy, while a name belonging to another
    /// playlist is refused.
    /// </summary>
    private void SaveJukeboxPlaylistFromEditor()
    {
        if (!_storeReady)
        {
            return;
        }

        // An empty queue is never saved, so no stored playlist is created empty from here.
        if (_queue.Items.Count == 0)
        {
            JukeboxPlaylistEditorStatusText.Text = "ADD SOME TRACKS TO THE QUEUE BEFORE SAVING A PLAYLIST.";
            return;
        }

        string enteredName = JukeboxPlaylistNameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(enteredName))
        {
            JukeboxPlaylistEditorStatusText.Text = "ENTER A PLAYLIST NAME.";
            JukeboxPlaylistNameBox.Focus();
            return;
        }

        // Name matching throughout uses current-culture, case-insensitive comparison, so "Road
        // Trip" and "road trip" collide.
        string? existingName = PlaylistNames.FirstOrDefault(item =>
            string.Equals(item, enteredName, StringComparison.CurrentCultureIgnoreCase));
        string? editingName = _editingJukeboxPlaylistName;
        bool isRenamingThisPlaylist = editingName is not null
            && string.Equals(editingName, enteredName, StringComparison.CurrentCultureIgnoreCase);

        // Prevents an edit session from overwriting an unrelated playlist just by retyping its
        // name.
        if (editingName is not null && existingName is not null && !isRenamingThisPlaylist)
        {
            JukeboxPlaylistEditorStatusText.Text = $"A PLAYLIST NAMED “{existingName}” ALREADY EXISTS. CHOOSE ANOTHER NAME TO KEEP IT SAFE.";
            JukeboxPlaylistNameBox.Focus();
            JukeboxPlaylistNameBox.SelectAll();
            return;
        }

        // Only new playlists may replace an existing one, and only after the user answers Yes.
        if (editingName is null && existingName is not null)
        {
            MessageBoxResult replace = MessageBox.Show(
                this,
                $"A playlist named “{existingName}” already exists. Replace it with the current queue?",
                "Replace playlist",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (replace != MessageBoxResult.Yes)
            {
                JukeboxPlaylistNameBox.Focus();
                return;
            }
        }

        // When editing "Road Trip" and the user types "road trip", `existingName` supplies the
        // stored spelling "Road Trip", so the casing does not change. `editingName` is only the
        // fallback when the list lacks the name.
        string savedName = isRenamingThisPlaylist ? existingName ?? editingName! : enteredName;
        _store.SavePlaylist(savedName, _queue.Items);
        RefreshPlaylistNames();
        // After the refresh, reselects the stored spelling; if it is not listed, the saved name is
        // kept as typed.
        _selectedJukeboxPlaylistName = PlaylistNames.FirstOrDefault(item =>
            string.Equals(item, savedName, StringComparison.CurrentCultureIgnoreCase)) ?? savedName;
        int trackCount = _queue.Items.Count;

        bool savedCopyWhileEditing = editingName is not null && !isRenamingThisPlaylist;
        // Ending an edit discards the snapshot of the earlier queue instead of restoring it. The
        // edited tracks stay queued and are persisted as the current queue.
        if (editingName is not null)
        {
            _editingJukeboxPlaylistName = null;
            _queueBeforeJukeboxPlaylistEdit = null;
            _store.SaveQueue(_queue.Items);
        }

        CloseJukeboxPlaylistEditor();
        SetJukeboxIndexMode(JukeboxIndexMode.Playlists, persist: true);
        RefreshQueueView();
        UpdateJukeboxPlaylistButtonAppearance();
        // The message distinguishes three cases: a conversion from the queue, a copy made during
        // an edit, and an in-place update.
        StatusText.Text = editingName is null
            ? $"Converted {trackCount:N0} queued track(s) into playlist “{savedName}”."
            : savedCopyWhileEditing
                ? $"Created playlist “{savedName}” from the edits. “{editingName}” is unchanged."
                : $"Updated playlist “{savedName}” with {trackCount:N0} track(s). Your Selections are ready to play.";
    }

    /// <summary>
    /// Only hides and clears the name editor. The edit-session fields are untouched, so Escape in
    /// the name box leaves an edit in progress.
    /// </summary>
    private void CloseJukeboxPlaylistEditor()
    {
        JukeboxPlaylistNameEditor.Visibility = Visibility.Collapsed;
        JukeboxPlaylistNameBox.Clear();
        JukeboxPlaylistEditorStatusText.Text = string.Empty;
        UpdateJukeboxIndexModeAppearance();
        JukeboxCreatePlaylistButton.Focus();
    }

    /// <summary>
    /// Ignored while an edit is already active, so the saved snapshot of the queue is never
    /// overwritten by a second edit.
    /// </summary>
    private void JukeboxEditPlaylistButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_storeReady || IsEditingJukeboxPlaylist || string.IsNullOrWhiteSpace(_selectedJukeboxPlaylistName))
        {
            return;
        }

        string playlistName = _selectedJukeboxPlaylistName;
        IReadOnlyList<QueueEntry> playlistEntries = _store.LoadPlaylist(playlistName);
        // Confirmation is needed only when something would be lost: queued items, or playback that
        // is active or paused.
        bool playbackIsInterrupted = _queue.Items.Count > 0 || _playbackIsActive || _playbackIsPaused;
        if (playbackIsInterrupted)
        {
            MessageBoxResult confirmation = MessageBox.Show(
                this,
                $"Edit “{playlistName}”?\n\nThis will stop playback and temporarily replace {_queue.Items.Count:N0} waiting selection(s) with the playlist's {playlistEntries.Count:N0} track(s). Cancel Edit will restore the current queue.",
                "Edit playlist",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirmation != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // `ToArray` takes a separate array of the current entries before `Replace`, so Cancel Edit
        // can restore them.
        _queueBeforeJukeboxPlaylistEdit = _queue.Items.ToArray();
        _editingJukeboxPlaylistName = playlistName;
        CancelAllPendingJukeboxCardClicks();
        StopPlayback();
        // The remembered shuffled entry id refers to the queue being replaced, so it is cleared.
        _lastShuffledJukeboxQueueEntryId = null;
        _queue.Replace(playlistEntries);
        JukeboxQueueList.SelectedItem = null;
        UpdateJukeboxPlaylistButtonAppearance();
        StatusText.Text = $"Editing playlist “{playlistName}”. Change Your Selections, then press Save Playlist; Cancel Edit restores the previous queue.";
    }

    /// <summary>
    /// Restores the queue saved when the edit started, or an empty queue if none was saved.
    /// Playback that was stopped for the edit is not restarted.
    /// </summary>
    private void JukeboxCancelPlaylistEditButton_Click(object sender, RoutedEventArgs e)
    {
        if (!IsEditingJukeboxPlaylist)
        {
            return;
        }

        // The name is captured before the field is cleared, because the status message below needs
        // it.
        string editedPlaylistName = _editingJukeboxPlaylistName!;
        IReadOnlyList<QueueEntry> restoredQueue = _queueBeforeJukeboxPlaylistEdit ?? Array.Empty<QueueEntry>();
        JukeboxPlaylistNameEditor.Visibility = Visibility.Collapsed;
        _editingJukeboxPlaylistName = null;
        _queueBeforeJukeboxPlaylistEdit = null;
        _lastShuffledJukeboxQueueEntryId = null;
        _queue.Replace(restoredQueue);
        JukeboxPlaylistNameBox.Clear();
        JukeboxPlaylistEditorStatusText.Text = string.Empty;
        UpdateJukeboxIndexModeAppearance();
        StatusText.Text = $"Cancelled edits to “{editedPlaylistName}” and restored {restoredQueue.Count:N0} previous queue item(s).";
        JukeboxCreatePlaylistButton.Focus();
    }

    /// <summary>
    /// Appends a playlist to the end of the queue rather than replacing it. Entries are kept only
    /// if flagged available and their file exists right now. For example, 10 entries with 2 missing
    /// files append 8 and report 2 skipped.
    /// </summary>
    private void JukeboxAddPlaylistToQueueButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_storeReady || IsEditingJukeboxPlaylist || string.IsNullOrWhiteSpace(_selectedJukeboxPlaylistName))
        {
            return;
        }

        string playlistName = _selectedJukeboxPlaylistName;
        IReadOnlyList<QueueEntry> playlistEntries = _store.LoadPlaylist(playlistName);
        var availableEntries = playlistEntries
            .Where(entry => entry.Media.IsAvailable && File.Exists(entry.Media.FilePath))
            .ToArray();
        int unavailableCount = playlistEntries.Count - availableEntries.Length;
        IReadOnlyList<QueueEntry> added = _queue.AppendCopies(availableEntries);
        // Nothing appended means either the playlist holds no entries or every entry was filtered
        // out; the message tells these apart.
        if (added.Count == 0)
        {
            StatusText.Text = playlistEntries.Count == 0
                ? $"Playlist “{playlistName}” is empty."
                : $"No tracks from “{playlistName}” are currently available. Reconnect the media drive or rescan its folder.";
            return;
        }

        // The first appended entry is selected and scrolled into view; its card is found by the id
        // returned from `AppendCopies`.
        JukeboxQueueCard? selectedCard = JukeboxQueueItems.FirstOrDefault(item => item.Id == added[0].Id);
        if (selectedCard is not null)
        {
            JukeboxQueueList.SelectedItem = selectedCard;
            JukeboxQueueList.ScrollIntoView(selectedCard);
        }

        StatusText.Text = unavailableCount == 0
            ? $"Added {added.Count:N0} track(s) from “{playlistName}” to the end of Your Selections."
            : $"Added {added.Count:N0} available track(s) from “{playlistName}”; skipped {unavailableCount:N0} unavailable track(s).";
    }

    /// <summary>
    /// A second save path, driven by `PlaylistNameBox`. A blank name after trimming is rejected.
    /// </summary>
    private void SavePlaylistButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_storeReady)
        {
            return;
        }

        string playlistName = PlaylistNameBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(playlistName))
        {
            StatusText.Text = "Enter a playlist name before saving the queue.";
            PlaylistNameBox.Focus();
            return;
        }

        // Unlike the jukebox editor, this path saves immediately with no prompt when the name
        // already exists.
        SaveCurrentQueueAsPlaylist(playlistName);
    }

    private void LoadPlaylistButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_storeReady || PlaylistSelector.SelectedItem is not string playlistName)
        {
            StatusText.Text = "Choose a saved playlist first.";
            return;
        }

        LoadPlaylistByName(playlistName);
    }

    /// <summary>
    /// After the refresh, selects the matching stored name; if none matches, the selection becomes
    /// null.
    /// </summary>
    private void SaveCurrentQueueAsPlaylist(string name)
    {
        _store.SavePlaylist(name, _queue.Items);
        RefreshPlaylistNames();
        PlaylistSelector.SelectedItem = PlaylistNames
            .FirstOrDefault(item => string.Equals(item, name, StringComparison.CurrentCultureIgnoreCase));
        StatusText.Text = $"Saved the current queue as playlist “{name}”.";
    }

    /// <summary>
    /// Replaces the whole queue with the stored entries without filtering out unavailable files,
    /// unlike the add-to-queue button.
    /// </summary>
    private void LoadPlaylistByName(string name)
    {
        var entries = _store.LoadPlaylist(name);
        _queue.Replace(entries);
        PlaylistSelector.SelectedItem = PlaylistNames
            .FirstOrDefault(item => string.Equals(item, name, StringComparison.CurrentCultureIgnoreCase));
        StatusText.Text = $"Loaded playlist “{name}” with {entries.Count:N0} item(s).";
    }

    /// <summary>
    /// The list is cleared first, so it ends up empty when the store is not ready. In that case the
    /// jukebox playlist buttons are not rebuilt.
    /// </summary>
    private void RefreshPlaylistNames()
    {
        PlaylistNames.Clear();
        if (!_storeReady)
        {
            return;
        }

        foreach (string name in _store.LoadPlaylistNames())
        {
            PlaylistNames.Add(name);
        }

        RebuildJukeboxPlaylistButtons();
    }

    /// <summary>
    /// Plays a single file picked in a dialog, without adding it to the queue.
    /// </summary>
    private void OpenFileButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Open media",
            CheckFileExists = true,
            Multiselect = false,
            Filter = "Media files|*.mp3;*.wav;*.flac;*.aac;*.m4a;*.ogg;*.opus;*.wma;*.mp4;*.mkv;*.avi;*.mov;*.mpeg;*.mpg;*.m4v;*.webm;*.wmv|All files|*.*"
        };

        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // A file the classifier does not recognise, for example one chosen under "All files", is
        // treated as audio.
        var kind = MediaClassifier.TryClassify(dialog.FileName, out MediaKind classifiedKind)
            ? classifiedKind
            : MediaKind.Audio;
        var item = new MediaItem(
            Path.GetFileNameWithoutExtension(dialog.FileName),
            dialog.FileName,
            kind,
            null,
            IsAvailable: true);
        PlayItem(item);
    }

    /// <summary>
    /// Returns false, with a status message, when playback cannot start. Checks run in order:
    /// network mode or a busy network session, an active playlist edit, a missing engine, then a
    /// missing file.
    /// </summary>
    private bool PlayItem(MediaItem item, string? singerName = null)
    {
        if (_currentMode is HostMode.Iptv or HostMode.Radio or HostMode.Podcasts
            || _iptvSession?.IsBusy == true
            || _radioSession?.IsBusy == true
            || _podcastSession?.IsBusy == true)
        {
            StatusText.Text = "Leave network playback and allow its stream to stop before starting local media.";
            return false;
        }

        if (IsEditingJukeboxPlaylist)
        {
            StatusText.Text = "Finish or cancel playlist editing before starting playback.";
            return false;
        }

        if (_libVlc is null)
        {
            StatusText.Text = "The playback engine is not available.";
            return false;
        }

        if (!File.Exists(item.FilePath))
        {
            StatusText.Text = $"The media file is missing: {item.FilePath}";
            return false;
        }

        try
        {
            // Incrementing the generation makes identity checks from the previous item fail.
            // Automatic advance stays suppressed until after `Play()` while the old media is
            // stopped and swapped out.
            _automaticAdvancePending = false;
            _playbackGeneration++;
            _suppressAutomaticAdvance = true;
            // Key and tempo return to defaults for every new item, so they never carry over to the
            // next song.
            _karaokePlaybackSettings = new KaraokePlaybackSettings();
            EnsureMainMediaPlayerFor(item);
            _karaokePitchAudioOutput?.SetPitchSemitones(_karaokePlaybackSettings.KeySemitones);
            if (_mediaPlayer is null)
            {
                throw new InvalidOperationException("The playback engine could not be prepared.");
            }

            // The old media is disposed only after the player stops, and before the new media
            // object is created and assigned.
            _mediaPlayer.Stop();
            _currentMedia?.Dispose();
            _currentMedia = LibVlcMediaFactory.Create(_libVlc, item);
            _currentItem = item;
            _currentSinger = string.IsNullOrWhiteSpace(singerName) ? null : singerName.Trim();
            _mediaPlayer.Media = _currentMedia;
            PrepareMainVideoSurface();
            _mediaPlayer.Mute = false;
            _mediaPlayer.Play();
            // Subtitle delay and rate are applied after `Play()`, using the fresh karaoke settings
            // set above.
            ApplyCurrentSubtitleDelay();
            ApplyCurrentPlaybackRate();
            _suppressAutomaticAdvance = false;
            _playbackIsActive = true;
            _playbackIsPaused = false;
            // The position slider is reset to the 0–1 range with both time labels at "00:00" until
            // the new item reports its length.
            JukeboxPlaybackSlider.Minimum = 0d;
            JukeboxPlaybackSlider.Maximum = 1d;
            JukeboxPlaybackSlider.Value = 0d;
            JukeboxPlaybackElapsedText.Text = "00:00";
            JukeboxPlaybackDurationText.Text = "00:00";
            NowPlayingText.Text = item.Title;
            CurrentSingerText.Text = _currentSinger is null ? string.Empty : $"Singer: {_currentSinger}";
            UpdateKaraokePlaybackControls();
            UpdateJukeboxPlaybackPanel();
            UpdateVideoDestination();
            UpdateStagePresentation();
            if (_stageWindow is not null)
            {
                // The stage window is synchronised without awaiting; the returned task is
                // discarded.
                _ = SetStagePlaybackAndSynchronizeAsync(item, position: 0);
            }
            StatusText.Text = item.Kind == MediaKind.Karaoke && !string.IsNullOrWhiteSpace(_karaokePitchUnavailableReason)
                ? $"Playing karaoke pair. Tempo is ready, but Key is unavailable: {_karaokePitchUnavailableReason}"
                : item.Kind == MediaKind.Karaoke
                    ? $"Playing karaoke pair: {item.FileName} + {Path.GetFileName(item.CompanionFilePath)}"
                    : $"Playing: {item.FilePath}";
            return true;
        }
        catch (Exception ex)
        {
            // On failure, automatic advance stays suppressed and both playback flags are cleared,
            // so the failed item is not treated as playing.
            _suppressAutomaticAdvance = true;
            _playbackIsActive = false;
            _playbackIsPaused = false;
            SetPlaybackStatus("Playback error", "#FF6B6B");
            StatusText.Text = $"This item could not be played: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Only karaoke items use the tempo setting; everything else plays at rate 1.
    /// </summary>
    private float CurrentPlaybackRate => _currentItem?.Kind == MediaKind.Karaoke
        ? _karaokePlaybackSettings.TempoRate
        : 1f;

    /// <summary>
    /// For karaoke, lyrics are delayed by the pitch output's latency, converted to media time.
    /// Without a pitch output the delay is zero.
    /// </summary>
    private TimeSpan CurrentSubtitleDelay => _currentItem?.Kind == MediaKind.Karaoke
        ? ScaleMediaClockDelay(_karaokePitchAudioOutput?.EstimatedTotalLatency ?? TimeSpan.Zero, CurrentPlaybackRate)
        : TimeSpan.Zero;

    /// <summary>
    /// Converts a wall-clock delay to media time, which runs `rate` times faster. The rate is
    /// clamped to 0.5–2, and a non-finite rate becomes 1. For example, 200 ms at rate 1.25 gives
    /// 250 ms; rate 3 is clamped to 2, giving 400 ms. Negative results become zero.
    /// </summary>
    private static TimeSpan ScaleMediaClockDelay(TimeSpan wallClockDelay, float playbackRate)
    {
        float safeRate = float.IsFinite(playbackRate)
            ? Math.Clamp(playbackRate, 0.5f, 2f)
            : 1f;
        return TimeSpan.FromTicks((long)Math.Max(0, wallClockDelay.Ticks * safeRate));
    }

    /// <summary>
    /// Subtracts the audio output lag, in media time, from the player's clock. For example, Time
    /// 10000 ms with a 120 ms lag at rate 1.5 gives 10000 − 180 = 9820. The result never goes below
    /// 0.
    /// </summary>
    private long GetAudiblePlaybackPosition(
        LibVLCSharp.Shared.MediaPlayer player,
        TimeSpan? audibleLag = null)
    {
        TimeSpan lag = ScaleMediaClockDelay(
            audibleLag ?? _karaokePitchAudioOutput?.AudibleLag ?? TimeSpan.Zero,
            CurrentPlaybackRate);
        return Math.Max(0, player.Time - (long)lag.TotalMilliseconds);
    }

    /// <summary>
    /// True only when the same player instance, the same `MediaItem` reference and the same
    /// generation are all still current. Any later `PlayItem` call breaks the generation match.
    /// </summary>
    private bool IsCurrentPlaybackOperation(LibVLCSharp.Shared.MediaPlayer player, MediaItem item, long generation)
        => player is not null && ReferenceEquals(player, _mediaPlayer) && ReferenceEquals(item, _currentItem)
            && generation == _playbackGeneration;

    private bool IsCurrentPlaybackIdentity(MediaItem item, long generation)
        => ReferenceEquals(item, _currentItem) && generation == _playbackGeneration;

    /// <summary>
    /// Additionally requires the player to be in the expected state, so an event from a replaced
    /// player or generation is discarded.
    /// </summary>
    private bool IsCurrentPlayerEvent(LibVLCSharp.Shared.MediaPlayer player, long generation, VLCState expectedState)
        => ReferenceEquals(player, _mediaPlayer)
            && generation == _playbackGeneration
            && player.State == expectedState;

    /// <summary>
    /// A transition counts only when its marker equals the current generation; 0 means no marker is
    /// set. The 64-bit values are read through `Interlocked` so each read is atomic.
    /// </summary>
    private bool IsPlaybackTransitionInProgress
    {
        get
        {
            long playbackGeneration = Interlocked.Read(ref _playbackGeneration);
            long transitionGeneration = Interlocked.Read(ref _playbackTransitionGeneration);
            long switchGeneration = Interlocked.Read(ref _audioOutputSwitchGeneration);
            return (transitionGeneration != 0 && transitionGeneration == playbackGeneration)
                || (switchGeneration != 0 && switchGeneration == playbackGeneration);
        }
    }

    /// <summary>
    /// The audio device selector is disabled while a transition for this generation is marked.
    /// </summary>
    private void BeginPlaybackTransition(long generation)
    {
        Interlocked.Exchange(ref _playbackTransitionGeneration, generation);
        if (AudioDeviceSelector is not null)
        {
            AudioDeviceSelector.IsEnabled = false;
        }
    }

    /// <summary>
    /// `CompareExchange` clears the marker only if it still holds this generation, so an older
    /// transition cannot end a newer one. The selector is re-enabled only when no audio output
    /// switch is marked.
    /// </summary>
    private void EndPlaybackTransition(long generation)
    {
        if (Interlocked.CompareExchange(ref _playbackTransitionGeneration, 0, generation) == generation
            && Interlocked.Read(ref _audioOutputSwitchGeneration) == 0
            && AudioDeviceSelector is not null)
        {
            AudioDeviceSelector.IsEnabled = true;
        }
    }

    private void BeginAudioOutputSwitch(long generation) =>
        Interlocked.Exchange(ref _audioOutputSwitchGeneration, generation);

    /// <summary>
    /// Clears the switch marker only if it still matches this generation. Unlike
    /// `EndPlaybackTransition`, this does not touch the selector.
    /// </summary>
    private void EndAudioOutputSwitch(long generation) =>
        Interlocked.CompareExchange(ref _audioOutputSwitchGeneration, 0, generation);

    /// <summary>
    /// Polls up to 120 times at 25 ms intervals, about 3 seconds, until the player is playing with
    /// a known length. Returns false early once another operation has replaced this one, and checks
    /// once more after the last delay.
    /// </summary>
    private async Task<bool> WaitForMainPlaybackStartAsync(LibVLCSharp.Shared.MediaPlayer player, MediaItem item, long generation)
    {
        for (int attempt = 0; attempt < 120; attempt++)
        {
            if (!IsCurrentPlaybackOperation(player, item, generation))
            {
                return false;
            }

            if (player.State == VLCState.Playing && player.Length > 0)
            {
                return true;
            }

            await Task.Delay(25);
        }

        return IsCurrentPlaybackOperation(player, item, generation)
            && player.State == VLCState.Playing
            && player.Length > 0;
    }

    private void ApplyCurrentSubtitleDelay()
    {
        TimeSpan delay = CurrentSubtitleDelay;
        // `SetSpuDelay` takes microseconds, so 250 ms becomes 250000; negative values are floored
        // to 0.
        _mediaPlayer?.SetSpuDelay((long)Math.Max(0, delay.TotalMilliseconds * 1000.0));
        _stageWindow?.SetSubtitleDelay(delay);
    }

    private bool ApplyCurrentPlaybackRate()
    {
        float rate = CurrentPlaybackRate;
        // LibVLC's `SetRate` returns 0 on success. A missing player or stage window counts as
        // accepted, so the result is false only when an existing target rejects the rate.
        bool playerAccepted = _mediaPlayer is null || _mediaPlayer.SetRate(rate) == 0;
        bool stageAccepted = _stageWindow?.SetPlaybackRate(rate) ?? true;
        return playerAccepted & stageAccepted;
    }

    private void KaraokeKeyDownButton_Click(object sender, RoutedEventArgs e) => AdjustKaraokeKey(-1);

    private void KaraokeKeyUpButton_Click(object sender, RoutedEventArgs e) => AdjustKaraokeKey(1);

    /// <summary>
    /// Key changes need a playing karaoke item and a pitch output. Without a pitch output, the
    /// reason is reported and the buttons are refreshed.
    /// </summary>
    private void AdjustKaraokeKey(int semitoneDelta)
    {
        if (_currentItem?.Kind != MediaKind.Karaoke || _mediaPlayer is null)
        {
            StatusText.Text = "Start a karaoke song before changing its key.";
            return;
        }

        if (_karaokePitchAudioOutput is null)
        {
            StatusText.Text = string.IsNullOrWhiteSpace(_karaokePitchUnavailableReason)
                ? "Key control is unavailable for this track. Tempo control is still ready."
                : $"Key control is unavailable: {_karaokePitchUnavailableReason}";
            UpdateKaraokePlaybackControls();
            return;
        }

        var updated = _karaokePlaybackSettings.AdjustKey(semitoneDelta);
        // When `AdjustKey` returns the same key value, nothing is applied or reported.
        if (updated.KeySemitones == _karaokePlaybackSettings.KeySemitones)
        {
            return;
        }

        _karaokePlaybackSettings = updated;
        _karaokePitchAudioOutput.SetPitchSemitones(updated.KeySemitones);
        UpdateKaraokePlaybackControls();
        StatusText.Text = $"Song key set to {updated.KeyLabel} semitone(s). Tempo remains {updated.TempoPercent}%.";
    }

    private void KaraokeTempoDownButton_Click(object sender, RoutedEventArgs e) => AdjustKaraokeTempo(-5);

    private void KaraokeTempoUpButton_Click(object sender, RoutedEventArgs e) => AdjustKaraokeTempo(5);

    /// <summary>
    /// Tempo moves in steps of 5 percentage points and does not need the pitch output.
    /// </summary>
    private void AdjustKaraokeTempo(int percentagePointDelta)
    {
        if (_currentItem?.Kind != MediaKind.Karaoke || _mediaPlayer is null)
        {
            StatusText.Text = "Start a karaoke song before changing its tempo.";
            return;
        }

        var updated = _karaokePlaybackSettings.AdjustTempo(percentagePointDelta);
        if (updated.TempoPercent == _karaokePlaybackSettings.TempoPercent)
        {
            return;
        }

        // The new tempo is stored even if the player rejects it. The subtitle delay is applied
        // after the rate because it is scaled by that rate.
        _karaokePlaybackSettings = updated;
        bool rateApplied = ApplyCurrentPlaybackRate();
        ApplyCurrentSubtitleDelay();
        UpdateKaraokePlaybackControls();
        StatusText.Text = rateApplied
            ? $"Song tempo set to {updated.TempoPercent}%. Key remains {updated.KeyLabel}."
            : $"Tempo is set to {updated.TempoPercent}% and will be retried when playback resumes.";
    }

    private void KaraokeResetSoundButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentItem?.Kind != MediaKind.Karaoke || _mediaPlayer is null)
        {
            StatusText.Text = "Start a karaoke song before resetting its sound.";
            return;
        }

        // Pitch is reset only when a pitch output exists; rate and subtitle delay are reapplied in
        // the same order as for tempo changes.
        _karaokePlaybackSettings = _karaokePlaybackSettings.Reset();
        _karaokePitchAudioOutput?.SetPitchSemitones(_karaokePlaybackSettings.KeySemitones);
        bool rateApplied = ApplyCurrentPlaybackRate();
        ApplyCurrentSubtitleDelay();
        UpdateKaraokePlaybackControls();
        StatusText.Text = rateApplied
            ? "Song key and tempo reset to their original values."
            : "Song key was reset; normal tempo will be retried when playback resumes.";
    }

    /// <summary>
    /// Returns early if the key label control is null. Each up or down button is enabled only while
    /// the setting is strictly inside its limit, so a button disables when its limit is reached.
    /// </summary>
    private void UpdateKaraokePlaybackControls()
    {
        if (KaraokeKeyValueText is null)
        {
            return;
        }

        KaraokeKeyValueText.Text = _karaokePlaybackSettings.KeyLabel;
        KaraokeTempoValueText.Text = $"{_karaokePlaybackSettings.TempoPercent}%";

        bool karaokeStarted = _currentItem?.Kind == MediaKind.Karaoke && _mediaPlayer is not null;
        bool keyAvailable = karaokeStarted && _karaokePitchAudioOutput is not null;
        KaraokeKeyDownButton.IsEnabled = keyAvailable && _karaokePlaybackSettings.KeySemitones > KaraokePlaybackSettings.MinimumKeySemitones;
        KaraokeKeyUpButton.IsEnabled = keyAvailable && _karaokePlaybackSettings.KeySemitones < KaraokePlaybackSettings.MaximumKeySemitones;
        KaraokeTempoDownButton.IsEnabled = karaokeStarted && _karaokePlaybackSettings.TempoPercent > KaraokePlaybackSettings.MinimumTempoPercent;
        KaraokeTempoUpButton.IsEnabled = karaokeStarted && _karaokePlaybackSettings.TempoPercent < KaraokePlaybackSettings.MaximumTempoPercent;
        // Reset is enabled only when the settings differ from a freshly constructed default, as
        // decided by the type's `!=` operator.
        KaraokeResetSoundButton.IsEnabled = karaokeStarted && _karaokePlaybackSettings != new KaraokePlaybackSettings();

        // The hint names whichever feature is missing: no karaoke song started, or no pitch output
        // for Key.
        KaraokeSoundControlHint.Text = !karaokeStarted
            ? "Start a karaoke song to use Key and Tempo"
            : !keyAvailable
                ? "Tempo is ready • Key needs a compatible Windows audio output"
                : "Key and Tempo affect this backing track only • resets on the next song";
        RefreshSoundStudioWindow();
    }
}
