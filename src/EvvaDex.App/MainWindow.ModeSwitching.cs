/*
 * Switches the main window between host modes and tears everything down when it closes. SetMode is
 * the central path: it refuses to leave Jukebox while a playlist edit is open. It then runs each
 * mode's apply helpers, toggles panels, retitles the shell and recolours the mode buttons, with
 * later mode-specific blocks overriding the earlier background and tagline choices. A coin-drop
 * sound is loaded once by InitializeJukeboxEntrySound and played only on entering Jukebox from
 * another mode. SetPlaybackStatus pushes engine status to the UI, and Window_Closed shuts down the
 * modes, saves the queue and disposes LibVLC last.
 */
using LibVLCSharp.Shared;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvvaDex.App;

public partial class MainWindow
{
    private void SetMode(HostMode mode)
    {
        // Leaving Jukebox mid-edit is blocked with only a status message and nothing else changes;
        // switching to Jukebox itself still goes through.
        if (IsEditingJukeboxPlaylist && mode != HostMode.Jukebox)
        {
            StatusText.Text = "Save or cancel the playlist edit before leaving Jukebox Mode.";
            return;
        }

        // Worked out before _currentMode is overwritten, because it compares against the previous
        // mode; re-selecting Jukebox while already in it plays nothing, and
        // _suppressQuickSetupEntrySound silences it entirely.
        bool playJukeboxEntrySound = !_suppressQuickSetupEntrySound
            && mode == HostMode.Jukebox
            && _currentMode != HostMode.Jukebox;

        DetachMediaPlayerPreview();
        _currentMode = mode;
        ApplyIptvMode(mode);
        ApplyRadioMode(mode);
        ApplyPodcastsMode(mode);
        // Any mode other than Karaoke stops an open or still-busy studio microphone and closes the
        // sound studio window.
        if (mode != HostMode.Karaoke)
        {
            if (_studioMicrophone is not null || _studioMicrophoneBusy)
                StopStudioMicrophoneAsync("Mic off — you left Karaoke Mode.");

            _soundStudioWindow?.Close();
        }

        ApplyStudioMusicVolume();

        bool showJukebox = mode == HostMode.Jukebox;
        // Pending card clicks and the last shuffled entry id are cleared on leaving Jukebox, so a
        // later return starts without them.
        if (!showJukebox)
        {
            CancelAllPendingJukeboxCardClicks();
            _lastShuffledJukeboxQueueEntryId = null;
        }

        // StandardModeView is collapsed in every mode; the modes' own views take its place.
        StandardModeView.Visibility = Visibility.Collapsed;
        KaraokeHostScroll.Visibility = mode == HostMode.Karaoke
            ? Visibility.Visible
            : Visibility.Collapsed;
        JukeboxModeView.Visibility = showJukebox ? Visibility.Visible : Visibility.Collapsed;
        SingerPanel.Visibility = mode == HostMode.Karaoke ? Visibility.Visible : Visibility.Collapsed;
        KaraokeSoundControlsPanel.Visibility = mode == HostMode.Karaoke
            ? Visibility.Visible
            : Visibility.Collapsed;
        UpdateKaraokePlaybackControls();
        if (!showJukebox)
            ApplyLibraryModePresentation(mode);

        // Iptv, Radio and Podcasts fall to the default arm here; their own taglines are set
        // further down and overwrite this one.
        ProductTagline.Text = mode switch
        {
            HostMode.MediaPlayer => "Your media. Your stage.",
            HostMode.Jukebox => "Pick a record. Build the night.",
            HostMode.Karaoke => "Your singers. Your stage.",
            _ => "Your media. Your stage.",
        };

        if (showJukebox)
        {
            ApplySelectedJukeboxSkin();
            ApplyJukeboxFilter();
            UpdateJukeboxPlaybackPanel();
            // Looked up on JukeboxModeView after the skin is applied, so the view's resources
            // supply the brush; the as cast leaves Background null if the resource is not a Brush.
            Background = JukeboxModeView.FindResource("JukeboxBackgroundBrush") as Brush;
        }
        else
        {
            // Non-Jukebox modes restore the shell brushes; Radio and Podcasts replace Background
            // again below.
            Background = (Brush)FindResource("PageBrush");
            ProductNameText.Foreground = (Brush)FindResource("TextBrush");
            ProductTagline.Foreground = (Brush)FindResource("MutedBrush");
            StatusText.Foreground = (Brush)FindResource("MutedBrush");
            PoweredByText.Foreground = (Brush)FindResource("MutedBrush");
        }

        QueueTitle.Text = mode switch
        {
            HostMode.MediaPlayer => "PLAYLIST QUEUE",
            HostMode.Jukebox => "JUKEBOX REQUESTS",
            HostMode.Karaoke => "SINGER ROTATION",
            _ => "SESSION QUEUE",
        };
        ModeHelpText.Text = mode switch
        {
            HostMode.MediaPlayer => "Build a playlist and play it from top to bottom.",
            HostMode.Jukebox => "Collect party requests and control the running order.",
            HostMode.Karaoke => "Add a singer name; requests are arranged in fair rotation.",
            _ => string.Empty,
        };
        SetModeButtonAppearance(MediaModeButton, mode == HostMode.MediaPlayer);
        SetModeButtonAppearance(JukeboxModeButton, mode == HostMode.Jukebox);
        SetModeButtonAppearance(KaraokeModeButton, mode == HostMode.Karaoke);
        ApplyKaraokeHostMode(mode);
        ApplyMediaPlayerMode(mode);
        IptvHost.Visibility = mode == HostMode.Iptv ? Visibility.Visible : Visibility.Collapsed;
        SetModeButtonAppearance(IptvModeButton, mode == HostMode.Iptv);
        SetModeButtonAppearance(RadioModeButton, mode == HostMode.Radio);
        SetModeButtonAppearance(PodcastsModeButton, mode == HostMode.Podcasts);
        LicenceButton.ClearValue(Control.BackgroundProperty);
        ReturnWindowButton.ClearValue(Control.BackgroundProperty);
        ProductBrandBadge.Background = Brushes.Transparent;
        // These blocks run after the generic background and tagline assignments so their values
        // win; the 18-unit margin is set only for these three modes.
        if (mode == HostMode.Iptv)
        {
            ApplyIptvThemeToShell();
            ProductTagline.Text = "YOUR CHANNELS. YOUR CHOICE.";
            MainLayoutGrid.Margin = new Thickness(18);
        }

        if (mode == HostMode.Radio)
        {
            Background = (Brush)FindResource("CentrePage");
            ProductTagline.Text = "YOUR STATIONS. YOUR SOUND.";
            MainLayoutGrid.Margin = new Thickness(18);
        }

        if (mode == HostMode.Podcasts)
        {
            Background = (Brush)FindResource("CentrePage");
            ProductTagline.Text = "YOUR SHOWS. YOUR TIME.";
            MainLayoutGrid.Margin = new Thickness(18);
        }

        // Played last, once the Jukebox view is already showing.
        if (playJukeboxEntrySound)
            PlayJukeboxEntrySound();

        RefreshJukeboxLightingActivity();
    }

