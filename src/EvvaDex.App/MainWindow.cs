/*
 * Runs the main window's Sound Studio controls and the window's start-up. Opening the studio
 * window wires its events to handlers that normalize and apply settings, start or stop one shared
 * microphone monitor, and push a single status string to both the studio window and the karaoke
 * host. A generation counter, advanced on every start, stop and shutdown, lets a slow start or a
 * late fault see that a newer operation has overtaken it. A busy flag locks the controls in the
 * meantime. Saves are debounced by a timer, and meters are polled only in karaoke mode. The
 * constructor builds views and timers, and the Loaded handler opens the store, restores state,
 * then creates the libVLC engine and main player.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using EvvaDex.Core.Catalogue;
using EvvaDex.Core.Media;
using EvvaDex.Core.Queue;
using EvvaDex.Core.Storage;
using EvvaDex.Infrastructure.Storage;
using LibVLCSharp.Shared;


namespace EvvaDex.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Keeps at most one studio window: a second call only activates the existing one, and nothing
    /// opens once shutdown has begun. The microphone monitor is created on first use and is not
    /// disposed when the window closes.
    /// </summary>
    private void OpenSoundStudio()
    {
        if (_studioShuttingDown) return;
        if (_soundStudioWindow is not null)
        {
            _soundStudioWindow.Activate();
            return;
        }
        _studioMicrophone ??= CreateStudioMicrophone();
        var window = new SoundStudioWindow { Owner = this };
        window.SetSkin(_karaokeSkin);
        _soundStudioWindow = window;
        window.SettingsChanged += SoundStudioSettingsChanged;
        // Studio music volume is written to the main volume slider, clamped to 0–100, rather than
        // set on the player here; for example 130 becomes 100.
        window.MusicVolumeChanged += volume => VolumeSlider.SetCurrentValue(RangeBase.ValueProperty, Math.Clamp(volume, 0d, 100d));
        window.OutputDeviceRequested += identifier =>
        {
            // While a mic start or stop is pending, or device selection is disabled, the request
            // is dropped and the window is refreshed so it shows the output that is still
            // selected.
            if (_studioMicrophoneBusy || !AudioDeviceSelector.IsEnabled) { RefreshSoundStudioWindow(); return; }
            // Matching is exact and ordinal on the identifier; an unknown identifier leaves the
            // current selection unchanged.
            var device = AudioDevices.FirstOrDefault(device => string.Equals(device.DeviceIdentifier, identifier, StringComparison.Ordinal));
            if (device is not null) AudioDeviceSelector.SelectedItem = device;
        };
        window.MicMonitoringRequested += SoundStudioMonitoringRequested;
        window.RefreshDevicesRequested += async () =>
        {
            // A refresh always turns the mic off first, then reloads output devices, then
            // re-enumerates inputs.
            await StopStudioMicrophoneAsync("Inputs refreshed. Choose your input and turn the mic on when ready.");
            await RefreshAudioDevicesAsync();
            RefreshStudioInputs();
        };
        window.Closed += (_, _) =>
        {
            // Only the current window clears state. Shutdown nulls the field before closing, so in
            // that case this handler returns and skips a second save.
            if (!ReferenceEquals(_soundStudioWindow, window)) return;
            _soundStudioWindow = null;
            // Closing saves at once instead of waiting for the debounced timer, which this save
            // also stops.
            SaveSoundStudioSettings();
            RefreshSoundStudioWindow();
        };
        // Inputs are enumerated before the first refresh so the new window receives a device list.
        RefreshStudioInputs();
        RefreshSoundStudioWindow();
        window.Show();
    }

    /// <summary>
    /// The generation is read when the fault is raised and compared on the UI thread, so a fault
    /// that was overtaken by a start or stop in between is ignored. Interlocked.Read is used
    /// because the fault may arrive off the UI thread.
    /// </summary>
    private MicrophoneMonitor CreateStudioMicrophone()
    {
        var monitor = new MicrophoneMonitor();
        monitor.Faulted += message =>
        {
            var generation = Interlocked.Read(ref _studioMicrophoneGeneration);
            // Presenting the fault is marshalled onto the UI thread.
            _ = Dispatcher.InvokeAsync(() =>
            {
                // The fault is dropped if shutdown began, the monitor has been replaced, the
                // generation moved on, or the monitor is running again.
                if (_studioShuttingDown
                    || monitor != _studioMicrophone
                    || generation != _studioMicrophoneGeneration
                    || monitor.IsRunning)
                    return;
                _studioMicrophoneStatus = "Mic off: " + message + " Reconnect/check the chosen device, then turn it on again.";
                RefreshSoundStudioWindow();
            });
        };
        return monitor;
    }

    /// <summary>
    /// A status is set only when no inputs exist or the saved input is missing; otherwise the
    /// current status is kept. If enumeration throws, the list becomes empty and the exception
    /// message is shown.
    /// </summary>
    private void RefreshStudioInputs()
    {
        try
        {
            _studioInputs = MicrophoneMonitor.EnumerateInputs();
            if (_studioInputs.Count == 0)
                _studioMicrophoneStatus = "No computer microphone inputs found. Connect a mic or mixer/interface, then Refresh.";
            else if (_studioSettings.InputDeviceIdentifier is { } saved
                && !_studioInputs.Any(device => device.DeviceIdentifier == saved))
                _studioMicrophoneStatus = "The saved microphone is disconnected. Choose an available input.";
        }
        catch (Exception ex)
        {
            _studioInputs = [];
            _studioMicrophoneStatus = "Inputs could not be listed: " + ex.Message;
        }
        RefreshSoundStudioWindow();
    }

    /// <summary>
    /// Only a change to routing mode, input channel or input device stops the mic, with a message
    /// that depends on whether the new mode is the external mixer. Volume and tone changes are
    /// applied to a running mic without a restart. Shutdown is checked again after the await
    /// because closing can happen while the stop is pending.
    /// </summary>
    private async void SoundStudioSettingsChanged(SoundStudioSettings value)
    {
        if (_studioShuttingDown) return;
        var normalized = value.Normalize();
        var routingChanged = normalized.RoutingMode != _studioSettings.RoutingMode
            || normalized.InputChannel != _studioSettings.InputChannel
            || normalized.InputDeviceIdentifier != _studioSettings.InputDeviceIdentifier;
        // Settings are replaced before stopping, so the stop's muted apply and the later apply
        // both use the new values.
        _studioSettings = normalized;
        if (routingChanged)
            await StopStudioMicrophoneAsync(normalized.RoutingMode == MicrophoneRoutingMode.ExternalMixer
                ? "External mixer: microphone volume and effects are controlled on your hardware."
                : "Input changed. Check the routing, then turn the mic on when ready.");
        if (_studioShuttingDown) return;
        ApplyStudioSoundSettings();
        QueueSoundStudioSave();
        RefreshSoundStudioWindow();
    }

    private async void SoundStudioMonitoringRequested(bool enabled)
    {
        // Stop is generation-invalidating: queued operations cannot resurrect an off mode.
        if (!enabled)
        {
            await StopStudioMicrophoneAsync("Mic off.");
            return;
        }

        // Recheck every precondition. These guards cover rapid Mode/window-close races and return
        // without changing the disabled audio physically.
        if (_studioMicrophoneBusy || _studioShuttingDown || _currentMode != HostMode.Karaoke
            || !AudioDeviceSelector.IsEnabled
            || _studioSettings.RoutingMode == MicrophoneRoutingMode.ExternalMixer)
        {
            RefreshSoundStudioWindow();
            return;
        }
        var input = _studioSettings.InputDeviceIdentifier;
        // Selection can be read from Sound Studio while devices are momentarily refreshed.
        if (input is null || !_studioInputs.Any(device => device.DeviceIdentifier == input)) RefreshStudioInputs();
        if (input is null || !_studioInputs.Any(device => device.DeviceIdentifier == input))
        {
            _studioMicrophoneStatus = "Choose a connected microphone or mixer input first.";
            // With no usable input, the studio window is opened or brought forward so an input can
            // be chosen.
            OpenSoundStudio();
            RefreshSoundStudioWindow();
            return;
        }

        var microphone = _studioMicrophone ??= CreateStudioMicrophone();
        // Taking a new generation claims this start. Any stop, shutdown or later start that
        // advances the counter while StartAsync is awaited makes this call drop its result.
        var generation = ++_studioMicrophoneGeneration;
        _studioMicrophoneBusy = true;
        _studioMicrophoneStatus = "Opening the chosen microphone and speaker output…";
        RefreshSoundStudioWindow();
        try
        {
            // The voice uses the main player's selected output device; this is null when no option
            // is selected.
            var output = (AudioDeviceSelector.SelectedItem as AudioDeviceOption)?.DeviceIdentifier;
            await microphone.StartAsync(input, output, _studioSettings);
            // A later Off has won; this call leaves the state to it.
            if (generation != _studioMicrophoneGeneration) return;
            // Shutdown or a mode switch during the open, with no newer generation, stops the
            // device that was just opened.
            if (_studioShuttingDown || _currentMode != HostMode.Karaoke)
            {
                await microphone.StopAsync();
                return;
            }
            // While busy, ApplyStudioSoundSettings sends a muted copy, so the real settings,
            // including mic volume, are applied only here after a successful start.
            microphone.ApplySettings(_studioSettings);
            if (!microphone.IsRunning)
                _studioMicrophoneStatus = "Mic off — the audio device stopped while opening. Check the connection before trying again.";
            else
                _studioMicrophoneStatus = "MIC LIVE — voice goes to the selected output. Turn MIC OFF immediately if you hear feedback.";
        }
        catch (Exception ex)
        {
            // An error from a superseded start is ignored so it cannot overwrite the newer
            // operation's status.
            if (generation == _studioMicrophoneGeneration)
                _studioMicrophoneStatus = "Mic could not start: " + ex.Message;
        }
        finally
        {
            // Only the current operation clears the busy flag; an older one leaves it to the
            // operation that replaced it.
            if (generation == _studioMicrophoneGeneration) _studioMicrophoneBusy = false;
            RefreshSoundStudioWindow();
        }
    }

    /// <summary>
    /// Mutes the mic by applying settings with volume zero before stopping it, so output goes
    /// silent even if the stop is slow or throws. With no monitor, busy stays false because there
    /// is nothing to wait for. A stop error becomes the status, except during shutdown, when the
    /// exception is not caught here.
    /// </summary>
    private async Task StopStudioMicrophoneAsync(string status)
    {
        // Advancing the generation makes any still-pending start ignore its own result.
        var generation = ++_studioMicrophoneGeneration;
        var microphone = _studioMicrophone;
        _studioMicrophoneBusy = microphone is not null;
        _studioMicrophoneStatus = status;
        RefreshSoundStudioWindow();
        try
        {
            if (microphone is not null)
            {
                microphone.ApplySettings(_studioSettings with { MicVolume = 0 });
                await microphone.StopAsync();
            }
        }
        catch (Exception ex) when (!_studioShuttingDown) { _studioMicrophoneStatus = "Mic stopped: " + ex.Message; }
        finally
        {
            if (generation == _studioMicrophoneGeneration) _studioMicrophoneBusy = false;
            RefreshSoundStudioWindow();
        }
    }

    /// <summary>
    /// Pushes the current settings to music volume, the pitch output's tone and the mic. While
    /// busy, the mic gets a copy with volume zero, so a device that is opening or closing stays
    /// silent. If applying throws, a stop is started without awaiting, with the error as its
    /// status.
    /// </summary>
    private void ApplyStudioSoundSettings()
    {
        ApplyStudioMusicVolume();
        _karaokePitchAudioOutput?.SetTone(_studioSettings.MusicBass, _studioSettings.MusicMid, _studioSettings.MusicTreble);
        try
        {
            _studioMicrophone?.ApplySettings(_studioMicrophoneBusy
                ? _studioSettings with { MicVolume = 0 }
                : _studioSettings);
        }
        catch (Exception ex) { _ = StopStudioMicrophoneAsync("Mic off: " + ex.Message); }
    }

    /// <summary>
    /// In karaoke mode the studio master volume scales music as a percentage; other modes pass the
    /// value through. For example, slider 80 with master 50 gives 80 × 0.5 = 40.
    /// </summary>
    private double StudioMusicVolume(double musicVolume)
        => musicVolume * (_currentMode == HostMode.Karaoke ? _studioSettings.MasterVolume / 100.0 : 1.0);

    private void ApplyStudioMusicVolume(double? volume = null)
    {
        // Falls back to the slider and then to 80 if the slider is not yet created. The player
        // gets a rounded integer while the pitch output gets the exact value; 40.6 becomes 41 on
        // the player.
        var effective = StudioMusicVolume(volume ?? VolumeSlider?.Value ?? 80);
        if (_mediaPlayer is not null) _mediaPlayer.Volume = (int)Math.Round(effective);
        _karaokePitchAudioOutput?.SetVolume(effective);
    }

    /// <summary>
    /// Sends one snapshot of mic and music state to the karaoke host and the studio window.
    /// Controls count as locked while a mic operation is busy or the output selector is disabled; a
    /// selector that does not exist yet counts as enabled. The meter timer is started or stopped to
    /// match.
    /// </summary>
    private void RefreshSoundStudioWindow()
    {
        if (_studioShuttingDown) return;
        var running = _studioMicrophone?.IsRunning == true;
        var controlsEnabled = !_studioMicrophoneBusy && AudioDeviceSelector?.IsEnabled != false;
        // The final flag is true unless routing is set to the external mixer.
        if (_karaokeHostReady)
            KaraokeHost.SetMicrophoneState(_studioSettings.MicVolume, running, _studioMicrophoneStatus,
                !controlsEnabled,
                _studioSettings.RoutingMode != MicrophoneRoutingMode.ExternalMixer);
        UpdateStudioMeterTimer();
        if (_soundStudioWindow is not { } window) return;
        window.SetSettings(_studioSettings);
        window.SetDevices(_studioInputs, AudioDevices.ToArray(), (AudioDeviceSelector?.SelectedItem as AudioDeviceOption)?.DeviceIdentifier);
        window.SetMusicState(VolumeSlider.Value, _karaokePlaybackSettings.KeyLabel,
            $"{_karaokePlaybackSettings.TempoPercent}%", _karaokePitchAudioOutput is not null);
        window.SetMicrophoneState(running, _studioMicrophoneStatus, !controlsEnabled);
    }

    /// <summary>
    /// Polls the monitor's peaks on each tick; with no monitor both meters read zero. The host
    /// shows only the output peak.
    /// </summary>
    private void StudioMeterTimer_Tick(object? sender, EventArgs e)
    {
        var output = _studioMicrophone?.OutputPeak ?? 0;
        _soundStudioWindow?.UpdateMeters(_studioMicrophone?.InputPeak ?? 0, output);
        if (_karaokeHostReady) KaraokeHost.UpdateMicrophoneMeter(output);
    }

    /// <summary>
    /// Meters run only in karaoke mode, and only while the studio window is open, a mic operation
    /// is busy or the mic is running. The 60 ms timer is created once and reused.
    /// </summary>
    private void UpdateStudioMeterTimer()
    {
        var shouldRun = _currentMode == HostMode.Karaoke
            && (_soundStudioWindow is not null || _studioMicrophoneBusy || _studioMicrophone?.IsRunning == true);
        if (!shouldRun)
        {
            _studioMeterTimer?.Stop();
            // The host meter is reset to zero while no metering is running.
            if (_karaokeHostReady) KaraokeHost.UpdateMicrophoneMeter(0);
            return;
        }
        if (_studioMeterTimer is null)
        {
            _studioMeterTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
            _studioMeterTimer.Tick += StudioMeterTimer_Tick;
        }
        _studioMeterTimer.Start();
    }

    /// <summary>
    /// Host volume requests take the same path as studio edits, so they are normalized, applied and
    /// saved. They are ignored outside karaoke mode, or when the external mixer controls volume.
    /// </summary>
    private void KaraokeHostMicrophoneVolumeRequested(double volume)
    {
        if (_studioShuttingDown || _currentMode != HostMode.Karaoke) return;
        if (_studioSettings.RoutingMode == MicrophoneRoutingMode.ExternalMixer) return;
        SoundStudioSettingsChanged(_studioSettings with { MicVolume = volume });
    }

    /// <summary>
    /// Debounces saves: each call restarts a 650 ms countdown, so a burst of slider moves ends in
    /// one save 650 ms after the last one. Removing the handler before adding it keeps exactly one
    /// subscription however often this runs.
    /// </summary>
    private void QueueSoundStudioSave()
    {
        _studioSaveTimer ??= new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(650) };
        _studioSaveTimer.Tick -= StudioSaveTick;
        _studioSaveTimer.Tick += StudioSaveTick;
        _studioSaveTimer.Stop();
        _studioSaveTimer.Start();
    }

    private void StudioSaveTick(object? sender, EventArgs e) => SaveSoundStudioSettings();

    /// <summary>
    /// Stops any pending debounced save first, so an immediate save is not followed by a duplicate.
    /// Nothing is saved if the store did not open. Settings are stored normalized as JSON under one
    /// key, and a failed write only shows a status message.
    /// </summary>
    private void SaveSoundStudioSettings()
    {
        _studioSaveTimer?.Stop();
        if (!_storeReady) return;
        try { _store.SetSetting(SoundStudioSettingKey, JsonSerializer.Serialize(_studioSettings.Normalize())); }
        catch { StatusText.Text = "Sound settings work for this session, but could not be saved."; }
    }

    /// <summary>
    /// The order matters. The flag blocks further handlers and refreshes, and the generation bump
    /// makes a pending start discard its result. The window field is cleared before Close so the
    /// Closed handler skips its own save, and the monitor is disposed last.
    /// </summary>
    private void ShutdownSoundStudio()
    {
        _studioShuttingDown = true;
        _studioMicrophoneGeneration++;
        _studioMeterTimer?.Stop();
        SaveSoundStudioSettings();
        var window = _soundStudioWindow;
        _soundStudioWindow = null;
        window?.Close();
        _studioMicrophone?.Dispose();
        _studioMicrophone = null;
    }

    private bool IsEditingJukeboxPlaylist => !string.IsNullOrWhiteSpace(_editingJukeboxPlaylistName);

    private bool IsNeonMidnightSelected => (JukeboxSkinSelector?.SelectedItem as JukeboxSkinOption)?.DecorationKind == "neon";

    private bool IsWalnutBrassSelected => (JukeboxSkinSelector?.SelectedItem as JukeboxSkinOption)?.DecorationKind == "walnut";

    /// <summary>
    /// Page size follows the selected skin: neon uses _neonPageSize, which starts at 5, walnut uses
    /// 10, and any other skin uses JukeboxPageSize.
    /// </summary>
    private int CurrentJukeboxPageSize => IsNeonMidnightSelected
        ? _neonPageSize
        : IsWalnutBrassSelected ? 10 : JukeboxPageSize;

    /// <summary>
    /// Pending card clicks are keyed case-insensitively.
    /// </summary>
    private readonly Dictionary<string, PendingJukeboxCardClick> _pendingJukeboxCardClicks = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyList<JukeboxTrackCard> _allJukeboxTrackCards = [];
    private IReadOnlyList<JukeboxAlbumCard> _allJukeboxAlbumCards = [];
    private IReadOnlyList<JukeboxTrackCard> _filteredJukeboxTrackCards = [];
    private IReadOnlyList<JukeboxAlbumCard> _filteredJukeboxAlbumCards = [];
    private IReadOnlyDictionary<string, string> _artworkOverrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private double _classicSelectorGeometryScale = 1.0;
    private double _classicSelectorTextScale = 1.0;
    private bool _jukeboxClassicLightingEnabled = true;
    private bool _jukeboxNeonLightingEnabled = true;
    private bool _jukeboxWalnutLightingEnabled = true;
    private int _neonPageSize = 5;

    private string _iptvState = "Stopped";
    private string _iptvTrackSignature = "";
    private readonly DispatcherTimer _iptvTrackTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly ObservableCollection<KaraokeSongRow> _karaokeSongs = new();
    private readonly ObservableCollection<KaraokeRotationRow> _karaokeRotation = new();
    private KaraokeSkinOption _karaokeSkin = KaraokeSkinOption.StudioLime;
    private readonly ObservableCollection<MediaLibraryCard> _mediaLibraryCards = new();
    private readonly WindowsVideoThumbnailLoader _videoThumbnails = new();
    private KaraokeSkinOption _mediaSkin = KaraokeSkinOption.MediaCentre;
    private string _mediaKind = "all";
    private int _mediaPageCount = 1;

    private string _podcastState = "Stopped";
    private readonly DispatcherTimer _podcastTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _radioMetadataTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private SoundStudioSettings _studioSettings = new();
    private IReadOnlyList<SoundInputDevice> _studioInputs = Array.Empty<SoundInputDevice>();
    private string _studioMicrophoneStatus = "Mic off. Select an input, then use headphones for your first test.";

    private readonly FileSystemMediaCatalogueScanner _scanner = new();
    private readonly AlbumGroupingService _albumGroupingService = new();
    private readonly JukeboxArtworkLoader _jukeboxArtworkLoader = new();
    private readonly ObservableCollection<MediaItem> _allMedia = [];
    private readonly PlaybackQueue _queue = new();
    // Each attached main player keeps its own detach action.
    private readonly Dictionary<MediaPlayer, Action> _mainPlayerEventDetachments = [];
    /// <summary>
    /// The store is created with the window but opened only in InitializeStore; _storeReady records
    /// whether that worked.
    /// </summary>
    private readonly IEvvaDexStore _store = new SqliteEvvaDexStore(AppDataPaths.DatabaseFile);
    private readonly JukeboxBeatChaseEngine _jukeboxLightShowEngine = new();

    private KaraokePlaybackSettings _karaokePlaybackSettings = new();
    private string _mediaPlayerLibraryKindTag = "All";

    private string _jukeboxLetterFilter = "ALL";
    private string _jukeboxGenreFilter = AllGenreFilter;

    public ObservableCollection<MediaItem> VisibleMedia { get; } = [];
    public ObservableCollection<JukeboxTrackCard> JukeboxMedia { get; } = [];
    public ObservableCollection<JukeboxAlbumCard> JukeboxAlbums { get;  } = [];
    public ObservableCollection<JukeboxTrackCard> JukeboxAlbumTracks { get;  } = [];
    public ObservableCollection<QueueEntry> QueueItems { get; } = [];
    public ObservableCollection<JukeboxQueueCard> JukeboxQueueItems { get; } = [];
    public ObservableCollection<string> PlaylistNames { get; } = [];
    public ObservableCollection<AudioDeviceOption> AudioDevices { get; } = [];
    /// <summary>
    /// The decoration kind, fourth from the template name's end, is the value compared by
    /// IsNeonMidnightSelected and IsWalnutBrassSelected.
    /// </summary>
    public ObservableCollection<JukeboxSkinOption> JukeboxSkins { get; } = [
        new("classic-chrome-red", "Classic Chrome & Red", "1950s diner classic",
            "Cherry-red chrome, warm lamps and record-selection cards.",
            "#140806", "#7A1712", "#160F0E", "#2A1714", "#FFB238", "#4BC6C8", "#FFF5DE", "#D0BFA8", "#241006",
            38, "Segoe Script", "EvvaDex ✦", "chrome", "JukeboxClassicCardTemplate", false, true,
            220, 275, 7, true, 0m),
        new("neon-midnight", "Neon Midnight", "Modern neon party",
            "Black glass with cyan and magenta light for a livelier party atmosphere.",
            "#02040A", "#060914", "#060A14", "#0D1320", "#FF2EAD", "#00D8FF", "#F4F7FF", "#8F9BB0", "#020309",
            18, "Segoe UI", "EvvaDex", "neon", "JukeboxNeonCardTemplate", true, false,
            250, 300, 2, true, 0m),
        new("walnut-brass", "Walnut & Brass", "Premium home and pub",
            "Warm walnut, aged brass and cream labels for an elegant traditional room.",
            "#120C08", "#4A2B18", "#18110C", "#2B1D13", "#D8A958", "#4FA6A2", "#FFF1D1", "#C9B28E", "#221509",
            22, "Georgia", "EvvaDex", "walnut", "JukeboxWalnutCardTemplate", false, true,
            240, 270, 5, true, 0m)
    ];
    /// <summary>
    /// These use the same constructor shape as JukeboxSkins but differ in the last two arguments:
    /// false and 0.99m instead of true and 0m.
    /// </summary>
    public IReadOnlyList<JukeboxSkinOption> FutureJukeboxSkins { get; } = [
        new("art-deco-bubbler", "Art Deco Bubbler", "Late 1930s / 1940s", "Mahogany, brass and amber bubble-light styling with classic selector codes.",
            "#100906", "#3B1D10", "#130D09", "#2A160E", "#F1B94F", "#A33A2F", "#FFF0CE", "#C8AA7C", "#211007",
            48, "Georgia", "EvvaDex", "deco", "JukeboxDecoCardTemplate", false, true,
            200, 250, 8, false, 0.99m),
        new("sixties-space-age", "Sixties Space Age", "1960s Googie", "Optimistic turquoise and orange with soft shapes and a playful record carousel feel.",
            "#EDE5D4", "#F5F0E5", "#FFF9EC", "#E5D9BF", "#E86316", "#099E9B", "#3D281B", "#6B5948", "#3D281B",
            55, "Trebuchet MS", "EvvaDex ✦", "space-age", "JukeboxSixtiesCardTemplate", false, false,
            230, 260, 4, false, 0.99m),
        new("modern-spectral-glass", "Modern Spectral Glass", "Contemporary digital", "Clean smoked glass with restrained spectral light and maximum everyday clarity.",
            "#050A12", "#0B1220", "#0B111C", "#111A28", "#8C67FF", "#32C9F4", "#F5F7FB", "#96A2B7", "#070A10",
            18, "Segoe UI", "▥  EvvaDex", "spectral", "JukeboxModernCardTemplate", true, false,
            250, 300, 1, false, 0.99m)
    ];

    /// <summary>
    /// Builds views and timers but does not open the store or libVLC; those wait for Loaded. The
    /// recovery tracker receives the store before it is opened. DataContext is the window itself,
    /// so XAML binds to its public collections.
    /// </summary>
    public MainWindow()
    {
        _sessionRecoveryTracker = new SessionRecoveryTracker(_store);
        InitializeComponent();
        InitializeKaraokeHost();
        InitializeMediaPlayerView();
        InitializeIptv();
        InitializeRadio();
        InitializePodcasts();
        InitializeJukeboxNeonEqualizerBars();
        _jukeboxLightingTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(33) };
        _jukeboxLightingTimer.Tick += JukeboxLightingTimer_Tick;
        InitializeJukeboxEntrySound();
        DataContext = this;
        _queue.Changed += Queue_Changed;
        Loaded += MainWindow_Loaded;
    }

    /// <summary>
    /// Start-up order: the store first, so saved settings exist before skins, playback and lighting
    /// are set up, then media-player mode. Legacy catalogue enrichment is awaited before quick
    /// setup is offered.
    /// </summary>
    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        InitializeStore();
        InitializeJukeboxSkins();
        InitializeJukeboxBrowseMode();
        InitializeJukeboxIndexMode();
        InitializePlayback();
        InitializeJukeboxLighting();
        SetMode(HostMode.MediaPlayer);
        await EnrichLegacyCatalogueAsync();
        OfferQuickSetup();
    }

    /// <summary>
    /// Opens the database and restores everything that depends on it. Sound Studio settings and
    /// skins are restored before the catalogue and queue. BeginSession reports whether the last run
    /// ended unexpectedly, which picks one of three status messages. Any failure leaves _storeReady
    /// false, so later settings saves do nothing.
    /// </summary>
    private void InitializeStore()
    {
        try
        {
            _store.Initialize();
            _storeReady = true;
            InitializeSoundStudio();
            // Restore presentation choices before populating the catalogue.
            InitializeKaraokePanelLayout();
            InitializeKaraokeSkin();
            InitializeMediaPlayerSkin();
            var recoveredFromUnexpectedClose = _sessionRecoveryTracker.BeginSession();
            LoadSavedCatalogue();
            _queue.Restore(_store.LoadQueue());
            RefreshQueueView();
            RefreshPlaylistNames();
            StatusText.Text = recoveredFromUnexpectedClose
                ? $"Recovered safely after an unexpected close: {_allMedia.Count:N0} catalogue item(s) and {_queue.Items.Count:N0} queued request(s) restored."
                : _queue.Items.Count == 0
                    ? "Saved catalogue loaded. Original media files remain untouched."
                    : $"Recovered {_queue.Items.Count:N0} queued request(s) from the previous session.";
        }
        catch (Exception ex)
        {
            _storeReady = false;
            LibrarySummary.Text = "Catalogue database unavailable";
            StatusText.Text = "EvvaDex could not open its catalogue database: " + ex.Message;
        }
    }

    private void InitializePlayback()
    {
        try
        {
            // Core.Initialize must run once before any libVLC class is created.
            LibVLCSharp.Shared.Core.Initialize();

            // Its instance-level no-title option avoids displaying a file name overlay;
            // EvvaDex provides its own playback status and title presentation.
            _libVlc = new LibVLCSharp.Shared.LibVLC(false, "--no-video-title-show");

            // On failure the player field is not assigned, and only the status shows the error.
            _mediaPlayer = CreateMainMediaPlayer(false);
            _mediaPlayerUsesKaraokeAudioCallbacks = false;
            VideoOutput.MediaPlayer = _mediaPlayer;
            // Audio devices are refreshed without awaiting.
            _ = RefreshAudioDevicesAsync();
            UpdateKaraokePlaybackControls();
            SetPlaybackStatus("Engine ready", "#69E69B");
        }
        catch (Exception ex)
        {
            SetPlaybackStatus("Engine unavailable", "#FF6B6B");
            StatusText.Text = "libVLC could not start: " + ex.Message;
        }
    }

    /// <summary>
    /// Creates a player with its events attached and its volume already scaled by the studio
    /// master. When pitch output is requested, it also builds that output on the selected device
    /// and seeds its volume, tone and key. On any failure the events are detached and the player
    /// and pitch output are disposed before rethrowing, so no half-built player stays subscribed.
    /// </summary>
    private MediaPlayer CreateMainMediaPlayer(bool useKaraokePitchOutput)
    {
        if (_libVlc is null) throw new InvalidOperationException("The libVLC engine has not been created.");
        var player = new MediaPlayer(_libVlc)
        {
            Volume = (int)Math.Round(StudioMusicVolume(VolumeSlider.Value))
        };

        AttachMainMediaPlayerEvents(player);
        try
        {
            if (useKaraokePitchOutput)
            {
                var selectedOutput = (AudioDeviceSelector?.SelectedItem as AudioDeviceOption)?.DeviceIdentifier;
                _karaokePitchAudioOutput = new KaraokePitchAudioOutput(player, selectedOutput);
                _karaokePitchAudioOutput.SetVolume(StudioMusicVolume(VolumeSlider.Value));
                _karaokePitchAudioOutput.SetTone(_studioSettings.MusicBass, _studioSettings.MusicMid, _studioSettings.MusicTreble);
                _karaokePitchAudioOutput.SetPitchSemitones(_karaokePlaybackSettings.KeySemitones);
                var pitchOutput = _karaokePitchAudioOutput;
                // The handler captures this output instance, so a fault can be matched to the
                // output that raised it.
                pitchOutput.Faulted += message => KaraokePitchAudioOutput_Faulted(pitchOutput, message);
            }
            return player;
        }
        catch
        {
            DetachMainMediaPlayerEvents(player);
            player.Dispose();
            _karaokePitchAudioOutput?.Dispose();
            _karaokePitchAudioOutput = null;
            throw;
        }
    }
}
