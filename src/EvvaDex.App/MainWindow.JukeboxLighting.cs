/*
 * Drives the beat-reactive lighting for the chrome, neon and walnut jukebox skins and the neon
 * equalizer bars, and also restores the jukebox browse and index modes and rebuilds the album and
 * track cards. RefreshJukeboxLightingActivity runs when mode, skin, toggle or playback state
 * changes: it starts or stops _jukeboxLightingTimer and acquires or releases the audio level
 * source. Each tick polls that source while playback should react, passes the level and the real
 * elapsed time to _jukeboxLightShowEngine.Step, and sends the resulting frame through
 * ApplyJukeboxLightingFrame to each skin's opacity and scale updates. After reacting stops, the
 * timer keeps ticking until the frame falls below the visibility threshold, then stops itself and
 * frees the source.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using EvvaDex.Core.Catalogue;
using EvvaDex.Core.Media;
using EvvaDex.Core.Playback;

namespace EvvaDex.App;

public partial class MainWindow
{
    /// <summary>
    /// The screen-reader names carry the current on/off state, so they go stale unless this runs
    /// again after any of the three enabled flags changes.
    /// </summary>
    private void UpdateJukeboxLightingToggleAccessibility()
    {
        AutomationProperties.SetName(JukeboxLightingToggle, $"Classic beat-driven jukebox light show {(_jukeboxClassicLightingEnabled ? "on" : "off")}");
        AutomationProperties.SetName(JukeboxNeonLightingToggle, $"Neon beat-driven jukebox light show {(_jukeboxNeonLightingEnabled ? "on" : "off")}");
        AutomationProperties.SetName(JukeboxWalnutLightingToggle, $"Walnut music-reactive amber tube lights {(_jukeboxWalnutLightingEnabled ? "on" : "off")}");
    }

    /// <summary>
    /// Only the toggle that matches the selected skin's decoration kind is shown and enabled. With
    /// no skin selected or an unrecognised kind, all three collapse.
    /// </summary>
    private void UpdateJukeboxLightingAvailability()
    {
        var selectedSkin = JukeboxSkinSelector?.SelectedItem as JukeboxSkinOption;
        var isChrome = string.Equals(selectedSkin?.DecorationKind, "chrome", StringComparison.Ordinal);
        var isNeon = string.Equals(selectedSkin?.DecorationKind, "neon", StringComparison.Ordinal);
        var isWalnut = string.Equals(selectedSkin?.DecorationKind, "walnut", StringComparison.Ordinal);
        JukeboxLightingToggle.Visibility = isChrome ? Visibility.Visible : Visibility.Collapsed;
        JukeboxLightingToggle.IsEnabled = isChrome;
        JukeboxNeonLightingToggle.Visibility = isNeon ? Visibility.Visible : Visibility.Collapsed;
        JukeboxNeonLightingToggle.IsEnabled = isNeon;
        JukeboxWalnutLightingToggle.Visibility = isWalnut ? Visibility.Visible : Visibility.Collapsed;
        JukeboxWalnutLightingToggle.IsEnabled = isWalnut;
    }

    /// <summary>
    /// Requires Jukebox mode and one of the three lit decoration kinds. Whether that skin's own
    /// toggle is on is checked separately by IsSelectedJukeboxLightingEnabled.
    /// </summary>
    private bool CanShowJukeboxLighting() =>
        _currentMode == HostMode.Jukebox
        && JukeboxSkinSelector?.SelectedItem is JukeboxSkinOption skin
        && (string.Equals(skin.DecorationKind, "chrome", StringComparison.Ordinal)
            || string.Equals(skin.DecorationKind, "neon", StringComparison.Ordinal)
            || string.Equals(skin.DecorationKind, "walnut", StringComparison.Ordinal));

    /// <summary>
    /// Maps the selected decoration kind to its toggle flag. No selection or any other kind gives
    /// false.
    /// </summary>
    private bool IsSelectedJukeboxLightingEnabled() =>
        (JukeboxSkinSelector?.SelectedItem as JukeboxSkinOption)?.DecorationKind switch
        {
            "chrome" => _jukeboxClassicLightingEnabled,
            "neon" => _jukeboxNeonLightingEnabled,
            "walnut" => _jukeboxWalnutLightingEnabled,
            _ => false
        };

    /// <summary>
    /// The equalizer does not depend on any lighting toggle, only on the host mode and
    /// IsNeonMidnightSelected.
    /// </summary>
    private bool CanShowNeonEqualizer() =>
        _currentMode == HostMode.Jukebox && IsNeonMidnightSelected;

    /// <summary>
    /// Reacting needs more than being shown: playback must be active and unpaused, and the playlist
    /// must not be in edit mode. When these fail, the lights stay visible but receive no level.
    /// </summary>
    private bool CanReactJukeboxLighting() =>
        CanShowJukeboxLighting() && IsSelectedJukeboxLightingEnabled() && _playbackIsActive && !_playbackIsPaused && !IsEditingJukeboxPlaylist;

    private bool CanReactNeonEqualizer() =>
        CanShowNeonEqualizer() && _playbackIsActive && !_playbackIsPaused && !IsEditingJukeboxPlaylist;

    private bool CanReactJukeboxAudioVisuals() => CanReactJukeboxLighting() || CanReactNeonEqualizer();

    /// <summary>
    /// With nothing able to show, this does a hard reset: stop the timer, reset the engine, clear
    /// the stored frame, blank every skin and free the audio source.
    /// </summary>
    private void RefreshJukeboxLightingActivity()
    {
        UpdateJukeboxLightingAvailability();
        if (!(CanShowJukeboxLighting() && IsSelectedJukeboxLightingEnabled()) && !CanShowNeonEqualizer())
        {
            _jukeboxLightingTimer.Stop();
            _jukeboxLightingLastTickTimestamp = 0;
            _jukeboxLightShowEngine.Reset();
            _jukeboxLightingFrame = default;
            ApplyJukeboxLightingFrame(default);
            ReleaseJukeboxAudioLevelSource();
            return;
        }

        var reactToPlayback = CanReactJukeboxAudioVisuals();
        if (reactToPlayback)
            EnsureJukeboxAudioLevelSource();
        else
            ReleaseJukeboxAudioLevelSource();

        // The timer keeps running while the last frame is still visible, so the lights fade out
        // through further ticks instead of snapping off. Setting the timestamp to now makes the
        // first tick measure from this restart rather than from an old tick.
        if (reactToPlayback || HasVisibleJukeboxLightingFrame())
        {
            _jukeboxLightingLastTickTimestamp = Stopwatch.GetTimestamp();
            _jukeboxLightingTimer.Start();
        }
        else
        {
            _jukeboxLightingTimer.Stop();
            _jukeboxLightingLastTickTimestamp = 0;
            // Here the frame is already below the visibility threshold, so the engine is left
            // alone and only the on-screen state is cleared.
            ApplyJukeboxLightingFrame(default);
        }
    }

    /// <summary>
    /// The 0.001 threshold matches the blank cut-off in each Apply method, so a frame reported as
    /// invisible is also drawn dark.
    /// </summary>
    private bool HasVisibleJukeboxLightingFrame() =>
        _jukeboxLightingFrame.Energy > 0.001 || _jukeboxLightingFrame.BeatPulse > 0.001;

    /// <summary>
    /// Creates the source once and reuses it after that. If construction or Rebind throws, any
    /// partial instance is disposed and the field nulled, so the tick feeds level 0 and calls this
    /// again on the next tick to retry.
    /// </summary>
    private void EnsureJukeboxAudioLevelSource()
    {
        if (_jukeboxAudioLevelSource is not null)
            return;

        try
        {
            _jukeboxAudioLevelSource = new WindowsAudioSessionLevelSource();
            // Binds to the device chosen in AudioDeviceSelector, passing null when nothing is
            // selected.
            _jukeboxAudioLevelSource.Rebind((AudioDeviceSelector?.SelectedItem as AudioDeviceOption)?.DeviceIdentifier);
        }
        catch
        {
            ReleaseJukeboxAudioLevelSource();
        }
    }

    /// <summary>
    /// Moves an existing source to another device and does nothing when there is no source. On
    /// failure the source is dropped, and the next EnsureJukeboxAudioLevelSource call builds a
    /// fresh one.
    /// </summary>
    private void RebindJukeboxAudioLevelSource(string? deviceIdentifier)
    {
        try
        {
            _jukeboxAudioLevelSource?.Rebind(deviceIdentifier);
        }
        catch
        {
            ReleaseJukeboxAudioLevelSource();
        }
    }

    /// <summary>
    /// Exceptions from Dispose are swallowed so the field is always cleared and teardown can't fail
    /// partway.
    /// </summary>
    private void ReleaseJukeboxAudioLevelSource()
    {
        try { _jukeboxAudioLevelSource?.Dispose(); }
        catch { }
        _jukeboxAudioLevelSource = null;
    }

    /// <summary>
    /// Elapsed time comes from stopwatch timestamps rather than being assumed, so the engine steps
    /// by real time even when ticks arrive late. A zero timestamp marks the first tick after a
    /// start and falls back to one nominal interval; for example, with a 20 ms interval the first
    /// step is 20 ms.
    /// </summary>
    private void JukeboxLightingTimer_Tick(object? sender, EventArgs e)
    {
        var now = Stopwatch.GetTimestamp();
        var elapsed = _jukeboxLightingLastTickTimestamp == 0
            ? _jukeboxLightingTimer.Interval
            : Stopwatch.GetElapsedTime(_jukeboxLightingLastTickTimestamp, now);
        _jukeboxLightingLastTickTimestamp = now;
        var reactToPlayback = CanReactJukeboxAudioVisuals();
        var observedLevel = 0.0;

        // The level is polled only while reacting. Otherwise the engine is stepped with level 0
        // and reactToPlayback false, and the timer keeps ticking until the returned frame drops
        // below visibility.
        if (reactToPlayback)
        {
            EnsureJukeboxAudioLevelSource();
            observedLevel = _jukeboxAudioLevelSource?.Poll() ?? 0.0;
        }

        _jukeboxLightingFrame = _jukeboxLightShowEngine.Step(observedLevel, reactToPlayback, elapsed);
        ApplyJukeboxLightingFrame(_jukeboxLightingFrame);
        // Once idle and faded, the timer stops itself and zeroes the timestamp.
        // RefreshJukeboxLightingActivity is what starts it again.
        if (!reactToPlayback && !HasVisibleJukeboxLightingFrame())
        {
            _jukeboxLightingTimer.Stop();
            _jukeboxLightingLastTickTimestamp = 0;
            ReleaseJukeboxAudioLevelSource();
        }
    }

    /// <summary>
    /// Each skin's visuals get the live frame only when that skin is selected in Jukebox mode and,
    /// for classic, neon and walnut lighting, its toggle is on. Every other skin gets the default
    /// frame so hidden visuals are reset. The neon equalizer receives the frame whether or not the
    /// neon lighting toggle is on.
    /// </summary>
    private void ApplyJukeboxLightingFrame(JukeboxLightingFrame frame)
    {
        var decorationKind = (JukeboxSkinSelector?.SelectedItem as JukeboxSkinOption)?.DecorationKind;
        var classicActive = _currentMode == HostMode.Jukebox
            && string.Equals(decorationKind, "chrome", StringComparison.Ordinal)
            && _jukeboxClassicLightingEnabled;
        var neonActive = _currentMode == HostMode.Jukebox
            && string.Equals(decorationKind, "neon", StringComparison.Ordinal);
        var walnutActive = _currentMode == HostMode.Jukebox
            && string.Equals(decorationKind, "walnut", StringComparison.Ordinal)
            && _jukeboxWalnutLightingEnabled;
        ApplyClassicJukeboxLightingFrame(classicActive ? frame : default);
        ApplyNeonJukeboxLightingFrame(neonActive && _jukeboxNeonLightingEnabled ? frame : default);
        ApplyNeonEqualizerFrame(neonActive ? frame : default);
        ApplyWalnutJukeboxLightingFrame(walnutActive ? frame : default);
    }

    /// <summary>
    /// Inputs are clamped to 0–1. The resting branch hides the reactive paths and sets the crown to
    /// scale 1, glow 0.34 and halo 0.16, which are the same baselines the formulas below build on,
    /// so lights settle back to the same look.
    /// </summary>
    private void ApplyClassicJukeboxLightingFrame(JukeboxLightingFrame frame)
    {
        var energy = Math.Clamp(frame.Energy, 0.0, 1.0);
        var beatPulse = Math.Clamp(frame.BeatPulse, 0.0, 1.0);

        if (energy <= 0.001 && beatPulse <= 0.001)
        {
            JukeboxClassicRedReactiveHaloPath.Opacity = 0;
            JukeboxClassicRedReactiveFacePath.Opacity = 0;
            JukeboxClassicGoldReactiveHaloPath.Opacity = 0;
            JukeboxClassicGoldReactiveFacePath.Opacity = 0;
            JukeboxClassicChaseStage0.Opacity = 0;
            JukeboxClassicChaseStage1.Opacity = 0;
            JukeboxClassicChaseStage2.Opacity = 0;
            JukeboxClassicChaseStage3.Opacity = 0;
            JukeboxClassicChaseStage4.Opacity = 0;
            JukeboxClassicChaseStage5.Opacity = 0;
            JukeboxClassicBeatFlashPath.Opacity = 0;
            JukeboxClassicCrownBeatBurst.Opacity = 0;
            JukeboxClassicCrownPulseScale.ScaleX = 1.0;
            JukeboxClassicCrownPulseScale.ScaleY = 1.0;
            JukeboxClassicCrownGlowEffect.Opacity = 0.34;
            JukeboxClassicCrownHalo.Opacity = 0.16;
            return;
        }

        // The 0.45 exponent lifts quiet passages: energy 0.25 gives a curve of about 0.54, so the
        // red halo reaches about 0.48 even without a beat.
        var energyCurve = Math.Pow(energy, 0.45);

        JukeboxClassicRedReactiveHaloPath.Opacity = Math.Clamp(0.90 * energyCurve + 0.55 * beatPulse, 0.0, 1.0);
        JukeboxClassicRedReactiveFacePath.Opacity = Math.Clamp(1.05 * energyCurve + 0.65 * beatPulse, 0.0, 1.0);
        JukeboxClassicGoldReactiveHaloPath.Opacity = Math.Clamp(1.00 * energyCurve + 0.75 * beatPulse, 0.0, 1.0);
        JukeboxClassicGoldReactiveFacePath.Opacity = Math.Clamp(1.12 * energyCurve + 0.80 * beatPulse, 0.0, 1.0);

        // The chase stage opacities come from JukeboxChaseStageMapper, which the neon skin also
        // uses with the same frame.
        var chaseStageFrame = JukeboxChaseStageMapper.Create(frame);
        JukeboxClassicChaseStage0.Opacity = chaseStageFrame.Stage0;
        JukeboxClassicChaseStage1.Opacity = chaseStageFrame.Stage1;
        JukeboxClassicChaseStage2.Opacity = chaseStageFrame.Stage2;
        JukeboxClassicChaseStage3.Opacity = chaseStageFrame.Stage3;
        JukeboxClassicChaseStage4.Opacity = chaseStageFrame.Stage4;
        JukeboxClassicChaseStage5.Opacity = chaseStageFrame.Stage5;

        // A beat pulse of 0.5 gives a beat curve of about 0.68, so the flash path reaches about
        // 0.19 and the crown burst about 0.24.
        var beatCurve = Math.Pow(beatPulse, 0.55);
        JukeboxClassicBeatFlashPath.Opacity = 0.28 * beatCurve;
        JukeboxClassicCrownBeatBurst.Opacity = 0.35 * beatCurve;
        // At full energy and full beat the scale peaks at 1.03, so the crown throbs by at most 3%.
        // Because both inputs are already clamped, no further clamp is needed.
        var crownPulseScale = 1.0 + 0.012 * energyCurve + 0.018 * beatPulse;
        JukeboxClassicCrownPulseScale.ScaleX = crownPulseScale;
        JukeboxClassicCrownPulseScale.ScaleY = crownPulseScale;
        JukeboxClassicCrownGlowEffect.Opacity = Math.Clamp(0.34 + 0.55 * energyCurve + 0.65 * beatPulse, 0.0, 1.0);
        JukeboxClassicCrownHalo.Opacity = Math.Clamp(0.16 + 0.55 * energyCurve + 0.75 * beatPulse, 0.0, 1.0);
    }

    /// <summary>
    /// Non-finite values are mapped to 0 before clamping, because Math.Clamp returns NaN unchanged
    /// and would otherwise push NaN into the opacities.
    /// </summary>
    private void ApplyNeonJukeboxLightingFrame(JukeboxLightingFrame frame)
    {
        var energy = double.IsFinite(frame.Energy) ? Math.Clamp(frame.Energy, 0.0, 1.0) : 0.0;
        var beatPulse = double.IsFinite(frame.BeatPulse) ? Math.Clamp(frame.BeatPulse, 0.0, 1.0) : 0.0;

        if (energy <= 0.001 && beatPulse <= 0.001)
        {
            JukeboxNeonCyanReactiveHaloPath.Opacity = 0;
            JukeboxNeonPinkReactiveHaloPath.Opacity = 0;
            JukeboxNeonCyanReactiveFacePath.Opacity = 0;
            JukeboxNeonPinkReactiveFacePath.Opacity = 0;
            JukeboxNeonChaseStage0.Opacity = 0;
            JukeboxNeonChaseStage1.Opacity = 0;
            JukeboxNeonChaseStage2.Opacity = 0;
            JukeboxNeonChaseStage3.Opacity = 0;
            JukeboxNeonChaseStage4.Opacity = 0;
            JukeboxNeonChaseStage5.Opacity = 0;
            JukeboxNeonCyanBeatFlashPath.Opacity = 0;
            JukeboxNeonPinkBeatFlashPath.Opacity = 0;
            JukeboxNeonCrownBeatBurst.Opacity = 0;
            JukeboxNeonCrownPulseScale.ScaleX = 1;
            JukeboxNeonCrownPulseScale.ScaleY = 1;
            JukeboxNeonCrownGlowEffect.Opacity = 0.22;
            JukeboxNeonPlayerGlowEffect.Opacity = 0.18;
            return;
        }

        // The 0.36 exponent lifts more than classic: energy 0.25 gives about 0.61. Both face paths
        // share one opacity so cyan and pink pulse together, while the two halos differ slightly
        // at 0.92 and 0.98.
        var energyCurve = Math.Pow(energy, 0.36);
        var sharedEnergy = Math.Clamp(0.82 * energyCurve + 0.92 * beatPulse, 0.0, 1.0);
        JukeboxNeonCyanReactiveHaloPath.Opacity = Math.Clamp(0.92 * energyCurve + 1.00 * beatPulse, 0.0, 1.0);
        JukeboxNeonPinkReactiveHaloPath.Opacity = Math.Clamp(0.98 * energyCurve + 1.00 * beatPulse, 0.0, 1.0);
        JukeboxNeonCyanReactiveFacePath.Opacity = sharedEnergy;
        JukeboxNeonPinkReactiveFacePath.Opacity = sharedEnergy;

        var chaseStageFrame = JukeboxChaseStageMapper.Create(frame);
        JukeboxNeonChaseStage0.Opacity = chaseStageFrame.Stage0;
        JukeboxNeonChaseStage1.Opacity = chaseStageFrame.Stage1;
        JukeboxNeonChaseStage2.Opacity = chaseStageFrame.Stage2;
        JukeboxNeonChaseStage3.Opacity = chaseStageFrame.Stage3;
        JukeboxNeonChaseStage4.Opacity = chaseStageFrame.Stage4;
        JukeboxNeonChaseStage5.Opacity = chaseStageFrame.Stage5;

        var beatCurve = Math.Pow(beatPulse, 0.42);
        JukeboxNeonCyanBeatFlashPath.Opacity = 0.30 * beatCurve;
        JukeboxNeonPinkBeatFlashPath.Opacity = 0.30 * beatCurve;
        JukeboxNeonCrownBeatBurst.Opacity = 0.35 * beatCurve;
        var neonPulseScale = 1.0 + 0.010 * energyCurve + 0.020 * beatPulse;
        JukeboxNeonCrownPulseScale.ScaleX = neonPulseScale;
        JukeboxNeonCrownPulseScale.ScaleY = neonPulseScale;
        // The beat weight here is 1, so a full beat saturates the crown glow on its own: 0.22 + 1
        // is clamped to 1.
        JukeboxNeonCrownGlowEffect.Opacity = Math.Clamp(0.22 + 0.62 * energyCurve + beatPulse, 0.0, 1.0);
        JukeboxNeonPlayerGlowEffect.Opacity = Math.Clamp(0.18 + 0.58 * energyCurve + 0.78 * beatPulse, 0.0, 1.0);
    }


    /// <summary>
    /// The left and right tubes always get identical values. Unlike classic and neon, the resting
    /// state is fully dark, yet once lit the floors of 0.20 and 0.18 apply, so the tubes jump
    /// straight from 0 to about a fifth brightness.
    /// </summary>
    private void ApplyWalnutJukeboxLightingFrame(JukeboxLightingFrame frame)
    {
        var energy = double.IsFinite(frame.Energy) ? Math.Clamp(frame.Energy, 0.0, 1.0) : 0.0;
        var beatPulse = double.IsFinite(frame.BeatPulse) ? Math.Clamp(frame.BeatPulse, 0.0, 1.0) : 0.0;

        if (energy <= 0.001 && beatPulse <= 0.001)
        {
            JukeboxWalnutLeftTubeReactiveFace.Opacity = 0;
            JukeboxWalnutRightTubeReactiveFace.Opacity = 0;
            JukeboxWalnutLeftTubeGlowEffect.Opacity = 0;
            JukeboxWalnutRightTubeGlowEffect.Opacity = 0;
            return;
        }

        // Energy 0.5 gives a curve of about 0.70, which puts the face at about 0.67 and the glow
        // at about 0.68 with no beat.
        var energyCurve = Math.Pow(energy, 0.52);
        var faceOpacity = Math.Clamp(0.20 + 0.68 * energyCurve + 0.55 * beatPulse, 0.0, 1.0);
        var glowOpacity = Math.Clamp(0.18 + 0.72 * energyCurve + 0.72 * beatPulse, 0.0, 1.0);
        JukeboxWalnutLeftTubeReactiveFace.Opacity = faceOpacity;
        JukeboxWalnutRightTubeReactiveFace.Opacity = faceOpacity;
        JukeboxWalnutLeftTubeGlowEffect.Opacity = glowOpacity;
        JukeboxWalnutRightTubeGlowEffect.Opacity = glowOpacity;
    }

    /// <summary>
    /// Bars are scaled from their bottom centre so they grow upward from a resting height of 8%.
    /// Each bar gets its own ScaleTransform, and ApplyNeonEqualizerFrame skips any child without
    /// one, so this must run before frames are applied. Only Rectangle children are touched.
    /// </summary>
    private void InitializeJukeboxNeonEqualizerBars()
    {
        foreach (var child in JukeboxNeonEqualizerBars.Children.OfType<Rectangle>())
        {
            child.Height = 36;
            child.RenderTransformOrigin = new Point(0.5, 1.0);
            child.RenderTransform = new ScaleTransform(1.0, 0.08);
            child.Opacity = 0.42;
        }
    }

    private void ApplyNeonEqualizerFrame(JukeboxLightingFrame frame)
    {
        var energy = double.IsFinite(frame.Energy) ? Math.Clamp(frame.Energy, 0.0, 1.0) : 0.0;
        var beatPulse = double.IsFinite(frame.BeatPulse) ? Math.Clamp(frame.BeatPulse, 0.0, 1.0) : 0.0;
        var children = JukeboxNeonEqualizerBars.Children;
        for (var index = 0; index < children.Count; index++)
        {
            if (children[index] is not Rectangle rectangle || rectangle.RenderTransform is not ScaleTransform scale)
                continue;

            // Bar heights come from NeonEqualizerMapper, which uses each bar's index and the total
            // child count.
            scale.ScaleY = NeonEqualizerMapper.GetBarScale(frame, index, children.Count);
            // Every bar gets the same opacity. It never falls below the 0.42 set at
            // initialisation, and full energy with a full beat reaches 1.0.
            rectangle.Opacity = Math.Clamp(0.42 + 0.46 * energy + 0.12 * beatPulse, 0.42, 1.0);
        }
    }

    /// <summary>
    /// The saved browse mode is parsed case-insensitively. Songs is used when the store isn't ready
    /// or the setting is missing or doesn't parse. Passing persist false avoids writing back the
    /// value that was just read.
    /// </summary>
    private void InitializeJukeboxBrowseMode()
    {
        var mode = _storeReady && Enum.TryParse<JukeboxBrowseMode>(_store.GetSetting(JukeboxBrowseModeSettingKey), true, out var saved)
            ? saved
            : JukeboxBrowseMode.Songs;
        SetJukeboxBrowseMode(mode, persist: false, clearContextualSearch: false);
    }

    /// <summary>
    /// Same pattern as the browse mode, falling back to Alphabetical.
    /// </summary>
    private void InitializeJukeboxIndexMode()
    {
        var mode = _storeReady && Enum.TryParse<JukeboxIndexMode>(_store.GetSetting(JukeboxIndexModeSettingKey), true, out var saved)
            ? saved
            : JukeboxIndexMode.Alphabetical;
        SetJukeboxIndexMode(mode, persist: false);
    }

    /// <summary>
    /// In-flight artwork loads are cancelled, and the loader releases the current collections,
    /// before the card arrays are replaced. Only available audio items are included.
    /// </summary>
    private void RebuildJukeboxBrowseModels()
    {
        CancelJukeboxArtworkLoading();
        _jukeboxArtworkLoader.Release(JukeboxMedia);
        _jukeboxArtworkLoader.Release(JukeboxAlbums);
        var jukeboxMedia = _allMedia
            .Where(item => item.IsAvailable && item.Kind == MediaKind.Audio)
            .ToArray();
        var grouping = _albumGroupingService.Group(jukeboxMedia);
        _artworkOverrides = _storeReady
            ? _store.LoadArtworkOverrides()
            : new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Keyed case-insensitively by file path. When an album has an artwork override, every
        // track in it uses the album artwork; otherwise a track keeps its own artwork and falls
        // back to the album's. If a path occurs in more than one group, the last group written
        // wins.
        var artworkByTrack = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
        // Albums are sorted by parsed browse text, then title and artist, with the key compared
        // ordinally last so ties still get a fixed order. Selection codes are assigned by sorted
        // position, so adding an album can shift the codes of the albums after it.
        _allJukeboxAlbumCards = grouping.Groups
            .Select(group =>
            {
                var artworkPath = ResolveAlbumArtworkPath(group);
                foreach (var track in group.Tracks)
                    artworkByTrack[track.FilePath] = _artworkOverrides.ContainsKey(group.Key)
                        ? artworkPath
                        : track.ArtworkPath ?? artworkPath;
                return new { Group = group, ArtworkPath = artworkPath };
            })
            .OrderBy(item => JukeboxBrowseText.Parse(item.Group.Title).BrowseText, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.Group.Title, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.Group.Artist, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(item => item.Group.Key, StringComparer.Ordinal)
            .Select((item, index) => new JukeboxAlbumCard(item.Group, CreateJukeboxSelectionCode(index), item.ArtworkPath))
            .ToArray();
        // Track cards are built twice: first with an empty code just to sort on BrowseText and
        // Artist, then rebuilt with codes by sorted index. Album and track codes are numbered
        // independently, so the same code can appear in both lists.
        _allJukeboxTrackCards = jukeboxMedia
            .Select(item => new JukeboxTrackCard(
                item,
                string.Empty,
                artworkByTrack.GetValueOrDefault(item.FilePath) ?? item.ArtworkPath))
            .OrderBy(card => card.BrowseText, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(card => card.Artist, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(card => card.Media.FilePath, StringComparer.OrdinalIgnoreCase)
            .Select((card, index) => new JukeboxTrackCard(card.Media, CreateJukeboxSelectionCode(index), card.ArtworkPath))
            .ToArray();
        // These refreshes run only after both card arrays have been replaced, so the genre
        // filters, queue artwork and playback panel all see the new cards.
        RebuildJukeboxGenreFilters();
        RefreshJukeboxQueueArtworkCards();
        UpdateJukeboxPlaybackPanel();
    }
}
