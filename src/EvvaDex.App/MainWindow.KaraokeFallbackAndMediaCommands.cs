/*
 * Covers three main-window flows. It rebuilds karaoke playback on a plain audio route when the
 * key-shifting output gives up. It turns string commands from the media-player view into queue,
 * library and button actions. It starts podcast episodes in a shared session and output window.
 * The karaoke and podcast paths each guard their awaits with a counter (_playbackGeneration,
 * _podcastRequest) that is captured first and rechecked afterwards, so stale work stops quietly.
 * The karaoke rebuild runs between BeginPlaybackTransition and EndPlaybackTransition, and the
 * command dispatcher reads IsPlaybackTransitionInProgress to skip play-selected, first-play and
 * next while that window is open.
 */
using EvvaDex.Core;
using EvvaDex.Core.Media;
using EvvaDex.Core.Queue;
using System.Windows;

namespace EvvaDex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Replaces the key-shifting player with one on the normal audio route and resumes at the point
    /// the listener last heard. The active, paused and pending-advance flags are captured before
    /// the old player is disposed, so the new player comes back in the same state.
    /// </summary>
    async Task ContinueKaraokeWithoutKeyAsync(KaraokePitchAudioOutput source, string message)
    {
        // A late report from an output that has already been replaced must not tear down a healthy
        // player, so any source other than the current pitch output is ignored.
        if (source != _karaokePitchAudioOutput || _libVlc is null || _mediaPlayer is null
            || _currentItem?.Kind != MediaKind.Karaoke)
        {
            return;
        }

        var player = _mediaPlayer;
        var item = _currentItem;
        // The resume point comes from the old player's position adjusted by the output's
        // AudibleLag, not its raw decoder time.
        var resumeTime = GetAudiblePlaybackPosition(player, source.AudibleLag);
        var wasActive = _playbackIsActive;
        var wasPaused = _playbackIsPaused;
        var pendingAutomaticAdvance = _automaticAdvancePending;
        // Bumping the generation makes earlier in-flight operations stale. The local copy is what
        // every IsCurrentPlaybackOperation check below compares against.
        _playbackGeneration++;
        var generation = _playbackGeneration;
        BeginPlaybackTransition(generation);
        // Keeps the teardown of the old player from advancing the queue. It is cleared only on the
        // plain success path and stays set on the advance and error paths.
        _suppressAutomaticAdvance = true;
        _karaokePitchUnavailableReason = message;
        // The key shift is reset to 0 because the plain route cannot shift key, while the tempo
        // setting is kept.
        _karaokePlaybackSettings = new KaraokePlaybackSettings(0,
            _karaokePlaybackSettings.TempoPercent);
        _stageWindow?.Pause();
        VideoOutput.Visibility = Visibility.Collapsed;

        try
        {
            DisposeMainMediaPlayer();
            var nextPlayer = CreateMainMediaPlayer(useKaraokePitchOutput: false);
            _mediaPlayer = nextPlayer;
            _mediaPlayerUsesKaraokeAudioCallbacks = false;
            VideoOutput.MediaPlayer = nextPlayer;
            ApplySelectedAudioOutputToPlaybackEngine(announce: false);
            _currentMedia = LibVlcMediaFactory.Create(_libVlc, item);
            nextPlayer.Media = _currentMedia;
            // Only a playing or paused item is restarted. An idle item is just loaded, with its
            // subtitle delay and rate applied.
            if (wasActive || wasPaused)
            {
                PrepareMainVideoSurface();
                // Playback starts muted so the opening of the track is not heard before the seek
                // to resumeTime.
                nextPlayer.Mute = true;
                nextPlayer.Play();
                ApplyCurrentSubtitleDelay();
                ApplyCurrentPlaybackRate();
                // A false result means one of two things. If another operation has taken over,
                // this one returns silently. Otherwise it counts as a timeout, which the catch
                // below turns into a playback error.
                if (!await WaitForMainPlaybackStartAsync(nextPlayer, item, generation))
                {
                    if (!IsCurrentPlaybackOperation(nextPlayer, item, generation))
                    {
                        return;
                    }
                    throw new TimeoutException("The normal audio route did not become ready in time.");
                }

                // Keeps the seek inside the media. A resumeTime of 185000 with Length 180000
                // becomes 179999, a negative value becomes 0, and a Length of 0 gives Math.Max(0,
                // -1) = 0.
                nextPlayer.Time = Math.Clamp(resumeTime, 0L, Math.Max(0L, nextPlayer.Length - 1));
                ApplyCurrentPlaybackRate();
                ApplyCurrentSubtitleDelay();
                // This await yields, so the generation is checked again before the player is
                // unmuted.
                await Task.Delay(50);
                if (!IsCurrentPlaybackOperation(nextPlayer, item, generation))
                {
                    return;
                }
                nextPlayer.Mute = false;
                if (wasPaused)
                {
                    nextPlayer.SetPause(true);
                }
            }
            else
            {
                ApplyCurrentSubtitleDelay();
                ApplyCurrentPlaybackRate();
            }

            if (!IsCurrentPlaybackOperation(nextPlayer, item, generation))
            {
                return;
            }
            // The flags are restored only after the new player is confirmed current.
            _playbackIsActive = wasActive;
            _playbackIsPaused = wasPaused;
            _stageWindow?.SetSubtitleDelay(TimeSpan.Zero);
            _stageWindow?.SetPlaybackRate(CurrentPlaybackRate);
            if (_stageWindow is not null)
            {
                // The stage window is moved to the new player's time. That await can also be
                // overtaken, hence the recheck.
                await SetStagePlaybackAndSynchronizeAsync(item, nextPlayer.Time);
                if (!IsCurrentPlaybackOperation(nextPlayer, item, generation))
                {
                    return;
                }
            }

            UpdateKaraokePlaybackControls();
            UpdateVideoDestination();
            // If an automatic advance was due when the fallback began, it happens now. Bumping the
            // generation first makes the playback just rebuilt stale before the next queue item
            // starts.
            if (pendingAutomaticAdvance)
            {
                _automaticAdvancePending = false;
                _suppressAutomaticAdvance = true;
                _playbackGeneration++;
                PlayNextFromQueue();
            }
            else
            {
                _suppressAutomaticAdvance = false;
                StatusText.Text = "Key adjustment became unavailable; normal karaoke playback "
                                  + "continued without changing the queue.";
            }
        }
        catch (Exception exception)
        {
            // Errors from a superseded operation are dropped so they cannot stop newer playback.
            if (!IsCurrentPlaybackIdentity(item, generation))
            {
                return;
            }

            // Failures while stopping are swallowed so the error presentation below still runs.
            try
            {
                if (_mediaPlayer is not null)
                {
                    _mediaPlayer.Mute = false;
                    _mediaPlayer.Stop();
                }
            }
            catch
            {
            }

            _stageWindow?.StopPlayback();
            _automaticAdvancePending = false;
            _suppressAutomaticAdvance = true;
            _playbackIsActive = false;
            _playbackIsPaused = false;
            SetPlaybackStatus("Playback error", "#FF6B6B");
            ShowStoppedPresentation();
            StatusText.Text = "The Key audio path failed and normal playback could not be "
                              + "restored: " + exception.Message;
        }
        finally
        {
            // Ends this generation's transition on every exit, including early returns and errors.
            EndPlaybackTransition(generation);
        }
    }

    /// <summary>
    /// Commands are ignored unless the media view is ready, not shutting down and in MediaPlayer
    /// mode. The synthesized RoutedEventArgs lets existing button handlers be reused with
    /// MediaPlayerHost as the sender. Exceptions become status text, and UpdateMediaPlayerPlayback
    /// runs after every command that passed the guard.
    /// </summary>
    async void MediaHost_Command(object? sender, string command)
    {
        var synthesized = new RoutedEventArgs();
        if (!_mediaViewReady || _mediaViewShuttingDown || _currentMode != HostMode.MediaPlayer) return;
        try
        {
            switch (command)
            {
                // A kind change refreshes with true, while paging refreshes with false.
                case "all" or "music" or "video":
                    _mediaKind = command;
                    RefreshMediaLibrary(true);
                    break;
                case "prev-page":
                    // Page bounds: page 0 cannot go back, and with _mediaPageCount 3, page 2 + 1
                    // >= 3, so next-page does nothing.
                    if (_mediaPage <= 0) break;
                    _mediaPage--;
                    RefreshMediaLibrary(false);
                    break;
                case "next-page":
                    if (_mediaPage + 1 >= _mediaPageCount) break;
                    _mediaPage++;
                    RefreshMediaLibrary(false);
                    break;
                case "focus-video":
                    if (_mediaIsFullscreen)
                    {
                        ExitMediaFullscreen();
                    }
                    else
                    {
                        EnterMediaFullscreen();
                    }
                    break;
                // With nothing selected, or while a transition runs, no case matches and the
                // command does nothing.
                case "play-selected" when SelectedMediaPlayerItem() is { } selectedItem
                                          && !IsPlaybackTransitionInProgress:
                    PlayItem(selectedItem);
                    break;
                case "add-selected" when SelectedMediaPlayerItem() is { } addedItem:
                    // The returned entry's Id is used to select the newly added row in Up Next.
                    var added = _queue.Add(addedItem);
                    MediaPlayerHost.QueueList.SelectedItem = QueueItems.FirstOrDefault(
                        entry => entry.Id == added.Id);
                    StatusText.Text = "Added " + new MediaLibraryCard(addedItem).Title + " to the queue.";
                    break;
                // With nothing current and an empty queue, play starts the selected library item.
                // Otherwise it falls through to the next "play" case, which toggles play/pause.
                case "play" when _currentItem is null && _queue.Items.Count == 0
                                 && !IsPlaybackTransitionInProgress:
                    if (SelectedMediaPlayerItem() is { } first)
                        PlayItem(first);
                    break;
                case "play": PlayPauseButton_Click(MediaPlayerHost, synthesized); break;
                case "stop": StopButton_Click(MediaPlayerHost, synthesized); break;
                case "next"
                    when !IsPlaybackTransitionInProgress:
                    PlayNextButton_Click(MediaPlayerHost, synthesized);
                    break;
                // Only runs while the scan button is enabled, matching the availability of the
                // toolbar button.
                case "add-folder"
                    when ScanLibraryButton.IsEnabled:
                    await AddMediaFolderAsync();
                    break;
                case "folders": ManageFoldersButton_Click(MediaPlayerHost, synthesized); break;
                case "rescan":
                    if (RefreshFoldersButton.IsEnabled)
                        RefreshFoldersButton_Click(MediaPlayerHost, synthesized);
                    break;
                case "open-file": OpenFileButton_Click(MediaPlayerHost, synthesized); break;
                case "stage": StageScreenButton_Click(MediaPlayerHost, synthesized); break;
                case "refresh-devices": await RefreshAudioDevicesAsync(); break;
                // queue-up moves the entry by -1 and queue-down by +1. After a move the row is
                // found again by Id so it stays selected.
                case "queue-up" or "queue-down" or "queue-remove":
                    var selected = MediaPlayerHost.QueueList.SelectedItem as QueueEntry;
                    if (selected is not null)
                    {
                        if (command == "queue-remove")
                        {
                            _queue.Remove(selected.Id);
                        }
                        else
                        {
                            _queue.Move(selected.Id, command == "queue-up" ? -1 : 1);
                            MediaPlayerHost.QueueList.SelectedItem
                                = QueueItems.FirstOrDefault(entry => entry.Id == selected.Id);
                        }
                    }
                    else StatusText.Text = "Choose an item in Up Next first.";
                    break;
                case "queue-clear": ClearQueueButton_Click(MediaPlayerHost, synthesized); break;
                case "clear-search": MediaPlayerHost.SearchBox.Clear(); break;
                case "save-playlist": SaveMediaPlayerPlaylist(); break;
                case "load-playlist": LoadMediaPlayerPlaylist(); break;
            }
        }
        catch (Exception exception) { StatusText.Text = "That action could not finish: " + exception.Message; }
        UpdateMediaPlayerPlayback();
    }

    /// <summary>
    /// Each call bumps _podcastRequest, so a newer request makes older ones stop after their next
    /// await. The current progress is captured first, then the radio and IPTV sessions are stopped.
    /// The session and window are created once and their events are wired only at creation, so
    /// repeated plays do not attach handlers twice.
    /// </summary>
    async void PlayPodcast(PodcastEpisode episode, bool restart)
    {
        if (_currentMode != HostMode.Podcasts || _libVlc is null || _podcastClosing) return;
        _podcastRequest++;
        var request = _podcastRequest;
        CapturePodcastProgress(true);
        try {
            if (_radioSession is not null) await _radioSession.StopAsync();
            if (_iptvSession is not null) await _iptvSession.StopAsync();
            // The stop awaits may have let another request, a mode change or a close happen, so
            // the request is checked again.
            if (request != _podcastRequest || _currentMode != HostMode.Podcasts ||
                _podcastClosing) return;
            if (_podcastSession is null) {
                _podcastSession = new IptvPlaybackSession(_libVlc);
                _podcastSession.StateChanged += OnPodcastPlaybackState;
            }
            if (_podcastWindow is null) {
                _podcastWindow = new IptvPlaybackWindow(this, _podcastSession.Player) {
                    Title = "EvvaDex Podcast Output" };
                _podcastWindow.ReturnRequested += ReturnPodcastPreview;
                _podcastWindow.RetryRequested += PodcastWindowPlay;
                _podcastWindow.BackRequested += PodcastWindowPreviewStop;
                _podcastWindow.Controls.StopRequested += PodcastWindowStop;
                _podcastWindow.Controls.PauseRequested += PodcastWindowPauseToggle;
                _podcastWindow.Controls.SeekRequested += SeekPodcast;
                _podcastWindow.Controls.VolumeRequested += PodcastWindowVolumeChanged;
                _podcastWindow.Controls.AudioRequested += PodcastWindowAudioTrackChanged;
                _podcastWindow.Controls.SubtitleRequested += PodcastWindowSubtitleChanged;
            }
            var progress = PodcastsHost.Library.State(episode.Id);
            // Restart clears the saved seconds and the played flag before _podcastResume is read
            // from them.
            if (restart) { progress.Seconds = 0; progress.Played = false; }
            _podcastResume = progress.Seconds;
            _podcastEpisode = episode; _podcastActive = true;
            _podcastState = "Connecting";
            // LastPlayed is stamped and saved before playback starts, so it is recorded even if
            // the play fails.
            progress.LastPlayed = DateTimeOffset.UtcNow; PodcastsHost.Save();
            _podcastWindow.SetVideoAvailable(episode.Kind == PodcastMediaKind.Video);
            PositionPodcastPreview();
            // A downloaded file is preferred when Available approves it; otherwise the remote
            // MediaUrl is used.
            var uri = EvvaDex.Infrastructure.PodcastDownloads.Available(
                episode, progress)
                ? new Uri(EvvaDex.Infrastructure.PodcastDownloads.PathFor(
                    progress.DownloadRoot, episode.Id))
                : episode.MediaUrl;
            // With no device option selected, a null device identifier is passed.
            var device = (AudioDeviceSelector.SelectedItem as AudioDeviceOption)?.DeviceIdentifier;
            // Episodes are marked non-live and given a 10-second buffer.
            await _podcastSession.PlayAsync(new IptvChannel(episode.Title, uri, "Podcasts",
                episode.Artwork, episode.Id) { IsLive = false },
                PodcastsHost.Volume, device, bufferSeconds: 10);
            // The progress timer starts only if this request is still current and podcasts are
            // still open.
            if (request == _podcastRequest && !_podcastClosing && _currentMode == HostMode.Podcasts)
                _podcastTimer.Start();
        } catch (Exception exception) when (exception is not OutOfMemoryException) {
            if (request == _podcastRequest && !_podcastClosing) {
                PodcastsHost.SetPlaybackState(
                    "Episode unavailable. Your listening position is saved. Retry when ready.");
                _podcastActive = false; _podcastWindow?.Hide();
            }
        }
    }
}
