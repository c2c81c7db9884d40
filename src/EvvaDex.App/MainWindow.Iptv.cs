/*
 * Connects the IPTV page (IptvHost) to a LibVLC-backed playback session and a separate video
 * window, and also lays out the jukebox header selectors. InitializeIptv subscribes handlers that
 * save settings, send volume, track and seek commands to the session's player, and reposition the
 * video window. PlayIptv creates the session and window on first play and reuses them afterwards.
 * Session state reports arrive through a dispatcher callback that is filtered by generation, and a
 * "Stopped" report hides the display. The flags _iptvClosing, _iptvDisplayActive,
 * _iptvSetupVisible and _iptvFileDialogVisible gate most handlers, and ShutdownIptv sets
 * _iptvClosing first so queued callbacks bail out. ApplyJukeboxModernFinish restyles the header on
 * every size change and adjusts the chase-light strokes only once.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using EvvaDex.Core;
using EvvaDex.Infrastructure;
using LibVLCSharp.Shared;
using Microsoft.Win32;

namespace EvvaDex.App;

public partial class MainWindow
{
    /// <summary>
    /// Handlers are attached before any session or window exists, so each one reads _iptvSession,
    /// _iptvWindow and the flags when it fires rather than capturing them.
    /// </summary>
    private void InitializeIptv()
    {
        IptvHost.ThemeChanged += value =>
        {
            // The theme is stored before the shell is restyled; ApplyIptvThemeToShell does nothing
            // outside IPTV mode.
            SaveIptvSetting("iptv-colour-theme-v1", value);
            ApplyIptvThemeToShell();
        };
        IptvHost.PlayRequested += PlayIptv;
        IptvHost.PlayFullscreenRequested += channel =>
        {
            if (_currentMode != HostMode.Iptv || _iptvClosing) return;
            // Playback starts only when nothing is shown or a different channel is asked for, so
            // double-clicking the playing channel goes straight to fullscreen without restarting
            // the stream.
            if (!_iptvDisplayActive || _iptvCurrentChannel != channel) PlayIptv(channel);
            // The presentation policy decides from the window's current mode whether a
            // double-click means primary fullscreen; any other result leaves the window as it is.
            if (_iptvDisplayActive && _iptvWindow is not null && IptvPresentationPolicy.OnDoubleClick(_iptvWindow.Mode) == IptvPresentationMode.PrimaryFullscreen) _iptvWindow.ShowPrimaryFullscreen();
        };
        // The invariant culture keeps the stored text independent of the user's regional number
        // format.
        IptvHost.BufferRequested += value => SaveIptvSetting("iptv-network-buffer-seconds-v1", value.ToString(CultureInfo.InvariantCulture));
        IptvHost.SeekRequested += value =>
        {
            // Seeking is ignored while there is no session, while it is busy, or while the stream
            // is not seekable; the value is narrowed to float for the player's Position.
            if (_iptvSession is { IsBusy: false } && _iptvSession.Player.IsSeekable) _iptvSession.Player.Position = (float)value;
        };
        IptvHost.StopRequested += async () =>
        {
            if (_iptvSession is not null) await _iptvSession.StopAsync();
        };
        IptvHost.ScreenRequested += ToggleIptvScreen;
        PreviewKeyDown += (_, e) =>
        {
            // Any key wakes the hidden fullscreen controls; Escape also returns to the preview,
            // and marking it handled keeps it from reaching other key handlers.
            if (_currentMode == HostMode.Iptv && _iptvWindow?.Mode == IptvPresentationMode.PrimaryFullscreen) _iptvWindow.Controls.WakeControls();
            if (_currentMode == HostMode.Iptv && _iptvWindow?.Mode == IptvPresentationMode.PrimaryFullscreen && e.Key == Key.Escape)
            {
                ReturnIptvPreview();
                e.Handled = true;
            }
        };
        IptvHost.FullscreenRequested += () =>
        {
            // Fullscreen needs an active channel display; otherwise the user only gets a status
            // message.
            if (_iptvDisplayActive) _iptvWindow?.ShowPrimaryFullscreen();
            else IptvHost.SetPlaybackState("Choose a channel first.");
        };
        IptvHost.SetupVisibilityChanged += visible =>
        {
            // The setup panel covers the preview area, so PositionIptvPreview hides the video
            // window while it is open.
            _iptvSetupVisible = visible;
            PositionIptvPreview();
        };
        // If the credential cannot be protected or written, the current login
        // still works but the player deliberately falls back to asking later.
        IptvHost.SaveProvider = login =>
        {
            try
            {
                if (!_storeReady) return false;
                // A null login stores an empty string, which clears any saved provider.
                _store.SetSetting("iptv-provider-protected-v1", login is null
                    ? ""
                    : IptvCredentialProtection.Protect(login));
                return true;
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                System.Diagnostics.Trace.WriteLine("IPTV protected settings unavailable.");
                return false;
            }
        };
        // This is a static system event, so ShutdownIptv removes the handler again.
        SystemEvents.DisplaySettingsChanged += IptvDisplaysChanged;
        // Volume and track changes are dropped while the session is busy.
        IptvHost.VolumeRequested += value => { if (_iptvSession is { IsBusy: false } ) _iptvSession.Player.Volume = value; };
        IptvHost.AudioRequested += id => { if (_iptvSession is { IsBusy: false } ) _iptvSession.Player.SetAudioTrack(id); };
        IptvHost.SubtitleRequested += id => { if (_iptvSession is { IsBusy: false } ) _iptvSession.Player.SetSpu(id); };
        IptvHost.RememberSource += value => SaveIptvSetting("iptv-source", value);
        // ApplyIptvMode restores favourites by splitting this stored text on ';'.
        IptvHost.RememberFavourites += value => SaveIptvSetting("iptv-favourites", value);
        IptvHost.FileDialogVisible += visible =>
        {
            _iptvFileDialogVisible = visible;
            PositionIptvPreview();
        };
        // The video is a separate window laid over the preview surface, so moving, resizing,
        // minimising or re-laying out the main window must move or hide it.
        LocationChanged += (_, _) => PositionIptvPreview();
        StateChanged += (_, _) => PositionIptvPreview();
        IptvHost.PreviewSurface.LayoutUpdated += (_, _) => PositionIptvPreview();
        // Each tick refreshes progress and the audio and subtitle choices.
        _iptvTrackTimer.Tick += (_, _) => RefreshIptvTracks();
    }

    /// <summary>
    /// Uses brushes from IptvHost's resources so the shell follows the page theme: the IPTV mode
    /// button gets the accent brush and the other shell buttons get the raised brush.
    /// </summary>
    private void ApplyIptvThemeToShell()
    {
        if (_currentMode != HostMode.Iptv) return;
        Background = (System.Windows.Media.Brush)IptvHost.Resources["IptvPage"];
        foreach (var button in new[] { MediaModeButton, JukeboxModeButton, KaraokeModeButton, IptvModeButton, RadioModeButton, LicenceButton, ReturnWindowButton })
        {
            button.Background = (System.Windows.Media.Brush)IptvHost.Resources[button == IptvModeButton ? "CentreAccent" : "CentreRaised"];
        }
    }

    /// <summary>
    /// Skips saving when the store is not ready. A failed write becomes a status message rather
    /// than an exception, so playback is not interrupted.
    /// </summary>
    private void SaveIptvSetting(string key, string value)
    {
        if (!_storeReady) return;
        try { _store.SetSetting(key, value); }
        catch (Exception exception)
        {
            System.Diagnostics.Trace.WriteLine("IPTV settings: " + exception.GetType().Name);
            IptvHost.SetPlaybackState("Could not save IPTV settings. You can still play channels.");
        }
    }

    /// <summary>
    /// On entering IPTV mode, stops other media and restores saved settings once per window, then
    /// refreshes saved data each time. On leaving, it returns the window to preview, stops the
    /// timer and starts a stop of the session without awaiting it.
    /// </summary>
    private void ApplyIptvMode(HostMode mode)
    {
        if (mode == HostMode.Iptv)
        {
            if (_mediaPlayer is not null) StopPlayback();
            if (!_iptvRestored && _storeReady)
            {
                // A missing favourites setting becomes an empty array, and empty entries from
                // doubled ';' separators are dropped.
                IptvHost.Restore(_store.GetSetting("iptv-source"), (_store.GetSetting("iptv-favourites") ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries));
                IptvHost.RestoreBuffer(_store.GetSetting("iptv-network-buffer-seconds-v1"));
                IptvHost.SetTheme(_store.GetSetting("iptv-colour-theme-v1"));
                try
                {
                    IptvHost.RestoreProvider(IptvCredentialProtection.Unprotect(_store.GetSetting("iptv-provider-protected-v1")));
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                    // _iptvRestored is still set below, so a failed unlock is not retried on later
                    // visits; the user signs in again through Source.
                    IptvHost.SetPlaybackState("Saved service could not be unlocked. Change Source to sign in again.");
                }
                _iptvRestored = true;
            }
            // The refresh is started but not awaited, so mode switching does not wait for it.
            IptvHost.RefreshSavedAsync();
            return;
        }
        if (_iptvSession is not null)
        {
            _iptvWindow?.ResetToPreview();
            IptvHost.SetExternal(false);
            _iptvTrackTimer.Stop();
            // Setting selection is normal navigation, not shutdown.
            _ = _iptvSession.StopAsync();
        }
    }

    /// <summary>
    /// This is an async void event target, so every failure inside the try ends in the catch below
    /// as a status message instead of escaping.
    /// </summary>
    private async void PlayIptv(IptvChannel channel)
    {
        if (_currentMode != HostMode.Iptv || _libVlc is null || _iptvClosing) return;
        // A repeat request for the channel already shown is ignored unless its last state began
        // with "Stream unavailable", which lets Retry reopen a failed stream.
        if (_iptvDisplayActive && _iptvCurrentChannel == channel && !_iptvState.StartsWith("Stream unavailable", StringComparison.Ordinal)) return;
        try
        {
            if (_radioSession is not null) await _radioSession.StopAsync();
            if (_podcastSession is not null) await _podcastSession.StopAsync();
            // The awaits above can let the user change mode or close the window, so the guard is
            // checked again before anything is created.
            if (_currentMode != HostMode.Iptv || _iptvClosing) return;
            if (_iptvSession is null)
            {
                _iptvSession = new(_libVlc);
                // State reports are marshalled to the UI thread. Reports whose generation differs
                // from the session's current one are discarded, so a late report from an earlier
                // play cannot reset the display.
                _iptvSession.StateChanged += (generation, state) => Dispatcher.InvokeAsync(() =>
                {
                    if (_iptvClosing || _iptvSession is null || generation != _iptvSession.Generation) return;
                    IptvHost.SetPlaybackState(state);
                    _iptvState = state;
                    _iptvWindow?.SetPlaybackStatus(state);
                    // The LibVLC stop event is also the safe state for a
                    // failed open. Keep the media objects alive for reuse and
                    // return to the normal controls.
                    if (state.StartsWith("Stopped", StringComparison.Ordinal))
                    {
                        _iptvDisplayActive = false;
                        _iptvWindow?.Hide();
                        _iptvWindow?.ResetToPreview();
                        IptvHost.SetExternal(false);
                        IptvHost.SetTracks(Array.Empty<IptvView.TrackChoice>(), -1, Array.Empty<IptvView.TrackChoice>(), -1);
                    }
                    // Clearing the signature forces RefreshIptvTracks to push the track lists even
                    // if they match the previous channel's lists.
                    if (state == "Playing") { _iptvTrackSignature = ""; RefreshIptvTracks(); }
                });
            }
            if (_iptvWindow is null)
            {
                // The window is bound to the session's single player once; later channels reuse
                // both window and handlers.
                _iptvWindow = new(this, _iptvSession.Player);
                _iptvWindow.ReturnRequested += ReturnIptvPreview;
                _iptvWindow.RetryRequested += () => { if (_iptvCurrentChannel is not null) PlayIptv(_iptvCurrentChannel); };
                _iptvWindow.BackRequested += async () => { if (_iptvSession is not null) await _iptvSession.StopAsync(); };
                _iptvWindow.Controls.PauseRequested += async () => { if (_iptvSession is not null) await _iptvSession.TogglePauseAsync(); };
                _iptvWindow.Controls.SeekRequested += value =>
                {
                    if (_iptvSession is { IsBusy: false } && _iptvSession.Player.IsSeekable) _iptvSession.Player.Position = (float)value;
                };
                _iptvWindow.Controls.StopRequested += async () =>
                {
                    // The window returns to the preview before the stop is awaited, so the main
                    // window is active again while the stream closes.
                    ReturnIptvPreview();
                    if (_iptvSession is not null) await _iptvSession.StopAsync();
                };
                // Unlike the page's own volume handler, this one also mirrors the value back to
                // the page with SetVolume so both controls agree.
                _iptvWindow.Controls.VolumeRequested += value => { if (_iptvSession is { IsBusy: false } ) { _iptvSession.Player.Volume = value; IptvHost.SetVolume(value); } };
                _iptvWindow.Controls.AudioRequested += id => { if (_iptvSession is { IsBusy: false } ) _iptvSession.Player.SetAudioTrack(id); };
                _iptvWindow.Controls.SubtitleRequested += id => { if (_iptvSession is { IsBusy: false } ) _iptvSession.Player.SetSpu(id); };
            }
            // The display is marked active before positioning, otherwise PositionIptvPreview would
            // hide the window.
            _iptvDisplayActive = true;
            _iptvWindow.SetVideoAvailable(true);
            PositionIptvPreview();
            // Opening an external display is deliberate. Once the user has
            // returned to the IPTV page we keep that preference for later
            // channel starts in the same mode.
            if (IptvPresentationPolicy.OnChannel(_iptvWindow.HasExternal, _iptvWindow.Mode) == IptvPresentationMode.PrimaryFullscreen) _iptvWindow.ShowPrimaryFullscreen();
            IptvHost.SetCurrent(channel);
            _iptvCurrentChannel = channel;
            // Track lists and the signature are cleared so the previous channel's choices are not
            // offered for the new one.
            IptvHost.SetTracks(Array.Empty<IptvView.TrackChoice>(), -1, Array.Empty<IptvView.TrackChoice>(), -1);
            _iptvTrackSignature = "";
            // With no AudioDeviceOption selected the device is null.
            string device = (AudioDeviceSelector.SelectedItem as AudioDeviceOption)?.DeviceIdentifier;
            await _iptvSession.PlayAsync(channel, IptvHost.PlaybackVolume, device, IptvHost.BufferSeconds);
            // The timer starts only after PlayAsync returns and only if the user is still in IPTV
            // mode and not closing.
            if (!_iptvClosing && _currentMode == HostMode.Iptv) _iptvTrackTimer.Start();
        }
        catch (Exception exception)
        {
            System.Diagnostics.Trace.WriteLine("IPTV presentation: " + exception.GetType().Name);
            IptvHost.SetPlaybackState("Could not open the video display. Stop and try again.");
        }
    }

    /// <summary>
    /// The checks run in order: hide when the page is not showing video, align to the preview
    /// surface in Preview mode, and otherwise only re-show a fullscreen or external window.
    /// </summary>
    private void PositionIptvPreview()
    {
        if (_iptvWindow is null || _iptvClosing) return;
        if (_currentMode != HostMode.Iptv || _iptvFileDialogVisible || _iptvSetupVisible || !_iptvDisplayActive)
        {
            _iptvWindow.Hide();
            return;
        }
        if (_iptvWindow.Mode == IptvPresentationMode.Preview)
        {
            _iptvWindow.PositionPreview(IptvHost.PreviewSurface);
            return;
        }
        // Re-show after an accidental display close while a channel is active.
        if (!_iptvWindow.IsVisible && WindowState != WindowState.Minimized) _iptvWindow.Show();
    }

    /// <summary>
    /// Toggles between the preview and an external screen. If SendToScreen returns false, playback
    /// falls back to primary fullscreen instead.
    /// </summary>
    private void ToggleIptvScreen()
    {
        if (_iptvWindow is null || !_iptvDisplayActive)
        {
            IptvHost.SetPlaybackState("Choose a channel first, then send it to your screen.");
            return;
        }
        if (_iptvWindow.External)
        {
            _iptvWindow.PositionPreview(IptvHost.PreviewSurface);
            IptvHost.SetExternal(false);
            return;
        }
        if (_iptvWindow.SendToScreen()) IptvHost.SetExternal(true);
        else _iptvWindow.ShowPrimaryFullscreen();
    }
    /// <summary>
    /// Activate brings the main window to the front so keyboard input returns to the page.
    /// </summary>
    private void ReturnIptvPreview()
    {
        _iptvWindow?.PositionPreview(IptvHost.PreviewSurface);
        IptvHost.SetExternal(false);
        Activate();
    }

    /// <summary>
    /// The change is handled on the dispatcher before any WPF object is touched. When
    /// RecoverDisplay reports true, the page stops showing the external state.
    /// </summary>
    private void IptvDisplaysChanged(object sender, EventArgs e) => Dispatcher.InvokeAsync(() =>
    {
        if (_iptvClosing || !_iptvDisplayActive) return;
        if (_iptvWindow?.RecoverDisplay() == true) IptvHost.SetExternal(false);
    });

    /// <summary>
    /// Progress and the fullscreen controls update on every call, but the page's track lists are
    /// rebuilt only when the track signature changes.
    /// </summary>
    private void RefreshIptvTracks()
    {
        if (_iptvClosing || !_iptvDisplayActive || _currentMode != HostMode.Iptv || _iptvSession is not { IsBusy: false }) return;
        var player = _iptvSession.Player;
        IptvHost.SetProgress(player.IsSeekable, player.Position);
        _iptvWindow?.Controls.SetProgress(player.IsSeekable, player.Position);
        // Video availability is updated only while playing, so a pause does not mark the video as
        // missing.
        if (player.IsPlaying) _iptvWindow?.SetVideoAvailable(player.VideoTrackCount > 0);
        var audio = player.AudioTrackDescription;
        var spu = player.SpuDescription;
        _iptvWindow?.Controls.UpdateState(_iptvState, player.Volume, audio.Select(t => new IptvView.TrackChoice(t.Id, t.Name)).ToArray(), player.AudioTrack, spu.Select(t => new IptvView.TrackChoice(t.Id, t.Name)).ToArray(), player.Spu);
        // For example, audio tracks (1,"A") and (2,"B"), subtitle (3,"C"), audio track 1 and Spu 3
        // give "1:A;2:B;3:C/1/3"; a change to any id, name or selection alters it.
        string signature = string.Join(";", audio.Concat(spu).Select(t => $"{t.Id}:{t.Name}")) + $"/{player.AudioTrack}/{player.Spu}";
        if (signature == _iptvTrackSignature) return;
        _iptvTrackSignature = signature;
        IptvHost.SetTracks(audio.Select(t => new IptvView.TrackChoice(t.Id, t.Name)).ToArray(), player.AudioTrack, spu.Select(t => new IptvView.TrackChoice(t.Id, t.Name)).ToArray(), player.Spu);
    }

    /// <summary>
    /// Setting _iptvClosing first makes queued state callbacks, timer ticks and repositioning
    /// return early. The session is stopped synchronously before the window is shut down and the
    /// session is disposed.
    /// </summary>
    private void ShutdownIptv()
    {
        _iptvClosing = true;
        SystemEvents.DisplaySettingsChanged -= IptvDisplaysChanged;
        _iptvTrackTimer.Stop();
        IptvHost.Shutdown();
        _iptvSession?.StopAsync().GetAwaiter().GetResult();
        _iptvWindow?.Shutdown();
        _iptvSession?.Dispose();
        _iptvWindow = null;
        _iptvSession = null;
    }

    /// <summary>
    /// Every size change of the header reapplies the layout, so selector sizes follow the window.
    /// </summary>
    private void JukeboxHeaderLayoutGrid_SizeChanged(
        object sender,
        SizeChangedEventArgs e) => ApplyJukeboxModernFinish();

    /// <summary>
    /// Returns early until the header controls exist and a skin is selected; non-chrome skins lose
    /// the brand and skin column widths from the space available.
    /// </summary>
    private void ApplyJukeboxModernFinish()
    {
        if (JukeboxHeaderIptvModeButton is null || JukeboxSkinSelector?.SelectedItem is not JukeboxSkinOption selected) return;
        bool isChromeSkin = selected.DecorationKind == "chrome";
        var width = JukeboxHeaderLayoutGrid.ActualWidth;
        if (!isChromeSkin) width -= JukeboxHeaderBrandColumn.Width.Value + JukeboxHeaderSkinColumn.Width.Value;
        if (width <= 0) return;
        // Five selectors share the remaining width. Bound their size so the
        // tubes neither crowd in on a narrow window nor sit in a huge gap.
        double selectorWidth = Math.Clamp((width - 32) / 5, 88, 200);
        // A 1000-pixel canvas gives 50; heights are held between 44 and 54.
        double selectorHeight = Math.Clamp(JukeboxSkinCanvas.ActualHeight / 20, 44, 54);
        foreach (var item in new[]
        {
            (JukeboxHeaderMediaModeButton, "MEDIA PLAYER"),
            (JukeboxHeaderKaraokeModeButton, "KARAOKE"),
            (JukeboxHeaderIptvModeButton, "IPTV PLAYER"),
            (JukeboxHeaderRadioModeButton, "RADIO")
        })
        {
            var (button, label) = item;
            button.Style = (Style)FindResource("CentreButton");
            button.Background = (Brush)FindResource("CentreRaised");
            button.Foreground = Brushes.WhiteSmoke;
            button.BorderBrush = new SolidColorBrush(Color.FromRgb(65, 65, 71));
            button.BorderThickness = new Thickness(1);
            button.Content = label;
            button.Width = selectorWidth;
            button.Height = selectorHeight;
            // Scale the typography too. At narrow widths it still fits the
            // hard-filled tube; at wider widths it no longer stays at a fixed
            // size inside a larger clear-glass tube.
            button.FontSize = selectorWidth < 115 ? 10.5 : selectorWidth >= 180 ? 14 : 12;
            button.Padding = new Thickness(4);
            // The fixed centre gasket supplies the layout. The mode keeps the
            // normal command button's emboss, shadow and press periphery rather
            // than moving them onto any decorative shell.
            button.Margin = new Thickness(3, 0, 3, 0);
        }
        // The chrome artwork supplies background/frame.
        JukeboxModePanel.Background = Brushes.Transparent;
        JukeboxModePanel.BorderThickness = new Thickness(0);
        JukeboxModePanel.Padding = new Thickness(0);
        // The selected frame takes the same size and margin as the buttons so all five line up.
        JukeboxHeaderSelectedModeFrame.Width = selectorWidth;
        JukeboxHeaderSelectedModeFrame.Height = selectorHeight;
        JukeboxHeaderSelectedModeFrame.Margin = new Thickness(3, 0, 3, 0);
        // The selected centre is a normal raised command surface. The tubes
        // own the signal light; no persistent SELECTED strip or LED sits on it.
        JukeboxHeaderSelectedModeFrame.Background = (Brush)FindResource("CentreAccent");
        JukeboxHeaderSelectedModeFrame.BorderBrush = new SolidColorBrush(Color.FromRgb(167, 154, 255));
        JukeboxHeaderSelectedModeFrame.BorderThickness = new Thickness(1);
        JukeboxHeaderSelectedModeFrame.CornerRadius = (CornerRadius)FindResource("CentreControlCornerRadius");
        JukeboxHeaderSelectedModeFrame.Padding = new Thickness(0);
        JukeboxHeaderSelectedModeFrame.Effect = null;
        JukeboxHeaderSelectedModeGasket.Background = Brushes.Transparent;
        JukeboxHeaderSelectedModeGasket.Padding = new Thickness(0);
        JukeboxHeaderSelectedModeButton.Background = Brushes.Transparent;
        JukeboxHeaderSelectedModeButton.BorderThickness = new Thickness(0);
        JukeboxHeaderSelectedModeButton.Padding = new Thickness(4);
        JukeboxHeaderSelectedModeText.Text = "JUKEBOX";
        JukeboxHeaderSelectedModeText.FontSize = selectorWidth < 115 ? 10.5 : selectorWidth >= 180 ? 14 : 12;
        JukeboxHeaderSelectedModeText.FontWeight = FontWeights.SemiBold;
        JukeboxHeaderSelectedModeText.Foreground = Brushes.WhiteSmoke;
        JukeboxHeaderSelectedModeHighlight.Visibility = Visibility.Collapsed;
        if (isChromeSkin)
        {
            // Chrome skins move the brand panel to row 1 and limit it to a single row.
            Grid.SetRow(JukeboxBrandPanel, 1);
            Grid.SetRowSpan(JukeboxBrandPanel, 1);
        }
        foreach (var button in new[] { JukeboxPlayNextButton, JukeboxRemoveQueueButton, JukeboxMoveQueueUpButton, JukeboxClearQueueButton })
        {
            // Local colours are cleared each time so switching away from the walnut skin restores
            // the styled defaults; only walnut sets its fixed colours again.
            button.ClearValue(Control.BackgroundProperty);
            button.ClearValue(Control.ForegroundProperty);
            if (selected.DecorationKind == "walnut")
            {
                button.Background = new SolidColorBrush(Color.FromRgb(21, 62, 59));
                button.Foreground = Brushes.WhiteSmoke;
            }
        }
        // The rest runs once per window, because multiplying StrokeThickness by 0.62 again on each
        // resize would keep thinning the lights.
        if (_jukeboxLightFinishReady) return;
        _jukeboxLightFinishReady = true;
        // Each stage canvas, numbered 0 to 5 for both prefixes, has every path's solid stroke
        // colour replaced by a trail brush built from that path's bounds.
        foreach (string prefix in new[] { "JukeboxClassicChaseStage", "JukeboxNeonChaseStage" })
            for (int index = 0; index < 6; index++)
                foreach (var path in ((Canvas)FindName(prefix + index)).Children.OfType<System.Windows.Shapes.Path>())
                {
                    var source = ((SolidColorBrush)path.Stroke).Color;
                    path.Stroke = JukeboxLightFinish.CreateTrail(source, path.Data.Bounds);
                    path.StrokeThickness *= 0.62;
                    path.StrokeLineJoin = PenLineJoin.Round;
                }
        JukeboxNeonCyanReactiveHaloPath.StrokeThickness = 26;
        JukeboxNeonPinkReactiveHaloPath.StrokeThickness = 26;
        var lightFinishFade = new RadialGradientBrush
        {
            Center = new Point(0.5, 0.5),
            GradientOrigin = new Point(0.45, 0.5),
            RadiusX = 0.6,
            RadiusY = 0.7
        };
        lightFinishFade.GradientStops = new GradientStopCollection
        {
            new GradientStop(Color.FromArgb(240, 255, 242, 175), 0.0),
            new GradientStop(Color.FromArgb(160, 255, 181, 36), 0.55),
            new GradientStop(Color.FromArgb(0, 255, 161, 16), 1.0)
        };
        // Freezing makes the brush immutable, so the single instance can be shared by both tube
        // faces.
        lightFinishFade.Freeze();
        JukeboxWalnutLeftTubeReactiveFace.Background = lightFinishFade;
        JukeboxWalnutRightTubeReactiveFace.Background = lightFinishFade;
    }
}
