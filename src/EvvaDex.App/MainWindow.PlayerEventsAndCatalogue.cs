/*
 * Connects LibVLC player events to the window's playback state and manages the main player's
 * lifetime. It also loads, scans, filters and summarizes the saved media catalogue, and restores
 * jukebox skin and lighting settings. Player events arrive off the UI thread, so each handler
 * records _playbackGeneration and then marshals to the Dispatcher, where events from a replaced
 * player or an older generation are dropped. Bumping _playbackGeneration before the player is
 * swapped or the queue advances is what makes queued events stale. Every catalogue change goes
 * through _store.SaveScan and then LoadSavedCatalogue, which refills _allMedia and reruns the
 * filters.
 */
using Microsoft.Win32;
using LibVLCSharp.Shared;
using LibVLCSharp.WPF;
using EvvaDex.Core.Media;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using NAudio.Wave;
using Point = System.Windows.Point;

namespace EvvaDex.App;

public partial class MainWindow
{
    /// <summary>
    /// Each handler is wrapped in a named lambda, and the same delegate instances are kept in a
    /// detach closure keyed by the player. Without the stored instances, -= could not remove
    /// anonymous subscriptions.
    /// </summary>
    private void AttachMainMediaPlayerEvents(LibVLCSharp.Shared.MediaPlayer player)
    {
        // The lambda passes the captured player rather than the event's own sender, so each
        // handler's sender type check sees this exact player.
        EventHandler<MediaPlayerTimeChangedEventArgs> playerTimeChanged =
            (_, e) => MediaPlayer_TimeChanged(player, e);
        EventHandler<MediaPlayerLengthChangedEventArgs> playerLengthChanged =
            (_, e) => MediaPlayer_LengthChanged(player, e);
        EventHandler<EventArgs> playerPlaying =
            (_, e) => MediaPlayer_Playing(player, e);
        EventHandler<EventArgs> playerPaused =
            (_, e) => MediaPlayer_Paused(player, e);
        EventHandler<EventArgs> playerStopped =
            (_, e) => MediaPlayer_Stopped(player, e);
        EventHandler<EventArgs> playerEncounteredError =
            (_, e) => MediaPlayer_EncounteredError(player, e);
        EventHandler<EventArgs> playerEndReached =
            (_, e) => MediaPlayer_EndReached(player, e);

        player.TimeChanged += playerTimeChanged;
        player.LengthChanged += playerLengthChanged;
        player.Playing += playerPlaying;
        player.Paused += playerPaused;
        player.Stopped += playerStopped;
        player.EncounteredError += playerEncounteredError;
        player.EndReached += playerEndReached;
        // The closure unsubscribes every delegate added above. DetachMainMediaPlayerEvents runs it
        // when the player is discarded.
        _mainPlayerEventDetachments.Add(player, () =>
        {
            player.TimeChanged -= playerTimeChanged;
            player.LengthChanged -= playerLengthChanged;
            player.Playing -= playerPlaying;
            player.Paused -= playerPaused;
            player.Stopped -= playerStopped;
            player.EncounteredError -= playerEncounteredError;
            player.EndReached -= playerEndReached;
        });
    }

    /// <summary>
    /// The entry is removed before the closure is invoked, so a second call for the same player
    /// finds nothing and does nothing.
    /// </summary>
    private void DetachMainMediaPlayerEvents(LibVLCSharp.Shared.MediaPlayer player)
    {
        if (_mainPlayerEventDetachments.Remove(player, out var detach))
        {
            detach();
        }
    }