    private void InitializeJukeboxEntrySound()
    {
        try
        {
            // The resource is copied into a MemoryStream the player keeps, because the using
            // disposes the resource stream; Load reads it up front. Any failure leaves both fields
            // null, so PlayJukeboxEntrySound then does nothing.
            using var stream = Application.GetResourceStream(new Uri(
                "pack://application:,,,/Assets/jukebox-coin-drop.wav",
                UriKind.Absolute))?.Stream;
            if (stream is null)
                return;

            _jukeboxCoinSoundStream = new MemoryStream();
            stream.CopyTo(_jukeboxCoinSoundStream);
            _jukeboxCoinSoundStream.Position = 0;
            _jukeboxCoinSoundPlayer = new System.Media.SoundPlayer(_jukeboxCoinSoundStream);
            _jukeboxCoinSoundPlayer.Load();
        }
        catch
        {
            _jukeboxCoinSoundPlayer?.Dispose();
            _jukeboxCoinSoundStream?.Dispose();
            _jukeboxCoinSoundPlayer = null;
            _jukeboxCoinSoundStream = null;
        }
    }

    private void PlayJukeboxEntrySound()
    {
        try
        {
            // SoundPlayer.Play plays on its own thread; exceptions are swallowed so a sound
            // failure never interrupts a mode switch.
            _jukeboxCoinSoundPlayer?.Play();
        }
        catch
        {
        }
    }

