/*
 * Runs the media-player view's artwork and playlist commands, podcast and radio playback, the
 * Quick setup dialog and the Sound Studio settings load for the main window. Podcasts and radio
 * share one pattern: a request counter bumped to invalidate in-flight play attempts, a libVLC
 * session created once, and closing or mode flags checked again after every await. Entering either
 * mode first stops jukebox playback. A failed restore of saved data sets a lock flag so the save
 * callback returns false and leaves the stored data as it is. The shutdown methods set their
 * closing flag before stopping timers, waiting for the session to stop and then disposing it.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using EvvaDex.Core;
using EvvaDex.Core.Playback;
using EvvaDex.Core.Media;
using EvvaDex.Infrastructure.Storage;
using LibVLCSharp.Shared;
using Microsoft.Win32;
using NAudio.CoreAudioApi;

namespace EvvaDex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The shared artwork loader runs over every card first, then thumbnails are generated in
    /// parallel for video cards still without artwork. Cancellation and any other exception are
    /// swallowed, so a fire-and-forget caller never sees a failed task.
    /// </summary>
    private async Task LoadMediaThumbnailsAsync(MediaLibraryCard[] cards, CancellationToken token)
    {
        try
        {
            await _jukeboxArtworkLoader.LoadAsync(cards, token);
            // ArtworkImage is read only after the loader above has finished, so video cards that
            // already received artwork there are skipped.
            await Task.WhenAll(cards
                .Where(static card => card.Media.Kind == MediaKind.Video && card.ArtworkImage is null)
                .Select(async card =>
                {
                    var thumbnail = await _videoThumbnails.LoadAsync(card.Media.FilePath, token);
                    // Checked after the await because the view may have started shutting down,
                    // which also disposes the thumbnail generator.
                    if (!token.IsCancellationRequested && !_mediaViewShuttingDown)
                        card.SetArtwork(thumbnail);
                }));
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
            // Thumbnail generation is cosmetic; the real player remains authoritative.
        }
    }

    /// <summary>
    /// The field is nulled after disposal, so a second call does nothing.
    /// </summary>
    private void CancelMediaThumbnails()
    {
        _mediaThumbnailCancellation?.Cancel();
        _mediaThumbnailCancellation?.Dispose();
        _mediaThumbnailCancellation = null;
    }

    /// <summary>
    /// Returns null after writing a status message, so callers only need a null check. Only audio
    /// or video cards qualify.
    /// </summary>
    private MediaItem? SelectedMediaPlayerItem()
    {
        if (MediaPlayerHost.LibraryList.SelectedItem is not MediaLibraryCard card)
        {
            StatusText.Text = "Choose a music or video thumbnail first.";
            return null;
        }
        // File.Exists catches files removed since the last scan even when IsAvailable is still
        // true.
        if ((card.Media.Kind != MediaKind.Audio && card.Media.Kind != MediaKind.Video) || !card.Media.IsAvailable || !File.Exists(card.Media.FilePath))
        {
            StatusText.Text = "This file is not available. Reconnect its folder and rescan to use it.";
            return null;
        }
        return card.Media;
    }

    private void SaveMediaPlayerPlaylist()
    {
        if (!_storeReady)
        {
            StatusText.Text = "The playlist store is not available.";
            return;
        }
        // Whitespace-only names trim to empty and are rejected below.
        var name = MediaPlayerHost.PlaylistName.Text.Trim();
        if (name.Length == 0)
        {
            StatusText.Text = "Enter a playlist name, then choose Save queue.";
            return;
        }
        // Names match case-insensitively, so typing "chill" when "Chill" exists asks before
        // replacing; answering No saves nothing.
        if (PlaylistNames.Any(existing => string.Equals(existing, name, StringComparison.CurrentCultureIgnoreCase))
            && MessageBox.Show(this, $"Replace the saved playlist ‘{name}’ with the current queue?", "Replace playlist", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        SaveCurrentQueueAsPlaylist(name);
        // Reselects the saved entry with the same comparison; if the name is missing from
        // PlaylistNames, FirstOrDefault yields null and clears the selection.
        MediaPlayerHost.PlaylistSelector.SelectedItem = PlaylistNames.FirstOrDefault(existing => string.Equals(existing, name, StringComparison.CurrentCultureIgnoreCase));
    }

    private void LoadMediaPlayerPlaylist()
    {
        // A store that is not ready gives the same message as having no selection.
        if (!_storeReady || MediaPlayerHost.PlaylistSelector.SelectedItem is not string name)
        {
            StatusText.Text = "Choose a saved playlist first.";
            return;
        }
        // Confirmation is only asked when the waiting queue has items; an empty queue is replaced
        // silently.
        if (_queue.Items.Count > 0 && MessageBox.Show(this, $"Replace the waiting queue with playlist ‘{name}’? The current media keeps playing.", "Load playlist", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        LoadPlaylistByName(name);
    }

    private void UpdateMediaPlayerPlayback()
    {
        // Returns early until the view is ready, and after shutdown has begun.
        if (!_mediaViewReady || _mediaViewShuttingDown)
            return;
        // Wraps the current item in a card so its Title, Artist, Album and Format display values
        // can be reused.
        var current = _currentItem is null ? null : new MediaLibraryCard(_currentItem);
        MediaPlayerHost.NowTitle.Text = current?.Title ?? "Make yourself at home";
        // Blank parts are dropped before joining: artist "A", a blank album and format "MP3" give
        // "A  ·  MP3".
        MediaPlayerHost.NowArtist.Text = current is null
            ? "Choose music or video from your library"
            : string.Join("  ·  ", new[] { current.Artist, current.Album, current.Format }.Where(static value => !string.IsNullOrWhiteSpace(value)));
        // Active playback shows Pause; otherwise paused shows Resume; otherwise Play.
        MediaPlayerHost.PlayButton.Content = _playbackIsActive ? "Ⅱ  Pause" : _playbackIsPaused ? "▶  Resume" : "▶  Play";
        MediaPlayerHost.SeekSlider.IsEnabled = _currentItem is not null && !IsPlaybackTransitionInProgress;
        _mediaFullscreenControls?.SetPlaying(_playbackIsActive);
        // && binds tighter than ||, so fullscreen ends when it is on and either the current item
        // is not a video (null included) or the video output is not visible.
        if (_mediaIsFullscreen && _currentItem?.Kind != MediaKind.Video || _mediaIsFullscreen && VideoOutput.Visibility != Visibility.Visible)
            ExitMediaFullscreen();

        // Only audio in media-player mode gets a path; any other case yields null, which clears
        // the artwork below.
        string? artworkPath = _currentMode == HostMode.MediaPlayer && _currentItem?.Kind == MediaKind.Audio
            ? ResolveJukeboxPlaybackArtworkPath(_currentItem)
            : null;
        // The image is reloaded only when the path changes (ignoring case), so repeated updates
        // keep the loaded image. A change cancels the previous load before starting a new one with
        // a fresh token.
        if (!string.Equals(artworkPath, _mediaNowArtworkPath, StringComparison.OrdinalIgnoreCase))
        {
            _mediaNowArtworkPath = artworkPath;
            _mediaNowArtworkCancellation?.Cancel();
            _mediaNowArtworkCancellation?.Dispose();
            _mediaNowArtworkCancellation = new CancellationTokenSource();
            MediaNowArtwork.Source = null;
            if (artworkPath is not null)
                _ = LoadMediaNowArtworkAsync(artworkPath, _mediaNowArtworkCancellation.Token);
        }
        // Runs on every update so visibility follows play and pause changes even when the path is
        // unchanged.
        PaintMediaNowArtwork();
    }

    private async Task LoadMediaNowArtworkAsync(string path, CancellationToken token)
    {
        try
        {
            var image = await _jukeboxArtworkLoader.LoadAsync(path, token);
            // A cancelled token means a newer path replaced this one, so the stale image is
            // dropped.
            if (token.IsCancellationRequested || _mediaViewShuttingDown)
                return;
            MediaNowArtwork.Source = image;
            PaintMediaNowArtwork();
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void PaintMediaNowArtwork()
    {
        // Shown only in media-player mode, for audio that is playing or paused, once an image has
        // loaded.
        var visible = _currentMode == HostMode.MediaPlayer
            && _currentItem?.Kind == MediaKind.Audio
            && (_playbackIsActive || _playbackIsPaused)
            && MediaNowArtwork.Source is not null;
        MediaNowArtwork.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // The ambient background is enabled only when the artwork is visible and the toggle is
        // checked; an unset toggle counts as off.
        MediaAmbientBackground.Update(MediaNowArtwork.Source, visible && (MediaPlayerHost.AmbientMusicToggle.IsChecked ?? false), _playbackIsActive);
        // EmptyStage is hidden here but never shown again by this method.
        if (visible)
            EmptyStage.Visibility = Visibility.Collapsed;
    }

    private void ShutdownMediaPlayerView()
    {
        // Fullscreen is left and its controls disposed first, then the shutting-down flag is set
        // so pending thumbnail and artwork continuations discard their results.
        ExitMediaFullscreen();
        _mediaFullscreenControls?.Dispose();
        _mediaViewShuttingDown = true;
        CancelMediaThumbnails();
        _mediaNowArtworkCancellation?.Cancel();
        _mediaNowArtworkCancellation?.Dispose();
        _videoThumbnails.Dispose();
        _jukeboxArtworkLoader.Release(_mediaLibraryCards);
    }
    private void InitializePodcasts()
    {
        // Wraps the library JSON with PodcastProtection before storing it. Returns false when the
        // store is unavailable, when storage was locked by a failed restore, or when the write
        // throws anything other than OutOfMemoryException.
        PodcastsHost.SaveLibrary = json =>
        {
            if (!_storeReady || _podcastStorageLocked)
                return false;
            try
            {
                _store.SetSetting("podcasts-protected-v1", PodcastProtection.Protect(json));
                return true;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return false;
            }
        };
        // A feed refresh may replace the host's current-view model (or leave the
        // episode hidden behind search). Ask MainWindow about playback identity
        // directly so inactive rows never appear to be the active stream.
        PodcastsHost.IsActiveEpisode = id => _podcastActive && _podcastEpisode?.Id == id;
        PodcastsHost.PlayRequested += (episode, restart) => PlayPodcast(episode, restart);
        PodcastsHost.StopRequested += async () => await StopPodcastAsync();
        PodcastsHost.PauseRequested += async () =>
        {
            if (_podcastSession is { } session)
            {
                // Progress is saved before toggling while the player is still playing, since
                // CapturePodcastProgress records only the Playing or Paused states.
                CapturePodcastProgress(save: true);
                await session.TogglePauseAsync();
            }
        };
        PodcastsHost.SeekRequested += position => SeekPodcast(position);
        PodcastsHost.SkipRequested += seconds =>
        {
            if (_podcastSession is { IsBusy: false, Player: { } player } && player.IsSeekable)
            {
                // Seconds become milliseconds and the result is clamped: Time 5000 with seconds
                // -10 gives -5000, clamped to 0. A non-positive Length makes the upper bound 0.
                player.Time = Math.Clamp(player.Time + (long)(seconds * 1000), 0, Math.Max(0, player.Length));
                CapturePodcastProgress(save: true);
            }
        };
        PodcastsHost.SpeedRequested += speed =>
        {
            // SetRate returns 0 on success; any other value reports that speed cannot change.
            if (_podcastSession is { IsBusy: false, Player: { } player } && player.SetRate((float)speed) != 0)
                PodcastsHost.SetPlaybackState("This episode does not support changing speed.");
        };
        // Volume, audio-track and subtitle requests are ignored while the session is busy.
        PodcastsHost.VolumeRequested += volume => { if (_podcastSession is { IsBusy: false } session) session.Player.Volume = volume; };
        PodcastsHost.AudioRequested += id => { if (_podcastSession is { IsBusy: false } session) session.Player.SetAudioTrack(id); };
        PodcastsHost.SubtitleRequested += id => { if (_podcastSession is { IsBusy: false } session) session.Player.SetSpu(id); };
        PodcastsHost.FullscreenRequested += () => { if (PodcastVideoActive) _podcastWindow?.ShowPrimaryFullscreen(); };
        PodcastsHost.ScreenRequested += () =>
        {
            // When SendToScreen returns false, the episode falls back to fullscreen on the primary
            // display.
            if (PodcastVideoActive && _podcastWindow is { } window && !window.SendToScreen()) window.ShowPrimaryFullscreen();
        };
        PodcastsHost.ReturnRequested += ReturnPodcastPreview;

        PodcastsHost.DialogVisible += visible =>
        {
            // While a host dialog is open the preview is hidden, so it does not cover the dialog.
            _podcastDialogVisible = visible;
            PositionPodcastPreview();
        };
        // The preview follows the preview surface, so it is repositioned when the main window
        // moves, changes state, or the surface lays out again.
        LocationChanged += (_, _) => PositionPodcastPreview();
        StateChanged += (_, _) => PositionPodcastPreview();
        PodcastsHost.PreviewSurface.LayoutUpdated += (_, _) => PositionPodcastPreview();
        _podcastTimer.Tick += (_, _) => RefreshPodcastPlayback();
        // A static event; ShutdownPodcasts unsubscribes it, otherwise the static event would keep
        // a reference to this window.
        SystemEvents.DisplaySettingsChanged += PodcastDisplaysChanged;
    }

    private bool PodcastVideoActive => _podcastActive && _podcastEpisode?.Kind == PodcastMediaKind.Video;
    private void PodcastsModeButton_Click(object sender, RoutedEventArgs e) => SetMode(HostMode.Podcasts);

    private void ApplyPodcastsMode(HostMode mode)
    {
        PodcastsHost.Visibility = mode == HostMode.Podcasts ? Visibility.Visible : Visibility.Collapsed;
        // Leaving podcasts stops the session without awaiting, so the mode switch is not held up
        // by VLC.
        if (mode != HostMode.Podcasts)
        {
            PodcastsHost.Leave();
            _ = StopPodcastAsync();
            return;
        }

        if (_mediaPlayer is not null)
            StopPlayback();
        // The flag is set after success and after failure, so re-entering the mode does not try
        // the restore again.
        if (!_podcastRestored && _storeReady)
        {
            try { PodcastsHost.Restore(PodcastProtection.Unprotect(_store.GetSetting("podcasts-protected-v1"))); }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Preserve the protected blob/file for a later retry rather than
                // replacing it with an empty library behind an opaque CryptoException.
                _podcastStorageLocked = true;
                PodcastsHost.SetPlaybackState("Saved Podcasts could not be unlocked. Existing data has been preserved.");
            }
            _podcastRestored = true;
        }
        PodcastsHost.Open();
    }

    private void SeekPodcast(double position)
    {
        if (_podcastSession is { IsBusy: false, Player: { } player } && player.IsSeekable)
        {
            // Position is a 0–1 fraction; a request of 1.3 is clamped to 1.
            player.Position = (float)Math.Clamp(position, 0, 1);
            // The user's explicit seek is newer than the restored position.
            _podcastResume = null;
            CapturePodcastProgress(save: true);
        }
    }

    private void CapturePodcastProgress(bool save)
    {
        // Nothing is recorded while a resume is pending, because the player's time is still near
        // zero and would overwrite the saved position.
        if (!_podcastActive || _podcastResume is not null || _podcastEpisode is null || _podcastSession is not { IsBusy: false } session)
            return;
        // An error can still carry Time/Length; do not promote that partial read
        // into the saved position.
        if (session.Player.State is not (VLCState.Playing or VLCState.Paused))
            return;
        // Milliseconds become non-negative seconds, e.g. Time 95500 records 95.5.
        PodcastsHost.Library.Record(_podcastEpisode.Id, Math.Max(0, session.Player.Time / 1000.0), Math.Max(0, session.Player.Length / 1000.0), finished: false);
        if (save)
            PodcastsHost.Save();
    }

    private void RefreshPodcastPlayback()
    {
        // Runs on each timer tick and does nothing while closing, inactive, outside podcasts mode
        // or while the session is busy.
        if (_podcastClosing || !_podcastActive || _currentMode != HostMode.Podcasts || _podcastSession is not { IsBusy: false } session)
            return;
        var player = session.Player;
        if (player.IsPlaying && _podcastResume is { } resume)
        {
            // MediaPlayer.Time is zero until playback starts. Seek only after
            // libVLC has genuinely entered its playing state, and avoid landing
            // at (or beyond) the end when the saved timestamp is near the finish.
            if (resume <= 0 || player.IsSeekable)
            {
                // Caps the seek one second before the end: resume 3600 with Length 3590000 ms
                // gives min(3600, 3589) = 3589 s. An unknown Length (zero or less) uses the resume
                // value unchanged.
                if (resume > 0)
                    player.Time = (long)(Math.Min(resume, player.Length > 0 ? Math.Max(0, player.Length / 1000.0 - 1) : resume) * 1000);
                // The saved library speed is applied with the resume, and clearing it ends the
                // wait. A non-seekable stream with a positive resume keeps it pending and retries
                // on the next tick.
                player.SetRate((float)PodcastsHost.Library.Speed);
                _podcastResume = null;
            }
        }
        // Records on every tick but saves only on every 15th (ticks 15, 30, …).
        CapturePodcastProgress(save: ++_podcastTicks % 15 == 0);
        PodcastsHost.SetProgress(player.Time / 1000.0, player.Length / 1000.0, player.IsSeekable);
        // Track lists are rebuilt on every tick and passed to both the host and the fullscreen
        // window controls.
        var audio = player.AudioTrackDescription.Select(t => new IptvView.TrackChoice(t.Id, t.Name)).ToArray();
        var subtitles = player.SpuDescription.Select(t => new IptvView.TrackChoice(t.Id, t.Name)).ToArray();
        PodcastsHost.SetTracks(audio, player.AudioTrack, subtitles, player.Spu);
        _podcastWindow?.Controls.SetProgress(player.IsSeekable, player.Position);
        _podcastWindow?.Controls.UpdateState(_podcastState, player.Volume, audio, player.AudioTrack, subtitles, player.Spu);
    }

    private async Task StopPodcastAsync()
    {
        // Invalidate every in-flight playback attempt before awaiting VLC.
        _podcastRequest++;
        // Progress is captured before clearing _podcastActive, because the capture returns early
        // once it is false.
        CapturePodcastProgress(save: true);
        _podcastActive = false;
        _podcastTimer.Stop();
        _podcastWindow?.ResetToPreview();
        _podcastWindow?.Hide();
        if (_podcastSession is not null)
            await _podcastSession.StopAsync();
    }

    private void PositionPodcastPreview()
    {
        if (_podcastWindow is null || _podcastClosing)
            return;
        // Hidden when outside podcasts mode, when no video episode is active, or while a dialog is
        // open.
        if (_currentMode != HostMode.Podcasts || !PodcastVideoActive || _podcastDialogVisible)
        {
            _podcastWindow.Hide();
            return;
        }
        if (_podcastWindow.Mode == IptvPresentationMode.Preview)
            _podcastWindow.PositionPreview(PodcastsHost.PreviewSurface);
        else if (!_podcastWindow.IsVisible && WindowState != WindowState.Minimized)
            _podcastWindow.Show();
    }

    private void ReturnPodcastPreview()
    {
        _podcastWindow?.ResetToPreview();
        PositionPodcastPreview();
        Activate();
    }

    private void PodcastDisplaysChanged(object? sender, EventArgs e)
    {
        // Marshalled to the dispatcher because the handler reaches window state, and the flags are
        // checked when it runs rather than when it is queued.
        _ = Dispatcher.InvokeAsync(() => { if (!_podcastClosing && PodcastVideoActive) _podcastWindow?.RecoverDisplay(); });
    }

    private void ShutdownPodcasts()
    {
        // Progress is captured before the closing flag is set, while the episode is still active.
        CapturePodcastProgress(save: true);
        _podcastClosing = true;
        _podcastRequest++;
        _podcastTimer.Stop();
        SystemEvents.DisplaySettingsChanged -= PodcastDisplaysChanged;
        PodcastsHost.Shutdown();
        // Blocks until the session has stopped, so it is disposed only after playback has ended.
        _podcastSession?.StopAsync().GetAwaiter().GetResult();
        _podcastWindow?.Shutdown();
        _podcastSession?.Dispose();
    }

    /// <summary>
    /// Quick setup needs a ready store, no playing, paused or transitioning media, no playlist
    /// edit, an idle microphone and device list, no Sound Studio window, and both scan buttons
    /// enabled.
    /// </summary>
    private bool CanUseQuickSetup =>
        _storeReady && !_quickSetupShuttingDown && !_playbackIsActive && !_playbackIsPaused && !IsPlaybackTransitionInProgress
        && !IsEditingJukeboxPlaylist && !_loadingAudioDevices && !_studioMicrophoneBusy && _studioMicrophone?.IsRunning != true
        && _soundStudioWindow is null && ScanLibraryButton.IsEnabled && RefreshFoldersButton.IsEnabled;

    private void OfferQuickSetup()
    {
        QuickSetupButton.IsEnabled = _storeReady;
        if (!_storeReady || _quickSetupShuttingDown)
            return;
        try
        {
            // ShouldOffer decides from the stored Quick setup value and the folder, media and
            // queue counts. Any exception falls through to the status message.
            if (QuickSetupState.ShouldOffer(_store.GetSetting(QuickSetupState.SettingKey), _store.LoadLibraryFolders().Count, _allMedia.Count, _queue.Items.Count))
                OpenQuickSetup();
        }
        catch
        {
            // The footer button remains available; a startup metadata problem must
            // never stop the media player from opening.
            StatusText.Text = "Quick setup is available from the footer when your catalogue is ready.";
        }
    }

    private void QuickSetupButton_Click(object sender, RoutedEventArgs e) => OpenQuickSetup();

    private void OpenQuickSetup()
    {
        // A second request while the dialog is open only brings it to the front.
        if (_quickSetupWindow is not null)
        {
            _quickSetupWindow.Activate();
            return;
        }
        if (!CanUseQuickSetup)
        {
            StatusText.Text = "Before Quick setup, stop playback and the mic, close Sound Studio, and finish any scan or playlist edit. Your queue will stay saved.";
            return;
        }
        CancelAllPendingJukeboxCardClicks();
        try
        {
            var window = new QuickSetupWindow(new MainQuickSetupActions(this), _currentMode) { Owner = this };
            var workArea = SystemParameters.WorkArea;
            // The size is capped at the work area minus 40 but never below the minimum: Width 1200
            // in a 1000-wide work area becomes 960, unless MinWidth is larger.
            window.Width = Math.Max(window.MinWidth, Math.Min(window.Width, workArea.Width - 40));
            window.Height = Math.Max(window.MinHeight, Math.Min(window.Height, workArea.Height - 40));
            _quickSetupWindow = window;
            // ShowDialog is modal, so the lines below run only after the dialog closes.
            window.ShowDialog();
            if (!_quickSetupShuttingDown && window.RequestedMode is { } requested)
            {
                // The entry sound is suppressed during SetMode, and the finally block restores the
                // flag even if SetMode throws.
                _suppressQuickSetupEntrySound = true;
                try { SetMode(requested); }
                finally { _suppressQuickSetupEntrySound = false; }
                StatusText.Text = QuickSetupState.FirstSongHelp(requested);
            }
        }
        catch
        {
            if (!_quickSetupShuttingDown)
                StatusText.Text = "Quick setup could not open. You can still use Add folder and the normal audio controls.";
        }
        finally
        {
            // Cleared in every outcome so a later request can open a new dialog.
            _quickSetupWindow = null;
        }
    }

    private void InitializeRadio()
    {
        RadioHost.SkinChanged += id =>
        {
            if (!_storeReady)
                return;
            try
            {
                // On a failed write the selected skin stays on screen and only a status message is
                // shown.
                _store.SetSetting("radio-skin-v1", id);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Keep the user's confirmed selection on screen; report the
                // persistence failure without aborting localized Radio UI state.
                StatusText.Text = "Could not save Radio skin. Please try again.";
            }
        };
        // Radio stores the raw JSON, without the protection used for podcasts, and returns false
        // under the same conditions as the podcast callback.
        RadioHost.SaveLibrary = json =>
        {
            if (!_storeReady || _radioStorageLocked)
                return false;
            try
            {
                _store.SetSetting("radio-library-v1", json);
                return true;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                return false;
            }
        };
        RadioHost.PlayRequested += PlayRadio;
        RadioHost.StopRequested += async () =>
        {
            // Bumping the request counter makes any PlayRadio still awaiting treat itself as
            // outdated.
            _radioRequest++;
            _radioMetadataTimer.Stop();
            if (_radioSession is not null)
                await _radioSession.StopAsync();
        };
        RadioHost.PauseRequested += async () =>
        {
            if (_radioSession is not null) await _radioSession.TogglePauseAsync();
        };
        RadioHost.VolumeRequested += async volume =>
        {
            if (_radioSession is not null) await _radioSession.SetVolumeAsync(volume);
        };
        _radioMetadataTimer.Tick += async (_, _) =>
        {
            // The busy flag keeps an async tick that is still reading from overlapping the next
            // one.
            if (_radioMetadataBusy || _radioSession is null || _currentMode != HostMode.Radio)
                return;
            _radioMetadataBusy = true;
            // The generation is captured before the await, so text read for a previous station is
            // discarded after a switch.
            var generation = _radioSession.Generation;
            try
            {
                var text = await _radioSession.ReadNowPlayingAsync();
                if (!_radioClosing && _currentMode == HostMode.Radio && generation == _radioSession.Generation)
                    RadioHost.SetMetadata(text);
            }
            finally
            {
                // Cleared in finally so a failed read does not block later ticks.
                _radioMetadataBusy = false;
            }
        };
    }

    private void RadioModeButton_Click(object sender, RoutedEventArgs e) => SetMode(HostMode.Radio);

    private void ApplyRadioMode(HostMode mode)
    {
        RadioHost.Visibility = mode == HostMode.Radio ? Visibility.Visible : Visibility.Collapsed;
        if (mode == HostMode.Radio)
        {
            // Stop jukebox transport before Radio can select its VLC output. This is
            // an intentional mode reset (not an automatic handoff) and
            // leaves the jukebox queue/history untouched for its next entry.
            if (_mediaPlayer is not null)
                StopPlayback();
            // Restored only once; SetSkin runs even when the library could not be read. Only a
            // JsonException is handled here.
            if (!_radioRestored && _storeReady)
            {
                try { RadioHost.Restore(_store.GetSetting("radio-library-v1")); }
                catch (System.Text.Json.JsonException)
                {
                    // Preserve the saved stations rather than replacing them with an empty library.
                    _radioStorageLocked = true;
                    StatusText.Text = "Saved Radio stations could not be read. Existing data has been preserved.";
                }
                RadioHost.SetSkin(_store.GetSetting("radio-skin-v1"));
                _radioRestored = true;
            }
            RadioHost.Open();
            return;
        }
        // Leaving Radio bumps the request, stops metadata polling and stops the session without
        // awaiting.
        _radioRequest++;
        RadioHost.Leave();
        _radioMetadataTimer.Stop();
        _ = _radioSession?.StopAsync();
    }

    private async void PlayRadio(RadioStation station)
    {
        if (_currentMode != HostMode.Radio || _libVlc is null || _radioClosing || !station.IsValid)
            return;
        // Each call takes a new request number; after every await a mismatch means a newer play, a
        // stop or a mode change has superseded this one.
        var request = ++_radioRequest;
        try
        {
            // The IPTV and podcast sessions are stopped first so only one libVLC session plays.
            if (_iptvSession is not null)
                await _iptvSession.StopAsync();
            if (_podcastSession is not null)
                await _podcastSession.StopAsync();
            if (request != _radioRequest || _currentMode != HostMode.Radio || _radioClosing)
                return;
            if (_radioSession is null)
            {
                // Created lazily once and reused. Its StateChanged handler moves to the dispatcher
                // and ignores events from older generations or after closing.
                _radioSession = new IptvPlaybackSession(_libVlc, audioOnly: true);
                _radioSession.StateChanged += (generation, state) => Dispatcher.InvokeAsync(() =>
                {
                    if (!_radioClosing && _currentMode == HostMode.Radio && _radioSession is not null && generation == _radioSession.Generation)
                        RadioHost.SetPlaybackState(state);
                });
            }
            var device = AudioDeviceSelector.SelectedItem as AudioDeviceOption;
            // With no selected device, null is passed as the device identifier.
            await _radioSession.PlayAsync(new IptvChannel(station.Name, station.Stream, "Radio", station.Logo, station.Id), RadioHost.Volume, device?.DeviceIdentifier, bufferSeconds: 10);
            if (request == _radioRequest && _currentMode == HostMode.Radio && !_radioClosing)
                _radioMetadataTimer.Start();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Errors are shown only for the current request, so an outdated attempt cannot
            // overwrite a newer state.
            if (request == _radioRequest && !_radioClosing)
                RadioHost.SetPlaybackState("Station unavailable — Retry or Back.");
        }
    }

    private void ShutdownRadio()
    {
        // The closing flag is set first so queued state and metadata handlers do nothing, and the
        // session is stopped synchronously before disposal.
        _radioClosing = true;
        _radioRequest++;
        _radioMetadataTimer.Stop();
        RadioHost.Shutdown();
        _radioSession?.StopAsync().GetAwaiter().GetResult();
        _radioSession?.Dispose();
    }
    private void InitializeSoundStudio()
    {
        // With no store, _studioSettings keeps whatever value it already had.
        if (!_storeReady) return;
        try
        {
            var json = _store.GetSetting(SoundStudioSettingKey);
            // A blank value, a null deserialization result or any exception gives default
            // settings; otherwise the stored settings are normalized.
            _studioSettings = string.IsNullOrWhiteSpace(json) ? new() : (System.Text.Json.JsonSerializer.Deserialize<SoundStudioSettings>(json)?.Normalize() ?? new());
        }
        catch { _studioSettings = new(); }
    }
}
