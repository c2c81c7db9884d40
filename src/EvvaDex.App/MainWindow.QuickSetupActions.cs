/*
 * Connects podcast playback to the separate podcast window, and gives the quick-setup wizard
 * actions that read library and audio-output state, scan and save a folder, switch and test the
 * output device, and record the setup outcome. Podcast callbacks carry a session generation and
 * are marshalled onto the dispatcher, so events from a replaced session are dropped. Quick-setup
 * actions other than SaveOutcome call EnsureIdle first, and code after awaits checks
 * _quickSetupShuttingDown before touching the UI. _loadingAudioDevices is raised while the device
 * selector is changed in code and is always lowered in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using EvvaDex.Core;
using EvvaDex.Core.Media;
using EvvaDex.Infrastructure;
using LibVLCSharp.Shared;
using LibVLCSharp.Shared.Structures;
using Microsoft.Win32;

namespace EvvaDex.App;

public partial class MainWindow
{
    /// <summary>
    /// Runs on the UI thread and ignores the state if the window is closing, there is no session,
    /// or the generation belongs to an older session. A state starting with "Stopped" or "Stream
    /// unavailable" saves progress and hides the window. If it also contains "stream ended", the
    /// episode is marked played and its position jumps to the duration when one is known: duration
    /// 1800 gives 1800 seconds, while duration 0 keeps the saved seconds.
    /// </summary>
    private void OnPodcastPlaybackState(int generation,string state)=>Dispatcher.InvokeAsync(()=>{if(_podcastClosing||_podcastSession is null||generation!=_podcastSession.Generation)return;_podcastState=state;PodcastsHost!.SetPlaybackState(state);_podcastWindow?.SetPlaybackStatus(state);if(state=="Playing")RefreshPodcastPlayback();if(state.StartsWith("Stopped")||state.StartsWith("Stream unavailable")){PodcastsHost!.Save();if(state.Contains("stream ended")&&_podcastEpisode is{} episode){var progress=PodcastsHost.Library.State(episode.Id);progress.Played=true;progress.Seconds=progress.Duration>0?progress.Duration:progress.Seconds;PodcastsHost.Save();}_podcastActive=false;_podcastTimer.Stop();_podcastWindow?.ResetToPreview();_podcastWindow?.Hide();}});

    /// <summary>
    /// Does nothing when no episode is loaded.
    /// </summary>
    private void PodcastWindowPlay(){if(_podcastEpisode is{} episode)PlayPodcast(episode,false);} 
    private async void PodcastWindowStop(){await StopPodcastAsync();} private async void PodcastWindowPreviewStop(){await StopPodcastAsync();} 
    /// <summary>
    /// Progress is captured before toggling, so the stored position matches the moment of pausing.
    /// </summary>
    private async void PodcastWindowPauseToggle(){CapturePodcastProgress(true);if(_podcastSession is not null)await _podcastSession.TogglePauseAsync();} 
    /// <summary>
    /// The session is read once into a local, so the null check and the use refer to the same
    /// instance. Changes arriving while it is busy are dropped, and the volume is saved only when
    /// it is applied.
    /// </summary>
    private void PodcastWindowVolumeChanged(int volume){var session=_podcastSession;if(session is not null&&!session.IsBusy){session.Player.Volume=volume;PodcastsHost!.SetVolume(volume);}} 
    private void PodcastWindowAudioTrackChanged(int id){var session=_podcastSession;if(session is not null&&!session.IsBusy)session.Player.SetAudioTrack(id);} 
    private void PodcastWindowSubtitleChanged(int id){var session=_podcastSession;if(session is not null&&!session.IsBusy)session.Player.SetSpu(id);}

    /// <summary>
    /// Holds the window's chrome, bounds, minimum size, margin, grid row heights, header and footer
    /// visibility, scroll mode and focused element as a set.
    /// </summary>
    private sealed record MediaFullscreenRestore(
        WindowStyle Style,
        ResizeMode Resize,
        WindowState State,
        double Left,
        double Top,
        double Width,
        double Height,
        double MinWidth,
        double MinHeight,
        Thickness Margin,
        GridLength[] Rows,
        Visibility Header,
        Visibility Footer,
        System.Windows.Controls.ScrollBarVisibility VerticalScroll,
        IInputElement? Focus);

    private sealed class MainQuickSetupActions : IQuickSetupActions
    {
        private readonly MainWindow _host;

        public MainQuickSetupActions(MainWindow host)
        {
            _host = host;
        }

        /// <summary>
        /// Counts only available items of each kind. The engine flag is true whenever a media
        /// player exists, and the device list is copied into an array.
        /// </summary>
        public QuickSetupSnapshot ReadSnapshot()
        {
            return new QuickSetupSnapshot(
                _host._store.LoadLibraryFolders().Count,
                _host._allMedia.Count(item => item.IsAvailable && item.Kind == MediaKind.Audio),
                _host._allMedia.Count(item => item.IsAvailable && item.Kind == MediaKind.Video),
                _host._allMedia.Count(item => item.IsAvailable && item.Kind == MediaKind.Karaoke),
                _host.AudioDevices.ToArray(),
                _host._store.GetSetting(AudioOutputSettingKey),
                _host._mediaPlayer is not null);
        }

        /// <summary>
        /// Throws instead of returning false, so the caller's action stops before any dialog or
        /// engine change.
        /// </summary>
        private void EnsureIdle()
        {
            if (!_host.CanUseQuickSetup)
            {
                throw new InvalidOperationException("Finish the current playback or library operation first.");
            }
        }

        public async Task<string?> AddFolderAsync(Window owner, CancellationToken token)
        {
            EnsureIdle();
            OpenFolderDialog dialog = new()
            {
                Title = "Choose your music, video or karaoke folder",
                Multiselect = false
            };
            // A cancelled or closed dialog returns null without touching the busy state.
            if (dialog.ShowDialog(owner) != true)
            {
                return null;
            }

            token.ThrowIfCancellationRequested();
            _host.SetAddFolderButtonsBusy(true);
            try
            {
                // The scan runs off the UI thread and observes the token. The save below gets no
                // token, so once it starts it runs to the end.
                IReadOnlyList<MediaItem> items = await Task.Run(() => _host._scanner.Scan(dialog.FolderName, token), token);
                token.ThrowIfCancellationRequested();
                // Shutdown is turned into cancellation, so a scan that finishes late is not saved.
                if (_host._quickSetupShuttingDown)
                {
                    throw new OperationCanceledException(token);
                }

                // An empty result is still saved, which yields the "Folder saved, but no supported
                // media" message.
                await Task.Run(() => _host._store.SaveScan(dialog.FolderName, items));
                if (!_host._quickSetupShuttingDown)
                {
                    _host.LoadSavedCatalogue();
                }

                return items.Count == 0
                    ? "Folder saved, but no supported media was found. Try another folder; MP3+G pairs need matching filenames."
                    : $"Folder added: {items.Count:N0} supported items found. Your originals were not changed.";
            }
            finally
            {
                // Buttons are re-enabled on success, error or cancellation, but not during
                // shutdown.
                if (!_host._quickSetupShuttingDown)
                {
                    _host.SetAddFolderButtonsBusy(false);
                }
            }
        }

        public Task RefreshOutputsAsync()
        {
            EnsureIdle();
            // Without LibVLC the device list is left as it is.
            if (_host._libVlc is null)
            {
                return Task.CompletedTask;
            }

            using MediaPlayer probe = new(_host._libVlc);
            AudioDeviceOption? previous = _host.AudioDeviceSelector.SelectedItem as AudioDeviceOption;
            _host._loadingAudioDevices = true;
            try
            {
                // Keeps the first device for each identifier and sorts by description, ignoring
                // case.
                AudioOutputDevice[] outputs = probe.AudioOutputDeviceEnum
                    .GroupBy(output => output.DeviceIdentifier, StringComparer.Ordinal)
                    .Select(group => group.First())
                    .OrderBy(output => output.Description, StringComparer.CurrentCultureIgnoreCase)
                    .ToArray();
                _host.AudioDevices.Clear();
                // The default entry has a null identifier and always comes first.
                _host.AudioDevices.Add(new AudioDeviceOption(null, "Windows default (recommended)"));
                foreach (AudioOutputDevice output in outputs)
                {
                    _host.AudioDevices.Add(new AudioDeviceOption(output.DeviceIdentifier, output.Description));
                }

                // Restores the earlier choice by identifier. A null identifier matches the default
                // entry, because string.Equals(null, null) is true. A device that has disappeared
                // leaves no selection.
                _host.AudioDeviceSelector.SelectedItem = _host.AudioDevices.FirstOrDefault(output
                    => string.Equals(output.DeviceIdentifier, previous?.DeviceIdentifier, StringComparison.Ordinal));
            }
            finally
            {
                _host._loadingAudioDevices = false;
            }

            return Task.CompletedTask;
        }

        public async Task SelectOutputAsync(string? identifier)
        {
            EnsureIdle();
            // Null and "" compare equal here, so either one selects the default entry.
            AudioDeviceOption selected = _host.AudioDevices.FirstOrDefault(output
                    => string.Equals(output.DeviceIdentifier ?? "", identifier ?? "", StringComparison.Ordinal))
                ?? throw new InvalidOperationException("Choose a connected output.");
            if (_host._mediaPlayer is null)
            {
                throw new InvalidOperationException("The audio engine is unavailable.");
            }

            // The device is checked before the selector or engine is changed.
            QuickSetupTestSound.CheckOutputAvailable(selected.DeviceIdentifier);
            object? previous = _host.AudioDeviceSelector.SelectedItem;
            _host._loadingAudioDevices = true;
            try
            {
                _host.AudioDeviceSelector.SelectedItem = selected;
                // On failure the catch puts back the previous selection, re-applies it and
                // rethrows the original exception.
                if (!await _host.ApplySelectedAudioOutputToPlaybackEngineAsync(false))
                {
                    throw new InvalidOperationException("That output could not be selected.");
                }

                // The default output is stored as an empty string.
                _host._store.SetSetting(AudioOutputSettingKey, selected.DeviceIdentifier ?? "");
                _host.AudioDeviceStatus.Text = "Selected in Quick setup";
            }
            catch
            {
                _host.AudioDeviceSelector.SelectedItem = previous;
                await _host.ApplySelectedAudioOutputToPlaybackEngineAsync(false);
                throw;
            }
            finally
            {
                _host._loadingAudioDevices = false;
                // Runs after both success and failure, so the studio window shows the final
                // selection.
                _host.RefreshSoundStudioWindow();
            }
        }

        public Task TestSoundAsync(string? identifier, CancellationToken token)
        {
            EnsureIdle();
            return QuickSetupTestSound.PlayAsync(identifier, token);
        }

        /// <summary>
        /// Not guarded by EnsureIdle, so it can be recorded during playback; it is skipped during
        /// shutdown.
        /// </summary>
        public void SaveOutcome(string outcome)
        {
            if (!_host._quickSetupShuttingDown)
            {
                _host._store.SetSetting(QuickSetupState.SettingKey, outcome);
            }
        }
    }

    /// <summary>
    /// Holds the tick delegate together with its timer and card.
    /// </summary>
    private sealed record PendingJukeboxCardClick(JukeboxTrackCard Card, DispatcherTimer Timer, EventHandler TickHandler);
}