    private void SetModeButtonAppearance(Button button, bool selected)
    {
        // The selected button gets CentreAccent and the rest CentrePanel; TextBlock content is
        // given the same white directly rather than relying on the button's Foreground.
        button.Background = (Brush)FindResource(selected ? "CentreAccent" : "CentrePanel");
        button.Foreground = Brushes.White;
        if (button.Content is TextBlock text)
            text.Foreground = button.Foreground;
    }

    private void SetPlaybackStatus(string text, string colour)
    {
        // Queued to the dispatcher and not awaited, so callers return at once. The colour is any
        // string BrushConverter accepts, such as a named colour or "#RRGGBB".
        _ = Dispatcher.InvokeAsync(() =>
        {
            EngineStatus.Text = text;
            EngineStatus.Foreground = (Brush)new BrushConverter().ConvertFromString(colour)!;
            JukeboxEngineStatus.Text = text.ToUpperInvariant();
            JukeboxEngineStatus.Foreground = (Brush)new BrushConverter().ConvertFromString(colour)!;
            UpdateJukeboxPlaybackPanel();
            UpdateKaraokeHostPlayback();
            UpdateMediaPlayerPlayback();
            RefreshJukeboxLightingActivity();
        });
    }

    private static string FormatTime(long milliseconds)
    {
        // Negative values clamp to zero; 65,000 ms gives 01:05 and 3,725,000 ms reaches an hour so
        // it gives 1:02:05.
        var time = TimeSpan.FromMilliseconds(Math.Max(0, milliseconds));
        return time.TotalHours >= 1 ? time.ToString(@"h\:mm\:ss") : time.ToString(@"mm\:ss");
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        ShutdownRadio();
        ShutdownPodcasts();
        ShutdownIptv();
        _quickSetupShuttingDown = true;
        _quickSetupWindow?.StopForOwnerClose();
        ShutdownMediaPlayerView();
        ShutdownSoundStudio();
        CancelAllPendingJukeboxCardClicks();
        CancelJukeboxArtworkLoading();
        CancelJukeboxQueueArtworkLoading();
        _jukeboxArtworkLoader.Release(JukeboxQueueItems);
        CancelJukeboxPlaybackArtworkLoading();
        _jukeboxLightingTimer.Stop();
        _jukeboxLightingTimer.Tick -= JukeboxLightingTimer_Tick;
        ReleaseJukeboxAudioLevelSource();
        try { _jukeboxCoinSoundPlayer?.Stop(); } catch { }
        _jukeboxCoinSoundPlayer?.Dispose();
        _jukeboxCoinSoundStream?.Dispose();
        if (_storeReady)
        {
            try
            {
                // During an unsaved playlist edit the pre-edit snapshot is saved, discarding the
                // edit; a null snapshot saves an empty queue.
                var persistedItems = IsEditingJukeboxPlaylist
                    ? _queueBeforeJukeboxPlaylistEdit ?? Array.Empty<EvvaDex.Core.Queue.QueueEntry>()
                    : _queue.Items;
                _store.SaveQueue(persistedItems);
                // Reached only if SaveQueue succeeds; a save failure is swallowed and leaves the
                // exit unmarked.
                _sessionRecoveryTracker.MarkCleanExit();
            }
            catch { }
        }

        if (_stageWindow is not null)
        {
            // The handler is detached first so closing the stage window here does not run
            // StageWindow_Closed during shutdown.
            _stageWindow.Closed -= StageWindow_Closed;
            _stageWindow.Close();
        }

        _playbackGeneration++;
        // The media player is disposed before the LibVLC instance it was created from.
        DisposeMainMediaPlayer();
        _libVlc?.Dispose();
    }
}