    private void MediaPlayer_Playing(object? sender, EventArgs e)
    {
        if (sender is not LibVLCSharp.Shared.MediaPlayer player)
        {
            return;
        }

        // The generation is read atomically on the raising thread before marshalling. An event
        // raised before a player swap is therefore judged against the generation at raise time,
        // not at dispatch time.
        var generation = Interlocked.Read(ref _playbackGeneration);
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (!IsCurrentPlayerEvent(player, generation, VLCState.Playing))
            {
                return;
            }

            // Subtitle delay and playback rate are reapplied each time playback starts, before the
            // transition check. Newly opened media gets them even while a transition is still
            // running.
            ApplyCurrentSubtitleDelay();
            ApplyCurrentPlaybackRate();
            // While a transition is in progress, the playing flags and status are left for the
            // transition code to set.
            if (IsPlaybackTransitionInProgress)
            {
                return;
            }

            _playbackIsActive = true;
            _playbackIsPaused = false;
            SetPlaybackStatus("Playing", "#69E69B");
        });
    }

    /// <summary>
    /// Follows the same generation-then-dispatch pattern as MediaPlayer_Playing, marking the
    /// session paused but not active.
    /// </summary>
    private void MediaPlayer_Paused(object? sender, EventArgs e)
    {
        if (sender is not LibVLCSharp.Shared.MediaPlayer player)
        {
            return;
        }

        var generation = Interlocked.Read(ref _playbackGeneration);
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (!IsCurrentPlayerEvent(player, generation, VLCState.Paused))
            {
                return;
            }

            if (IsPlaybackTransitionInProgress)
            {
                return;
            }

            _playbackIsActive = false;
            _playbackIsPaused = true;
            SetPlaybackStatus("Paused", "#FFD166");
        });
    }

    /// <summary>
    /// Clears both flags once the stop is confirmed for the current player and generation. A stop
    /// raised during a transition is ignored for status purposes.
    /// </summary>
    private void MediaPlayer_Stopped(object? sender, EventArgs e)
    {
        if (sender is not LibVLCSharp.Shared.MediaPlayer player)
        {
            return;
        }

        var generation = Interlocked.Read(ref _playbackGeneration);
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (!IsCurrentPlayerEvent(player, generation, VLCState.Stopped))
            {
                return;
            }

            if (IsPlaybackTransitionInProgress)
            {
                return;
            }

            _playbackIsActive = false;
            _playbackIsPaused = false;
            SetPlaybackStatus("Stopped", "#AAB2C0");
        });
    }

    /// <summary>
    /// Unlike the other state handlers, there is no transition check here. An error from the
    /// current player and generation is shown even while a transition is running.
    /// </summary>
    private void MediaPlayer_EncounteredError(object? sender, EventArgs e)
    {
        if (sender is not LibVLCSharp.Shared.MediaPlayer player)
        {
            return;
        }

        var generation = Interlocked.Read(ref _playbackGeneration);
        _ = Dispatcher.InvokeAsync(() =>
        {
            if (!IsCurrentPlayerEvent(player, generation, VLCState.Error))
            {
                return;
            }

            _playbackIsActive = false;
            _playbackIsPaused = false;
            SetPlaybackStatus("Playback error", "#FF6B6B");
        });
    }

    /// <summary>
    /// The cheap checks run on the raising thread first, so ends from a replaced player, during
    /// suppression, or when the state is not Ended never reach the Dispatcher. The same checks are
    /// repeated on the UI thread and again after the drain delay, because the user may start, stop
    /// or swap media in either gap.
    /// </summary>
    private void MediaPlayer_EndReached(object? sender, EventArgs e)
    {
        if (sender is not LibVLCSharp.Shared.MediaPlayer player ||
            !ReferenceEquals(player, _mediaPlayer) ||
            _suppressAutomaticAdvance ||
            player.State != VLCState.Ended)
        {
            return;
        }

        var generation = _playbackGeneration;
        _ = Dispatcher.InvokeAsync(async () =>
        {
            if (!ReferenceEquals(player, _mediaPlayer) ||
                generation != _playbackGeneration ||
                _suppressAutomaticAdvance ||
                player.State != VLCState.Ended)
            {
                return;
            }

            _playbackIsActive = false;
            _playbackIsPaused = false;
            // _automaticAdvancePending marks the drain window, in which the track has ended but
            // the next item has not yet been started.
            _automaticAdvancePending = true;
            SetPlaybackStatus("Finished", "#AAB2C0");
            // The wait uses the pitch output's recommended drain delay when a karaoke output
            // exists, otherwise 200 ms. For example, a plain audio track waits 200 ms before
            // advancing.
            await Task.Delay(_karaokePitchAudioOutput?.RecommendedDrainDelay ?? TimeSpan.FromMilliseconds(200));

            if (ReferenceEquals(player, _mediaPlayer) &&
                generation == _playbackGeneration &&
                !_suppressAutomaticAdvance &&
                player.State == VLCState.Ended)
            {
                _automaticAdvancePending = false;
                // Suppression is turned on and the generation is bumped before advancing. Any
                // duplicate EndReached or leftover state events from the finished run then fail
                // their generation checks.
                _suppressAutomaticAdvance = true;
                _playbackGeneration++;
                // The finished pitch output is captured before PlayNextFromQueue. If nothing plays
                // next and that same output is still current, it is told to go idle. If
                // PlayNextFromQueue installed a different output, the new one is not touched.
                var finishedSession = _karaokePitchAudioOutput;
                if (!PlayNextFromQueue() &&
                    ReferenceEquals(finishedSession, _karaokePitchAudioOutput))
                {
                    finishedSession?.RequestIdle();
                }
            }
        });
    }

    /// <summary>
    /// An existing player is reused only when its karaoke audio-callback mode matches the item. For
    /// example, a Karaoke item after an Audio item forces a new player, but two Audio items in a
    /// row reuse it. A rebuild bumps the generation first so events queued by the old player are
    /// discarded.
    /// </summary>
    private void EnsureMainMediaPlayerFor(MediaItem item)
    {
        var requiresKaraokePitch = item.Kind == MediaKind.Karaoke;
        if (_mediaPlayer is not null && _mediaPlayerUsesKaraokeAudioCallbacks == requiresKaraokePitch)
        {
            return;
        }

        _playbackGeneration++;
        DisposeMainMediaPlayer();
        _karaokePitchUnavailableReason = null;
        try
        {
            _mediaPlayer = CreateMainMediaPlayer(requiresKaraokePitch);
            _mediaPlayerUsesKaraokeAudioCallbacks = requiresKaraokePitch;
        }
        catch (Exception exception) when (requiresKaraokePitch)
        {
            _karaokePitchUnavailableReason = exception.Message;
            _mediaPlayer = CreateMainMediaPlayer(false);
            _mediaPlayerUsesKaraokeAudioCallbacks = false;
        }
        VideoOutput.MediaPlayer = _mediaPlayer;
        // DisposeMainMediaPlayer cleared the pitch output, so it is non-null only if creation set
        // one. Without it, the user's selected audio device is applied to the engine quietly. With
        // one that reports a device warning, the status notes the Windows default device is used.
        if (_karaokePitchAudioOutput is null)
        {
            ApplySelectedAudioOutputToPlaybackEngine(announce: false);
        }
        else if (!string.IsNullOrWhiteSpace(_karaokePitchAudioOutput.DeviceWarning))
        {
            AudioDeviceStatus.Text = "Using Windows default for Key control";
        }

        UpdateKaraokePlaybackControls();
    }

    /// <summary>
    /// The field and the video view are cleared first so nothing else reaches the dying player.
    /// Events are detached before Stop, so the resulting Stopped event never reaches the status
    /// handlers. The media, then the player, then the pitch output are disposed.
    /// </summary>
    private void DisposeMainMediaPlayer()
    {
        var player = _mediaPlayer;
        _mediaPlayer = null;
        VideoOutput.MediaPlayer = null;
        if (player is not null)
        {
            DetachMainMediaPlayerEvents(player);
            try
            {
                player.Stop();
            }
            catch
            {
                // Replaced media is being discarded anyway; a stop failure must not prevent cleanup.
            }
        }

        _currentMedia?.Dispose();
        _currentMedia = null;
        player?.Dispose();
        _karaokePitchAudioOutput?.Dispose();
        _karaokePitchAudioOutput = null;
    }

    private void KaraokePitchAudioOutput_Faulted(KaraokePitchAudioOutput source, string message)
    {
        // Fault reports can arrive off the UI thread. The fault is acted on only if the faulting
        // output is still the current one, so faults from a disposed output are ignored.
        _ = Dispatcher.InvokeAsync(async () =>
        {
            if (ReferenceEquals(source, _karaokePitchAudioOutput))
            {
                await ContinueKaraokeWithoutKeyAsync(source, message);
            }
        });
    }

    /// <summary>
    /// Replaces the in-memory catalogue with the stored one and rebuilds the jukebox browse models,
    /// both filters and the host catalogue. The summary is skipped when its text block does not
    /// exist yet.
    /// </summary>
    private void LoadSavedCatalogue()
    {
        _allMedia.Clear();
        foreach (var media in _store.LoadCatalogue())
        {
            _allMedia.Add(media);
        }
        RebuildJukeboxBrowseModels();
        ApplySearchFilter();
        ApplyJukeboxFilter();
        if (LibrarySummary is not null)
        {
            UpdateLibrarySummary();
        }
        RefreshKaraokeHostCatalogue();
    }
    /// <summary>
    /// Performs a one-time rescan of saved folders, gated by a setting that reads "complete" in any
    /// casing. It returns early if the store is unavailable, no available audio items exist, or no
    /// saved folder exists. In those cases the setting stays unset, so the rescan is attempted
    /// again on a later call.
    /// </summary>
    private async Task EnrichLegacyCatalogueAsync()
    {
        if (!_storeReady ||
            string.Equals(_store.GetSetting(JukeboxLocalMetadataSettingKey), "complete",
                StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        var musicItems = _allMedia
            .Where(item => item.IsAvailable && item.Kind == MediaKind.Audio)
            .ToArray();
        if (musicItems.Length == 0)
        {
            return;
        }

        // Only folders that currently exist are rescanned here; disconnected ones keep their
        // stored entries.
        var folders = _store.LoadLibraryFolders()
            .Where(Directory.Exists)
            .ToArray();
        if (folders.Length == 0)
        {
            return;
        }

        SetAddFolderButtonsBusy(true);
        RefreshFoldersButton.IsEnabled = false;
        RefreshFoldersButton.Content = "Preparing library…";
        StatusText.Text = "Preparing album names, local artwork and genres for the first time. Your music files remain untouched…";
        try
        {
            // Folders are scanned and saved one at a time on the thread pool, keeping the UI
            // responsive. The completion flag is written only after every folder is saved, so a
            // failure part-way leaves it unset and the work is retried.
            foreach (var folder in folders)
            {
                var items = await Task.Run(() => _scanner.Scan(folder));
                await Task.Run(() => _store.SaveScan(folder, items));
            }
            _store.SetSetting(JukeboxLocalMetadataSettingKey, "complete");
            LoadSavedCatalogue();
            // The track count is read after LoadSavedCatalogue, so it reflects the rebuilt jukebox
            // cards.
            StatusText.Text = $"Albums, local artwork and genres are ready for {_allJukeboxTrackCards.Count:N0} music track(s). Original files were not changed.";
        }
        catch (Exception exception)
        {
            StatusText.Text = "EvvaDex kept the existing catalogue, but library preparation could not finish: " +
                              exception.Message;
        }
        finally
        {
            SetAddFolderButtonsBusy(false);
            RefreshFoldersButton.IsEnabled = true;
            RefreshFoldersButton.Content = "Rescan all";
        }
    }
    /// <summary>
    /// Both add-folder buttons share AddMediaFolderAsync. It catches its own scan and save errors,
    /// so these async void handlers do not surface exceptions from that work.
    /// </summary>
    private async void ScanLibraryButton_Click(object sender, RoutedEventArgs e)
    {
        await AddMediaFolderAsync();
    }
    private async void JukeboxAddFolderButton_Click(object sender, RoutedEventArgs e)
    {
        await AddMediaFolderAsync();
    }
    /// <summary>
    /// Requires the store, then asks for one folder with a dialog title that depends on the mode.
    /// The folder is scanned and saved off the UI thread, the catalogue is reloaded, and the report
    /// is tailored to the mode. For example, 12 saved items with no audio in media-player mode
    /// produce the "no music tracks" message.
    /// </summary>
    private async Task AddMediaFolderAsync()
    {
        if (!_storeReady)
        {
            StatusText.Text = "The catalogue database must be available before a folder can be saved.";
            return;
        }

        var folderDialog = new OpenFolderDialog
        {
            Title = _currentMode == HostMode.Karaoke
                ? "Choose a folder containing karaoke MP3 + CDG pairs"
                : "Choose a folder containing your media",
            Multiselect = false
        };
        if (folderDialog.ShowDialog(this) != true)
        {
            return;
        }

        SetAddFolderButtonsBusy(true);
        StatusText.Text = "Reading " + folderDialog.FolderName + " without changing any files…";
        try
        {
            var items = await Task.Run(() => _scanner.Scan(folderDialog.FolderName));
            await Task.Run(() => _store.SaveScan(folderDialog.FolderName, items));
            LoadSavedCatalogue();
            // The counts come from the fresh scan result, not the reloaded catalogue, so they
            // describe only the folder just added.
            var musicTrackCount = items.Count(item => item.Kind == MediaKind.Audio);
            StatusText.Text = _currentMode == HostMode.Karaoke
                ? $"Folder added: {items.Count(item => item.Kind == MediaKind.Karaoke):N0} karaoke song(s) found. Choose a song, enter a singer, then add it to the rotation."
                : musicTrackCount == 0
                    ? $"Saved {items.Count:N0} supported item(s) from {folderDialog.FolderName}, but no music tracks were found for Jukebox Mode. Original files were not changed."
                    : $"Saved {items.Count:N0} supported item(s) from {folderDialog.FolderName}; {musicTrackCount:N0} music track(s) are ready in Jukebox Mode. Original files were not changed.";
        }
        catch (Exception exception)
        {
            StatusText.Text = "The folder could not be scanned: " + exception.Message;
        }
        finally
        {
            SetAddFolderButtonsBusy(false);
        }
    }
    /// <summary>
    /// Restores the main button's label according to the current mode when leaving the busy state.
    /// Both jukebox add buttons share the same busy text.
    /// </summary>
    private void SetAddFolderButtonsBusy(bool isBusy)
    {
        ScanLibraryButton.IsEnabled = !isBusy;
        ScanLibraryButton.Content = isBusy
            ? "Scanning safely…"
            : _currentMode == HostMode.Karaoke
                ? "Add karaoke folder"
                : "Add folder";
        JukeboxAddFolderButton.IsEnabled = !isBusy;
        JukeboxAddFolderButton.Content = isBusy ? "SCANNING SAFELY…" : "ADD MUSIC FOLDER";
        JukeboxEmptyAddFolderButton.IsEnabled = !isBusy;
        JukeboxEmptyAddFolderButton.Content = isBusy ? "SCANNING SAFELY…" : "ADD MUSIC FOLDER";
    }
    /// <summary>
    /// Rescans every saved folder in order. A folder that no longer exists is saved with an empty
    /// item list and counted as disconnected. For example, three folders with 40, 0 (missing) and
    /// 25 items report "65 available item(s); 1 folder(s) are disconnected".
    /// </summary>
    private async void RefreshFoldersButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_storeReady)
        {
            StatusText.Text = "The catalogue database must be available before folders can be rescanned.";
            return;
        }

        var folders = _store.LoadLibraryFolders();
        if (folders.Count == 0)
        {
            StatusText.Text = "Add a media folder before using Rescan all.";
            return;
        }

        ScanLibraryButton.IsEnabled = false;
        RefreshFoldersButton.IsEnabled = false;
        RefreshFoldersButton.Content = "Rescanning…";
        try
        {
            var discovered = 0;
            var disconnected = 0;
            foreach (var folder in folders)
            {
                StatusText.Text = "Safely rescanning " + folder + "…";
                var items = Directory.Exists(folder)
                    ? await Task.Run(() => _scanner.Scan(folder))
                    : Array.Empty<MediaItem>();
                if (!Directory.Exists(folder))
                {
                    disconnected++;
                }
                discovered += items.Count;
                await Task.Run(() => _store.SaveScan(folder, items));
            }
            LoadSavedCatalogue();
            StatusText.Text = disconnected == 0
                ? $"Rescan complete: {discovered:N0} available item(s) across {folders.Count:N0} folder(s)."
                : $"Rescan complete: {discovered:N0} available item(s); {disconnected:N0} folder(s) are disconnected.";
        }
        catch (Exception exception)
        {
            StatusText.Text = "The catalogue rescan could not finish: " + exception.Message;
        }
        finally
        {
            ScanLibraryButton.IsEnabled = true;
            RefreshFoldersButton.IsEnabled = true;
            RefreshFoldersButton.Content = "Rescan all";
        }
    }
    /// <summary>
    /// The folder manager is modal and owned by this window. The catalogue is reloaded only when
    /// the dialog reports a change, using its message if it supplied one.
    /// </summary>
    private void ManageFoldersButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_storeReady)
        {
            StatusText.Text = "The catalogue database must be available before folders can be managed.";
            return;
        }

        var manager = new LibraryFoldersWindow(_store, _scanner)
        {
            Owner = this
        };
        manager.ShowDialog();
        if (manager.CatalogueChanged)
        {
            LoadSavedCatalogue();
            StatusText.Text = manager.ResultMessage ?? "The saved media folders were updated. Media files were untouched.";
        }
    }
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplySearchFilter();
    }
    private void ShowMissingCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        ApplySearchFilter();
    }
    /// <summary>
    /// The guard ignores selections made by ApplyLibraryModePresentation. In media-player mode a
    /// user choice is remembered, with a missing tag stored as "All", so it can be restored after
    /// visiting karaoke mode.
    /// </summary>
    private void LibraryKindFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_applyingModeLibraryFilter)
        {
            return;
        }

        if (_currentMode == HostMode.MediaPlayer)
        {
            _mediaPlayerLibraryKindTag = GetSelectedLibraryKindTag() ?? "All";
        }

        ApplySearchFilter();
    }
    /// <summary>
    /// The null check skips calls made before the controls exist. A tag that does not parse as a
    /// MediaKind gives no kind restriction. A missing checkbox or an unset check state counts as
    /// showing missing items, because only an explicit false hides them.
    /// </summary>
    private void ApplySearchFilter()
    {
        if (SearchBox is null)
        {
            return;
        }

        var kindFilter = Enum.TryParse(
            GetSelectedLibraryKindTag(),
            ignoreCase: true,
            out MediaKind selectedKind)
            ? selectedKind
            : (MediaKind?)null;
        var filteredItems = StandardLibraryCatalogueFilter.Apply(
            _allMedia,
            _currentMode,
            ShowMissingCheckBox?.IsChecked != false,
            SearchBox.Text,
            kindFilter);

        // VisibleMedia is refilled in place, so anything bound to the collection sees the change.
        VisibleMedia.Clear();
        foreach (var media in filteredItems)
        {
            VisibleMedia.Add(media);
        }

        if (LibrarySummary is not null)
        {
            UpdateLibrarySummary();
        }

        RefreshMediaLibrary();
    }

    private string? GetSelectedLibraryKindTag()
    {
        return (LibraryKindFilter?.SelectedItem as ComboBoxItem)?.Tag as string;
    }

    /// <summary>
    /// Karaoke mode forces the "Karaoke" filter and locks the combo; other modes restore the
    /// remembered media-player tag. If no item carries the target tag, the selection is left
    /// unchanged. The guard is cleared in finally so a failure cannot leave selection changes
    /// ignored.
    /// </summary>
    private void ApplyLibraryModePresentation(HostMode mode)
    {
        if (LibraryKindFilter is null)
        {
            return;
        }

        var showingKaraoke = mode == HostMode.Karaoke;
        var targetTag = showingKaraoke ? "Karaoke" : _mediaPlayerLibraryKindTag;

        _applyingModeLibraryFilter = true;
        try
        {
            var filter = LibraryKindFilter.Items
                .OfType<ComboBoxItem>()
                .FirstOrDefault(item => string.Equals(
                    item.Tag as string,
                    targetTag,
                    StringComparison.OrdinalIgnoreCase));
            if (filter is not null)
            {
                LibraryKindFilter.SelectedItem = filter;
            }
        }
        finally
        {
            _applyingModeLibraryFilter = false;
        }

        LibraryKindFilter.IsEnabled = !showingKaraoke;
        LibraryKindFilter.ToolTip = showingKaraoke
            ? "Karaoke Mode shows karaoke tracks only"
            : "Choose which kind of media to show";
        LibraryTitleText.Text = showingKaraoke ? "KARAOKE SONGS" : "YOUR LIBRARY";
        AddSelectedToQueueButton.Content = showingKaraoke ? "Add karaoke request" : "Add selected to queue";
        SearchBox.ToolTip = showingKaraoke ? "Search the karaoke catalogue" : "Search the saved catalogue";
        ScanLibraryButton.Content = showingKaraoke ? "Add karaoke folder" : "Add folder";
        ApplySearchFilter();
    }
    /// <summary>
    /// For example, 100 saved, 90 available, 5 karaoke and 30 visible produce "30 shown • 100 saved
    /// • 10 missing • 5 karaoke". The "shown" part is dropped when every item is visible, and the
    /// "missing" part when nothing is missing.
    /// </summary>
    private void UpdateLibrarySummary()
    {
        var availableCount = _allMedia.Count(item => item.IsAvailable);
        var missingCount = _allMedia.Count - availableCount;
        var karaokeCount = _allMedia.Count(item => item.Kind == MediaKind.Karaoke);
        var visibleText = VisibleMedia.Count == _allMedia.Count ? string.Empty : $"{VisibleMedia.Count:N0} shown  •  ";
        LibrarySummary.Text = missingCount == 0
            ? $"{visibleText}{_allMedia.Count:N0} saved  •  {karaokeCount:N0} karaoke"
            : $"{visibleText}{_allMedia.Count:N0} saved  •  {missingCount:N0} missing  •  {karaokeCount:N0} karaoke";
    }
    /// <summary>
    /// The selector is set while _loadingJukeboxSkin is true, and the skin is applied explicitly
    /// afterwards. The saved ID is matched in any casing, falling back to the first skin when none
    /// matches or the store is unavailable.
    /// </summary>
    private void InitializeJukeboxSkins()
    {
        if (JukeboxSkinSelector is null)
        {
            return;
        }

        _loadingJukeboxSkin = true;
        try
        {
            var savedSkinId = _storeReady ? _store.GetSetting(JukeboxSkinSettingKey) : null;
            JukeboxSkinSelector.SelectedItem = JukeboxSkins.FirstOrDefault(skin =>
                                                string.Equals(skin.Id, savedSkinId, StringComparison.OrdinalIgnoreCase)) ??
                                            JukeboxSkins[0];
        }
        finally
        {
            _loadingJukeboxSkin = false;
        }

        ApplySelectedJukeboxSkin();
    }
    /// <summary>
    /// An unavailable store yields null settings, which IsLightingSettingEnabled treats as on. Each
    /// toggle is synced to its flag before the accessibility, availability and activity refreshes.
    /// </summary>
    private void InitializeJukeboxLighting()
    {
        var savedClassicLighting = _storeReady ? _store.GetSetting(JukeboxClassicLightingSettingKey) : null;
        var savedNeonLighting = _storeReady ? _store.GetSetting(JukeboxNeonLightingSettingKey) : null;
        var savedWalnutLighting = _storeReady ? _store.GetSetting(JukeboxWalnutLightingSettingKey) : null;

        _jukeboxClassicLightingEnabled = IsLightingSettingEnabled(savedClassicLighting);
        _jukeboxNeonLightingEnabled = IsLightingSettingEnabled(savedNeonLighting);
        _jukeboxWalnutLightingEnabled = IsLightingSettingEnabled(savedWalnutLighting);
        JukeboxLightingToggle.IsChecked = _jukeboxClassicLightingEnabled;
        JukeboxNeonLightingToggle.IsChecked = _jukeboxNeonLightingEnabled;
        JukeboxWalnutLightingToggle.IsChecked = _jukeboxWalnutLightingEnabled;
        UpdateJukeboxLightingToggleAccessibility();
        UpdateJukeboxLightingAvailability();
        ApplyJukeboxLightingFrame(default);
        RefreshJukeboxLightingActivity();
    }
    /// <summary>
    /// Only "false", "off" or "0", in any casing, disable a light. Null, empty or any other value
    /// keeps it on, so "OFF" disables but "no" does not.
    /// </summary>
    private static bool IsLightingSettingEnabled(string? savedValue)
    {
        return !string.Equals(savedValue, "false", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(savedValue, "off", StringComparison.OrdinalIgnoreCase) &&
               !string.Equals(savedValue, "0", StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// An unset check state counts as off. The value is persisted as "true" or "false", which
    /// IsLightingSettingEnabled reads back on the next start.
    /// </summary>
    private void JukeboxLightingToggle_Click(object sender, RoutedEventArgs e)
    {
        _jukeboxClassicLightingEnabled = JukeboxLightingToggle.IsChecked == true;
        if (_storeReady)
        {
            _store.SetSetting(JukeboxClassicLightingSettingKey, _jukeboxClassicLightingEnabled ? "true" : "false");
        }

        UpdateJukeboxLightingToggleAccessibility();
        RefreshJukeboxLightingActivity();
        StatusText.Text = _jukeboxClassicLightingEnabled
            ? "Classic light show is on. Red and gold runners will race up the arches and punch on the beat."
            : "Classic light show is off.";
    }
    private void JukeboxNeonLightingToggle_Click(object sender, RoutedEventArgs e)
    {
        // Turning the neon arch off leaves the music-reactive equalizer running, as the status
        // message says.
        _jukeboxNeonLightingEnabled = JukeboxNeonLightingToggle.IsChecked == true;
        if (_storeReady)
        {
            _store.SetSetting(JukeboxNeonLightingSettingKey, _jukeboxNeonLightingEnabled ? "true" : "false");
        }

        UpdateJukeboxLightingToggleAccessibility();
        RefreshJukeboxLightingActivity();
        StatusText.Text = _jukeboxNeonLightingEnabled
            ? "Neon light show is on. Cyan and pink runners will climb the arch and flash on the music."
            : "Neon arch lights are off. The music-reactive equalizer remains active.";
    }
    private void JukeboxWalnutLightingToggle_Click(object sender, RoutedEventArgs e)
    {
        // Walnut lighting follows the same persist-then-refresh order as the other two toggles.
        _jukeboxWalnutLightingEnabled = JukeboxWalnutLightingToggle.IsChecked == true;
        if (_storeReady)
        {
            _store.SetSetting(JukeboxWalnutLightingSettingKey, _jukeboxWalnutLightingEnabled ? "true" : "false");
        }

        UpdateJukeboxLightingToggleAccessibility();
        RefreshJukeboxLightingActivity();
        StatusText.Text = _jukeboxWalnutLightingEnabled
            ? "Walnut amber tubes are on. They will glow with the music."
            : "Walnut amber tube glow is off.";
    }
}
